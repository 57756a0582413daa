using System;
using System.Runtime.InteropServices;

namespace SlyShot.Rec
{
    /// <summary>
    /// Sequential layout so it can be passed by ref where Direct2D expects its colour struct. Field
    /// order is red, green, blue, alpha.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct D2Color { public float R, G, B, A; public D2Color(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; } }
    /// <summary>
    /// Holds edges, not origin and size: a 100x50 box at (10,20) is (10, 20, 110, 70).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct D2Rect { public float L, T, R, B; public D2Rect(float l, float t, float r, float b) { L = l; T = t; R = r; B = b; } }
    /// <summary>
    /// D2D1_RENDER_TARGET_PROPERTIES with its pixel format written out: Format is a DXGI format,
    /// Alpha a D2D1_ALPHA_MODE (1 premultiplied, 3 ignore). Zero dpi means the default.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct D2RtProps { public int Type; public uint Format; public int Alpha; public float DpiX, DpiY; public int Usage, MinLevel; }
    /// <summary>
    /// D2D1_BITMAP_PROPERTIES: the pixel format and dpi of a bitmap.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct D2BmpProps { public uint Format; public int Alpha; public float DpiX, DpiY; }
    /// <summary>
    /// A centre and two radii, as D2D1_ELLIPSE.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct D2Ellipse { public float X, Y, RX, RY; public D2Ellipse(float x, float y, float rx, float ry) { X = x; Y = y; RX = rx; RY = ry; } }

    /// <summary>
    /// Just enough Direct2D to draw onto a captured D3D11 texture through a
    /// DXGI surface render target.
    /// </summary>
    static class D2
    {
        public static readonly Guid IID_Factory = new Guid("06152247-6f50-465a-9245-118bfd3b6007");
        public static readonly Guid IID_Bitmap = new Guid("a2296057-ea42-4099-983b-539fb6505426");

        [DllImport("d2d1.dll")]
        public static extern int D2D1CreateFactory(int type, ref Guid iid, IntPtr options, out IntPtr factory);

        // ID2D1Factory::CreateDxgiSurfaceRenderTarget
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CreateDxgiRtFn(IntPtr self, IntPtr surface, ref D2RtProps props, out IntPtr rt);

        // ID2D1Bitmap plus the subset of ID2D1DeviceContext the recorder uses
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void BeginDrawFn(IntPtr self);
        /// <summary>
        /// Errors from drawing calls between BeginDraw and EndDraw surface only in this returned
        /// HRESULT.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int EndDrawFn(IntPtr self, IntPtr tag1, IntPtr tag2);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClearFn(IntPtr self, ref D2Color c);
        /// <summary>
        /// Size is a two-uint struct passed by value as 64 bits, width in the low half and height
        /// in the high half. So 640x480 is (480UL &lt;&lt; 32) | 640.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CreateBitmapFn(IntPtr self, ulong size, IntPtr data, uint pitch, ref D2BmpProps props, out IntPtr bmp);
        /// <summary>
        /// Wraps existing data, identified by iid, as a bitmap instead of copying pixels into a new
        /// one.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CreateSharedBitmapFn(IntPtr self, ref Guid iid, IntPtr data, ref D2BmpProps props, out IntPtr bmp);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DrawBitmapFn(IntPtr self, IntPtr bmp, ref D2Rect dst, float opacity, int interp, ref D2Rect src);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CreateBrushFn(IntPtr self, ref D2Color color, IntPtr props, out IntPtr brush);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void FillEllipseFn(IntPtr self, ref D2Ellipse e, IntPtr brush);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DrawEllipseFn(IntPtr self, ref D2Ellipse e, IntPtr brush, float width, IntPtr style);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void FillRectFn(IntPtr self, ref D2Rect r, IntPtr brush);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SetColorFn(IntPtr self, ref D2Color c);
    }
}
