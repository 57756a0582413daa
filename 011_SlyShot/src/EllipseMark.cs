/*
 * Ellipse variant of RectMark that keeps its rectangle, fill flag, bounds, movement and storage,
 * and replaces only hit testing and drawing.
 */
using System;
using System.Drawing;

namespace SlyShot
{
    internal sealed class EllipseMark : RectMark
    {
        public override string Type { get { return "ellipse"; } }
        public override bool Hit(PointF p, float tol)
        {
            if (R.Width < 1 || R.Height < 1) return false;
            double cx = R.X + R.Width / 2.0, cy = R.Y + R.Height / 2.0;
            // Scales the point into unit-circle space, so d is exactly 1 on the outline.
            // Tolerances are divided by half the smaller side: tol 5 on a 100×50 filled ellipse
            // allows d up to 1.2. Ellipses under 1 px on either side are never hit.
            double nx = (p.X - cx) / (R.Width / 2.0), ny = (p.Y - cy) / (R.Height / 2.0);
            double d = Math.Sqrt(nx * nx + ny * ny);
            if (Fill) return d <= 1 + (tol / Math.Min(R.Width, R.Height)) * 2;
            double th = (tol + W / 2f) / Math.Min(R.Width, R.Height) * 2;
            return Math.Abs(d - 1) <= th;
        }
        public override void Draw(Graphics g, RenderCtx ctx)
        {
            if (Fill) { using (SolidBrush b = new SolidBrush(C)) g.FillEllipse(b, R); }
            else using (Pen p = new Pen(C, W)) g.DrawEllipse(p, R);
        }
    }
}
