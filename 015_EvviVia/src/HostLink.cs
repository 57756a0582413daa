// HostLink.cs -- how SlyPilot and its modules talk to each other, on Windows.
//
// One hidden window per module. Messages are WM_COPYDATA, tagged in dwData,
// so links kept apart by their tags cannot cross-talk.
// Sending never blocks the caller: SendMessageTimeout with a 3 s cap runs on
// a worker thread, so a peer busy loading (or a dead SlyPilot) cannot freeze
// the code that raises events. Messages for SlyPilot go through a FIFO
// drained by one thread.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

/// <summary>
/// Each instance owns one hidden window that receives commands and one background thread that sends
/// events, so events leave in the order Send queued them.
/// </summary>
internal class HostLink : NativeWindow
{
    /// <summary>
    /// A do-nothing default, so logging never needs a null check before the host sets it.
    /// </summary>
    public static Action<string> LogLine = delegate { };

    public const int WM_COPYDATA = 0x4A;
    public readonly long Tag;
    private readonly IntPtr host;                 // where events go (0 = nowhere)
    public Action<Dictionary<string, object>> OnCommand;   // commands from SlyPilot
    public Action OnCommandQuit;                  // "quit" command from SlyPilot
    /// <summary>
    /// Volatile, so the send thread sees Stop without taking a lock.
    /// </summary>
    private volatile bool stopping;
    private int dropped;
    private int retries;
    private const uint SMTO_ABORTIFHUNG = 0x0002;

