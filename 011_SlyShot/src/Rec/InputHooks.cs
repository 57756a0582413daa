using System;
using System.Runtime.InteropServices;

namespace SlyShot.Rec
{
    /// <summary>
    /// Every click and every labelled key press anywhere on the desktop while a recording runs,
    /// through low-level hooks. They are called on the thread that made this object, which must
    /// run a message loop; Dispose on that thread too.
    /// </summary>
    sealed class InputHooks : IDisposable
    {
        delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// MSLLHOOKSTRUCT and KBDLLHOOKSTRUCT, the parts read: the point in screen pixels, and the
        /// virtual key.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct MouseInfo { public int X, Y; public uint Data, Flags, Time; public IntPtr Extra; }
        [StructLayout(LayoutKind.Sequential)] struct KeyInfo { public uint Vk, Scan, Flags, Time; public IntPtr Extra; }

        [DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint thread);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string name);

        /// <summary>x and y in screen pixels; right is true for the right button.</summary>
        public Action<int, int, bool> Click;
        /// <summary>The label KeyLabels gives the key with the modifiers held.</summary>
        public Action<string> Key;

        // Kept in fields: Windows holds only the function pointer, and the collector must not take
        // the delegate behind it.
        readonly HookProc mouseProc, keyProc;
        IntPtr mouse, keys;

        public InputHooks()
        {
            mouseProc = OnMouse;
            keyProc = OnKey;
            IntPtr module = GetModuleHandle(null);
            mouse = SetWindowsHookEx(14, mouseProc, module, 0);   // WH_MOUSE_LL
            keys = SetWindowsHookEx(13, keyProc, module, 0);      // WH_KEYBOARD_LL
        }

        IntPtr OnMouse(int code, IntPtr wParam, IntPtr lParam)
        {
            int msg = wParam.ToInt32();
            // Only presses count, WM_LBUTTONDOWN and WM_RBUTTONDOWN; a handler that throws must not
            // stop the input going on to the other hooks.
            if (code >= 0 && (msg == 0x201 || msg == 0x204) && Click != null)
            {
                var m = (MouseInfo)Marshal.PtrToStructure(lParam, typeof(MouseInfo));
                try { Click(m.X, m.Y, msg == 0x204); } catch { }
            }
            return CallNextHookEx(mouse, code, wParam, lParam);
        }

        IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam)
        {
            int msg = wParam.ToInt32();
            // WM_KEYDOWN and WM_SYSKEYDOWN; a key held down repeats, and each repeat is a press.
            if (code >= 0 && (msg == 0x100 || msg == 0x104) && Key != null)
            {
                var k = (KeyInfo)Marshal.PtrToStructure(lParam, typeof(KeyInfo));
                string label = KeyLabels.For((int)k.Vk, Down(0x11), Down(0x12), Down(0x10), Down(0x5B) || Down(0x5C));
                if (label != null) try { Key(label); } catch { }
            }
            return CallNextHookEx(keys, code, wParam, lParam);
        }

        static bool Down(int vk) { return (GetAsyncKeyState(vk) & 0x8000) != 0; }

        public void Dispose()
        {
            if (mouse != IntPtr.Zero) { UnhookWindowsHookEx(mouse); mouse = IntPtr.Zero; }
            if (keys != IntPtr.Zero) { UnhookWindowsHookEx(keys); keys = IntPtr.Zero; }
        }
    }
}
