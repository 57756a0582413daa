using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Accessibility;
using Rect = System.Windows.Rect;
using AEl = System.Windows.Automation.AutomationElement;
using AText = System.Windows.Automation.Text;
using APt = System.Windows.Automation.TextPattern;
using ACond = System.Windows.Automation.PropertyCondition;

namespace ZenriDex
{
    // The insertion point, from wherever it is knowable.
    //   GetGUIThreadInfo  classic Win32 carets
    //   MSAA              the caret object of the focused window
    //   UIA TextPattern   the selection of the focused element
    internal sealed class CaretWatcher
    {
        /// <summary>
        /// Guards rect, how, tick and running between the polling thread and readers.
        /// </summary>
        private readonly object gate = new object();
        private Native.RECT rect;
        private string how = "";
        /// <summary>
        /// 0 means no caret has been seen yet. Set never stores 0.
        /// </summary>
        private long tick;
        private volatile bool running;
        private Thread thread;
        public string Last = "";

        [StructLayout(LayoutKind.Sequential)]
        private struct GUITHREADINFO
        {
            public int cbSize, flags;
            public IntPtr hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
            public Native.RECT rcCaret;
        }

        [DllImport("user32.dll")] private static extern bool GetGUIThreadInfo(uint thread, ref GUITHREADINFO info);
        [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr h, ref Native.POINT p);
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        [DllImport("oleacc.dll")] private static extern int AccessibleObjectFromWindow(
            IntPtr hwnd, uint dwId, ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out object ppvObject);
        private static Guid IID_IAccessible = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(
            IntPtr h, StringBuilder s, int n);

        public void Start()
        {
            lock (gate)
            {
                // Start only has effect once; calling it again while running does nothing.
                if (running) return;
                running = true;
                thread = new Thread(Loop); thread.IsBackground = true; thread.Start();
            }
        }
        /// <summary>
        /// Stop only clears the flag. The loop ends after its current pass and its sleep.
        /// </summary>
        public void Stop() { lock (gate) running = false; }

        public bool TryGet(out Native.RECT r, out string via)
        {
            lock (gate)
            {
                r = rect; via = how;
                // A position counts only if it was found in the last 1.5 seconds.
                return tick != 0 && Environment.TickCount - tick < 1500;
            }
        }

        private void Set(Native.RECT r, string via)
        {
            lock (gate) { rect = r; how = via; tick = Environment.TickCount; if (tick == 0) tick = 1; }
        }

        private void Loop()
        {
            while (running)
            {
                try
                {
                    Native.RECT r;
                    // The sources are tried cheapest first, and only the first one that succeeds
                    // is stored.
                    if (FromGuiThread(out r)) Set(r, "gti");
                    else if (FromMsaa(out r)) Set(r, "msaa");
                    else if (FromUia(out r)) Set(r, "uia");
                }
                catch (Exception e) { Last = e.GetType().Name; }
                Thread.Sleep(70);
            }
        }

        /// <summary>
        /// Thread 0 here means the foreground thread.
        /// </summary>
        private static bool FromGuiThread(out Native.RECT r)
        {
            r = new Native.RECT();
            var g = new GUITHREADINFO(); g.cbSize = Marshal.SizeOf(typeof(GUITHREADINFO));
            if (!GetGUIThreadInfo(0, ref g) || g.hwndCaret == IntPtr.Zero) return false;
            if ((g.flags & 1) == 0) return false; // caret not visible right now
            // an empty caret rectangle is no caret
            if (g.rcCaret.Right <= g.rcCaret.Left && g.rcCaret.Bottom <= g.rcCaret.Top) return false;
            Native.POINT p = new Native.POINT(), q = new Native.POINT();
            p.X = g.rcCaret.Left; p.Y = g.rcCaret.Top;
            // A zero-width caret is widened to 1 pixel so that the rectangle is never empty.
            q.X = Math.Max(g.rcCaret.Right, g.rcCaret.Left + 1); q.Y = g.rcCaret.Bottom;
            // The caret rectangle is in the caret window's client coordinates; both corners are
            // turned into screen coordinates.
            if (!ClientToScreen(g.hwndCaret, ref p) || !ClientToScreen(g.hwndCaret, ref q)) return false;
            r.Left = p.X; r.Top = p.Y; r.Right = q.X; r.Bottom = q.Y;
            return true;
        }

