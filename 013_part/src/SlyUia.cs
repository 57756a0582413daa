using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Threading;
using System.Security.Principal;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Data;
using System.Data.OleDb;

// SlyUia.exe - turns the part of a Windows program the mouse and the keyboard
// work on into words: every control, its name, where it is, and what is in it.

internal static class SlyUia
{
    // The watchdog and the worker race to write the same answer.
    // Guard the write with a lock so whoever gets there second returns
    // immediately. This ensures the answer is written exactly once.
    private static readonly object gate = new object();
    private sealed class Timeout : Exception { }
    private static string outFile = "";
    private static bool done;
    private static OleDbConnection idx;
    private static readonly List<string> res = new List<string>();
    private static readonly HashSet<long> woken = new HashSet<long>();
    private static readonly HashSet<string> Wanted = new HashSet<string>
    {
        "Button", "CheckBox", "ComboBox", "Edit", "Hyperlink", "ListItem",
        "MenuItem", "RadioButton", "SplitButton", "TabItem", "TreeItem"
    };
    private static readonly HashSet<string> Containers = new HashSet<string>
    {
        "Menu", "MenuBar", "List", "Tree", "Group", "Tab", "ComboBox", "ToolBar", "DataGrid"
    };
    private static readonly HashSet<string> TextTypes = new HashSet<string>
    {
        "Text", "Edit", "ListItem", "DataItem", "TreeItem", "Hyperlink", "Header",
        "HeaderItem", "TitleBar", "Document", "TabItem", "Group"
    };

    private sealed class El
    {
        public string T;
        public string N;
        public int X;
        public int Y;
        public int W;
        public int H;
        public AutomationElement E;
        public int CX = -1;
        public int CY = -1;
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    // The last answer, as it was written.
    static string answer = "";

    // True when this process answers one request and exits; false while it
    // serves a pipe.
    static bool oneShot = true;

    private static string J(string s)
    {
        if (s == null) return "null";
        var sb = new StringBuilder("\"");
        foreach (char c in s)
        {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c == '\n') sb.Append("\\n");
            else if (c == '\r') sb.Append("\\r");
            else if (c == '\t') sb.Append("\\t");
            else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        return sb.Append('"').ToString();
    }

    private static void Put(string k, string rawJson)
    {
        lock (gate)
        {
            res.Add(J(k) + ":" + rawJson);
        }
    }

    // The program's answer, in one place: to the answer file when one was
    // given, else to stdout.
    private static int Finish(bool ok, string code, string err)
    {
        string s;
        lock (gate)
        {
            if (done) return ok ? 0 : 1;
            done = true;
            var p = new List<string>();
            p.Add("\"ok\":" + (ok ? "true" : "false"));
            if (!ok)
            {
                p.Add("\"code\":" + J(code));
                p.Add("\"err\":" + J(err));
            }
            p.AddRange(res);
            s = "{" + string.Join(",", p.ToArray()) + "}";
            answer = s;
            if (oneShot)
            {
                try
                {
                    if (outFile != "") File.WriteAllText(outFile, s, new UTF8Encoding(false));
                    else Console.WriteLine(s);
                }
                catch (Exception)
                {
                }
            }
        }
        return ok ? 0 : 1;
    }

    // ------------------------------------------------------------------
    // A CALL THAT CANNOT HANG
    //
    // A UI Automation call into a control that does not answer does not throw
    // and does not return. So every such call runs on a background thread that
    // is waited for with a limit; when the limit passes, the caller goes on
    // and the thread is left behind.
    // ------------------------------------------------------------------
    private static bool Limited<T>(Func<T> f, int ms, out T result)
    {
        T r = default(T);
        Exception err = null;

        var t = new Thread(() =>
        {
            try
            {
                r = f();
            }
            catch (Exception e)
            {
                err = e;
            }
        });
        t.IsBackground = true;
        t.Start();
        if (!t.Join(ms))
        {
            result = default(T);
            return false;
        }
        if (err != null) throw err;
        result = r;
        return true;
    }

    private static T Call<T>(Func<T> f) { return Call<T>(f, 1500); }
    private static T Call<T>(Func<T> f, int ms)
    {
        T r;
        if (!Limited<T>(f, ms, out r)) throw new Timeout();
        return r;
    }

    private static string Arg(string[] a, string name, string dflt)
    {
        for (int i = 0; i + 1 < a.Length; i++)
            if (a[i] == name) return a[i + 1];
        return dflt;
    }

    // ------------------------------------------------------------------
    // Is this a browser, or a program that hosts one?
    // ------------------------------------------------------------------
    private static bool IsChromium(AutomationElement win)
    {
        try
        {
            var c = win.Current.ClassName ?? "";
            if (c.StartsWith("Chrome_WidgetWin", StringComparison.Ordinal)
                    || c.StartsWith("Chrome_RenderWidgetHost", StringComparison.Ordinal)
                    || c == "MozillaWindowClass")
                return true;
            // Electron hosts a whole Chromium inside a window of its own; its
            // class is the app's name, so look for the browser's windows inside.
            return HostsWebView(new IntPtr(win.Current.NativeWindowHandle));
        }
        catch (Exception) { return false; }
    }

    private delegate bool EnumChildProc(IntPtr h, IntPtr l);

    [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
    private static extern bool EnumChildWindows(IntPtr parent, EnumChildProc cb, IntPtr l);

    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr h, StringBuilder s, int n);

