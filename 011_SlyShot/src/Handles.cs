using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SlyShot
{
    /// <summary>
    /// The handles of a selected mark, in picture pixels, and what dragging each one does.
    /// A box has eight, clockwise from the top-left corner: 0 top-left, 1 top, 2 top-right,
    /// 3 right, 4 bottom-right, 5 bottom, 6 bottom-left, 7 left. A line has its two ends and
    /// its middle (2, drawn round), a callout its box and its tail (8, drawn round), a
    /// magnifier the box it magnifies (0-7) and its view (8-15). Other marks have none.
    /// </summary>
    internal static class Handles
    {
        public static PointF[] BoxPoints(RectangleF r)
        {
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            return new[] {
                new PointF(r.Left, r.Top), new PointF(cx, r.Top), new PointF(r.Right, r.Top), new PointF(r.Right, cy),
                new PointF(r.Right, r.Bottom), new PointF(cx, r.Bottom), new PointF(r.Left, r.Bottom), new PointF(r.Left, cy) };
        }

        public static PointF[] Of(Mark m)
        {
            var l = m as LineMark;
            if (l != null) return new[] { l.A, l.B, l.CurveAt(0.5f) };
            var c = m as CalloutMark;
            if (c != null) { var p = new List<PointF>(BoxPoints(c.R)); p.Add(c.Tail); return p.ToArray(); }
            var g = m as MagnifyMark;
            if (g != null) { var p = new List<PointF>(BoxPoints(g.Src)); p.AddRange(BoxPoints(g.Dst)); return p.ToArray(); }
            if (m is RectMark) return BoxPoints(((RectMark)m).R);
            if (m is AreaMark) return BoxPoints(((AreaMark)m).R);
            // A highlighted box has handles; a freehand stroke has none.
            var h = m as HighlightMark;
            if (h != null && h.Pts == null) return BoxPoints(h.R);
            return new PointF[0];
        }

        public static Cursor CursorOf(Mark m, int i)
        {
            if (m is LineMark) return i == 2 ? Cursors.Hand : Cursors.SizeAll;
            if (m is CalloutMark && i == 8) return Cursors.Hand;
            switch (i % 8)
            {
                case 0: case 4: return Cursors.SizeNWSE;
                case 2: case 6: return Cursors.SizeNESW;
                case 1: case 5: return Cursors.SizeNS;
                default: return Cursors.SizeWE;
            }
        }

        /// <summary>
        /// Moves handle i of m to p. Shift holds a line's end to steps of 15 degrees and a box's
        /// corner to the box's proportions; a round magnifier's view always stays round.
        /// </summary>
        public static void Drag(Mark m, int i, PointF p, bool shift)
        {
            var l = m as LineMark;
            if (l != null)
            {
                if (i == 0) l.A = shift ? Snap15(l.B, p) : p;
                else if (i == 1) l.B = shift ? Snap15(l.A, p) : p;
                else l.Mid = p;
                return;
            }
            var c = m as CalloutMark;
            if (c != null) { if (i == 8) c.Tail = p; else c.R = Resize(c.R, i, p, shift); return; }
            var g = m as MagnifyMark;
            if (g != null) { if (i < 8) g.Src = Resize(g.Src, i, p, shift); else g.Dst = Resize(g.Dst, i - 8, p, shift || g.Circle); return; }
            if (m is RectMark) ((RectMark)m).R = Resize(((RectMark)m).R, i, p, shift);
            else if (m is AreaMark) ((AreaMark)m).R = Resize(((AreaMark)m).R, i, p, shift);
            else if (m is HighlightMark) ((HighlightMark)m).R = Resize(((HighlightMark)m).R, i, p, shift);
        }

        /// <summary>
        /// r with the corner or edge of handle i moved to p; dragged past the opposite side it
        /// flips. With keep, a corner keeps r's proportions (a square when r has no area), taking
        /// the longer of the two moves.
        /// </summary>
        public static RectangleF Resize(RectangleF r, int i, PointF p, bool keep)
        {
            float l = r.Left, t = r.Top, rt = r.Right, b = r.Bottom;
            if (keep && i % 2 == 0)
            {
                // The corner opposite the one dragged stays put.
                float ax = i == 0 || i == 6 ? rt : l, ay = i == 0 || i == 2 ? b : t;
                float ar = r.Width > 0 && r.Height > 0 ? r.Width / r.Height : 1f;
                float dx = p.X - ax, dy = p.Y - ay;
                if (Math.Abs(dx) > Math.Abs(dy) * ar) dy = Math.Abs(dx) / ar * (dy < 0 ? -1 : 1);
                else dx = Math.Abs(dy) * ar * (dx < 0 ? -1 : 1);
                return D.Norm(RectangleF.FromLTRB(ax, ay, ax + dx, ay + dy));
            }
            if (i == 0 || i == 6 || i == 7) l = p.X;
            if (i == 2 || i == 3 || i == 4) rt = p.X;
            if (i == 0 || i == 1 || i == 2) t = p.Y;
            if (i == 4 || i == 5 || i == 6) b = p.Y;
            return D.Norm(RectangleF.FromLTRB(l, t, rt, b));
        }

        /// <summary>p turned about a to the nearest multiple of 15 degrees, at the same distance.</summary>
        public static PointF Snap15(PointF a, PointF p)
        {
            double step = Math.PI / 12;
            double ang = Math.Round(Math.Atan2(p.Y - a.Y, p.X - a.X) / step) * step;
            float len = Dist(a, p);
            return new PointF(a.X + (float)(Math.Cos(ang) * len), a.Y + (float)(Math.Sin(ang) * len));
        }

        public static float Dist(PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
