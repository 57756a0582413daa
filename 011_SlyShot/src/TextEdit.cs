using System;
using System.Drawing;
using System.Windows.Forms;

namespace SlyShot
{
    /// <summary>
    /// The box in which the words of a text or callout mark (or a step's number) are typed,
    /// laid over the mark on the canvas. The mark itself is hidden while the box shows it; text
    /// and callouts follow the typing as it happens. Enter ends it, Shift+Enter starts a new
    /// line, Esc puts back what was there (and drops a mark that was new). The whole edit is one
    /// undo step; a label left empty is removed.
    /// </summary>
    internal sealed class TextEdit : TextBox
    {
        private readonly Canvas cv;
        private readonly Mark mark;
        private readonly bool isNew;
        private readonly string before;
        private Font font;

        public TextEdit(Canvas cv, Mark m, bool isNew)
        {
            this.cv = cv; mark = m; this.isNew = isNew;
            before = TextOf(m);
            // A new mark's step is open already, so this Begin keeps its snapshot.
            cv.Begin();
            Multiline = true; AcceptsReturn = true; BorderStyle = BorderStyle.None;
            ScrollBars = ScrollBars.None;
            WordWrap = m is CalloutMark;
            TextAlign = m is TextMark ? HorizontalAlignment.Left : HorizontalAlignment.Center;
            var t = m as TextMark;
            // A text box cannot be see-through, so the colours are made opaque. Plain text sits
            // on its contrast colour, boxed text on its box.
            Color back = t != null ? (t.Box ?? Mark.Contrast(t.C)) : m.C;
            BackColor = Color.FromArgb(255, back);
            ForeColor = Color.FromArgb(255, t != null ? t.C : Mark.Contrast(m.C));
            Text = before.Replace("\n", "\r\n");
            TextChanged += delegate { Apply(Typed); Place(); };
            cv.Hidden = m;
            Place();
            cv.Controls.Add(this);
            Focus();
            Select(TextLength, 0);
            cv.Inv(m);
            if (cv.ViewChanged != null) cv.ViewChanged();
        }

        private string Typed { get { return Text.Replace("\r\n", "\n"); } }

        private static string TextOf(Mark m)
        {
            if (m is TextMark) return ((TextMark)m).S;
            if (m is CalloutMark) return ((CalloutMark)m).S;
            if (m is StepMark) return ((StepMark)m).N.ToString();
            return "";
        }

        /// <summary>
        /// Text and callouts take the words as they are typed; a step takes its number only at
        /// the end, and only a number from 1 to 999.
        /// </summary>
        private void Apply(string s, bool final = false)
        {
            cv.Inv(mark);
            var c = mark as CalloutMark;
            if (mark is TextMark) ((TextMark)mark).S = s;
            else if (c != null) { c.S = s; c.Fit(); }
            else if (mark is StepMark && final)
            {
                int n;
                if (int.TryParse(s.Trim(), out n) && n >= 1 && n <= 999) ((StepMark)mark).N = n;
            }
            cv.Inv(mark);
        }

        /// <summary>Over the mark, at the canvas's zoom: over a callout's inside, where its words go.</summary>
        public void Place()
        {
            RectangleF r;
            float size;
            var c = mark as CalloutMark;
            if (c != null)
            {
                r = Mark.Inflate(c.R, -c.Size * 0.4f);
                if (r.Width < 8 || r.Height < 8) r = c.R;
                size = c.Size;
            }
            else
            {
                r = mark.Bounds;
                size = mark is TextMark ? ((TextMark)mark).Size : ((StepMark)mark).Dia * 0.62f;
            }
            var old = font;
            font = TextMark.MakeFont(size * cv.Z);
            Font = font;
            if (old != null) old.Dispose();
            var s = Rectangle.Round(cv.ToScreen(r));
            Bounds = new Rectangle(s.X, s.Y, Math.Max(s.Width, 24), Math.Max(s.Height, font.Height + 4));
        }

        /// <summary>Within the box or the outline drawn round it.</summary>
        public bool Contains(PointF s)
        {
            var r = Bounds;
            r.Inflate((int)(3 * cv.K), (int)(3 * cv.K));
            return r.Contains(Point.Round(s));
        }

        protected override bool IsInputKey(Keys keyData)
        {
            var k = keyData & Keys.KeyCode;
            return k == Keys.Enter || k == Keys.Escape || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape || (e.KeyCode == Keys.Enter && !e.Shift))
            {
                e.Handled = true; e.SuppressKeyPress = true;
                cv.EndText(e.KeyCode == Keys.Enter);
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>Called by the canvas once, when the edit ends.</summary>
        public void Finish(bool commit)
        {
            Apply(commit ? Typed : before, true);
            cv.Controls.Remove(this);
            cv.Hidden = null;
            cv.Inv(mark);
            bool empty = mark is TextMark && ((TextMark)mark).S.Trim() == "";
            if ((isNew && !commit) || empty) cv.Remove(new[] { mark });
            cv.Commit();
            // The box may be ending from inside its own key handler, so it goes once that is over.
            if (cv.IsHandleCreated) cv.BeginInvoke((MethodInvoker)Dispose); else Dispose();
            cv.Focus();
            if (cv.ViewChanged != null) cv.ViewChanged();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && font != null) { font.Dispose(); font = null; }
            base.Dispose(disposing);
        }
    }
}
