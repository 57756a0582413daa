using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace SlyShot
{
    /// <summary>
    /// A solid box over what must not be seen. Always drawn fully opaque, whatever alpha the
    /// colour carries.
    /// </summary>
    internal sealed class RedactMark : AreaMark
    {
        public override string Type { get { return "redact"; } }

        public RedactMark() { C = Color.Black; }

        public override void Draw(Graphics g, RenderCtx ctx)
        {
            // Alpha is forced to 255 because a box that lets any of the covered content through
            // would not hide it.
            using (var b = new SolidBrush(Color.FromArgb(255, C))) g.FillRectangle(b, R);
        }
    }

    /// <summary>
    /// A piece of the picture shown larger somewhere else, with a line from where it was
    /// taken to where it is shown. Round unless stored as "rect".
    /// </summary>
    internal sealed class MagnifyMark : Mark
    {
        public RectangleF Src;
        public RectangleF Dst;
        public bool Circle = true;

        public override string Type { get { return "magnify"; } }

        /// <summary>
        /// The bounds take in both boxes and the line between them. They are widened by the pen
        /// width plus 2 so the outline stroke, which reaches past Dst, stays inside.
        /// </summary>
        public override RectangleF Bounds { get { return Mark.Inflate(RectangleF.Union(Src, Dst), W + 2f); } }

        /// <summary>Only the enlarged view moves; what it shows stays where it is.</summary>
        public override void Move(float dx, float dy) { Dst.Offset(dx, dy); }

        public override bool Hit(PointF p, float tol)
        {
            // Grabbing either box picks the mark. The connecting line alone does not.
            return Mark.Inflate(Dst, tol).Contains(p) || Mark.Inflate(Src, tol).Contains(p);
        }

        public override bool IsEffect { get { return true; } }

        /// <summary>
        /// Dst's position is left out because Move changes only that and the enlarged picture does
        /// not depend on it. Dragging the view therefore keeps the same key, while a new Src or
        /// view size changes it.
        /// </summary>
        public override string EffectKey { get { return "mag" + Src.ToString() + Dst.Size.ToString(); } }

        public override Bitmap MakeEffect(Bitmap original, bool preview)
        {
            // Src is clipped to the image. A Src lying wholly outside gives an empty rectangle and
            // no effect.
            Rectangle from = Mark.Clip(Src, original);
            // The view is at least 1×1 even when Dst has collapsed to zero width or height.
            int w = Math.Max(1, (int)Dst.Width);
            int h = Math.Max(1, (int)Dst.Height);
            if (from.Width < 1 || from.Height < 1) return null;

            var bmp = Pic.New(w, h);
            using (var g = Graphics.FromImage(bmp))
            {
                // At twice the size or more the pixels stay sharp squares; below that it is smoothed.
                g.InterpolationMode = (float)w / from.Width >= 2f
                    ? InterpolationMode.NearestNeighbor
                    : InterpolationMode.HighQualityBicubic;
                // Half puts pixel centres on half coordinates, so the enlarged squares line up
                // with the view's edges.
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(original, new Rectangle(0, 0, w, h), from, GraphicsUnit.Pixel);
            }
            return bmp;
        }

        public override void Draw(Graphics g, RenderCtx ctx)
        {
            // With no effect provider, or a null result, only the outlines are drawn.
            Bitmap view = ctx.Effect != null ? ctx.Effect(this) : null;

            using (var thin = new Pen(C, Math.Max(1f, W * 0.5f)))
            {
                // The source box and the link use a thinner pen, never under 1 px.
                g.DrawRectangle(thin, Src.X, Src.Y, Src.Width, Src.Height);
                var from = new PointF(Src.X + Src.Width / 2f, Src.Y + Src.Height / 2f);
                var to = new PointF(Dst.X + Dst.Width / 2f, Dst.Y + Dst.Height / 2f);
                g.DrawLine(thin, from, to);
            }

            if (view != null)
            {
                // The clip is set inside a saved state so it does not carry over to whatever is
                // drawn next with this Graphics.
                GraphicsState st = g.Save();
                using (var clip = new GraphicsPath())
                {
                    if (Circle) clip.AddEllipse(Dst);
                    else clip.AddRectangle(Dst);
                    g.SetClip(clip, CombineMode.Intersect);
                    // The view was made at Dst's truncated size, so it is drawn at the truncated
                    // position to match. The clip then cuts it round.
                    Pic.Blit(g, view, (int)Dst.X, (int)Dst.Y);
                }
                g.Restore(st);
            }

            // The outline is drawn after the view so it covers the clipped view's ragged edge.
            using (var pen = new Pen(C, W))
            {
                if (Circle) g.DrawEllipse(pen, Dst);
                else g.DrawRectangle(pen, Dst.X, Dst.Y, Dst.Width, Dst.Height);
            }
        }

        public override Dictionary<string, object> ToDict()
        {
            var d = base.ToDict();
            d["src"] = D.Arr(D.Rect(Src));
            d["dst"] = D.Arr(D.Rect(Dst));
            // "shape" is written only for rect, so the default circle stores nothing.
            if (!Circle) d["shape"] = "rect";
            return d;
        }

        protected override void Read(Dictionary<string, object> d)
        {
            base.Read(d);
            Src = D.ToRect(D.Floats(d, "src"));
            Dst = D.ToRect(D.Floats(d, "dst"));
            // A missing or unknown shape reads as a circle.
            Circle = D.Str(d, "shape", "circle") != "rect";
        }
    }

    /// <summary>
    /// A box to be left bright while the rest is darkened. The mark draws nothing itself.
    /// </summary>
    internal sealed class SpotlightMark : AreaMark
    {
        public override string Type { get { return "spotlight"; } }

        /// <summary>
        /// An alpha of 140 out of 255 is about 55% cover.
        /// </summary>
        public SpotlightMark() { C = Color.FromArgb(140, 0, 0, 0); }

        public override void Draw(Graphics g, RenderCtx ctx) { }
    }

    internal sealed class OcrWord
    {
        public string T;
        public RectangleF R;       // coordinates in the source image
    }

    internal sealed class OcrLine
    {
        public List<OcrWord> Words = new List<OcrWord>();
    }

    /// <summary>
    /// Reads text out of a picture, with where every word is.
    ///
    /// Windows' own OCR, which runs entirely on the machine and downloads nothing. It is given
    /// the image in memory as BGRA in a byte array.
    /// </summary>
    internal static class Ocr
    {
        /// <param name="err">why it could not run, for the face to say</param>
        public static List<OcrLine> Read(Bitmap src, out string err)
        {
            err = "";
            Windows.Media.Ocr.OcrEngine eng = null;
            // Exceptions are swallowed here so that a failed first try falls through to the en-US
            // engine.
            try { eng = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages(); } catch { }
            if (eng == null)
            {
                try { eng = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en-US")); } catch { }
            }
            if (eng == null) { err = "Windows has no text recognition language installed"; return null; }

            int maxDim = 10000;
            // If the limit cannot be read, 10000 stands.
            try { maxDim = (int)Windows.Media.Ocr.OcrEngine.MaxImageDimension; } catch { }

            // Small text is what this engine misses most, so a small picture is enlarged.
            // But never past the engine's own size limit.
            float want = (src.Width < 2200 && src.Height < 2200) ? 2f : 1f;
            while (want > 0.25f && (src.Width * want > maxDim || src.Height * want > maxDim)) want /= 2f;

            // At least 1 px, since a Bitmap cannot be 0 wide.
            int W = Math.Max(1, (int)(src.Width * want));
            int H = Math.Max(1, (int)(src.Height * want));
            byte[] px;
            using (var bmp = new Bitmap(W, H, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    // This also makes transparent areas white instead of black.
                    g.Clear(Color.White);       // the engine reads black text on white
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, new Rectangle(0, 0, W, H),
                                0, 0, src.Width, src.Height, GraphicsUnit.Pixel);
                }
                BitmapData bd = bmp.LockBits(new Rectangle(0, 0, W, H),
                                             ImageLockMode.ReadOnly,
                                             PixelFormat.Format32bppArgb);
                try
                {
                    // When rows carry no padding, the buffer is copied in one go. Otherwise it is
                    // copied row by row, dropping the padding, because the engine is told the rows
                    // are exactly W*4 bytes.
                    px = new byte[bd.Stride * H];
                    if (bd.Stride == W * 4) System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, px, 0, px.Length);
                    else
                    {
                        px = new byte[W * 4 * H];
                        for (int y = 0; y < H; y++)
                            System.Runtime.InteropServices.Marshal.Copy(bd.Scan0 + y * bd.Stride, px, y * W * 4, W * 4);
                    }
                }
                finally { bmp.UnlockBits(bd); }
            }

            try
            {
                // GDI+ 32bpp ARGB lies in memory as B,G,R,A, which is Bgra8. Every pixel is opaque
                // after the white fill, so premultiplied and straight alpha agree.
                using (var sb = Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromBuffer(
                           Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(px),
                           Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                           W, H,
                           Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied))
                {
                    // Recognition is given 30 seconds.
                    var res = Wait(eng.RecognizeAsync(sb), 30000);
                    if (res == null) { err = "the text recognition did not answer"; return null; }
                    var lines = new List<OcrLine>();
                    foreach (var l in res.Lines)
                    {
                        var line = new OcrLine();
                        // Back into source coordinates, since that is what everything else uses.
                        foreach (var w in l.Words)
                        {
                            var b = w.BoundingRect;
                            line.Words.Add(new OcrWord {
                                T = w.Text,
                                R = new RectangleF((float)(b.X / want), (float)(b.Y / want),
                                                   (float)(b.Width / want), (float)(b.Height / want)) });
                        }
                        // Lines with no words are dropped.
                        if (line.Words.Count > 0) lines.Add(line);
                    }
                    return lines;
                }
            }
            catch (Exception e) { err = e.Message; return null; }
        }

        /// <summary>
        /// Blocks the calling thread until the operation reports back or the time runs out.
        /// Null when it timed out (it is then cancelled) or did not complete successfully.
        /// </summary>
        private static T Wait<T>(Windows.Foundation.IAsyncOperation<T> op, int ms) where T : class
        {
            using (var done = new System.Threading.ManualResetEvent(false))
            {
                // The try is there because the operation can finish after a timeout, once the
                // event is already disposed. If it has finished before this assignment, WinRT
                // calls the handler at once, so there is no missed signal.
                op.Completed = (o, s) => { try { done.Set(); } catch { } };
                if (!done.WaitOne(ms)) { try { op.Cancel(); } catch { } return null; }
                // A cancelled or failed operation gives null without calling GetResults, which
                // would throw.
                return op.Status == Windows.Foundation.AsyncStatus.Completed ? op.GetResults() : null;
            }
        }
    }
}
