using System;
using System.Drawing;
using System.Windows.Forms;

namespace SlyHead {
    // A line of words just below and right of the marker, saying what is happening; the mouse
    // falls through it. No words, no window.
    internal sealed class Words : Overlay {
        string text = "";

        public Words() : base(true) {
            BackColor = Color.FromArgb(32, 32, 32);
            ForeColor = Color.White;
            Opacity = 0.9;
            Font = new Font(FontFamily.GenericSansSerif, 11);
        }

        public void Place(int x, int y, string t) {
            text = t ?? "";
            if (text == "") { if (Visible) Hide(); return; }
            Size sz = TextRenderer.MeasureText(text, Font);
            // Kept on the screen the point is on.
            Rectangle scr = Screen.FromPoint(new Point(x, y)).Bounds;
            int w = sz.Width + 16, h = sz.Height + 8;
            int left = Math.Max(scr.Left, Math.Min(scr.Right - w, x + 28));
            int top = Math.Max(scr.Top, Math.Min(scr.Bottom - h, y + 28));
            Bounds = new Rectangle(left, top, w, h);
            if (!Visible) Show();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            TextRenderer.DrawText(e.Graphics, text, Font, new Rectangle(0, 0, Width, Height), ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
