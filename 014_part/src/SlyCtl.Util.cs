// SlyCtl.exe - the voice-agent control channel.
//
//   SlyCtl.exe say hello                 speak straight away through the running host
//   SlyCtl.exe speechbtn <text>          a mouse-clickable answer through the running host
//   SlyCtl.exe agent <command> [args...] agent command channel, prints the JSON reply
//   SlyCtl.exe <anything else>           forwarded to SlyPilot.exe
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

/// <summary>
/// Entry helper with three routes: the say/speechbtn slot, the agent channel, and forwarding to
/// SlyPilot.exe. Every route it cannot finish ends in Forward, so the main program sees the
/// original arguments.
/// </summary>
internal static class SlyCtl
{
    private const uint WM_COPYDATA = 0x004A;
    private const uint SMTO_ABORTIFHUNG = 0x0002; // don't wait on a hung host
    private const int SLOT_ID = 0x534C5953;       // "SLYS": slot message = Voice|<key>|<text>
    private const int ACTION_SAY = 105;
    private const int ACTION_SPEECHBTN = 115;
    private const int AGENT_ID = 0x534C5950;      // "SLYP": agent request line

    /// <summary>
    /// Cached by OutStream on first use. It holds Stream.Null when there is neither a usable stdout
    /// nor a parent console.
    /// </summary>
    private static Stream outStream;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindow")]
    private static extern IntPtr FindWindowW32(
        string cls, string title);

    // Mono has no user32: there no host window is found.
    private static IntPtr FindWindow(string cls, string title)
    {
        try { return FindWindowW32(cls, title); } catch (TypeLoadException) { return IntPtr.Zero; }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(
        IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam,
        uint flags, uint timeout, out IntPtr result);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetStdHandle(int which);

    [DllImport("kernel32.dll")]
    private static extern uint GetFileType(IntPtr h);

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(uint pid);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hwnd);

    // ---------- entry point ----------
    private static int Main(string[] args)
    {
        // agent <command> ... : WM_COPYDATA(AGENT_ID) to the running host; otherwise fall through to SlyPilot.exe.
        if (args.Length >= 1) {
            int ac;
            // Checked before the two-argument test, so a lone "agent" also reaches TryAgent, which
            // then asks for "status". If TryAgent returns false, the say/speechbtn checks still
            // run before Forward.
            if (args[0].Trim(new char[] { '-', '/', ' ' }).ToLowerInvariant() == "agent" &&
                TryAgent(args, out ac)) return ac;
        }
        if (args.Length >= 2) {
            string cmd = args[0].Trim(new char[] { '-', '/', ' ' }).ToLowerInvariant();
            if (cmd == "say" || cmd == "say-command" || cmd == "voice-say") {
                // say joins every remaining argument, so "say hello there" sends "hello there".
                // speechbtn uses only args[1].
                string sayText = string.Join(" ", args, 1, args.Length - 1)
                    .Trim(new char[] { ' ', '"', '\'' });
                // Text that is empty after trimming skips the slot and goes to Forward.
                if (sayText.Length > 0 && TrySlot("PendingSay_", ACTION_SAY, sayText))
                    return 0; // straight to SlyPilot when the host is alive
            } else if (cmd == "speechbtn") {
                string btnText = args[1].Trim(new char[] { ' ', '"', '\'' });
                if (btnText.Length > 0 && TrySlot("PendingSpeechBtn_", ACTION_SPEECHBTN, btnText))
                    return 0; // straight to SlyPilot when the host is alive
            }
        }
        return Forward(args);
    }

