using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ZenriDex
{
    // The presentation aids behind the "pres" verb: a halo round the pointer and rings where it
    // clicks (HaloWindow), an outline gliding to a zone (FollowWindow), a spotlight that darkens the
    // screens but round the pointer or a band (SpotWindow), and the keystroke display (KeysWindow,
    // KeyLabels). They run on one STA thread of their own with its own message pump, which also
    // owns the low-level mouse and keyboard hooks; it ends when every aid is off.
    //
    //   halo=1|0  clicks=1|0  follow=x,y,w,h|off  spot=off|circle|pill|band|full  radius=px
    //   dim=0.1..0.95  band=x,y,w,h  keys=1|0  keysize=small|medium|large  keypos=top|bottom
    internal static class PresHost
    {
        static readonly object gate = new object();
        static bool halo, clicks, keys;
        static Rectangle follow = Rectangle.Empty, band = Rectangle.Empty;
        static string spot = "off", keySize = "medium", keyPos = "bottom";
        static int radius = 120;
        static double dim = 0.72;
        static string lastKey = "", err = "";
        static Thread th;

        public static string Set(Dictionary<string, string> o)
        {
            lock (gate)
            {
                if (o.ContainsKey("halo")) halo = o["halo"] == "1";
                if (o.ContainsKey("clicks")) clicks = o["clicks"] == "1";
                if (o.ContainsKey("keys")) keys = o["keys"] == "1";
                if (o.ContainsKey("follow")) follow = Rect(o["follow"]);
                if (o.ContainsKey("band")) band = Rect(o["band"]);
                if (o.ContainsKey("spot")) spot = o["spot"];
                if (o.ContainsKey("keysize")) keySize = o["keysize"];
                if (o.ContainsKey("keypos")) keyPos = o["keypos"];
                int r;
                if (o.ContainsKey("radius") && int.TryParse(o["radius"], out r)) radius = Math.Max(20, Math.Min(2000, r));
                double d;
                // The dark glass is kept see-through at both ends: never gone, never black.
                if (o.ContainsKey("dim") && double.TryParse(o["dim"], NumberStyles.Float, CultureInfo.InvariantCulture, out d)) dim = Math.Max(0.1, Math.Min(0.95, d));
                if (On && (th == null || !th.IsAlive))
                {
                    err = "";
                    th = new Thread(Run);
                    th.SetApartmentState(ApartmentState.STA);
                    th.IsBackground = true;
                    th.Start();
                }
            }
            return "{\"ok\":1}";
        }

        public static string State()
        {
            lock (gate)
                return "{\"ok\":1,\"halo\":" + (halo ? 1 : 0) + ",\"clicks\":" + (clicks ? 1 : 0)
                    + ",\"follow\":\"" + RectText(follow) + "\",\"spot\":\"" + Program.Jx(spot) + "\",\"radius\":" + radius
                    + ",\"dim\":" + dim.ToString("0.##", CultureInfo.InvariantCulture) + ",\"band\":\"" + RectText(band) + "\""
                    + ",\"keys\":" + (keys ? 1 : 0) + ",\"keysize\":\"" + Program.Jx(keySize) + "\",\"keypos\":\"" + Program.Jx(keyPos) + "\""
                    + ",\"lastkey\":\"" + Program.Jx(lastKey) + "\",\"running\":" + (th != null && th.IsAlive ? 1 : 0)
                    + ",\"err\":\"" + Program.Jx(err) + "\"}";
        }

        static bool On { get { return halo || clicks || keys || !follow.IsEmpty || spot != "off"; } }

        // "x,y,w,h" in screen pixels; anything else (such as "off") is no rectangle.
        static Rectangle Rect(string s)
        {
            string[] p = s.Split(',');
            int x, y, w, h;
            if (p.Length == 4 && int.TryParse(p[0], out x) && int.TryParse(p[1], out y) && int.TryParse(p[2], out w) && int.TryParse(p[3], out h) && w > 0 && h > 0)
                return new Rectangle(x, y, w, h);
            return Rectangle.Empty;
        }
        static string RectText(Rectangle r) { return r.IsEmpty ? "" : r.X + "," + r.Y + "," + r.Width + "," + r.Height; }

        // --- the presentation thread ------------------------------------------------------------

        static HaloWindow haloWin;
        static FollowWindow followWin;
        static KeysWindow keysWin;
        static readonly List<SpotWindow> spots = new List<SpotWindow>();
        static readonly List<HaloWindow.Ring> rings = new List<HaloWindow.Ring>();
        static IntPtr mouseHook, keyHook;
        static HookProc mouseProc = MouseHook, keyProc = KeyHook;   // held, so the hooks' delegates live
        static int keyAt;                                          // when the shown key came
        static List<Glass.MonRef> mons;
        static int monsAt;

        static void Run()
        {
            var tm = new System.Windows.Forms.Timer();
            tm.Interval = 16;
            tm.Tick += delegate
            {
                try { if (!Tick()) { tm.Stop(); Application.ExitThread(); } }
                catch (Exception e)
                {
                    // A failure ends the aids; the next "pres" starts them again.
                    lock (gate) err = e.GetType().Name + ": " + e.Message;
                    HLog.Line("pres: " + err);
                    tm.Stop(); Application.ExitThread();
                }
            };
            try
            {
                haloWin = new HaloWindow(); followWin = new FollowWindow(); keysWin = new KeysWindow();
                tm.Start();
                Application.Run();
            }
            catch (Exception e) { lock (gate) err = e.GetType().Name + ": " + e.Message; }
            finally
            {
                try { Hook(ref mouseHook, false, 14, mouseProc); Hook(ref keyHook, false, 13, keyProc); } catch (Exception) { }
                foreach (Form f in new Form[] { haloWin, followWin, keysWin }) try { if (f != null) f.Dispose(); } catch (Exception) { }
                foreach (SpotWindow s in spots) try { s.Dispose(); } catch (Exception) { }
                spots.Clear(); rings.Clear();
                haloWin = null; followWin = null; keysWin = null;
            }
        }

        // One frame of every aid; false once they are all off.
        static bool Tick()
        {
            bool h, c, k; Rectangle fz, bd; string sp, ks, kp; int rad; double dm;
            lock (gate) { h = halo; c = clicks; k = keys; fz = follow; bd = band; sp = spot; ks = keySize; kp = keyPos; rad = radius; dm = dim; }
            Hook(ref mouseHook, c, 14, mouseProc);    // WH_MOUSE_LL
            Hook(ref keyHook, k, 13, keyProc);        // WH_KEYBOARD_LL
            if (!(h || c || k || !fz.IsEmpty || sp != "off"))
            {
                foreach (SpotWindow s in spots) s.Hide();
                return false;
            }
            Native.POINT pt; Native.GetCursorPos(out pt);
            Point at = new Point(pt.X, pt.Y);
            int now = Environment.TickCount;

            // Halo and click rings. A ring is dropped once its 520 ms are over.
            rings.RemoveAll(r => now - r.T > 520);
            if (h || c)
            {
                bool[] held = new bool[3];
                // The buttons in ButtonColour's order: left, middle, right.
                if (c) { held[0] = Down(0x01); held[1] = Down(0x04); held[2] = Down(0x02); }
                haloWin.Draw(at, h, rings, held);
            }
            else if (haloWin.Visible) haloWin.Hide();

            followWin.Target = fz;
            followWin.Step();

            // The screens are read again every two seconds, so one plugged in is spotlit too.
            if (mons == null || now - monsAt > 2000) { mons = Glass.MonitorRects(); monsAt = now; }
            while (spots.Count < mons.Count) spots.Add(new SpotWindow());
            for (int i = 0; i < spots.Count; i++)
            {
                if (sp == "off" || i >= mons.Count) { if (spots[i].Visible) spots[i].Hide(); continue; }
                Native.RECT rc = mons[i].Rc;
                Rectangle mon = Rectangle.FromLTRB(rc.Left, rc.Top, rc.Right, rc.Bottom);
                // The screen with the pointer (or the band) gets the hole; the others go dark, and
                // stay out of any capture of them.
                bool here = sp == "band" ? mon.IntersectsWith(bd) : mon.Contains(at);
                if (!here) spots[i].PlaceOther(mon, dm);
                else if (sp == "full") spots[i].PlaceFull(mon, dm);
                else if (sp == "band") spots[i].PlaceBand(mon, bd, dm);
                else spots[i].Place(mon, at, rad, sp == "circle" ? "circle" : "pill", dm);
            }

            // The key shows fully for 1.2 s, then fades out over 0.4 s.
            if (k && keyAt != 0)
            {
                int age = now - keyAt;
                if (age < 1200) keysWin.Put(255);
                else if (age < 1600) keysWin.Put(255 * (1600 - age) / 400);
                else { keysWin.Hide(); keyAt = 0; }
            }
            else if (keysWin.Visible) { keysWin.Hide(); keyAt = 0; }
            return true;
        }

        // A key's name laid out on the pointer's screen; called on this thread by the hook.
        static void ShowKey(string text)
        {
            string ks, kp;
            lock (gate) { lastKey = text; ks = keySize; kp = keyPos; }
            // The hook is set by Tick, so the screens have been read by now.
            Native.POINT pt; Native.GetCursorPos(out pt);
            Native.RECT rc = mons[0].Rc;
            foreach (Glass.MonRef m in mons)
                if (pt.X >= m.Rc.Left && pt.X < m.Rc.Right && pt.Y >= m.Rc.Top && pt.Y < m.Rc.Bottom) rc = m.Rc;
            Rectangle mon = Rectangle.FromLTRB(rc.Left, rc.Top, rc.Right, rc.Bottom);
            keysWin.Layout(text, mon, ks, kp);
            keysWin.Put(255);
            keyAt = Environment.TickCount;
        }

        // --- the low-level hooks -------------------------------------------------------------------

        delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint thread);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
        [DllImport("kernel32.dll")] static extern IntPtr GetModuleHandle(string name);

        static bool Down(int vk) { return (GetAsyncKeyState(vk) & 0x8000) != 0; }

        static void Hook(ref IntPtr h, bool want, int id, HookProc proc)
        {
            if (want && h == IntPtr.Zero)
            {
                h = SetWindowsHookEx(id, proc, GetModuleHandle(null), 0);
                if (h == IntPtr.Zero) lock (gate) err = "the input hook could not be set (" + Marshal.GetLastWin32Error() + ")";
            }
            else if (!want && h != IntPtr.Zero) { UnhookWindowsHookEx(h); h = IntPtr.Zero; }
        }

        static IntPtr MouseHook(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0)
            {
                // WM_LBUTTONDOWN, WM_RBUTTONDOWN, WM_MBUTTONDOWN; MSLLHOOKSTRUCT starts with the point.
                int msg = wParam.ToInt32();
                int b = msg == 0x0201 ? 0 : msg == 0x0207 ? 1 : msg == 0x0204 ? 2 : -1;
                if (b >= 0)
                    rings.Add(new HaloWindow.Ring { T = Environment.TickCount, X = Marshal.ReadInt32(lParam), Y = Marshal.ReadInt32(lParam, 4), Button = b });
            }
            return CallNextHookEx(mouseHook, code, wParam, lParam);
        }

        static IntPtr KeyHook(int code, IntPtr wParam, IntPtr lParam)
        {
            // WM_KEYDOWN and WM_SYSKEYDOWN; KBDLLHOOKSTRUCT starts with the virtual key.
            int msg = wParam.ToInt32();
            if (code >= 0 && (msg == 0x0100 || msg == 0x0104))
            {
                try
                {
                    string s = KeyLabels.For(Marshal.ReadInt32(lParam), Down(0x11), Down(0x12), Down(0x10), Down(0x5B) || Down(0x5C));
                    if (s != null) ShowKey(s);
                }
                catch (Exception e) { lock (gate) err = e.GetType().Name + ": " + e.Message; }
            }
            return CallNextHookEx(keyHook, code, wParam, lParam);
        }
    }
}
