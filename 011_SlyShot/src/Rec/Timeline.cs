using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Drawing = System.Drawing;

using WinForms = System.Windows.Forms;

namespace SlyShot.Rec
{
    // The strip under the picture: what got recorded, shrunk to fit, with the part that will be
    // kept shown in the same colour as the trim handles. It is what makes trimming something you
    // do rather than something you type numbers into.
    sealed class Timeline : WinForms.Control
    {
        // How many thumbnails across the strip - fixed.
        public readonly Drawing.Bitmap[] Thumbs = new Drawing.Bitmap[40];

        /// <summary>
        /// All values are in milliseconds. Length starts at 1 so that positions can be divided by
        /// it before a file is known.
        /// </summary>
        public long Length = 1, Start, End, Head;
        public Action Changed, HeadMoved;
        public int Dpi = 96;
        readonly EvviVia.KitLook L = Look.L;
        readonly Drawing.Color Bg;
        int drag;

        public Timeline()
        {
            this.SetStyle(WinForms.ControlStyles.UserPaint | WinForms.ControlStyles.ResizeRedraw |
                WinForms.ControlStyles.AllPaintingInWmPaint | WinForms.ControlStyles.OptimizedDoubleBuffer, true);
            this.BackColor = Bg = L.Card;
        }

        float S(float n) { return n * Dpi / 96f; }
        /// <summary>
        /// The margins are 14 px on each side and 10 px at the top and bottom, at 96 DPI. At 144
        /// DPI they become 21 px and 15 px.
        /// </summary>
        RectangleF Strip { get { float p = S(14); return new RectangleF(p, S(10), Width - 2 * p, Height - S(20)); } }
        float X(long ms) { var r = Strip; return r.X + r.Width * ms / Math.Max(1, Length); }
        /// <summary>
        /// The result is clamped to 0..Length, so a drag past either end stops at that end.
        /// </summary>
        long Ms(float x) { var r = Strip; return (long)Math.Max(0, Math.Min(Length, (x - r.X) / r.Width * Length)); }

        protected override void OnPaint(WinForms.PaintEventArgs e)
        {
            Drawing.Graphics g = e.Graphics;
            g.Clear(Bg);
            RectangleF r = Strip;
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            float step = r.Width / Thumbs.Length;
            for (int i = 0; i < Thumbs.Length; i++)
            {
                // Each cell is one pixel wider than the step, so that float rounding leaves no
                // gaps between cells.
                RectangleF cell = new RectangleF(r.X + i * step, r.Y, step + 1, r.Height);
                if (Thumbs[i] != null)
                {
                    // Cover, so every thumbnail is the same size whatever shape the rest of it was.
                    Bitmap t = Thumbs[i];
                    // k is the source width that has the cell's shape. For a 40 x 30 cell and a
                    // 160 x 90 thumbnail, k = 120, so 120 px centred from x = 20 are drawn.
                    float k = t.Height * cell.Width / cell.Height;
                    RectangleF sr = k <= t.Width
                        ? new RectangleF((t.Width - k) / 2, 0, k, t.Height)
                        : new RectangleF(0, (t.Height - t.Width * cell.Height / cell.Width) / 2, t.Width, t.Width * cell.Height / cell.Width);
                    g.DrawImage(t, cell, sr, GraphicsUnit.Pixel);
                }
                else using (SolidBrush b = new SolidBrush(EvviVia.KitLook.Mix(Bg, L.Text, 0.08))) g.FillRectangle(b, cell);
            }

            // What is being thrown away is dimmed, not hidden, so the thing that keeps getting
            // skipped is still visible.
            using (SolidBrush d = new SolidBrush(Drawing.Color.FromArgb(170, Bg)))
            {
                g.FillRectangle(d, r.X, r.Y, X(Start) - r.X, r.Height);
                g.FillRectangle(d, X(End), r.Y, r.Right - X(End), r.Height);
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The kept part is outlined rather than washed, so what is inside stays as it was.
            using (Pen p = new Pen(Canvas.Accent, S(3))) g.DrawRectangle(p, X(Start), r.Y, X(End) - X(Start), r.Height);
            foreach (float x in new[] { X(Start), X(End) })
            {
                using (GraphicsPath gp = Mark.RoundRect(new RectangleF(x - S(6), r.Y - S(6), S(12), r.Height + S(12)), S(4)))
                using (SolidBrush b = new SolidBrush(Canvas.Accent)) g.FillPath(b, gp);
            }

            using (Pen p = new Pen(L.Strong, S(2))) g.DrawLine(p, X(Head), r.Y - S(8), X(Head), r.Bottom + S(8));
        }

        protected override void OnMouseDown(WinForms.MouseEventArgs e)
        {
            if (e.Button != WinForms.MouseButtons.Left) return;
            float grab = S(12);
            // Start is tested first, so where the handles overlap, Start is the one grabbed.
            if (Math.Abs(e.X - X(Start)) <= grab) drag = 1;
            else if (Math.Abs(e.X - X(End)) <= grab) drag = 2;
            else drag = 3;                          // anywhere else: just move the head
            // Capture keeps the drag going when the mouse leaves the control.
            this.Capture = true;
            MoveTo(e.X);
        }

        protected override void OnMouseMove(WinForms.MouseEventArgs e)
        {
            if (drag != 0) { MoveTo(e.X); return; }
            float grab = S(12);
            this.Cursor = Math.Abs(e.X - X(Start)) <= grab || Math.Abs(e.X - X(End)) <= grab
                ? WinForms.Cursors.SizeWE : WinForms.Cursors.Hand;
        }

        protected override void OnMouseUp(WinForms.MouseEventArgs e) { drag = 0; this.Capture = false; }

        void MoveTo(float x)
        {
            long ms = Ms(x);
            // Start and End stay at least 200 ms apart, and the head jumps to whichever handle
            // moved.
            if (drag == 1) { Start = Math.Min(ms, End - 200); Head = Start; if (Changed != null) Changed(); }
            else if (drag == 2) { End = Math.Max(ms, Start + 200); Head = End; if (Changed != null) Changed(); }
            else Head = ms;
            Invalidate();
            // HeadMoved fires on every move, but Changed only fires when a handle moves.
            if (HeadMoved != null) HeadMoved();
        }
    }
}
