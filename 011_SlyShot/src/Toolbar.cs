using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SlyShot
{
    /// <summary>
    /// A window's bar of drawn buttons, in rows that wrap to its width. Each button is one of four
    /// kinds: 0 an icon (drawn by Icons.Draw from its id), 1 a colour swatch (no colour: the
    /// "other colour" one), 2 a word, 3 a separator ("|"). The owner says what a click does and
    /// which buttons are lit or usable. Pressing the "drag" button and moving away hands the drag
    /// to DragOut.
    /// </summary>
    internal sealed class Toolbar : Control
    {
        private sealed class Item
        {
            public string Id, Tip, Word;
            public int Kind;
            public Color? Color;
            public Rectangle R;
        }

        private readonly List<Item> items = new List<Item>();
        private readonly ToolTip tip = new ToolTip();
        private Item hover, pressed;
        private Point pressAt;

        public Action<string> Clicked;
        public Func<string, bool> IsOn;
        public Func<string, bool> IsEnabled;
        public Action DragOut;
        /// <summary>The dpi the bar is sized at (the window's, times the look's scale).</summary>
        public int Dpi = 96;
        /// <summary>
        /// Word buttons as wide as their words. Without it they are square, for one or two
        /// letters (S, M, L).
        /// </summary>
        public bool WordButtons;

        public Toolbar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Look.L.Card;
        }

        private int S(float n) { return (int)Math.Round(n * Dpi / 96f); }

        public void Add(string id, int kind, string tip = null, string word = null, Color? color = null)
        {
            items.Add(new Item { Id = id, Kind = kind, Tip = tip, Word = word, Color = color });
        }

        private Font WordFont() { return new Font("Segoe UI", S(13), GraphicsUnit.Pixel); }

        /// <summary>
        /// Lays the buttons out in rows for a bar width wide, and gives the height that takes.
        /// </summary>
        public int Relayout(int width)
        {
            int pad = S(6), gap = S(2), size = S(32);
            int x = pad, y = pad;
            using (var f = WordFont())
            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp))
                foreach (var it in items)
                {
                    int w = it.Kind == 3 ? S(13)
                        : it.Kind == 2 && WordButtons ? (int)Math.Ceiling(g.MeasureString(it.Word ?? it.Id, f).Width) + S(20)
                        : it.Kind == 1 ? S(26) : size;
                    // A row never starts with a separator, and one at a row's end is dropped.
                    if (x + w > width - pad && x > pad) { x = pad; y += size + gap; }
                    if (it.Kind == 3 && x == pad) { it.R = Rectangle.Empty; continue; }
                    it.R = new Rectangle(x, y, w, size);
                    x += w + gap;
                }
            return y + size + pad;
        }

        private bool On(Item it) { return IsOn != null && IsOn(it.Id); }
        private bool Usable(Item it) { return IsEnabled == null || IsEnabled(it.Id); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var L = Look.L;
            var g = e.Graphics;
            g.Clear(L.Card);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var line = new Pen(L.CardLine, 1)) g.DrawLine(line, 0, Height - 1, Width, Height - 1);
            using (var f = WordFont())
                foreach (var it in items)
                {
                    if (it.R.IsEmpty) continue;
                    if (it.Kind == 3)
                    {
                        using (var sep = new Pen(L.CardLine, 1))
                            g.DrawLine(sep, it.R.X + it.R.Width / 2f, it.R.Y + S(6), it.R.X + it.R.Width / 2f, it.R.Bottom - S(6));
                        continue;
                    }
                    bool on = On(it), enabled = Usable(it);
                    Color back = on ? EvviVia.KitLook.Mix(L.Card, L.Accent, 0.35) : it == hover && enabled ? EvviVia.KitLook.Mix(L.Card, L.Text, 0.10) : L.Card;
                    if (back != L.Card)
                        using (var path = Mark.RoundRect(it.R, S(5)))
                        using (var b = new SolidBrush(back)) g.FillPath(b, path);
                    Color fg = enabled ? (on ? L.Strong : L.Text) : EvviVia.KitLook.Mix(L.Card, L.Text, 0.35);
                    if (it.Kind == 1) DrawSwatch(g, it, enabled);
                    else if (it.Kind == 2)
                    {
                        using (var b = new SolidBrush(fg))
                        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                            g.DrawString(it.Word ?? it.Id, f, b, it.R, sf);
                    }
                    else
                    {
                        // The icon's cut-out parts take the colour behind it.
                        Icons.Hole = back;
                        int m = S(7);
                        Icons.Draw(g, it.Id, new RectangleF(it.R.X + m, it.R.Y + m, it.R.Width - 2 * m, it.R.Height - 2 * m), fg, Dpi / 96f);
                    }
                }
        }

        private void DrawSwatch(Graphics g, Item it, bool enabled)
        {
            float d = S(16);
            var r = new RectangleF(it.R.X + (it.R.Width - d) / 2f, it.R.Y + (it.R.Height - d) / 2f, d, d);
            if (it.Color.HasValue)
                using (var b = new SolidBrush(enabled ? it.Color.Value : Color.FromArgb(70, it.Color.Value))) g.FillEllipse(b, r);
            else
                // "Other colour": a wheel of hues.
                for (int i = 0; i < 6; i++)
                    using (var b = new SolidBrush(Color.FromArgb(enabled ? 255 : 70, Style.Swatches[i]))) g.FillPie(b, r.X, r.Y, r.Width, r.Height, i * 60, 60);
            using (var ring = new Pen(Look.L.CardLine, 1)) g.DrawEllipse(ring, r);
        }

        private Item At(Point p)
        {
            foreach (var it in items) if (it.Kind != 3 && it.R.Contains(p)) return it;
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (pressed != null && pressed.Id == "drag" && DragOut != null && e.Button == MouseButtons.Left
                && (Math.Abs(e.X - pressAt.X) > SystemInformation.DragSize.Width || Math.Abs(e.Y - pressAt.Y) > SystemInformation.DragSize.Height))
            {
                // The drag takes the button over; no click follows it.
                pressed = null;
                Capture = false;
                DragOut();
                return;
            }
            var h = At(e.Location);
            if (h == hover) return;
            hover = h;
            tip.SetToolTip(this, h != null ? h.Tip : null);
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = null; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            var it = At(e.Location);
            pressed = it != null && Usable(it) ? it : null;
            pressAt = e.Location;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            var pr = pressed;
            pressed = null;
            // A click is a press and release on the same usable button.
            if (pr != null && pr == At(e.Location) && Clicked != null) Clicked(pr.Id);
            Invalidate();
        }

        /// <summary>Where the button is on the screen; empty for an id the bar does not have.</summary>
        public Rectangle ScreenRectOf(string id)
        {
            foreach (var it in items)
                if (it.Id == id && !it.R.IsEmpty) return RectangleToScreen(it.R);
            return Rectangle.Empty;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) tip.Dispose();
            base.Dispose(disposing);
        }
    }
}
