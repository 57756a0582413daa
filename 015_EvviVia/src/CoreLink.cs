/*
 * Carries JSON messages between this process and the core window over WM_COPYDATA. Post and
 * Request build a message with api, id, op and args, and Enqueue hands it to the sender thread
 * started in the constructor. SendNow copies each message into unmanaged memory for a blocking
 * SendMessageTimeout. Incoming copies reach WndProc on the window's thread, are checked there, and
 * go to the thread pool. Dispatch then completes a waiting Request by its "re" id or passes an
 * "ev" event to OnEvent. The pending map is read and changed only under its own lock, by Request,
 * its timeout and Dispatch.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvviVia
{
    /// <summary>
    /// The link between SlyPilot and the Pro over WM_COPYDATA. A request carries an id that its answer names;
    /// events come unasked. Only messages from the core's own process are taken.
    /// </summary>
    sealed class CoreLink : NativeWindow, IDisposable
    {
        public const int WM_COPYDATA = 0x4A;
        public const long Tag = 0x534C5943; // 'SLYC'

        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, ref COPYDATASTRUCT lParam, uint flags, uint timeout, out IntPtr result);
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        private const uint SMTO_ABORTIFHUNG = 0x0002;

        private readonly IntPtr core;
        private readonly uint corePid;
        /// <summary>
        /// Counts both messages refused by a full queue and sends that failed or were not answered
        /// with 1.
        /// </summary>
        public int Dropped { get { return dropped; } }
        public IntPtr CoreHwnd { get { return core; } }
        public uint CorePid { get { return corePid; } }
        private int nextId;
        private volatile bool stopping;
        private readonly Queue<string> outq = new Queue<string>();
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private int dropped;

        public Action<string, Dictionary<string, object>> OnEvent;

        public CoreLink(IntPtr coreHwnd)
        {
            core = coreHwnd;
            uint pid;
            GetWindowThreadProcessId(coreHwnd, out pid);
            corePid = pid;
            // Parent -3 is HWND_MESSAGE, which makes a message-only window: it can receive
            // WM_COPYDATA but is never shown.
            var cp = new CreateParams { Parent = new IntPtr(-3) };
            CreateHandle(cp);
            // The handle is created before the sender starts because SendNow passes Handle as the
            // sender in wParam.
            new Thread(SendLoop) { IsBackground = true, Name = "CoreLink sender" }.Start();
        }

        public bool CoreAlive { get { return IsWindow(core); } }

        public void Post(string op, object args)
        {
            // Post takes its id from the same counter as Request but registers nothing in pending,
            // so any answer to it is dropped by Dispatch.
            Enqueue(Json.Write(Json.Obj("api", Program.Api, "id", Interlocked.Increment(ref nextId), "op", op, "args", args ?? Json.Obj())));
        }

        public Task<Dictionary<string, object>> Request(string op, object args, int timeoutMs = 3000)
        {
            int id = Interlocked.Increment(ref nextId);
            var tcs = new TaskCompletionSource<Dictionary<string, object>>();
            // The id is registered before the message is queued, so a very quick answer still
            // finds its entry.
            lock (pending) pending[id] = tcs;
            Enqueue(Json.Write(Json.Obj("api", Program.Api, "id", id, "op", op, "args", args ?? Json.Obj())));
            // Whichever of the timeout and Dispatch removes the id first completes the task. A
            // timeout completes it with null, not with an exception, so callers must test for
            // null.
            Task.Delay(timeoutMs).ContinueWith(_ =>
            {
                lock (pending) { if (pending.Remove(id)) tcs.TrySetResult(null); }
            });
            return tcs.Task;
        }

        // Anything past 500 waiting messages is dropped and counted.
        private void Enqueue(string json)
        {
            lock (outq)
            {
                if (outq.Count > 500) { dropped++; return; }
                outq.Enqueue(json);
            }
            wake.Set();
        }
        // One thread takes everything out, in order: a message of the sequence never arrives after a later one, and a slow SlyPilot never slows its caller down.
        private void SendLoop()
        {
            while (!stopping)
            {
                string json = null;
                lock (outq) { if (outq.Count > 0) json = outq.Dequeue(); }
                if (json == null) { wake.WaitOne(500); continue; }
                if (!SendNow(json)) dropped++;
            }
        }
        private bool SendNow(string json)
        {
            if (!IsWindow(core)) return false;
            // The text is sent as UTF-16 with a terminator. For example, "{}" becomes 3 chars, or
            // 6 bytes, which is the smallest size WndProc accepts.
            byte[] b = Encoding.Unicode.GetBytes(json + "\0");
            IntPtr p = Marshal.AllocHGlobal(b.Length);
            try
            {
                Marshal.Copy(b, 0, p, b.Length);
                var cds = new COPYDATASTRUCT { dwData = new IntPtr(Tag), cbData = b.Length, lpData = p };
                IntPtr result;
                // SMTO_ABORTIFHUNG returns at once when the core's thread is hung; otherwise the
                // call waits up to 1500 ms. Success needs both a nonzero return and a result of 1
                // from the core's handler.
                IntPtr ok = SendMessageTimeout(core, WM_COPYDATA, Handle, ref cds, SMTO_ABORTIFHUNG, 1500, out result);
                return ok != IntPtr.Zero && result == new IntPtr(1);
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_COPYDATA)
            {
                var cds = (COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));
                if (cds.dwData.ToInt64() != Tag) { base.WndProc(ref m); return; }
                uint fromPid;
                GetWindowThreadProcessId(m.WParam, out fromPid);
                // Rejected messages are answered with 0. The 262144-byte ceiling caps each message
                // at 256 KiB.
                if (fromPid != corePid || cds.cbData < 6 || cds.cbData > 262144) { m.Result = IntPtr.Zero; return; }
                // Dividing cbData by 2 and subtracting 1 drops the terminator, so 6 bytes give 2
                // chars. The text is copied here, while the sender's buffer is still valid.
                string txt = Marshal.PtrToStringUni(cds.lpData, cds.cbData / 2 - 1);
                m.Result = new IntPtr(1);
                // Parsing is moved off the window thread, so the core's blocking send gets its
                // answer of 1 at once.
                ThreadPool.QueueUserWorkItem(_ => Dispatch(txt));
                return;
            }
            base.WndProc(ref m);
        }

        private void Dispatch(string txt)
        {
            var v = Json.Parse(txt);
            if (v == null) return;
            // A message with "re" is always treated as an answer, even if it also has "ev". An
            // answer that arrives after its timeout finds no entry and is dropped.
            if (v.ContainsKey("re"))
            {
                int re = (int)Json.Int(v, "re", 0);
                TaskCompletionSource<Dictionary<string, object>> tcs = null;
                lock (pending) { if (pending.TryGetValue(re, out tcs)) pending.Remove(re); }
                if (tcs != null) tcs.TrySetResult(v);
                return;
            }
            if (v.ContainsKey("ev"))
            {
                var h = OnEvent;
                // The handler is read once into a local so that it cannot change between the null
                // test and the call. Exceptions it throws are caught and discarded.
                if (h != null) { try { h(Json.Str(v, "ev", ""), Json.Sub(v, "v")); } catch { } }
            }
        }

        public void Dispose()
        {
            stopping = true;
            // Setting the event wakes the sender at once, instead of after up to 500 ms, so it
            // sees stopping and leaves its loop.
            wake.Set();
            try { DestroyHandle(); } catch { }
        }
    }
}
