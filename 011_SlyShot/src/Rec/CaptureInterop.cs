using System;
using System.Runtime.InteropServices;

namespace SlyShot.Rec
{
    /// <summary>
    /// The COM side of Windows.Graphics.Capture: a capture item made for a window or a monitor,
    /// asked for as D3D.IID_CaptureItem. The out pointer is a COM reference the caller releases.
    /// </summary>
    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IGraphicsCaptureItemInterop
    {
        IntPtr CreateForWindow(IntPtr window, ref Guid iid);
        IntPtr CreateForMonitor(IntPtr monitor, ref Guid iid);
    }

    /// <summary>
    /// The D3D11 texture behind a WinRT Direct3D surface, such as a captured frame's.
    /// </summary>
    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDirect3DDxgiInterfaceAccess
    {
        IntPtr GetInterface(ref Guid iid);
    }
}
