using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SlyShot.Scroll;

namespace SlyShot.Scroll {
// A test harness: SlyShot ocr <image> <out> reads text, SlyShot scroll-synth
// <out> runs the stitcher on a generated page with a sticky header, a page footer
// and a scroll bar that moves on its own.
static class ScrollCli {
  static string Arg(string[] a, string n, string d) {
    // A flag that is missing, or given last with no value, yields the default.
    int i = Array.IndexOf(a, n); return i >= 0 && i + 1 < a.Length ? a[i + 1] : d;
  }
  /// <summary>
  /// args[0] picks the mode: ocr, scroll-synth, or otherwise a capture of the window given by
  /// --hwnd.
  /// </summary>
  public static int Run(string[] args) {
    string outPath = args[1];
    try {
      if (args[0] == "ocr") {
        var all = new List<string>();
        using (Bitmap bm = Pic.Load(args[1])) {
        // Plain rows are looked up only above 3000 rows; shorter images are cut at fixed 2000-row
        // steps.
        var rowFrame = bm.Height > 3000 ? new RowFrame(bm) : null;
        for (int top = 0; top < bm.Height; ) {
          // Read in tiles of up to two thousand rows
          const int region = 2000;
          int bot = Math.Min(bm.Height, top + region);
          // The cut moves up to a plain row instead of through a letter: strokes
          // cut in two are strokes the engine cannot spell
          if (bot < bm.Height && rowFrame != null) {
            // For a full tile both terms equal top + 1200. From top 0, a plain row at 1850 gives
            // rows 0 to 1850; finding none keeps 2000.
            int lim = Math.Max(bot - 800, top + region - 800), c = bot;
            while (c > lim && !rowFrame.Plain[c]) c--;
            if (c > top + region - 800) bot = c;
          }
          // Read the full width
          string stage; List<OcrLine> ls;
          using (Bitmap tile = bm.Clone(new Rectangle(0, top, bm.Width, bot - top), bm.PixelFormat))
          ls = Ocr.Read(tile, out stage);
          // The stage goes into the output file and the exit code is 1.
          if (ls == null) { File.WriteAllText(args[2], "error " + stage); return 1; }
          all.AddRange(ls.Select(l => string.Join(" ", l.Words.Select(w => w.T))));
          top = bot;
        }
        }
        File.WriteAllLines(args[2], all);
        return 0;
      }
      if (args[0] == "scroll-synth") return Synth(outPath);
      // Defaults: --rect 0,0,0,0 and --hwnd 0.
      int[] rect = Arg(args, "--rect", "0,0,0,0").Split(',').Select(x => int.Parse(x.Trim())).ToArray();
      var res = new ScrollJob(new IntPtr(long.Parse(Arg(args, "--hwnd", "0"))),
        new Rectangle(rect[0], rect[1], rect[2], rect[3])) {
        // --wheel forces scrolling with the mouse wheel
        ForceWheel = Array.IndexOf(args, "--wheel") >= 0
      }.Run();
      if (res.Picture != null) { res.Picture.Save(outPath, ImageFormat.Png); res.Picture.Dispose(); }
      File.WriteAllText(outPath + ".txt",
        (res.Error == "" ? "ok" : "error " + res.Error) +
        " w=" + res.W + " h=" + res.H + " frames=" + res.Frames +
        " joins=" + res.Joins + " failed=" + res.Failed +
        " method=" + res.Method + " ms=" + res.Ms + " why=" + res.Why.Replace(' ', '_'));
      return res.Error == "" ? 0 : 1;
    } catch (Exception x) { File.WriteAllText(args[0] == "ocr" ? args[2] : outPath + ".txt", "error " + x.Message); return 1; }
  }

