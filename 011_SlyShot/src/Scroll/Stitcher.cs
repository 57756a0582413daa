using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SlyShot.Scroll
{
  /// Each grab is matched with the one before it where they overlap, and only the rows that
  /// scrolled in are added. The strips that stay put at the top and bottom of the area
  /// (headings and footers) are worked out from the first three grabs; the bottom strip is
  /// taken once, from the last grab.
  sealed class Stitcher
  {
    /// <summary>
    /// AppendRows drops any row past this height.
    /// </summary>
    public const int MaxHeight = 30000;

    public readonly List<string> Log = new List<string>();
    public int Joins;
    public int Failed;
    public int W => prev == null ? 0 : prev.W;
    /// <summary>
    /// Includes the bottom strip that Picture puts under the rows.
    /// </summary>
    public int Height => height + (prev != null ? Bottom : 0);
    public bool Full => height >= MaxHeight - 1;

    /// How far the rows of b have moved up against a, in pixels, leaving out the strips at the
    /// top and bottom. The shift with the best score where at least 90 percent of the compared
    /// rows hash the same wins; -1 when none does.
    public static int Shift(RowFrame a, RowFrame b, int top, int bottom, out double quality)
    {
      // Row y of b is matched with row y + s of a, only between the strips.
      int ha = a.H;
      int y0 = top, y1 = ha - bottom;
      int band = y1 - y0;
      int best = -1;
      int bestScore = int.MinValue;
      quality = 0;
      // A shift of 0 is never tried.
      for (int s = 1; s < band - 8; s++)
      {
        // At least 8 rows need to go over.
        int overlap = band - s;
        int m = Math.Min(16, overlap / 8);          // A margin is left out at each end.
        int equal = 0, counted = 0;
        for (int y = y0 + m; y + s < y1 - m; y++)
        {
          // Rows that are plain in both frames say nothing.
          if (a.Plain[y + s] && b.Plain[y]) continue;
          counted++;
          if (a.Hash[y + s] == b.Hash[y]) equal++;
        }
        // Fewer than 6 rows with content give no verdict for this shift, so an area that is mostly
        // one colour finds no match.
        if (counted < 6) continue;
        double q = (double)equal / counted;
        // A mismatch costs three matches: 100 counted rows with 95 equal give q 0.95 and score 80.
        // At equal quality a larger overlap scores higher, so the smaller shift wins among
        // repeats.
        int score = equal - 3 * (counted - equal);
        if (q >= 0.9 && score > bestScore)
        {
          bestScore = score; best = s; quality = q;
        }
      }
      return best;
    }

    /// The rows at the top and at the bottom that are the same in every frame. With only two
    /// frames a plain row is not counted as part of a strip.
    static void Bands(List<RowFrame> fs, out int top, out int bottom)
    {
      int h = fs[0].H;
      top = 0; bottom = 0;
      if (fs.Count < 2) return;
      int n = 0;
      // A strip is at most a third of the height.
      for (int y = 0; y < h / 3; y++)
      {
        bool same = true;
        for (int i = 1; i < fs.Count && same; i++) same = fs[i].Hash[y] == fs[0].Hash[y];
        if (!same) break;
        if (!fs[0].Plain[y] || fs.Count >= 3) n = y + 1;
      }
      top = n;
      n = 0;
      for (int j = 0; j < h / 3; j++)
      {
        int y = h - 1 - j;
        bool same = true;
        for (int i = 1; i < fs.Count && same; i++) same = fs[i].Hash[y] == fs[0].Hash[y];
        if (!same) break;
        if (!fs[0].Plain[y] || fs.Count >= 3) n = j + 1;
      }
      bottom = n;
    }

    void AppendRows(RowFrame f, int fromRow, int count)
    {
      if (count <= 0) return;
      count = Math.Min(count, MaxHeight - height);
      if (count <= 0) return;
      int[] px = new int[f.W * count];
      Array.Copy(f.Px, f.W * fromRow, px, 0, px.Length);
      rows.Add(px);
      height += count;
    }

    public int Add(RowFrame f)
    {
      // The first three frames are kept: the rows that stay the same in all of them are the
      // strips at the top and the bottom, and the result is built up again from them until
      // all three are there.
      if (first.Count < 3) first.Add(f);
      // The first frame goes in whole, bottom strip included, for now.
      if (first.Count == 1) { prev = f; AppendRows(f, 0, f.H); return 0; }
      // Frames two and three rebuild everything, since strips found from more frames can differ
      // from the earlier ones.
      if (!bandsKnown)
      {
        Bands(first, out Top, out Bottom);
        if (first.Count == 3) bandsKnown = true;
        // Joins is counted again; Failed is not reset.
        rows.Clear(); height = 0; Joins = 0;
        RowFrame a0 = first[0];
        AppendRows(a0, 0, a0.H - Bottom);
        int last = 0;
        for (int i = 1; i < first.Count; i++)
        {
          double q;
          int k0 = Shift(a0, first[i], Top, Bottom, out q);
          if (k0 < 0) { Failed++; Log.Add("#" + i + ": no match"); first.Remove(f); bandsKnown = false; prev = a0; return -1; }
          // The k0 rows just above the bottom strip are the ones that scrolled in. Example: H 600,
          // Bottom 40, k0 150 appends rows 410 to 559.
          AppendRows(first[i], first[i].H - Bottom - k0, k0);
          Joins++; last = k0; a0 = first[i];
        }
        prev = a0;
        return last;
      }
      double quality;
      // From the fourth frame on, each frame is matched only with the one before.
      int k = Shift(prev, f, Top, Bottom, out quality);
      if (k < 0) { Failed++; Log.Add("#" + (Joins + 1) + ": no match"); return -1; }
      AppendRows(f, f.H - Bottom - k, k);
      Joins++;
      Log.Add("+" + k + " (" + Math.Round(quality * 100) + " %)");
      prev = f;
      return k;
    }

    /// The rows put together, with the bottom strip of the last frame under them.
    public Bitmap Picture()
    {
      // Needs at least one frame; prev is null until then.
      int w = prev.W;
      int h = height + Bottom;
      Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
      BitmapData d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, bmp.PixelFormat);
      int y = 0;
      foreach (int[] r in rows)
      {
        int n = r.Length / w;
        for (int i = 0; i < n; i++)
          Marshal.Copy(r, i * w, d.Scan0 + (y + i) * d.Stride, w);
        y += n;
      }
      for (int i = 0; i < Bottom; i++)
        Marshal.Copy(prev.Px, (prev.H - Bottom + i) * w, d.Scan0 + (y + i) * d.Stride, w);
      bmp.UnlockBits(d);
      return bmp;
    }

    bool bandsKnown;
    RowFrame prev;
    int height;

    public int Top, Bottom;

    readonly List<RowFrame> first = new List<RowFrame>();
    readonly List<int[]> rows = new List<int[]>();
  }
}
