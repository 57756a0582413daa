/*
 * Draws an arrow as a shaft plus a filled triangular head at B. The head is sized from the stroke
 * width and shrinks on short arrows. The shaft comes from the base LineMark's DrawPath, so when
 * Mid is set the head is aimed along the curve's last stretch rather than straight from A.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SlyShot
{
    internal sealed class ArrowMark : LineMark
    {
        public override string Type { get { return "arrow"; } }
        public override void Draw(Graphics g, RenderCtx ctx)
        {
            PointF dirFrom = Mid.HasValue ? CurveAt(0.9f) : A;
            float dx = B.X - dirFrom.X, dy = B.Y - dirFrom.Y;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            // Under half a pixel between B and the direction point there is no usable direction,
            // so nothing is drawn, shaft included.
            if (len < 0.5f) return;
            float ux = dx / len, uy = dy / len;
            float head = Math.Max(W * 3.6f, 12f);
            float wide = head * 0.62f;
            float straight = (float)Math.Sqrt((B.X - A.X) * (B.X - A.X) + (B.Y - A.Y) * (B.Y - A.Y));
            // Keeps the head inside the arrow: with W=5 the head is 18 long and 11.16 wide, but if
            // A to B is only 15 (under 21.6) the head becomes 12.5 and the width 7.75.
            if (straight < head * 1.2f) { head = straight / 1.2f; wide = head * 0.62f; }
            PointF bse = new PointF(B.X - ux * head, B.Y - uy * head);
            // The shaft stops 0.6 of the head short of B, so its round cap ends inside the
            // triangle instead of poking past the tip.
            using (Pen shaft = Mark.RoundPen(C, W))
                DrawPath(g, shaft, new PointF(B.X - ux * head * 0.6f, B.Y - uy * head * 0.6f));
            PointF[] head3 = { B,
                               new PointF(bse.X - uy * wide, bse.Y + ux * wide),
                               new PointF(bse.X + uy * wide, bse.Y - ux * wide) };
            using (SolidBrush br = new SolidBrush(C)) g.FillPolygon(br, head3);
            // Stroking the triangle's edge in the same colour rounds its corners.
            using (Pen jp = new Pen(C, Math.Max(1f, W * 0.35f)) { LineJoin = LineJoin.Round })
                g.DrawPolygon(jp, head3);
        }

    }
}
