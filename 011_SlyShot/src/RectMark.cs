/*
 * Rectangle mark, either outlined with a pen of width W or filled, with corners rounded by Radius
 * through Mark.RoundRect. EllipseMark derives from it and keeps its storage, bounds and movement.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SlyShot
{
    internal class RectMark : Mark
    {
        public RectangleF R;
        public bool Fill;
        public float Radius;
        public override string Type { get { return "rect"; } }
        public override RectangleF Bounds { get { return Inflate(R, W / 2f + 1f); } }
        public override void Move(float dx, float dy) { R.Offset(dx, dy); }
        public override bool Hit(PointF p, float tol)
        {
            if (Fill) return Inflate(R, tol).Contains(p);
            RectangleF outer = Inflate(R, tol + W / 2f);
            RectangleF inner = Inflate(R, -(tol + W / 2f));
            // An outline is hit only on a band of tol plus half the pen width around the edge.
            // When the rectangle is too small for the inner box to exist, the whole outer box
            // counts.
            return outer.Contains(p) && !(inner.Width > 0 && inner.Height > 0 && inner.Contains(p));
        }

        public override void Draw(Graphics g, RenderCtx ctx)
        {
            using (GraphicsPath path = RoundRect(R, Radius))
            {
                if (Fill)
                {
                    using (SolidBrush b = new SolidBrush(C)) g.FillPath(b, path);
                    return;
                }
                using (Pen p = new Pen(C, W) { LineJoin = LineJoin.Round }) g.DrawPath(p, path);
            }
        }
        /// <summary>
        /// Fill and radius are left out at their defaults, and Radius is rounded to one decimal.
        /// </summary>
        public override Dictionary<string, object> ToDict() { var d = base.ToDict(); d["r"] = D.Arr(D.Rect(R)); if (Fill) d["fill"] = true; if (Radius > 0) d["radius"] = Math.Round(Radius, 1); return d; }
        protected override void Read(Dictionary<string, object> d) { base.Read(d); R = D.ToRect(D.Floats(d, "r")); Fill = D.Bool(d, "fill", false); Radius = (float)D.Num(d, "radius", 0); }
    }
}
