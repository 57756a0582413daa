using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace SlyHead {
    // The Windows calls: where the pointer is, putting it somewhere, pressing its buttons and
    // turning its wheel (all through SendInput, as a real mouse would), and the window messages.
    internal static class Native {
        // The button flags of a mouse input: down and up, left and right.
        public const int F_L = 0x0002, F_LU = 0x0004, F_R = 0x0008, F_RU = 0x0010;
        const int F_WHEEL = 0x0800, F_HWHEEL = 0x1000;

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        struct MOUSEINPUT { public int dx, dy, mouseData, dwFlags, time; public IntPtr dwExtraInfo; }

        // INPUT with the mouse member; the union is as large as the mouse input, its largest member.
        [StructLayout(LayoutKind.Sequential)]
        struct INPUT { public int type; public MOUSEINPUT mi; }

        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern uint RegisterWindowMessage(string name);
        [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wp, IntPtr lp);
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint n, INPUT[] inputs, int size);
        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
        [DllImport("user32.dll")] static extern bool CloseDesktop(IntPtr desk);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool GetUserObjectInformation(IntPtr obj, int index, StringBuilder info, int length, out int needed);

        static void Send(int flags, int data) {
            INPUT[] i = { new INPUT { type = 0, mi = new MOUSEINPUT { dwFlags = flags, mouseData = data } } };
            SendInput(1, i, Marshal.SizeOf(typeof(INPUT)));
        }

        // One button going down or coming up, where the pointer is.
        public static void Button(int flag) { Send(flag, 0); }

        // Turns the wheel by a wheel delta, 120 to a notch: positive is away from the user (up), or
        // to the right when sideways.
        public static void Wheel(int delta, bool sideways) { Send(sideways ? F_HWHEEL : F_WHEEL, delta); }

        public static void MoveTo(int x, int y) { SetCursorPos(x, y); }

        // The whole desktop, every monitor, in screen pixels.
        public static Rectangle Desk() { return SystemInformation.VirtualScreen; }

        // What stops the pointer being moved or clicked: the input has gone to another desktop (the
        // lock screen, or an elevation prompt on the secure desktop). "" when nothing is in the way,
        // or when it cannot be asked.
        public static string Blocked() {
            try {
                IntPtr d = OpenInputDesktop(0, false, 0x0001);     // DESKTOP_READOBJECTS
                if (d == IntPtr.Zero) return "the screen is locked or asks for permission";
                try {
                    StringBuilder n = new StringBuilder(256);
                    int need;
                    // UOI_NAME: the input desktop of a normal session is called Default.
                    if (GetUserObjectInformation(d, 2, n, n.Capacity * 2, out need) && !string.Equals(n.ToString(), "Default", StringComparison.OrdinalIgnoreCase))
                        return "the " + n + " desktop is in front";
                } finally { CloseDesktop(d); }
            } catch (Exception) { }
            return "";
        }
    }
}