    // ---------- slot path: text → COPYDATA(SLOT_ID) into the host's window → PostMessage(action) ----------
    private static bool TrySlot(string keyPrefix, int action, string text)
    {
        IntPtr host = FindWindow("AutoHotkey", "SlyPilot_IPC_Host");
        if (host == IntPtr.Zero) return false; // no host — fall straight through to SlyPilot.exe

        // Seeding with the tick count XOR the pid keeps two helpers started in the same tick
        // apart. The range 1..1999999999 never yields 0.
        int id = new Random(Environment.TickCount ^ Process.GetCurrentProcess().Id).Next(1, 2000000000);
        // e.g. "Voice|PendingSay_12345|hello".
        string msg = "Voice|" + keyPrefix + id + "|" + text;
        byte[] payload = Encoding.Unicode.GetBytes(msg + "\0"); // UTF-16, zero-terminated
        // UTF-16 takes 2 bytes per char, so at most 59999 chars plus the terminator fit.
        if (payload.Length > 120000) return false;              // too long — fall back to SlyPilot.exe

        // Both blocks are freed in finally. WM_COPYDATA data only has to stay valid for the
        // synchronous send.
        IntPtr lpData = Marshal.AllocHGlobal(payload.Length);
        IntPtr cds = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(COPYDATASTRUCT)));
        try {
            Marshal.Copy(payload, 0, lpData, payload.Length);
            var cd = new COPYDATASTRUCT {
                dwData = (IntPtr)SLOT_ID,
                cbData = payload.Length,
                lpData = lpData
            };
            Marshal.StructureToPtr(cd, cds, false);
            IntPtr reply;
            IntPtr ok = SendMessageTimeout(host, WM_COPYDATA, IntPtr.Zero, cds,
                SMTO_ABORTIFHUNG, 3000, out reply);
            // The host must answer exactly 1. Any other value, a timeout or a hung host counts as
            // not received.
            if (ok == IntPtr.Zero || reply != (IntPtr)1) return false; // not received — fall back to SlyPilot.exe
        } finally {
            Marshal.FreeHGlobal(lpData);
            Marshal.FreeHGlobal(cds);
        }

        // RegisterWindowMessage returns the same id in every process for the same name, so the
        // host and this helper agree on it.
        uint wm = RegisterWindowMessage("SlyPilot.Action");
        // PostMessage does not wait. True only means the message was queued, not that the slot was
        // taken.
        return PostMessage(host, wm, (IntPtr)action, (IntPtr)id); // the host takes the slot by its id
    }

    // ---------- agent channel (agent <command> [args...]) ----------
    // Returns false (fall back to SlyPilot.exe) for a separator character, a --field argument, a too-long request
    // or no host window. Otherwise prints the reply; code is the reply's exit code, 2 when nothing came back.
    private static bool TryAgent(string[] args, out int code)
    {
        code = 2;
        var argv = new List<string>();
        int i;
        for (i = 1; i < args.Length; i++) argv.Add(args[i]);

        // Only arguments before the first "--" are checked for --field. After it they pass as
        // plain data.
        int sep = argv.IndexOf("--");
        // Rough length of the request line AgentLink builds: 400 for the reply path in front, plus
        // each argument and its separator. The 59000 cap stays under AgentLink's 60000 limit.
        int len = 400;
        int j;
        for (j = 0; j < argv.Count; j++) {
            string a = argv[j];
            if (a.IndexOf('\x1E') >= 0 || a.IndexOf('\x1F') >= 0) return false; // protocol separators
            string lower = a.ToLowerInvariant();
            if (sep < 0 || j < sep) {
                if (lower == "--field" || lower.StartsWith("--field=")) return false;
            }
            len += a.Length + 1;
        }
        if (len > 59000) return false;
        if (argv.Count == 0) argv.Add("status");
        // Only a window is looked for here. QueueDir stays "", so every request from this helper
        // goes through WM_COPYDATA with replies in TEMP.
        IntPtr host = FindWindow("AutoHotkey", "SlyPilot_IPC_Host");
        if (host == IntPtr.Zero) return false;

        string sub = argv[0].ToLowerInvariant();
        if (sub == "wait") {
            code = AgentWait(argv, host);
            return true;
        }
        if (sub == "events") {
            string etxt;
            // `agent events --wait N` — long-poll: ask again while the events array is empty, for up to N seconds.
            int ewait;
            List<string> sargv;
            int i2;
            System.Diagnostics.Stopwatch sw2;
            ewait = 0;
            sargv = new List<string>();
            for (i2 = 0; i2 < argv.Count; i2++) {
                // "--wait" and its value are removed before sending. A trailing "--wait" with no
                // value is passed on. A value of 0, a negative value or an unparsable one means a
                // single request.
                if (argv[i2].ToLowerInvariant() == "--wait" && i2 < argv.Count - 1) { ewait = SafeInt(argv[i2 + 1], 0); i2++; }
                else sargv.Add(argv[i2]);
            }
            sw2 = System.Diagnostics.Stopwatch.StartNew();
            while (true) {
                code = AgentRequest(sargv, host, 30000, out etxt);
                if (etxt == null) { Out("{\"ok\":false,\"error\":\"no_reply\",\"message\":\"SlyPilot did not answer in time.\"}"); code = 2; return true; }
                // The events test is a plain text match, so only the exact form "events":[] counts
                // as empty. Each request can itself take up to 30 s, so the total can exceed N.
                if (ewait == 0 || code != 0 || etxt.IndexOf("\"events\":[]") < 0 || sw2.ElapsedMilliseconds >= ewait * 1000L) { Out(etxt); return true; }
                System.Threading.Thread.Sleep(400);
            }
        }
        int timeoutMs = 30000;
        if (sub == "launch") {
            int lt = 15;
            for (int li = 0; li < argv.Count - 1; li++)
                if (argv[li].ToLowerInvariant() == "--timeout") lt = SafeInt(argv[li + 1], 15);
            // --timeout is clamped to 1..60, plus 15 s, and never below 30 s. For example, 40 →
            // 55000 ms and 5 → 30000 ms. The last --timeout wins, and it stays in argv for the
            // host.
            timeoutMs = Math.Max(30000, (Math.Max(1, Math.Min(60, lt)) + 15) * 1000);
        }
        string txt;
        code = AgentRequest(argv, host, timeoutMs, out txt);
        if (txt == null) {
            Out("{\"ok\":false,\"error\":\"no_reply\",\"message\":\"SlyPilot did not answer in time. A dialog may be open on the screen, or the program is busy.\"}");
            code = 2;
            return true;
        }
        Out(txt);
        return true;
    }

    // ---------- `agent wait` — repeat a probe until it answers 0 ----------
    // --timeout S (default 20) is kept here and not passed on to the probe.
    // Exit 0 when the condition becomes true, 5 when --timeout elapses first, otherwise the probe's own code.
    private static int AgentWait(List<string> argv, IntPtr host)
    {
        int timeoutSec = 20;
        List<string> probe = new List<string>();
        probe.Add("probe");
        int k;
        for (k = 1; k < argv.Count; k++) {
            if (argv[k].ToLowerInvariant() == "--timeout" && k < argv.Count - 1) {
                timeoutSec = SafeInt(argv[k + 1], 20);
                k++;
            } else
                probe.Add(argv[k]);
        }
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        while (true) {
            string txt;
            // Each probe may take up to 15 s.
            int rc = AgentRequest(probe, host, 15000, out txt);
            if (txt == null) { Out("{\"ok\":false,\"error\":\"no_reply\",\"message\":\"SlyPilot did not answer in time.\"}"); return 2; }
            if (rc == 0) {
                string ms = sw.ElapsedMilliseconds.ToString();
                // Splices waited_ms before the closing brace: {"ok":true} →
                // {"ok":true,"waited_ms":840}. Text not ending in "}" is printed unchanged.
                Out(txt.EndsWith("}") ? txt.Substring(0, txt.Length - 1) + ",\"waited_ms\":" + ms + "}" : txt);
                return 0;
            }
            // 5 means "not true yet". Any other code is final and is passed through.
            if (rc != 5) { Out(txt); return rc; }
            // The deadline is checked only after a probe, so at least one probe always runs and
            // the wait can overshoot by one probe plus the sleep.
            if (sw.ElapsedMilliseconds >= timeoutSec * 1000L) {
                Out("{\"ok\":false,\"error\":\"timeout\",\"message\":\"The condition did not become true in " +
                    timeoutSec + " s.\",\"waited_ms\":" + sw.ElapsedMilliseconds + "}");
                return 5;
            }
            System.Threading.Thread.Sleep(300);
        }
    }

    // ---------- one agent request; txt is null when no reply came back ----------
    // Exit codes: the reply's own code (0 = answer, 1 = bad argument), 2 = no reply.
    private static int AgentRequest(List<string> argv, IntPtr host, int timeoutMs,
        out string txt)
    {
        int code;
        string result;
        result = AgentLink.Request(argv, host, timeoutMs, out code);
        // AgentLink uses "" for no reply. An empty reply body therefore also counts as no reply,
        // with code 2.
        txt = result == "" ? null : result;
        return (result == "") ? 2 : code;
    }

    private static int SafeInt(string v, int fallback) { return AgentLink.SafeInt(v, fallback); }

    // ---------- output: stdout, or the parent console ----------
    private static Stream OutStream()
    {
        if (outStream != null) return outStream;
        // A usable standard output handle (pipe, file or console) → write there;
        // otherwise attach to the parent console (CONOUT$), else discard
        try {
            if (GetStdHandle(-11) is IntPtr h && h != IntPtr.Zero && h != new IntPtr(-1)
                && GetFileType(h) != 0) {
                outStream = Console.OpenStandardOutput();
                return outStream;
            }
        } catch (TypeLoadException) {
            // Mono has no kernel32: its standard output is used as it is.
            return outStream = Console.OpenStandardOutput();
        }
        // Set before trying to attach, so a failed attach caches the discard stream and is not
        // retried.
        outStream = Stream.Null;
        try {
            if (AttachConsole(unchecked((uint)-1))) {
                outStream = new FileStream("CONOUT$", FileMode.Open, FileAccess.Write,
                    FileShare.ReadWrite);
            }
        } catch {
            outStream = Stream.Null;
        }
        return outStream;
    }

    private static void Out(string text)
    {
        try {
            // UTF-8 without BOM, one line per call, so piped readers see plain JSON lines.
            byte[] b = new UTF8Encoding(false).GetBytes(text + "\n");
            Stream s = OutStream();
            s.Write(b, 0, b.Length);
            s.Flush();
        } catch { }
    }

    // Quotes one argument for the command line handed to SlyPilot.exe.
    private static string Quote(string a)
    {
        // Arguments without space, tab or quote pass unchanged. An empty argument must become ""
        // or it would vanish from the command line.
        if (a.Length > 0 && a.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return a;
        var sb = new StringBuilder("\"");
        int bs = 0;
        foreach (char c in a) {
            if (c == '\\') { bs++; continue; }
            // Backslashes before a quote are doubled and one more is added to escape it: two
            // backslashes then a quote → five backslashes then the quote.
            if (c == '"') sb.Append('\\', bs * 2 + 1); else sb.Append('\\', bs);
            sb.Append(c);
            bs = 0;
        }
        // Trailing backslashes are doubled so they don't escape the closing quote: C:\My Dir\ →
        // "C:\My Dir\\".
        sb.Append('\\', bs * 2);
        sb.Append('"');
        return sb.ToString();
    }

    // pass-through: run SlyPilot.exe with the same arguments and relay its output
    private static int Forward(string[] args)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SlyPilot.exe");
        // A missing SlyPilot.exe returns 2 without printing anything.
        if (!File.Exists(exe)) return 2;

        var sb = new StringBuilder();
        foreach (string a in args) {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(Quote(a));
        }

        var psi = new ProcessStartInfo(exe, sb.ToString());
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true; // don't pop up a console even when SlyPilot.exe writes to one
        psi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // With no arguments the helper starts SlyPilot.exe, does not wait, and returns 0.
        bool capture = args.Length > 0; // no arguments → just start SlyPilot.exe and leave
        psi.RedirectStandardOutput = capture;
        psi.RedirectStandardError = capture;

        using (Process p = Process.Start(psi)) {
            if (!capture) return 0;
            // stdout goes through OutStream, including the parent-console fallback. stderr goes
            // straight to this process's stderr.
            Thread toOut = Pass(p.StandardOutput.BaseStream, OutStream());
            Thread toErr = Pass(p.StandardError.BaseStream, Console.OpenStandardError());
            // Both pipes are drained on their own threads, so neither can fill up and block the
            // child before it exits.
            p.WaitForExit();
            // Joins are capped at 5 s so the exit code is returned even if a pipe stays open.
            toOut.Join(5000);
            toErr.Join(5000);
            return p.ExitCode;
        }
    }

    /// <summary>
    /// Background thread that copies until end of stream, flushing each chunk so output appears
    /// live. Any error just ends the copy.
    /// </summary>
    private static Thread Pass(Stream from, Stream to)
    {
        var t = new Thread(() => {
            try {
                byte[] buf = new byte[8192];
                int n;
                while ((n = from.Read(buf, 0, buf.Length)) > 0) {
                    to.Write(buf, 0, n);
                    to.Flush();
                }
            } catch { }
        });
        t.IsBackground = true;
        t.Start();
        return t;
    }

    // ---------- structures ----------
    [StructLayout(LayoutKind.Sequential)]
    private struct COPYDATASTRUCT
    {
        /// <summary>
        /// Must match the Win32 COPYDATASTRUCT layout. IntPtr fields keep the pointer size right in
        /// both 32- and 64-bit processes.
        /// </summary>
        public IntPtr dwData; // ULONG_PTR
        public int cbData;
        public IntPtr lpData;
    }
}