    [StructLayout(LayoutKind.Sequential)]
    private struct COPYDATASTRUCT { public IntPtr dwData; public int cbData; public IntPtr lpData; }

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam,
        ref COPYDATASTRUCT lParam, uint flags, uint timeout, out IntPtr result);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    public int Retries { get { return retries; } }
    public int Dropped { get { return dropped; } }

    private readonly Queue<string> outq = new Queue<string>();
    private readonly AutoResetEvent wake = new AutoResetEvent(false);
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();

    public HostLink(IntPtr hostHwnd, long tag, string caption)
    {
        host = hostHwnd;
        Tag = tag;
        CreateParams cp = new CreateParams();
        cp.Caption = caption;
        cp.Parent = new IntPtr(-3);     // HWND_MESSAGE: hidden window, stays out of alt-tab
        // Mono's X11 windows take no message-only parent: there it is a hidden top-level window.
        try { CreateHandle(cp); } catch (NullReferenceException) { cp.Parent = IntPtr.Zero; CreateHandle(cp); }
        // A background thread, so a link that is never stopped does not keep the process alive.
        new Thread(SendLoop) { IsBackground = true }.Start();
    }
    public bool HasHost { get { return host != IntPtr.Zero; } }
    /// <summary>
    /// Setting the event wakes the send loop now instead of after its 1 s wait.
    /// </summary>
    public void Stop() { stopping = true; wake.Set(); }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_COPYDATA)
        {
            try
            {
                // lParam is valid only while this call runs, so the text is copied out before the
                // work moves to the thread pool.
                COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));
                // Accept only messages with our tag, a body, and sent from SlyPilot's process.
                if (cds.dwData.ToInt64() == Tag && cds.cbData >= 2 && SenderIsHost(m.WParam))
                {
                    // cbData counts bytes and the text is UTF-16, so halve it. The sender counts
                    // the closing null, which TrimEnd drops: "{}" arrives as 6 bytes, 3 chars,
                    // "{}\0", then "{}".
                    string s = Marshal.PtrToStringUni(cds.lpData, cds.cbData / 2).TrimEnd('\0');
                    // Parsing and handlers run off the window thread, so the sender gets its
                    // answer at once. Commands can therefore run at the same time and finish out
                    // of order.
                    ThreadPool.QueueUserWorkItem(delegate(object o)
                    {
                        try
                        {
                            Dictionary<string, object> c = json.Deserialize<Dictionary<string, object>>((string)o);
                            object kind;                            // "c":"quit" as data, not text matching
                            if (c.TryGetValue("c", out kind) && kind != null && kind.ToString() == "quit")
                            { if (OnCommandQuit != null) OnCommandQuit(); }
                            else { if (OnCommand != null) OnCommand(c); }
                        }
                        catch (Exception ex) { LogLine("a command from SlyPilot could not be handled (" + ex.GetType().Name + ")"); }
                    }, s);
                    // 1 means "received", not "handled". The sender's loop treats anything else as
                    // a failure and retries.
                    m.Result = new IntPtr(1);
                    return;
                }
            }
            catch { }
            // A wrong tag, an empty body, a foreign process or a bad pointer is answered with 0
            // and never reaches the default handler.
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
    }

    public void Send(Dictionary<string, object> ev)
    {
        // With no host, events are thrown away before they are serialized.
        if (host == IntPtr.Zero) return;
        string body = json.Serialize(ev);
        // The queue holds at most 2001 bodies. Past that the newest event is dropped and counted.
        lock (outq) { if (outq.Count > 2000) { dropped++; return; } outq.Enqueue(body); }
        wake.Set();
    }

    private void SendLoop()
    {
        while (!stopping)
        {
            string body = null;
            lock (outq) { if (outq.Count > 0) body = outq.Dequeue(); }
            // The 1 s timeout makes the loop recheck stopping even when no Set arrives.
            if (body == null) { wake.WaitOne(1000); continue; }
            // This body is discarded without being counted in dropped.
            if (!IsWindow(host)) continue;                          // SlyPilot gone -> drop
            // Unmanaged memory, because the pointer goes to another process. It is freed in
            // finally even when sending throws.
            IntPtr p = Marshal.StringToHGlobalUni(body);
            try
            {
                COPYDATASTRUCT cds = new COPYDATASTRUCT();
                cds.dwData = new IntPtr(Tag);
                // This includes the null that StringToHGlobalUni writes: 10 chars give 22 bytes.
                cds.cbData = (body.Length + 1) * 2;
                cds.lpData = p;
                IntPtr result = IntPtr.Zero; bool ok = false;
                // At most 5 tries, sleeping 15, 30, 45, 60 and 75 ms after each failure. A hung
                // peer can hold one message for about 15.2 s, and later messages wait behind it.
                for (int tries = 0; tries < 5 && !ok && !stopping; tries++)
                {
                    // Our own Handle goes in wParam, which the receiver's SenderIsHost checks.
                    IntPtr r = SendMessageTimeout(host, WM_COPYDATA, Handle, ref cds,
                        SMTO_ABORTIFHUNG, 3000, out result);  // cap: never block forever
                    // A nonzero return only means the call did not fail or time out. The peer must
                    // also answer 1.
                    ok = r != IntPtr.Zero && result == new IntPtr(1);
                    if (!ok) { retries++; Thread.Sleep(15 * (tries + 1)); }
                }
                if (!ok) { dropped++; LogLine("SlyPilot did not take a message (" + dropped + " lost, " + retries + " retries so far)"); }
            }
            catch { }
            finally { Marshal.FreeHGlobal(p); }
        }
    }

    // A command is honoured only if the window that sent it belongs to
    // SlyPilot's own process.
    private bool SenderIsHost(IntPtr sender)
    {
        if (host == IntPtr.Zero || sender == IntPtr.Zero) return false;
        uint hostPid, senderPid;
        GetWindowThreadProcessId(host, out hostPid);
        GetWindowThreadProcessId(sender, out senderPid);
        // The ids come back 0 for a window that is gone. Requiring nonzero stops two failed
        // lookups from matching.
        return hostPid != 0 && hostPid == senderPid;
    }
    /// <summary>
    /// With no host there is nothing to lose, so the link counts as alive.
    /// </summary>
    public bool HostAlive() { return host == IntPtr.Zero || IsWindow(host); }
}
