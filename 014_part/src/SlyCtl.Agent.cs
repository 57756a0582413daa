// agent channel shared: request line → queue folder (AgentQueue) or the host's WM_COPYDATA window.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// Shared request path. It holds process-wide static state (Delivered, QueueDir, the cached family
/// name and the stamp counter).
/// </summary>
internal static class AgentLink
{
    private const uint WM_COPYDATA = 0x004A;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    private const int AGENT_ID = 0x534C5950;   // "SLYP": agent request line

    // Set by Request once the request has been handed to the program (window answered or queue file written).
    public static bool Delivered;

    // The queue folder found by FindHost, "" when none.
    public static string QueueDir = "";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(
        string cls, string title);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam,
        uint flags, uint timeout, out IntPtr result);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hwnd);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenMutex(
        uint access, bool inherit, string name);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetPrivateProfileString(
        string section, string key, string def,
        StringBuilder buf, uint size, string file);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(
        ref uint length, StringBuilder name);

    [DllImport("kernel32.dll")]
    private static extern bool ProcessIdToSessionId(
        uint pid, out uint session);

    public static string ExeDir
    {
        // The trailing backslash is removed so paths built with "\\" get a single separator.
        get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'); }
    }

    private static string pfn;

    public static string PackageFamilyName()
    {
        // Cached after the first call, including "" for an unpackaged process or a failure.
        if (pfn != null) return pfn;
        pfn = "";
        try {
            uint len = 0;
            // The first call only asks for the needed length. A length of 0 leaves the name empty.
            GetCurrentPackageFamilyName(ref len, null);
            if (len > 0) {
                var name = new StringBuilder((int)len + 1);
                // 0 is ERROR_SUCCESS.
                if (GetCurrentPackageFamilyName(ref len, name) == 0)
                    pfn = name.ToString();
            }
        } catch {
            pfn = "";
        }
        return pfn;
    }

    // The settings folder of whichever form this process is: MSIX uses %LOCALAPPDATA%\SlyPilot, a classic install the exe's folder.
    public static string DataDir()
    {
        if (PackageFamilyName() != "") {
            return Path.Combine(
                Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "", "SlyPilot");
        }
        return ExeDir;
    }

    // The settings file — a per-PC name (SlyPilot.<computer>.ini) wins when present; otherwise the shared name,
    // or the legacy VirtualDesktopSwitch.ini when only that one exists.
    public static string SettingsFile()
    {
        string dir = DataDir();
        string name = Environment.GetEnvironmentVariable("COMPUTERNAME");
        if (String.IsNullOrEmpty(name)) name = Environment.MachineName;
        // Characters outside letters, digits, _ and - become "_": "DESK 1" → SlyPilot.DESK_1.ini.
        name = Regex.Replace(name, "[^A-Za-z0-9_-]", "_");
        string primary = Path.Combine(dir, "SlyPilot." + name + ".ini");
        string shared = Path.Combine(dir, "SlyPilot.ini");
        string legacy = Path.Combine(dir, "VirtualDesktopSwitch.ini");
        if (File.Exists(primary)) return primary;
        // The legacy file is used only when the shared file is missing. If neither exists, the
        // shared path is still returned and reads from it yield defaults.
        if (!File.Exists(shared) && File.Exists(legacy)) return legacy;
        return shared;
    }

    // The queue folder the program named in its settings ([IPC] AgentQueue), "" when it is not set or missing.
    public static string QueueFind()
    {
        try {
            // Values longer than the 2048-char buffer are truncated by the API.
            var buf = new StringBuilder(2048);
            GetPrivateProfileString("IPC", "AgentQueue", "",
                buf, (uint)buf.Capacity, SettingsFile());
            string p = buf.ToString();
            if (p != "" && Directory.Exists(p)) return p;
        } catch { }
        return "";
    }

    // The host window to send to, (IntPtr)(-1) for queue-only (no window, but the program's mutex is there and
    // its queue folder exists — QueueDir is set), or IntPtr.Zero when no host is running.
    public static IntPtr FindHost()
    {
        IntPtr host = FindWindow("AutoHotkey", "SlyPilot_IPC_Host");
        if (host != IntPtr.Zero) return host;
        const uint SYNCHRONIZE = 0x00100000;
        // The mutex is opened only to test that it exists, with minimal rights, and is closed at
        // once. A mutex without a queue folder still returns Zero.
        IntPtr m = OpenMutex(SYNCHRONIZE, false, "Local\\SlyPilot_SingleInstance");
        if (m != IntPtr.Zero) {
            CloseHandle(m);
            string q = QueueFind();
            // Sets QueueDir as a side effect. A later call that finds no host clears it.
            if (q != "") { QueueDir = q; return new IntPtr(-1); }
        }
        QueueDir = "";
        return IntPtr.Zero;
    }

    // True only in an interactive user session with a taskbar (and not when SLYPILOT_MCP_NO_DESKTOP=1).
    public static bool UserDesktopHere()
    {
        if (Environment.GetEnvironmentVariable("SLYPILOT_MCP_NO_DESKTOP") == "1") return false;
        uint session = 0;
        try { ProcessIdToSessionId((uint)Process.GetCurrentProcess().Id, out session); } catch { }
        // Session 0 is the services session. session also stays 0 if the call fails, which gives
        // false.
        if (session == 0) return false;
        return FindWindow("Shell_TrayWnd", null) != IntPtr.Zero;
    }

    // Starts SlyPilot: through the shell's AppsFolder when packaged, otherwise the exe next to this one.
    public static void LaunchSlyPilot()
    {
        try {
            ProcessStartInfo psi;
            string family = PackageFamilyName();
            if (family != "")
                psi = new ProcessStartInfo("explorer.exe", "\"shell:AppsFolder\\" + family + "!SlyPilot\"");
            else
                psi = new ProcessStartInfo(Path.Combine(ExeDir, "SlyPilot.exe"));
            psi.UseShellExecute = true;
            psi.WorkingDirectory = ExeDir;
            Process.Start(psi);
        } catch { }
    }

    private static string ErrJson(string err, string msg)
    {
        // Values are inserted without JSON escaping, so they must not contain quotes or
        // backslashes.
        return "{\"error\":\"" + err + "\",\"message\":\"" + msg + "\",\"ok\":false}";
    }

    private static int seq;

    private static string NextStamp()
    {
        // tick + seq (with the pid in the file name) keeps each request's files apart from other helpers'.
        seq++;
        // The uint cast avoids a minus sign once TickCount wraps. Tick 123456 and seq 7 give
        // "1234567".
        return ((uint)Environment.TickCount).ToString() + seq.ToString();
    }

    // ---------- one agent request: request line through WM_COPYDATA(AGENT_ID) to the host window, or as a .req file
    // into the queue folder; the answer comes back in reply_<pid>_<stamp>.json (first line = exit code, then the text).
    // Returns "" when nothing was delivered or no reply arrived within timeoutMs. ----------
    public static string Request(System.Collections.Generic.IList<string> argv, IntPtr host, int timeoutMs, out int code)
    {
        code = 2;
        Delivered = false;
        // Checked here too because Request is public. This error JSON is non-empty, so callers
        // treat it as a reply with code 1.
        foreach (string chk in argv)
            if (chk.IndexOf('\x1E') >= 0 || chk.IndexOf('\x1F') >= 0) {
                code = 1;
                return ErrJson("bad_argument", "An argument contains a control character (U+001E or U+001F) that SlyPilot uses between the parts of a request.");
            }
        // No host window: send through the queue folder SlyPilot named ([IPC] AgentQueue). Otherwise replies go to TEMP.
        bool useQueue = host.ToInt64() <= 0 && QueueDir != "";
        string dir = useQueue ? QueueDir : Path.Combine(Path.GetTempPath().TrimEnd('\\'), "SlyPilot\\agent");
        // Errors are ignored here. A folder that cannot be made shows up later as no reply.
        try { Directory.CreateDirectory(dir); } catch { }
        int pid = Process.GetCurrentProcess().Id;
        string replyPath = dir + "\\reply_" + pid + "_" + NextStamp() + ".json";
        // Line format: replyPath, U+001E, then the arguments joined by U+001F, e.g.
        // reply_4120_1234567.json.
        var sb = new StringBuilder(replyPath); // reply path is field 0 of the request line
        sb.Append('\x1E');
        for (int j = 0; j < argv.Count; j++) {
            if (j > 0) sb.Append('\x1F');
            sb.Append(argv[j]);
        }
        string line = sb.ToString();
        if (line.Length > 60000) {
            code = 1;
            return ErrJson("too_large", "The request is longer than 60000 characters. Send less text at a time.");
        }

        if (useQueue) {
            // .tmp then .req — the host only picks up finished files.
            string tmp = dir + "\\req_" + pid + "_" + NextStamp() + ".tmp";
            try {
                File.WriteAllText(tmp, line, new UTF8Encoding(false));
                string req = tmp.Substring(0, tmp.Length - 4) + ".req";
                // File.Move fails when the target exists, so a leftover .req of the same name is
                // removed first.
                if (File.Exists(req)) File.Delete(req);
                File.Move(tmp, req);
                Delivered = true;
            } catch {
                return "";
            }
        } else {
            byte[] payload = Encoding.Unicode.GetBytes(line + "\0");
            IntPtr lpData = Marshal.AllocHGlobal(payload.Length);
            IntPtr cds = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(COPYDATASTRUCT)));
            bool delivered = false;
            try {
                Marshal.Copy(payload, 0, lpData, payload.Length);
                var cd = new COPYDATASTRUCT {
                    dwData = (IntPtr)AGENT_ID,
                    cbData = payload.Length,
                    lpData = lpData
                };
                Marshal.StructureToPtr(cd, cds, false);
                // A modal dialog can stall the host's message loop: retry 5 s sends for up to ~20 s while the window lives.
                System.Diagnostics.Stopwatch dw = System.Diagnostics.Stopwatch.StartNew();
                while (true) {
                    IntPtr reply;
                    IntPtr ok = SendMessageTimeout(host, WM_COPYDATA, IntPtr.Zero, cds,
                        SMTO_ABORTIFHUNG, 5000, out reply);
                    // Any nonzero reply counts here, unlike the slot path, which needs exactly 1.
                    if (ok != IntPtr.Zero && reply != IntPtr.Zero) { delivered = true; break; }
                    if (!IsWindow(host)) break;                    // the host is really gone
                    // A last send can start just before 20 s, so delivery may take about 25 s.
                    if (dw.ElapsedMilliseconds > 20000) break;
                    Thread.Sleep(400);
                }
            } finally {
                Marshal.FreeHGlobal(lpData);
                Marshal.FreeHGlobal(cds);
            }
            if (!delivered) return "";
            Delivered = true;
        }

        // Wait for the reply file; its first line is the exit code, the rest is the answer.
        System.Diagnostics.Stopwatch rw = System.Diagnostics.Stopwatch.StartNew();
        // This wait starts only after delivery, so the total time is delivery time plus timeoutMs.
        while (rw.ElapsedMilliseconds < timeoutMs) {
            if (File.Exists(replyPath)) {
                string text = "";
                // Up to 40 reads 100 ms apart (about 4 s). The share flags let the host still be
                // writing or deleting the file.
                for (int tries = 0; tries < 40; tries++) {
                    try {
                        using (var fs = new FileStream(replyPath, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete))
                        using (var rd = new StreamReader(fs, new UTF8Encoding(false), true))
                            text = rd.ReadToEnd();
                    } catch {
                        text = "";
                    }
                    if (text.IndexOf('\n') >= 0) break; // the code line is complete
                    Thread.Sleep(100);
                }
                // The file is deleted even when it stayed incomplete, and that case returns "".
                try { File.Delete(replyPath); } catch { }
                int nl = text.IndexOf('\n');
                if (nl < 0) return "";
                // An unparsable code line gives 1. A CRLF line "0\r" fails the int parse but
                // parses as double 0, giving 0.
                code = SafeInt(text.Substring(0, nl), 1);
                // An empty body here becomes "", which callers read as no reply.
                return text.Substring(nl + 1).TrimEnd(new char[] { '\r', '\n' });
            }
            Thread.Sleep(20);
        }
        return "";
    }

    public static int SafeInt(string v, int fallback)
    {
        if (v == null) return fallback;
        v = v.Trim(new char[] { ' ', '\t' });
        int n;
        // "12" → 12, "2.9" → 2 (truncated toward zero), "1e3" → 1000, "abc" or null → fallback.
        if (int.TryParse(v, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out n)) return n;
        double d;
        if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)
            && d > -2147483648.0 && d < 2147483647.0) return (int)d;
        return fallback;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }
}
