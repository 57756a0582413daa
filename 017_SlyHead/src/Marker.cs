using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SlyHead {
    // The ring around the point the head is pointing at; the mouse falls through it, so it is
    // never what a click lands on. Its colour is the state, its arc the dwell (or a held long
    // eyebrow raise), its letter the next click, its arrows the scrolling.
    internal sealed class Marker : Overlay {
        const int S = 64;                       // the window's size; the point is its centre
        int state, prog;
        string letter = "";
        float vx, vy;

        public Marker() : base(true) {
            BackColor = Color.Magenta;
            TransparencyKey = Color.Magenta;
            Size = new Size(S, S);
        }

        // The state: 0 following, 1 paused, 2 no face (or no gaze, or a black picture), 3 a raise
        // holds the pointer, 4 an eyebrow click done, 5 scrolling, 6 a long raise done. The
        // progress is the dwell's 0..100, or -(1 + held) for a long raise held so far.
        public void Place(int x, int y, int st, int pr, string le, float svx, float svy) {
            state = st; prog = pr; letter = le ?? ""; vx = svx; vy = svy;
            Bounds = new Rectangle(x - S / 2, y - S / 2, S, S);
            if (!Visible) Show();
            Invalidate();
        }

        static Color StateColour(int st) {
            return st == 1 ? Color.Gray : st == 2 ? Color.Orange : st == 3 ? Color.DeepSkyBlue
                : st == 4 ? Color.White : st == 5 ? Color.MediumPurple : st == 6 ? Color.Gold : Color.LimeGreen;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle ring = new Rectangle(12, 12, S - 24, S - 24);
            using (Pen p = new Pen(Color.Black, 5)) g.DrawEllipse(p, ring);
            using (Pen p = new Pen(StateColour(state), 3)) g.DrawEllipse(p, ring);
            // The arc runs clockwise from the top: the dwell in white, a held raise in gold.
            if (prog != 0) {
                bool held = prog < 0;
                int pc = held ? -prog - 1 : prog;
                using (Pen p = new Pen(held ? Color.Gold : Color.White, 4))
                    g.DrawArc(p, new Rectangle(6, 6, S - 12, S - 12), -90, 360f * Math.Min(100, pc) / 100f);
            }
            if (letter != "")
                using (Font f = new Font(FontFamily.GenericSansSerif, 9, FontStyle.Bold))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                    g.DrawString(letter, f, Brushes.Black, new RectangleF(1, 1, S, S), sf);
                    g.DrawString(letter, f, Brushes.White, new RectangleF(0, 0, S, S), sf);
                }
            // Scrolling: an arrow from the centre the way it scrolls, as long as it is fast.
            if (state == 5 && (Math.Abs(vx) >= 0.1f || Math.Abs(vy) >= 0.1f))
                using (Pen p = new Pen(Color.MediumPurple, 3) { EndCap = LineCap.ArrowAnchor })
                    g.DrawLine(p, S / 2f, S / 2f, S / 2f + vx * (S / 2f - 4), S / 2f + vy * (S / 2f - 4));
        }
    }
}
