using System;
using System.Runtime.InteropServices;

namespace SlyShot
{
    /// <summary>
    /// The Windows Ink way of knowing which pen end this is and how hard. A pointer message
    /// carries an id, and these turn that into the device itself.
    ///
    /// Declared here rather than pulled in from a package.
    /// </summary>
    internal static class Pointer
    {
        public const int WM_POINTERUPDATE      = 0x0245;
        public const int WM_POINTERDOWN        = 0x0246;
        public const int WM_POINTERUP          = 0x0247;
        public const int WM_POINTERENTER       = 0x0249;
        public const int WM_POINTERLEAVE       = 0x024A;
        public const int WM_POINTERCAPTURECHANGED = 0x024C;

        public const int PT_POINTER = 0x00000001;
        public const int PT_TOUCH   = 0x00000002;
        public const int PT_PEN     = 0x00000003;
        public const int PT_MOUSE   = 0x00000004;

        public const uint POINTER_FLAG_INRANGE    = 0x00000002;
        public const uint POINTER_FLAG_INCONTACT  = 0x00000004;

        public const uint PEN_FLAG_BARREL   = 0x00000001;
        public const uint PEN_FLAG_INVERTED = 0x00000002;
        public const uint PEN_FLAG_ERASER   = 0x00000004;

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X; public int Y; }

        /// <summary>
        /// Fields must match the Win32 POINTER_INFO in order and size, because Windows writes
        /// straight into this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINTER_INFO
        {
            public int     pointerType;
            public uint    pointerId;
            public uint    frameId;
            public uint    pointerFlags;
            public IntPtr  sourceDevice;
            public IntPtr  hwndTarget;
            public POINT   ptPixelLocation;
            public POINT   ptHimetricLocation;
            public POINT   ptPixelLocationRaw;
            public POINT   ptHimetricLocationRaw;
            public uint    dwTime;
            public uint    historyCount;
            public int     InputData;
            public uint    dwKeyStates;
            public ulong   PerformanceCount;
            public int     ButtonChangeType;
        }

        /// <summary>
        /// pointerInfo must stay first, as in the Win32 POINTER_PEN_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINTER_PEN_INFO
        {
            public POINTER_INFO pointerInfo;
            public uint  penFlags;
            public uint  penMask;
            public uint  pressure;
            public uint  rotation;
            public int   tiltX;
            public int   tiltY;
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetPointerType(uint pointerId, out int pointerType);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetPointerInfo(uint pointerId, ref POINTER_INFO info);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetPointerPenInfo(uint pointerId, ref POINTER_PEN_INFO info);

        /// <summary>
        /// entriesCount goes in as the array length and comes back as the number of entries
        /// written.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetPointerPenInfoHistory(uint pointerId, ref uint entriesCount,
                                                           [Out] POINTER_PEN_INFO[] penInfo);

        /// <summary>
        /// The pointer id is the low 16 bits of wParam. The upper bits hold flags, so 0x00120005
        /// gives id 5.
        /// </summary>
        public static uint IdOf(IntPtr wParam) { return (uint)(wParam.ToInt64() & 0xFFFF); }

        // ---- asking Windows not to draw over this window ----

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetProp(IntPtr hwnd, string name, IntPtr data);

        /// <summary>
        /// The gesture recognisers and their visual feedback, switched off for this window
        /// alone. Drawing is everything that looks like a gesture, so there is nothing this
        /// window means by any of them.
        /// </summary>
        public static void GesturesOff(IntPtr hwnd)
        {
            // A failure here is ignored, like every step of this method, so the window still
            // opens.
            try { SetProp(hwnd, "MicrosoftTabletPenServiceProperty", new IntPtr(0x00010019)); }
            catch { }
            int off = 0;
            // This covers each feedback type from 1 to 11, each set to 0 (off). The 4 is the byte
            // size of config. Catching each call lets one failure leave the others in force.
            for (int f = 1; f <= 11; f++)
            {
                try { SetWindowFeedbackSetting(hwnd, f, 0, 4, ref off); }
                catch { }
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetWindowFeedbackSetting(
            IntPtr hwnd, int feedback, uint flags, uint size, ref int config);
    }
}
