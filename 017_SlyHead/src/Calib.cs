using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SlyHead {
    // The calibration window: a dot to look at while the head is held still (side 0, the middle of
    // the primary screen), or, during a reach round, a dot at the side to turn towards (1 left,
    // 2 right, 3 top, 4 bottom). A ring round the dot fills with the progress; words by it say
    // what to do.
    internal sealed class Calib : Overlay {
        const int W = 440, H = 150, DotY = 42, R = 14;
        public volatile int Side = -1;          // the side the dot is shown for, -1 before any
        public Point DotScreen { get; private set; }   // where the dot's centre is on the screen
        int prog;
        string msg = "";
        Point dot;                              // the dot's centre in the window

        public Calib() : base(false) {
            BackColor = Color.FromArgb(24, 24, 24);
            ForeColor = Color.White;
            Font = new Font(FontFamily.GenericSansSerif, 11);
            Size = new Size(W, H);
        }

        public void Place(int p, string m, int side) {
            prog = p; msg = m ?? "";
            Rectangle scr = Screen.PrimaryScreen.Bounds;
            // Where the dot should be; the window is kept on the screen, so the dot moves inside it
            // when the window cannot go as far as the dot.
            int cx = scr.X + scr.Width / 2, cy = scr.Y + scr.Height / 2;
            Point want = side == 1 ? new Point(scr.Left + 40, cy) : side == 2 ? new Point(scr.Right - 40, cy)
                : side == 3 ? new Point(cx, scr.Top + 40) : side == 4 ? new Point(cx, scr.Bottom - 40) : new Point(cx, cy);
            int left = Math.Max(scr.Left, Math.Min(scr.Right - W, want.X - W / 2));
            int top = Math.Max(scr.Top, Math.Min(scr.Bottom - H, want.Y - DotY));
            Location = new Point(left, top);
            dot = new Point(want.X - left, want.Y - top);
            if (!Visible) Show();
            DotScreen = PointToScreen(dot);
            Side = side;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(Brushes.OrangeRed, dot.X - R / 2, dot.Y - R / 2, R, R);
            Rectangle ring = new Rectangle(dot.X - R - 4, dot.Y - R - 4, 2 * R + 8, 2 * R + 8);
            using (Pen p = new Pen(Color.FromArgb(80, 80, 80), 4)) g.DrawEllipse(p, ring);
            if (prog > 0) using (Pen p = new Pen(Color.LimeGreen, 4)) g.DrawArc(p, ring, -90, 3.6f * Math.Min(100, prog));
            string t = msg != "" ? msg : Side > 0 ? "Turn your head towards the dot, and hold it there"
                : "Look at the dot and keep your head still";
            // The words go on the side of the dot away from the screen's edge.
            Rectangle words = dot.Y < H / 2 ? new Rectangle(8, dot.Y + R + 12, W - 16, H - dot.Y - R - 16)
                : new Rectangle(8, 4, W - 16, dot.Y - R - 12);
            TextRenderer.DrawText(g, t, Font, words, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.WordBreak);
        }
    }
}