        // The caret object of the focused window, asked on a background thread with a time limit.
        private static IntPtr wokenFor = IntPtr.Zero;
        private static int msaaBusy = 0;
        private static bool FromMsaa(out Native.RECT r)
        {
            r = new Native.RECT();
            var g = new GUITHREADINFO(); g.cbSize = Marshal.SizeOf(typeof(GUITHREADINFO));
            // This uses the focused window, else the active one, else the foreground window.
            IntPtr h = GetGUIThreadInfo(0, ref g)
                ? (g.hwndFocus != IntPtr.Zero ? g.hwndFocus : g.hwndActive) : IntPtr.Zero;
            if (h == IntPtr.Zero) h = GetForegroundWindow();
            if (h == IntPtr.Zero) return false;
            // Never more than one query in flight.
            if (Interlocked.CompareExchange(ref msaaBusy, 1, 0) != 0) return false;
            Native.RECT result = new Native.RECT();
            bool ok = false;
            // If the query hangs, only this thread is stuck. msaaBusy stays set until it ends, so
            // later calls return false at once.
            var wt = new Thread(() =>
            {
                try
                {
                    object o;
                    if (AccessibleObjectFromWindow(h, unchecked((uint)-8), ref IID_IAccessible, out o) != 0
                        || o == null) return;
                    var acc = o as IAccessible;
                    if (acc == null) return;
                    int x, y, w, l;
                    acc.accLocation(out x, out y, out w, out l, 0);
                    // A zero height or a location of exactly (0,0) is taken as no caret.
                    if (l <= 0 || (x == 0 && y == 0)) return;
                    result.Left = x; result.Top = y;
                    result.Right = x + Math.Max(1, w); result.Bottom = y + l;
                    ok = true;
                }
                catch (Exception) { }
                finally { Interlocked.Exchange(ref msaaBusy, 0); }
            });
            wt.IsBackground = true;
            wt.SetApartmentState(ApartmentState.MTA);
            wt.Start();
            // After a timeout the thread's late result is ignored.
            if (!wt.Join(250)) return false;
            r = result;
            return ok;
        }

        private static int uiaBusy = 0;

        private static bool FromUia(out Native.RECT r)
        {
            if (Interlocked.CompareExchange(ref uiaBusy, 1, 0) != 0) { r = new Native.RECT(); return false; }

            Native.RECT result = new Native.RECT();
            bool ok = false;
            var wt = new Thread(() =>
            {
                try
                {
                    // A Chromium window's document is touched once per window before its focused element is read.
                    nint fg = GetForegroundWindow();
                    // wokenFor records each window once, so the document is touched only the first
                    // time that window is seen in front.
                    if (fg != IntPtr.Zero && fg != wokenFor)
                    {
                        var cs = new StringBuilder(64); GetClassName(fg, cs, 64);
                        if (cs.ToString().StartsWith("Chrome_WidgetWin", StringComparison.Ordinal))
                        {
                            wokenFor = fg;
                            try
                            {
                                var top = AEl.FromHandle(fg);
                                var doc = top.FindFirst(System.Windows.Automation.TreeScope.Descendants,
                                    new ACond(AEl.ControlTypeProperty,
                                        System.Windows.Automation.ControlType.Document));
                                if (doc != null) doc.FindFirst(System.Windows.Automation.TreeScope.Children,
                                    System.Windows.Automation.Condition.TrueCondition);
                            }
                            catch (Exception) { }
                        }
                    }
                    AEl fe = AEl.FocusedElement;
                    if (fe == null) return;
                    object pat;
                    if (!fe.TryGetCurrentPattern(APt.Pattern, out pat)) return;
                    var textPattern = (APt)pat;
                    AText.TextPatternRange[] sel = textPattern.GetSelection();
                    if (sel == null || sel.Length == 0) return;
                    // The selection is cloned so that expanding it does not change sel[0].
                    AText.TextPatternRange rng = sel[0].Clone();
                    Rect[] rs = rng.GetBoundingRectangles();
                    // A collapsed selection often has no rectangles, so it is first widened to one
                    // character.
                    if (rs == null || rs.Length == 0)
                    {
                        rng.ExpandToEnclosingUnit(AText.TextUnit.Character);
                        rs = rng.GetBoundingRectangles();
                        if (rs == null || rs.Length == 0)
                        {
                            // If that also gives nothing, the caret is placed 1 pixel wide at the
                            // right edge of the character before it.
                            var pre = sel[0].Clone();
                            pre.MoveEndpointByUnit(AText.TextPatternRangeEndpoint.Start,
                                AText.TextUnit.Character, -1);
                            rs = pre.GetBoundingRectangles();
                            if (rs != null && rs.Length > 0)
                            {
                                var last = rs[rs.Length - 1];
                                result.Left = (int)last.Right;
                                result.Right = result.Left + 1;
                                result.Top = (int)last.Top; result.Bottom = (int)last.Bottom;
                                ok = true;
                            }
                            return;
                        }
                    }
                    Rect c = rs[0];
                    result.Left = (int)c.Left; result.Top = (int)c.Top;
                    result.Right = (int)Math.Max(c.Right, c.Left + 1); result.Bottom = (int)c.Bottom;
                    ok = true;
                }
                catch (Exception) { }
                finally { Interlocked.Exchange(ref uiaBusy, 0); }
            });
            wt.IsBackground = true;
            wt.SetApartmentState(ApartmentState.MTA);
            wt.Start();
            // UIA gets a longer limit than MSAA. On a timeout, uiaBusy stays set until the stuck
            // thread returns.
            if (!wt.Join(350)) { r = new Native.RECT(); return false; }
            r = result; return ok;
        }
    }
}
