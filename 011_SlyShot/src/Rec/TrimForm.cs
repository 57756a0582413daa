/*
 * Lets the user pick a range of a recorded video, trim it to a new MP4 or turn it into a GIF. A
 * Timeline holds the start, end and playhead in milliseconds. Moving the head restarts a short
 * timer that asks a FrameWorker for a preview frame. Changing the range or GIF settings restarts a
 * longer timer that estimates the GIF size from a short trial GIF. Trim and GIF jobs run on worker
 * tasks guarded by the busy flag. Their results come back to the UI thread through BeginInvoke and
 * are reported to the app with Send. SetHead, Set, State and ShotTo let a caller drive and inspect
 * the window.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Drawing.Imaging;

namespace SlyShot.Rec
{
    internal sealed class TrimForm : Form
    {
        #region fields

        /// <summary>
        /// Holds Length, Start, End and Head in milliseconds, plus the thumbnail slots that the
        /// constructor fills.
        /// </summary>
        private readonly Timeline line = new Timeline();
        private readonly Panel preview = new DoubleBufferedPanel();
        private readonly Toolbar bar = new Toolbar();
        private readonly Label status = new Label();

        /// <summary>
        /// Current GIF settings; width 0 is the "Full" button.
        /// </summary>
        private int gifFps = 10;
        private int gifWidth = 640;
        /// <summary>
        /// estimate is the size text from the last finished estimate, or "" if it failed. note is a
        /// one-off message shown before the times and is cleared whenever the range changes.
        /// </summary>
        private string estimate = "";
        private string note = "";
        /// <summary>
        /// The preview frame, owned by the form. It is disposed when replaced and in Dispose.
        /// </summary>
        private Bitmap shown;

        /// <summary>
        /// One-shot debounce timers. settle waits 140 ms after the head stops moving before
        /// fetching a preview. estimateTimer waits 600 ms after a range or setting change before
        /// estimating.
        /// </summary>
        private readonly Timer settle = new Timer { Interval = 140 };
        private readonly Timer estimateTimer = new Timer { Interval = 600 };
        /// <summary>
        /// Volatile because the UI thread sets it while the GIF progress callback reads it on a
        /// worker thread.
        /// </summary>
        private volatile bool cancelGif;
        /// <summary>
        /// Read and written only on the UI thread. It blocks a second trim or GIF while one runs
        /// and drives which buttons are enabled.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Stays 96 until OnHandleCreated reads the window's DPI.
        /// </summary>
        private int dpi = 96;
        #endregion

        public TrimForm(ShotApp app, string path)
        {
            this.app = app;
            this.FilePath = path;
            this.info = Probe.Info(path, false);

            this.Text = "SlyPilot — Recording";
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            this.BackColor = Bg;
            this.ForeColor = L.Text;
            this.AutoScaleMode = AutoScaleMode.None;
            this.KeyPreview = true;

            // Opens on the working area of the screen under the cursor, 70% wide and 80% high, at
            // 15% and 10% offsets. A 1920x1040 area at 0,0 gives 1344x832 at 288,104.
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            this.StartPosition = FormStartPosition.Manual;
            this.Bounds = new Rectangle(wa.X + wa.Width * 15 / 100, wa.Y + wa.Height / 10,
                wa.Width * 70 / 100, wa.Height * 80 / 100);
            this.MinimumSize = new Size(560, 420);

            // Length is at least 1 ms, so the thumbnail positions below are always spread over a
            // non-zero span. The whole video starts out selected.
            line.Length = Math.Max(1, info.Ms);
            line.Start = 0;
            line.End = line.Length;
            line.Head = 0;
            line.Dock = DockStyle.Bottom;

            // A range change clears any old message and restarts the estimate debounce, so
            // dragging a handle starts at most one trial GIF after it stops.
            line.Changed = new Action(() =>
            {
                note = "";
                UpdateStatus();
                estimateTimer.Stop();
                estimateTimer.Start();
            });
            // The times update at once while the head moves, but the preview waits for settle.
            line.HeadMoved = new Action(() =>
            {
                settle.Stop();
                settle.Start();
                UpdateStatus();
            });

            preview.Dock = DockStyle.Fill;
            preview.BackColor = Bg;
            preview.Paint += new PaintEventHandler(PaintPreview);

            // The first argument is the id that OnBar parses; "|" entries are separators.
            bar.Add("trim", 2, "Save the part between the handles as a new MP4 (nothing is encoded again; " +
                "it starts at the keyframe at or before the start)", "Save trimmed");
            bar.Add("|", 3, null, null);
            bar.Add("gif", 2, "Make a GIF of the part between the handles", "Make GIF");
            bar.Add("fps:10", 2, "10 frames per second", "10 fps");
            bar.Add("fps:15", 2, "15 frames per second", "15 fps");
            bar.Add("w:640", 2, "640 pixels wide", "640");
            bar.Add("w:800", 2, "800 pixels wide", "800");
            bar.Add("w:1024", 2, "1024 pixels wide", "1024");
            bar.Add("w:0", 2, "The full size", "Full");
            bar.Add("|", 3, null, null);
            bar.Add("copy", 2, "Copy the video as a file (paste it into a folder, a mail or a chat)", "Copy as file");
            bar.Add("open", 2, "Play it in your video player", "Open");
            bar.Add("cancel", 2, "Stop making the GIF", "Cancel");
            bar.Clicked = new Action<string>(OnBar);
            // Highlights the buttons matching the current fps and width, so "w:0" lights up for
            // full size.
            bar.IsOn = new Func<string, bool>(delegate(string id)
            {
                return id == "fps:" + gifFps || id == "w:" + gifWidth;
            });
            // While busy, only cancel, open and copy are enabled; otherwise every button except
            // cancel.
            bar.IsEnabled = new Func<string, bool>(delegate(string id)
            {
                return id == "cancel" ? busy : !busy || id == "open" || id == "copy";
            });
            bar.Dock = DockStyle.Bottom;

            status.Dock = DockStyle.Bottom;
            status.BackColor = BarC;
            status.ForeColor = L.Hint;
            status.TextAlign = ContentAlignment.MiddleLeft;
            status.AutoEllipsis = true;

            // Docked controls are laid out from the last added, so status sits at the very bottom,
            // then bar, then line, and preview fills what is left.
            Controls.Add(preview);
            Controls.Add(line);
            Controls.Add(bar);
            Controls.Add(status);

            // Each tick stops its timer, making these one-shot.
            settle.Tick += delegate { settle.Stop(); WantPreview(); };
            estimateTimer.Tick += delegate { estimateTimer.Stop(); Estimate(); };

            frames = new FrameWorker(path);
            // Each slot asks for the frame in the middle of its share of the video. With 10 slots
            // and 60000 ms, slot 0 is at 3000 ms and slot 9 at 57000 ms.
            for (int i = 0; i < line.Thumbs.Length; i++)
            {
                // A copy of i, so each callback fills its own slot.
                int slot = i;
                long ms = (long)(((i + 0.5) * line.Length) / line.Thumbs.Length);
                frames.Thumb(ms, 200, delegate(Bitmap b)
                {
                    try
                    {
                        // The frame is handed to the UI thread. If BeginInvoke throws, the bitmap
                        // has no owner and is disposed here.
                        BeginInvoke((Action)(delegate
                        {
                            line.Thumbs[slot] = b;
                            line.Invalidate();
                        }));
                    }
                    catch { if (b != null) b.Dispose(); }
                });
            }
            WantPreview();
            estimateTimer.Start();
		}

        /// <summary>
        /// Scales a size given at 96 DPI to the window's DPI; S(16) at 144 DPI is 24.
        /// </summary>
        private int S(float n) { return (int)Math.Round(n * dpi / 96f); }
		#region paint

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            L.TitleBar(Handle);
            // Any failure leaves dpi at 96, and the value is never below 96. Sizes that depend on
            // it are set here rather than in the constructor.
            try { dpi = Math.Max(96, (int)GetDpiForWindow(Handle)); } catch { }
            line.Dpi = dpi;
            bar.Dpi = Look.Dpi(dpi);
            bar.WordButtons = true;
            line.Height = S(96);
            status.Font = new Font("Segoe UI", Look.Dpi(dpi) * 12 / 96, GraphicsUnit.Pixel);
            status.Height = Look.Dpi(dpi) * 28 / 96;
            status.Padding = new Padding(S(10), 0, S(10), 0);
            // The bar wraps its buttons for the client width, at least 200 pixels, and returns the
            // height it needs.
            bar.Height = bar.Relayout(Math.Max(200, ClientSize.Width));
            UpdateStatus();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Skipped before the handle exists, since the DPI-dependent layout is set in
            // OnHandleCreated.
            if (!IsHandleCreated) return;
            int h = bar.Relayout(Math.Max(200, ClientSize.Width));
            if (h != bar.Height) bar.Height = h;
            bar.Invalidate();
        }

		#endregion
		#region preview

        private void WantPreview()
        {
            long ms = line.Head;
            // Asks for a frame at least 320 pixels wide. Each result replaces and disposes the
            // previous one on the UI thread.
            int w = Math.Max(320, preview.Width);
            frames.Preview(ms, w, delegate(Bitmap b)
            {
                try
                {
                    BeginInvoke((Action)(delegate()
                    {
                        if (shown != null) shown.Dispose();
                        shown = b;
                        preview.Invalidate();
                    }));
                }
                catch { if (b != null) b.Dispose(); }
            });
        }

        private void PaintPreview(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Bg);
            if (shown == null) return;
            // Fits the frame inside a 16-pixel margin without enlarging it past 1.5x, centred. An
            // 800x600 panel and a 1920x1080 frame give min(768/1920, 568/1080) = 0.4, so it is
            // drawn as 768x432 at 16,84.
            float m = S(16);
            float scale = Math.Min((preview.Width - 2 * m) / shown.Width,
                (preview.Height - 2 * m) / shown.Height);
            scale = Math.Min(scale, 1.5f);
            float w = shown.Width * scale;
            float h = shown.Height * scale;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            g.DrawImage(shown, (preview.Width - w) / 2, (preview.Height - h) / 2, w, h);
        }

		#endregion
		#region status

        /// <summary>
        /// Formats as minutes:seconds.tenths, truncating; 75430 ms gives "1:15.4".
        /// </summary>
        private static string T(long ms)
        {
            return (ms / 60000).ToString() + ":" + ((ms / 1000) % 60).ToString("00") + "." + ((ms / 100) % 10).ToString();
        }

        private void UpdateStatus()
        {
            if (status == null) return;
            string s = "Start " + T(line.Start) + "   End " + T(line.End) + "   Length " +
                T(line.End - line.Start) + " of " + T(line.Length) + "   |   at " + T(line.Head);
            // The keyframe hint appears only when the range does not start at 0.
            if (line.Start > 0) s = s + "   |   a trimmed video starts at the keyframe at or before the start (at most 1 s earlier)";
            if (estimate != "") s = s + "   |   GIF " + estimate;
            if (note != "") s = note + "   |   " + s;
            status.Text = s;
            bar.Invalidate();
        }

        /// <summary>
        /// Captures the range and settings, then makes a trial GIF of the range on a worker task.
        /// The trial's bytes per second, over the range length clamped to 0.1–2 s, are scaled to
        /// the full length. For a 10 s range and a 300 KB trial, 307200 / 2 × 10 bytes is about 1.5
        /// MB.
        /// </summary>
        private void Estimate()
        {
            long from = line.Start;
            long to = line.End;
            int fps = gifFps;
            int w = gifWidth;
            estimate = "about ...";
            UpdateStatus();
            Task.Run(delegate()
            {
                // The process id keeps separate instances from sharing one trial file, which is
                // deleted afterwards.
                string tmp = Path.Combine(Path.GetTempPath(), "SlyPilot", "gif_estimate_" +
                    Process.GetCurrentProcess().Id.ToString() + ".gif");
                Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                GifResult r = GifMaker.Make(FilePath, tmp, from, to, fps, w, null, 2.0);
                try { File.Delete(tmp); } catch { }
                double s = Math.Max(0.1, Math.Min(2.0, (to - from) / 1000.0));
                // -1 marks a failed trial; it clears the estimate text and LastEstimateMb.
                double mb = r.Error == "" ? r.Bytes / s * ((to - from) / 1000.0) / 1048576.0 : -1;
                try
                {
                    BeginInvoke((Action)(delegate()
                    {
                        // A result is dropped if the range or settings changed while it ran; the
                        // newer estimate will replace it.
                        if (from != line.Start || to != line.End || fps != gifFps || w != gifWidth) return;
                        // Sizes under 1 MB are shown in KB. A note is added when the estimate is
                        // over the app's GIF limit.
                        estimate = mb < 0 ? "" : "about " + (mb < 1 ? Math.Round(mb * 1024).ToString() + " KB" :
                            Math.Round(mb, 1).ToString() + " MB") +
                            (mb > app.GifLimitMB ? " (over the limit of " + app.GifLimitMB.ToString() + " MB)" : "");
                        LastEstimateMb = mb;
                        UpdateStatus();
                    }));
                }
                catch { }
            });
        }

		#endregion
		#region actions

        private void OnBar(string id)
        {
            if (id.StartsWith("fps:"))
            {
                // The value after the prefix becomes the setting; the estimate is redone after the
                // debounce.
                gifFps = int.Parse(id.Substring(4));
                estimateTimer.Stop();
                estimateTimer.Start();
                bar.Invalidate();
            }
            else if (id.StartsWith("w:"))
            {
                gifWidth = int.Parse(id.Substring(2));
                estimateTimer.Stop();
                estimateTimer.Start();
                bar.Invalidate();
            }
            else if (id == "trim") SaveTrimmed(null);
            else if (id == "gif")
            {
                // Asks first only when the last estimate is over the limit. LastEstimateMb is -1
                // without an estimate, so no question is asked then.
                if (LastEstimateMb > app.GifLimitMB &&
                    MessageBox.Show(this, "The GIF will be about " + Math.Round(LastEstimateMb, 1).ToString() + " MB, more than your limit of " +
                        app.GifLimitMB.ToString() + " MB. Make it anyway? (A shorter part, fewer frames " +
                        "per second or a smaller width make it smaller.)", "SlyPilot — Recording",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                MakeGif(null);
            }
            else if (id == "cancel") cancelGif = true;
            else if (id == "copy") CopyFile();
            else if (id == "open")
            {
                // Opens the file with its associated program; a failure is ignored.
                try { Process.Start(new ProcessStartInfo(FilePath) { UseShellExecute = true }); }
                catch { }
            }
        }

        /// <summary>
        /// Returns at once if busy, and then done is never called. Otherwise done runs on the UI
        /// thread after the job, for failures as well.
        /// </summary>
        public void SaveTrimmed(Action<TrimResult, string> done)
        {
            if (busy) return;
            busy = true;
            // Trim.NewPath gives the output path derived from FilePath.
            string path = Trim.NewPath(FilePath, "trimmed", ".mp4");
            long from = line.Start;
            long to = line.End;
            note = "Saving the trimmed video...";
            UpdateStatus();
            Task.Run(delegate()
            {
                TrimResult r = Trim.Copy(FilePath, path, from, to);
                string thumb = "";
                if (r.Error == "")
                {
                    try
                    {
                        // The first frame of the new file is saved as a PNG under the app's data
                        // folder, or the temp folder. It is overwritten on each save, and a
                        // failure only leaves thumb empty.
                        thumb = Path.Combine(app.Data ?? Path.GetTempPath(), "Shots", "rec_first.png");
                        Directory.CreateDirectory(Path.GetDirectoryName(thumb));
                        using (Bitmap b = Probe.Frame(path, 0))
                        {
                            b.Save(thumb, ImageFormat.Png);
                        }
                    }
                    catch { thumb = ""; }
                }
                try
                {
                    BeginInvoke((Action)(delegate()
                    {
                        busy = false;
                        if (r.Error != "") note = "The video could not be trimmed: " + r.Error;
                        else
                        {
                            note = "Saved " + Path.GetFileName(path) + " (" + T(r.Ms) + ", from " + T(r.StartMs) + ")";
                            long bytes = 0;
                            try { bytes = new FileInfo(path).Length; } catch { }
                            // Tells the app about the new file: its length, size, frame count,
                            // thumbnail and the source's dimensions.
                            app.Send(EvviVia.Json.Obj("e", "rec.saved", "path", path, "ms", r.Ms,
                                "w", info.W, "h", info.H, "bytes", bytes, "frames", r.Frames, "thumb", thumb));
                            EvviVia.Log.Line("SlyShot: trimmed " + T(r.StartMs) + "-" + T(to) + " to " +
                                r.Frames.ToString() + " frames");
                        }
                        UpdateStatus();
                        if (done != null) done(r, path);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Works like SaveTrimmed: it returns at once when busy, and otherwise calls done on the UI
        /// thread after the job. Cancelled, failed and finished GIFs each get their own note.
        /// </summary>
        public void MakeGif(Action<GifResult, string> done)
        {
            if (busy) return;
            busy = true;
            cancelGif = false;
            string path = Trim.NewPath(FilePath, "", ".gif");
            long from = line.Start;
            long to = line.End;
            int fps = gifFps;
            int w = gifWidth;
            note = "Making the GIF... 0 %";
            UpdateStatus();
            Task.Run(delegate()
            {
                // Progress is posted to the UI only when the whole percent changes, so the window
                // is not flooded with updates.
                int lastPct = -1;
                GifResult r = GifMaker.Make(FilePath, path, from, to, fps, w, delegate(double p)
                {
                    int pct = (int)(p * 100);
                    if (pct != lastPct)
                    {
                        lastPct = pct;
                        try
                        {
                            BeginInvoke((Action)(delegate()
                            {
                                note = "Making the GIF... " + pct.ToString() + " %";
                                UpdateStatus();
                            }));
                        }
                        catch { }
                    }
                    // Returning false asks GifMaker to stop; cancelGif is set by the Cancel button
                    // or by closing the form.
                    return !cancelGif;
                }, 0.0);
                try
                {
                    BeginInvoke((Action)(delegate()
                    {
                        busy = false;
                        if (r.Cancelled) note = "The GIF was cancelled.";
                        else if (r.Error != "") note = "The GIF could not be made: " + r.Error;
                        else
                        {
                            note = "Saved " + Path.GetFileName(path) + " (" + r.Frames.ToString() + " frames, " +
                                (r.Bytes < 1048576 ? (r.Bytes / 1024).ToString() + " KB" :
                                Math.Round(r.Bytes / 1048576.0, 1).ToString() + " MB") + ")";
                            // Reports the GIF as a new saved file with its final dimensions.
                            app.Send(EvviVia.Json.Obj("e", "saved", "path", path, "asNew", true, "w", r.W, "h", r.H));
                            EvviVia.Log.Line("SlyShot: GIF " + r.Frames.ToString() + " frames, " + r.W.ToString() + "x" +
                                r.H.ToString() + ", " + (r.Bytes / 1024).ToString() + " KB");
                        }
                        UpdateStatus();
                        if (done != null) done(r, path);
                    }));
                }
                catch { }
            });
        }

        private void CopyFile()
        {
            DataObject d = new DataObject();
            // A file-drop list with the one video path, so pasting gives the file itself.
            d.SetData(DataFormats.FileDrop, new string[] { FilePath });
            try
            {
                // Keeps the data after the program exits and retries 8 times, 120 ms apart, when
                // the clipboard is held by another program.
                Clipboard.SetDataObject(d, true, 8, 120);
                note = "The video is on the clipboard as a file.";
            }
            catch
            {
                note = "The clipboard is busy: try again.";
            }
            UpdateStatus();
        }

        public void SetHead(long ms)
        {
            // Clamped to 0..Length. The preview is requested at once, without the settle delay.
            line.Head = Math.Max(0, Math.Min(ms, line.Length));
            line.Invalidate();
            UpdateStatus();
            WantPreview();
        }

        public void Set(long start, long end, int fps, int width)
        {
            // A negative start, end or width, or an fps of 0 or less, leaves that value unchanged.
            // The end is kept at least 200 ms after the start, so start 5000 with end 5100 gives
            // end 5200.
            if (start >= 0) line.Start = Math.Max(0, Math.Min(start, line.Length));
            if (end >= 0) line.End = Math.Max(line.Start + 200, Math.Min(end, line.Length));
            if (fps > 0) gifFps = fps;
            if (width >= 0) gifWidth = width;
            line.Invalidate();
            UpdateStatus();
        }

        public string State()
        {
            // Builds one key=value line for a caller to inspect. thumbs counts the filled slots,
            // and the estimate uses the invariant culture.
            int done = 0;
            foreach (Bitmap b in line.Thumbs) if (b != null) done++;
            return "length=" + line.Length + " start=" + line.Start + " end=" + line.End +
                " fps=" + gifFps + " width=" + gifWidth + " thumbs=" + done + " busy=" + (busy ? 1 : 0) +
                " estimate=" + Math.Round(LastEstimateMb, 2).ToString(CultureInfo.InvariantCulture) +
                " note=[" + note + "]";
        }

        public void ShotTo(string to)
        {
            // Refresh paints the window first, so the captured image is current. The bitmap
            // matches the client area, is saved as a PNG and is disposed even if saving fails.
            Refresh();
            Bitmap b = new Bitmap(ClientSize.Width, ClientSize.Height);
            try
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    IntPtr dc = g.GetHdc();
                    try { PrintWindow(Handle, dc, 3); }
                    finally { g.ReleaseHdc(dc); }
                }
                b.Save(to, ImageFormat.Png);
            }
            finally { if (b != null) b.Dispose(); }
        }

		#endregion
		#region plumbing

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the window.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A running GIF stops at its next progress callback.
            cancelGif = true;
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The form owns the frame worker, the timers, the preview bitmap and the
                // thumbnails, so it frees them here.
                frames.Dispose();
                settle.Dispose();
                estimateTimer.Dispose();
                if (shown != null) shown.Dispose();
                foreach (Bitmap b in line.Thumbs) if (b != null) b.Dispose();
            }
            base.Dispose(disposing);
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        public readonly string FilePath;
        private readonly ShotApp app;
        private readonly VideoInfo info;
        private readonly FrameWorker frames;
        /// <summary>
        /// -1 until an estimate succeeds, and again after a failed one.
        /// </summary>
        public double LastEstimateMb = -1;

        private sealed class DoubleBufferedPanel : Panel
        {
            /// <summary>
            /// Double buffering stops flicker. ResizeRedraw repaints the whole panel on resize,
            /// because the centred frame moves.
            /// </summary>
            public DoubleBufferedPanel() { DoubleBuffered = true; ResizeRedraw = true; }
        }
		#endregion
		/// <summary>
		/// The theme and the stage and card colours, taken from Look.L.
		/// </summary>
		private readonly EvviVia.KitLook L = Look.L;
		private readonly Color Bg = Look.L.Stage;
		private readonly Color BarC = Look.L.Card;
	}
}
