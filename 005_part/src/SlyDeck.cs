// SlyDeck.exe, the Stream Deck plugin for SlyPilot. Stream Deck starts it and talks to it over a
// plain WebSocket, which .NET's ClientWebSocket speaks with nothing of our own.
//
// Dictation and the hello go to the core's message window as WM_COPYDATA, and the core sends its
// state back the same way to our own message window. Buttons that just do something run the core
// with "/say ...".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class SlyDeck
{
    // ---- message to the core ----------------------------------------------
    const int TAG = 0x534C5944;        // "SLYD"
    const string P = "com.slypilot.deck.";

    [StructLayout(LayoutKind.Sequential)]
    struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindow(string cls, string title);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w,
        ref COPYDATASTRUCT l, uint flags, uint timeout, out IntPtr result);

    static readonly JavaScriptSerializer Js = new JavaScriptSerializer();

    static ClientWebSocket ws;
    static Link link;
    static Dictionary<string, object> state;               // what the core last told us

    static string Arg(string[] a, string n)
    {
        // Stops one short of the end so a trailing flag with no value reads as missing.
        for (int i = 0; i < a.Length - 1; i++)
            if (a[i] == n) return a[i + 1];
        return "";
    }

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "test")
        {
            Console.Out.Write(SelfTest());
            return 0;
        }
        string port = Arg(args, "-port"), uuid = Arg(args, "-pluginUUID"),
               reg = Arg(args, "-registerEvent");
        if (port == "" || uuid == "" || reg == "")
        {
            Console.Out.WriteLine("SlyDeck.exe is started by Stream Deck (-port -pluginUUID "
                + "-registerEvent -info) | test");
            return 2;
        }

        // The message window needs a message loop of its own, the main thread stays free for the
        // socket.
        var ui = new Thread(delegate () { link = new Link(); Application.Run(); });
        ui.IsBackground = true;
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Waits at most 50 × 20 ms = 1 s for the window. If it is not up by then, Hello simply
        // skips until it is.
        for (int i = 0; i < 50 && link == null; i++) Thread.Sleep(20);

        // Say hello to the core every ten seconds, so it knows where to send its state
        var poll = new System.Threading.Timer(delegate { Hello(); }, null, 300, 10000);
        // A failed connect or a dropped socket ends the plugin quietly; the background UI thread
        // dies with the process.
        try { Run(port, uuid, reg).Wait(); } catch { }
        // Keeps the timer reachable while Run blocks; an unreferenced Timer can be collected and
        // stop firing.
        GC.KeepAlive(poll);
        return 0;
    }

    static async Task Run(string port, string uuid, string reg)
    {
        ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port), CancellationToken.None);
        Send(new Dictionary<string, object> { { "event", reg }, { "uuid", uuid } });

        var buf = new byte[65536];
        var msg = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buf),
                CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) break;
            // Frames are gathered until EndOfMessage, so events larger than the 64 KiB buffer
            // still arrive whole.
            msg.Write(buf, 0, r.Count);
            if (!r.EndOfMessage) continue;
            string text = Encoding.UTF8.GetString(msg.ToArray());
            // Reset for the next message.
            msg.SetLength(0);
            // A bad event is dropped without ending the receive loop.
            try { OnEvent(Js.Deserialize<Dictionary<string, object>>(text)); }
            catch { }
        }
    }

    static readonly object sendGate = new object();
    static void Send(Dictionary<string, object> m)
    {
        // One snapshot, so the state check and the send use the same socket.
        ClientWebSocket s = ws;
        if (s == null || s.State != WebSocketState.Open) return;
        byte[] b = Encoding.UTF8.GetBytes(Js.Serialize(m));
        // The poll and a key event can talk at once, the socket wants one at a time
        lock (sendGate)
            try
            {
                // Waits at most 3 s per message; a failed or stuck send is swallowed, and the lock
                // is then released.
                s.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true,
                    CancellationToken.None).Wait(3000);
            }
            catch { }
    }

    // Keys the plugin is showing, by context, and the settings of what each one does
    sealed class Key
    {
        public string Action = "";
        public Dictionary<string, object> Settings = new Dictionary<string, object>();
        /// <summary>
        /// A null Title and a State of -1 mean "not sent yet", which forces the next Paint to send
        /// both.
        /// </summary>
        public string Title;                              // last title sent, to not repeat one
        public int State = -1;
    }
    static readonly Dictionary<string, Key> keys = new Dictionary<string, Key>();
    static readonly object keyGate = new object();

    static string Str(Dictionary<string, object> d, string k)
    {
        object v;
        return (d != null && d.TryGetValue(k, out v) && v != null)
            ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
    }

    static Dictionary<string, object> Sub(Dictionary<string, object> d, string k)
    {
        object v;
        return (d != null && d.TryGetValue(k, out v)) ? v as Dictionary<string, object> : null;
    }

    static void OnEvent(Dictionary<string, object> m)
    {
        string ev = Str(m, "event");
        string ctx = Str(m, "context");
        string action = Str(m, "action");
        Dictionary<string, object> payload = Sub(m, "payload");
        Dictionary<string, object> settings = Sub(payload, "settings")
            ?? new Dictionary<string, object>();

        if (ev == "willAppear" || ev == "didReceiveSettings")
        {
            lock (keyGate)
            {
                Key k;
                if (!keys.TryGetValue(ctx, out k)) keys[ctx] = k = new Key();
                // New settings reset what was sent, so the tile is fully redrawn.
                k.Action = action; k.Settings = settings; k.Title = null; k.State = -1;
            }
            Paint();
        }
        else if (ev == "willDisappear")
        {
            lock (keyGate) keys.Remove(ctx);
        }
        else if (ev == "keyDown")
        {
            Press(action, ctx, settings, true);
        }
        else if (ev == "keyUp")
        {
            Press(action, ctx, settings, false);
        }
    }

    // ---- pressing ---------------------------------------------------------
    static void Press(string action, string ctx, Dictionary<string, object> s, bool down)
    {
        // Actions outside our prefix are kept whole and match no case below.
        string a = action.StartsWith(P) ? action.Substring(P.Length) : action;

        // Dictation is the only one with two ends, a hold
        if (a == "dictate")
        {
            // Sends down=1 on press and down=0 on release. The key alerts if the core's window is
            // missing or does not answer 1.
            if (!Core("{\"op\":\"dict\",\"down\":" + (down ? 1 : 0) + "}")) Alert(ctx);
            return;
        }
        // Every other action fires on press only.
        if (!down) return;

        string phrase = "";
        switch (a)
        {
            case "command":     phrase = Str(s, "phrase").Trim(); break;
            case "desktop":     phrase = "go to desktop " + DeskN(s); break;
            case "next":        phrase = "next desktop"; break;
            case "previous":    phrase = "previous desktop"; break;
            case "mic":         phrase = "toggle microphone"; break;
            case "nextevent":   phrase = "open calendar"; break;
        }
        // An unknown action or an empty command phrase alerts and runs nothing.
        if (phrase == "") { Alert(ctx); return; }
        if (Say(phrase))
            Send(new Dictionary<string, object> { { "event", "showOk" }, { "context", ctx } });
        else
            Alert(ctx);
    }

    static void Alert(string ctx)
    {
        Send(new Dictionary<string, object> { { "event", "showAlert" }, { "context", ctx } });
    }

    // ---- looks ------------------------------------------------------------
    // Each button is what it is, never what it was moments ago. The state the core
    // sends is only used to choose the wording and the key state.
    public static void Look(string action, Dictionary<string, object> settings,
                            Dictionary<string, object> st, out string title, out int stateNo)
    {
        title = null; stateNo = -1;
        // Without state the outputs stay null and -1, and Paint sends nothing for this key.
        if (st == null) return;
        string a = action.StartsWith(P) ? action.Substring(P.Length) : action;
        int now = 0, n = 0;
        // Missing or non-numeric fields leave 0, which the next and previous keys treat as
        // unknown.
        int.TryParse(Str(st, "desktop"), out now);
        int.TryParse(Str(st, "count"), out n);
        switch (a)
        {
            case "desktop":
            {
                int k = DeskN(settings);
                string nm = "";
                object nv;
                if (st.TryGetValue("names", out nv) && nv is ArrayList)
                {
                    ArrayList names = (ArrayList)nv;
                    // DeskN keeps k at 1 or more. With names ["Mail","Code and builds",""], k = 3
                    // gets "" and k = 9 is past the end; both fall back to "Desktop k".
                    if (k <= names.Count) nm = Convert.ToString(names[k - 1]);
                }
                title = nm != "" ? nm : "Desktop " + k;
                // Cut to 14 chars: "Code and builds" (15) becomes "Code and buil.".
                if (title.Length > 14) title = title.Substring(0, 13) + ".";
                stateNo = (now == k) ? 1 : 0;
                break;
            }
            case "next": case "previous":
                // Shows e.g. "2 / 3". With no title and stateNo left at -1, the key is left as it
                // was.
                if (now <= 0 || n <= 0) return;
                title = now + " / " + n;
                break;
            case "mic":
            {
                string m = Str(st, "mic");
                stateNo = (m == "1") ? 1 : 0;
                // "1" means muted (state 1) and "0" means live. Anything else, including -1 or no
                // field, shows "No mic".
                title = (m == "1") ? "Muted" : (m == "0") ? "Live" : "No mic";
                break;
            }
            case "dictate":
            {
                string d = Str(st, "dict");
                // Dictation has no title, only the state.
                stateNo = (d == "recording") ? 1 : 0;
                break;
            }
            case "nextevent":
            {
                string nt = Str(st, "next"), nl = Str(st, "nexttitle");
                // Any nextin of 10 or less counts as soon, negatives included.
                int nin; bool soon = int.TryParse(Str(st, "nextin"), out nin) && nin <= 10;
                // "Standup with the whole team" becomes "Standup with.", trimmed before the
                // period.
                if (nl.Length > 14) nl = nl.Substring(0, 13).TrimEnd() + ".";
                title = nt != "" ? nt + "\n" + nl : (nl != "" ? nl : "No events");
                // The highlight needs both a time and soon.
                stateNo = (nt != "" && soon) ? 1 : 0;
                break;
            }
        }
    }

    // A command key shows its phrase, cut to fit the tile
    public static string ShortPhrase(string p)
    {
        p = (p ?? "").Trim();
        // Same 14-char rule: "snap the window to the left half" becomes "snap the wind.".
        return p.Length <= 14 ? p : p.Substring(0, 13) + ".";
    }

    static void Paint()
    {
        // One snapshot, since the link thread can replace state mid-paint.
        Dictionary<string, object> st = state;
        var sends = new List<Dictionary<string, object>>();
        lock (keyGate)
        {
            foreach (KeyValuePair<string, Key> p in keys)
            {
                string title; int stateNo;
                Look(p.Value.Action, p.Value.Settings, st, out title, out stateNo);

                // Look gives no title for command keys. The phrase is sent once after each appear
                // or settings change.
                if (p.Value.Action == P + "command" && p.Value.Title == null)
                    title = ShortPhrase(Str(p.Value.Settings, "phrase"));

                // Only changes are sent.
                if (title != null && title != p.Value.Title)
                {
                    p.Value.Title = title;
                    sends.Add(new Dictionary<string, object> {
                        { "event", "setTitle" }, { "context", p.Key },
                        { "payload", new Dictionary<string, object> { { "title", title } } } });
                }
                if (stateNo >= 0 && stateNo != p.Value.State)
                {
                    p.Value.State = stateNo;
                    sends.Add(new Dictionary<string, object> {
                        { "event", "setState" }, { "context", p.Key },
                        { "payload", new Dictionary<string, object> { { "state", stateNo } } } });
                }
            }
        }
        // Sent after the lock is released so slow socket writes do not block key events.
        foreach (Dictionary<string, object> m in sends) Send(m);
    }

    public static int DeskN(Dictionary<string, object> s)
    {
        int n;
        // Accepts 1 to 50. Missing or out-of-range values give 1.
        return int.TryParse(Str(s, "n"), out n) && n >= 1 && n <= 50 ? n : 1;
    }

    // ---- SlyPilot ---------------------------------------------------------
    // Where SlyPilot lives: the environment names it, or a running SlyPilot shows it
    static string SlyDir()
    {
        string env = Environment.GetEnvironmentVariable("SLYDECK_SLYPILOT") ?? "";
        // The variable must name an existing file; its folder is used.
        if (env != "" && File.Exists(env)) return Path.GetDirectoryName(env);
        foreach (Process p in Process.GetProcessesByName("SlyPilot"))
        {
            try
            {
                // MainModule can throw for some processes; those are skipped.
                string exe = p.MainModule.FileName;
                if (File.Exists(exe)) return Path.GetDirectoryName(exe);
            }
            catch { }
        }
        return "";
    }

    // Phrases go to the core through its command line
    static bool Say(string phrase)
    {
        string dir = SlyDir();
        if (dir == "") return false;
        string ctl = File.Exists(Path.Combine(dir, "SlyCtl.exe"))
            ? Path.Combine(dir, "SlyCtl.exe") : Path.Combine(dir, "SlyPilot.exe");
        try
        {
            // Quotes are stripped so the phrase stays one quoted argument.
            var si = new ProcessStartInfo(ctl, "/say \"" + phrase.Replace("\"", "") + "\"")
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = dir };
            // Does not wait for exit, so true means started, not that the command worked.
            using (Process.Start(si)) { }
            return true;
        }
        catch { return false; }
    }

    // Dictation and the hello go to the core's message window as WM_COPYDATA
    static bool Core(string json)
    {
        IntPtr h;
        // Mono has no user32: there the core's window is not found.
        try { h = FindWindow("AutoHotkey", "SlyPilot_IPC_Host"); } catch (TypeLoadException) { return false; }
        if (h == IntPtr.Zero) return false;
        IntPtr m = Marshal.StringToHGlobalUni(json);
        try
        {
            // cbData counts UTF-16 bytes including the terminating null, so "{}" (2 chars) gives 6
            // bytes; the receiving side in WndProc undoes exactly this.
            var d = new COPYDATASTRUCT { dwData = new IntPtr(TAG), cbData = (json.Length + 1) * 2,
                                         lpData = m };
            IntPtr r;
            // 74 is WM_COPYDATA and flag 2 is SMTO_ABORTIFHUNG, so a hung core costs at most 2 s.
            // Success needs both the call to return and the core to answer 1.
            return SendMessageTimeout(h, 74, IntPtr.Zero, ref d, 2, 2000, out r) != IntPtr.Zero
                && r.ToInt64() == 1;
        }
        finally { Marshal.FreeHGlobal(m); }
    }

    // Tells the core where to send its state
    static void Hello()
    {
        Link l = link;
        if (l != null)
            Core("{\"op\":\"hello\",\"hwnd\":" + l.Handle.ToInt64() + "}");
    }

    // ---- link -------------------------------------------------------------
    sealed class Link : NativeWindow
    {
        public Link()
        {
            CreateHandle(new CreateParams { Caption = "SlyPilot Deck Link" });
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 74)
            {
                var d = (COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));
                // Only copies carrying our tag and a sane size are taken; anything else goes to
                // the default handling and gets no result of 1.
                if (d.dwData.ToInt64() == TAG && d.cbData > 2 && d.cbData < 65536)
                {
                    // Reverses the sender's length: 6 bytes gives 6 / 2 - 1 = 2 chars, dropping
                    // the null. The cbData > 2 check guarantees at least one char.
                    string text = Marshal.PtrToStringUni(d.lpData, d.cbData / 2 - 1);
                    // If the JSON does not parse, the previous state stays and the keys are
                    // repainted from it.
                    try { state = Js.Deserialize<Dictionary<string, object>>(text); }
                    catch { }
                    // Painting sends over the socket and may wait up to 3 s per message, so it
                    // runs off this thread; the core's SendMessageTimeout gets its answer without
                    // waiting on Stream Deck.
                    ThreadPool.QueueUserWorkItem(delegate { Paint(); });
                    // A result of 1 is what Core checks on the other end as "handled".
                    m.Result = new IntPtr(1);
                    return;
                }
            }
            base.WndProc(ref m);
        }
    }

    // ---- self test --------------------------------------------------------
    // The whole lookup, no Stream Deck and no SlyPilot
    static string SelfTest()
    {
        var sb = new StringBuilder();
        var st = Js.Deserialize<Dictionary<string, object>>(
            "{\"desktop\":2,\"count\":3,\"names\":[\"Mail\",\"Code and builds\",\"\"],"
            + "\"mic\":1,\"dict\":\"recording\",\"next\":\"11:00\","
            + "\"nexttitle\":\"Standup with the whole team\",\"nextin\":5}");
        string[] cases = { "desktop|1", "desktop|2", "desktop|3", "desktop|9",
                           "next|", "previous|", "mic|", "dictate|", "command|",
                           "nextevent|" };
        foreach (string c in cases)
        {
            string[] p = c.Split('|');
            var s = new Dictionary<string, object>();
            // An empty n leaves settings without "n", testing DeskN's fallback to 1.
            if (p[1] != "") s["n"] = p[1];
            string title; int stateNo;
            Look(P + p[0], s, st, out title, out stateNo);
            sb.Append(p[0]).Append(p[1] != "" ? " " + p[1] : "").Append(" = [")
              .Append((title ?? "-").Replace('\n', '/')).Append("] ").Append(stateNo).Append('\n');
        }
        // Before the core has said anything
        var cold = Js.Deserialize<Dictionary<string, object>>(
            "{\"desktop\":1,\"count\":1,\"names\":[],\"mic\":-1,\"dict\":\"ready\"}");
        string t; int s2;
        Look(P + "mic", null, cold, out t, out s2);
        sb.Append("no mic = [").Append(t).Append("] ").Append(s2).Append('\n');
        Look(P + "dictate", null, cold, out t, out s2);
        sb.Append("dictate ready = ").Append(s2).Append('\n');

        // No events ahead
        var none = Js.Deserialize<Dictionary<string, object>>(
            "{\"desktop\":1,\"count\":1,\"names\":[],\"next\":\"\",\"nexttitle\":\"\",\"nextin\":0}");
        Look(P + "nextevent", null, none, out t, out s2);
        sb.Append("no events = [").Append(t).Append("] ").Append(s2).Append('\n');
        // And a button with no state at all
        string t3; int s3;
        Look(P + "desktop", null, null, out t3, out s3);
        sb.Append("no state = [").Append(t3 ?? "-").Append("] ").Append(s3).Append('\n');
        sb.Append("phrase = [").Append(ShortPhrase("snap the window to the left half"))
          .Append("]\n");
        return sb.ToString();
    }
}
