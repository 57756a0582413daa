/*
 * Text-like marks and area effects. TextMark and CalloutMark measure text with the same pixel-unit
 * font from MakeFont. They render it through the shared DrawText, which turns the string into a
 * path so it can be outlined and filled. StepMark draws a numbered disc whose label also goes
 * through DrawText. AreaMark holds a plain rectangle and draws whatever bitmap ctx.Effect returns
 * for it; BlurMark and PixelateMark produce that bitmap in MakeEffect and name it with a key built
 * from the rectangle and strength. Each Read clamps sizes and counts into fixed ranges.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace SlyShot
{
    internal class TextMark : Mark
    {
        public string S = "";
        public float Size = 32;
        public PointF P;
        public Color? Box;
        public bool Outline;

        public override string Type { get { return "text"; } }

        /// <summary>
        /// Pixel units make Size a height in image pixels, whatever the screen DPI; sizes under 4
        /// are raised to 4.
        /// </summary>
        public static System.Drawing.Font MakeFont(float size)
        {
            return new System.Drawing.Font("Segoe UI Semibold", Math.Max(4f, size), FontStyle.Regular, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Measures on a throwaway 1×1 bitmap so no live Graphics is needed. An empty string is
        /// measured as a space, and the result is at least 0.4·Size wide and 1.2·Size tall, so an
        /// empty mark still has an area to click.
        /// </summary>
        protected SizeF TextSize()
        {
            using (var f = MakeFont(Size))
            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics gg = Graphics.FromImage(bmp))
            {
                gg.TextRenderingHint = TextRenderingHint.AntiAlias;
                SizeF sz = gg.MeasureString(S.Length == 0 ? " " : S, f, int.MaxValue, StringFormat.GenericTypographic);
                return new SizeF(Math.Max(sz.Width, Size * 0.4f), Math.Max(sz.Height, Size * 1.2f));
            }
        }
        protected float Pad { get { return Size * 0.35f; } }

        public override RectangleF Bounds
        {
            get
            {
                SizeF s = TextSize();
                // A box or outline extends Pad past the text (11.2 at Size 32), otherwise 2 px,
                // plus one more pixel.
                return Inflate(new RectangleF(P, s), (Box.HasValue || Outline ? Pad : 2) + 1);
            }
        }
        public override void Move(float dx, float dy) { P = new PointF(P.X + dx, P.Y + dy); }

        public override void Draw(Graphics g, RenderCtx ctx)
        {
            SizeF tsz = TextSize();
            if (Box.HasValue)
            {
                // The box surrounds the text by Pad, with corners rounded by a quarter of the font
                // size.
                using (GraphicsPath bp = Mark.RoundRect(Mark.Inflate(new RectangleF(P, tsz), Pad), Size * 0.25f))
                using (SolidBrush b = new SolidBrush(Box.Value)) g.FillPath(b, bp);
            }
            DrawText(g, S, new RectangleF(P, tsz), C, Outline, null, Size);
        }

        /// <summary>
        /// Renders text as a GraphicsPath with the size in world units. Without a format it is laid
        /// out from r's top-left corner; with one it is laid out inside r. Null or empty text draws
        /// nothing.
        /// </summary>
        public static void DrawText(Graphics g, string text, RectangleF r, Color color, bool outline,
                                    StringFormat fmt, float size)
        {
            if (string.IsNullOrEmpty(text)) return;
            using (GraphicsPath p = new GraphicsPath())
            using (FontFamily ff = new FontFamily("Segoe UI Semibold"))
            {
                if (fmt == null) p.AddString(text, ff, 0, size, r.Location, StringFormat.GenericTypographic);
                else { fmt.FormatFlags &= ~StringFormatFlags.LineLimit; p.AddString(text, ff, 0, size, r, fmt); }
                // The outline is stroked first and the fill drawn over it, so only the outer half
                // of the stroke shows. Its width is the larger of 1.5 and size/9, e.g. 4 px at
                // size 36.
                if (outline)
                    using (Pen op = new Pen(Mark.Contrast(color), Math.Max(1.5f, size / 9f)) { LineJoin = LineJoin.Round })
                        g.DrawPath(op, p);
                using (SolidBrush b = new SolidBrush(color)) g.FillPath(b, p);
            }
        }

        public override Dictionary<string, object> ToDict()
        {
            var d = base.ToDict();
            d["p"] = D.Arr(new[] { P.X, P.Y }); d["s"] = S; d["size"] = Math.Round(Size, 1);
            if (Box.HasValue) d["box"] = D.Hex(Box.Value);
            if (Outline) d["outline"] = true;
            return d;
        }
        protected override void Read(Dictionary<string, object> d)
        {
            base.Read(d);
            float[] a = D.Floats(d, "p");
            if (a != null && a.Length >= 2) P = new PointF(a[0], a[1]);
            // Size is clamped to 4–600.
            S = D.Str(d, "s", ""); Size = (float)Math.Max(4, Math.Min(600, D.Num(d, "size", 32)));
            string box = D.Str(d, "box", "");
            // A box colour is restored only when "box" is a non-empty string; a value that cannot
            // be parsed falls back to black.
            if (box != "") Box = D.ParseColor(box, Color.Black);
            Outline = D.Bool(d, "outline", false);
        }
    }

    /// <summary>
    /// Speech-bubble mark: a filled rounded rectangle R with a triangular tail pointing to Tail. It
    /// holds wrapped, centred text drawn in Mark.Contrast of the fill colour.
    /// </summary>
    internal sealed class CalloutMark : Mark
    {
        public string S = "";
        public float Size = 28;
        public RectangleF R;
        public PointF Tail;

        public override string Type { get { return "callout"; } }
        /// <summary>
        /// The 2×2 square around Tail keeps the tail tip inside the bounds even when it lies
        /// outside R.
        /// </summary>
        public override RectangleF Bounds { get { return Inflate(RectangleF.Union(R, new RectangleF(Tail.X - 1, Tail.Y - 1, 2, 2)), 2); } }
        public override void Move(float dx, float dy) { R.Offset(dx, dy); Tail = new PointF(Tail.X + dx, Tail.Y + dy); }

        /// <summary>
        /// Grows R, never shrinks it, until S fits: first wide enough for the longest word, then
        /// tall enough for the wrapped text. With Size 28 the padding is 11.2, so a 90 px word
        /// needs a width of 114.4.
        /// </summary>
        public void Fit()
        {
            if (string.IsNullOrEmpty(S)) return;
            float pad = Size * 0.4f;
            using (var f = TextMark.MakeFont(Size))
            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                float w = 0;
                foreach (var w1 in S.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    w = Math.Max(w, g.MeasureString(w1, f, int.MaxValue, StringFormat.GenericTypographic).Width);
                if (w + pad * 2 + 2 > R.Width) R.Width = w + pad * 2 + 2;
                // Passing the inner width makes MeasureString wrap the text as it will be drawn;
                // the width is at least 1.
                SizeF tsz = g.MeasureString(S, f, (int)Math.Max(1, R.Width - pad * 2), StringFormat.GenericTypographic);
                float need = tsz.Height + pad * 2 + 2;
                if (need > R.Height)
                {
                    // A tail below the box moves down by the same growth, so it keeps its distance
                    // from the bottom edge.
                    if (Tail.Y > R.Bottom) Tail = new PointF(Tail.X, Tail.Y + (need - R.Height));
                    R.Height = need;
                }
            }
        }
        public override bool Hit(PointF p, float tol)
        {
            if (Mark.Inflate(R, tol).Contains(p)) return true;
            PointF c = new PointF(R.X + R.Width / 2f, R.Y + R.Height / 2f);
            // Along the tail, a point is hit within tol plus 0.12 of the smaller side of the line
            // from the centre to Tail.
            return DistToSegment(p, c, Tail) <= tol + Math.Min(R.Width, R.Height) * 0.12f;
        }

        public override void Draw(Graphics g, RenderCtx ctx)
        {
            if (R.Width < 2 || R.Height < 2) return;
            // The corner radius is half the font size but at most a third of the smaller side, so
            // small boxes keep straight edges.
            float corner = Math.Min(Size * 0.5f, Math.Min(R.Width, R.Height) / 3f);
            using (SolidBrush b = new SolidBrush(C))
            {
                // The tail is drawn only when Tail lies outside R and more than 1 px from the
                // centre. Its base spans 0.16 of the smaller side each way across the centre, and
                // the box drawn afterwards covers it.
                if (!R.Contains(Tail))
                {
                    PointF c = new PointF(R.X + R.Width / 2f, R.Y + R.Height / 2f);
                    float ux = Tail.X - c.X, uy = Tail.Y - c.Y, l = (float)Math.Sqrt(ux * ux + uy * uy);
                    if (l > 1)
                    {
                        float wide = Math.Min(R.Width, R.Height) * 0.16f;
                        float nx = -uy / l, ny = ux / l;
                        g.FillPolygon(b, new[] {
                            new PointF(c.X + nx * wide, c.Y + ny * wide), Tail,
                            new PointF(c.X - nx * wide, c.Y - ny * wide) });
                    }
                }
                using (GraphicsPath pth = Mark.RoundRect(R, corner))
                    g.FillPath(b, pth);
            }
            // Text sits in R inset by 0.4·Size, with wrapping turned on; if that inner area is 4
            // px or less on a side, no text is drawn.
            RectangleF ri = Mark.Inflate(R, -Size * 0.4f);
            if (ri.Width > 4 && ri.Height > 4)
                using (StringFormat fmt = new StringFormat(StringFormat.GenericTypographic))
                {
                    fmt.Alignment = StringAlignment.Center; fmt.LineAlignment = StringAlignment.Center;
                    fmt.FormatFlags &= ~StringFormatFlags.NoWrap;
                    TextMark.DrawText(g, S, ri, Mark.Contrast(C), false, fmt, Size);
                }
        }

        public override Dictionary<string, object> ToDict()
        {
            var d = base.ToDict();
            d["r"] = D.Arr(D.Rect(R)); d["tail"] = D.Arr(new[] { Tail.X, Tail.Y });
            d["s"] = S; d["size"] = Math.Round(Size, 1);
            return d;
        }

        protected override void Read(Dictionary<string, object> d)
        {
            base.Read(d);
            R = D.ToRect(D.Floats(d, "r"));
            float[] t = D.Floats(d, "tail");
            if (t != null && t.Length >= 2) Tail = new PointF(t[0], t[1]);
            // Size is clamped to 4–400.
            S = D.Str(d, "s", ""); Size = (float)Math.Max(4, Math.Min(400, D.Num(d, "size", 28)));
        }
    }

    /// <summary>
    /// Numbered disc marker: a filled circle of diameter Dia centred on P, with a thin ring and the
    /// number N.
    /// </summary>
    internal sealed class StepMark : Mark
    {
        public int N = 1;
        public float Dia = 48;
        public PointF P;

        public override string Type { get { return "step"; } }
        public override RectangleF Bounds { get { return new RectangleF(P.X - Dia / 2 - 1, P.Y - Dia / 2 - 1, Dia + 2, Dia + 2); } }
        public override void Move(float dx, float dy) { P = new PointF(P.X + dx, P.Y + dy); }
        public override bool Hit(PointF p, float tol)
        {
            float dx = p.X - P.X, dy = p.Y - P.Y;
            return Math.Sqrt(dx * dx + dy * dy) <= Dia / 2f + tol;
        }

        public override void Draw(Graphics g, RenderCtx ctx)
        {
            RectangleF r = new RectangleF(P.X - Dia / 2, P.Y - Dia / 2, Dia, Dia);
            using (SolidBrush b = new SolidBrush(C)) g.FillEllipse(b, r);
            // The ring is white when the contrast colour is white, otherwise dark grey, at alpha
            // 200. Its width is Dia/18 (at least 1) and it is inset by Dia/36.
            using (Pen ring = new Pen(Color.FromArgb(200, Mark.Contrast(C) == Color.White ? Color.White : Color.FromArgb(40, 40, 40)), Math.Max(1, Dia / 18f)))
                g.DrawEllipse(ring, Mark.Inflate(r, -Dia / 36f));
            string t = N.ToString();
            // The font shrinks with the digit count: for Dia 48, one digit gives 29.76, two 24.96,
            // three or more 20.16.
            float fs = Dia * (t.Length >= 3 ? 0.42f : t.Length == 2 ? 0.52f : 0.62f);
            using (StringFormat fmt = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                TextMark.DrawText(g, t, r, Mark.Contrast(C), false, fmt, fs);
        }

        public override Dictionary<string, object> ToDict()
        {
            var d = base.ToDict(); d["p"] = D.Arr(new[] { P.X, P.Y }); d["n"] = N; d["d"] = Math.Round(Dia, 1);
            return d;
        }
        protected override void Read(Dictionary<string, object> d)
        {
            base.Read(d);
            float[] a = D.Floats(d, "p"); if (a != null && a.Length >= 2) P = new PointF(a[0], a[1]);
            // Loading limits N to 1–999, so a loaded number has at most three digits; Dia is
            // limited to 8–600.
            N = (int)Math.Max(1, Math.Min(999, D.Num(d, "n", 1)));
            Dia = (float)Math.Max(8, Math.Min(600, D.Num(d, "d", 48)));
        }
    }

    /// <summary>
    /// Base for rectangular effects, where the rectangle is the whole state and also the bounds.
    /// DrawEffect blits the bitmap from ctx.Effect at the rectangle's clipped corner. It draws
    /// nothing when there is no callback or the callback returns null.
    /// </summary>
    internal abstract class AreaMark : Mark
    {
        public RectangleF R;

        public override RectangleF Bounds { get { return R; } }
        public override void Move(float dx, float dy) { R.Offset(dx, dy); }
        public override Dictionary<string, object> ToDict() { var d = base.ToDict(); d["r"] = D.Arr(D.Rect(R)); return d; }
        protected override void Read(Dictionary<string, object> d) { base.Read(d); R = D.ToRect(D.Floats(d, "r")); }
        protected void DrawEffect(Graphics g, RenderCtx ctx)
        {
            Bitmap fx = ctx.Effect != null ? ctx.Effect(this) : null;
            if (fx != null)
            {
                Point cp = Mark.Clip(R, ctx.Original).Location;
                Pic.Blit(g, fx, cp.X, cp.Y);
            }
        }
    }

    internal sealed class BlurMark : AreaMark
    {
        public int K = 12;
        public override string Type { get { return "blur"; } }
        public override bool IsEffect { get { return true; } }
        public override string EffectKey { get { return "blur" + R.ToString() + K; } }
        /// <summary>
        /// A preview uses pixelation with blocks of at least 4 instead of blur; the final render
        /// uses a real blur of strength K.
        /// </summary>
        public override Bitmap MakeEffect(Bitmap original, bool preview)
        {
            Rectangle clip = Mark.Clip(R, original);
            if (!preview) return Effects.Blur(original, clip, K);
            return Effects.Pixelate(original, clip, Math.Max(4, K));
        }
        public override void Draw(Graphics g, RenderCtx ctx) { DrawEffect(g, ctx); }
        public override Dictionary<string, object> ToDict() { var d = base.ToDict(); d["k"] = K; return d; }
        /// <summary>
        /// K is clamped to 1–200.
        /// </summary>
        protected override void Read(Dictionary<string, object> d) { base.Read(d); K = (int)Math.Max(1, Math.Min(200, D.Num(d, "k", 12))); }
    }

    internal sealed class PixelateMark : AreaMark
    {
        public int K = 14;
        public override string Type { get { return "pixelate"; } }
        public override bool IsEffect { get { return true; } }
        public override string EffectKey { get { return "pix" + R.ToString() + K; } }
        public override Bitmap MakeEffect(Bitmap original, bool preview)
        {
            return Effects.Pixelate(original, Mark.Clip(R, original), K);
        }
        public override void Draw(Graphics g, RenderCtx ctx) { DrawEffect(g, ctx); }
        public override Dictionary<string, object> ToDict() { var d = base.ToDict(); d["k"] = K; return d; }
        /// <summary>
        /// K is clamped to 2–200.
        /// </summary>
        protected override void Read(Dictionary<string, object> d) { base.Read(d); K = (int)Math.Max(2, Math.Min(200, D.Num(d, "k", 14))); }
    }
}
