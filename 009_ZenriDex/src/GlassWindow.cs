using System.Windows.Forms;

namespace ZenriDex
{
    // The glass's own window: a bare popup that is layered (UpdateLayeredWindow gives it its picture),
    // click-through, topmost, out of the taskbar and never activated. It is made, pumped and
    // destroyed on the render thread.
    internal sealed class GlassWindow : NativeWindow
    {
        public GlassWindow()
        {
            CreateParams cp = new CreateParams();
            cp.Caption = "ZenriDex";
            cp.Style = unchecked((int)0x80000000);   // WS_POPUP
            cp.ExStyle = Native.WS_EX_LAYERED | Native.WS_EX_TRANSPARENT | Native.WS_EX_TOPMOST
                | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE;
            cp.X = -32000; cp.Y = -32000; cp.Width = 16; cp.Height = 16;
            CreateHandle(cp);
        }
    }
}
