/*
 * ButtonBar is a NoActivateForm that draws a row of rounded buttons and an optional grey note,
 * with sizes scaled from 96 dpi by S. The button rectangles, which drive both painting and hit
 * testing, are set only by Layout2, so it has to run before showing and after any text change that
 * can widen the bar. A press and release on the same button calls Press, which flips toggles and
 * raises Clicked with the button id; a press on empty space drags the window instead. ScrollBarUi,
 * ReadyBar and ControlBar fill the row in their constructors and update labels during use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Automation;
using System.Windows.Forms;

namespace SlyShot.Rec
{
    /// <summary>
    /// A row of drawn buttons with an optional note, draggable by its empty space.
    /// </summary>
    internal class ButtonBar : NoActivateForm
    {
        protected sealed class Btn
        {
            public string Id, Text;
            public bool On, Toggle, Red;
            public RectangleF R;
        }
        /// <summary>
        /// Receives the id of the pressed button, whether it came from a click or a direct call to
        /// Press.
        /// </summary>
        public Action<string> Clicked;
        protected readonly List<Btn> Btns = new List<Btn>();
        protected int Dpi = 96;
        protected string Note = "";
        private Btn hover, pressed;
        private static readonly Color Bg = Color.FromArgb(36, 36, 42);
        private static readonly Color Fg = Color.FromArgb(232, 232, 236);

        public ButtonBar()
        {
            BackColor = Bg;
            DoubleBuffered = true;
        }

        /// <summary>
        /// Scales 96-dpi units to the current dpi; at 144 dpi S(10) is 15.
        /// </summary>
        protected float S(float n) { return n * Dpi / 96f; }

        /// <summary>Size to the content at the current dpi, keeping the top-left anchor.</summary>
        public void Layout2(int dpi)
        {
            Dpi = dpi;
            float x = S(8), h = S(36);
            using (var f = new Font("Segoe UI Semibold", S(13), GraphicsUnit.Pixel))
            using (var g = CreateGraphics())
            {
                foreach (var b in Btns)
                {
                    // Button width is the text width plus padding, with 14 more units on red
                    // buttons to fit the 12-unit dot and the 16-unit text shift.
                    float w = g.MeasureString(b.Text, f).Width + S(b.Red ? 34 : 20);
                    b.R = new RectangleF(x, S(6), w, h);
                    x += w + S(4);
                }
                float noteW = Note.Length > 0 ? g.MeasureString(Note, NoteFont()).Width + S(12) : 0;
                // Width covers the buttons, the note and an 8-unit right margin. Height is the
                // 36-unit button plus 6 units above and below.
                ClientSize = new Size((int)(x + noteW + S(8)), (int)(h + S(12)));
            }
            Invalidate();
        }

        private Font NoteFont() { return new Font("Segoe UI", S(12), GraphicsUnit.Pixel); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var f = new Font("Segoe UI Semibold", S(13), GraphicsUnit.Pixel))
            using (var fg = new SolidBrush(Fg))
            {
                foreach (var b in Btns)
                {
                    // On toggles use the accent colour darkened to 70% red and green and 80% blue;
                    // others use translucent white, brighter while hovered or pressed.
                    bool lit = b == hover || b == pressed;
                    using (var path = Mark.RoundRect(b.R, S(6)))
                    using (var brush = new SolidBrush(b.Toggle && b.On
                        ? Color.FromArgb(Canvas.Accent.R * 7 / 10, Canvas.Accent.G * 7 / 10, Canvas.Accent.B * 8 / 10)
                        : Color.FromArgb(lit ? 70 : 50, 255, 255, 255)))
                        g.FillPath(brush, path);
                    float tx = b.R.X + S(10);
                    if (b.Red)
                    {
                        // the red dot of a recorder: press to stop
                        float d = S(12);
                        using (var red = new SolidBrush(Color.FromArgb(229, 57, 53)))
                            g.FillEllipse(red, b.R.X + S(10), b.R.Y + (b.R.Height - d) / 2, d, d);
                        // The label moves right past the red dot.
                        tx += S(16);
                    }
                    var sz = g.MeasureString(b.Text, f);
                    g.DrawString(b.Text, f, fg, tx, b.R.Y + (b.R.Height - sz.Height) / 2);
                }
                if (Note.Length > 0)
                {
                    using (var nf = NoteFont())
                    using (var nb = new SolidBrush(Color.FromArgb(170, 170, 180)))
                    {
                        // The note sits 10 units after the last button, vertically centred in the
                        // bar.
                        float nx = Btns.Count > 0 ? Btns[Btns.Count - 1].R.Right + S(10) : S(10);
                        var sz = g.MeasureString(Note, nf);
                        g.DrawString(Note, nf, nb, nx, (Height - sz.Height) / 2);
                    }
                }
            }
        }

        private Btn At(Point p)
        {
            foreach (var b in Btns) if (b.R.Contains(p)) return b;
            return null;
        }

        private Point dragFrom;
        private bool dragging;
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragging)
            {
                // e.X is relative to the window, which moves with the cursor, so adding the offset
                // from the press point keeps that point under the cursor.
                Location = new Point(Location.X + e.X - dragFrom.X, Location.Y + e.Y - dragFrom.Y);
                return;
            }
            var h = At(e.Location);
            if (h != hover) { hover = h; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e) { hover = null; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            pressed = At(e.Location);
            // Capture keeps mouse moves coming while the cursor is outside the bar during a drag.
            if (pressed == null) { dragging = true; dragFrom = e.Location; Capture = true; }
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (dragging) { dragging = false; Capture = false; return; }
            var h = At(e.Location);
            var pr = pressed;
            pressed = null;
            Invalidate();
            // A click fires only when released over the same button that was pressed, so dragging
            // off a button cancels it.
            if (h != null && h == pr) Press(h.Id);
        }

        /// <summary>Also the keyboard path: the same id the button itself would send.</summary>
        public void Press(string id)
        {
            // Every toggle with a matching id is flipped before Clicked runs, so a handler reading
            // IsOn sees the new state.
            foreach (var b in Btns)
                if (b.Id == id && b.Toggle) { b.On = !b.On; Invalidate(); }
            if (Clicked != null) Clicked(id);
        }

        public bool IsOn(string id)
        {
            foreach (var b in Btns) if (b.Id == id) return b.On;
            return false;
        }

        public void SetNote(string text)
        {
            if (Note == text) return;
            // Only a longer note triggers a relayout; a shorter one keeps the current width and
            // just repaints.
            bool grew = text.Length > Note.Length;
            Note = text;
            if (grew) Layout2(Dpi); else Invalidate();
        }

        protected Btn Add(string id, string text, bool toggle = false, bool on = false, bool red = false)
        {
            var b = new Btn { Id = id, Text = text, Toggle = toggle, On = on, Red = red };
            Btns.Add(b);
            return b;
        }

        /// <summary>
        /// Below the area, on the side with room, never over it, on its screen's work area —
        /// never over another display.
        /// </summary>
        public void PlaceBy(Rectangle area)
        {
            var wa = Screen.FromRectangle(area).WorkingArea;
            int gap = (int)S(10);
            // Starts centred under the area. If the bar does not fit below, it moves above; if
            // that crosses the top of the work area, it sits inside the area's bottom edge. The
            // final clamps keep a gap from every edge of the work area.
            int x = area.X + (area.Width - Width) / 2;
            int y = area.Bottom + gap;
            if (y + Height > wa.Bottom) y = area.Top - gap - Height;     // above
            if (y < wa.Top) y = area.Bottom - gap - Height;              // over its top edge
            x = Math.Max(wa.Left + gap, Math.Min(wa.Right - Width - gap, x));
            y = Math.Max(wa.Top + gap, Math.Min(wa.Bottom - Height - gap, y));
            Location = new Point(x, y);
        }
    }

    internal sealed class ScrollBarUi : ButtonBar
    {
        public ScrollBarUi()
        {
            Add("stop", "Stop", red: true);
            // Note is set directly here, so it takes effect on the next Layout2.
            Note = "Scrolling...";
        }
    }

    internal sealed class ReadyBar : ButtonBar
    {
        private Btn start;
        public ReadyBar(bool pointer, bool mic, bool sound, bool marks)
        {
            start = Add("start", "Start", red: true);
            Add("mic", "Microphone", toggle: true, on: mic);
            Add("sound", "System sound", toggle: true, on: sound);
            Add("marks", "Clicks and keys", toggle: true, on: marks);
            Add("pointer", "Pointer", toggle: true, on: pointer);
            Add("cancel", "Cancel");
            Note = "Everything inside the outline is recorded.";
        }
        /// <summary>
        /// The label changes width with the count, so the bar is laid out again each time.
        /// </summary>
        public void Countdown(int n) { start.Text = n > 0 ? "Starting in " + n : "Start"; Layout2(Dpi); }
    }

    internal sealed class ControlBar : ButtonBar
    {
        private Btn time, pause;

        public ControlBar()
        {
            time = Add("time", "0:00", red: true);
            pause = Add("pause", "Pause");
            Add("stop", "Stop");
        }

        public void Show(long ms, bool paused)
        {
            // Formats minutes:seconds, e.g. 125000 ms becomes "2:05".
            var t = (ms / 60000) + ":" + (ms / 1000 % 60).ToString("00") + (paused ? "  paused" : "");
            // Relayout happens only when the time label's length changes, e.g. from 9:59 to 10:00,
            // or when Pause and Resume swap; otherwise the bar just repaints.
            bool resize = time.Text.Length != t.Length
                || pause.Text != (paused ? "Resume" : "Pause");
            time.Text = t;
            pause.Text = paused ? "Resume" : "Pause";
            if (resize) Layout2(Dpi); else Invalidate();
        }
    }
}
