/*
 * Freehand pen stroke. Each point in Pts pairs by index with a pressure from 0 to 1 in Pr, and a
 * missing pressure counts as 0.5. WidthAt turns pressure into width, and both segment hit testing
 * and drawing use it. Uniform pressure is drawn as one polyline; varying pressure is drawn as
 * short pieces whose widths blend along each segment. Saved data is a flat list of x, y, pressure
 * triples.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace SlyShot
{
    internal sealed class PenMark : Mark
    {
        public override string Type { get { return "pen"; } }
        public List<PointF> Pts = new List<PointF>();
        public List<float> Pr = new List<float>();

        public override RectangleF Bounds
        {
            get
            {
                if (Pts.Count == 0) return RectangleF.Empty;
                float l = Pts.Min(p => p.X), t = Pts.Min(p => p.Y), r = Pts.Max(p => p.X), b = Pts.Max(p => p.Y);
                // 1.6W is the widest pressure stroke, well over its half-width, plus one pixel.
                return Inflate(RectangleF.FromLTRB(l, t, r, b), W * 1.6f + 1f);
            }
        }
        public override void Move(float dx, float dy) { for (int i = 0; i < Pts.Count; i++) Pts[i] = new PointF(Pts[i].X + dx, Pts[i].Y + dy); }
        public override bool Hit(PointF p, float tol)
        {
            // A lone point is drawn as a dot, so it is hit within tol plus W.
            if (Pts.Count == 1) return DistToSegment(p, Pts[0], Pts[0]) <= tol + W;
            for (int i = 1; i < Pts.Count; i++)
                if (DistToSegment(p, Pts[i - 1], Pts[i]) <= tol + WidthAt(i) / 2f) return true;
            return false;
        }
        /// <summary>
        /// Width runs linearly from 0.4W at pressure 0 through W at 0.5 to 1.6W at 1, and never
        /// drops below 0.5 px.
        /// </summary>
        private float WidthAt(int i) { float p = i < Pr.Count ? Pr[i] : 0.5f; return Math.Max(0.5f, W * (0.4f + 1.2f * p)); }

        public override void Draw(Graphics g, RenderCtx ctx)
        {
            if (Pts.Count == 0) return;
            if (Pts.Count == 1) { float w = WidthAt(0); using (SolidBrush b = new SolidBrush(C)) g.FillEllipse(b, Pts[0].X - w / 2, Pts[0].Y - w / 2, w, w); return; }
            // When every pressure is within 0.01 of the first, one round-joined polyline looks the
            // same and avoids seams between segments.
            if (Pr.Count == 0 || Pr.All(x => Math.Abs(x - Pr[0]) < 0.01f))
            {
                using (Pen p = RoundPen(C, WidthAt(0))) g.DrawLines(p, Pts.ToArray());
                return;
            }
            for (int i = 1; i < Pts.Count; i++)
            {
                PointF a = Pts[i - 1], b = Pts[i];
                float wa = WidthAt(i - 1), wb = WidthAt(i);
                float dist = (float)Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                // Pieces are about as long as the thinner end is wide, keeping width steps small.
                // With W=10 and pressures 0.2 and 0.8, widths are 6.4 and 13.6, and a 40 px
                // segment splits into 6 pieces. Width changes under 0.3 px need no split, and 200
                // is the cap.
                int n = Math.Abs(wb - wa) < 0.3f ? 1 : Math.Max(1, Math.Min(200, (int)(dist / Math.Max(2f, Math.Min(wa, wb)))));
                for (int k = 0; k < n; k++)
                {
                    float f0 = k / (float)n, f1 = (k + 1) / (float)n;
                    PointF s0 = new PointF(a.X + (b.X - a.X) * f0, a.Y + (b.Y - a.Y) * f0);
                    PointF s1 = new PointF(a.X + (b.X - a.X) * f1, a.Y + (b.Y - a.Y) * f1);
                    // Each piece uses the width at its midpoint, and round caps hide the joins
                    // between pieces.
                    using (Pen p = RoundPen(C, wa + (wb - wa) * (f0 + f1) / 2f)) g.DrawLine(p, s0, s1);
                }
            }
        }
        public override Dictionary<string, object> ToDict()
        {
            var d = base.ToDict();
            var xs = new List<float>();
            for (int i = 0; i < Pts.Count; i++) { xs.Add(Pts[i].X); xs.Add(Pts[i].Y); xs.Add(i < Pr.Count ? Pr[i] : 0.5f); }
            d["pts"] = D.Arr(xs.ToArray());
            return d;
        }
        protected override void Read(Dictionary<string, object> d)
        {
            base.Read(d);
            float[] f = D.Floats(d, "pts");
            if (f == null) return;
            // An incomplete trailing triple is ignored and pressures are clamped to 0–1; points
            // are appended to the existing lists.
            for (int i = 0; i + 2 < f.Length; i += 3) { Pts.Add(new PointF(f[i], f[i + 1])); Pr.Add(Math.Max(0f, Math.Min(1f, f[i + 2]))); }
        }
    }
}