  // Synthetic page: 9000 px of content, sticky header, fixed footer, a scrolling bar
  static int Synth(string outPath) {
    const int W = 1400, H = 900, header = 70, footer = 44, content = 9000, bar = 18;
    // Fixed seed: the page and the scroll steps repeat on every run.
    var rnd = new Random(7);
    using (var page = new Bitmap(W, content)) {
      using (var g0 = Graphics.FromImage(page)) using (var f = new Font("Segoe UI", 16)) {
        g0.Clear(Color.White);
        // Text rows, coloured blocks and blank gaps
        int y = 10;
        for (int row = 1; y < content - 40; row++) {
          // Every ninth row is a 120 px block and every thirteenth a 160 px gap. Row 117 matches
          // both and gets the block.
          if (row % 9 == 0) { using (var b = new SolidBrush(Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256))))
            g0.FillRectangle(b, 40, y, 300 + rnd.Next(800), 120); y += 150; continue; }
          if (row % 13 == 0) { y += 160; continue; } // a blank gap
          // Real text: the result can be read back and checked for words, not just positions
          g0.DrawString("Paragraph " + row + ": the quick brown fox jumps over the lazy dog, line " +
            (row * 7 % 101) + ".", f, Brushes.Black, 40, y);
          y += 34 + rnd.Next(10);
        }
      }
      // 9000 minus 786 visible rows gives 8214 px of travel.
      int travel = content - (H - header - footer);
      var job = new Stitcher();
      int top = 0, frames = 0;
      using (var f = new Font("Segoe UI", 18, FontStyle.Bold))
      using (var f2 = new Font("Segoe UI", 12)) {
        while (true) {
          using (var shot = new Bitmap(W, H)) {
            using (var g = Graphics.FromImage(shot)) {
              // Plain resampling, the way BitBlt carries a screen: no smoothing
              g.InterpolationMode = InterpolationMode.NearestNeighbor;
              // Exact pixel copies, so the check below can demand equal values.
              g.PixelOffsetMode = PixelOffsetMode.Half;
              g.CompositingMode = CompositingMode.SourceCopy;
              g.DrawImage(page, new Rectangle(0, header, W, H - header - footer),
                new Rectangle(0, top, W, H - header - footer), GraphicsUnit.Pixel);
              // Back to blending for the header and footer text.
              g.CompositingMode = CompositingMode.SourceOver;
              g.FillRectangle(Brushes.SteelBlue, 0, 0, W, header);
              g.DrawString("Sticky header: Site name   Home   Docs   Pricing", f, Brushes.White, 20, 18);
              g.FillRectangle(Brushes.DimGray, 0, H - footer, W, footer);
              g.DrawString("Fixed footer: cookie bar", f2, Brushes.White, 20, H - footer + 10);
              // The scroll bar at the right edge
              g.FillRectangle(Brushes.Gainsboro, W - bar, header, bar, H - header - footer);
              int th = 80;
              // The thumb runs from row 70 at top 0 to row 776 at full travel.
              int ty = header + (int)((H - header - footer - th) * (double)top / travel);
              g.FillRectangle(Brushes.Gray, W - bar + 3, ty, bar - 6, th);
            }
            // A negative return from Add ends the capture.
            if (job.Add(new RowFrame(shot)) < 0) break;
            frames++;
          }
          if (top >= travel) break;
          // Steps of 200 to 469 px are under the 786 visible rows, so each frame overlaps the last
          // by at least 317. The last frame sits exactly at travel.
          top = Math.Min(travel, top + 200 + rnd.Next(270));
        }
      }
      // Every source pixel must appear exactly once, in order
      int expect = header + content + footer, bad = -1;
      using (var r = job.Picture()) {
        if (r.Height == expect) {
          bad = 0;
          var got = new RowFrame(r);
          // Expected image: the content, placed below the header
          using (var e = new Bitmap(W, expect)) {
            using (var g = Graphics.FromImage(e)) {
              g.InterpolationMode = InterpolationMode.NearestNeighbor;
              g.PixelOffsetMode = PixelOffsetMode.Half;
              g.CompositingMode = CompositingMode.SourceCopy;
              g.DrawImage(page, new Rectangle(0, header, W, content), new Rectangle(0, 0, W, content), GraphicsUnit.Pixel);
            }
            var exp = new RowFrame(e);
            for (int yy = header; yy < header + content; yy++)
              for (int xx = 0; xx < W - bar; xx++) // left out: the bar column moves by design
                if (got.Px[yy * W + xx] != exp.Px[yy * W + xx]) bad++;
          }
        }
        r.Save(outPath, ImageFormat.Png);
        File.WriteAllText(outPath + ".txt",
          (bad == 0 ? "ok" : "error") + " w=" + r.Width + " h=" + r.Height + " expect=" + expect +
          " frames=" + frames + " joins=" + job.Joins + " top=" + job.Top + " bottom=" + job.Bottom +
          " bad=" + bad);
        return bad == 0 ? 0 : 1;
      }
    }
  }
}

// Outcome of a scroll job: the stitched image or why it ended
sealed class ScrollResult {
  public Bitmap Picture;
  public int Frames, Joins, Failed, W, H;
  public long Ms;
  /// <summary>
  /// An empty Error means success. The strings start empty, so the report needs no null checks.
  /// </summary>
  public string Method = "", Error = "", Why = "";
}
}
