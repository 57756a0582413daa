using System;
using System.Drawing;
using System.Windows.Forms;

namespace SlyHead {
    // The bar at the side of the screen: a column of large tiles that dwell (or a switch) picks
    // from: the next click's kind, scrolling, clicks off, the centre again, and the switch
    // commands while scanning. Never active, so picking from it takes no focus from the page.
    internal sealed class Bar : Overlay {
        // The actions, in the order they stand on the bar; "centre" is the pointer row.
        public static readonly string[] Names = { "left", "right", "double", "drag", "scroll", "clicks", "centre" };
        const int TW = 112, TH = 64;            // a tile

        public Engine Eng;
        public volatile string[] Cur = new string[0];   // the items shown now
        public volatile int Hover = -1;                 // the tile the pointer rests on, -1 none
        public volatile int HoverProg;                  // and how far its dwell is, 0..100
        public volatile int BH;                         // the bar's height once docked, 0 before
        private readonly object lk = new object();
        private Rectangle area;                         // where it is on the screen
        private bool shown;

        public Bar() : base(false) {
            BackColor = Color.FromArgb(28, 28, 28);
            Font = new Font(FontFamily.GenericSansSerif, 10, FontStyle.Bold);
        }

        // Against the left or right edge of the primary screen's work area, in the middle.
        public void DockAt(string side) {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int h = Cur.Length * TH;
            Rectangle r = new Rectangle(side == "left" ? wa.Left : wa.Right - TW, wa.Top + Math.Max(0, (wa.Height - h) / 2), TW, Math.Max(1, h));
            Bounds = r;
            lock (lk) area = r;
            BH = h;
        }

        protected override void OnVisibleChanged(EventArgs e) {
            lock (lk) shown = Visible;
            base.OnVisibleChanged(e);
        }

        // The tile at a point on the screen, or -1 when the bar is not there.
        public int HitScreen(int x, int y) {
            lock (lk) {
                if (!shown || !area.Contains(x, y)) return -1;
                int i = (y - area.Top) / TH;
                return i < Cur.Length ? i : -1;
            }
        }

        private string Label(string n) {
            Engine e = Eng;
            if (Engine.IsSwitch(n)) return Engine.SwitchLabel(n);
            switch (n) {
                case "left": return "Click";
                case "right": return "Right click";
                case "double": return "Double click";
                case "drag": return e != null && e.Dragging ? "Drop" : "Drag";
                case "scroll": return e != null && e.ScrollMode ? "Stop scroll" : "Scroll";
                case "clicks": return e != null && e.ClicksOff ? "Clicks on" : "Clicks off";
                case "centre": return "Centre";
            }
            return n;
        }

        // Whether a tile is what is in force now: the next click's kind, scrolling, clicks off.
        private bool On(string n) {
            Engine e = Eng;
            if (e == null) return false;
            if (n == "scroll") return e.ScrollMode;
            if (n == "clicks") return e.ClicksOff;
            return n == e.Mode;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            string[] items = Cur;
            int hv = Hover, hp = HoverProg;
            for (int i = 0; i < items.Length; i++) {
                Rectangle t = new Rectangle(4, i * TH + 4, TW - 8, TH - 8);
                using (Brush b = new SolidBrush(On(items[i]) ? Color.FromArgb(40, 110, 200) : Color.FromArgb(60, 60, 60)))
                    g.FillRectangle(b, t);
                // The dwell on a tile fills it from the left.
                if (i == hv && hp > 0)
                    using (Brush b = new SolidBrush(Color.FromArgb(120, 255, 255, 255)))
                        g.FillRectangle(b, t.X, t.Y, t.Width * Math.Min(100, hp) / 100, t.Height);
                if (i == hv) g.DrawRectangle(Pens.White, t);
                TextRenderer.DrawText(g, Label(items[i]), Font, t, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            }
        }
    }
}
