using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EvviVia
{
    /// <summary>
    /// A button drawn in a KitLook: the primary one filled with the accent, the others a card with a
    /// thin line. Px is the window's scale (DPI times the UI size), which the corner and the focus
    /// ring follow. Until L is set it draws as a plain button.
    /// </summary>
    internal sealed class KitButton : Button
    {
        public bool Primary;
        public KitLook L;
        public float Px = 1f;
        bool hot, down;

        public KitButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { down = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (L == null) { base.OnPaint(e); return; }
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color parent = Parent != null ? Parent.BackColor : L.Back;
            g.Clear(parent);
            // The primary button is the accent; in high contrast both kinds keep the system's own
            // colours, with the primary one marked by a thicker line.
            Color fill = Primary && !L.Hc ? L.Accent : L.Card;
            Color text = Primary && !L.Hc ? Color.White : L.Text;
            if (!Enabled) { fill = KitLook.Mix(fill, parent, 0.5); text = L.Hint; }
            else if (down) fill = KitLook.Mix(fill, L.Light ? Color.Black : Color.White, 0.18);
            else if (hot) fill = KitLook.Mix(fill, L.Light ? Color.Black : Color.White, 0.09);
            float r = 6f * Px, w = (Primary && L.Hc ? 2f : 1f) * Px;
            RectangleF box = new RectangleF(w / 2, w / 2, Width - w - 1, Height - w - 1);
            using (GraphicsPath path = Round(box, r))
            {
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, path);
                using (Pen p = new Pen(Primary && !L.Hc ? fill : L.CardLine, w)) g.DrawPath(p, path);
            }
            if (Focused && ShowFocusCues)
            {
                RectangleF ring = RectangleF.Inflate(box, -3f * Px, -3f * Px);
                using (GraphicsPath path = Round(ring, Math.Max(1f, r - 3f * Px)))
                using (Pen p = new Pen(Primary && !L.Hc ? Color.White : L.Accent, Px) { DashStyle = DashStyle.Dot })
                    g.DrawPath(p, path);
            }
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }

        static GraphicsPath Round(RectangleF r, float radius)
        {
            float d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            GraphicsPath p = new GraphicsPath();
            if (d <= 0) { p.AddRectangle(r); return p; }
            p.AddArc(r.X, r.Y, d, d, 180, 90);
            p.AddArc(r.Right - d, r.Y, d, d, 270, 90);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }
    }
}
