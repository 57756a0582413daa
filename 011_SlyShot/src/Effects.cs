using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SlyShot
{
    /// <summary>
    /// Pixel effects on a rectangle of a picture. Each returns a new bitmap of the rectangle's
    /// size, to be drawn at its corner, or null when the rectangle is empty. The source is only
    /// read. Pixels are worked on premultiplied, so transparent edges blur without dark fringes.
    /// </summary>
    internal static class Effects
    {
        /// <summary>
        /// Three box blurs each way, which is close to a Gaussian of about radius: a shadow of 24
        /// spreads some 48 pixels. Past the rectangle's edge its edge pixels repeat.
        /// </summary>
        public static Bitmap Blur(Bitmap src, Rectangle r, int radius)
        {
            if (r.Width < 1 || r.Height < 1) return null;
            byte[] a = Read(src, r), b = new byte[a.Length];
            int w = r.Width, h = r.Height, rad = Math.Max(1, radius);
            for (int pass = 0; pass < 3; pass++)
            {
                Box(a, b, w, h, 4, w * 4, rad);      // along the rows
                Box(b, a, h, w, w * 4, 4, rad);      // along the columns
            }
            return Write(a, w, h);
        }

        /// <summary>
        /// Square blocks of block pixels, each the mean of what it covers, counted from the
        /// rectangle's corner; the last row and column of blocks may be narrower.
        /// </summary>
        public static Bitmap Pixelate(Bitmap src, Rectangle r, int block)
        {
            if (r.Width < 1 || r.Height < 1) return null;
            byte[] px = Read(src, r);
            int w = r.Width, h = r.Height, n = Math.Max(1, block);
            var sum = new long[4];
            for (int by = 0; by < h; by += n)
                for (int bx = 0; bx < w; bx += n)
                {
                    int ex = Math.Min(w, bx + n), ey = Math.Min(h, by + n), count = (ex - bx) * (ey - by);
                    Array.Clear(sum, 0, 4);
                    for (int y = by; y < ey; y++)
                        for (int x = bx; x < ex; x++)
                            for (int c = 0; c < 4; c++) sum[c] += px[(y * w + x) * 4 + c];
                    for (int y = by; y < ey; y++)
                        for (int x = bx; x < ex; x++)
                            for (int c = 0; c < 4; c++) px[(y * w + x) * 4 + c] = (byte)((sum[c] + count / 2) / count);
                }
            return Write(px, w, h);
        }

        /// <summary>
        /// Each pixel times the colour, channel by channel, as a highlighter tints paper: white
        /// takes the colour, black stays black. Alpha is kept.
        /// </summary>
        public static Bitmap Multiply(Bitmap src, Rectangle r, Color c)
        {
            if (r.Width < 1 || r.Height < 1) return null;
            byte[] px = Read(src, r);
            for (int i = 0; i < px.Length; i += 4)
            {
                px[i] = (byte)(px[i] * c.B / 255);
                px[i + 1] = (byte)(px[i + 1] * c.G / 255);
                px[i + 2] = (byte)(px[i + 2] * c.R / 255);
            }
            return Write(px, r.Width, r.Height);
        }

        /// <summary>
        /// One box pass of radius rad over lines of count pixels: step is the distance between
        /// neighbours in a line, lineStep between lines, so one method runs along rows or columns.
        /// </summary>
        private static void Box(byte[] s, byte[] d, int count, int lines, int step, int lineStep, int rad)
        {
            int n = rad * 2 + 1;
            for (int l = 0; l < lines; l++)
            {
                int o = l * lineStep;
                for (int c = 0; c < 4; c++)
                {
                    int sum = 0;
                    for (int i = -rad; i <= rad; i++) sum += s[o + Math.Max(0, Math.Min(count - 1, i)) * step + c];
                    for (int i = 0; i < count; i++)
                    {
                        d[o + i * step + c] = (byte)((sum + n / 2) / n);
                        sum += s[o + Math.Min(count - 1, i + rad + 1) * step + c] - s[o + Math.Max(0, i - rad) * step + c];
                    }
                }
            }
        }

        /// <summary>The rectangle's pixels as premultiplied BGRA, row after row, with no padding.</summary>
        private static byte[] Read(Bitmap src, Rectangle r)
        {
            var px = new byte[r.Width * r.Height * 4];
            BitmapData bd = src.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                for (int y = 0; y < r.Height; y++)
                    Marshal.Copy(bd.Scan0 + y * bd.Stride, px, y * r.Width * 4, r.Width * 4);
            }
            finally { src.UnlockBits(bd); }
            return px;
        }

        private static Bitmap Write(byte[] px, int w, int h)
        {
            var b = Pic.New(w, h);
            BitmapData bd = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try
            {
                for (int y = 0; y < h; y++)
                    Marshal.Copy(px, y * w * 4, bd.Scan0 + y * bd.Stride, w * 4);
            }
            finally { b.UnlockBits(bd); }
            return b;
        }
    }
}
