/*
 * Decodes an Xcursor byte array by scanning its table of contents for image chunks and collecting
 * each chunk's unpremultiplied pixels and delay under its nominal size, in ascending order. It
 * then keeps only the sizes that carry the full frame count, at most eight, and turns each frame
 * into a width-sorted list of images with delays converted to sixtieths of a second. TestXcur
 * writes the same layout (header, table, then chunks) for exercising the parser, Expect records
 * failures in fails, and Solid builds a patterned image.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;

internal static partial class SlyCursor
{
    /// <summary>
    /// Reads an Xcursor file into its frames, each a list of the kept sizes in
    /// ascending width, with the pixels turned into straight alpha.
    /// </summary>
    /// <remarks>
    /// Only the sizes that hold every frame are kept, and at most eight of them:
    /// the ones farthest from any of <see cref="WinSizes"/> are dropped first.
    /// </remarks>
    public static Ptr ParseXcursor(byte[] b)
    {
        Need(b.Length >= 16 && b[0] == 'X' && b[1] == 'c' && b[2] == 'u' && b[3] == 'r', "not an Xcursor file");
        // The header length sits at offset 4 and the table count at offset 12; the version at
        // offset 8 is not read.
        int hdr = I32(b, 4);
        int nt = I32(b, 12);
        // The long cast stops hdr + 12 * nt from wrapping, so the whole table, at 12 bytes per
        // entry, must lie inside the array before any entry is read.
        Need(hdr >= 16 && nt >= 1 && nt <= 4096 && (long)hdr + 12 * nt <= b.Length, "damaged Xcursor header");

        // One cursor may have several sizes, each a list of frames (an animation
        // lists its frames again for each size).
        var imgs = new SortedDictionary<int, List<Img>>();
        // These lists stay in step with imgs, so index f in both names the same frame.
        var jifs = new SortedDictionary<int, List<int>>();
        int t;
        for (t = 0; t < nt; t++)
        {
            int pos = hdr + 12 * t;
            // Each table entry holds type, subtype and position; only the image chunk type is
            // used, and its subtype is the nominal size.
            if (I32(b, pos) != unchecked((int)0xfffd0002)) continue;
            int size = I32(b, pos + 4);
            int at = I32(b, pos + 8);
            Need(at >= 0 && (long)at + 36 <= b.Length, "an image outside the file");
            int w = I32(b, at + 16), h = I32(b, at + 20);
            Need(w >= 1 && h >= 1 && w <= MaxDim && h <= MaxDim, "image too large");
            // Pixels start 36 bytes into the chunk at 4 bytes each, and the long arithmetic keeps
            // 4 * w * h from overflowing.
            Need(at + 36L + 4L * w * h <= b.Length, "an image past the end");
            if (!imgs.ContainsKey(size))
            {
                // Past 16 distinct sizes, chunks of a new size are skipped, while sizes already
                // seen still gain frames.
                if (imgs.Count >= 16) continue;
                imgs[size] = new List<Img>();
                jifs[size] = new List<int>();
            }
            if (imgs[size].Count < MaxFrames)
            {
                var img = new Img
                {
                    W = w, H = h,
                    HotX = Math.Max(0, Math.Min(w - 1, I32(b, at + 24))),
                    HotY = Math.Max(0, Math.Min(h - 1, I32(b, at + 28))),
                    Px = new int[w * h]
                };
                int i;
                for (i = 0; i < w * h; i++)
                {
                    // straight alpha, so translucent edges blend instead of haloing
                    unchecked
                    {
                        uint px = (uint)I32(b, at + 36 + 4 * i);
                        int a = (int)(px >> 24);
                        // A fully transparent pixel stays 0, the value the new array already
                        // holds.
                        if (a == 0) continue;
                        // Each channel is divided by alpha with rounding and clamped to 255; for
                        // example, alpha 128 with stored red 64 gives (64*255+64)/128 = 128.
                        int red = (int)Math.Min(255, ((px >> 16 & 255) * 255UL + (uint)a / 2) / (uint)a);
                        int gr = (int)Math.Min(255, ((px >> 8 & 255) * 255UL + (uint)a / 2) / (uint)a);
                        int bl = (int)Math.Min(255, ((px & 255) * 255UL + (uint)a / 2) / (uint)a);
                        img.Px[i] = (a << 24) | (red << 16) | (gr << 8) | bl;
                    }
                }
                imgs[size].Add(img);
                jifs[size].Add(I32(b, at + 32));
            }
        }
        Need(imgs.Count > 0, "no images");

        int n = 0;
        foreach (var v in imgs.Values) n = Math.Max(n, v.Count);
        // Keep only the sizes that have every frame.
        var keep = new List<int>();
        foreach (var kv in imgs) if (kv.Value.Count == n) keep.Add(kv.Key);
        // Each pass drops the size whose first-frame width is farthest from its nearest WinSizes
        // entry; the strict comparison settles ties on the smallest such size, because keep is
        // ascending.
        while (keep.Count > 8)
        {
            int drop = keep[0];
            int worst = -1;
            foreach (int size in keep)
            {
                int d = int.MaxValue;
                foreach (int s in WinSizes) d = Math.Min(d, Math.Abs(imgs[size][0].W - s));
                if (d > worst) { worst = d; drop = size; }
            }
            keep.Remove(drop);
        }
        var x = new Ptr { Ani = n > 1 };
        int f;
        for (f = 0; f < n; f++)
        {
            var v = new List<Img>();
            foreach (int size in keep)
            {
                Img img = imgs[size][f];
                // When two sizes have the same actual width, only the one from the smaller nominal
                // size is kept.
                if (!v.Exists(delegate(Img q) { return q.W == img.W; })) v.Add(img);
            }
            v.Sort(delegate(Img a, Img q) { return a.W.CompareTo(q.W); });
            x.Frames.Add(v);
        }
        if (n > 1)
        {
            // Delays are taken from the smallest kept size only.
            List<int> j = jifs[keep[0]];
            x.Rate = new int[n];
            bool same = true;
            for (f = 0; f < n; f++)
            {
                // Milliseconds become sixtieths of a second, clamped to 1..600; 50 ms gives 3, and
                // Math.Round's round-to-even turns 25 ms into 2 but 75 ms into 4.
                x.Rate[f] = Math.Max(1, Math.Min(600, (int)Math.Round(j[f] * 60 / 1000.0)));
                if (x.Rate[f] != x.Rate[0]) same = false;
            }
            x.Jif = x.Rate[0];
            // When every frame has the same rate, it is kept only in Jif and Rate is cleared.
            if (same) x.Rate = null;
        }
        return x;
    }

    // ----- Self-test helpers ---------

    /// <summary>An Xcursor file with <c>frames</c> images of each size.</summary>
    static byte[] TestXcur(int[] sizes, int frames, uint pre, int delay)
    {
        var files = new List<byte[]>();
        foreach (int size in sizes)
        {
            int f;
            for (f = 0; f < frames; f++)
            {
                var m = new MemoryStream();
                var w = new BinaryWriter(m);
                // The chunk header is length 36, the image type, size as subtype, version 1, width
                // and height both size, hotspot at size/4 and size/2, and the delay, followed by
                // size*size copies of pre.
                w.Write(36);
                w.Write(unchecked((int)0xfffd0002));
                w.Write(size);
                w.Write(1);
                w.Write(size);
                w.Write(size);
                w.Write(size / 4);
                w.Write(size / 2);
                w.Write(delay);
                int i;
                for (i = 0; i < size * size; i++) w.Write(pre);
                w.Flush();
                files.Add(m.ToArray());
            }
        }
        var o = new MemoryStream();
        var e = new BinaryWriter(o);
        e.Write(Encoding.ASCII.GetBytes("Xcur"));
        // The file header holds a 16-byte length, version 0x10000 and the entry count; chunks
        // begin right after the 12-byte table entries.
        e.Write(16);
        e.Write(0x10000);
        e.Write(files.Count);
        int pos = 16 + 12 * files.Count;
        int k = 0;
        foreach (int size in sizes)
        {
            int f;
            for (f = 0; f < frames; f++)
            {
                e.Write(unchecked((int)0xfffd0002));
                e.Write(size);
                e.Write(pos);
                // k walks files in the same size-then-frame order they were built in, so each
                // entry's offset matches its chunk.
                pos += files[k++].Length;
            }
        }
        foreach (byte[] h in files) e.Write(h);
        e.Flush();
        return o.ToArray();
    }

    static void Expect(bool ok, string what) { if (!ok) fails.Add(what); }

    static Img Solid(int w, int h, int argb, int hx, int hy)
    {
        var i = new Img { W = w, H = h, HotX = hx, HotY = hy, Px = new int[w * h] };
        int k;
        // Every pixel whose index is a multiple of 3, including the first, is left transparent, so
        // the image is not uniform.
        for (k = 0; k < i.Px.Length; k++) i.Px[k] = k % 3 == 0 ? 0 : argb;
        return i;
    }
}
