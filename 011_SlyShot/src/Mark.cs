using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SlyShot
{
    /// <summary>
    /// What a mark draws with: the picture under it and, for effect marks, the effect bitmap
    /// made from that picture (from the cache), or null when there is none.
    /// </summary>
    internal sealed class RenderCtx
    {
        public Bitmap Original;
        public Func<Mark, Bitmap> Effect;
    }

    /// <summary>
    /// One thing drawn on a screenshot, in picture pixels. Stored as a JSON object whose "type"
    /// names the kind; what a kind does not know is kept as it was (RawMark).
    /// </summary>
    internal abstract class Mark
    {
        public Color C = Style.Swatches[0];
        public float W = 3f;

        public abstract string Type { get; }
        public abstract RectangleF Bounds { get; }
        public abstract void Move(float dx, float dy);
        public abstract void Draw(Graphics g, RenderCtx ctx);

        /// <summary>
        /// By default a mark is picked anywhere inside its bounds, widened by tol.
        /// </summary>
        public virtual bool Hit(PointF p, float tol) { return Inflate(Bounds, tol).Contains(p); }

        // ---- effects: marks whose look is computed from the picture's pixels ----

        public virtual bool IsEffect { get { return false; } }
        /// <summary>
        /// Changes whenever the effect bitmap would come out differently, so the cache knows
        /// when to make it again.
        /// </summary>
        public virtual string EffectKey { get { return ""; } }
        public virtual Bitmap MakeEffect(Bitmap original, bool preview) { return null; }

        // ---- stored form ----

        public virtual Dictionary<string, object> ToDict()
        {
            var d = new Dictionary<string, object>();
            d["type"] = Type;
            d["c"] = D.Hex(C);
            d["w"] = Math.Round(W, 2);
            return d;
        }

        /// <summary>Colour and width keep the kind's defaults when they are not stored.</summary>
        protected virtual void Read(Dictionary<string, object> d)
        {
            C = D.Col(d, "c", C);
            W = (float)D.Num(d, "w", W);
        }

        public static Mark FromDict(Dictionary<string, object> d)
        {
            Mark m;
            switch (D.Str(d, "type"))
            {
                case "arrow": m = new ArrowMark(); break;
                case "line": m = new LineMark(); break;
                case "rect": m = new RectMark(); break;
                case "ellipse": m = new EllipseMark(); break;
                case "pen": m = new PenMark(); break;
                case "highlight": m = new HighlightMark(); break;
                case "text": m = new TextMark(); break;
                case "callout": m = new CalloutMark(); break;
                case "step": m = new StepMark(); break;
                case "blur": m = new BlurMark(); break;
                case "pixelate": m = new PixelateMark(); break;
                case "redact": m = new RedactMark(); break;
                case "spotlight": m = new SpotlightMark(); break;
                case "magnify": m = new MagnifyMark(); break;
                // A kind this version does not know is kept as stored and written back unchanged.
                default: return new RawMark(d);
            }
            m.Read(d);
            return m;
        }

        /// <summary>A deep copy, through the stored form.</summary>
        public Mark Clone() { return FromDict(ToDict()); }

        // ---- helpers the marks share ----

        /// <summary>
        /// The whole pixels r touches, cut to the picture. Empty when r lies outside it.
        /// </summary>
        public static Rectangle Clip(RectangleF r, Bitmap b)
        {
            var c = Rectangle.FromLTRB((int)Math.Floor(r.Left), (int)Math.Floor(r.Top),
                                       (int)Math.Ceiling(r.Right), (int)Math.Ceiling(r.Bottom));
            c.Intersect(new Rectangle(0, 0, b.Width, b.Height));
            return c;
        }

        /// <summary>
        /// White on dark colours, black on light ones, by perceived brightness: red, green and
        /// blue swatches take white, yellow and white take black.
        /// </summary>
        public static Color Contrast(Color c)
        {
            double lum = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
            return lum < 150 ? Color.White : Color.Black;
        }

        public static float DistToSegment(PointF p, PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float len2 = dx * dx + dy * dy;
            // A segment of no length is its one point.
            float t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
            float x = a.X + t * dx - p.X, y = a.Y + t * dy - p.Y;
            return (float)Math.Sqrt(x * x + y * y);
        }

        /// <summary>Grown by d on every side; a negative d shrinks it.</summary>
        public static RectangleF Inflate(RectangleF r, float d)
        {
            return new RectangleF(r.X - d, r.Y - d, r.Width + 2 * d, r.Height + 2 * d);
        }

        public static Pen RoundPen(Color c, float w)
        {
            return new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        }

        /// <summary>
        /// A rectangle with corners rounded by radius, which is held to half the shorter side.
        /// A radius of 0 gives square corners.
        /// </summary>
        public static GraphicsPath RoundRect(RectangleF r, float radius)
        {
            var p = new GraphicsPath();
            float rad = Math.Min(radius, Math.Min(r.Width, r.Height) / 2f);
            if (rad <= 0.5f) { p.AddRectangle(r); return p; }
            float d = rad * 2;
            p.AddArc(r.X, r.Y, d, d, 180, 90);
            p.AddArc(r.Right - d, r.Y, d, d, 270, 90);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }
    }
}
