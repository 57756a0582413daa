/*
 * Runs a named-pipe server that reports what a Windows media session is playing and presses its
 * play, pause and skip buttons. Serve takes one client at a time and reads tab-separated request
 * lines. Handle sets the app filter and routes each line either to the system session manager or
 * to a made-up in-memory player, and each answer goes back as one JSON line. For the system path,
 * Current finds the session, Read and Press query it, and Op bounds every async call. Static
 * fields hold state shared across requests: the cover folder, the app filter, the last cover
 * written and the made-up player's track and status. The test mode drives the same Handle path
 * without a pipe.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

#pragma warning disable CS0162

// A helper that tells the SLY about the PC player you are
// listening or watching with, and works its buttons.

internal static class SlyMedia {
    /// <summary>
    /// Dispatches on the first argument; anything other than "serve" or "test" prints usage and
    /// returns 2, the same code Serve returns when no pipe name is given.
    /// </summary>
    static int Main(string[] args) {
        // Environment.Exit: Mono's runtime can hang on its way out of Main while the pipe's
        // connection wait is still pending.
        if (args.Length >= 1 && args[0] == "serve") { Environment.Exit(Serve(args)); }
        if (args.Length >= 1 && args[0] == "test") { return SelfTest(args); }
        Console.WriteLine("SlyMedia.exe serve --pipe <name> [--parent <pid>] [--dir <folder>] [--sim] | test");
        return 2;
    }

    /// <summary>
    /// Set by --sim or by the self test; while true, every request is answered by the made-up
    /// player and the session manager is never touched.
    /// </summary>
    static bool sim = false;
    /// <summary>
    /// Folder for cover images; --dir replaces it and Serve creates it if it is missing.
    /// </summary>
    static string dir = Path.GetTempPath();
    /// <summary>
    /// Cover cache: the app|title|artist|album key of the last track read and the file written for
    /// it, so an unchanged track reuses the file instead of reading the thumbnail again.
    /// </summary>
    static string lastCoverKey = "";
    static string lastCoverFile = "";
    /// <summary>
    /// Lowercased app name without ".exe", taken from the current request's app= field; empty means
    /// no filter.
    /// </summary>
    static string appWant = "";
    /// <summary>
    /// State of the made-up player, kept between requests so that a "next" shows up in the
    /// following "state".
    /// </summary>
    static string simStatus = "playing";
    static int simTrack = 1;
    /// <summary>
    /// Count of failed checks in the self test.
    /// </summary>
    static int fails = 0;

    /// <summary>
    /// One snapshot of a session; its defaults (Has false, empty texts, status "stopped", zero
    /// times) are what a request gets when no session exists or a part could not be read.
    /// </summary>
    sealed class Info {
        public bool Has;
        public bool Play;
        public bool Pause;
        public bool Next;
        public bool Prev;
        public double Pos;
        public double End;
        public string App = "";
        public string Title = "";
        public string Artist = "";
        public string Album = "";
        public string Status = "stopped";
        public string Cover = "";
    }

    // ---- reading the player ----------------------------------------------

    static Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager m;

    // Waits for an answer with a limit -(a dead app must not hold us up).
    static T Op<T>(Windows.Foundation.IAsyncOperation<T> op, int ms) {
        // The event is set from the Completed callback, so the caller blocks here for at most ms
        // milliseconds; e.g. Op(x, 4000) tries to cancel the operation and throws TimeoutException
        // after four seconds.
        using (ManualResetEvent done = new ManualResetEvent(false)) {
            op.Completed = new Windows.Foundation.AsyncOperationCompletedHandler<T>((o, s) => {
                try { done.Set(); } catch { }
            });
            if (!done.WaitOne(ms)) {
                try { op.Cancel(); } catch { }
                throw new TimeoutException("a request took longer than " + ms + " ms");
            }
            // A finished but failed or cancelled operation becomes an exception carrying its
            // status, so callers only ever get results of completed calls.
            if (op.Status != Windows.Foundation.AsyncStatus.Completed) {
                throw new Exception("request " + op.Status);
            }
            return op.GetResults();
        }
    }

    // Quotes a text for JSON.
    static string J(string s) {
        if (s == null) { return "\"\""; }
        StringBuilder b = new StringBuilder("\"");
        foreach (char ch in s) {
            if (ch == '"' || ch == '\\') {
                b.Append('\\').Append(ch);
            } else if (ch < ' ') {
                b.Append("\\u").Append(((int)ch).ToString("x4"));
            } else {
                b.Append(ch);
            }
        }
        return b.Append('"').ToString();
    }

    /// <summary>
    /// The shape every failure answer shares: ok false, a short machine code and a message.
    /// </summary>
    static string Err(string code, string msg) {
        return "{\"ok\":false,\"code\":" + J(code) + ",\"err\":" + J(msg) + "}";
    }

    /// <summary>
    /// Maps the playback status enum name, compared case-insensitively, to the names the client
    /// sees: "Changing" counts as playing, "Closed" stays closed, and anything else, such as
    /// "Stopped" or "Opened", becomes "stopped".
    /// </summary>
    public static string StatusName(string winrt) {
        switch ((winrt ?? "").ToLowerInvariant()) {
            case "playing": return "playing";
            case "paused": return "paused";
            case "changing": return "playing";
            case "closed": return "closed";
        }
        return "stopped";
    }

    /// <summary>
    /// Booleans are written as bare true or false, and position and end as whole seconds via
    /// Math.Round, which rounds halves to even, e.g. 42.5 gives 42.
    /// </summary>
    static string InfoJson(Info i) {
        return "{\"ok\":true,\"has\":" + (i.Has ? "true" : "false")
            + ",\"app\":" + J(i.App)
            + ",\"title\":" + J(i.Title)
            + ",\"artist\":" + J(i.Artist)
            + ",\"album\":" + J(i.Album)
            + ",\"status\":" + J(i.Status)
            + ",\"play\":" + (i.Play ? "true" : "false")
            + ",\"pause\":" + (i.Pause ? "true" : "false")
            + ",\"next\":" + (i.Next ? "true" : "false")
            + ",\"prev\":" + (i.Prev ? "true" : "false")
            + ",\"cover\":" + J(i.Cover)
            + ",\"pos\":" + Math.Round(i.Pos)
            + ",\"end\":" + Math.Round(i.End) + "}";
    }

    // The session asked for (by app), else the current one, else any.
    static Windows.Media.Control.GlobalSystemMediaTransportControlsSession Current() {
        // The manager is requested once, with a five-second limit, and kept for all later
        // requests.
        if (m == null) {
            m = Op(Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager.RequestAsync(), 5000);
        }
        // With an app filter, only a matching session is returned, with no fallback to the current
        // one. A session matches when its id contains the filter, or the filter contains the id
        // without ".exe"; e.g. filter "spotify" matches id "spotify.exe". With no match null comes
        // back, which callers report as no player.
        if (appWant != "") {
            foreach (Windows.Media.Control.GlobalSystemMediaTransportControlsSession s in m.GetSessions()) {
                string id = (s.SourceAppUserModelId ?? "").ToLowerInvariant();
                if (id != "" && (id.Contains(appWant) || appWant.Contains(id.Replace(".exe", "")))) {
                    return s;
                }
            }
            return null;
        }
        // Without a filter, the system's current session wins, else the first listed session, else
        // null.
        Windows.Media.Control.GlobalSystemMediaTransportControlsSession cur = m.GetCurrentSession();
        if (cur != null) { return cur; }
        foreach (Windows.Media.Control.GlobalSystemMediaTransportControlsSession s in m.GetSessions()) {
            return s;
        }
        return null;
    }

    static Info Read() {
        Info info = new Info();
        Windows.Media.Control.GlobalSystemMediaTransportControlsSession s = Current();
        // With no session, the empty Info goes back with Has false.
        if (s == null) { return info; }
        info.Has = true;
        info.App = s.SourceAppUserModelId ?? "";
        // Each part is read in its own try, so a failure leaves only that part at its defaults
        // while the rest still fills in.
        try {
            Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackInfo pb = s.GetPlaybackInfo();
            info.Status = StatusName(pb.PlaybackStatus.ToString());
            Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackControls c = pb.Controls;
            info.Play = c.IsPlayEnabled;
            info.Pause = c.IsPauseEnabled;
            info.Next = c.IsNextEnabled;
            info.Prev = c.IsPreviousEnabled;
        } catch { }
        try {
            Windows.Media.Control.GlobalSystemMediaTransportControlsSessionTimelineProperties t = s.GetTimelineProperties();
            info.Pos = t.Position.TotalSeconds;
            info.End = t.EndTime.TotalSeconds;
        } catch { }
        try {
            Windows.Media.Control.GlobalSystemMediaTransportControlsSessionMediaProperties p =
                Op(s.TryGetMediaPropertiesAsync(), 4000);
            info.Title = p.Title ?? "";
            info.Artist = p.Artist ?? "";
            info.Album = p.AlbumTitle ?? "";
            string key = info.App + "|" + info.Title + "|" + info.Artist + "|" + info.Album;
            // Same track as the last read: the cover file is reused without opening the thumbnail
            // again.
            if (key == lastCoverKey) {
                info.Cover = lastCoverFile;
            } else {
                // The key is stored before the thumbnail is read, so a missing or failed thumbnail
                // is remembered as an empty cover until the key changes.
                lastCoverKey = key;
                lastCoverFile = "";
                if (p.Thumbnail != null) {
                    try {
                        Windows.Storage.Streams.IRandomAccessStreamWithContentType r =
                            Op(p.Thumbnail.OpenReadAsync(), 4000);
                        // The read is capped at 4194304 bytes (4 MiB), and a thumbnail of 100
                        // bytes or less is skipped and gives no cover.
                        uint n = (uint)Math.Min(r.Size, (ulong)4194304);
                        if (n > 100) {
                            Windows.Storage.Streams.DataReader d = new Windows.Storage.Streams.DataReader(r);
                            Op(d.LoadAsync(n), 4000);
                            byte[] buf = new byte[n];
                            d.ReadBytes(buf);
                            // The name comes from the key's hash with the sign bit masked off,
                            // written in hex, so within one run the same key always writes the
                            // same file under dir.
                            string file = Path.Combine(dir, "slymedia_cover_" + (key.GetHashCode() & int.MaxValue).ToString("x") + ".img");
                            File.WriteAllBytes(file, buf);
                            lastCoverFile = file;
                        }
                    } catch { }
                }
                info.Cover = lastCoverFile;
            }
        } catch { }
        return info;
    }

    static string Press(string verb) {
        Windows.Media.Control.GlobalSystemMediaTransportControlsSession s = Current();
        if (s == null) { return Err("no_player", "nothing is playing"); }
        // done holds what the session's Try call answered, true when the app accepted the command;
        // a verb outside the five leaves it false and still answers ok.
        bool done = false;
        try {
            switch (verb) {
                case "toggle": done = Op(s.TryTogglePlayPauseAsync(), 3000); break;
                case "play": done = Op(s.TryPlayAsync(), 3000); break;
                case "pause": done = Op(s.TryPauseAsync(), 3000); break;
                case "next": done = Op(s.TrySkipNextAsync(), 3000); break;
                case "prev": done = Op(s.TrySkipPreviousAsync(), 3000); break;
            }
        } catch (Exception e) {
            // A timeout or failed call becomes a "failed" answer carrying its message instead of
            // an exception.
            return Err("failed", e.Message);
        }
        return "{\"ok\":true,\"done\":" + (done ? "true" : "false") + "}";
    }

    // ---- the made-up player ----------------------------------------------

    static Info SimRead() {
        // Fixed answers: position 42 of 180 seconds, and every button on except Prev, which is off
        // on track 1.
        Info info = new Info {
            Has = true,
            App = "Sim Player",
            Title = "Sim Song " + simTrack,
            Artist = "Sim Artist",
            Album = "Sim Album",
            Status = simStatus,
            Play = true,
            Pause = true,
            Next = true,
            Prev = simTrack > 1,
            Pos = 42,
            End = 180
        };
        // Each track's cover is drawn once as a 96x96 PNG and reused while the file exists.
        string file = Path.Combine(dir, "slymedia_cover_sim" + simTrack + ".img");
        if (!File.Exists(file)) {
            using (Bitmap bmp = new Bitmap(96, 96)) {
                using (Graphics g = Graphics.FromImage(bmp)) {
                    // The red component is 40 + (simTrack * 30 % 180): track 2 gives 100 and track
                    // 7 gives 70, so the colours repeat every six tracks.
                    g.Clear(Color.FromArgb(40 + simTrack * 30 % 180, 90, 160));
                    g.DrawString(simTrack.ToString(), new Font("Segoe UI", 36f, FontStyle.Bold), Brushes.White, 18f, 18f);
                    bmp.Save(file, ImageFormat.Png);
                }
            }
        }
        info.Cover = file;
        return info;
    }

    static string SimPress(string verb) {
        switch (verb) {
            // Toggle flips between playing and paused, and prev stops at track 1; any other verb
            // changes nothing, and every verb answers done true.
            case "toggle": simStatus = simStatus == "playing" ? "paused" : "playing"; break;
            case "play": simStatus = "playing"; break;
            case "pause": simStatus = "paused"; break;
            case "next": simTrack++; break;
            case "prev": if (simTrack > 1) { simTrack--; } break;
        }
        return "{\"ok\":true,\"done\":true}";
    }

    // ---- the pipe ---------------------------------------------------------

    static string Handle(string[] req) {
        // req comes from splitting a line on tabs, so it always has a first element, the verb; the
        // remaining fields may carry app=.
        string verb = req[0];
        // The filter is cleared on every request so one request's app= never carries over; if
        // several app= fields come, the last wins, e.g. "app= Spotify.exe" gives "spotify".
        appWant = "";
        for (int i = 1; i < req.Length; i++) {
            if (req[i].StartsWith("app=")) {
                appWant = req[i].Substring(4).Trim().ToLowerInvariant().Replace(".exe", "");
            }
        }
        try {
            switch (verb) {
                case "state":
                    return InfoJson(sim ? SimRead() : Read());
                case "toggle":
                case "play":
                case "pause":
                case "next":
                case "prev":
                    return sim ? SimPress(verb) : Press(verb);
                // quit ends the whole process at once, without sending a reply to the client.
                case "quit":
                    Environment.Exit(0);
                    return "";
                default:
                    return Err("unknown", "unknown request " + verb);
            }
        } catch (Exception e) {
            // Any exception escaping the branches is returned as an "error" answer naming the
            // exception type, so one bad request does not end the server.
            return Err("error", e.GetType().Name + ": " + e.Message);
        }
    }

    static int Serve(string[] args) {
        string pipe = "";
        string parent = "0";
        // Options that take a value are read only when a value follows, so a trailing "--pipe" is
        // ignored; --sim is a bare flag and can appear anywhere.
        for (int i = 0; i + 1 < args.Length; i++) {
            if (args[i] == "--pipe") { pipe = args[i + 1]; }
            if (args[i] == "--parent") { parent = args[i + 1]; }
            if (args[i] == "--dir") { dir = args[i + 1]; }
        }
        foreach (string arg in args) {
            if (arg == "--sim") { sim = true; }
        }
        int parentId;
        // A missing or unparseable --parent leaves parentId at 0, which turns off the parent
        // watch.
        int.TryParse(parent, out parentId);
        if (pipe == "") { return 2; }
        try { Directory.CreateDirectory(dir); } catch { }
        // The pipe's access list grants full control to the current user.
        PipeSecurity security = new PipeSecurity();
        // Mono has no WindowsIdentity.User (nor pipe ACLs): there the pipe is served without the rule.
        try { security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow)); } catch (NotImplementedException) { security = null; }
        // The idle clock starts at launch, so a server that never gets a request also stops after
        // an hour.
        long lastRequest = Environment.TickCount;
        while (true) {
            // One instance at a time: each pass of the loop creates a pipe, serves one client
            // until it disconnects, disposes it and starts over with a fresh pipe.
            using (NamedPipeServerStream server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 8192, 8192, security)) {
                IAsyncResult wait = server.BeginWaitForConnection(null, null);
                // The connection wait is checked in one-second slices. Between them, the server
                // returns 0 when the parent process has ended or cannot be found, or when no
                // request has come for 3600000 ms (one hour).
                while (!wait.AsyncWaitHandle.WaitOne(1000)) {
                    if (parentId != 0) {
                        // Mono still finds a parent it has looked up once after it ended: ask HasExited.
                        try { if (Process.GetProcessById(parentId).HasExited) { return 0; } } catch { return 0; }
                    }
                    if (Environment.TickCount - lastRequest > 3600000L) { return 0; }
                }
                // A failed connection is dropped and a new pipe is created.
                try { server.EndWaitForConnection(wait); } catch { continue; }
                // UTF-8 without a byte order mark; AutoFlush sends each reply as soon as it is
                // written.
                StreamReader reader = new StreamReader(server, new UTF8Encoding(false));
                StreamWriter writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true };
                try {
                    string line;
                    // One request line in, one JSON line out; ReadLine returns null when the
                    // client closes, and an IOException from a broken pipe also ends this client.
                    while ((line = reader.ReadLine()) != null) {
                        lastRequest = Environment.TickCount;
                        writer.WriteLine(Handle(line.Split('\t')));
                    }
                } catch (IOException) { }
            }
        }
    }

    // ---- self test --------------------------------------------------------

    static void Check(bool ok, string what) {
        // Records a failure and keeps going, so one run reports every failed check.
        if (!ok) {
            fails++;
            Console.WriteLine("FAIL: " + what);
        }
    }

    static int SelfTest(string[] args) {
        Check(StatusName("Playing") == "playing" && StatusName("Paused") == "paused" && StatusName("Stopped") == "stopped"
            && StatusName("Closed") == "closed" && StatusName("Changing") == "playing" && StatusName("Opened") == "stopped", "status names");
        Check(J("a\"b\\c") == "\"a\\\"b\\\\c\"", "json text");
        // The made-up player runs in a fresh temp folder that is removed afterwards. Its track and
        // status persist between calls, so the checks depend on their order: toggle pauses, next
        // moves to track 2, prev returns to track 1.
        sim = true;
        dir = Path.Combine(Path.GetTempPath(), "slymedia_test_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        try {
            string state = Handle(new string[] { "state" });
            Check(state.Contains("\"has\":true") && state.Contains("\"title\":\"Sim Song 1\"") && state.Contains("\"status\":\"playing\"")
                && state.Contains("\"prev\":false"), "the made-up player plays: " + state);
            Check(Handle(new string[] { "toggle" }).Contains("\"done\":true") && Handle(new string[] { "state" }).Contains("\"status\":\"paused\""), "toggle pauses");
            Handle(new string[] { "next" });
            state = Handle(new string[] { "state" });
            Check(state.Contains("Sim Song 2") && state.Contains("\"prev\":true") && state.Contains("slymedia_cover_sim2.img"), "next goes on and has a cover of its own: " + state);
            string cover = Path.Combine(dir, "slymedia_cover_sim2.img");
            Check(File.Exists(cover) && new FileInfo(cover).Length > 100, "the cover is a picture file");
            Handle(new string[] { "prev" });
            Check(Handle(new string[] { "state" }).Contains("Sim Song 1"), "prev goes back");
            Check(Handle(new string[] { "bogus" }).Contains("unknown"), "an unknown request is refused");
        } finally {
            try { Directory.Delete(dir, true); } catch { }
        }
        // Then one real request against the system session manager must answer ok true; the exit
        // code is 1 if any check failed.
        sim = false;
        try {
            string real = Handle(new string[] { "state" });
            Check(real.StartsWith("{\"ok\":true"), "the real session manager answers: " + real);
        } catch (Exception e) {
            Check(false, "the real session manager: " + e.Message);
        }
        Console.WriteLine(fails == 0 ? "SlyMedia test: all passed" : "SlyMedia test: " + fails + " failed");
        return fails != 0 ? 1 : 0;
    }
}
