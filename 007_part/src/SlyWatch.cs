using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

// Ends SlyPilot when it freezes.  A frozen SlyPilot is a window that answers no messages.
// Two things count as a freeze: no answer at all for that long, or answers while a timer
// has not run (a part that cannot be interrupted has not ended).  WATCHDOG CRUMBS are
// how SlyPilot names what it is doing, so the log says what the application knows.
static class SlyWatch {
    static string logPath;

    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] static extern uint WaitForSingleObject(IntPtr h, uint ms);
    [DllImport("kernel32.dll")] static extern bool TerminateProcess(IntPtr h, uint code);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll")] static extern bool GetExitCodeProcess(IntPtr h, out uint code);
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr OpenEvent(uint access, bool inherit, string name);
    [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w, IntPtr l, uint flags, uint timeout, out IntPtr result);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int MessageBox(IntPtr h, string text, string caption, uint type);

    // Answers which action is running.  Named memory: the application, not an outsider,
    // knows what it is doing, and it writes it down on every timer and every new action.
    // Layout: seq at 0, timer limit in seconds at 4, action at 8, parameter at 12, start tick at 16;
    // trail depth at 32, 0-24 entries of 32 bytes (28-byte name, start tick at 28) from 36.

    [DllImport("kernel32.dll")] static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll")] static extern bool Thread32First(IntPtr s, ref THREADENTRY32 e);
    [DllImport("kernel32.dll")] static extern bool Thread32Next(IntPtr s, ref THREADENTRY32 e);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenThread(uint access, bool inherit, uint tid);
    [DllImport("kernel32.dll")] static extern uint SuspendThread(IntPtr h);
    [DllImport("kernel32.dll")] static extern bool GetThreadContext(IntPtr h, IntPtr ctx);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct THREADENTRY32 { public uint dwSize, cntUsage, th32ThreadID, th32OwnerProcessID; public int tpBasePri, tpDeltaPri; public uint dwFlags; }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr OpenFileMapping(uint access, bool inherit, string name);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr MapViewOfFile(IntPtr map, uint access, uint hi, uint lo, UIntPtr bytes);

    static IntPtr OpenBeat(uint pid) {
        // FILE_MAP_READ 4.
        try {
            // The process id is in the name, so each SlyPilot instance has its own mapping. Zero
            // here is retried on the next answered poll.
            IntPtr map = OpenFileMapping(4u, false, @"Local\SlyPilot_Beat_" + pid);
            if (map == IntPtr.Zero) return IntPtr.Zero;
            // The 1024 bytes cover the whole layout, which ends at 36 + 24 × 32 = 804.
            return MapViewOfFile(map, 4u, 0, 0, (UIntPtr)1024);
        } catch { return IntPtr.Zero; }
    }

    // Headline crumb first; then the app's own TRAIL (entry points that have not
    // returned: which call, how long).
    static void LogCrumb(IntPtr beat) {
        try {
            int action = Marshal.ReadInt32(beat, 8);
            int param = Marshal.ReadInt32(beat, 12);
            uint since = (uint)Marshal.ReadInt32(beat, 16);
            if (action == 0) { Log("WATCHDOG: no action was in progress (a timer, a hotkey, "
                + "a menu or a window event is the one that is stuck)"); LogTrail(beat); return; }
            // The unsigned difference stays correct across a TickCount wraparound for intervals
            // under about 49 days.
            uint secs = (uint)(Environment.TickCount - (int)since) / 1000;
            Log("WATCHDOG: it was running action " + action + " (parameter " + param + ") for "
                + secs + " seconds");
        } catch (Exception ex) { Log("WATCHDOG: the action in progress could not be read: " + ex.Message); }
        LogTrail(beat);
    }

    static void LogTrail(IntPtr beat) {
        try {
            int depth = Marshal.ReadInt32(beat, 32);
            if (depth <= 0) { Log("WATCHDOG: running: none of the traced entry points (a timer, "
                + "a hotkey or a handler that is not traced)"); return; }
            List<string> parts = new List<string>();
            // Only 24 entries exist in the layout. Deeper levels are only counted.
            for (int i = 0; i < Math.Min(depth, 24); i++) {
                IntPtr entry = new IntPtr(beat.ToInt64() + 36 + (long)i * 32);
                byte[] nm = new byte[28]; Marshal.Copy(entry, nm, 0, 28);
                // The name is NUL-terminated unless it fills all 28 bytes.
                int z = Array.IndexOf(nm, (byte)0);
                string name = Encoding.ASCII.GetString(nm, 0, z < 0 ? 28 : z);
                uint started = (uint)Marshal.ReadInt32(entry, 28);
                uint secs = (uint)(Environment.TickCount - (int)started) / 1000;
                parts.Add(name + " (" + secs + " s)");
            }
            Log("WATCHDOG: running, outermost first: " + string.Join(" > ", parts)
                + (depth > 24 ? " > ... " + (depth - 24) + " deeper" : ""));
        } catch (Exception ex) { Log("WATCHDOG: the trail could not be read: " + ex.Message); }
    }

    // The MODULE NAME is part of every frame, followed by the symbol and offset, or by
    // the raw address when no symbol is found.
    static string FrameName(IntPtr hp, ulong addr, IntPtr sym) {
        string mod = "?";
        try {
            ulong mb = SymGetModuleBase64(hp, addr);
            if (mb != 0) { var sb = new StringBuilder(260);
                if (GetModuleFileNameEx(hp, new IntPtr((long)mb), sb, 260) > 0) mod = System.IO.Path.GetFileName(sb.ToString()); }
        } catch { }
        string name = "";
        try {
            // SYMBOL_INFO needs SizeOfStruct 88 at 0 and MaxNameLen 400 at 80. The name starts at
            // 84, and 84 + 400 fits in the 600-byte buffer.
            Marshal.WriteInt32(sym, 88); Marshal.WriteInt32(sym, 80, 400); ulong disp;
            if (SymFromAddr(hp, addr, out disp, sym))
                name = Marshal.PtrToStringAnsi(new IntPtr(sym.ToInt64() + 84)) + "+0x" + disp.ToString("X");
        } catch { }
        // The result is module!symbol+0xOFFSET, or module!0xADDRESS when no symbol is found. The
        // module is "?" when it is unknown.
        return mod + (name != "" ? "!" + name : "!0x" + addr.ToString("X"));
    }

    // Up to eight threads, the window's thread first.  Its stack is walked 40 frames deep,
    // the others 6 (all 40 when deep).  CONTEXT flags: AMD64 | CONTROL | INTEGER | FLOATING_POINT.
    static void LogStacks(uint pid, IntPtr hwnd, bool deep = false) {
        try {
            uint mainTid = 0; try { uint _pm; mainTid = GetWindowThreadProcessId(hwnd, out _pm); } catch { }
            IntPtr proc = OpenProcess(0x1400 /*QUERY_INFORMATION|QUERY_LIMITED_INFORMATION*/ | 0x0040 /*DUP_HANDLE*/ | 0x0010 /*VM_READ*/, false, pid);
            if (proc == IntPtr.Zero) { Log("WATCHDOG STACK: the process could not be opened ("
                + Marshal.GetLastWin32Error() + ")"); return; }
            // UNDNAME | DEFERRED_LOADS: symbols are loaded only when a frame needs them.
            SymSetOptions(0x02 | 0x04);
            if (!SymInitialize(proc, null, true)) { Log("WATCHDOG STACK: dbghelp could not start"); CloseHandle(proc); return; }
            IntPtr dbg = LoadLibrary("dbghelp.dll");
            IntPtr lookup = GetProcAddress(dbg, "SymFunctionTableAccess64");
            IntPtr modbase = GetProcAddress(dbg, "SymGetModuleBase64");
            IntPtr sym = Marshal.AllocHGlobal(600);
            // 16-byte aligned (required by CONTEXT/AMD64) in a buffer of real size.
            const int CTX = 1232;
            IntPtr ctx = Marshal.AllocHGlobal(CTX + 32);
            IntPtr frame = Marshal.AllocHGlobal(512);
            // This rounds up to 16. An address ending in 0x08 becomes one ending in 0x10, and the
            // 32 extra bytes keep all 1232 inside the buffer.
            IntPtr pctx = new IntPtr(ctx.ToInt64() + 15 & ~(long)15);
            List<uint> tids = new List<uint>(); IntPtr snap = CreateToolhelp32Snapshot(4, 0);
            var te = new THREADENTRY32(); te.dwSize = (uint)Marshal.SizeOf(typeof(THREADENTRY32));
            if (Thread32First(snap, ref te)) do {
                if (te.th32OwnerProcessID == pid) tids.Add(te.th32ThreadID);
                te.dwSize = (uint)Marshal.SizeOf(typeof(THREADENTRY32));
            } while (Thread32Next(snap, ref te));
            CloseHandle(snap);
            // The main thread FIRST and always: simply taking the first eight threads can
            // omit the one thread that owns the window.
            if (mainTid != 0) { tids.Remove(mainTid); tids.Insert(0, mainTid); }
            int shown = 0;
            foreach (uint tid in tids) {
                // Only threads whose stack was logged count toward the eight. Threads that could
                // not be opened or suspended are skipped.
                if (shown >= 8) break;
                IntPtr th = OpenThread(0x005A /*SUSPEND_RESUME|GET_CONTEXT|SET_CONTEXT|QUERY_INFORMATION*/, false, tid);
                if (th == IntPtr.Zero) continue;
                try {
            if (SuspendThread(th) == uint.MaxValue) continue;
            for (int i = 0; i < CTX; i += 8) Marshal.WriteInt64(pctx, i, 0);
            // ContextFlags is at offset 0x30 of the AMD64 CONTEXT.
            Marshal.WriteInt32(pctx, 0x0030, 0x00100000 | 0x01 | 0x02 | 0x08);
            if (!GetThreadContext(th, pctx)) continue;
            // Rip is at 0xF8, Rbp at 0xA0 and Rsp at 0x98.
            ulong eip = (ulong)Marshal.ReadInt64(pctx, 0xF8), ebp = (ulong)Marshal.ReadInt64(pctx, 0xA0), esp = (ulong)Marshal.ReadInt64(pctx, 0x98);
            for (int i = 0; i < 512; i += 8) Marshal.WriteInt64(frame, i, 0);
            // STACKFRAME64 holds AddrPC at 0, AddrFrame at 0x20 and AddrStack at 0x30. Mode 3 is
            // flat addressing.
            Marshal.WriteInt64(frame, 0, (long)eip); Marshal.WriteInt32(frame, 0x0C, 3);
            Marshal.WriteInt64(frame, 0x20, (long)ebp); Marshal.WriteInt32(frame, 0x2C, 3);
            Marshal.WriteInt64(frame, 0x30, (long)esp); Marshal.WriteInt32(frame, 0x3C, 3);
            var sb = new StringBuilder();
            int want = (deep || tid == mainTid) ? 40 : 6;
            for (int i2 = 0; i2 < want; i2++) {
                ulong a = (ulong)Marshal.ReadInt64(frame, 0);
                if (a == 0) break;
                sb.Append(i2 == 0 ? "" : " < ").Append(FrameName(proc, a, sym));
                // 0x8664 is AMD64. StackWalk64 updates the frame in place, so the next pass reads
                // the caller's PC.
                if (!StackWalk64(0x8664, proc, th, frame, pctx, IntPtr.Zero, lookup, modbase, IntPtr.Zero)) break;
            }
            Log("WATCHDOG STACK: thread " + tid + (tid == mainTid ? " (the main thread)" : "") + ": " + sb.ToString());
            shown++;
                } finally { CloseHandle(th); }
            }
            SymCleanup(proc); CloseHandle(proc);
        } catch (Exception ex) { Log("WATCHDOG STACK: failed: " + ex.Message); }
    }

    [DllImport("dbghelp.dll")] static extern bool SymInitialize(IntPtr proc, string path, bool invade);
    [DllImport("dbghelp.dll")] static extern bool SymCleanup(IntPtr proc);
    [DllImport("dbghelp.dll")] static extern uint SymSetOptions(uint o);
    [DllImport("dbghelp.dll")] static extern bool StackWalk64(uint machine, IntPtr proc, IntPtr thread, IntPtr frame, IntPtr ctx, IntPtr read, IntPtr tableAccess, IntPtr moduleBase, IntPtr translate);
    [DllImport("dbghelp.dll")] static extern bool SymFromAddr(IntPtr proc, ulong addr, out ulong disp, IntPtr sym);
    [DllImport("dbghelp.dll")] static extern ulong SymGetModuleBase64(IntPtr proc, ulong addr);
    [DllImport("psapi.dll", CharSet = CharSet.Unicode)] static extern uint GetModuleFileNameEx(IntPtr proc, IntPtr mod, StringBuilder name, uint size);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(IntPtr mod, string name);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr LoadLibrary(string name);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

    // Named event SlyPilot signals before it exits on purpose: a closed window then
    // means "finishing", not "frozen".
    static bool Exiting(uint pid) {
        // Only the event's existence is tested. The handle is closed at once, so the answer holds
        // only while SlyPilot keeps the event open.
        IntPtr e = OpenEvent(0x00100000 /*SYNCHRONIZE*/, false, @"Local\SlyPilot_Exiting_" + pid);
        if (e == IntPtr.Zero) return false;
        CloseHandle(e);
        return true;
    }

    static void Log(string text) {
        // A concurrent open of the log makes a single attempt fail: retry briefly.
        for (int i = 0; i < 3; i++) {
            try {
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyyMMddHHmmss") + ": "
                    + text + "\r\n", new UTF8Encoding(false));
                break;
            } catch { Thread.Sleep(40); }
        }
    }

    // Ending the PROCESS does nothing about a key still held down in the system: a
    // Windows, Shift, Ctrl or Alt key left down would change everything typed afterwards.
    // Releasing is safe on a healthy system: keyup for a key that is not down is ignored.
    static void ReleaseKeys() {
        int[] mods = { 0x5B, 0x5C, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5 };
        foreach (int k in mods) {
            // The high bit set means the key is down right now.
            if ((GetAsyncKeyState(k) & 0x8000) != 0)
                keybd_event((byte)k, 0, (k == 0x5B || k == 0x5C || k == 0xA3 || k == 0xA5) ? 2u | 1u : 2u, UIntPtr.Zero);
        }
    }

    static void Start(string launch) {
        string file = launch, args = "";
        // With "dir with space\app.exe" -b, the file is dir with space\app.exe and the arguments
        // are -b.
        if (launch.StartsWith("\"")) { int q = launch.IndexOf('"', 1); if (q > 0) { file = launch.Substring(1, q - 1); args = launch.Substring(q + 1).Trim(); } }
        else { int sp = launch.IndexOf(' '); if (sp > 0) { file = launch.Substring(0, sp); args = launch.Substring(sp + 1); } }
        var psi = new ProcessStartInfo(file, args); psi.UseShellExecute = false;
        try { psi.WorkingDirectory = Path.GetDirectoryName(file); } catch { }
        Process.Start(psi);
    }

    static int Main(string[] a) {
        // The arguments are the process id, the window handle, the log path, the timeout in
        // seconds and the launch command. Bad input returns 1.
        if (a.Length < 5) return 1;
        uint pid;
        long hwndRaw;
        int timeoutSec;
        if (!uint.TryParse(a[0], out pid) || !long.TryParse(a[1], out hwndRaw)
            || !int.TryParse(a[3], out timeoutSec)) return 1;
        IntPtr hwnd = new IntPtr(hwndRaw);
        logPath = a[2];
        string launch = a[4];
        // The limit is never below 5 s: a timeout argument of 2 still gives 5000 ms.
        int limitMs = Math.Max(5, timeoutSec) * 1000;
        // Waiting and ending the process need only SYNCHRONIZE and TERMINATE.
        IntPtr proc = OpenProcess(0x100000 /*SYNCHRONIZE*/ | 1 /*TERMINATE*/, false, pid);
        if (proc == IntPtr.Zero) return 1;
        long lastPoll = 0, silentSince = 0, busy = 0, now = 0;
        int closedSecs = 0;
        int crumbSeq = 0;
        int secs = 0;
        string reason = "";
        bool stalled = false;
        IntPtr beat = IntPtr.Zero;
        var uptime = Stopwatch.StartNew();
        while (true) {
            uint waited = WaitForSingleObject(proc, 1000);
            if (waited == 0) return 0; // WAIT_OBJECT_0: exited on its own
            uint code;
            bool exited = GetExitCodeProcess(proc, out code) && code != 259 /*STILL_ACTIVE*/;
            // A closed window with a process that is still alive is only trusted while the
            // event is being asserted, and only for a limited time after the window is gone.
            if (exited && !Exiting(pid)) return 0;
            if (exited || !IsWindow(hwnd)) {
                // A missing window is tolerated for 5 polls. If the exiting event is gone by then,
                // this is an exit without that event and the watchdog leaves. Otherwise it waits
                // until the 20th poll before it ends the process.
                if (++closedSecs < 5) continue;
                if (!Exiting(pid)) return 0; // gone without the shutdown event: a crash, not ours
                if (closedSecs < 20) continue;
                // The window went away without SlyPilot itself ending its process.  Say how
                // many threads keep it alive and what they are doing, then end it.
                int threadsLeft = 0;
                try { threadsLeft = Process.GetProcessById((int)pid).Threads.Count; } catch { }
                Log("WATCHDOG: SlyPilot (process " + pid + ") closed its window " + closedSecs + " s ago"
                    + " and has not ended (" + threadsLeft + " thread(s) left); what they are doing,"
                    + " then it is ended");
                // With a zero window handle there is no main thread to put first, and deep gives
                // every thread 40 frames. The Join limit means a stuck stack walk cannot hold up
                // the termination below, and a background thread cannot keep the watchdog alive
                // after return.
                try { var stackThread = new Thread(delegate() { LogStacks(pid, IntPtr.Zero, true); });
                    stackThread.IsBackground = true; stackThread.Start(); stackThread.Join(8000); } catch { }
                TerminateProcess(proc, 1);
                // TerminateProcess returns before the process is gone. Waiting keeps a new
                // instance from starting beside the old one.
                WaitForSingleObject(proc, 5000);
                return 0;
            }
            // The window answered a check again, so the grace count starts over.
            closedSecs = 0;
            IntPtr result;
            IntPtr sent = SendMessageTimeout(hwnd, 0 /*WM_NULL*/, IntPtr.Zero, IntPtr.Zero,
                0x0002 /*SMTO_ABORTIFHUNG*/, 3000, out result);
            // The +1 keeps now above zero, because lastPoll and silentSince use 0 to mean "not set
            // yet".
            now = uptime.ElapsedMilliseconds + 1;
            // The first poll adds nothing, and a gap is capped at 5000 ms: if this loop itself was
            // held up for 12 s, busy grows by only 5 s, so a pause of the watchdog alone cannot
            // end SlyPilot.
            long dt = (lastPoll == 0) ? 0L : Math.Min(5000L, now - lastPoll);
            lastPoll = now;
            if (sent != IntPtr.Zero) {
                silentSince = 0;
                if (beat == IntPtr.Zero) beat = OpenBeat(pid);
                if (beat == IntPtr.Zero) continue;
                int seq = Marshal.ReadInt32(beat, 0);
                int beatSec = Marshal.ReadInt32(beat, 4);
                // A limit of zero or less, or a sequence of zero, means SlyPilot has switched this
                // check off.
                if (beatSec <= 0 || seq == 0) { busy = 0; continue; } // guard off
                // A new sequence number means SlyPilot wrote a crumb or a timer ran since the last
                // poll, so the stall clock starts over.
                if (seq != crumbSeq) { crumbSeq = seq; busy = 0; continue; } // it is working
                busy += dt;
                // The limit comes from SlyPilot itself: with 30 at offset 4, about 30 answered
                // polls with the same sequence number must pass before it is ended.
                if (busy < (long)beatSec * 1000) continue; // a part may still end on its own
                // For a stall, the seconds count from the last sequence change.
                secs = (int)(busy / 1000);
                reason = "answers messages but no timer has run for " + secs
                    + " seconds (a thread that cannot be interrupted has not ended)";
                LogCrumb(beat);
                stalled = true;
                break;
            }
            if (silentSince == 0) silentSince = now;
            if (now - silentSince >= limitMs) break;
        }
        if (!stalled) {
            // For a hang, the seconds count from the first missed answer.
            secs = (int)((now - silentSince) / 1000);
            reason = "has not answered for " + secs + " seconds";
            if (beat == IntPtr.Zero) beat = OpenBeat(pid);
            if (beat != IntPtr.Zero) LogCrumb(beat);
        }
        // This is checked before termination, because the event lives only as long as SlyPilot
        // keeps it.
        bool closing = Exiting(pid);
        Log("WATCHDOG: SlyPilot (process " + pid + ") " + reason + "; ending it"
            + (closing ? " (it was closing: not started again)" : ""));
        // The main thread's own stack alongside what SlyPilot said it was doing.
        try { var stackThread = new Thread(delegate() { LogStacks(pid, hwnd, false); });
            stackThread.IsBackground = true; stackThread.Start(); stackThread.Join(6000); } catch { }
        // Keys are released before the process ends.
        ReleaseKeys();
        TerminateProcess(proc, 1);
        WaitForSingleObject(proc, 5000);
        // A SlyPilot that was closing is neither restarted nor counted.
        if (closing) return 0;
        // Three restarts of SlyPilot in ten minutes means it does not work today: stop
        // starting it and say so, instead of an endless hang/restart cycle.
        string dir = Path.GetDirectoryName(logPath);
        string stamps = Path.Combine(dir, "watchdog.txt");
        // These are Unix seconds, compared against the stamps in the file.
        long now2 = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        var recent = new List<string>();
        try {
            foreach (string line in File.ReadAllLines(stamps)) {
                long t;
                // Only stamps younger than 600 s survive, and lines that do not parse are dropped.
                // A missing file gives an empty list. With stamps 700, 300 and 100 s old, two are
                // kept, SlyPilot is restarted, and three are written.
                if (long.TryParse(line.Trim(), out t) && now2 - t < 600) recent.Add(t.ToString());
            }
        } catch { }
        // The refusal adds no stamp. The file is rewritten only on a restart, and then only with
        // the recent stamps.
        if (recent.Count >= 3) {
            Log("WATCHDOG: three restarts within ten minutes; SlyPilot was ended and NOT started again"
                + " (see the lines above)");
            MessageBox(IntPtr.Zero, "SlyPilot stopped responding three times within ten minutes and was"
                + " closed.\r\n\r\nStart it again from the Start menu. The log (" + logPath + ") says what"
                + " happened before each stop.", "SlyPilot", 0x040010); // MB_OK | MB_ICONERROR | topmost
            return 2;
        }
        recent.Add(now2.ToString());
        try { File.WriteAllText(stamps, string.Join("\r\n", recent.ToArray()) + "\r\n"); } catch { }
        // For SlyPilot's next run: how many seconds the hang that ended it lasted.
        try { File.WriteAllText(Path.Combine(dir, "watchdog_restart.txt"), secs + "\r\n"); } catch { }
        Log("WATCHDOG: starting SlyPilot again");
        try { Start(launch); } catch (Exception ex) { Log("WATCHDOG: could not start SlyPilot: " + ex.Message); }
        return 0;
    }
}
