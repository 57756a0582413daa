using System.Windows.Forms;

namespace SlyHead {
    // What SlyHead's own windows share: no border, not on the task bar, top-most, placed where
    // they are put, and never active, so that they take no focus from the page. A click-through
    // one (layered as well, by its transparency key or opacity) lets the mouse fall through.
    internal class Overlay : Form {
        private readonly bool through;

        protected Overlay(bool clickThrough) {
            through = clickThrough;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            DoubleBuffered = true;
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                // WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST, and WS_EX_TRANSPARENT
                cp.ExStyle |= 0x00000080 | 0x08000000 | 0x00000008 | (through ? 0x00000020 : 0);
                return cp;
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }
    }
}
