using System;
using System.Runtime.InteropServices;

namespace ZenriDex
{
    // Optional reserved screen edge (App Bar style).
    internal sealed class AppBar
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage, uEdge;
            public Native.RECT rc;
            public IntPtr lParam;
        }
        private const uint ABM_NEW = 0, ABM_REMOVE = 1, ABM_QUERYPOS = 2, ABM_SETPOS = 3;
        [DllImport("shell32.dll")] private static extern nuint SHAppBarMessage(
            uint msg, ref APPBARDATA d);
        private IntPtr hwnd;
        public bool Active { get; private set; }
        /// <summary>
        /// These are the shell edge codes: left 0, top 1, right 2, bottom 3. Any unknown name means
        /// top.
        /// </summary>
        private static uint EdgeOf(string edge)
        {
            switch (edge) { case "left": return 0; case "right": return 2;
                case "bottom": return 3; default: return 1; }
        }
        /// <summary>
        /// Cuts r down to a strip thick pixels deep along the chosen edge.
        /// </summary>
        private static void Depth(ref Native.RECT r, string edge, int thick)
        {
            switch (edge)
            {
                case "left": r.Right = r.Left + thick; break;
                case "right": r.Left = r.Right - thick; break;
                case "bottom": r.Top = r.Bottom - thick; break;
                default: r.Bottom = r.Top + thick; break;
            }
        }
        // returns the bar's strip on the given edge, as adjusted by the shell when reserving
        public Native.RECT Place(IntPtr h, string edge, Native.RECT mon, int thick, bool reserve)
        {
            Native.RECT want = mon; Depth(ref want, edge, thick);
            // Any earlier registration is dropped first, so placing again never registers the
            // window twice.
            Remove();
            // Without reserve, the strip is returned and nothing is registered with the shell.
            if (!reserve) return want;
            var d = new APPBARDATA
            {
                cbSize = Marshal.SizeOf(typeof(APPBARDATA)), hWnd = h, uCallbackMessage = 0x0458
            };
            SHAppBarMessage(ABM_NEW, ref d);
            hwnd = h; Active = true;
            d.uEdge = EdgeOf(edge); d.rc = want;
            SHAppBarMessage(ABM_QUERYPOS, ref d);
            // The shell may move the proposed rectangle, for example next to the taskbar. The
            // depth is then reapplied from the edge it kept.
            Depth(ref d.rc, edge, thick);
            SHAppBarMessage(ABM_SETPOS, ref d);
            return d.rc;
        }
        public void Remove()
        {
            // Does nothing unless Place registered the window.
            if (!Active) return;
            var d = new APPBARDATA { cbSize = Marshal.SizeOf(typeof(APPBARDATA)), hWnd = hwnd };
            SHAppBarMessage(ABM_REMOVE, ref d);
            Active = false;
        }
    }
}
