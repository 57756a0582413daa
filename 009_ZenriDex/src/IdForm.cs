using System.Drawing;
using System.Windows.Forms;

namespace ZenriDex
{
    // One screen's panel for Identify: a dark panel with the monitor's number large in white and
    // its size beneath, as the Settings page flashes them.
    internal sealed class IdForm : Form
    {
        public string Num = "";
        public string Info = "";

        public IdForm()
        {
            BackColor = Color.FromArgb(26, 26, 30);
            DoubleBuffered = true;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            int h = ClientSize.Height;
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // The number takes the upper three quarters, the size line the rest.
                using (var big = new Font("Segoe UI Semibold", h * 0.5f, FontStyle.Regular, GraphicsUnit.Pixel))
                    g.DrawString(Num, big, Brushes.White, new RectangleF(0, 0, ClientSize.Width, h * 0.75f), sf);
                using (var small = new Font("Segoe UI", h * 0.08f, FontStyle.Regular, GraphicsUnit.Pixel))
                    g.DrawString(Info, small, Brushes.Gainsboro, new RectangleF(0, h * 0.72f, ClientSize.Width, h * 0.2f), sf);
            }
        }
    }
}
