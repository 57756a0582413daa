using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

// The channel to the copy of SlyPilot that is already running, and where SlyPilot
// keeps its settings and data.
//
// Two ways to reach the agent: its IPC window (WM_COPYDATA), or, when there is no
// window but the agent is running, the queue folder it publishes in its settings
// file. GetPrivateProfileString on a missing file returns the default rather than
// failing, so a missing settings file reads as "no queue".
internal static class AgentLink
{
    private const uint WM_COPYDATA = 0x4A;
    private const uint SMTO_ABORTIFHUNG = 0x2;
    // The dwData value the agent expects in WM_COPYDATA.
    private const int AGENT_ID = 1397512528;

    [StructLayout(LayoutKind.Sequential)]
    private struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }

    // ------------------------------------------------------------ where things are

    // The program's own folder, without a trailing backslash.
    public static string ExeDir
    {
        get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'); }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetPrivateProfileString(string section, string key, string def, StringBuilder buf, uint size, string file);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(ref uint length, StringBuilder name);

    [DllImport("kernel32.dll")]
    private static extern bool ProcessIdToSessionId(uint pid, out uint session);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string cls, string title);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hwnd);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenMutex(uint access, bool inherit, string name);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    // The family name of the package this process runs in, or "" outside one.
    // Looked up once.
    private static string pfn;    // null -> not looked up yet

    public static string PackageFamilyName()
    {
        // The cached value is set to "" before the lookup, so a failed lookup is cached as "not
        // packaged" and never retried.
        if (pfn != null) return pfn;
        pfn = "";
        try
        {
            uint len = 0;
            GetCurrentPackageFamilyName(ref len, null);   // the first call only asks for the length
            if (len > 0)
            {
                StringBuilder sb = new StringBuilder((int)len + 1);
                // 0 is ERROR_SUCCESS. Any other result leaves the name as "".
                if (GetCurrentPackageFamilyName(ref len, sb) == 0) pfn = sb.ToString();
            }
        }
        catch (Exception) { pfn = ""; }
        return pfn;
    }

    // Where SlyPilot keeps its settings, logs and queue. Under a package the program
    // folder is the install folder, so files have to go to LocalAppData; otherwise
    // the program folder is used.
    public static string DataDir()
    {
        // Packaged or not decides between the per-user folder and the program folder.
        if (PackageFamilyName() != "")
        {
            string la = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";
            return Path.Combine(la, "SlyPilot");
        }
        return ExeDir;
    }

    // The settings file to read the agent's own settings from.
    //
    // The file named after this machine (with anything but letters, digits, "_" and
    // "-" replaced by "_") if it exists; otherwise the shared file, or the legacy
    // file when only that one exists.
    public static string SettingsFile()
    {
        string dir = DataDir();
        string machine = Environment.GetEnvironmentVariable("COMPUTERNAME");
        if (string.IsNullOrEmpty(machine)) machine = Environment.MachineName;
        // For example, a machine named "PC.01" looks for "SlyPilot.PC_01.ini".
        machine = System.Text.RegularExpressions.Regex.Replace(machine, "[^A-Za-z0-9_-]", "_");
        string primary = Path.Combine(dir, "SlyPilot." + machine + ".ini");
        string shared = Path.Combine(dir, "SlyPilot.ini");
        string legacy = Path.Combine(dir, "VirtualDesktopSwitch.ini");
        if (File.Exists(primary)) return primary;
        // The legacy file is used only when the shared file is absent. When neither exists, the
        // shared name is still returned.
        if (!File.Exists(shared) && File.Exists(legacy)) return legacy;
        return shared;
    }

    // ------------------------------------------------------------ finding the agent

    // The agent's queue folder as its settings file names it, or "" if it names none
    // or the folder does not exist.
    public static string QueueFind()
    {
        try
        {
            StringBuilder sb = new StringBuilder(2048);
            // The default is "", so a missing file, section or key all come back as "".
            GetPrivateProfileString("IPC", "AgentQueue", "", sb, (uint)sb.Capacity, SettingsFile());
            string v = sb.ToString();
            if (v != "" && Directory.Exists(v)) return v;
        }
        catch (Exception) { }
        return "";
    }

    // The agent's IPC window; failing that, -1 when the agent is running (its
    // single-instance mutex exists) and names a queue folder, which is then kept in
    // QueueDir; otherwise zero.
    //
    // The mutex is checked before QueueFind() reads the settings file, so a queue
    // folder left behind by an agent that is no longer running is not used.
    public static IntPtr FindHost()
    {
        IntPtr w;
        // Mono has neither user32 nor kernel32: there no window and no mutex are found.
        try { w = FindWindow("AutoHotkey", "SlyPilot_IPC_Host"); } catch (TypeLoadException) { return IntPtr.Zero; }
        if (w != IntPtr.Zero) return w;
        // 0x100000 is SYNCHRONIZE access, which is enough to test whether the mutex exists. The
        // handle is closed straight away.
        IntPtr m = OpenMutex(0x100000, false, "Local\\SlyPilot_SingleInstance");
        if (m != IntPtr.Zero)
        {
            CloseHandle(m);
            string q = QueueFind();
            if (q != "")
            {
                // QueueDir outlives this call. A later call that finds the window returns a
                // positive handle, so Request then uses the window instead.
                QueueDir = q;
                return new IntPtr(-1);
            }
        }
        QueueDir = "";
        return IntPtr.Zero;
    }

    // Whether this process runs in a user session (not session 0) that has a shell
    // taskbar. SLYPILOT_MCP_NO_DESKTOP=1 makes it answer false.
    public static bool UserDesktopHere()
    {
        if (Environment.GetEnvironmentVariable("SLYPILOT_MCP_NO_DESKTOP") == "1") return false;
        uint sid = 0;
        try { ProcessIdToSessionId((uint)Process.GetCurrentProcess().Id, out sid); }
        catch (Exception) { }
        // If the session lookup fails, sid stays 0 and the answer is false.
        if (sid == 0) return false;
        return FindWindow("Shell_TrayWnd", null) != IntPtr.Zero;
    }

    // Starts SlyPilot: through the package's app entry when this process runs in a
    // package, otherwise SlyPilot.exe from the program folder.
    public static void LaunchSlyPilot()
    {
        try
        {
            string fam = PackageFamilyName();
            ProcessStartInfo psi;
            if (fam != "")
                psi = new ProcessStartInfo("explorer.exe", "\"shell:AppsFolder\\" + fam + "!SlyPilot\"");
            else psi = new ProcessStartInfo(Path.Combine(ExeDir, "SlyPilot.exe"));
            // Failures are swallowed. Callers learn whether the agent came up only by looking for
            // it again.
            psi.UseShellExecute = true;
            psi.WorkingDirectory = ExeDir;
            Process.Start(psi);
        }
        catch (Exception) { }
    }

    // ------------------------------------------------------------ plumbing

    public static bool Delivered;
    private static int seq;   // incremented per request so file names stay unique

    private static string ErrJson(string err, string msg)
    {
        return "{\"error\":\"" + err + "\",\"message\":\"" + msg + "\",\"ok\":false}";
    }

    private static string NextStamp()
    {
        seq++;
        // TickCount is cast to uint so the stamp never carries a minus sign after the counter
        // wraps. For example, tick 123456 with seq 7 gives "1234567".
        return ((uint)Environment.TickCount).ToString() + seq.ToString();
    }

    // Sends one request to the agent and waits for its reply.
    //
    // The request is the path of the reply file, a record separator (U+001E), then
    // the arguments joined by unit separators (U+001F); an argument that contains
    // either separator is refused. It is handed over as a .req file in the agent's
    // queue folder, or by WM_COPYDATA to the agent's window.
    //
    // The reply file's first line is the exit code, the rest is the answer. Returns
    // the answer, or "" when the request could not be delivered or no reply came in
    // time.
    public static string Request(IList<string> argv, IntPtr host, int timeoutMs, out int code)
    {
        // 2 is the code for "not delivered or no reply"; 1 is for a request refused here.
        code = 2;
        Delivered = false;
        foreach (string a in argv)
        {
            if (a.IndexOf((char)0x1E) >= 0 || a.IndexOf((char)0x1F) >= 0)
            {
                code = 1;
                return ErrJson("bad_argument", "An argument contains a control character (U+001E or U+001F) that SlyPilot uses between the parts of a request.");
            }
        }
        // Both IntPtr.Zero and the -1 from FindHost count as "no window". With no queue folder
        // either, the message route runs on a null handle, IsWindow fails and the request gives up
        // at once.
        bool file_q = (host.ToInt64() <= 0 && QueueDir != "");
        // On the message route the reply file goes under the temp folder.
        string qdir = file_q ? QueueDir : Path.Combine(Path.GetTempPath().TrimEnd('\\'), "SlyPilot", "agent");
        try { Directory.CreateDirectory(qdir); } catch (Exception) { }
        int pid = Process.GetCurrentProcess().Id;
        // The pid plus the stamp keeps reply names apart across processes and across requests
        // within one process.
        string reply = Path.Combine(qdir, "reply_" + pid.ToString() + "_" + NextStamp() + ".json");

        StringBuilder payload = new StringBuilder(reply);
        payload.Append((char)0x1E);            // between reply file and argv
        for (int i = 0; i < argv.Count; i++)
        {
            if (i > 0) payload.Append((char)0x1F);
            payload.Append(argv[i]);
        }
        string msg = payload.ToString();
        // The limit applies to the whole payload, including the reply path.
        if (msg.Length > 60000)
        {
            code = 1;
            return ErrJson("too_large", "The request is longer than 60000 characters. Send less text at a time.");
        }

        // File-queue mode: write the request to a temporary file, then rename it to
        // .req so the agent only ever sees a complete request.
        if (file_q)
        {
            string tmp = Path.Combine(qdir, "req_" + pid.ToString() + "_" + NextStamp() + ".tmp");
            try
            {
                File.WriteAllText(tmp, msg, new UTF8Encoding(false));
                string req = tmp.Substring(0, tmp.Length - 4) + ".req";
                // The stale .req is removed first because File.Move throws when the target exists.
                if (File.Exists(req)) File.Delete(req);
                File.Move(tmp, req);
                Delivered = true;
            }
            catch (Exception)
            {
                return "";
            }
        }
        else
        {
            // Windows message route: WM_COPYDATA to the window, retried while it exists.
            byte[] raw = System.Text.Encoding.Unicode.GetBytes(msg + "\0");
            // The text is UTF-16 with a terminating NUL, and cbData counts that NUL. Both buffers
            // are freed only after SendMessageTimeout has returned.
            IntPtr buf = Marshal.AllocHGlobal(raw.Length);
            IntPtr cds = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(COPYDATASTRUCT)));
            bool signalled = false;
            try
            {
                Marshal.Copy(raw, 0, buf, raw.Length);
                COPYDATASTRUCT cd;
                cd.dwData = (IntPtr)AGENT_ID;
                cd.cbData = raw.Length;
                cd.lpData = buf;
                Marshal.StructureToPtr(cd, cds, false);
                Stopwatch deadline = Stopwatch.StartNew();
                while (true)
                {
                    IntPtr result;
                    IntPtr r = SendMessageTimeout(host, WM_COPYDATA, IntPtr.Zero, cds, SMTO_ABORTIFHUNG, 5000, out result);
                    // Delivery counts only when the call succeeds and the agent returns nonzero. A
                    // zero result is retried like a timeout.
                    if (r != IntPtr.Zero && result != IntPtr.Zero) { signalled = true; break; }
                    // Each attempt may block for up to 5 s and the 20 s deadline is checked
                    // afterwards, so giving up can take about 25 s.
                    if (IsWindow(host) == false || deadline.ElapsedMilliseconds > 20000) break;
                    Thread.Sleep(400);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
                Marshal.FreeHGlobal(cds);
            }
            if (!signalled) return "";
            Delivered = true;
        }

        // The timeout covers waiting for the reply only, not the delivery above.
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            if (File.Exists(reply))
            {
                string content = "";
                // A file can appear before it is complete. It is re-read up to 40 times, 100 ms
                // apart, until it holds a newline, and this can run past timeoutMs.
                for (int attempt = 0; attempt < 40; attempt++)
                {
                    try
                    {
                        // The sharing flags let the file be read while the agent still has it
                        // open, or is deleting it.
                        using (FileStream fs = new FileStream(reply, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (StreamReader r = new StreamReader(fs, new UTF8Encoding(false), true))
                        {
                            content = r.ReadToEnd();
                        }
                    }
                    catch (Exception)
                    {
                        content = "";
                    }
                    if (content.IndexOf('\n') >= 0) break;
                    Thread.Sleep(100);
                }
                // The reply file is removed whether or not a whole reply was read.
                try { File.Delete(reply); } catch (Exception) { }
                int nl = content.IndexOf('\n');
                if (nl < 0) return "";
                // With a CRLF first line such as "0\r", the int parse fails, but the double parse
                // accepts the trailing \r as whitespace and still yields 0. Unreadable text gives
                // 1.
                code = SafeInt(content.Substring(0, nl), 1);
                return content.Substring(nl + 1).TrimEnd('\r', '\n');
            }
            Thread.Sleep(20);
        }
        return "";   // no reply in time
    }

    // ------------------------------------------------------------ small helpers

    // The queue folder the running agent watches, as found by FindHost(). "" when
    // none has been found.
    public static string QueueDir = "";

    // Leading and trailing space/tab trimmed; a decimal integer is taken as is, a
    // number that fits in an int is truncated, and anything else (hex, out of range,
    // text) takes the caller's fallback.
    public static int SafeInt(string v, int fallback)
    {
        if (v == null) return fallback;
        v = v.Trim(' ', '\t');
        int i;
        // The int parse accepts only an optional sign and digits, so "+5" works but "0x10" does
        // not.
        if (int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out i)) return i;
        double d;
        if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            return (d > -2147483648.0 && d < 2147483647.0) ? (int)d : fallback;
        return fallback;
    }
}
