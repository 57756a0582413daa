using System;
using System.Collections.Generic;
using System.Drawing;

namespace SlyShot
{
    /// <summary>
    /// A line from A to B, straight, or bent through Mid when the middle handle has been dragged:
    /// then it is the one smooth curve from A to B that passes through Mid.
    /// </summary>
    internal class LineMark : Mark
    {
        public PointF A, B;
        public PointF? Mid;

        public override string Type { get { return "line"; } }

        /// <summary>
        /// The curve's control point, placed so the curve is at Mid halfway along.
        /// </summary>
        private PointF Ctrl
        {
            get { PointF m = Mid.Value; return new PointF(2 * m.X - (A.X + B.X) / 2f, 2 * m.Y - (A.Y + B.Y) / 2f); }
        }

        /// <summary>The point at t (0 at A, 1 at B) along the line or the curve.</summary>
        public PointF CurveAt(float t)
        {
            if (!Mid.HasValue) return new PointF(A.X + (B.X - A.X) * t, A.Y + (B.Y - A.Y) * t);
            PointF c = Ctrl;
            float u = 1 - t;
            return new PointF(u * u * A.X + 2 * u * t * c.X + t * t * B.X, u * u * A.Y + 2 * u * t * c.Y + t * t * B.Y);
        }

        /// <summary>
        /// Strokes the line from A to end, which is B or a point short of it (where an arrow's
        /// head begins), following the bend when there is one.
        /// </summary>
        public void DrawPath(Graphics g, Pen pen, PointF end)
        {
            if (!Mid.HasValue) { g.DrawLine(pen, A, end); return; }
            PointF c = Ctrl;
            // The curve as a cubic Bezier: exact when end is B.
            g.DrawBezier(pen, A, new PointF(A.X + (c.X - A.X) * 2 / 3f, A.Y + (c.Y - A.Y) * 2 / 3f),
                         new PointF(end.X + (c.X - end.X) * 2 / 3f, end.Y + (c.Y - end.Y) * 2 / 3f), end);
        }

        /// <summary>The line as 16 straight pieces (1 when it is straight).</summary>
        private PointF[] Points()
        {
            int n = Mid.HasValue ? 16 : 1;
            var pts = new PointF[n + 1];
            for (int i = 0; i <= n; i++) pts[i] = CurveAt(i / (float)n);
            return pts;
        }

        public override RectangleF Bounds
        {
            get
            {
                var pts = Points();
                float l = pts[0].X, t = pts[0].Y, r = l, b = t;
                foreach (var p in pts) { l = Math.Min(l, p.X); t = Math.Min(t, p.Y); r = Math.Max(r, p.X); b = Math.Max(b, p.Y); }
                // An arrow's head reaches out sideways by 0.62 of its length.
                float pad = this is ArrowMark ? Math.Max(W * 3.6f, 12f) * 0.62f : W / 2f;
                return Inflate(RectangleF.FromLTRB(l, t, r, b), pad + 1f);
            }
        }

        public override void Move(float dx, float dy)
        {
            A = new PointF(A.X + dx, A.Y + dy);
            B = new PointF(B.X + dx, B.Y + dy);
            if (Mid.HasValue) Mid = new PointF(Mid.Value.X + dx, Mid.Value.Y + dy);
        }

        public override bool Hit(PointF p, float tol)
        {
            var pts = Points();
            for (int i = 1; i < pts.Length; i++)
                if (DistToSegment(p, pts[i - 1], pts[i]) <= tol + W / 2f) return true;
            return false;
        }

        public override void Draw(Graphics g, RenderCtx ctx)
        {
            using (Pen p = RoundPen(C, W)) DrawPath(g, p, B);
        }

        /// <summary>"mid" is written only for a bent line.</summary>
        public override Dictionary<string, object> ToDict()
        {
            var d = base.ToDict();
            d["a"] = D.Arr(A.X, A.Y); d["b"] = D.Arr(B.X, B.Y);
            if (Mid.HasValue) d["mid"] = D.Arr(Mid.Value.X, Mid.Value.Y);
            return d;
        }

        protected override void Read(Dictionary<string, object> d)
        {
            base.Read(d);
            float[] a = D.Floats(d, "a"), b = D.Floats(d, "b"), m = D.Floats(d, "mid");
            if (a != null && a.Length >= 2) A = new PointF(a[0], a[1]);
            if (b != null && b.Length >= 2) B = new PointF(b[0], b[1]);
            if (m != null && m.Length >= 2) Mid = new PointF(m[0], m[1]);
        }
    }
}
