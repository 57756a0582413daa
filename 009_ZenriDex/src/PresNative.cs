using System;
using System.Runtime.InteropServices;

namespace ZenriDex
{
    // What the presentation windows (halo, follow ring, spotlight, keys, annotations) call: their
    // per-pixel-alpha surfaces go through Native's GDI and layered-window calls; the screen scale and
    // the key names are their own.
    internal static class PresNative
    {
        public static IntPtr GetDC(IntPtr hwnd) { return Native.GetDC(hwnd); }
        public static int ReleaseDC(IntPtr hwnd, IntPtr dc) { return Native.ReleaseDC(hwnd, dc); }
        public static IntPtr CreateCompatibleDC(IntPtr dc) { return Native.CreateCompatibleDC(dc); }
        public static IntPtr CreateDIBSection(IntPtr dc, ref Native.BITMAPINFOHEADER bi, uint usage, out IntPtr bits, IntPtr section, uint offset)
        { return Native.CreateDIBSection(dc, ref bi, usage, out bits, section, offset); }
        public static IntPtr SelectObject(IntPtr dc, IntPtr obj) { return Native.SelectObject(dc, obj); }
        public static bool DeleteObject(IntPtr obj) { return Native.DeleteObject(obj); }
        public static bool DeleteDC(IntPtr dc) { return Native.DeleteDC(dc); }
        public static bool UpdateLayeredWindow(IntPtr hwnd, IntPtr dcDst, ref Native.POINT dst, ref Native.SIZE size, IntPtr dcSrc, ref Native.POINT src, int key, ref Native.BLENDFUNCTION blend, int flags)
        { return Native.UpdateLayeredWindow(hwnd, dcDst, ref dst, ref size, dcSrc, ref src, key, ref blend, flags); }

        // The window's DPI (Windows 10 1607 and later; older systems throw EntryPointNotFound).
        [DllImport("user32.dll")] public static extern uint GetDpiForWindow(IntPtr hwnd);
        // MAPVK_VK_TO_CHAR (2) gives the character the keyboard layout puts on a key.
        [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")] public static extern uint MapVirtualKey(uint code, uint type);
    }
}
