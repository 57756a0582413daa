/*
 * Runs a screen magnifier on a background STA thread. Each pass of the loop pumps window messages
 * and snapshots the settings, then RenderFrame works out which point to magnify: the pointer, the
 * text caret, a parked spot or a region centre. It captures the area around that point through a
 * WGC source, through per-monitor sources when the area spans several screens, or through GDI
 * BitBlt. It scales and colours the capture into a 32-bit DIB and shows it with
 * UpdateLayeredWindow. In whole-screen mode the zoom can instead go to the dwm fullscreen
 * transform, which a second thread drives because that thread owns the Mag session. Settings reach
 * the loop as a locked GlassSpec copy and volatile flags. Surfaces, masks and colour tables are
 * rebuilt only when their key values change, and finished frames can also be copied into a named
 * shared-memory feed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZenriDex
{
/// <summary>
/// GDI surfaces, capture sources, masks and tables are created and freed by the render thread in
/// Loop and Release. Set, Show, Hide, Frozen and Capturable only write fields that the loop picks
/// up on its next pass.
/// </summary>
internal sealed class Glass
{
    // --- thread control (set by the main thread) -------------------------

    private readonly object gate = new object();
    /// <summary>
    /// Guarded by gate. Spec hands out clones, so a frame works on one stable copy while Set swaps
    /// in a new object.
    /// </summary>
    private GlassSpec spec = new GlassSpec();
    public Stats Stat = new Stats();                 // see the FPS panel
    public CaretWatcher Caret = new CaretWatcher();  // where the text cursor is
    private AppBar bar = new AppBar();               // edge-docked bar state
    /// <summary>
    /// Edge, thickness, reserve flag and monitor of the last docked bar. An empty value makes
    /// RenderFrame place the bar again.
    /// </summary>
    private string stripKey = "";
    /// <summary>
    /// WGC is used unless ZENRIDEX_CAPTURE is gdi.
    /// </summary>
    private bool useWgc = Environment.GetEnvironmentVariable("ZENRIDEX_CAPTURE") != "gdi";
    /// <summary>
    /// Which path fed the last frame: "wgc", "wgc+" for a multi-monitor frame while WGC is enabled,
    /// or "gdi".
    /// </summary>
    public string Source = "gdi";
    public string WgcNote = "";
    /// <summary>
    /// Holds the last exception text, and RenderFrame also uses it for mirror-target lookups. A
    /// successful lookup clears it.
    /// </summary>
    public string Error = "";

    /// <summary>
    /// Volatile because Start and Stop write it on the caller's thread while both worker loops poll
    /// it.
    /// </summary>
    private volatile bool running;
    private volatile bool visible;
    private Thread thread;
    private GlassWindow win;
    /// <summary>
    /// Screen rectangle that bar.Place returned for the docked bar. The window is drawn into
    /// exactly this rectangle.
    /// </summary>
    private Native.RECT stripRect;
    private WgcSource wgc;
    private WgcSource wgcLast;
    /// <summary>
    /// screenDc is the desktop DC. srcDc holds the capture bitmap and outDc the finished picture.
    /// </summary>
    private IntPtr screenDc, srcDc, outDc;
    private IntPtr srcBmp, outBmp;
    /// <summary>
    /// Raw pixel pointers of the two DIB sections. Pixel (x, y) sits at element y * width + x.
    /// </summary>
    private IntPtr srcBits, outBits;
    private int srcW, srcH, outW, outH;
    /// <summary>
    /// Per-pixel shape coverage, 0 to 255, of the output size. ScaleRows uses it as alpha.
    /// </summary>
    private byte[] cover;
    /// <summary>
    /// Per-pixel weight, 0 to 255, of the border colour mixed into the picture.
    /// </summary>
    private byte[] borderMix;
    /// <summary>
    /// Shape, size and border that cover and borderMix were last built for.
    /// </summary>
    private int builtW, builtH, builtBorder;
    /// <summary>
    /// Per-output-column source columns and bilinear fraction in 1/256 steps. Scale fills them and
    /// ScaleRows reads them, and they are reallocated with the output bitmap.
    /// </summary>
    private int[] colX0, colX1, colF;
    /// <summary>
    /// Tick of the last caret movement for idle hiding. 0 means the clock restarts on the next
    /// frame.
    /// </summary>
    private long idleTick;
    public bool IdleOut;
    /// <summary>
    /// 24-bit RGB of the capture pixel under the point, refreshed only when the loupe is drawn.
    /// </summary>
    public uint LoupeColour;

    private string builtShape = "";
    private readonly byte[] lutR = new byte[256];
    private readonly byte[] lutG = new byte[256];
    private readonly byte[] lutB = new byte[256];
    /// <summary>
    /// Filter, brightness and contrast the three tables were built for.
    /// </summary>
    private string lutKey = "";
    /// <summary>
    /// 3x3 colour matrix in 8.8 fixed point, where 256 stands for 1.0. Rows give output red, green
    /// and blue.
    /// </summary>
    private int[] mat = new int[] { 256, 0, 0, 0, 256, 0, 0, 0, 256 };
    /// <summary>
    /// int.MinValue means no caret has been seen yet, so the first sighting is taken as a position
    /// and not as movement.
    /// </summary>
    private int idleCX = int.MinValue, idleCY = int.MinValue;
    // The real magnification path (dwm.exe does the work; we only set the
    // transform). We run it on its own thread because the Mag API is tied to
    // the thread that initialised it.
    private volatile float xZoom = 1f;
    private volatile bool xWant;
    private volatile bool xLive;
    private volatile bool xFailed;
    private volatile int xX, xY;
    private Thread xThread;
    private readonly AutoResetEvent xEv = new AutoResetEvent(false);
    /// <summary>
    /// Transform last applied successfully. XformLoop writes these, and XformState reports them.
    /// </summary>
    private float xSetZ = 1f;
    private int xSetX, xSetY;
    /// <summary>
    /// Pointer position last handed to the dwm transform, reported by XformState.
    /// </summary>
    private Native.POINT lastFocus;
    public string XNote = "";
    public string LastEngine = "";
    public int LastMulti = 1;
    /// <summary>
    /// One running per-monitor capture for each monitor handle a spanning area touches.
    /// CaptureMulti fills and expires it.
    /// </summary>
    private Dictionary<IntPtr, MonSrc> msrcs = new Dictionary<IntPtr, MonSrc>();
    private IntPtr loupeFont = IntPtr.Zero;
    /// <summary>
    /// Last pointer position seen in auto follow. Its tick is stored in autoPTick.
    /// </summary>
    private int autoPX = -1, autoPY = -1;
    /// <summary>
    /// Last caret position seen in auto follow. Its tick is stored in autoCTick.
    /// </summary>
    private int autoCX = int.MinValue, autoCY = int.MinValue;
    /// <summary>
    /// Target and monitor-count key the mirror rectangle was last resolved for.
    /// </summary>
    private string mirrorKey = "";
    /// <summary>
    /// Read once when the type initialises, so changing the variable later has no effect.
    /// </summary>
    private static readonly bool plainBlt = Environment.GetEnvironmentVariable("ZENRIDEX_PLAIN_BLT") == "1";
    [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
    private static extern void CopyMemory(IntPtr dst, IntPtr src, UIntPtr n);
    /// <summary>
    /// Extra source pixels captured on each side of the visible area.
    /// </summary>
    private const int Margin = 64;

    // --- full-frame feed onto another screen -----------------------------
    private const int FeedHead = 64;
    /// <summary>
    /// Largest pixel payload in bytes. FeedPut skips any frame bigger than this.
    /// </summary>
    private const int FeedCap = 3840 * 2160 * 4;
    private IntPtr feedMap;
    private IntPtr feedView;
    private readonly object feedGate = new object();

    // when WGC capture is tried again after it failed (Environment.TickCount)
    private int wgcRetry;

    public bool BarActive { get { return bar.Active; } }
    // How the capture is doing, ms per call
    public string WgcTimes()
    {
        if (wgcLast != null)
            return string.Format(CultureInfo.InvariantCulture,
                "pump={0:F2} copy={1:F2} map={2:F2} (ms per call)",
                wgcLast.MsPump / Math.Max(1, wgcLast.Calls),
                wgcLast.MsCopy / Math.Max(1, wgcLast.Calls),
                wgcLast.MsMap / Math.Max(1, wgcLast.Calls));
        return "";
    }
    private volatile int capt;                   // what applied to the window
    private int captApplied;
    private volatile bool frozen;
    public bool Visible { get { return visible; } }
    /// <summary>
    /// Builds a comma-separated JSON fragment without braces for a status report. Any exception
    /// reduces it to "window":0.
    /// </summary>
    public string Probe()
    {
        try
        {
            if (win == null || win.Handle == IntPtr.Zero) return "\"window\":0";
            // Mono has no user32: there the window's affinity, style, place and the screens read empty.
            uint aff = 0; int ex = 0; Native.RECT wr = new Native.RECT(); string mons = "";
            try {
            Native.GetWindowDisplayAffinity(win.Handle, out aff);
            ex = Native.GetWindowLong(win.Handle, Native.GWL_EXSTYLE);
            Native.GetWindowRect(win.Handle, out wr);
            mons = MonitorList();
            } catch (TypeLoadException) { }
            // Quotes in the notes become apostrophes so the fragment stays valid JSON.
            return "\"window\":1,\"capt\":" + capt
                + ",\"feed\":" + feedCount + ",\"feedon\":" + (feedView != IntPtr.Zero ? 1 : 0) + ",\"frozen\":" + (frozen ? 1 : 0)
                + ",\"multi\":" + LastMulti
                + ",\"tgt\":\"" + mirrorRect.Left + "," + mirrorRect.Top + "," + mirrorRect.Right + "," + mirrorRect.Bottom + "\""
                + ",\"pt\":\"" + lastPt.X + "," + lastPt.Y + "\""
                + ",\"mons\":\"" + mons + "\",\"grid\":" + Spec.Grid + ",\"colour\":\"" + LoupeColour.ToString("X6") + "\",\"regw\":" + Spec.RegW
                + ",\"appbar\":" + (bar.Active ? 1 : 0)
                + ",\"gx\":" + wr.Left + ",\"gy\":" + wr.Top + ",\"gw\":" + (wr.Right - wr.Left) + ",\"gh\":" + (wr.Bottom - wr.Top)
                + ",\"mode\":\"" + Spec.Mode + "\""
                + ",\"idleout\":" + (IdleOut ? 1 : 0) + XformState()
                + ",\"cpos\":" + Spec.CPos + ",\"exstyle\":" + ex + ",\"affinity\":" + aff
                + ",\"source\":\"" + Source + "\",\"note\":\"" + WgcNote.Replace("\"", "'") + "\"";
        }
        catch (Exception) { return "\"window\":0"; }
    }
    // Start the timing figures over
    public void ResetStats()
    {
        // Replaces the whole Stats object. wgcLast keeps its own counters, so they are zeroed here
        // too.
        Stat = new Stats();
        if (wgcLast != null) { wgcLast.MsPump = wgcLast.MsCopy = wgcLast.MsMap = 0; wgcLast.Calls = 0; }
    }
    public GlassSpec Spec { get { lock (gate) { return spec.Clone(); } } }
    public void Set(GlassSpec s) { lock (gate) { spec = s; } }
    /// <summary>
    /// Restarts the idle clock and forgets the auto-follow caret position. The first caret seen
    /// after showing is then a baseline and not fresh movement, and the pointer leads until the
    /// caret moves.
    /// </summary>
    public void Show() { idleTick = 0; autoCX = autoCY = int.MinValue; autoCTick = 0; visible = true; }

    // Ask for the dwm magnifier to be turned on or adjusted
    private void XformWant(bool on, double z, int x, int y)
    {
        xZoom = (float)z; xX = x; xY = y; xWant = on;
        // xThread is cleared by XformLoop on exit, so a later "on" can start a fresh thread.
        if (on && xThread == null && !xFailed)
        {
            xThread = new System.Threading.Thread(XformLoop);
            xThread.IsBackground = true;
            xThread.Start();
        }
        xEv.Set();
    }
    // MagSetFullscreenTransform goes nowhere unless the caller is on the
    // thread that called MagInitialize, so this thread owns the Mag session.
    private void XformLoop()
    {
        bool init = false;
        try
        {
            init = Native.MagInitialize();
            if (!init) { XNote = "MagInitialize failed"; xFailed = true; return; }
            while (running)
            {
                // The timeout lets the loop notice running turning false even without a signal.
                xEv.WaitOne(200);
                // When nothing is wanted the target is zoom 1 at 0,0, which puts the screen back
                // to normal.
                float z = xWant ? xZoom : 1f;
                int x = xWant ? xX : 0, y = xWant ? xY : 0;
                if (z != xSetZ || x != xSetX || y != xSetY)
                {
                    if (Native.MagSetFullscreenTransform(z, x, y))
                    {
                        xSetZ = z; xSetX = x; xSetY = y;
                        // The small tolerance treats float noise around 1 as no zoom.
                        xLive = z > 1.001f;
                    }
                    else
                    {
                        XNote = "MagSetFullscreenTransform failed (" + Marshal.GetLastWin32Error() + ")";
                        xFailed = true; xLive = false;
                        break;
                    }
                }
            }
        }
        catch (Exception ex) { XNote = ex.GetType().Name + ": " + ex.Message; xFailed = true; }
        finally
        {
            try
            {
                // Resets the transform before uninitialising, so the screen is not left magnified
                // when the thread ends.
                if (init)
                {
                    Native.MagSetFullscreenTransform(1f, 0, 0);
                    Native.MagUninitialize();
                }
            }
            catch (Exception) { }
            xSetZ = 1f; xSetX = xSetY = 0; xLive = false;
            xThread = null;
        }
    }
    public string XformState()
    {
        return ",\"engine\":\"" + LastEngine + "\",\"xlive\":" + (xLive ? 1 : 0)
            + ",\"xform\":\"" + xSetZ.ToString("0.##", CultureInfo.InvariantCulture) + "," + xSetX + "," + xSetY + "\""
            + ",\"fpt\":\"" + lastFocus.X + "," + lastFocus.Y + "\""
            + ",\"xnote\":\"" + XNote.Replace("\"", "'") + "\"";
    }
    public void Hide() { visible = false; }

    // --- loop -------------------------------------------------------------

    public void Start()
    {
        if (running) return;
        running = true;
        thread = new Thread(Loop);
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// The loop checks running once per pass, so Join waits for the current frame. FeedOff runs
    /// first and unmaps the shared view.
    /// </summary>
    public void Stop()
    {
        running = false;
        FeedOff();
        if (thread != null) { thread.Join(2000); thread = null; }
    }

    /// <summary>
    /// Owns the layered window and GDI handles for its whole life. The finally block hides and
    /// destroys the window, then Release frees everything else, whether the loop ended normally or
    /// threw.
    /// </summary>
    private void Loop()
    {
        try
        {
            win = new GlassWindow();
            // hide the magnifier from anything that captures the screen, so it
            // does not end up magnifying itself
            // so an automated check can picture what the glass makes
            if (Environment.GetEnvironmentVariable("ZENRIDEX_VISIBLE_TO_CAPTURE") != "1") Native.SetWindowDisplayAffinity(win.Handle, 0x00000011); // WDA_EXCLUDEFROMCAPTURE
            screenDc = Native.GetDC(IntPtr.Zero);
            srcDc = Native.CreateCompatibleDC(screenDc);
            outDc = Native.CreateCompatibleDC(screenDc);
            bool shown = false;
            Stopwatch sw = new Stopwatch();
            while (running)
            {
                Native.MSG m;
                // Drains every pending message for the thread without blocking, because the rest
                // of the pass renders a frame.
                while (Native.PeekMessage(out m, IntPtr.Zero, 0, 0, Native.PM_REMOVE))
                {
                    Native.TranslateMessage(ref m);
                    Native.DispatchMessage(ref m);
                }
                // Reapplies capture exclusion when Capturable changes. Affinity 0 lets screen
                // capture see the window, and 0x11 is the same value set at startup.
                if (capt != captApplied)
                {
                    captApplied = capt;
                    if (Environment.GetEnvironmentVariable("ZENRIDEX_VISIBLE_TO_CAPTURE") != "1")
                        Native.SetWindowDisplayAffinity(win.Handle, (uint)(capt == 1 ? 0 : 0x11));
                }

                // Hidden: drops the dwm zoom, all capture sources, the docked bar and the caret
                // watch, so nothing runs while hidden.
                if (!visible)
                {
                    if (xWant) XformWant(false, 1, 0, 0);
                    if (wgc != null) { wgc.Dispose(); wgc = null; }
                    foreach (MonSrc ms in msrcs.Values) DisposeMonSrc(ms);
                    msrcs.Clear();
                    if (bar.Active) { bar.Remove(); stripKey = ""; }
                    Caret.Stop();
                    if (shown) { Native.ShowWindow(win.Handle, Native.SW_HIDE); shown = false; }
                    Thread.Sleep(30);
                    continue;
                }

                // The window stays up with its last picture. Capture sources are released and
                // rebuilt on unfreezing.
                if (frozen)
                {
                    // Show what it was last shown, without working for it
                    if (wgc != null) { wgc.Dispose(); wgc = null; }
                    foreach (MonSrc ms in msrcs.Values) DisposeMonSrc(ms);
                    msrcs.Clear();
                    Thread.Sleep(40);
                    continue;
                }

                sw.Restart();
                GlassSpec s = Spec;
                try { RenderFrame(s, ref shown); }
                catch (Exception ex)
                {
                    Error = ex.GetType().Name + ": " + ex.Message;
                    // whatever was up might be gone, and another screen is back at once
                    try { if (wgc != null) wgc.Dispose(); } catch (Exception) { }
                    wgc = null;
                    foreach (MonSrc ms in msrcs.Values) DisposeMonSrc(ms);
                    msrcs.Clear();
                    Thread.Sleep(250);
                    continue;
                }
                Stat.TotalMs += sw.Elapsed.TotalMilliseconds;
                Stat.Frames++;
                // DwmFlush blocks until the compositor presents, which paces the loop. Very short
                // frames also sleep 6 ms.
                Native.DwmFlush();
                if (sw.Elapsed.TotalMilliseconds < 3.0) Thread.Sleep(6);
            }
        }
        catch (Exception ex) { Error = ex.GetType().Name + ": " + ex.Message; }
        finally
        {
            try
            {
                if (win != null)
                {
                    Native.ShowWindow(win.Handle, Native.SW_HIDE);
                    win.DestroyHandle();
                }
            }
            catch (Exception) { }
            Release();
        }
    }

    /// <summary>
    /// Handle fields are zeroed afterwards so nothing freed here is touched again.
    /// </summary>
    private void Release()
    {
        if (wgc != null) { wgc.Dispose(); wgc = null; }
        foreach (MonSrc ms in msrcs.Values) DisposeMonSrc(ms);
        msrcs.Clear();
        Caret.Stop();
        bar.Remove();
        if (loupeFont != IntPtr.Zero) { Native.DeleteObject(loupeFont); loupeFont = IntPtr.Zero; }
        if (srcBmp != IntPtr.Zero) Native.DeleteObject(srcBmp);
        if (outBmp != IntPtr.Zero) Native.DeleteObject(outBmp);
        if (srcDc != IntPtr.Zero) Native.DeleteDC(srcDc);
        if (outDc != IntPtr.Zero) Native.DeleteDC(outDc);
        if (screenDc != IntPtr.Zero) Native.ReleaseDC(IntPtr.Zero, screenDc);
        srcBmp = outBmp = srcDc = outDc = screenDc = IntPtr.Zero;
    }

    // --- one magnified frame ----------------------------------------------

    private IntPtr MakeDib(IntPtr dc, int w, int h, out IntPtr bits)
    {
        Native.BITMAPINFOHEADER bi = new Native.BITMAPINFOHEADER();
        bi.biSize = Marshal.SizeOf(typeof(Native.BITMAPINFOHEADER));
        bi.biWidth = w; bi.biHeight = -h; bi.biPlanes = 1; bi.biBitCount = 32;
        return Native.CreateDIBSection(dc, ref bi, 0, out bits, IntPtr.Zero, 0);
    }

    /// <summary>
    /// Renders one frame. It returns early without presenting when the window must stay hidden,
    /// when dwm does the zoom, or when WGC has no new picture yet. After its mode-specific steps, s
    /// is a private clone whose size and shape fit the chosen mode.
    /// </summary>
    private void RenderFrame(GlassSpec s, ref bool shown)
    {
        Stopwatch phase = Stopwatch.StartNew();

        // only the whole-screen mode uses the dwm transform
        if (xWant && s.Mode != "full") XformWant(false, 1, 0, 0);

        Native.POINT pt;
        Native.GetCursorPos(out pt);
        // Keeps the real pointer for Probe before parking, region or caret change pt.
        lastPt = pt;
        if (s.Mode == "parked") { pt.X = s.ParkX; pt.Y = s.ParkY; }
        bool regional = s.Mode == "region";
        // Region mode magnifies around the centre of the chosen area.
        if (regional) { pt.X = s.RegX + s.RegW / 2; pt.Y = s.RegY + s.RegH / 2; }

        bool haveCaret = false;
        Native.RECT caret = new Native.RECT();
        string follow = s.Follow;
        // Auto: whichever has moved most recently wins, and a text cursor that
        // simply sits there never holds the glass down
        if (follow == "auto")
        {
            Caret.Start();
            long tk = Environment.TickCount;
            // Example: the pointer moves at tick 1000 and the caret at 1500, so the caret leads.
            // Once the pointer moves at 1600, autoPTick passes autoCTick and the pointer leads
            // again.
            if (pt.X != autoPX || pt.Y != autoPY) { autoPX = pt.X; autoPY = pt.Y; autoPTick = tk; }
            string aKind;
            Native.RECT aRc;
            bool haveA = Caret.TryGet(out aRc, out aKind);
            if (haveA)
            {
                if (aRc.Left != autoCX || aRc.Top != autoCY)
                {
                    // The first sighting records the position without stamping a tick, so a caret
                    // that only ever sits still never wins.
                    if (autoCX != int.MinValue) autoCTick = tk;
                    autoCX = aRc.Left; autoCY = aRc.Top;
                }
            }
            follow = (!haveA || autoCTick <= autoPTick) ? "pointer" : "caret";
        }
        if (follow == "caret")
        {
            Caret.Start();
            string ck;
            if (Caret.TryGet(out caret, out ck))
            {
                haveCaret = true;
                pt.X = caret.Left;
                // Aims at the caret's left edge and vertical middle.
                pt.Y = (caret.Top + caret.Bottom) / 2;
            }
        }
        // Fading out with every new key, while you type constantly, would mean
        // the glass spent its time vanishing instead of appearing
        // The opacity that disappearing starts at, full reading the rest of the time
        double peak = 1.0;
        // Tests the configured Follow, not the resolved one, so "auto" never idles out. The clock
        // restarts only when the caret moves.
        if (s.IdleHide > 0 && s.Follow == "caret")
        {
            long now = Environment.TickCount;
            if (idleTick == 0) idleTick = now;
            if (haveCaret)
            {
                if (caret.Left != idleCX || caret.Top != idleCY)
                {
                    if (idleCX != int.MinValue) idleTick = now;
                    idleCX = caret.Left; idleCY = caret.Top;
                }
            }
            long idle = now - idleTick;
            if (idle > s.IdleHide + 300)
            {
                IdleOut = true;
                if (shown) { Native.ShowWindow(win.Handle, Native.SW_HIDE); shown = false; }
                Thread.Sleep(30);
                return;
            }
            IdleOut = false;
            // Linear 300 ms fade. With IdleHide 2000, idle 2150 gives peak 0.5, and past 2300 the
            // window is hidden.
            if (idle > s.IdleHide) peak = 1.0 - (idle - s.IdleHide) / 300.0;
        }
        else IdleOut = false;

        // Which screen the pointer is on, and what it measures in device pixels
        // MonitorFromPoint with MONITOR_DEFAULTTONEAREST
        IntPtr hMon = Native.MonitorFromPoint(pt, 2);
        Native.MONITORINFO mi = new Native.MONITORINFO();
        mi.cbSize = Marshal.SizeOf(typeof(Native.MONITORINFO));
        Native.GetMonitorInfo(hMon, ref mi);
        int monW = mi.rcMonitor.Right - mi.rcMonitor.Left;
        int monH = mi.rcMonitor.Bottom - mi.rcMonitor.Top;
        // Captures are capped at the pointer's monitor even after monW and monH grow for bar or
        // mirror sizes.
        int capWL = monW, capHL = monH;   // the capture never exceeds the screen

        bool hasTarget = s.Mode == "mirror";
        if (hasTarget)
        {
            // The target is resolved again only when its settings or the monitor count change, not
            // on every frame.
            string key = s.Target + "|" + s.TX + "|" + s.TY + "|" + s.TW + "|" + s.TH;
            List<Native.RECT> mons = Monitors();
            if (key != mirrorKey || mons.Count != mirrorMons)
            {
                mirrorKey = key; mirrorMons = mons.Count;
                bool ok = false;
                bool byNum = false;
                int n;
                // A numeric Target with no size picks a monitor by its Settings number. A positive
                // TW uses the given rectangle. Otherwise the first monitor not under the pointer
                // is used.
                if (s.TW <= 0 && int.TryParse(s.Target, out n)) { byNum = true; ok = MonRect(n, out mirrorRect); }
                else if (s.TW > 0)
                {
                    mirrorRect.Left = s.TX; mirrorRect.Top = s.TY;
                    mirrorRect.Right = s.TX + s.TW; mirrorRect.Bottom = s.TY + s.TH;
                    ok = true;
                }
                else
                    foreach (Native.RECT mr in mons)
                        if (!Inside(mr, pt)) { mirrorRect = mr; ok = true; break; }
                Error = ok ? "" : (byNum ? "no such monitor" : "no second monitor");
                // Clearing the key makes the next frame try the lookup again.
                if (!ok) mirrorKey = "";
            }
            if (Error == "no second monitor" || Error == "no such monitor")
            {
                if (shown) { Native.ShowWindow(win.Handle, Native.SW_HIDE); shown = false; }
                return;
            }
            // Only for whole-monitor targets. An explicit rectangle may overlap the pointer.
            if (s.TW <= 0 && Inside(mirrorRect, pt))
            {
                // the pointer came around behind the window - keep it clear
                if (shown) { Native.ShowWindow(win.Handle, Native.SW_HIDE); shown = false; }
                return;
            }
            s = s.Clone();
            s.Shape = "rect"; s.Border = 0;
            s.W = mirrorRect.Right - mirrorRect.Left;
            s.H = mirrorRect.Bottom - mirrorRect.Top;
            // The same smoothing cut-off as whole-screen mode.
            if ((long)s.W * s.H > 2300000L) s.Smooth = 0;
            // Widening monW keeps the later Math.Min from shrinking the picture. A 2560x1440
            // target fed from a 1920x1080 screen stays 2560 wide.
            monW = Math.Max(monW, s.W); monH = Math.Max(monH, s.H);
        }

        // After a failed WGC start, capture goes back to WGC 20 s later unless ZENRIDEX_CAPTURE is
        // gdi. Comparing by subtraction keeps working when TickCount wraps.
        if (!useWgc && Environment.GetEnvironmentVariable("ZENRIDEX_CAPTURE") != "gdi"
            && Environment.TickCount - wgcRetry > 0 && wgcRetry != 0) { useWgc = true; wgcRetry = 0; }

        // Edge bar: hug the chosen edge at a fixed thickness
        bool barWin = s.Mode == "strip";
        if (barWin)
        {
            // The bar is docked again only when edge, thickness, reserve or monitor change.
            string skey = s.Edge + "|" + s.Thick + "|" + s.Reserve + "|" + s.SMon;
            if (skey != stripKey)
            {
                // dock into the chosen screen on its own, ignoring the one the
                // pointer is on; 0 means the screen the pointer is on like before
                Native.RECT mons2 = mi.rcMonitor;
                Native.RECT one = new Native.RECT();
                if (s.SMon > 0 && MonRect(s.SMon, out one)) mons2 = one;
                // The thickness is at least 80 pixels.
                stripRect = bar.Place(win.Handle, s.Edge, mons2, Math.Max(80, s.Thick), s.Reserve != 0);
                stripKey = skey;
            }
            s = s.Clone();
            s.Shape = "rect"; s.Border = 0;
            s.W = stripRect.Right - stripRect.Left;
            s.H = stripRect.Bottom - stripRect.Top;
            monW = Math.Max(monW, s.W); monH = Math.Max(monH, s.H);
        }
        else if (bar.Active)
        {
            bar.Remove();
            stripKey = "";
        }

        bool whole = s.Mode == "full";
        if (whole)
        {
            // The whole screen takes the whole window, so filters, colour and
            // zoom act on all of it, and zooming back out shows all of it.
            s = s.Clone();
            s.Shape = "rect"; s.Border = 0;
            s.OffX = 0; s.OffY = 0;
            s.Opacity = 255;          // it is the whole screen, not a window over one
            s.Grid = 0;               // there is no single point to show a reading of
            s.W = monW; s.H = monH;
            // Past about 2.3 million pixels smoothing costs too much per frame

            if ((long)s.W * s.H > 2300000L) s.Smooth = 0;

        }

        // Keep reading the same after moving to a screen at another scale
        if (s.Dip != 0 && !hasTarget && !barWin && !regional && !whole)
        {
            uint dx, dy;
            try { if (Native.GetDpiForMonitor(hMon, 0, out dx, out dy) != 0) dx = 96; }
            catch (Exception) { dx = 96; }
            if (dx != 96)
            {
                double k = dx / 96.0;
                s = s.Clone();
                s.W = (int)Math.Round(s.W * k);
                s.H = (int)Math.Round(s.H * k);
            }
        }
        // Zoom is kept between 1 and 32.
        double zoom = Math.Max(1, Math.Min(32, s.Zoom));

        // Region: the window shows the chosen area, as large as the zoom makes it
        if (regional)
        {
            s = s.Clone();
            s.Follow = "pointer"; s.Offsetless();
            // Window size is the region times the zoom, capped at half the screen. RegW 200 at
            // zoom 3 gives 600.
            s.W = (int)Math.Min(monW / 2, Math.Round(s.RegW * zoom));
            s.H = (int)Math.Min(monH / 2, Math.Round(s.RegH * zoom));
        }
        // Between 16 pixels and the (possibly widened) monitor size.
        int ow = Math.Max(16, Math.Min(s.W, monW));
        int oh = Math.Max(16, Math.Min(s.H, monH));

        // Keeps the caret's x for window placement before pt shifts to the sample centre.
        int cursorX = pt.X;
        if (whole)
        {
            // One screen at the desktop's origin, no colour work: dwm.exe can do the zoom
            bool viaDwm = s.Engine != "gdi" && !xFailed && s.Filter == "none" && s.Bright == 0 && s.Contrast == 0
                && mi.rcMonitor.Left == 0 && mi.rcMonitor.Top == 0 && MonListCached().Count == 1;
            if (viaDwm)
            {
                lastFocus = pt;
                // Offset that keeps the pointer in place: pointer at 1000, zoom 2 gives fx 500,
                // and (1000 - 500) * 2 is 1000 again. The clamp stops the view running off the
                // screen. For a 1920-wide screen at zoom 2 the offset stays within 0 to 960.
                int fx = (int)Math.Round(pt.X * (1.0 - 1.0 / zoom));
                int fy = (int)Math.Round(pt.Y * (1.0 - 1.0 / zoom));
                fx = Math.Max(0, Math.Min(fx, monW - (int)Math.Ceiling(monW / zoom)));
                fy = Math.Max(0, Math.Min(fy, monH - (int)Math.Ceiling(monH / zoom)));
                XformWant(true, zoom, fx, fy);
                LastEngine = "dwm";
                // dwm zooms the real screen, so the window and its WGC capture are not needed.
                if (shown) { Native.ShowWindow(win.Handle, Native.SW_HIDE); shown = false; }
                if (wgc != null) { wgc.Dispose(); wgc = null; }
                Stat.PreMs += phase.Elapsed.TotalMilliseconds;
                return;
            }
            if (xWant) XformWant(false, 1, 0, 0);
            LastEngine = "gdi";
            // Moves the sample centre so the pointer's spot stays under it. With monitor left 0,
            // ow 1920, zoom 2 and pointer 1000, the centre becomes 980, and 1000 then maps to 960
            // + 20 * 2 = 1000.
            pt.X = (int)Math.Round(pt.X - (pt.X - mi.rcMonitor.Left - ow / 2.0) / zoom);
            pt.Y = (int)Math.Round(pt.Y - (pt.Y - mi.rcMonitor.Top - oh / 2.0) / zoom);
        }
        else if (haveCaret && !hasTarget && s.CPos != 50)
            pt.X = (int)Math.Round(cursorX - (s.CPos - 50) / 100.0 * ow / zoom);

        // The part of the screen to capture, with a margin around what is shown
        int sw = Math.Min(capWL, (int)Math.Ceiling(ow / zoom) + 2 + Margin * 2);
        int sh = Math.Min(capHL, (int)Math.Ceiling(oh / zoom) + 2 + Margin * 2);
        // Keeps the capture inside the pointer's monitor.
        int sx = Math.Max(mi.rcMonitor.Left, Math.Min(pt.X - sw / 2, mi.rcMonitor.Right - sw));
        int sy = Math.Max(mi.rcMonitor.Top, Math.Min(pt.Y - sh / 2, mi.rcMonitor.Bottom - sh));
        List<MonInfo> hits = null;
        // For a floating glass whose capture area overlaps two or more monitors, the unclamped
        // origin is kept and each monitor supplies its own part.
        if (!barWin && !hasTarget && !regional && !whole)
        {
            int vx = pt.X - sw / 2, vy = pt.Y - sh / 2;
            List<MonInfo> all = MonListCached();
            if (all.Count >= 2)
            {
                hits = new List<MonInfo>();
                foreach (MonInfo m in all)
                    if (vx < m.Rc.Right && vx + sw > m.Rc.Left && vy < m.Rc.Bottom && vy + sh > m.Rc.Top) hits.Add(m);
                if (hits.Count >= 2) { sx = vx; sy = vy; }
                else hits = null;
            }
        }
        LastMulti = hits != null ? hits.Count : 1;
        // These rebuild only on change. EnsureSurfaces throws if a DIB cannot be made, and Loop
        // catches that.
        EnsureSurfaces(sw, sh, ow, oh);
        EnsureMask(s, ow, oh);
        EnsureLut(s);
        Stat.PreMs += phase.Elapsed.TotalMilliseconds;

        // Where the captured picture really starts on the desktop. WGC may return another origin
        // than the one asked for.
        int gotX = sx, gotY = sy;
        bool got = false;
        if (hits != null)
        {
            CaptureMulti(hits, sx, sy, sw, sh);
            Source = useWgc ? "wgc+" : "gdi";
            Stat.CaptureMs += phase.Elapsed.TotalMilliseconds;
            phase.Restart();
            got = true;
        }
        else if (useWgc)
        {
            // A new source is made when the pointer crosses to another monitor.
            if (wgc == null || wgc.Monitor != hMon)
            {
                if (wgc != null) wgc.Dispose();
                wgc = new WgcSource();
                wgcLast = wgc;
                string why;
                if (!wgc.Start(hMon, out why))
                {
                    WgcNote = why;
                    wgc = null;
                    // Falls back to GDI. The check before the bar code switches WGC back on once
                    // wgcRetry has passed.
                    useWgc = false;
                    wgcRetry = Environment.TickCount + 20000;
                }
            }
            // Step takes coordinates relative to the monitor and reports the origin it delivered
            // in the same terms, converted back to desktop coordinates here.
            if (wgc != null) got = wgc.Step(sx - mi.rcMonitor.Left, sy - mi.rcMonitor.Top, sw, sh, srcBits, out gotX, out gotY);
            if (got) { gotX += mi.rcMonitor.Left; gotY += mi.rcMonitor.Top; }
            else if (wgc != null)
            {
                // no new picture yet: keep what is on screen
                Stat.CaptureMs += phase.Elapsed.TotalMilliseconds;
                return;
            }
        }
        if (hits == null) Source = got ? "wgc" : "gdi";
        // GDI fallback. CAPTUREBLT is dropped only when ZENRIDEX_PLAIN_BLT is 1.
        if (!got) Native.BitBlt(srcDc, 0, 0, sw, sh, screenDc, sx, sy, plainBlt ? Native.SRCCOPY : (Native.SRCCOPY | Native.CAPTUREBLT));
        Stat.CaptureMs += phase.Elapsed.TotalMilliseconds;
        phase.Restart();

        // Opaque, square, filterless and unsmoothed: a plain stretch does the job
        bool fast = (barWin || hasTarget || whole)
            && s.Smooth == 0 && s.Filter == "none" && s.Bright == 0 && s.Contrast == 0
            && s.Opacity >= 255;
        // All drawing gets the point relative to the captured picture, not the desktop.
        if (fast) FastBlt(zoom, pt.X - gotX, pt.Y - gotY, sw, sh, ow, oh, s.Smooth != 0);
        else Scale(s, zoom, pt.X - gotX, pt.Y - gotY, sw, sh, ow, oh);
        // A mirror on another screen would otherwise show no pointer, so one is painted in.
        if (hasTarget && !haveCaret) DrawPointer(zoom, pt.X - gotX, pt.Y - gotY, sw, sh, ow, oh);
        if (s.Grid != 0 && !barWin && !whole) Loupe(zoom, pt.X - gotX, pt.Y - gotY, sw, sh, ow, oh, pt);
        Stat.ProcessMs += phase.Elapsed.TotalMilliseconds;
        phase.Restart();

        // Where the window goes
        int wx = pt.X - ow / 2 + s.OffX, wy = pt.Y - oh / 2 + s.OffY;
        if (barWin) { wx = stripRect.Left; wy = stripRect.Top; }
        if (hasTarget) { wx = mirrorRect.Left; wy = mirrorRect.Top; }
        if (whole) { wx = mi.rcMonitor.Left; wy = mi.rcMonitor.Top; }
        else if (haveCaret && !hasTarget)
        {
            if (s.CPos != 50) wx = cursorX - (int)Math.Round(s.CPos / 100.0 * ow) + s.OffX;
            // Above the caret with a 14-pixel gap, or below it when that would leave the monitor.
            wy = caret.Top - 14 - oh;
            if (wy < mi.rcMonitor.Top) wy = caret.Bottom + 14;
        }
        if (regional)
        {
            Native.RECT area = mi.rcMonitor;
            Native.RECT chosen = new Native.RECT();
            bool onChosen = s.RMon > 0 && MonRect(s.RMon, out chosen);
            if (onChosen) area = chosen;
            string corner = s.Corner;
            // The automatic corner lies in the quadrant opposite the pointer, and on a chosen
            // monitor it defaults to top right. Slot stacks windows with 12-pixel gaps: slot 1, oh
            // 200, top corner gives area.Top + 236.
            if (corner != "tl" && corner != "tr" && corner != "bl" && corner != "br")
                corner = onChosen ? "tr"
                    : (pt.Y - mi.rcMonitor.Top >= monH / 2 ? "t" : "b") + (pt.X - mi.rcMonitor.Left >= monW / 2 ? "l" : "r");
            wx = corner[1] == 'l' ? area.Left + 24 : area.Right - 24 - ow;
            wy = corner[0] == 't' ? area.Top + 24 + s.Slot * (oh + 12) : area.Bottom - 24 - oh - s.Slot * (oh + 12);
        }
        // Keeps the window on its monitor, or inside the box around all monitors when the capture
        // spans several.
        if (!barWin && !hasTarget && !whole && (!regional || s.RMon <= 0))
        {
            Native.RECT bounds = mi.rcMonitor;
            if (hits != null)
                foreach (MonInfo m in MonListCached())
                {
                    bounds.Left = Math.Min(bounds.Left, m.Rc.Left);
                    bounds.Top = Math.Min(bounds.Top, m.Rc.Top);
                    bounds.Right = Math.Max(bounds.Right, m.Rc.Right);
                    bounds.Bottom = Math.Max(bounds.Bottom, m.Rc.Bottom);
                }
            wx = Math.Max(bounds.Left, Math.Min(wx, bounds.Right - ow));
            wy = Math.Max(bounds.Top, Math.Min(wy, bounds.Bottom - oh));
        }

        Native.POINT dst; dst.X = wx; dst.Y = wy;
        Native.SIZE size; size.CX = ow; size.CY = oh;
        Native.POINT zero; zero.X = 0; zero.Y = 0;
        Native.BLENDFUNCTION bf = new Native.BLENDFUNCTION();
        bf.BlendOp = 0;
        bf.BlendFlags = 0;
        // While fading the alpha may reach 0. Otherwise it stays at least 10 so the window never
        // vanishes by accident. Opacity 200 at peak 0.5 gives 100.
        bf.SourceConstantAlpha = (byte)Math.Max(peak < 1.0 ? 0 : 10, Math.Min(255, (int)(s.Opacity * Math.Max(0, peak))));
        bf.AlphaFormat = 1;   // AC_SRC_ALPHA
        if (!shown) { Native.ShowWindow(win.Handle, 4); shown = true; }   // SW_SHOWNOACTIVATE
        // Per-pixel alpha is used unless the picture came from FastBlt or is a mirror or
        // whole-screen frame, which are shown opaque.
        Native.UpdateLayeredWindow(win.Handle, screenDc, ref dst, ref size, outDc, ref zero, 0, ref bf,
            (!fast && !hasTarget && !whole) ? 2 : 4);   // ULW_ALPHA : ULW_OPAQUE
        // HWND_TOPMOST; SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_NOOWNERZORDER
        Native.SetWindowPos(win.Handle, new IntPtr(-1), 0, 0, 0, 0, 0x0213);
        if (feedView != IntPtr.Zero)
        {
            // Drawn after presenting, so the pointer appears only in the feed copy and not in the
            // window.
            if (feedPointer && !hasTarget && !haveCaret && !whole) DrawPointer(zoom, pt.X - gotX, pt.Y - gotY, sw, sh, ow, oh);
            FeedPut(ow, oh);
        }
        Stat.PresentMs += phase.Elapsed.TotalMilliseconds;
    }

    // The loupe: a pixel grid at high zoom with the pixel under the pointer
    // ringed, and a strip reading its colour and position
    private unsafe void Loupe(double zoom, int cxs, int cys, int sw, int sh, int ow, int oh, Native.POINT pt)
    {
        uint* o = (uint*)outBits.ToPointer();
        // the colour under the pointer, straight off the capture
        uint under = 0;
        if (cxs >= 0 && cxs < sw && cys >= 0 && cys < sh)
            under = *((uint*)srcBits.ToPointer() + cys * sw + cxs);
        LoupeColour = under & 0xFFFFFF;
        if (zoom >= 5)
        {
            // The same clamped source origin Scale uses, so grid lines fall on source pixel
            // boundaries.
            double sx0 = cxs - ow / 2.0 / zoom, sy0 = cys - oh / 2.0 / zoom;
            sx0 = Math.Max(0, Math.Min(sx0, sw - ow / zoom));
            sy0 = Math.Max(0, Math.Min(sy0, sh - oh / zoom));
            for (int x = (int)Math.Floor(sx0); x <= (int)Math.Ceiling(sx0 + ow / zoom); x++)
            {
                // Output column where source column x begins, tinted over the full height.
                int px = (int)Math.Round((x - sx0) * zoom - 0.5);
                if (px < 0 || px >= ow) continue;
                for (int y = 0; y < oh; y++) o[y * ow + px] = Tint(o[y * ow + px]);
            }
            for (int y = (int)Math.Floor(sy0); y <= (int)Math.Ceiling(sy0 + oh / zoom); y++)
            {
                int py = (int)Math.Round((y - sy0) * zoom - 0.5);
                if (py < 0 || py >= oh) continue;
                for (int x = 0; x < ow; x++) o[py * ow + x] = Tint(o[py * ow + x]);
            }
            int lx = (int)Math.Round((cxs - sx0) * zoom - 0.5);
            int rx = (int)Math.Round((cxs + 1 - sx0) * zoom - 0.5) - 1;
            int ly = (int)Math.Round((cys - sy0) * zoom - 0.5);
            int ry = (int)Math.Round((cys + 1 - sy0) * zoom - 0.5) - 1;
            // Black outside and white inside, so the ring shows on any colour.
            Ring(o, ow, oh, lx - 1, ly - 1, rx + 1, ry + 1, 0xFF000000);
            Ring(o, ow, oh, lx, ly, rx, ry, 0xFFFFFFFF);
        }
        // Height of the strip the reading lives in; small windows give a shorter one
        int h = Math.Min(24, oh / 3), top = oh - h;
        for (int y = top; y < oh; y++) for (int x = 0; x < ow; x++) o[y * ow + x] = 0xFF1C1C1E;
        // Colour swatch square, h - 10 pixels on a side, 5 pixels in from the strip edges.
        for (int y = top + 5; y < oh - 5; y++)
            for (int x = 8; x < 8 + h - 10; x++)
                o[y * ow + x] = 0xFF000000 | LoupeColour;
        if (loupeFont == IntPtr.Zero)
            loupeFont = Native.CreateFontW(-14, 0, 0, 0, 600, 0, 0, 0, Native.DEFAULT_CHARSET, Native.OUT_DEFAULT_PRECIS, 0, Native.CLEARTYPE_QUALITY, 0, "Segoe UI");
        IntPtr old = Native.SelectObject(outDc, loupeFont);
        Native.SetBkMode(outDc, Native.TRANSPARENT);
        Native.SetTextColor(outDc, 0x00FFFFFF);
        string txt = string.Format("#{0:X6}   {1}, {2}", LoupeColour, pt.X, pt.Y);
        Native.TextOutW(outDc, 16 + h - 10, top + (h - 17) / 2, txt, txt.Length);
        // Makes sure GDI has written the text into the DIB before the loop below reads the pixels.
        Native.GdiFlush();
        Native.SelectObject(outDc, old);
        // GDI text leaves the alpha at zero: make the strip opaque again
        for (int y = top; y < oh; y++) for (int x = 0; x < ow; x++) { uint* p = o + y * ow + x; *p = *p | 0xFF000000; }
    }
    /// <summary>
    /// Darkens bright pixels to 60 percent and lightens dark ones by 70, judged by a 3:6:1 weighted
    /// brightness. For example 200,200,200 becomes 120,120,120. Alpha is kept.
    /// </summary>
    private static uint Tint(uint c)
    {
        int r = (int)((c >> 16) & 255), g = (int)((c >> 8) & 255), b = (int)(c & 255);
        if ((r * 3 + g * 6 + b) / 10 > 128) { r = r * 60 / 100; g = g * 60 / 100; b = b * 60 / 100; }
        else { r = Math.Min(255, r + 70); g = Math.Min(255, g + 70); b = Math.Min(255, b + 70); }
        return (c & 0xFF000000) | (uint)(r << 16) | (uint)(g << 8) | (uint)b;
    }
    /// <summary>
    /// Outline of an inclusive rectangle. Put drops points outside the picture.
    /// </summary>
    private static unsafe void Ring(uint* o, int ow, int oh, int x1, int y1, int x2, int y2, uint c)
    {
        for (int x = x1; x <= x2; x++) { Put(o, ow, oh, x, y1, c); Put(o, ow, oh, x, y2, c); }
        for (int y = y1; y <= y2; y++) { Put(o, ow, oh, x1, y, c); Put(o, ow, oh, x2, y, c); }
    }
    private static unsafe void Put(uint* o, int ow, int oh, int x, int y, uint c)
    {
        if (x >= 0 && x < ow && y >= 0 && y < oh) o[y * ow + x] = c;
    }

    // One capture per monitor the area spans; what a capture cannot give is
    // copied off the screen instead
    private unsafe void CaptureMulti(List<MonInfo> hits, int vx, int vy, int rw, int rh)
    {
        uint* sp = (uint*)srcBits.ToPointer();
        for (int i = 0, n = rw * rh; i < n; i++) sp[i] = 0xFF000000;
        long now = Environment.TickCount;
        foreach (MonInfo m in hits)
        {
            int ix0 = Math.Max(vx, m.Rc.Left), iy0 = Math.Max(vy, m.Rc.Top);
            int ix1 = Math.Min(vx + rw, m.Rc.Right), iy1 = Math.Min(vy + rh, m.Rc.Bottom);
            if (ix1 <= ix0 || iy1 <= iy0) continue;
            bool got = false;
            if (useWgc)
            {
                MonSrc ms;
                // Created on first use. A failed start is kept as a null source with its failure
                // time.
                if (!msrcs.TryGetValue(m.H, out ms)) { ms = new MonSrc(); ms.W = new WgcSource(); string e0; if (!ms.W.Start(m.H, out e0)) { try { ms.W.Dispose(); }catch(Exception){} ms.W = null; ms.FailedAt = now; } msrcs[m.H] = ms; }
                ms.Used = now;
                // One that gave up earlier is retried after ten seconds -
                // otherwise that screen stays black until something else
                // happens to restart it.
                if (ms.W == null && now - ms.FailedAt > 10000) { ms.W = new WgcSource(); string e1; if (!ms.W.Start(m.H, out e1)) { try { ms.W.Dispose(); } catch (Exception) { } ms.W = null; ms.FailedAt = now; } }
                if (ms.W != null)
                {
                    int mw = m.Rc.Right - m.Rc.Left, mh = m.Rc.Bottom - m.Rc.Top;
                    int cw = Math.Min(rw, mw), ch = Math.Min(rh, mh);
                    // A cw by ch rectangle inside the monitor, as near the wanted origin as
                    // possible. On a 1920-wide monitor at 0 with vx 1800 and rw 330, cx is 1590.
                    int cx = Math.Max(m.Rc.Left, Math.Min(vx, m.Rc.Right - cw)) - m.Rc.Left;
                    int cy = Math.Max(m.Rc.Top, Math.Min(vy, m.Rc.Bottom - ch)) - m.Rc.Top;
                    int nb = cw * ch * 4;
                    // The buffer only grows, so a smaller later request reuses it.
                    if (ms.Buf == IntPtr.Zero || ms.BufBytes < nb) { if (ms.Buf != IntPtr.Zero) Marshal.FreeHGlobal(ms.Buf); ms.Buf = Marshal.AllocHGlobal(nb); ms.BufBytes = nb; }
                    int gx, gy;
                    if (ms.W.Step(cx, cy, cw, ch, ms.Buf, out gx, out gy))
                    {
                        int absx = m.Rc.Left + gx, absy = m.Rc.Top + gy;
                        int p0 = Math.Max(ix0, absx), q0 = Math.Max(iy0, absy);
                        int p1 = Math.Min(ix1, absx + cw), q1 = Math.Min(iy1, absy + ch);
                        if (p1 > p0 && q1 > q0)
                        {
                            // same rows into place: both buffers are captured pixels, so no colour conversion
                            byte* gp = (byte*)ms.Buf.ToPointer();
                            byte* sb = (byte*)srcBits.ToPointer();
                            long bytes = (long)(p1 - p0) * 4;
                            for (int y = q0; y < q1; y++)
                                Buffer.MemoryCopy(gp + ((long)(y - absy) * cw + (p0 - absx)) * 4,
                                                  sb + ((long)(y - vy) * rw + (p0 - vx)) * 4, bytes, bytes);
                        }
                        // Counts as got only when the copy covered the whole intersection.
                        // Otherwise BitBlt repaints the whole intersection.
                        got = p0 == ix0 && q0 == iy0 && p1 == ix1 && q1 == iy1;
                    }
                }
            }
            if (!got) Native.BitBlt(srcDc, ix0 - vx, iy0 - vy, ix1 - ix0, iy1 - iy0, screenDc, ix0, iy0, plainBlt ? Native.SRCCOPY : (Native.SRCCOPY | Native.CAPTUREBLT));
        }
        if (msrcs.Count > 0)
        {
            List<IntPtr> drop = null;
            foreach (KeyValuePair<IntPtr, MonSrc> kv in msrcs)
                if (now - kv.Value.Used > 5000) { if (drop == null) drop = new List<IntPtr>(); drop.Add(kv.Key); }
            if (drop != null) foreach (IntPtr key in drop) { DisposeMonSrc(msrcs[key]); msrcs.Remove(key); }
        }
    }
    /// <summary>
    /// Safe to call twice: the buffer pointer is zeroed after freeing.
    /// </summary>
    private static void DisposeMonSrc(MonSrc ms)
    {
        try { if (ms.W != null) ms.W.Dispose(); } catch (Exception) { }
        if (ms.Buf != IntPtr.Zero) { Marshal.FreeHGlobal(ms.Buf); ms.Buf = IntPtr.Zero; }
    }

    /// <summary>
    /// Reallocates only on a size change. The new bitmap is selected into its DC before the old one
    /// is deleted. A new output size also resizes the column tables and clears builtShape, so the
    /// mask is rebuilt.
    /// </summary>
    private void EnsureSurfaces(int sw, int sh, int ow, int oh)
    {
        if (srcBmp == IntPtr.Zero || sw != srcW || sh != srcH)
        {
            IntPtr bits;
            IntPtr b = MakeDib(screenDc, sw, sh, out bits);
            if (b == IntPtr.Zero || bits == IntPtr.Zero) throw new InvalidOperationException("no memory for the picture of " + sw + " x " + sh);
            Native.SelectObject(srcDc, b);
            if (srcBmp != IntPtr.Zero) Native.DeleteObject(srcBmp);
            srcBmp = b; srcBits = bits; srcW = sw; srcH = sh;
        }
        if (outBmp == IntPtr.Zero || ow != outW || oh != outH)
        {
            IntPtr bits;
            IntPtr b = MakeDib(screenDc, ow, oh, out bits);
            if (b == IntPtr.Zero || bits == IntPtr.Zero) throw new InvalidOperationException("no memory for the picture of " + ow + " x " + oh);
            Native.SelectObject(outDc, b);
            if (outBmp != IntPtr.Zero) Native.DeleteObject(outBmp);
            outBmp = b; outBits = bits; outW = ow; outH = oh;
            colX0 = new int[ow]; colX1 = new int[ow]; colF = new int[ow];
            builtShape = "";
        }
    }

    // --- shape mask + border blend ---------------------------------------

    private void EnsureMask(GlassSpec s, int w, int h)
    {
        if (s.Shape == builtShape && w == builtW && h == builtH && s.Border == builtBorder && cover != null) return;
        cover = new byte[w * h];
        borderMix = new byte[w * h];
        double cx = w / 2.0, cy = h / 2.0, hx = w / 2.0, hy = h / 2.0;
        // Corner radius of the rounded shape, 14 percent of the shorter side.
        double pad = Math.Min(w, h) * 0.14;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double d;
                if (s.Shape == "circle")
                {
                    double r = Math.Min(hx, hy);
                    d = Math.Sqrt((x + 0.5 - cx) * (x + 0.5 - cx) + (y + 0.5 - cy) * (y + 0.5 - cy)) - r;
                }
                else if (s.Shape == "rounded")
                {
                    // Rounded-box distance: the rectangle shrunk by pad, then grown back by pad
                    // with round corners.
                    double qx = Math.Abs(x + 0.5 - cx) - (hx - pad), qy = Math.Abs(y + 0.5 - cy) - (hy - pad);
                    double ax = Math.Max(qx, 0), ay = Math.Max(qy, 0);
                    d = Math.Sqrt(ax * ax + ay * ay) + Math.Min(Math.Max(qx, qy), 0) - pad;
                }
                else
                {
                    // For the rectangle, distance is the larger of the two axis distances to the
                    // edge.
                    d = Math.Max(Math.Abs(x + 0.5 - cx) - hx, Math.Abs(y + 0.5 - cy) - hy);
                }
                double a = Math.Max(0, Math.Min(1, 0.5 - d));
                double b = Math.Max(0, Math.Min(1, 0.5 - (d + s.Border)));
                cover[y * w + x] = (byte)Math.Round(a * 255);
                borderMix[y * w + x] = (byte)Math.Round((1.0 - b) * 255);
            }
        builtShape = s.Shape; builtW = w; builtH = h; builtBorder = s.Border;
    }

    // --- colour model: brightness, contrast and filters are tables --------

    private void EnsureLut(GlassSpec s)
    {
        string key = s.Filter + "|" + s.Bright + "|" + s.Contrast;
        if (key == lutKey) return;
        lutKey = key;
        double k = 1.0 + s.Contrast / 100.0;   // slope of the gain curve
        double off = s.Bright * 2.55;            // brightness offset
        for (int i = 0; i < 256; i++)
        {
            double v = (i - 128) * k + 128 + off;
            byte bv = (byte)Math.Max(0, Math.Min(255, (int)Math.Round(v)));
            lutR[i] = bv; lutG[i] = bv; lutB[i] = bv;
        }
        // Invert flips the finished tables. The other filters set a matrix applied before the
        // tables. grey uses weights 77, 150 and 29, which sum to 256, so white stays white.
        switch (s.Filter)
        {
            case "invert":
                mat = new int[] { 256, 0, 0, 0, 256, 0, 0, 0, 256 };
                for (int i = 0; i < 256; i++) { lutR[i] = (byte)(255 - lutR[i]); lutG[i] = (byte)(255 - lutG[i]); lutB[i] = (byte)(255 - lutB[i]); }
                break;
            case "grey":
                mat = new int[] { 77, 150, 29, 77, 150, 29, 77, 150, 29 };
                break;
            case "sepia":
                mat = new int[] { 100, 196, 48, 89, 175, 43, 69, 136, 33 };
                break;
            case "yellow":
                mat = new int[] { 77, 150, 29, 77, 150, 29, 0, 0, 0 };
                break;
            case "white-on-blue":
                mat = new int[] { 0, 0, 0, 0, 0, 0, 77, 150, 29 };
                break;
            default:
                mat = new int[] { 256, 0, 0, 0, 256, 0, 0, 0, 256 };
                break;
        }
    }

    // --- pixel process ----------------------------------------------------

    // A straight stretch of the capture, for opaque unfiltered pictures
    private void FastBlt(double zoom, int cxs, int cys, int sw, int sh, int ow, int oh, bool smooth)
    {
        double sx0 = cxs - ow / 2.0 / zoom, sy0 = cys - oh / 2.0 / zoom;
        sx0 = Math.Max(0, Math.Min(sx0, sw - ow / zoom));
        sy0 = Math.Max(0, Math.Min(sy0, sh - oh / zoom));
        int cw = Math.Max(1, Math.Min(sw, (int)Math.Round(ow / zoom)));
        int ch = Math.Max(1, Math.Min(sh, (int)Math.Round(oh / zoom)));
        int x0 = Math.Max(0, Math.Min(sw - cw, (int)Math.Round(sx0)));
        int y0 = Math.Max(0, Math.Min(sh - ch, (int)Math.Round(sy0)));
        Native.SetStretchBltMode(outDc, smooth ? 4 : 3);   // HALFTONE : COLORONCOLOR
        if (smooth) Native.SetBrushOrgEx(outDc, 0, 0, IntPtr.Zero);
        Native.StretchBlt(outDc, 0, 0, ow, oh, srcDc, x0, y0, cw, ch, Native.SRCCOPY);
    }

    // Scale the capture into the window, through the filter, the tables,
    // the shape and the border
    private void Scale(GlassSpec s, double zoom, int cxs, int cys, int sw, int sh, int ow, int oh)
    {
        double sx0 = cxs - ow / 2.0 / zoom, sy0 = cys - oh / 2.0 / zoom;
        sx0 = Math.Max(0, Math.Min(sx0, sw - ow / zoom));
        sy0 = Math.Max(0, Math.Min(sy0, sh - oh / zoom));
        bool bil = s.Smooth != 0 && zoom > 1;
        for (int x = 0; x < ow; x++)
        {
            // Source coordinate of the output pixel centre, shifted by half a pixel so whole
            // values hit source pixel centres.
            double fx = sx0 + (x + 0.5) / zoom - 0.5;
            if (bil)
            {
                int ix = (int)Math.Floor(fx);
                colF[x] = (int)((fx - ix) * 256);
                colX0[x] = Math.Max(0, Math.Min(sw - 1, ix));
                colX1[x] = Math.Max(0, Math.Min(sw - 1, ix + 1));
            }
            else colX0[x] = Math.Max(0, Math.Min(sw - 1, (int)Math.Floor(fx + 0.5)));
        }
        bool matrix = s.Filter == "grey" || s.Filter == "sepia" || s.Filter == "yellow" || s.Filter == "white-on-blue";
        uint bc = s.BorderColor;
        Job job = new Job();
        job.opaque = s.Shape == "rect" && s.Border == 0;
        job.src = srcBits; job.dst = outBits;
        job.sw = sw; job.sh = sh; job.ow = ow; job.oh = oh;
        job.zoom = zoom; job.fy0 = sy0;
        job.bil = bil; job.matrix = matrix; job.m = mat;
        job.bcR = (int)((bc >> 16) & 255);
        job.bcG = (int)((bc >> 8) & 255);
        job.bcB = (int)(bc & 255);
        // Fewer than 160000 pixels, or a single CPU, runs on this thread. 400x400 is exactly
        // 160000 and goes parallel.
        if ((long)ow * oh < 160000L || Environment.ProcessorCount < 2) { ScaleRows(job, 0, oh); return; }

        // --- parallel processing ---------------------------------------------
        int parts = Math.Min(Environment.ProcessorCount, 8);
        // Rows per band, rounded up: 1080 rows over 8 bands gives 135.
        int per = (oh + parts - 1) / parts;
        Parallel.For(0, parts, i =>
        {
            int y0 = i * per, y1 = Math.Min(oh, y0 + per);
            if (y0 < y1) ScaleRows(job, y0, y1);
        });
    }

    /// <summary>
    /// Writes output rows y0 up to y1, not including y1. Bands write disjoint rows and only read
    /// the shared tables and capture, so they need no locking.
    /// </summary>
    private unsafe void ScaleRows(Job j, int y0, int y1)
    {
        uint* src = (uint*)j.src.ToPointer();
        uint* dst = (uint*)j.dst.ToPointer();
        int sw = j.sw, sh = j.sh, ow = j.ow;
        int m0 = j.m[0], m1 = j.m[1], m2 = j.m[2], m3 = j.m[3], m4 = j.m[4], m5 = j.m[5], m6 = j.m[6], m7 = j.m[7], m8 = j.m[8];
        bool bil = j.bil, matrix = j.matrix, opaque = j.opaque;
        // Pins the managed tables so the loop can index them through raw pointers.
        fixed (byte* cov = cover, mix = borderMix, lr = lutR, lg = lutG, lb = lutB)
        fixed (int* cx0 = colX0, cx1 = colX1, cf = colF)
        {
            for (int y = y0; y < y1; y++)
            {
                double fy = j.fy0 + (y + 0.5) / j.zoom - 0.5;
                int iy = (int)Math.Floor(fy);
                int wy = (int)((fy - iy) * 256);
                // Bilinear uses the floor row and the one below it. Nearest uses the rounded row.
                int r0 = Math.Max(0, Math.Min(sh - 1, bil ? iy : (int)Math.Floor(fy + 0.5)));
                int r1 = Math.Max(0, Math.Min(sh - 1, iy + 1));
                uint* row0 = src + (long)r0 * sw;
                uint* row1 = src + (long)r1 * sw;
                uint* o = dst + (long)y * ow;
                for (int x = 0; x < ow; x++)
                {
                    int a = opaque ? 255 : cov[y * ow + x];
                    // Pixels outside the shape become fully transparent black.
                    if (a == 0) { o[x] = 0; continue; }
                    int r, g, b;
                    if (bil)
                    {
                        int wx = cf[x], xa = cx0[x], xb = cx1[x];
                        uint p00 = row0[xa], p01 = row0[xb], p10 = row1[xa], p11 = row1[xb];
                        // The four weights sum to 65536, so shifting right by 16 gives 0 to 255.
                        int w11 = wx * wy, w01 = wx * (256 - wy), w10 = (256 - wx) * wy, w00 = (256 - wx) * (256 - wy);
                        r = (int)((((p00 >> 16) & 255) * w00 + ((p01 >> 16) & 255) * w01 + ((p10 >> 16) & 255) * w10 + ((p11 >> 16) & 255) * w11) >> 16);
                        g = (int)((((p00 >> 8) & 255) * w00 + ((p01 >> 8) & 255) * w01 + ((p10 >> 8) & 255) * w10 + ((p11 >> 8) & 255) * w11) >> 16);
                        b = (int)(((p00 & 255) * w00 + (p01 & 255) * w01 + (p10 & 255) * w10 + (p11 & 255) * w11) >> 16);
                    }
                    else
                    {
                        uint p = row0[cx0[x]];
                        r = (int)((p >> 16) & 255); g = (int)((p >> 8) & 255); b = (int)(p & 255);
                    }
                    if (matrix)
                    {
                        int nr = (m0 * r + m1 * g + m2 * b) >> 8;
                        int ng = (m3 * r + m4 * g + m5 * b) >> 8;
                        int nb = (m6 * r + m7 * g + m8 * b) >> 8;
                        // The matrix entries the code sets are non-negative, so only the upper
                        // bound needs clamping.
                        r = nr > 255 ? 255 : nr; g = ng > 255 ? 255 : ng; b = nb > 255 ? 255 : nb;
                    }
                    r = lr[r]; g = lg[g]; b = lb[b];
                    // Mixes in the border colour by its weight.
                    int e = opaque ? 0 : mix[y * ow + x];
                    if (e != 0)
                    {
                        r = (r * (255 - e) + j.bcR * e) / 255;
                        g = (g * (255 - e) + j.bcG * e) / 255;
                        b = (b * (255 - e) + j.bcB * e) / 255;
                    }
                    // premultiplied for the layered window
                    o[x] = (uint)((a << 24) | ((r * a / 255) << 16) | ((g * a / 255) << 8) | (b * a / 255));
                }
            }
        }
    }

    /// <summary>
    /// Per-frame parameters shared read-only by every band.
    /// </summary>
    private sealed class Job
    {
        public bool opaque;
        public IntPtr src, dst;
        public int sw, sh, ow, oh;
        public double zoom, fy0;
        public bool bil, matrix;
        public int[] m;
        public int bcR, bcG, bcB;
    }

    /// <summary>
    /// Each monitor as "left,top,right,bottom", joined by semicolons.
    /// </summary>
    private static string MonitorList()
    {
        string o = "";
        foreach (Native.RECT r in Monitors())
            o += (o == "" ? "" : ";") + r.Left + "," + r.Top + "," + r.Right + "," + r.Bottom;
        return o;
    }
    // --- identify the screens --------------------------------------------
    // EnumDisplayMonitors is cheap but not free, and the call is hit on
    // every frame in the hot paths
    private static List<MonInfo> MonListCached()
    {
        long now = Environment.TickCount;
        if (monCache == null || now - monCacheTick > 1000 || now < monCacheTick)
        { monCache = MonList(); monCacheTick = now; }
        return monCache;
    }
    // The screens and where each starts, as the desktop shows them
    public static string MonitorsJson()
    {
        string o = "";
        foreach (MonInfo m in MonList())
            o += (o == "" ? "" : ",") + "{\"n\":" + m.Num + ",\"x\":" + m.Rc.Left + ",\"y\":" + m.Rc.Top
                + ",\"w\":" + (m.Rc.Right - m.Rc.Left) + ",\"h\":" + (m.Rc.Bottom - m.Rc.Top)
                + ",\"primary\":" + (m.Primary ? 1 : 0) + "}";
        return "{\"ok\":1,\"mons\":[" + o + "]}";
    }
    private static List<Native.RECT> Monitors()
    {
        List<Native.RECT> list = new List<Native.RECT>();
        Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
            delegate(IntPtr h, IntPtr dc, ref Native.RECT r, IntPtr d) {
                Native.MONITORINFO mi = new Native.MONITORINFO();
                mi.cbSize = Marshal.SizeOf(typeof(Native.MONITORINFO));
                if (Native.GetMonitorInfo(h, ref mi)) list.Add(mi.rcMonitor);
                return true;
            }, IntPtr.Zero);
        return list;
    }

    /// <summary>
    /// Right and bottom edges are exclusive, matching RECT.
    /// </summary>
    private static bool Inside(Native.RECT r, Native.POINT p)
    {
        return p.X >= r.Left && p.X < r.Right && p.Y >= r.Top && p.Y < r.Bottom;
    }

    // --- pointer overlay -------------------------------------------------

    private void DrawPointer(double zoom, int cxs, int cys, int sw, int sh, int ow, int oh)
    {
        // Match the scaler: it keeps the source rectangle inside the capture,
        // so the point lands at (c - source) * zoom.
        double sx0 = cxs - ow / 2.0 / zoom, sy0 = cys - oh / 2.0 / zoom;
        sx0 = Math.Max(0, Math.Min(sx0, sw - ow / zoom));
        sy0 = Math.Max(0, Math.Min(sy0, sh - oh / zoom));
        int bx = (int)Math.Round((cxs + 0.5 - sx0) * zoom);
        int by = (int)Math.Round((cys + 0.5 - sy0) * zoom);
        double k = Math.Max(1, Math.Min(4, zoom));
        // Seven vertex offsets as x,y pairs at 1x, tip at 0,0.
        int[] rel = { 0, 0, 0, 17, 4, 13, 7, 20, 10, 19, 7, 12, 12, 12 };
        Native.POINT[] pts = new Native.POINT[7];
        for (int i = 0; i < 7; i++) { pts[i].X = bx + (int)Math.Round(rel[i * 2] * k); pts[i].Y = by + (int)Math.Round(rel[i * 2 + 1] * k); }
        // Pen and brush are created and deleted on every call.
        IntPtr pen = Native.CreatePen(Native.PS_SOLID, Math.Max(1, (int)Math.Round(k)), 0x000000);
        IntPtr br = Native.CreateSolidBrush(0xFFFFFF);
        IntPtr oldp = Native.SelectObject(outDc, pen), oldb = Native.SelectObject(outDc, br);
        Native.Polygon(outDc, pts, 7);
        Native.SelectObject(outDc, oldp); Native.SelectObject(outDc, oldb);
        Native.DeleteObject(pen); Native.DeleteObject(br);
    }

    // --- dump the finished picture to a BMP --------------------------

    /// Write what the glass really shows, before it reaches the screen
    public bool Dump(string path)
    {
        try
        {
            int w = outW, h = outH;
            if (w <= 0 || h <= 0 || outBits == IntPtr.Zero || path == "") return false;
            byte[] px = new byte[w * h * 4];
            Marshal.Copy(outBits, px, 0, px.Length);   // top-down, 32-bit, premultiplied
            using (FileStream fs = new FileStream(path, FileMode.Create))
            using (BinaryWriter bw = new BinaryWriter(fs))
            {
                // File header: BMP signature, file size, reserved, and a pixel offset of 54 (14 +
                // 40 header bytes).
                bw.Write((ushort)0x4D42); bw.Write(54 + px.Length); bw.Write(0); bw.Write(54);
                // Info header: size 40, width, negative height for top-down rows, one plane, 32
                // bits per pixel.
                bw.Write(40); bw.Write(w); bw.Write(-h); bw.Write((ushort)1); bw.Write((ushort)32);
                // No compression, image size, then resolution and palette fields left at 0.
                bw.Write(0); bw.Write(px.Length); bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0);
                bw.Write(px);
            }
            return true;
        }
        catch { return false; }
    }

    // ---- carrying a whole screen onto another ----------------------------
    // The finished picture in a named shared section: a header, then the
    // pixels, with a generation count that is odd while a frame is written
    public bool FeedOn(string name, bool pointer)
    {
        FeedOff();
        if (string.IsNullOrEmpty(name)) return false;
        IntPtr map = Native.CreateFileMapping(new IntPtr(-1), IntPtr.Zero, 0x04, 0, (uint)(FeedHead + FeedCap), name);
        if (map == IntPtr.Zero) return false;
        IntPtr view = Native.MapViewOfFile(map, Native.FILE_MAP_READ | Native.FILE_MAP_WRITE, 0, 0, UIntPtr.Zero);
        if (view == IntPtr.Zero) { Native.CloseHandle(map); return false; }
        Marshal.WriteInt32(view, 0, 0x53464D44);
        Marshal.WriteInt32(view, 12, 0); Marshal.WriteInt32(view, 16, 0); Marshal.WriteInt32(view, 20, 0);
        feedCount = 0;
        feedMap = map; feedView = view; feedPointer = pointer;
        return true;
    }
    /// <summary>
    /// Sets the closing flag at offset 12 so readers can stop, waits 30 ms, then unmaps. The wait
    /// happens even when no feed is open.
    /// </summary>
    public void FeedOff()
    {
        IntPtr v, m;
        // The fields are cleared under feedGate, so a FeedPut already copying finishes before the
        // old view is unmapped, and no new one starts on it.
        lock (feedGate) { v = feedView; m = feedMap; feedView = IntPtr.Zero; feedMap = IntPtr.Zero; }
        if (v != IntPtr.Zero) { try { Marshal.WriteInt32(v, 12, 1); } catch (Exception) { } }
        Thread.Sleep(30);
        if (v != IntPtr.Zero) Native.UnmapViewOfFile(v);
        if (m != IntPtr.Zero) Native.CloseHandle(m);
    }
    public int FeedFrames { get { return feedCount; } }

    private int feedCount;
    private bool feedPointer;

    // Put the finished picture into the feed; called while outBits still holds it
    private void FeedPut(int w, int h)
    {
        lock (feedGate)
        {
        IntPtr v = feedView;
        if (v == IntPtr.Zero || outBits == IntPtr.Zero || w <= 0 || h <= 0 || (long)w * h * 4 > FeedCap) return;
        Native.GdiFlush();
        int gen = Marshal.ReadInt32(v, 16);
        Marshal.WriteInt32(v, 16, gen + 1);      // odd: a frame is being written
        Thread.MemoryBarrier();
        Marshal.WriteInt32(v, 4, w); Marshal.WriteInt32(v, 8, h);
        CopyMemory(new IntPtr(v.ToInt64() + FeedHead), outBits, new UIntPtr((uint)(w * h * 4)));
        Thread.MemoryBarrier();
        feedCount++;
        Marshal.WriteInt32(v, 20, feedCount);
        Marshal.WriteInt32(v, 16, gen + 2);      // even: complete
        }
    }

    /// <summary>
    /// Only flips the flag. The render loop applies the window affinity on its next pass.
    /// </summary>
    public bool Capturable
    {
        get { return capt == 1; }
        set { capt = value ? 1 : 0; }
    }
    public bool Frozen { get { return frozen; } set { frozen = value; } }
    private long autoPTick, autoCTick;
    private Native.RECT mirrorRect;
    private int mirrorMons;

    // --- monitor map -----------------------------------------------------
    // The screens' numbers as the Windows Settings page shows them
    public sealed class MonRef { public Native.RECT Rc; public int Num; public bool Primary; }

    private Native.POINT lastPt;
    // per displayed monitor: its running capture (persistent across frames)
    private sealed class MonSrc { public WgcSource W; public IntPtr Buf; public int BufBytes; public long Used; public long FailedAt; }
    private static List<MonInfo> monCache;
    private static long monCacheTick;

    private sealed class MonInfo
    {
        public Native.RECT Rc;
        public int Num;
        public bool Primary;
        public string Name;
        public IntPtr H;
    }

    /// <summary>
    /// Numbers each monitor from the digits in its device name, so a name ending in 2 gives 2. A
    /// name with no digits gets its position in the list.
    /// </summary>
    private static List<MonInfo> MonList()
    {
        List<MonInfo> list = new List<MonInfo>();
        Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
            delegate(IntPtr h, IntPtr dc, ref Native.RECT r, IntPtr d)
            {
                Native.MONITORINFOEX mi = new Native.MONITORINFOEX();
                mi.cbSize = Marshal.SizeOf(typeof(Native.MONITORINFOEX));
                if (Native.GetMonitorInfoEx(h, ref mi))
                {
                    MonInfo m = new MonInfo();
                    m.H = h;
                    m.Rc = mi.rcMonitor;
                    m.Primary = (mi.dwFlags & 1) != 0;
                    m.Name = mi.szDevice ?? "";
                    int n0 = 0; string dg = "";
                    foreach (char c in m.Name) if (c >= '0' && c <= '9') dg += c;
                    int.TryParse(dg, out n0);
                    m.Num = n0 > 0 ? n0 : list.Count + 1;
                    list.Add(m);
                }
                return true;
            }, IntPtr.Zero);
        return list;
    }

    /// <summary>
    /// Enumerates fresh on each call. rc is empty when no monitor has that number.
    /// </summary>
    private static bool MonRect(int num, out Native.RECT rc)
    {
        foreach (MonInfo m in MonList()) if (m.Num == num) { rc = m.Rc; return true; }
        rc = new Native.RECT(); return false;
    }

    // The same flash the Settings page gives: a dark panel with the
    // monitor's number in white on each screen, shown for a couple of seconds
    private static bool identifying;
    /// <summary>
    /// Returns at once. An STA thread shows a borderless topmost panel centred on each monitor, one
    /// third of its width up to 600 and two thirds as tall. A timer closes them after 2.2 s and
    /// ends the thread's message loop.
    /// </summary>
    public static void Identify()
    {
        if (identifying) return;
        identifying = true;
        Thread t = new Thread(delegate()
        {
            try
            {
                List<System.Windows.Forms.Form> forms = new List<System.Windows.Forms.Form>();
                foreach (MonInfo m in MonList())
                {
                    int w = Math.Min(600, (m.Rc.Right - m.Rc.Left) / 3), hh = w * 2 / 3;
                    IdForm f = new IdForm();
                    f.Num = "" + m.Num;
                    f.Info = (m.Rc.Right - m.Rc.Left) + " x " + (m.Rc.Bottom - m.Rc.Top) + (m.Primary ? "  main" : "");
                    f.FormBorderStyle = FormBorderStyle.None;
                    f.StartPosition = FormStartPosition.Manual;
                    f.ShowInTaskbar = false;
                    f.TopMost = true;
                    f.Bounds = new Rectangle(m.Rc.Left + (m.Rc.Right - m.Rc.Left - w) / 2,
                                             m.Rc.Top + (m.Rc.Bottom - m.Rc.Top - hh) / 2, w, hh);
                    f.Show();
                    forms.Add(f);
                }
                System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer();
                tm.Interval = 2200;
                tm.Tick += delegate(object sender, EventArgs ev)
                {
                    tm.Stop();
                    foreach (System.Windows.Forms.Form f in forms) f.Close();
                    System.Windows.Forms.Application.ExitThread();
                };
                tm.Start();
                System.Windows.Forms.Application.Run();   // a real message pump, not the back end's polled one
            }
            catch (Exception) { }
            // Cleared even if showing the forms threw, so a later call can flash again.
            identifying = false;
        });
        t.SetApartmentState(ApartmentState.STA);
        t.IsBackground = true;
        t.Start();
    }

    // The monitors the back end can carry onto another screen
    public static List<MonRef> MonitorRects()
    {
        List<MonRef> list = new List<MonRef>();
        foreach (MonInfo m in MonList())
        {
            MonRef r = new MonRef();
            r.Rc = m.Rc; r.Num = m.Num; r.Primary = m.Primary;
            list.Add(r);
        }
        return list;
    }
}
}