    [DllImport("shell32.dll", EntryPoint = "SHCreateItemFromParsingName", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr pbc,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(IntPtr h);

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(ThumbSize size, int flags, out IntPtr phbm);
    }

    private struct ThumbSize
    {
        public int cx;
        public int cy;
    }

    // At ANY depth: the runtime's host window sits a few real windows down.
    private static bool HostsWebView(IntPtr top)
    {
        if (top == IntPtr.Zero) return false;
        bool found = false;
        var sb = new StringBuilder(64);
        EnumChildWindows(top, (h, l) =>
        {
            sb.Length = 0; GetClassName(h, sb, 64);
            string c = sb.ToString();
            if (c.StartsWith("Chrome_RenderWidgetHost", StringComparison.Ordinal)
                || c.StartsWith("Chrome_WidgetWin", StringComparison.Ordinal))
            { found = true; return false; }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    // An edit box with a text pattern among the focused element's parents,
    // below the window.
    private static AutomationElement EditAround(AutomationElement fe, AutomationElement win)
    {
        var tw = TreeWalker.ControlViewWalker;
        var cur = fe;
        for (int steps = 0; steps < 15 && cur != null; steps++)
        {
            try { cur = tw.GetParent(cur); } catch (Exception) { return null; }
            if (cur == null || Automation.Compare(cur, win)) return null;
            object p;
            try
            {
                if (cur.Current.ControlType == ControlType.Edit
                    && cur.TryGetCurrentPattern(TextPattern.Pattern, out p))
                    return cur;
            }
            catch (Exception) { return null; }   // went from under us
        }
        return null;
    }
    private static bool InWindow(AutomationElement fe, AutomationElement win)
    {
        var tw = TreeWalker.ControlViewWalker;
        var cur = fe;
        for (int steps = 0; steps < 80 && cur != null; steps++)
        {
            if (Automation.Compare(cur, win)) return true;
            try { cur = tw.GetParent(cur); } catch (Exception) { return false; }
        }
        return false;
    }

    private static AutomationElement FocusedIn(AutomationElement win, bool wake, out bool woke)
    {
        woke = false;
        int pid = Call<int>(() => win.Current.ProcessId);

        // The ordinary road first, as it is published.
        AutomationElement fe = null;
        Func<bool> good = () =>
        {
            try { fe = AutomationElement.FocusedElement; }
            catch (Exception) { fe = null; }
            if (fe == null) return false;
            try { if (fe.Current.ProcessId != pid && !InWindow(fe, win)) { fe = null; return false; } }
            catch (Exception) { fe = null; return false; }
            object o;
            if (fe.TryGetCurrentPattern(TextPattern.Pattern, out o) || fe.TryGetCurrentPattern(ValuePattern.Pattern, out o))
                return true;
            var e = EditAround(fe, win);
            if (e != null) { fe = e; return true; }
            return false;
        };
        if (Call<bool>(() => good(), 1500)) return fe;

        // A browser may publish its tree only once it is asked for it: ask,
        // wait, and look again.
        if (wake && IsChromium(win))
        {
            woke = true;
            for (int i = 0; i < 4; i++)
            {
                try { Call<AutomationElement>(() => win.FindFirst(TreeScope.Descendants,
                        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit)), 3000); }
                catch (Timeout) { }
                Thread.Sleep(600);

                if (Call<bool>(() => good(), 1500)) return fe;
            }
        }
        return fe;
    }

    // Offset of a range within its document, in characters.
    private static int Offset(TextPatternRange doc, TextPatternRange r)
    {
        var x = doc.Clone();
        x.MoveEndpointByRange(TextPatternRangeEndpoint.End, r, TextPatternRangeEndpoint.Start);
        return x.GetText(-1).Length;
    }

    // A range at an offset and of a length, moved to from the document's start.
    private static TextPatternRange RangeAt(TextPattern tp, int start, int len)
    {
        var doc = tp.DocumentRange;
        var r = doc.Clone();
        r.MoveEndpointByRange(TextPatternRangeEndpoint.End, doc, TextPatternRangeEndpoint.Start);
        if (start > 0)
        {
            int m = r.Move(TextUnit.Character, start);
            if (m != start) throw new InvalidOperationException("moved " + m + " of " + start);
        }
        if (len > 0)
        {
            int x = r.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, len);
            if (x != len) throw new InvalidOperationException("extended " + x + " of " + len);
        }
        return r;
    }

    static int Main(string[] a)
    {
        try { SetProcessDPIAware(); } catch (Exception) { }
        // Environment.Exit: Mono's runtime can hang on its way out of Main while the pipe's
        // connection wait is still pending.
        if (a.Length >= 1 && a[0] == "serve") Environment.Exit(Serve(a));
        if (a.Length < 1) return Finish(false, "error", "no request");
        outFile = Arg(a, "--out", "");
        int timeout = 5000;
        int.TryParse(Arg(a, "--timeout", "5000"), out timeout);
        var watchdog = new Thread(() =>
        {
            Thread.Sleep(Math.Max(500, timeout));
            Finish(false, "timeout", "the program did not answer in time");
            Environment.Exit(2);
        });
        watchdog.IsBackground = true;
        watchdog.Start();
        // Under Mono, Handle itself cannot load (no UIAutomationClient): answer as its own catch does.
        try { return Handle(a); }
        catch (Exception ex) { return Finish(false, "error", ex.GetType().Name + ": " + ex.Message); }
    }

    // A request line on the pipe: the request, then tab-separated name=value pairs.
    private static string[] FromLine(string line)
    {
        var list = new List<string>();
        string[] parts = line.Split('\t');
        list.Add(parts[0]);
        for (int i = 1; i < parts.Length; i++)
        {
            int eq = parts[i].IndexOf('=');
            if (eq > 0)
            {
                list.Add("--" + parts[i].Substring(0, eq));
                list.Add(parts[i].Substring(eq + 1));
            }
        }
        return list.ToArray();
    }

    private static int Serve(string[] a)
    {
        oneShot = false;
        string pipe = Arg(a, "--pipe", "");
        int parent = 0;
        int.TryParse(Arg(a, "--parent", "0"), out parent);
        if (pipe == "") return 2;
        var sec = new PipeSecurity();
        // Mono has no WindowsIdentity.User (nor pipe ACLs): there the pipe is served without the rule.
        try { sec.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow)); }
        catch (NotImplementedException) { sec = null; }
        long idle = Environment.TickCount;
        while (true)
        {
            using (var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, sec))
            {
                var wait = server.BeginWaitForConnection(null, null);
                while (!wait.AsyncWaitHandle.WaitOne(1000))
                {
                    if (parent != 0)
                    {
                        // Mono still finds a parent it has looked up once after it ended: ask HasExited.
                        try { if (Process.GetProcessById(parent).HasExited) return 0; }
                        catch (Exception) { return 0; }
                    }
                    if (Environment.TickCount - idle > 600000L) return 0;
                }
                try { server.EndWaitForConnection(wait); }
                catch (Exception) { continue; }
                var reader = new StreamReader(server, new UTF8Encoding(false));
                var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true };
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        idle = Environment.TickCount;
                        string[] req = FromLine(line);
                        int timeout = 5000;
                        int.TryParse(Arg(req, "--timeout", "5000"), out timeout);
                        lock (gate)
                        {
                            res.Clear();
                            done = false;
                            answer = "";
                        }
                        var worker = new Thread(() =>
                        {
                            try { Handle(req); }
                            catch (Exception x) { Finish(false, "error", x.GetType().Name); }
                        });
                        worker.IsBackground = true;
                        worker.Start();
                        if (!worker.Join(Math.Max(500, timeout)))
                        {
                            Finish(false, "timeout", "the program did not answer in time");
                            writer.WriteLine(answer);
                            Environment.Exit(2);
                        }
                        writer.WriteLine(answer);
                        idle = Environment.TickCount;
                    }
                }
                catch (IOException) { }
            }
        }
    }

    private static CacheRequest MakeCache(bool live)
    {
        var cr = new CacheRequest();
        cr.Add(AutomationElement.NameProperty);
        cr.Add(AutomationElement.ControlTypeProperty);
        cr.Add(AutomationElement.BoundingRectangleProperty);
        cr.Add(AutomationElement.IsOffscreenProperty);
        cr.Add(AutomationElement.IsEnabledProperty);
        cr.TreeScope = TreeScope.Element;
        cr.AutomationElementMode = live ? AutomationElementMode.Full : AutomationElementMode.None;
        return cr;
    }

    private static void Take(AutomationElement e, List<El> found)
    {
        var info = e.Cached;
        string type = info.ControlType.ProgrammaticName.Replace("ControlType.", "");
        if (!Wanted.Contains(type) || !info.IsEnabled) return;
        Rect r = info.BoundingRectangle;
        if (r.IsEmpty || r.Width < 6 || r.Height < 6 || r.Width > 4000 || r.Height > 3000) return;
        string name = info.Name ?? "";
        if (name.Length > 80) name = name.Substring(0, 80);
        found.Add(new El { T = type, N = name, X = (int)r.X, Y = (int)r.Y, W = (int)r.Width, H = (int)r.Height, E = e });
    }

    private static void Walk(TreeWalker tw, CacheRequest cr, AutomationElement parent, int depth, List<El> found,
        Stopwatch sw, int budget, ref int visited, ref bool limited)
    {
        AutomationElement cur;
        try { cur = tw.GetFirstChild(parent, cr); }
        catch (Exception) { return; }
        while (cur != null)
        {
            if (sw.ElapsedMilliseconds > budget || visited > 8000) { limited = true; return; }
            visited++;
            bool off = false;
            try { off = cur.Cached.IsOffscreen; } catch (Exception) { }
            if (!off)
            {
                try { Take(cur, found); } catch (Exception) { }
                if (depth < 40) Walk(tw, cr, cur, depth + 1, found, sw, budget, ref visited, ref limited);
            }
            try { cur = tw.GetNextSibling(cur, cr); }
            catch (Exception) { cur = null; }
        }
    }

    private static void WalkKids(CacheRequest cr, AutomationElement parent, int depth, List<El> found,
        Stopwatch sw, int budget, ref int visited, ref bool limited)
    {
        AutomationElementCollection kids;
        try
        {
            using (cr.Activate())
                kids = parent.FindAll(TreeScope.Children, Condition.TrueCondition);
        }
        catch (Exception) { return; }
        foreach (AutomationElement kid in kids)
        {
            if (sw.ElapsedMilliseconds > budget || visited > 8000) { limited = true; return; }
            visited++;
            bool off = false;
            try { off = kid.Cached.IsOffscreen; } catch (Exception) { }
            if (!off)
            {
                try { Take(kid, found); } catch (Exception) { }
                if (depth < 40) WalkKids(cr, kid, depth + 1, found, sw, budget, ref visited, ref limited);
            }
        }
    }

    private static List<El> Collect(string[] a, AutomationElement win, Stopwatch sw, int budget, out int visitedOut, out bool limitedOut)
    {
        string mode = Arg(a, "--mode", "c");
        if (IsChromium(win) && Arg(a, "--wake", "1") != "0")
        {
            long hwnd = 0;
            try { hwnd = Call<long>(() => win.Current.NativeWindowHandle); } catch (Exception) { }
            lock (woken)
            {
                if (woken.Add(hwnd))
                {
                    try { Call<AutomationElement>(() => win.FindFirst(TreeScope.Descendants,
                            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit)), 3000); }
                    catch (Timeout) { }
                    // Wait until the page's document stops growing.
                    int last = -1;
                    for (int i = 0; i < 12; i++)
                    {
                        Thread.Sleep(250);
                        int count = 0;
                        try
                        {
                            var doc = Call<AutomationElement>(() => win.FindFirst(TreeScope.Descendants,
                                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document)), 2000);
                            if (doc != null)
                                count = Call<int>(() => doc.FindAll(TreeScope.Children, Condition.TrueCondition).Count, 2000);
                        }
                        catch (Exception) { }
                        if (count > 0 && count == last) break;
                        last = count;
                    }
                    Put("woke", "true");
                }
            }
        }
        var found = new List<El>();
        int visited = 0;
        bool limited = false;
        for (int round = 0; round < 6; round++)
        {
            found.Clear();
            visited = 0;
            limited = false;
            var clock = Stopwatch.StartNew();
            if (mode == "d")
            {
                WalkKids(MakeCache(true), win, 0, found, clock, budget, ref visited, ref limited);
            }
            else if (mode == "c")
            {
                Walk(TreeWalker.ControlViewWalker, MakeCache(true), win, 0, found, clock, budget, ref visited, ref limited);
            }
            else
            {
                var cr = MakeCache(true);
                AutomationElementCollection all;
                using (cr.Activate())
                {
                    all = win.FindAll(TreeScope.Descendants, mode == "b"
                        ? (Condition)new PropertyCondition(AutomationElement.IsOffscreenProperty, false)
                        : Condition.TrueCondition);
                }
                foreach (AutomationElement el in all)
                {
                    visited++;
                    try { if (!el.Cached.IsOffscreen) Take(el, found); } catch (Exception) { }
                }
            }
            if (round >= 5 || !IsChromium(win) || Arg(a, "--wake", "1") == "0" || found.Count >= 6
                || sw.ElapsedMilliseconds >= budget + 4000)
                break;
            try { Call<AutomationElement>(() => win.FindFirst(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit)), 3000); }
            catch (Timeout) { }
            Thread.Sleep(800);
            Put("woke", "true");
        }
        visitedOut = visited;
        limitedOut = limited;
        return found;
    }

    private static int ElementList(string[] a, AutomationElement win, Stopwatch sw)
    {
        int max = 300;
        int budget = 2500;
        int.TryParse(Arg(a, "--max", "300"), out max);
        int.TryParse(Arg(a, "--budget", "2500"), out budget);
        int visited;
        bool limited;
        var all = Collect(a, win, sw, budget, out visited, out limited);
        var seen = new HashSet<string>();
        var items = new List<El>();
        foreach (var el in all)
        {
            string key = el.X + "," + el.Y + "," + el.W + "," + el.H + "|" + el.N;
            if (seen.Add(key)) items.Add(el);
        }

        // A link much taller than the usual one is a card; ask where to click it.
        var heights = new List<int>();
        foreach (var el in items)
            if (el.T == "Hyperlink") heights.Add(el.H);
        heights.Sort();
        int median = heights.Count > 0 ? heights[heights.Count / 2] : 0;
        int asked = 0;
        foreach (var el in items)
        {
            if (el.E == null || el.T != "Hyperlink" || median <= 0 || el.H <= median * 8 / 5 || asked >= 40) continue;
            asked++;
            try
            {
                var e = el.E;
                int[] pt;
                if (Limited<int[]>(() =>
                {
                    Point p;
                    if (!e.TryGetClickablePoint(out p)) return null;
                    return new int[] { (int)p.X, (int)p.Y };
                }, 400, out pt) && pt != null)
                {
                    el.CX = pt[0];
                    el.CY = pt[1];
                }
            }
            catch (Exception) { }
        }

        items.Sort((p, q) =>
        {
            int rowP = p.Y / 12;
            int rowQ = q.Y / 12;
            if (rowP == rowQ) return p.X.CompareTo(q.X);
            return rowP.CompareTo(rowQ);
        });
        if (items.Count > max)
        {
            items.RemoveRange(max, items.Count - max);
            limited = true;
        }
        var parts = new List<string>();
        foreach (var el in items)
        {
            parts.Add("{\"t\":" + J(el.T) + ",\"n\":" + J(el.N) + ",\"r\":[" + el.X + "," + el.Y + "," + el.W + "," + el.H + "]"
                + (el.CX >= 0 ? ",\"c\":[" + el.CX + "," + el.CY + "]" : "") + "}");
        }
        Put("items", "[" + string.Join(",", parts.ToArray()) + "]");
        Put("count", items.Count.ToString());
        Put("visited", visited.ToString());
        Put("limited", limited ? "true" : "false");
        Put("ms", sw.ElapsedMilliseconds.ToString());
        return Finish(true, "", "");
    }

    // Open menu items with a shortcut key, other than the menu bar's own.
    private static List<string[]> PopupItems(Condition procCond, HashSet<string> topNames)
    {
        var list = new List<string[]>();
        try
        {
            var all = Call<AutomationElementCollection>(() => AutomationElement.RootElement.FindAll(TreeScope.Descendants, procCond), 3000);
            for (int i = 0; i < all.Count && i < 400; i++)
            {
                var it = all[i];
                try
                {
                    string name = Call<string>(() => it.Current.Name);
                    string key = Call<string>(() => it.Current.AcceleratorKey);
                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(key) || topNames.Contains(name)) continue;
                    list.Add(new string[] { name, key });
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        return list;
    }

    private static int MenuList(string[] a, AutomationElement win, Stopwatch sw)
    {
        int budget = 8000;
        int.TryParse(Arg(a, "--budget", "8000"), out budget);
        int pid = Call<int>(() => win.Current.ProcessId);
        var isMenuItem = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.MenuItem);
        AutomationElement bar = null;
        try
        {
            bar = Call<AutomationElement>(() => win.FindFirst(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.MenuBar)), 3000);
        }
        catch (Timeout)
        {
            return Finish(false, "timeout", "the window did not answer");
        }
        if (bar == null) return Finish(false, "no_menu", "this program has no menu bar that UI Automation can read");
        var tops = Call<AutomationElementCollection>(() => bar.FindAll(TreeScope.Children, isMenuItem), 3000);
        var items = new List<string>();
        var seen = new HashSet<string>();
        var popupCond = new AndCondition(isMenuItem, new PropertyCondition(AutomationElement.ProcessIdProperty, pid));
        var topNames = new HashSet<string>();
        for (int i = 0; i < tops.Count; i++)
        {
            try
            {
                var tn = tops[i];
                topNames.Add(Call<string>(() => tn.Current.Name));
            }
            catch (Exception) { }
        }
        int menus = 0;
        for (int i = 0; i < tops.Count && i < 12 && sw.ElapsedMilliseconds < budget; i++)
        {
            var top = tops[i];
            string menu;
            try { menu = Call<string>(() => top.Current.Name); }
            catch (Exception) { continue; }
            ExpandCollapsePattern ec = null;
            try
            {
                ec = Call<ExpandCollapsePattern>(() =>
                {
                    object o;
                    if (!top.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out o)) return null;
                    return (ExpandCollapsePattern)o;
                });
            }
            catch (Exception) { ec = null; }
            if (ec == null) continue;
            int got = 0;
            for (int tries = 0; tries < 3 && got == 0 && sw.ElapsedMilliseconds < budget; tries++)
            {
                try { Call<int>(() => { ec.Expand(); return 0; }, 2000); } catch (Exception) { }
                Thread.Sleep(300 + tries * 350);
                foreach (var it in PopupItems(popupCond, topNames))
                {
                    if (seen.Add(it[0] + "|" + it[1]))
                    {
                        items.Add("{\"m\":" + J(menu) + ",\"n\":" + J(it[0]) + ",\"k\":" + J(it[1]) + "}");
                        got++;
                    }
                }
                try { Call<int>(() => { ec.Collapse(); return 0; }, 2000); } catch (Exception) { }
                for (int k = 0; k < 8; k++)
                {
                    Thread.Sleep(100);
                    if (PopupItems(popupCond, topNames).Count == 0) break;
                }
            }
            menus++;
            Thread.Sleep(80);
        }
        Put("items", "[" + string.Join(",", items.ToArray()) + "]");
        Put("count", items.Count.ToString());
        Put("menus", menus.ToString());
        Put("ms", sw.ElapsedMilliseconds.ToString());
        return Finish(true, "", "");
    }

    private static bool ActionableType(string t)
    {
        switch (t)
        {
            case "Button":
            case "Hyperlink":
            case "MenuItem":
            case "TabItem":
            case "CheckBox":
            case "RadioButton":
            case "ListItem":
            case "TreeItem":
            case "SplitButton":
            case "ComboBox":
            case "Edit":
            case "DataItem":
                return true;
            default:
                return false;
        }
    }

    private static void PutRect(AutomationElement e)
    {
        try
        {
            Rect r = Call<Rect>(() => e.Current.BoundingRectangle);
            if (!r.IsEmpty && r.Width > 0 && r.Height > 0)
            {
                Put("x", ((int)Math.Round(r.X)).ToString());
                Put("y", ((int)Math.Round(r.Y)).ToString());
                Put("w", ((int)Math.Round(r.Width)).ToString());
                Put("h", ((int)Math.Round(r.Height)).ToString());
            }
        }
        catch (Exception) { }
    }

    // The nearest named container above an element, short of the window.
    private static void PutContainer(AutomationElement from, string ownName, TreeWalker walker)
    {
        var cur = from;
        for (int i = 0; i < 5 && cur != null; i++)
        {
            try
            {
                var child = cur;
                cur = Call<AutomationElement>(() => walker.GetParent(child));
            }
            catch (Exception) { cur = null; }
            if (cur == null) return;
            var c = cur;
            string name = "";
            string type = "";
            try
            {
                name = Call<string>(() => c.Current.Name) ?? "";
                type = Call<string>(() => c.Current.ControlType.ProgrammaticName.Replace("ControlType.", ""));
            }
            catch (Timeout) { return; }
            catch (Exception) { }
            if (type == "Window") return;
            if (Containers.Contains(type) && name.Trim().Length > 0 && name.Trim() != ownName)
            {
                Put("pn", J(name.Trim()));
                Put("pt", J(type));
                return;
            }
        }
    }

    private static int TaskbarList(Stopwatch sw)
    {
        List<string> items;
        try
        {
            items = Call<List<string>>(() => TaskbarRead(), 2500);
        }
        catch (Timeout)
        {
            return Finish(false, "timeout", "the taskbar did not answer");
        }
        catch (Exception)
        {
            return Finish(false, "no_taskbar", "the taskbar could not be read");
        }
        Put("items", "[" + string.Join(",", items.ToArray()) + "]");
        Put("count", items.Count.ToString());
        Put("ms", sw.ElapsedMilliseconds.ToString());
        return Finish(true, "", "");
    }

    private static List<string> TaskbarRead()
    {
        var list = new List<string>();
        var root = AutomationElement.RootElement;
        foreach (string cls in new string[] { "Shell_TrayWnd", "Shell_SecondaryTrayWnd" })
        {
            var bars = root.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ClassNameProperty, cls));
            foreach (AutomationElement bar in bars)
            {
                int hwnd = 0;
                try { hwnd = bar.Current.NativeWindowHandle; } catch (Exception) { }
                var cr = new CacheRequest();
                cr.Add(AutomationElement.AutomationIdProperty);
                cr.Add(AutomationElement.NameProperty);
                cr.Add(AutomationElement.BoundingRectangleProperty);
                cr.TreeScope = TreeScope.Element;
                AutomationElementCollection buttons;
                using (cr.Activate())
                {
                    buttons = bar.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));
                }
                foreach (AutomationElement b in buttons)
                {
                    Rect r = b.Cached.BoundingRectangle;
                    if (r.IsEmpty || double.IsInfinity(r.X) || double.IsInfinity(r.Width) || r.Width <= 0 || r.Height <= 0) continue;
                    list.Add("{\"id\":" + J(b.Cached.AutomationId) + ",\"n\":" + J(b.Cached.Name)
                        + ",\"x\":" + (int)Math.Round(r.X) + ",\"y\":" + (int)Math.Round(r.Y)
                        + ",\"w\":" + (int)Math.Round(r.Width) + ",\"h\":" + (int)Math.Round(r.Height)
                        + ",\"bar\":" + hwnd + "}");
                }
            }
        }
        return list;
    }

    private static int ElementAt(string[] a, Stopwatch sw)
    {
        int x = 0;
        int y = 0;
        int.TryParse(Arg(a, "--x", "0"), out x);
        int.TryParse(Arg(a, "--y", "0"), out y);
        bool rect = Arg(a, "--rect", "0") == "1";
        AutomationElement el = null;
        try
        {
            el = Call<AutomationElement>(() => AutomationElement.FromPoint(new Point(x, y)));
        }
        catch (Timeout)
        {
            return Finish(false, "timeout", "nothing answered at that point");
        }
        catch (Exception)
        {
            return Finish(false, "no_element", "there is nothing at that point");
        }
        if (el == null) return Finish(false, "no_element", "there is nothing at that point");
        try
        {
            if (Call<bool>(() => el.Current.IsPassword))
            {
                if (rect) PutRect(el);
                return Finish(false, "password", "that is a password field");
            }
        }
        catch (Exception) { }

        var walker = TreeWalker.ControlViewWalker;
        var cur = el;
        for (int up = 0; up < 4 && cur != null; up++)
        {
            var c = cur;
            string name = "";
            string type = "";
            try
            {
                name = Call<string>(() => c.Current.Name) ?? "";
                type = Call<string>(() => c.Current.ControlType.ProgrammaticName.Replace("ControlType.", ""));
            }
            catch (Exception) { }
            if (name.Trim().Length > 0 && ActionableType(type))
            {
                Put("n", J(name.Trim()));
                Put("t", J(type));
                Put("up", up.ToString());
                if (rect)
                {
                    PutRect(c);
                    PutContainer(c, name.Trim(), walker);
                }
                Put("ms", sw.ElapsedMilliseconds.ToString());
                return Finish(true, "", "");
            }
            try { cur = Call<AutomationElement>(() => walker.GetParent(c)); }
            catch (Exception) { cur = null; }
        }
        if (rect)
        {
            string type = "";
            try { type = Call<string>(() => el.Current.ControlType.ProgrammaticName.Replace("ControlType.", "")); }
            catch (Exception) { }
            Put("n", J(""));
            Put("t", J(type));
            Put("up", "0");
            PutRect(el);
            Put("ms", sw.ElapsedMilliseconds.ToString());
            return Finish(true, "", "");
        }
        return Finish(false, "no_name", "the thing there has no name");
    }

    private static string ReadValue(AutomationElement el, out string kind)
    {
        kind = "name";
        object p;
        if (el.TryGetCurrentPattern(TogglePattern.Pattern, out p))
        {
            kind = "toggle";
            var state = ((TogglePattern)p).Current.ToggleState;
            if (state == ToggleState.On) return "On";
            if (state != ToggleState.Off) return "Indeterminate";
            return "Off";
        }
        if (el.TryGetCurrentPattern(SelectionItemPattern.Pattern, out p))
        {
            kind = "selected";
            return ((SelectionItemPattern)p).Current.IsSelected ? "On" : "Off";
        }
        if (el.TryGetCurrentPattern(ValuePattern.Pattern, out p))
        {
            string v = ((ValuePattern)p).Current.Value;
            if (v != null)
            {
                kind = "value";
                return v;
            }
        }
        if (el.TryGetCurrentPattern(TextPattern.Pattern, out p))
        {
            kind = "text";
            return ((TextPattern)p).DocumentRange.GetText(2000);
        }
        return el.Current.Name ?? "";
    }

    private static int ElementGet(string[] a, AutomationElement win, Stopwatch sw)
    {
        string wanted = Arg(a, "--name", "");
        if (wanted.Trim().Length == 0) return Finish(false, "no_name", "no control name was given");
        int budget = 6000;
        int.TryParse(Arg(a, "--budget", "6000"), out budget);
        int visited;
        bool limited;
        var all = Collect(a, win, sw, budget, out visited, out limited);
        string look = wanted.Trim().ToLowerInvariant();
        var exact = new List<El>();
        var starts = new List<El>();
        var contains = new List<El>();
        foreach (var el in all)
        {
            string n = (el.N ?? "").Trim().ToLowerInvariant();
            if (n.Length == 0) continue;
            if (n == look) exact.Add(el);
            else if (n.StartsWith(look, StringComparison.Ordinal)) starts.Add(el);
            else if (n.Contains(look)) contains.Add(el);
        }
        var hits = exact.Count > 0 ? exact : starts.Count > 0 ? starts : contains;
        if (hits.Count == 0) return Finish(false, "not_found", "no control is called that");
        if (hits.Count > 1 && exact.Count == 0)
            return Finish(false, "ambiguous", hits.Count + " controls match that name");
        var target = hits[0].E;
        try
        {
            if (Call<bool>(() => target.Current.IsPassword))
                return Finish(false, "password", "that is a password field");
        }
        catch (Exception)
        {
            return Finish(false, "password", "could not tell whether that is a password field, so it is not read");
        }
        string kind = "name";
        string value = "";
        try
        {
            value = Call<string>(() =>
            {
                string k;
                string v = ReadValue(target, out k);
                kind = k;
                return v;
            }, 3000);
        }
        catch (Timeout)
        {
            return Finish(false, "timeout", "the control did not answer");
        }
        catch (Exception)
        {
            return Finish(false, "no_value", "its value could not be read");
        }
        if (value.Length > 2000) value = value.Substring(0, 2000);
        Put("n", J(hits[0].N));
        Put("t", J(hits[0].T));
        Put("v", J(value));
        Put("kind", J(kind));
        Put("ms", sw.ElapsedMilliseconds.ToString());
        return Finish(true, "", "");
    }

    private static int WindowText(string[] a, AutomationElement win, Stopwatch sw)
    {
        int max = 20000;
        int.TryParse(Arg(a, "--max", "20000"), out max);
        max = Math.Max(500, Math.Min(200000, max));
        int budget = 2500;
        int.TryParse(Arg(a, "--budget", "2500"), out budget);
        AutomationElement fe = null;
        try
        {
            bool woke;
            fe = FocusedIn(win, Arg(a, "--wake", "1") != "0", out woke);
            if (woke) Put("woke", "true");
        }
        catch (Exception) { fe = null; }
        if (fe != null)
        {
            bool pw = true;
            try { pw = Call<bool>(() => fe.Current.IsPassword); }
            catch (Exception) { pw = true; }
            if (pw) return Finish(false, "password", "a password box has the focus");
        }
        string url = "";
        if (IsChromium(win) || ClassOf(win) == "MozillaWindowClass") url = BrowserAddress(win);
        string text = "";
        string how = "";
        string focusText = "";
        if (fe != null)
        {
            try
            {
                text = Call<string>(() =>
                {
                    object o;
                    if (!fe.TryGetCurrentPattern(TextPattern.Pattern, out o)) return "";
                    return ((TextPattern)o).DocumentRange.GetText(max) ?? "";
                }, 2500);
                if (text.Trim().Length >= 40) how = "focus";
            }
            catch (Exception) { text = ""; }
            // A short focused text is a field, not the window's text: keep it
            // to add to what is found elsewhere.
            if (how == "focus" && text.Trim().Length < 300)
            {
                focusText = text.Trim();
                text = "";
                how = "";
            }
        }
        if (how == "")
        {
            try
            {
                text = Call<string>(() =>
                {
                    var doc = win.FindFirst(TreeScope.Descendants,
                        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document));
                    object o;
                    if (doc == null || !doc.TryGetCurrentPattern(TextPattern.Pattern, out o)) return "";
                    return ((TextPattern)o).DocumentRange.GetText(max) ?? "";
                }, 3000);
                if (text.Trim().Length >= 40 && text.Trim() != focusText) how = "document";
            }
            catch (Exception) { text = ""; }
        }
        if (how == "")
        {
            var sb = new StringBuilder();
            string last = "";
            int visited = 0;
            var walker = TreeWalker.ControlViewWalker;
            var stack = new Stack<AutomationElement>();
            stack.Push(win);
            var clock = Stopwatch.StartNew();
            while (stack.Count > 0 && clock.ElapsedMilliseconds < budget && sb.Length < max && visited < 3000)
            {
                var el = stack.Pop();
                visited++;
                string type = "";
                string name = "";
                bool off = false;
                bool pw = false;
                try
                {
                    Call<bool>(() =>
                    {
                        var info = el.Current;
                        type = info.ControlType.ProgrammaticName.Replace("ControlType.", "");
                        name = info.Name ?? "";
                        off = info.IsOffscreen;
                        pw = info.IsPassword;
                        return true;
                    }, 800);
                }
                catch (Exception) { continue; }
                if (off && el != win) continue;
                if (!pw && TextTypes.Contains(type) && name.Trim().Length > 1 && name != last)
                {
                    sb.Append(name.Trim()).Append('\n');
                    last = name;
                }
                var kids = new List<AutomationElement>();
                try
                {
                    Call<bool>(() =>
                    {
                        var kid = walker.GetFirstChild(el);
                        for (int n = 0; kid != null && n < 400; n++)
                        {
                            kids.Add(kid);
                            kid = walker.GetNextSibling(kid);
                        }
                        return true;
                    }, 1200);
                }
                catch (Exception) { }
                for (int i = kids.Count - 1; i >= 0; i--) stack.Push(kids[i]);
            }
            if (focusText != "" && sb.ToString().IndexOf(focusText, StringComparison.Ordinal) < 0)
                sb.Append(focusText).Append('\n');
            text = sb.ToString();
            how = "walk";
            Put("visited", visited.ToString());
        }
        if (text.Length > max) text = text.Substring(0, max);
        Put("text", J(text));
        Put("url", J(url));
        Put("how", J(how));
        Put("ms", sw.ElapsedMilliseconds.ToString());
        return Finish(true, "", "");
    }

    private static string ClassOf(AutomationElement el)
    {
        try { return el.Current.ClassName ?? ""; }
        catch (Exception) { return ""; }
    }

    // The address in a browser's address bar, with a scheme.
    private static string BrowserAddress(AutomationElement win)
    {
        try
        {
            return Call<string>(() =>
            {
                var edits = win.FindAll(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
                foreach (AutomationElement e in edits)
                {
                    string name = (e.Current.Name ?? "").ToLowerInvariant();
                    string id = (e.Current.AutomationId ?? "").ToLowerInvariant();
                    if (!(name.Contains("address") || id.Contains("urlbar") || id == "view_1012")) continue;
                    object o;
                    if (!e.TryGetCurrentPattern(ValuePattern.Pattern, out o)) continue;
                    string v = (((ValuePattern)o).Current.Value ?? "").Trim();
                    if (v.Length == 0 || v.Contains(" ") || !v.Contains(".")) continue;
                    if (!Regex.IsMatch(v, "^[a-z][a-z0-9+.-]*://", RegexOptions.IgnoreCase)) v = "https://" + v;
                    return v;
                }
                return "";
            }, 2500);
        }
        catch (Exception) { return ""; }
    }

    private static int FilesSearch(string[] a, Stopwatch sw)
    {
        string q = Arg(a, "--q", "").Trim();
        int max = 200;
        int.TryParse(Arg(a, "--max", "200"), out max);
        max = Math.Max(1, Math.Min(500, max));
        // Only letters, digits and a few harmless marks reach the query.
        var words = new List<string>();
        foreach (string w in q.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var clean = new StringBuilder();
            foreach (char c in w)
                if (char.IsLetterOrDigit(c) || "-_.&()+,".IndexOf(c) >= 0) clean.Append(c);
            if (clean.Length > 0) words.Add(clean.ToString());
            if (words.Count >= 6) break;
        }
        if (words.Count == 0) return Finish(false, "no_words", "no words to look for");
        var where = new StringBuilder("SCOPE='file:'");
        foreach (string w in words)
            where.Append(" AND System.ItemNameDisplay LIKE '%").Append(w).Append("%'");
        string sql = "SELECT TOP " + max + " System.ItemPathDisplay, System.ItemNameDisplay, System.DateModified, System.Size, System.ItemType FROM SystemIndex WHERE "
            + where + " ORDER BY System.DateModified DESC";
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                if (idx == null || idx.State != ConnectionState.Open)
                {
                    try { if (idx != null) idx.Dispose(); } catch (Exception) { }
                    idx = new OleDbConnection("Provider=Search.CollatorDSO;Extended Properties='Application=Windows';");
                    idx.Open();
                }
                var rows = new StringBuilder("[");
                int n = 0;
                using (var cmd = new OleDbCommand(sql, idx))
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        string path = rd.IsDBNull(0) ? "" : Convert.ToString(rd.GetValue(0));
                        if (path.Length == 0) continue;
                        string name = rd.IsDBNull(1) ? Path.GetFileName(path) : Convert.ToString(rd.GetValue(1));
                        string when = "";
                        if (!rd.IsDBNull(2))
                        {
                            try { when = Convert.ToDateTime(rd.GetValue(2)).ToLocalTime().ToString("yyyyMMddHHmmss"); }
                            catch (Exception) { }
                        }
                        long size = 0;
                        if (!rd.IsDBNull(3))
                        {
                            try { size = Convert.ToInt64(rd.GetValue(3)); }
                            catch (Exception) { }
                        }
                        string type = rd.IsDBNull(4) ? "" : Convert.ToString(rd.GetValue(4));
                        bool dir = string.Equals(type, "Directory", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(type, "File folder", StringComparison.OrdinalIgnoreCase);
                        if (n > 0) rows.Append(',');
                        rows.Append("{\"p\":").Append(J(path)).Append(",\"n\":").Append(J(name))
                            .Append(",\"t\":").Append(J(when)).Append(",\"s\":").Append(size)
                            .Append(",\"d\":").Append(dir ? "true" : "false").Append('}');
                        n++;
                    }
                }
                Put("rows", rows.Append(']').ToString());
                Put("n", n.ToString());
                Put("ms", sw.ElapsedMilliseconds.ToString());
                return Finish(true, "", "");
            }
            catch (Exception ex)
            {
                try { if (idx != null) idx.Dispose(); } catch (Exception) { }
                idx = null;
                if (attempt == 1)
                    return Finish(false, "no_index", "Windows Search did not answer (" + ex.GetType().Name + "): it may be switched off on this PC");
            }
        }
        return Finish(false, "no_index", "Windows Search did not answer");
    }

    private static int FilesThumb(string[] a, Stopwatch sw)
    {
        string path = Arg(a, "--path", "");
        string png = Arg(a, "--png", "");
        int size = 400;
        int.TryParse(Arg(a, "--size", "400"), out size);
        size = Math.Max(32, Math.Min(1024, size));
        if (path.Length == 0 || png.Length == 0) return Finish(false, "error", "no file or no picture file was given");
        if (!File.Exists(path) && !Directory.Exists(path)) return Finish(false, "no_file", "that file is not there");
        int w = 0;
        int h = 0;
        string err = null;
        var t = new Thread(() =>
        {
            IntPtr hbm = IntPtr.Zero;
            try
            {
                IShellItemImageFactory factory;
                SHCreateItemFromParsingName(path, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out factory);
                int hr = factory.GetImage(new ThumbSize { cx = size, cy = size }, 0, out hbm);
                if (hr != 0 || hbm == IntPtr.Zero)
                {
                    err = "no picture (0x" + hr.ToString("x") + ")";
                    return;
                }
                using (var bmp = System.Drawing.Image.FromHbitmap(hbm))
                {
                    w = bmp.Width;
                    h = bmp.Height;
                    bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch (Exception ex)
            {
                err = ex.GetType().Name;
            }
            finally
            {
                if (hbm != IntPtr.Zero) DeleteObject(hbm);
            }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.IsBackground = true;
        t.Start();
        if (!t.Join(8000)) return Finish(false, "timeout", "the picture of that file took too long");
        if (err != null) return Finish(false, "no_picture", err);
        Put("w", w.ToString());
        Put("h", h.ToString());
        Put("ms", sw.ElapsedMilliseconds.ToString());
        return Finish(true, "", "");
    }

    private static int Handle(string[] a)
    {
        string cmd = a[0];
        var sw = Stopwatch.StartNew();
        try
        {
            if (cmd == "element.at") return ElementAt(a, sw);
            if (cmd == "taskbar.list") return TaskbarList(sw);
            if (cmd == "files.search") return FilesSearch(a, sw);
            if (cmd == "files.thumb") return FilesThumb(a, sw);

            long hwnd;
            long.TryParse(Arg(a, "--hwnd", "0"), out hwnd);
            if (hwnd == 0) return Finish(false, "no_window", "no window was given");
            AutomationElement win;
            try
            {
                win = Call<AutomationElement>(() => AutomationElement.FromHandle(new IntPtr(hwnd)));
            }
            catch (Timeout)
            {
                return Finish(false, "timeout", "the window did not answer");
            }
            catch (Exception)
            {
                return Finish(false, "no_window", "that window is not there");
            }
            if (cmd == "element.list") return ElementList(a, win, sw);
            if (cmd == "window.text") return WindowText(a, win, sw);
            if (cmd == "element.get") return ElementGet(a, win, sw);
            if (cmd == "menu.list") return MenuList(a, win, sw);

            bool woke;
            var el = FocusedIn(win, Arg(a, "--wake", "1") != "0", out woke);
            if (woke) Put("woke", "true");
            if (el == null) return Finish(false, "no_focus", "nothing in that window has the keyboard focus");
            Put("framework", J(Call<string>(() => el.Current.FrameworkId)));
            Put("type", J(Call<string>(() => el.Current.ControlType.ProgrammaticName.Replace("ControlType.", ""))));
            if (Call<bool>(() => el.Current.IsPassword)) return Finish(false, "password", "that is a password field");
            bool hasText = Call<bool>(() =>
            {
                object o;
                return el.TryGetCurrentPattern(TextPattern.Pattern, out o);
            });
            if (cmd == "probe")
            {
                Put("textPattern", hasText ? "true" : "false");
                bool hasValue = Call<bool>(() =>
                {
                    object o;
                    return el.TryGetCurrentPattern(ValuePattern.Pattern, out o);
                });
                Put("valuePattern", hasValue ? "true" : "false");
                Put("class", J(Call<string>(() => el.Current.ClassName)));
                Put("process", Call<int>(() => el.Current.ProcessId).ToString());
                Put("ms", sw.ElapsedMilliseconds.ToString());
                return Finish(true, "", "");
            }
            if (!hasText) return Finish(false, "no_text", "this control does not let SlyPilot read its text");
            var tp = Call<TextPattern>(() =>
            {
                object o;
                el.TryGetCurrentPattern(TextPattern.Pattern, out o);
                return (TextPattern)o;
            });
            var doc = Call<TextPatternRange>(() => tp.DocumentRange);

            if (cmd == "text.read")
            {
                int max = 300000;
                int.TryParse(Arg(a, "--max", "300000"), out max);
                string s = Call<string>(() => doc.GetText(max), 3000);
                Put("truncated", s.Length >= max ? "true" : "false");
                var sel = Call<TextPatternRange[]>(() => tp.GetSelection());
                int selStart = s.Length;
                int selLen = 0;
                if (sel != null && sel.Length > 0)
                {
                    var r0 = sel[0];
                    selStart = Call<int>(() => Offset(doc, r0), 3000);
                    selLen = Call<string>(() => r0.GetText(-1)).Length;
                }
                int span = 0;
                int.TryParse(Arg(a, "--win", "0"), out span);
                int bas = 0;
                int docLen = s.Length;
                if (span > 0 && s.Length > span)
                {
                    bas = Math.Max(0, Math.Min(s.Length - span, selStart - span / 2));
                    s = s.Substring(bas, span);
                }
                Put("docLen", docLen.ToString());
                Put("base", bas.ToString());
                Put("text", J(s));
                Put("selStart", selStart.ToString());
                Put("selLen", selLen.ToString());
                Put("provider", J("uia-text"));
                Put("ms", sw.ElapsedMilliseconds.ToString());
                return Finish(true, "", "");
            }

            int start;
            int len;
            int.TryParse(Arg(a, "--start", "0"), out start);
            int.TryParse(Arg(a, "--len", "0"), out len);
            if (cmd == "text.select" || cmd == "text.rects")
            {
                string expect = null;
                string b64 = Arg(a, "--expect-b64", "");
                if (b64 != "")
                {
                    try { expect = Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
                    catch (Exception) { expect = null; }
                }
                TextPatternRange r = null;
                string why = "";
                try
                {
                    r = Call<TextPatternRange>(() => RangeAt(tp, start, len), 3000);
                }
                catch (Timeout)
                {
                    return Finish(false, "timeout", "the program did not answer while moving to the text");
                }
                catch (Exception ex)
                {
                    why = ex.Message;
                    r = null;
                }
                if (r != null && expect != null && len > 0)
                {
                    string got = Call<string>(() => r.GetText(-1));
                    if (got != expect)
                    {
                        why = "the range holds other text";
                        r = null;
                    }
                }
                // Not where it was said to be: look for the text itself and take
                // the match nearest to the given offset.
                if (r == null && expect != null && expect.Length > 0)
                {
                    var scan = doc.Clone();
                    int best = int.MaxValue;
                    TextPatternRange bestRange = null;
                    for (int i = 0; i < 60; i++)
                    {
                        var f = Call<TextPatternRange>(() => scan.FindText(expect, false, false), 2000);
                        if (f == null) break;
                        int at = Call<int>(() => Offset(doc, f), 2000);
                        if (Math.Abs(at - start) < best)
                        {
                            best = Math.Abs(at - start);
                            bestRange = f;
                        }
                        Call<int>(() =>
                        {
                            scan.MoveEndpointByRange(TextPatternRangeEndpoint.Start, f, TextPatternRangeEndpoint.End);
                            return 0;
                        });
                    }
                    if (bestRange != null)
                    {
                        r = bestRange;
                        Put("viaFind", "true");
                    }
                }
                if (r == null) return Finish(false, "selection_failed", "could not reach that text (" + why + ")");
                if (cmd == "text.rects")
                {
                    Rect[] rects;
                    if (!Limited<Rect[]>(() => r.GetBoundingRectangles(), 1000, out rects))
                        return Finish(false, "timeout", "this program cannot say where the text is");
                    var parts = new List<string>();
                    foreach (Rect q in rects)
                        parts.Add("[" + (int)q.X + "," + (int)q.Y + "," + (int)q.Width + "," + (int)q.Height + "]");
                    Put("rects", "[" + string.Join(",", parts.ToArray()) + "]");
                    Put("ms", sw.ElapsedMilliseconds.ToString());
                    return Finish(true, "", "");
                }
                Call<int>(() => { r.Select(); return 0; });
                string want = expect ?? (len > 0 ? Call<string>(() => r.GetText(-1)) : "");
                int waited = 0;
                bool took = false;
                for (int i = 0; i < 8; i++)
                {
                    var now = Call<TextPatternRange[]>(() => tp.GetSelection());
                    string seen = now != null && now.Length > 0 ? Call<string>(() => now[0].GetText(-1)) : "";
                    if (seen == want)
                    {
                        took = true;
                        break;
                    }
                    Thread.Sleep(125);
                    waited += 125;
                }
                Put("readBackMs", waited.ToString());
                Put("ms", sw.ElapsedMilliseconds.ToString());
                if (!took) return Finish(false, "selection_failed", "the selection did not take");
                return Finish(true, "", "");
            }
            return Finish(false, "error", "unknown request " + cmd);
        }
        catch (Timeout)
        {
            return Finish(false, "timeout", "the program did not answer in time");
        }
        catch (Exception ex)
        {
            return Finish(false, "error", ex.GetType().Name + ": " + ex.Message);
        }
    }
}
