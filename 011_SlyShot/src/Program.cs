/*
 * Dispatches on the first argument to one of several modes. Most of them work without a window:
 * loading, saving or rendering a shot document, an OCR secrets scan, recording tests, guide export
 * and the scroll tools. With --host or --edit it runs the ShotApp window instead. The headless
 * modes report through the exit code, and most also write a text file a script can read back. Main
 * runs the gate before Serve does anything. The Pic helpers hold the bitmap rules the rest relies
 * on: bitmaps are made at 96 dpi, loaded as copies, drawn at pixel size and saved through a
 * temporary file.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SlyShot
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The data directory is read before the gate so logging is already set up while Pass
            // runs. The log is only started when a directory was given, and exit code 9 means the
            // gate refused.
            string dataDir = EvviVia.ProGate.DataArg(args);
            if (!string.IsNullOrEmpty(dataDir)) EvviVia.Log.Init(dataDir);
            if (!EvviVia.ProGate.Pass(dataDir, "SlyShot")) return 9;
            return Serve(args);
        }

        /// <summary>Every mode, once the gate has let the program start.</summary>
        private static int Serve(string[] args)
        {
            // Read again because Serve only receives the raw arguments. The theme lookup in the
            // window mode needs it.
            string dataDir = EvviVia.ProGate.DataArg(args);
            // Exercising the save path without showing a window, for a test.
            if (args.Length >= 3 && (args[0] == "render" || args[0] == "roundtrip"))
            {
                try
                {
                    // Both test modes load the document first. A roundtrip only saves it again
                    // without touching any image. A render loads the document's base image,
                    // exports it with the marks and writes a PNG.
                    var doc = ShotDoc.Load(args[1]);
                    if (args[0] == "roundtrip") { doc.Save(args[2]); return 0; }
                    using (var src = Pic.Load(doc.Base))
                    using (var outp = Renderer.Export(doc, src)) Pic.SavePng(outp, args[2]);
                    return 0;
                }
                catch (Exception e) { EvviVia.Log.Line("SlyShot: " + args[0] + " failed: " + e.GetType().Name + ": " + e.Message); return 1; }
            }

            // `sly-shot secrets <image> <out>`
            //
            // Runs the same OCR and matching the face uses, without showing it, so a test
            // can say what would be found: the kind and where for every hit.
            // Hidden words are given after --words, joined the way the marks are stored.
            if (args.Length >= 3 && args[0] == "secrets")
            {
                try
                {
                    string hidden = "";
                    // Options are scanned from index 3, and i + 1 < Length makes sure a value
                    // follows. If --words appears twice, the last one wins; with none, hidden
                    // stays empty.
                    for (int i = 3; i + 1 < args.Length; i++) if (args[i] == "--words") hidden = args[i + 1];
                    System.Collections.Generic.List<OcrLine> lines;
                    string ocrErr;
                    // The source bitmap is disposed as soon as OCR returns. The OCR lines carry
                    // their own rectangles in source coordinates, so they do not need the bitmap.
                    using (var src = Pic.Load(args[1])) lines = Ocr.Read(src, out ocrErr);
                    // Null means OCR could not run at all. The reason goes into the output file
                    // with an "error" prefix, so a script can tell this apart from a page with no
                    // hits.
                    if (lines == null)
                    {
                        System.IO.File.WriteAllText(args[2], "error " + ocrErr);
                        return 1;
                    }
                    // Splitting on ";;" and dropping empty entries turns "a;;;;b" into two words.
                    // An empty string gives no words at all.
                    var hits = Secrets.Find(lines, hidden.Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries));
                    var outLines = new System.Collections.Generic.List<string>();
                    // Each hit becomes one line: its kind, then X, Y, width and height truncated
                    // to whole numbers. The final "lines" count lets a test tell a picture with no
                    // text from text with no hits.
                    foreach (var h in hits) outLines.Add(h.Kind + " " + (int)h.R.X + " " + (int)h.R.Y + " " + (int)h.R.Width + " " + (int)h.R.Height);
                    outLines.Add("lines " + lines.Count);
                    System.IO.File.WriteAllLines(args[2], outLines);
                    return 0;
                }
                catch (Exception e) { EvviVia.Log.Line("SlyShot: secrets failed: " + e.GetType().Name + ": " + e.Message); return 1; }
            }
            // Only two arguments are required here. Trim, gif and probe check for their third
            // argument inside RecCli.
            if (args.Length >= 2 && (args[0] == "record-test" || args[0] == "probe" || args[0] == "trim" || args[0] == "gif"))
                return RecCli(args);

            // The guide bridges, the same shape: `guide-export <guide.json> <out>`
            // writes the page, and a sibling .txt says `ok <path>` or `error <why>`.
            if (args.Length >= 3 && (args[0] == "guide-export" || args[0] == "guide-render"))
            {
                // The status file is named from the output path before the try, so the catch block
                // can still write to it.
                string outFile = args[2] + ".txt";
                try
                {
                    var doc = SlyShot.Guide.GuideDoc.Load(args[1]);
                    string written;
                    if (args[0] == "guide-render")
                    {
                        // int.Parse throws on a missing number or a bad value, and an index past
                        // the steps throws too. Both end in the catch and produce an "error"
                        // status.
                        int idx = int.Parse(Arg(args, "--step", "0"));
                        using (var bmp = SlyShot.Guide.GuideRender.Render(doc, doc.Steps[idx], int.Parse(Arg(args, "--maxw", "0"))))
                            bmp.Save(args[2], System.Drawing.Imaging.ImageFormat.Png);
                        written = args[2];
                    }
                    else
                    {
                        // --md anywhere in the arguments selects Markdown, and otherwise HTML is
                        // written. The status records whatever path the exporter returns.
                        written = System.Array.IndexOf(args, "--md") >= 0
                            ? SlyShot.Guide.GuideExport.Markdown(doc, args[2])
                            : SlyShot.Guide.GuideExport.Html(doc, args[2]);
                    }
                    System.IO.File.WriteAllText(outFile, "ok " + written);
                    return 0;
                }
                catch (Exception e)
                {
                    // The status write is guarded so a second failure cannot escape Main. Exit
                    // code 1 is returned either way.
                    try { System.IO.File.WriteAllText(outFile, "error " + e.GetType().Name + ": " + e.Message); } catch { }
                    return 1;
                }
            }
            // Scroll modes need two arguments, but "ocr" needs three. Anything shorter falls
            // through to the window mode.
            if (args.Length >= 2 && (args[0] == "scroll-synth" || args[0] == "scroll-live" || (args[0] == "ocr" && args.Length >= 3)))
                return Scroll.ScrollCli.Run(args);
            // The loop bound keeps i + 1 valid, and ++i skips the value just consumed. A value
            // that fails TryParse leaves 0, which counts as absent.
            long hostHwnd = 0; int parentPid = 0; string openPath = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--host") long.TryParse(args[++i], out hostHwnd);
                else if (args[i] == "--parent") int.TryParse(args[++i], out parentPid);
                else if (args[i] == "--edit") openPath = args[++i];
            }
            // Exit code 2 means there is neither a host window to serve nor a file to open.
            if (hostHwnd == 0 && openPath == null) return 2;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The suite-wide theme, set before anything draws.
            Look.Set(EvviVia.KitLook.SpecOr(Arg(args, "--look", ""), dataDir));
            var ctx = new ShotApp(new IntPtr(hostHwnd), parentPid, dataDir);
            // The file is opened before the message loop starts, so it is already loaded when the
            // window first shows.
            if (openPath != null) ctx.Open(openPath);   // double-clicking a .sshot
            Application.Run(ctx);
            return 0;
        }

        /// <summary>The value after a named option, or def when it is not there.</summary>
        private static string Arg(string[] a, string name, string def)
        {
            // IndexOf finds the first occurrence of the name. For ["x","--fps","25"],
            // Arg(a,"--fps","30") gives "25", and a name that is the last argument gives def.
            int i = System.Array.IndexOf(a, name);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : def;
        }

        /// <summary>
        /// Records without the overlay, pausing in the middle when asked, so the whole
        /// pipeline can be checked from a script: the file must exist and decode, and pausing
        /// must cost no frames.
        /// record-test &lt;out.mp4&gt; [--fps n] [--seconds n] [--mark] [--pause atMs,lenMs]
        ///                           [--hwnd n] [--region x,y,w,h]
        /// </summary>
        private static int RecCli(string[] args)
        {
            if (args[0] == "trim" || args[0] == "gif")
            {
                if (args.Length >= 3)
                {
                    long from = long.Parse(Arg(args, "--from", "0"));
                    // The large default end time means "to the end of the clip", so omitting --to
                    // copies or converts everything after --from.
                    long to = long.Parse(Arg(args, "--to", "999999999"));
                    try
                    {
                        if (args[0] == "trim")
                        {
                            // The result line goes to a .txt file beside the output. Exit code 0
                            // is returned only when the tool reported no error.
                            var t = Rec.Trim.Copy(args[1], args[2], from, to);
                            System.IO.File.WriteAllText(args[2] + ".txt",
                                (t.Error == "" ? "ok" : "error " + t.Error) + " start=" + t.StartMs + " ms=" + t.Ms + " frames=" + t.Frames);
                            return t.Error == "" ? 0 : 1;
                        }
                        else
                        {
                            // The GIF defaults to 10 frames per second and 640 pixels wide.
                            var g = Rec.GifMaker.Make(args[1], args[2], from, to,
                                int.Parse(Arg(args, "--fps", "10")), int.Parse(Arg(args, "--width", "640")), null, 0d);
                            System.IO.File.WriteAllText(args[2] + ".txt",
                                (g.Error == "" ? "ok" : "error " + g.Error) + " frames=" + g.Frames + " w=" + g.W + " h=" + g.H + " bytes=" + g.Bytes);
                            return g.Error == "" ? 0 : 1;
                        }
                    }
                    catch (Exception e) { System.IO.File.WriteAllText(args[2] + ".txt", "error " + e.Message); return 1; }
                }
                // Exit code 2 means trim or gif was given fewer than three arguments.
                return 2;
            }
            if (args[0] == "probe")
            {
                if (args.Length < 3) return 2;
                try
                {
                    // --count is passed through as a flag to Info.
                    var info = Rec.Probe.Info(args[1], System.Array.IndexOf(args, "--count") >= 0);
                    string png = Arg(args, "--png", null);
                    // A frame is saved only when --png is given and the probe returned a frame. A
                    // null frame is skipped quietly.
                    if (png != null) using (var frame = Rec.Probe.Frame(args[1], long.Parse(Arg(args, "--frame", "0"))))
                        { if (frame != null) frame.Save(png, System.Drawing.Imaging.ImageFormat.Png); }
                    string au = Arg(args, "--audio", null);
                    string extra = "";
                    // --audio takes "from,to" as two numbers. Its statistics are appended after
                    // the info on the same line.
                    if (au != null) { var prt = au.Split(','); extra = " " + Rec.Probe.AudioStats(args[1], long.Parse(prt[0]), long.Parse(prt[1])); }
                    System.IO.File.WriteAllText(args[2], info + extra);
                    return 0;
                }
                catch (Exception e) { System.IO.File.WriteAllText(args[2], "error " + e.Message); return 1; }
            }
            // Made absolute so the status .txt lands beside the recording whatever the working
            // directory is.
            string outPath = System.IO.Path.GetFullPath(args[1]);
            var o = new Rec.RecOptions { OutPath = outPath,
                Fps = int.Parse(Arg(args, "--fps", "30")),
                TestMark = System.Array.IndexOf(args, "--mark") >= 0,
                Smaller = System.Array.IndexOf(args, "--smaller") >= 0,
                Mic = System.Array.IndexOf(args, "--mic") >= 0,
                Sound = System.Array.IndexOf(args, "--sound") >= 0,
                Marks = System.Array.IndexOf(args, "--testclick") >= 0 ||
                        System.Array.IndexOf(args, "--testkey") >= 0,
                Pointer = System.Array.IndexOf(args, "--nopointer") < 0           // on by default
            };
            string region = Arg(args, "--region", null);
            string hwnd = Arg(args, "--hwnd", null);
            string mon = Arg(args, "--monitor", null);
            // nums splits on commas, trims each part and parses it, so "10, 20,300,200" gives
            // [10,20,300,200]. --region needs at least four numbers.
            Func<string, int[]> nums = s => { var p = s.Split(','); var r = new int[p.Length];
                for (int i = 0; i < p.Length; i++) r[i] = int.Parse(p[i].Trim()); return r; };
            // --region takes precedence over --hwnd, which takes precedence over --monitor. The
            // monitor is named by a point, stored as a 1×1 rectangle and defaulting to 0,0.
            if (region != null) { var n = nums(region); o.Mode = "region"; o.Rect = new Rectangle(n[0], n[1], n[2], n[3]); }
            else if (hwnd != null) { o.Mode = "window"; o.Hwnd = new IntPtr(long.Parse(hwnd)); }
            else { var n = nums(mon ?? "0,0"); o.Mode = "monitor"; o.Rect = new Rectangle(n[0], n[1], 1, 1); }

            // Three seconds of recording by default.
            int seconds = int.Parse(Arg(args, "--seconds", "3"));
            string pause = Arg(args, "--pause", null);          // "atMs,lenMs"
            string outTxt = outPath + ".txt";
            try
            {
                using (var r = new Rec.Recorder(o))
                {
                    r.Start();
                    // Tells the caller the recording has started.
                    string startedFile = Arg(args, "--startedfile", null);
                    if (startedFile != null) System.IO.File.WriteAllText(startedFile, "started");
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    int[] pz = pause != null ? nums(pause) : null;
                    bool paused = false;
                    // Scripted marks: one click and one keypress at known times,
                    // so a harness can say what was in the recording it just wrote.
                    string tcs = Arg(args, "--testclick", null);
                    string tks = Arg(args, "--testkey", null);
                    int[] tc = tcs != null ? nums(tcs) : null;                 // x,y,atMs
                    string[] tk = tks != null ? tks.Split(',') : null;         // text,atMs
                    bool clicked = false, typed = false;
                    // The pause length is added to the loop time so the pause does not shorten the
                    // recorded part. For example, 3 seconds with a 1000 ms pause loops for up to
                    // 4000 ms. The loop also ends early when the recorder stops running.
                    while (sw.ElapsedMilliseconds < seconds * 1000 + (pz != null ? pz[1] : 0) && r.Running)
                    {
                        // The pause happens once. This thread sleeps for lenMs between Pause and
                        // Resume, and the flag stops it from repeating.
                        if (pz != null && !paused && sw.ElapsedMilliseconds >= pz[0])
                        { r.Pause(); System.Threading.Thread.Sleep(pz[1]); r.Resume(); paused = true; }
                        // The click and the key each fire once, on the first poll at or after
                        // their time.
                        if (tc != null && !clicked && sw.ElapsedMilliseconds >= tc[2])
                        { r.AddClick(tc[0], tc[1], false); clicked = true; }
                        if (tk != null && !typed && sw.ElapsedMilliseconds >= int.Parse(tk[1]))
                        { r.AddKey(tk[0]); typed = true; }
                        // Polling every 20 ms means the scripted events land up to about 20 ms
                        // after their nominal times.
                        System.Threading.Thread.Sleep(20);
                    }
                    // The recorder is stopped and then joined for up to 15 seconds before Result
                    // is read.
                    r.Stop();
                    r.Join(15000);
                    var res = r.Result;
                    // audioms divides the sample count by 48, so 96000 samples are printed as
                    // 2000.
                    System.IO.File.WriteAllText(outTxt, (res.Error == "" ? "ok" : "error " + res.Error)
                        + " frames=" + res.Frames + " ms=" + res.Ms + " w=" + res.W + " h=" + res.H
                        + " late=" + res.Late + " hw=" + (res.Hardware ? 1 : 0)
                        + " bytes=" + res.Bytes + " audio=" + (res.Audio == "" ? "-" : res.Audio)
                        + " audioms=" + (res.AudioSamples / 48).ToString() + " clicks=" + res.Clicks
                        + " keys=" + res.Keys + " setup=[" + r.SetupTimes.Trim() + "]");
                    return res.Error == "" ? 0 : 1;
                }
            }
            catch (Exception e)
            {
                // The short form of the error goes to the status file for the script. The full
                // exception goes to the log.
                System.IO.File.WriteAllText(outTxt, "error " + e.GetType().Name + ": " + e.Message);
                EvviVia.Log.Line("SlyShot: record-test failed: " + e);
                return 1;
            }
        }
    }

    internal static class Pic
    {
        /// <summary>
        /// A bitmap stamped at 96 dpi, so GDI+ draws one of its pixels as one logical pixel.
        /// </summary>
        public static Bitmap New(int w, int h, System.Drawing.Imaging.PixelFormat f = System.Drawing.Imaging.PixelFormat.Format32bppPArgb)
        {
            // Math.Max turns a zero or negative size into 1 instead of letting the Bitmap
            // constructor throw.
            var b = new Bitmap(Math.Max(1, w), Math.Max(1, h), f);
            b.SetResolution(96f, 96f);
            return b;
        }

        /// <summary>Copied, so nothing holds a file open after it.</summary>
        public static Bitmap Load(string path)
        {
            // The memory stream stays open while the image is drawn, because an image made with
            // FromStream keeps reading from its stream. The result is a fresh premultiplied 96-dpi
            // bitmap.
            using (var ms = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(path)))
            using (var img = Image.FromStream(ms))
            {
                var b = New(img.Width, img.Height);
                using (var g = Graphics.FromImage(b))
                {
                    // SourceCopy writes source pixels, alpha included, instead of blending them
                    // onto the empty bitmap.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height),
                                0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
                }
                return b;
            }
        }

        /// <summary>
        /// Drawn pixel for pixel at its own size, whatever dpi the image carries.
        /// </summary>
        public static void Blit(Graphics g, Image img, int x, int y)
        {
            g.DrawImage(img, new Rectangle(x, y, img.Width, img.Height),
                        0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
        }

        public static void Quality(Graphics g)
        {
            // This is the shared high-quality setup: anti-aliased shapes and text, half-pixel
            // offset and bicubic scaling.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.AssumeLinear;
        }

        // ---- writing, atomically ----

        /// <summary>
        /// Written to a temporary file and moved over the target, never written in place, so
        /// a save that fails while encoding does not leave a half-written file behind.
        /// </summary>
        public static void SavePng(Bitmap b, string path)
        {
            // The temporary file sits beside the target. File.Move will not overwrite an existing
            // file, so the old target is deleted first.
            string tmp = path + ".tmp";
            b.Save(tmp, System.Drawing.Imaging.ImageFormat.Png);
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            System.IO.File.Move(tmp, path);
        }

        public static void SaveJpeg(Bitmap b, string path, long quality)
        {
            // First throws when no JPEG encoder is installed.
            var enc = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                .First(e => e.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            using (var prm = new System.Drawing.Imaging.EncoderParameters(1))
            using (var flat = New(b.Width, b.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))     // JPEG has no alpha
            {
                // The Quality parameter is the encoder's 0–100 scale, passed as a long.
                prm.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                    System.Drawing.Imaging.Encoder.Quality, quality);
                using (var g = Graphics.FromImage(flat))
                {
                    // The white fill is what transparent pixels become once flattened to 24-bit
                    // colour.
                    g.Clear(Color.White);
                    Pic.Blit(g, b, 0, 0);
                }
                string tmp = path + ".tmp";
                flat.Save(tmp, enc, prm);
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                System.IO.File.Move(tmp, path);
            }
        }
    }
}
