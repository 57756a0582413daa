/*
 * Make turns a time window of an MP4 into a looping animated GIF. It reads the video through a
 * Media Foundation source reader set to deliver RGB32, seeks to the start time, and pulls samples
 * until the end time or the end of the stream. Each accepted sample is copied into a full-size
 * bitmap, scaled bicubically, and flattened to an int array. Frames are held back one step so each
 * one's delay can be known before GifWriter encodes it. GifWriter writes the header when built,
 * encodes each frame with an Octree palette and Nearest lookup, and needs Finish last to write the
 * trailer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace SlyShot.Rec
{
    internal sealed class GifResult
    {
        public int Frames, W, H;
        public long Bytes;
        public bool Cancelled;
        public string Error = "";
    }

    /// <summary>MP4 to an animated GIF: decode, resize, quantise locally per
    /// frame, LZW by hand.</summary>
    internal static class GifMaker
    {
        /// <summary>
        /// fps is clamped to 1..30, and a width of 0 or one at least the source width keeps the
        /// source size. progress gets a 0..1 fraction, and returning false cancels. Failures are
        /// reported in the result's Error rather than thrown, and the GIF goes to gifPath plus
        /// ".tmp" until it is complete.
        /// </summary>
        public static GifResult Make(string mp4, string gifPath, long fromMs, long toMs,
            int fps, int width, Func<double, bool> progress, double maxSeconds = 0)
        {
            var r = new GifResult();
            fps = Math.Max(1, Math.Min(30, fps));
            // Example: fromMs 2000 with maxSeconds 5 caps toMs at 7000.
            if (maxSeconds > 0) toMs = Math.Min(toMs, fromMs + (long)(maxSeconds * 1000));
            Mf.Up();
            IMFSourceReader rd = null;
            try
            {
                IMFAttributes attr;
                Mf.MFCreateAttributes(out attr, 1);
                var vp = Mf.MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING;
                attr.SetUINT32(ref vp, 1);                           // the reader converts pixels
                Mf.MFCreateSourceReaderFromURL(Path.GetFullPath(mp4), attr, out rd);

                IMFMediaType want;
                Mf.MFCreateMediaType(out want);
                var kMaj = Mf.MF_MT_MAJOR_TYPE;
                var kSub = Mf.MF_MT_SUBTYPE;
                var vVid = Mf.MFMediaType_Video;
                var vRgb = Mf.MFVideoFormat_RGB32;
                want.SetGUID(ref kMaj, ref vVid);
                want.SetGUID(ref kSub, ref vRgb);
                rd.SetCurrentMediaType(Mf.MF_SOURCE_READER_FIRST_VIDEO_STREAM, IntPtr.Zero, want);
                rd.SetStreamSelection(Mf.MF_SOURCE_READER_ALL_STREAMS, false);
                rd.SetStreamSelection(Mf.MF_SOURCE_READER_FIRST_VIDEO_STREAM, true);

                IMFMediaType cur;
                rd.GetCurrentMediaType(Mf.MF_SOURCE_READER_FIRST_VIDEO_STREAM, out cur);
                var kSize = Mf.MF_MT_FRAME_SIZE;
                ulong size;
                cur.GetUINT64(ref kSize, out size);
                // MF_MT_FRAME_SIZE packs the width into the high 32 bits and the height into the
                // low 32 bits.
                int fw = (int)(size >> 32), fh = (int)(size & 0xffffffff);
                int w = width > 0 && width < fw ? width : fw;
                // Height keeps the aspect ratio, e.g. 1920x1080 scaled to width 640 gives 360, and
                // it is never below 1.
                int h = Math.Max(1, (int)Math.Round(fh * (w / (double)fw)));
                r.W = w; r.H = h;
                if (fromMs > 0)
                {
                    // The PROPVARIANT is zeroed, tagged 20 (VT_I8) at offset 0, and given the
                    // start in 100-ns units at offset 8. An empty format GUID means 100-ns
                    // reference time, so milliseconds are multiplied by 10000.
                    var ptr = Marshal.AllocCoTaskMem(24);        // PROPVARIANT, VT_I8
                    try
                    {
                        for (int i = 0; i < 24; i++) Marshal.WriteByte(ptr, i, 0);
                        Marshal.WriteInt16(ptr, 0, (short)20);
                        Marshal.WriteInt64(ptr, 8, fromMs * 10000);
                        var guid = Guid.Empty;
                        rd.SetCurrentPosition(ref guid, ptr);
                    }
                    finally { Marshal.FreeCoTaskMem(ptr); }
                }

                using (var fs = new FileStream(gifPath + ".tmp", FileMode.Create, FileAccess.Write))
                {
                    var gw = new GifWriter(fs, w, h);
                    // Output slot length; at 10 fps each slot is 100 ms, and next is the time of
                    // the next slot to fill.
                    double slotMs = 1000.0 / fps;
                    double next = fromMs;
                    // held is the previous accepted frame, which waits until the next one is
                    // accepted so its display time (heldCs) is known.
                    int[] held = null;
                    int heldCs = 0;
                    using (var frame = new Bitmap(fw, fh, PixelFormat.Format32bppRgb))
                    using (var small = new Bitmap(w, h, PixelFormat.Format32bppRgb))
                    {
                        uint flags;
                        do
                        {
                            uint sIndex; long ts; IMFSample s;
                            rd.ReadSample(Mf.MF_SOURCE_READER_FIRST_VIDEO_STREAM, 0,
                                out sIndex, out flags, out ts, out s);
                            if (s != null)
                            {
                                long here = ts / 10000;
                                // A sample is accepted from half a slot before the next slot up to
                                // toMs. With 100 ms slots and next at 300, a sample at 250 counts
                                // and one at 240 is skipped.
                                if (here >= next - slotMs / 2 && here <= toMs)
                                {
                                    CopyFrame(s, frame, fw, fh, cur);
                                    using (var g = Graphics.FromImage(small))
                                    {
                                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                        g.PixelOffsetMode = PixelOffsetMode.Half;
                                        g.DrawImage(frame, new Rectangle(0, 0, w, h),
                                            0, 0, fw, fh, GraphicsUnit.Pixel);
                                    }
                                    var px = Pixels(small);
                                    int slots = 0;
                                    // Counts the slots this frame covers. With 100 ms slots and
                                    // next at 300, a sample at 300 moves next to 400 (slots 1),
                                    // while a sample at 400 moves it to 500 (slots 2).
                                    while (next <= here + slotMs / 2) { next += slotMs; slots++; }
                                    // The previous frame is written only now, since its delay was
                                    // settled when it was accepted.
                                    if (held != null) { gw.AddFrame(held, heldCs); r.Frames++; }
                                    held = px;
                                    // Delay in centiseconds, at least 2: one 100 ms slot gives 10,
                                    // and one slot at 30 fps (33.3 ms) rounds to 3.
                                    heldCs = Math.Max(2, (int)Math.Round(slots * slotMs / 10));
                                    // Math.Max keeps the fraction finite when fromMs equals toMs.
                                    if (progress != null && !progress((here - fromMs) / (double)Math.Max(1, toMs - fromMs)))
                                    { r.Cancelled = true; break; }
                                }
                                // Each sample is released whether or not it was used.
                                Marshal.ReleaseComObject(s);
                                // Reading stops at the first sample past toMs instead of waiting
                                // for the end of the stream.
                                if (here > toMs) break;
                            }
                        } while ((flags & Mf.MF_SOURCE_READERF_ENDOFSTREAM) == 0);
                        // The last held frame is flushed unless the user cancelled.
                        if (held != null && !r.Cancelled) { gw.AddFrame(held, heldCs); r.Frames++; }
                    }
                    // The trailer is written even on cancel, and the temporary file is deleted
                    // right after.
                    gw.Finish();
                }
                if (r.Cancelled)
                {
                    File.Delete(gifPath + ".tmp");
                    return r;
                }
                // An existing GIF at the target path is replaced only after the new file is
                // complete.
                if (File.Exists(gifPath)) File.Delete(gifPath);
                File.Move(gifPath + ".tmp", gifPath);
                r.Bytes = new FileInfo(gifPath).Length;
            }
            catch (Exception ex)
            {
                r.Error = ex.Message;
                // Cleanup is best effort, so a failed delete does not hide the original error
                // message.
                try { File.Delete(gifPath + ".tmp"); } catch { }
            }
            finally { if (rd != null) Marshal.ReleaseComObject(rd); Mf.Down(); }
            return r;
        }

        /// <summary>Decoded frames can be padded; copy only the visible rows.</summary>
        private static void CopyFrame(IMFSample s, Bitmap bmp, int fw, int fh, IMFMediaType mt)
        {
            IMFMediaBuffer buf;
            s.ConvertToContiguousBuffer(out buf);
            IntPtr src; uint cur, max;
            buf.Lock(out src, out max, out cur);
            int srcStride = fw * 4;
            // Rows may be padded: if the buffer length divides evenly by the row count and gives
            // at least fw*4 bytes per row, that quotient is the stride. For example, 50 rows of
            // 100 pixels in 25600 bytes give a stride of 512 instead of 400.
            if (fh > 0 && cur % fh == 0 && cur / fh >= fw * 4) srcStride = (int)(cur / fh);
            var dat = bmp.LockBits(new Rectangle(0, 0, fw, fh), ImageLockMode.WriteOnly, bmp.PixelFormat);
            // Copies one visible row at a time, each side using its own stride, so padding never
            // reaches the bitmap.
            for (int y = 0; y < fh; y++)
                Mf.MFCopyImage(dat.Scan0 + y * dat.Stride, dat.Stride,
                    src + y * srcStride, srcStride, (uint)(fw * 4), 1);
            bmp.UnlockBits(dat);
            buf.Unlock();
            Marshal.ReleaseComObject(buf);
        }

        /// <summary>
        /// Returns the pixels row-major with the bitmap stride removed; later code reads only the
        /// low 24 bits (R, G, B).
        /// </summary>
        private static int[] Pixels(Bitmap b)
        {
            var data = b.LockBits(new Rectangle(0, 0, b.Width, b.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            var px = new int[b.Width * b.Height];
            for (int y = 0; y < b.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, px, y * b.Width, b.Width);
            b.UnlockBits(data);
            return px;
        }
    }

    /// <summary>A GIF89a file written by hand: frame 1 in full, later frames only the
    /// rectangle that changed.</summary>
    internal sealed class GifWriter
    {
        private readonly Stream o;
        private readonly int w, h;
        private int[] shown;                 // what is on screen in the GIF, per full size
        /// <summary>
        /// Palette index 255 is kept for transparency, so each frame gets at most 255 real colours.
        /// </summary>
        private const int Transparent = 255;

        public GifWriter(Stream o, int w, int h)
        {
            this.o = o; this.w = w; this.h = h;
            Ascii("GIF89a");
            U16(w); U16(h);
            // The screen descriptor flags 0x70 mean no global colour table with 8-bit colour
            // resolution, followed by background index 0 and aspect 0.
            o.WriteByte(0x70); o.WriteByte(0); o.WriteByte(0);
            // NETSCAPE2.0: play forever
            o.WriteByte(0x21); o.WriteByte(0xff); o.WriteByte(11);
            // The application sub-block is 3 bytes long: id 1, then a loop count of 0, then a
            // terminator.
            Ascii("NETSCAPE2.0"); o.WriteByte(3); o.WriteByte(1); U16(0); o.WriteByte(0);
        }
        private void Ascii(string s) { foreach (var c in s) o.WriteByte((byte)c); }
        private void U16(int v) { o.WriteByte((byte)(v & 255)); o.WriteByte((byte)((v >> 8) & 255)); }

        /// <summary>
        /// Colours count as the same when every channel differs by at most 6, so small noise does
        /// not mark pixels as changed.
        /// </summary>
        private static bool Same(int a, int b)
        {
            int dr = ((a >> 16) & 255) - ((b >> 16) & 255), dg = ((a >> 8) & 255) - ((b >> 8) & 255), db = (a & 255) - (b & 255);
            return dr > -7 && dr < 7 && dg > -7 && dg < 7 && db > -7 && db < 7;
        }

        /// <summary>
        /// The first frame covers the whole image. Later frames cover only the bounding box of
        /// pixels that differ from shown, and unchanged pixels inside that box are written as the
        /// transparent index so the previous frame shows through.
        /// </summary>
        public void AddFrame(int[] px, int delayCs)
        {
            int left = 0, top = 0, fw = w, fh = h;
            var changed = new bool[px.Length];
            if (shown != null)
            {
                // left and top start at the far edge and r and b at -1, so the first changed pixel
                // sets all four bounds.
                left = w; top = h; int r = -1, b = -1;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int i = y * w + x;
                        if (!Same(px[i], shown[i]))
                        { changed[i] = true; if (x < left) left = x; if (x > r) r = x;
                          if (y < top) top = y; if (y > b) b = y; }
                    }
                // If nothing changed, a 1x1 frame at the origin is written so its delay still
                // counts; that pixel is unchanged and therefore transparent.
                if (r < 0) { left = 0; top = 0; r = 0; b = 0; }
                fw = r - left + 1; fh = b - top + 1;
            }
            else
            {
                // shown is filled during dithering below, as each pixel is indexed.
                shown = new int[px.Length];
                for (int i = 0; i < px.Length; i++) changed[i] = true;
            }

            // Only changed pixels feed the palette, so the colours are spent on what is actually
            // redrawn.
            var tree = new Octree();
            for (int y = top; y <= top + fh - 1; y++)
                for (int x = left; x < left + fw; x++)
                {
                    int i = y * w + x;
                    if (changed[i]) tree.Add(px[i]);
                }
            var pal = tree.Palette(255);             // 256 minus the transparent slot
            // With no changed pixels the palette would be empty, so one black entry keeps Nearest
            // and the colour table valid.
            if (pal.Length == 0) pal = new[] { 0 };
            var near = new Nearest(pal);

            // index the frame, Floyd-Steinberg dithered wherever it changed
            var idx = new byte[fw * fh];
            // Error buffer of two rows of (fw+2) RGB triples. A pad column on each side lets x-1
            // and x+1 spread without bounds checks.
            var err = new float[(fw + 2) * 2 * 3];
            for (int y = 0; y < fh; y++)
            {
                // Rows alternate between the two halves by parity, and the next half is cleared
                // before it receives error.
                int cur = (y % 2) * (fw + 2) * 3, nxt = ((y + 1) % 2) * (fw + 2) * 3;
                Array.Clear(err, nxt, (fw + 2) * 3);
                for (int x = 0; x < fw; x++)
                {
                    int i = (y + top) * w + (x + left);
                    // Unchanged pixels diffuse no error, and any error that reaches them is
                    // dropped.
                    if (!changed[i]) { idx[y * fw + x] = Transparent; continue; }
                    int e = cur + (x + 1) * 3;
                    float ar = ((px[i] >> 16) & 255) + err[e];
                    float ag = ((px[i] >> 8) & 255) + err[e + 1];
                    float ab = (px[i] & 255) + err[e + 2];
                    int r = Clamp(ar), g = Clamp(ag), b = Clamp(ab);
                    int k = near.Find(r, g, b);
                    idx[y * fw + x] = (byte)k;
                    int col = pal[k];
                    // shown records the quantised colour, not the source colour, so the next frame
                    // is compared with what a viewer sees.
                    shown[i] = col;
                    float er = ar - ((col >> 16) & 255), eg = ag - ((col >> 8) & 255), eb = ab - (col & 255);
                    // Floyd-Steinberg weights: 7/16 to the right, then 3/16, 5/16 and 1/16 to the
                    // row below, from left to right.
                    Spread(err, e + 3, er, eg, eb, 7f / 16);
                    int nr = nxt + (x + 1) * 3;
                    Spread(err, nr - 3, er, eg, eb, 3f / 16);
                    Spread(err, nr, er, eg, eb, 5f / 16);
                    Spread(err, nr + 3, er, eg, eb, 1f / 16);
                }
            }

            // graphic control: keep the previous frame there, transparency on
            o.WriteByte(0x21); o.WriteByte(0xf9); o.WriteByte(4);
            // Packed byte 0x05 means disposal 1 (leave the frame in place) plus the transparency
            // flag; the transparent index then follows the delay.
            o.WriteByte(0x05); U16(Math.Max(2, delayCs)); o.WriteByte(Transparent); o.WriteByte(0);
            o.WriteByte(0x2c); U16(left); U16(top); U16(fw); U16(fh);
            o.WriteByte(0x87);                       // local table, 256 entries
            for (int i = 0; i < 256; i++)
            {
                // Unused entries are padded with black, and entry 255 never holds a palette colour
                // because pal has at most 255 entries.
                int col = i < pal.Length ? pal[i] : 0;
                o.WriteByte((byte)((col >> 16) & 255));
                o.WriteByte((byte)((col >> 8) & 255));
                o.WriteByte((byte)(col & 255));
            }
            Lzw(idx);
        }

        /// <summary>
        /// Rounds to the nearest integer and clamps to 0..255, since diffused error can push a
        /// channel past either end.
        /// </summary>
        private static int Clamp(float v) { return v < 0 ? 0 : v > 255 ? 255 : (int)(v + 0.5f); }
        private static void Spread(float[] err, int at, float r, float g, float b, float f)
        {
            // Drops writes that would fall outside the two-row buffer.
            if (at < 0 || at + 2 >= err.Length) return;
            err[at] += r * f; err[at + 1] += g * f; err[at + 2] += b * f;
        }

        /// <summary>Classic GIF LZW: 9-bit start, dictionary reset at 4096.</summary>
        private void Lzw(byte[] data)
        {
            // Minimum code size 8, so 256 is the clear code, 257 the end code, and new entries
            // start at 258.
            o.WriteByte(8);
            var block = new List<byte>(256);
            int bitBuf = 0, bitCount = 0;
            // Packs codes LSB-first into a bit buffer and emits full 255-byte sub-blocks as soon
            // as they fill.
            Action<int, int> put = (code, size) =>
            {
                bitBuf |= code << bitCount; bitCount += size;
                while (bitCount >= 8)
                {
                    block.Add((byte)(bitBuf & 255)); bitBuf >>= 8; bitCount -= 8;
                    if (block.Count == 255) { o.WriteByte(255); o.Write(block.ToArray(), 0, 255); block.Clear(); }
                }
            };
            var dict = new Dictionary<int, int>();
            int size = 9, next = 258;
            put(256, size);
            int cur = -1;
            foreach (byte k in data)
            {
                if (cur < 0) { cur = k; continue; }
                // Dictionary key is the prefix code shifted left 8 bits, OR the next byte; a hit
                // extends the current string.
                int key = (cur << 8) | k, code;
                if (dict.TryGetValue(key, out code)) { cur = code; continue; }
                put(cur, size);
                // The code width grows once next passes 1<<size, up to 12 bits. When the table is
                // full, a clear code resets it to 9 bits and code 258.
                if (next < 4096) { dict[key] = next++; if (next > (1 << size) && size < 12) size++; }
                else { put(256, size); dict.Clear(); size = 9; next = 258; }
                cur = k;
            }
            if (cur >= 0) put(cur, size);
            // Widens before the end code if next has reached the current limit.
            if (next >= (1 << size) && size < 12) size++;
            put(257, size);
            // Leftover bits form a final partial byte, followed by the last short sub-block and
            // the zero-length terminator.
            if (bitCount > 0) { block.Add((byte)(bitBuf & 255)); if (block.Count == 255) { o.WriteByte(255); o.Write(block.ToArray(), 0, 255); block.Clear(); } }
            if (block.Count > 0) { o.WriteByte((byte)block.Count); o.Write(block.ToArray(), 0, block.Count); }
            o.WriteByte(0);
        }

        /// <summary>
        /// The trailer byte is written and the stream flushed, but the stream is left open for its
        /// owner.
        /// </summary>
        public void Finish() { o.WriteByte(0x3b); o.Flush(); }
    }

    /// <summary>Octree colour quantiser: the most
    /// common places in colour space get the shades; everything else snaps to them.</summary>
    internal sealed class Octree
    {
        /// <summary>
        /// Each node sums the channels and the count of the colours that reach it, so its average
        /// can be taken later.
        /// </summary>
        private sealed class Node
        {
            public long R, G, B;
            public int Count;
            public Node[] Kids;
            public bool Leaf;
            public Node NextReducible;
        }
        private readonly Node root = new Node();
        /// <summary>
        /// Per-level linked lists, through NextReducible, of nodes that have children and can be
        /// folded.
        /// </summary>
        private readonly Node[] reducible = new Node[8];
        private int leaves;

        /// <summary>
        /// Walks up to 8 levels, taking one bit of each channel from the top at each level. Pure
        /// red (0xFF0000) goes to child 4 at level 0 (r bit 1, g 0, b 0). The walk stops early at a
        /// node that an earlier reduction turned into a leaf.
        /// </summary>
        public void Add(int c)
        {
            int r = (c >> 16) & 255, g = (c >> 8) & 255, b = c & 255;
            var n = root;
            for (int level = 0; level < 8; level++)
            {
                if (n.Leaf) break;
                if (n.Kids == null)
                {
                    n.Kids = new Node[8];
                    if (level < 8) { n.NextReducible = reducible[level]; reducible[level] = n; }
                }
                int i = (((r >> (7 - level)) & 1) << 2) | (((g >> (7 - level)) & 1) << 1) | ((b >> (7 - level)) & 1);
                if (n.Kids[i] == null) { n.Kids[i] = new Node(); if (level == 7) { n.Kids[i].Leaf = true; leaves++; } }
                n = n.Kids[i];
            }
            // The colour is added to the node where the walk ended, which is a new or existing
            // leaf.
            n.R += r; n.G += g; n.B += b; n.Count++; n.Leaf = true;
        }

        /// <summary>Shrink to at most max shades, then hand back the average colour of each.</summary>
        public int[] Palette(int max)
        {
            // Folds the deepest reducible node into a single leaf until at most max leaves remain.
            // Palette changes the tree, so the result reflects every call made so far.
            while (leaves > max)
            {
                int level = 7;
                while (level > 0 && reducible[level] == null) level--;
                var n = reducible[level];
                // Stops if nothing is left to fold, even when over max.
                if (n == null) break;
                reducible[level] = n.NextReducible;
                int merged = 0;
                if (n.Kids != null) for (int i = 0; i < 8; i++) if (n.Kids[i] != null) { Collect(n.Kids[i], n); merged++; }
                n.Kids = null; n.Leaf = true;
                leaves -= merged - 1;
            }
            var pal = new List<int>();
            Gather(root, pal);
            return pal.ToArray();
        }
        private static void Collect(Node k, Node into)
        {
            if (k.Kids != null) for (int i = 0; i < 8; i++) if (k.Kids[i] != null) Collect(k.Kids[i], into);
            into.R += k.R; into.G += k.G; into.B += k.B; into.Count += k.Count;
        }
        private static void Gather(Node n, List<int> pal)
        {
            if (n.Leaf && n.Count > 0)
            {
                // Each leaf becomes its average colour, in depth-first child order.
                pal.Add((int)(n.R / n.Count) << 16 | (int)(n.G / n.Count) << 8 | (int)(n.B / n.Count));
                return;
            }
            if (n.Kids != null) for (int i = 0; i < 8; i++) if (n.Kids[i] != null) Gather(n.Kids[i], pal);
        }
    }

    internal sealed class Nearest
    {
        private readonly int[] pal;
        /// <summary>
        /// Nearest indices cached by the top 5 bits of each channel (-1 means empty). The first
        /// lookup in a bucket decides it for every colour that shares it; for example r=255, g=0,
        /// b=8 maps to key 31745.
        /// </summary>
        private readonly short[] cache = new short[32768];   // 5 bits per channel
        public Nearest(int[] pal)
        {
            this.pal = pal;
            for (int i = 0; i < cache.Length; i++) cache[i] = -1;
        }
        public int Find(int r, int g, int b)
        {
            int key = ((r >> 3) << 10) | ((g >> 3) << 5) | (b >> 3);
            int hit = cache[key];
            if (hit >= 0) return hit;
            int best = 0, bestD = int.MaxValue;
            for (int i = 0; i < pal.Length; i++)
            {
                int p = pal[i];
                int dr = ((p >> 16) & 255) - r, dg = ((p >> 8) & 255) - g, db = (p & 255) - b;
                // Squared distance weighted 2:4:3 for R:G:B, so green differences count most.
                int d = dr * dr * 2 + dg * dg * 4 + db * db * 3;   // eye weights
                if (d < bestD) { bestD = d; best = i; }
            }
            cache[key] = (short)best;
            return best;
        }
    }
}
