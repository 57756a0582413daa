using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static class SlyHook
{
    private static string secret = "";
    private static string token = "";
    private static IntPtr notify = IntPtr.Zero;
    private static readonly object gate = new object();
    private static readonly Queue<long> calls = new Queue<long>();
    private static readonly Dictionary<string, Queue<long>> fails =
        new Dictionary<string, Queue<long>>();
    private static readonly Dictionary<string, long> banned =
        new Dictionary<string, long>();
    private static readonly Stopwatch clock = Stopwatch.StartNew();

    [StructLayout(LayoutKind.Sequential)]
    private struct COPYDATASTRUCT { public IntPtr dwData; public int cbData; public IntPtr lpData; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w,
        ref COPYDATASTRUCT l, uint flags, uint timeout, out IntPtr result);

    private static string Arg(string[] a, string n, string d)
    {
        // Stops one short of the end, so a flag given last without a value falls back to the
        // default.
        for (int i = 0; i < a.Length - 1; i++) if (a[i] == n) return a[i + 1];
        return d;
    }

    [STAThread]
    private static int Main(string[] a)
    {
        string mode = a.Length > 0 ? a[0].ToLowerInvariant() : "";
        try
        {
            if (mode == "test") { Console.Out.Write(SelfTest()); return 0; }
            if (mode == "post") return Post();
            if (mode == "serve") return Serve(a);
        }
        catch (Exception exc)
        {
            Console.Error.WriteLine(exc.GetType().Name + ": " + exc.Message);
            return 2;
        }
        Console.Out.WriteLine("SlyHook.exe serve --port <n> [--lan] --notify <hwnd> --parent <pid> | post | test");
        return 2;
    }

    // ===================================================================
    // Answers to the tests, all pure
    // ===================================================================

    public static bool Private(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;
        byte[] b = ip.GetAddressBytes();
        if (ip.AddressFamily == AddressFamily.InterNetwork)
            return b[0] == 10 ||
                (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                (b[0] == 192 && b[1] == 168) ||
                (b[0] == 169 && b[1] == 254);
        // (b[0] & 0xfe) == 0xfc matches the whole fc00::/7 range, so both fc and fd prefixes
        // count.
        return ip.AddressFamily == AddressFamily.InterNetworkV6 &&
            (ip.IsIPv6LinkLocal || (b[0] & 0xfe) == 0xfc);
    }

    public static bool SameSecret(string a, string b)
    {
        // An empty expected secret never matches, even against an empty given one.
        if (a == null || b == null || b.Length == 0) return false;
        byte[] x = Encoding.UTF8.GetBytes(a), y = Encoding.UTF8.GetBytes(b);
        // A length difference makes d nonzero. The loop always runs over the full length of y,
        // filling missing bytes of x with 0, so a shorter x still fails.
        int d = x.Length ^ y.Length;
        for (int i = 0; i < y.Length; i++)
            d |= (i < x.Length ? x[i] : 0) ^ y[i];
        return d == 0;
    }

    public sealed class Req
    {
        public Dictionary<string, string> H =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public int Status;
        public string Method = "", Path = "", Query = "", Body = "";
    }

    public static Req ParseHead(string head)
    {
        Req r = new Req();
        string[] lines = head.Replace("\r\n", "\n").Split('\n');
        // The method must be 3 to 7 capital letters and the target 1 to 2000 non-space chars.
        // Anything else leaves Status at 400 with the other fields empty.
        Match m = Regex.Match(lines[0], "^([A-Z]{3,7}) (\\S{1,2000}) HTTP/1\\.[01]$");
        if (!m.Success) { r.Status = 400; return r; }
        r.Method = m.Groups[1].Value;
        string target = m.Groups[2].Value;
        int q = target.IndexOf('?');
        r.Path = q < 0 ? target : target.Substring(0, q);
        r.Query = q < 0 ? "" : target.Substring(q + 1);
        // Only the first 59 header lines are read. A repeated header name keeps its last value,
        // with names matched case-insensitively.
        for (int i = 1; i < lines.Length && i < 60; i++)
        {
            int c = lines[i].IndexOf(':');
            if (c > 0) r.H[lines[i].Substring(0, c).Trim()] = lines[i].Substring(c + 1).Trim();
        }
        return r;
    }

    public static string HookName(string path)
    {
        // An optional trailing slash is allowed, and the name is lowercased, so
        // "/hook/Build-Done/" gives "build-done".
        Match m = Regex.Match(path ?? "", "^/hook/([A-Za-z0-9_-]{1,40})/?$");
        return m.Success ? m.Groups[1].Value.ToLowerInvariant() : "";
    }

    public static string QueryValue(string query, string name)
    {
        foreach (string part in (query ?? "").Split('&'))
        {
            int eq = part.IndexOf('=');
            if (eq > 0 && part.Substring(0, eq) == name)
            {
                // '+' becomes a space before unescaping. A malformed escape gives "", and only the
                // first part with a matching, case-sensitive name is used.
                try { return Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' ')); }
                catch { return ""; }
            }
        }
        return "";
    }

    public static string GivenSecret(Req r)
    {
        string v;
        // Precedence is the header, then a Bearer token, then ?key=. An empty header value falls
        // through to the next source.
        if (r.H.TryGetValue("X-SlyPilot-Secret", out v) && v != "") return v;
        if (r.H.TryGetValue("Authorization", out v) &&
            v.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return v.Substring(7).Trim();
        return QueryValue(r.Query, "key");
    }

    public static string DataOf(string body)
    {
        body = body ?? "";
        string d = body;
        // Only the first "text" string value is taken. Escapes are decoded, with \n, \r and \t
        // turned into spaces. JSON without "text" yields an empty string, and a non-JSON body
        // passes through as it is.
        Match m = Regex.Match(body, "\"text\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        if (m.Success)
            d = Regex.Replace(m.Groups[1].Value, "\\\\(u[0-9a-fA-F]{4}|.)", delegate(Match x)
            {
                string e = x.Groups[1].Value;
                if (e.Length == 5) return ((char)Convert.ToInt32(e.Substring(1), 16)).ToString();
                return e == "n" || e == "r" || e == "t" ? " " : e;
            });
        else if (body.TrimStart().StartsWith("{"))
            d = "";
        // Example: {"text":"Build 42 \"ok\"\n done"} gives Build 42 "ok"  done, keeping the double
        // space. "plain text\r\nline" gives "plain text line". The result is then cut to 500
        // chars.
        d = Regex.Replace(d, "[\\x00-\\x1F]+", " ").Trim();
        return d.Length > 500 ? d.Substring(0, 500) : d;
    }

    public static string Json(string s)
    {
        StringBuilder b = new StringBuilder("\"");
        string v = s ?? "";
        for (int i = 0; i < v.Length; i++)
        {
            char c = v[i];
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    // ===================================================================
    // The server
    // ===================================================================

    private static int Serve(string[] a)
    {
        // A non-numeric port throws, and Main turns that into exit code 2.
        int port = int.Parse(Arg(a, "--port", "0"));
        bool lan = Array.IndexOf(a, "--lan") >= 0;
        long hwnd = 0;
        long.TryParse(Arg(a, "--notify", "0"), out hwnd);
        notify = new IntPtr(hwnd);
        secret = Environment.GetEnvironmentVariable("SLY_HOOK_SECRET") ?? "";
        token = Environment.GetEnvironmentVariable("SLY_HOOK_TOKEN") ?? "";
        if (port < 1024 || port > 65535 || secret.Length < 16)
        { Console.Error.WriteLine("port 1024-65535 and a secret of 16 characters or more are needed"); return 2; }
        int parent = 0;
        int.TryParse(Arg(a, "--parent", "0"), out parent);
        if (parent > 0)
            new Thread(delegate()
            {
                // If the parent process is already gone, the exception is swallowed and the server
                // exits at once. Mono's WaitForExit returns at once for a process that is not its
                // child, so HasExited is then polled.
                try { Process p = Process.GetProcessById(parent); p.WaitForExit(); while (!p.HasExited) Thread.Sleep(1000); } catch { }
                Environment.Exit(0);
            }) { IsBackground = true }.Start();
        // Without --lan only loopback is bound. With it, a dual-mode IPv6 socket takes IPv4 and
        // IPv6 callers alike.
        TcpListener l = new TcpListener(lan ? IPAddress.IPv6Any : IPAddress.Loopback, port);
        if (lan) l.Server.DualMode = true;
        l.Start(16);
        while (true)
        {
            TcpClient c = l.AcceptTcpClient();
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try { Handle(c, lan); } catch { }
                finally { try { c.Close(); } catch { } }
            });
        }
    }

    private static void Answer(NetworkStream s, int code, string text)
    {
        string name = code == 202 ? "Accepted" : code == 404 ? "Not Found" : code == 405 ?
            "Method Not Allowed" : code == 401 ? "Unauthorized" : code == 403 ? "Forbidden" :
            code == 413 ? "Payload Too Large" : code == 400 ? "Bad Request" :
            code == 429 ? "Too Many Requests" : "Error";
        byte[] body = Encoding.UTF8.GetBytes("{\"ok\":" + (code == 202 ? "true" : "false") +
            ",\"message\":" + Json(text) + "}\n");
        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " " + name + "\r\n" +
            "Content-Type: application/json\r\nContent-Length: " + body.Length +
            "\r\nConnection: close\r\n\r\n");
        s.Write(head, 0, head.Length);
        s.Write(body, 0, body.Length);
    }

    /// <summary>
    /// Each connection carries one request; the reply is always sent with Connection: close, and
    /// Serve closes the client afterwards.
    /// </summary>
    private static void Handle(TcpClient c, bool lan)
    {
        c.ReceiveTimeout = 5000;
        c.SendTimeout = 5000;
        IPEndPoint from = (IPEndPoint)c.Client.RemoteEndPoint;
        NetworkStream s = c.GetStream();
        MemoryStream head = new MemoryStream();
        byte[] one = new byte[1];
        int crlf = 0;
        while (head.Length < 8192)
        {
            if (s.Read(one, 0, 1) <= 0) return;
            head.WriteByte(one[0]);
            // Counts consecutive line feeds, leaving the count unchanged on a carriage return, so
            // both "\r\n\r\n" and "\n\n" end the head. Any other byte resets it to zero.
            crlf = one[0] == '\n' ? crlf + 1 : one[0] == '\r' ? crlf : 0;
            if (crlf >= 2) break;
        }
        // The loop also ends with crlf below 2 when 8192 bytes arrive without a blank line.
        if (crlf < 2) { Answer(s, 413, "the head is too long"); return; }
        Req r = ParseHead(Encoding.ASCII.GetString(head.ToArray()));
        int length = 0;
        string cl;
        // A Content-Length that does not parse becomes -1. The body is then not read, and the
        // request is refused with 413, but only after the secret check.
        if (r.H.TryGetValue("Content-Length", out cl) && !int.TryParse(cl, out length))
            length = -1;
        // Only bodies of 1 to 4096 bytes are read. A larger declared length reads nothing and is
        // answered with 413 further down.
        byte[] body = new byte[length > 0 && length <= 4096 ? length : 0];
        int got = 0;
        while (got < body.Length)
        {
            int n = s.Read(body, got, body.Length - got);
            if (n <= 0) break;
            got += n;
        }
        if (!Private(from.Address))
        { Answer(s, 403, "only callers on this PC or its private network"); return; }
        string who = from.Address.ToString();
        long now = clock.ElapsedMilliseconds;
        // A banned address is refused before its call is counted. Every other call, even one that
        // later fails, uses up one of the 30 slots in the shared rolling minute.
        lock (gate)
        {
            long until;
            if (banned.TryGetValue(who, out until) && until > now)
            { Answer(s, 429, "too many wrong secrets: wait a minute"); return; }
            while (calls.Count > 0 && now - calls.Peek() > 60000) calls.Dequeue();
            if (calls.Count >= 30)
            { Answer(s, 429, "more than 30 calls a minute"); return; }
            calls.Enqueue(now);
        }
        if (r.Status == 400) { Answer(s, 400, "not an HTTP request"); return; }
        string name = HookName(r.Path);
        if (name == "") { Answer(s, 404, "the address is /hook/<name>"); return; }
        if (r.Method != "POST") { Answer(s, 405, "use POST"); return; }
        // The secret check comes before the size check, so a caller without the secret gets 401
        // rather than learning about the size limit.
        if (!SameSecret(GivenSecret(r), secret))
        {
            lock (gate)
            {
                Queue<long> bad;
                if (!fails.TryGetValue(who, out bad)) fails[who] = bad = new Queue<long>();
                while (bad.Count > 0 && now - bad.Peek() > 60000) bad.Dequeue();
                bad.Enqueue(now);
                // The fifth wrong secret within 60 seconds bans the address for 60 seconds. The
                // count is cleared so that a new ban needs five new failures.
                if (bad.Count >= 5) { banned[who] = now + 60000; bad.Clear(); }
            }
            Answer(s, 401, "no or a wrong secret");
            return;
        }
        if (length < 0 || length > 4096)
        { Answer(s, 413, "the body is 4 KB at most"); return; }
        string data = DataOf(Encoding.UTF8.GetString(body, 0, got));
        // IPv4 callers reach the dual-mode socket as IPv4-mapped IPv6 addresses, so they are
        // mapped back before the loopback test.
        bool fromLan = !IPAddress.IsLoopback(
            from.Address.IsIPv4MappedToIPv6 ? from.Address.MapToIPv4() : from.Address);
        string msg = "{\"token\":" + Json(token) + ",\"hook\":" + Json(name) +
            ",\"data\":" + Json(data) + ",\"lan\":" + (fromLan ? "1" : "0") + "}";
        if (!Hand(msg)) { Answer(s, 503, "SlyPilot did not take it"); return; }
        Answer(s, 202, "handed to SlyPilot");
    }

    // ===================================================================
    // To the PC
    // ===================================================================

    private static bool Hand(string msg)
    {
        if (notify == IntPtr.Zero) return false;
        // The string is copied as UTF-16 with a terminating null, which is why cbData counts one
        // char more than msg.Length, at two bytes per char.
        IntPtr mem = Marshal.StringToHGlobalUni(msg);
        try
        {
            COPYDATASTRUCT cds = new COPYDATASTRUCT
            {
                dwData = new IntPtr(0x534C5957),
                cbData = (msg.Length + 1) * 2,
                lpData = mem
            };
            IntPtr result;
            // 0x4A is WM_COPYDATA and flag 2 is SMTO_ABORTIFHUNG. A hung or slow window makes the
            // call return zero after at most 3 seconds.
            IntPtr sent = SendMessageTimeout(notify, 0x4A, IntPtr.Zero, ref cds,
                2, 3000, out result);
            // The window must return exactly 1 for the message to count as taken.
            return sent != IntPtr.Zero && result.ToInt64() == 1;
        }
        finally { Marshal.FreeHGlobal(mem); }
    }

    private static int Post()
    {
        string target = Environment.GetEnvironmentVariable("SLY_HOOK_URL") ?? "";
        string name = Environment.GetEnvironmentVariable("SLY_HOOK_NAME") ?? "";
        string text = Environment.GetEnvironmentVariable("SLY_HOOK_TEXT") ?? "";
        Uri uri;
        if (!Uri.TryCreate(target, UriKind.Absolute, out uri) ||
            (uri.Scheme != "http" && uri.Scheme != "https"))
        { Console.Out.WriteLine("error: not an http or https address"); return 2; }
        // Tls12 is added to the enabled protocols, not set in place of them.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest q = (HttpWebRequest)WebRequest.Create(uri);
        q.Method = "POST";
        q.Timeout = 10000;
        q.ReadWriteTimeout = 10000;
        q.ContentType = "application/json";
        q.UserAgent = "SlyPilot webhook";
        byte[] body = Encoding.UTF8.GetBytes("{\"from\":\"SlyPilot\",\"hook\":" + Json(name) +
            ",\"text\":" + Json(text) + "}");
        try
        {
            using (Stream w = q.GetRequestStream()) w.Write(body, 0, body.Length);
            using (HttpWebResponse r = (HttpWebResponse)q.GetResponse())
            {
                Console.Out.WriteLine("status " + (int)r.StatusCode);
                return 0;
            }
        }
        catch (WebException exc)
        {
            HttpWebResponse r = exc.Response as HttpWebResponse;
            // Exit code 1 means the server answered with an error status. Code 2 means there was
            // no HTTP answer at all.
            if (r != null) { Console.Out.WriteLine("status " + (int)r.StatusCode); return 1; }
            Console.Out.WriteLine("error: " + exc.Status);
            return 2;
        }
    }

    private static string SelfTest()
    {
        StringBuilder b = new StringBuilder();
        string[] ips = { "127.0.0.1", "10.1.2.3", "172.20.0.5", "172.32.0.1", "192.168.1.9",
            "8.8.8.8", "169.254.3.4", "::1", "fe80::1", "fd00::5", "2001:4860::8888",
            "::ffff:192.168.0.2" };
        foreach (string ip in ips)
            b.Append("private " + ip + " = " + (Private(IPAddress.Parse(ip)) ? 1 : 0) + "\n");
        b.Append("secret same=" + (SameSecret("abcdefghijklmnop", "abcdefghijklmnop") ? 1 : 0) +
            " other=" + (SameSecret("abcdefghijklmnoq", "abcdefghijklmnop") ? 1 : 0) +
            " short=" + (SameSecret("abc", "abcdefghijklmnop") ? 1 : 0) +
            " empty=" + (SameSecret("", "") ? 1 : 0) + "\n");
        Req r = ParseHead("POST /hook/Build-Done?key=s%20x&a=b HTTP/1.1\r\nHost: x\r\n" +
            "X-SlyPilot-Secret: zz\r\nContent-Length: 12\r\n\r\n");
        b.Append("head " + r.Method + " " + r.Path + " name=" + HookName(r.Path) +
            " secret=" + GivenSecret(r) + " key=" + QueryValue(r.Query, "key") + "\n");
        Req b2 = ParseHead("POST /hook/x HTTP/1.1\r\nAuthorization: Bearer tok123\r\n\r\n");
        b.Append("bearer " + GivenSecret(b2) + " | bad " + ParseHead("hello").Status +
            " | names " + HookName("/hook/") + "|" + HookName("/hook/a b") + "|" +
            HookName("/other/x") + "\n");
        b.Append("data " + DataOf("{\"text\":\"Build 42 \\\"ok\\\"\\n done\",\"x\":1}") + " | " +
            DataOf("plain text\r\nline") + " | " + DataOf("{\"other\":1}") + " | " +
            DataOf(new string('a', 600)).Length + "\n");
        return b.ToString();
    }
}
