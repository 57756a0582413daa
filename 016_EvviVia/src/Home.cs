/*
 * Runs an external bridge engine process for a panel and turns the panel's commands and the
 * engine's output into each other. Handle checks each command dictionary and either acts itself
 * (start, stop, reset, forget, status) or writes one text line to the engine's standard input.
 * StartEngine picks a network interface, loads or creates the bridge identity, writes engine.cfg
 * and launches the engine. Two background threads then read its output: event lines become UI
 * events through Emit, and error lines go to the logs. The process, its input stream, the wanted
 * and stopping flags and the last events sent are shared under gate. Network changes, resume from
 * sleep and unexpected exits each lead to a stop and a fresh start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// Home.cs - the Home Link side of NorveLia: keeps the Matter bridge engine running so apps
// (Google Home, Apple Home, Amazon Alexa) can see the home and switch what is in it.
//
// The engine bridges these device kinds:
//   switch, button, level, speaker, occupancy
//
// PC side. The engine reports its QR code, so the panel shows that, chooses the
// interface it listens on, and remembers who paired.
internal class Home
{
    /// <summary>
    /// Always a full path. It holds the store folder, home.ini, engine.cfg, engine.log and
    /// pair.png.
    /// </summary>
    readonly string dir;
    readonly string engineExe;
    /// <summary>
    /// Guards engine, engineIn, wanted, stopping, devices, net and the last events. StartEngine and
    /// StopEngine expect the caller to hold it.
    /// </summary>
    readonly object gate = new object();

    /// <summary>
    /// Used as RUST_LOG when detail is on; otherwise the engine logs only at warn level.
    /// </summary>
    const string DetailFilter = "info,rs_matter::transport=debug,rs_matter::sc=debug";

    /// <summary>
    /// Both are null while no engine runs, which is how WriteEngine and Status tell that it is
    /// stopped.
    /// </summary>
    Process engine;
    Stream engineIn;
    bool wanted;              // the person wants the Matter side running
    bool stopping;            // the engine is being stopped on purpose
    string label = "SlyPilot";
    /// <summary>
    /// The checked device list from the last start, each entry with ep, kind, uid and name; it is
    /// written into engine.cfg.
    /// </summary>
    List<Dictionary<string, object>> devices = new List<Dictionary<string, object>>();
    NetInfo net;
    /// <summary>
    /// UTC times of unexpected exits, pruned to the last ten minutes by OnEngineExit.
    /// </summary>
    readonly List<DateTime> crashes = new List<DateTime>();
    /// <summary>
    /// Filled from fabric lines until fabricsDue entries have arrived.
    /// </summary>
    readonly List<Dictionary<string, object>> fabrics = new List<Dictionary<string, object>>();
    /// <summary>
    /// The latest event of each kind, kept so Status can send them again to a panel that redraws.
    /// </summary>
    Dictionary<string, object> lastPair, lastEngine, lastApps, lastPairing;
    /// <summary>
    /// The count given by the last fabrics line. SendApps sets it back to zero, so stray fabric
    /// lines are ignored.
    /// </summary>
    int fabricsDue;
    Timer netTimer;
    /// <summary>
    /// Volatile because the power event sets it on another thread; NetChanged reads and clears it
    /// under gate.
    /// </summary>
    volatile bool resumed;
    readonly object logGate = new object();
    bool detail;                   // verbose engine logging, chosen at start
    /// <summary>
    /// logLines counts engine log writes, and every 2000th write checks the file size. proLines
    /// caps the stderr warnings copied to the user log at 200 per engine start.
    /// </summary>
    int logLines, proLines;
    /// <summary>
    /// secretPass is set in StartEngine and the other two on each ready line; Scrub replaces all
    /// three.
    /// </summary>
    string secretPass = "", secretCode = "", secretQr = ""; // never written to the user log

    // Sends one event (a dictionary) to the UI.
    public Action<Dictionary<string, object>> Emit = _ => { };

    /// <summary>
    /// Network address, network availability and resume events all go through NetChangedSoon, which
    /// delays and merges them.
    /// </summary>
    public Home(string dir, string engineExe)
    {
        // A full path, since the engine is handed paths inside this folder while it runs in it.
        this.dir = Path.GetFullPath(dir);
        this.engineExe = engineExe;
        NetworkChange.NetworkAddressChanged += delegate { NetChangedSoon(); };
        NetworkChange.NetworkAvailabilityChanged += delegate { NetChangedSoon(); };
        // After resume the adapter often keeps its old address or takes a few seconds to get
        // a new one, so this forces a restart even when the first address still looks usable.
        Microsoft.Win32.SystemEvents.PowerModeChanged += delegate(object s, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                EvviVia.Log.Line("home: resumed from sleep");
                resumed = true;
                NetChangedSoon();
            }
        };
    }

    // =====================================================================
    // Commands from the panel
    // =====================================================================
    public void Handle(Dictionary<string, object> c)
    {
        // Every failure, including the ArgumentException thrown while checking input, ends here as
        // an error event instead of reaching the caller.
        try
        {
            switch (Str(c, "c"))
            {
                case "start": Start(c); break;
                // Each of these becomes one engine line, e.g. {c:"state", ep:3, on:true} is
                // written as "state 3 1". A missing ep is sent as -1.
                case "state": WriteEngine("state " + Int(c, "ep") + " " + (Bool(c, "on") ? 1 : 0)); break;
                // The percentage is clamped, so pct 140 is written as "level 5 100" and -3 as 0.
                case "level": WriteEngine("level " + Int(c, "ep") + " " + Math.Max(0, Math.Min(100, Int(c, "pct")))); break;
                case "sense": WriteEngine("sense " + Int(c, "ep") + " " + (Bool(c, "on") ? 1 : 0)); break;
                case "reachable": WriteEngine("reachable " + Int(c, "ep") + " " + (Bool(c, "on") ? 1 : 0)); break;
                case "stop":
                    // A running engine reports its own end (OnEngineExit); one that was not
                    // running is reported here.
                    bool ran;
                    // ran is read before StopEngine clears engine.
                    lock (gate) { wanted = false; ran = engine != null; StopEngine(); }
                    if (!ran) SendEngine("stopped", "");
                    break;
                case "reset": Reset(); break;
                case "open": WriteEngine("open"); break;
                case "forget": Forget(Int(c, "idx")); break;
                case "status": Status(); break;
                // Takes the same path as a real resume.
                case "resume-test": resumed = true; NetChangedSoon(); break;
                default: Emit(Obj("e", "error", "why", "unknown command")); break;
            }
        }
        catch (Exception e)
        {
            EvviVia.Log.Line("home: command failed (" + e.GetType().Name + " " + e.Message + ")");
            Emit(Obj("e", "error", "why", e.Message));
        }
    }

    // Starts the bridge with the chosen devices.
    void Start(Dictionary<string, object> c)
    {
        var devs = new List<Dictionary<string, object>>();
        var used = new HashSet<int>();
        // A missing devices entry, or one that is not enumerable, gives an empty device list.
        var list = c.ContainsKey("devices") ? c["devices"] as System.Collections.IEnumerable : null;
        if (list != null) foreach (var raw in list)
        {
            // Entries that are not dictionaries are skipped without error.
            var d = raw as Dictionary<string, object>;
            if (d == null) continue;
            int ep = Int(d, "ep");
            string kind = Str(d, "kind");
            // Endpoints must lie from 2 to 250 and be unique. used.Add returns false on a repeat,
            // and the exception then rejects the whole start before any state changes.
            if (ep < 2 || ep > 250 || !used.Add(ep))
                throw new ArgumentException("device endpoint " + ep + " is not allowed or twice");
            if (kind != "switch" && kind != "button" && kind != "level" && kind != "speaker" &&
                kind != "occupancy") throw new ArgumentException("unknown device kind " + kind);
            // The pipe is removed because engine.cfg separates the fields of a device line with
            // it.
            string uid = Clean(Str(d, "uid"), 32).Replace("|", "");
            string name = Clean(Str(d, "name"), 32);
            if (uid.Length == 0 || name.Length == 0) throw new ArgumentException("device " + ep + " needs an id and a name");
            devs.Add(Obj("ep", ep, "kind", kind, "uid", uid, "name", name));
        }
        string askedLabel = Clean(Str(c, "label"), 32);
        lock (gate)
        {
            // An empty label falls back to the machine name, cut to 32 characters.
            label = askedLabel.Length > 0 ? askedLabel : Clean(Environment.MachineName, 32);
            devices = devs;
            detail = Bool(c, "detail");
            wanted = true;
            // Earlier crashes do not count against a fresh start.
            crashes.Clear();
            // Stop and start happen under one lock, so a pending restart from OnEngineExit cannot
            // slip in between.
            StopEngine();
            StartEngine();
        }
    }

    // Forgets every pairing and the stored secrets, and starts with a new setup code.
    void Reset()
    {
        lock (gate)
        {
            // StopEngine leaves wanted untouched, so run tells whether to start again afterwards.
            bool run = wanted;
            StopEngine();
            string storeDir = Path.Combine(dir, "store");
            // If the store cannot be removed, the error is emitted and the method returns before
            // home.ini is touched.
            try { if (Directory.Exists(storeDir)) Directory.Delete(storeDir, true); }
            catch (Exception e) { Emit(Obj("e", "error", "why", "the pairing data could not be removed (" + e.Message + ")")); return; }
            // Without home.ini, Identity.LoadOrCreate makes a new passcode, discriminator and
            // serial on the next start.
            try { File.Delete(Path.Combine(dir, "home.ini")); } catch { }
            EvviVia.Log.Line("home: reset, every pairing removed");
            EngLog("reset: every pairing removed");
            // The stored pair event belongs to the old identity, so Status stops sending it.
            lastPair = null;
            if (run) StartEngine();
        }
    }

    // Forgets one app by removing its stored fabric; the engine is stopped for that and
    // started again if it was running.
    void Forget(int idx)
    {
        // Indices from 1 to 254 are accepted; anything else, including the -1 for a missing idx,
        // is rejected.
        if (idx < 1 || idx > 254) throw new ArgumentException("no such app");
        lock (gate)
        {
            // The file name is k_ plus four lowercase hex digits, e.g. idx 3 gives k_0003 and idx
            // 26 gives k_001a.
            string path = Path.Combine(dir, "store", "k_" + idx.ToString("x4"));
            // This check comes before StopEngine, so an unknown index does not interrupt a running
            // engine.
            if (!File.Exists(path))
            {
                Emit(Obj("e", "error", "why", "that app is not paired"));
                return;
            }
            bool run = wanted;
            StopEngine();
            try { File.Delete(path); }
            catch (Exception e) { Emit(Obj("e", "error", "why", "the app could not be removed (" + e.Message + ")")); }
            EvviVia.Log.Line("home: app " + idx + " removed on this PC");
            EngLog("forget: app " + idx + " removed on this PC");
            if (run) StartEngine();
        }
    }

    // Sends what the panel needs to draw itself again.
    void Status()
    {
        Dictionary<string, object> n, e, p, a, pr;
        // Takes a snapshot under the lock and emits outside it, so the Emit handlers never run
        // while gate is held.
        lock (gate) { n = net == null ? null : net.ToEvent(); e = lastEngine; p = lastPair; a = lastApps; pr = lastPairing; }
        if (n != null) Emit(n);
        // Before any engine event has been sent, the panel is told the engine is stopped.
        Emit(e ?? Obj("e", "engine", "run", "stopped", "why", ""));
        if (p != null) Emit(p);
        if (a != null) Emit(a);
        if (pr != null) Emit(pr);
    }

    // The application closes.
    public void Shutdown()
    {
        // With wanted false, the exit is treated as intended and no restart follows.
        lock (gate) { wanted = false; StopEngine(); }
    }

    // =====================================================================
    // The engine process
    // =====================================================================
    void StartEngine()
    {
        // Called with gate held. It does nothing unless the person wants the bridge running.
        if (!wanted) return;
        RotateEngLog();
        // net is stored and emitted even when unusable, so Status can still show why.
        net = NetInfo.Pick();
        string stamp = EngineStamp();
        EngLog("start: " + (detail ? "detailed log" : "normal log") + ", " + devices.Count + " devices, NorveLia " +
            typeof(Home).Assembly.GetName().Version.ToString(3) + ", engine " + stamp);
        foreach (string line in NetInfo.Describe()) EngLog("net: " + line);
        EngLog(net.Ok
            ? "net: chosen " + net.Adapter + " (interface " + net.IfIndex + ", IPv4 " + net.Ipv4 +
              ", IPv6 " + string.Join(" ", net.Ipv6) + ")"
            : "net: none usable: " + net.Why);
        Emit(net.ToEvent());
        // Failures here leave wanted true, so a later network change or resume tries again through
        // NetChanged.
        if (!net.Ok)
        {
            SendEngine("failed", net.Why);
            return;
        }
        if (!File.Exists(engineExe))
        {
            SendEngine("failed", "the Home Link engine is missing (" + Path.GetFileName(engineExe) + ")");
            return;
        }
        Identity id = Identity.LoadOrCreate(Path.Combine(dir, "home.ini"));
        // Set before the engine can print anything, so Scrub already hides the passcode in its
        // first lines.
        secretPass = id.Passcode.ToString();
        // The config is key=value lines; each device is written as ep|kind|uid|name.
        var cfg = new StringBuilder();
        cfg.Append("storage=").Append(Path.Combine(dir, "store")).Append('\n');
        cfg.Append("ipv4=").Append(net.Ipv4).Append('\n');
        cfg.Append("ipv6=").Append(string.Join(",", net.Ipv6)).Append('\n');
        cfg.Append("ifindex=").Append(net.IfIndex).Append('\n');
        cfg.Append("passcode=").Append(id.Passcode).Append('\n');
        cfg.Append("discriminator=").Append(id.Discriminator).Append('\n');
        cfg.Append("label=").Append(label).Append('\n');
        cfg.Append("serial=").Append(id.Serial).Append('\n');
        // Written as the packed number, a pipe and the dotted form, e.g. version 1.2.3 gives
        // 10203|1.2.3.
        cfg.Append("version=").Append(VersionNumber()).Append('|')
           .Append(typeof(Home).Assembly.GetName().Version.ToString(3)).Append('\n');
        foreach (var d in devices) cfg.Append("device=").Append(d["ep"]).Append('|')
            .Append(d["kind"]).Append('|').Append(d["uid"]).Append('|').Append(d["name"]).Append('\n');
        string cfgPath = Path.Combine(dir, "engine.cfg");
        // Written as UTF-8 without a byte order mark, so no mark is put in front of the first key.
        File.WriteAllText(cfgPath, cfg.ToString(), new UTF8Encoding(false));
        // The config path is quoted so a folder with spaces stays one argument.
        var psi = new ProcessStartInfo(engineExe, "\"" + cfgPath + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
            WorkingDirectory = dir,
        };
        psi.EnvironmentVariables["RUST_LOG"] = detail ? DetailFilter : "warn";
        psi.EnvironmentVariables["RUST_LOG_STYLE"] = "never";
        // The cap on copied warnings starts again for each run.
        proLines = 0;
        Process p;
        try { p = Process.Start(psi); }
        catch (Exception e)
        {
            SendEngine("failed", "the Home Link engine could not be started (" + e.Message + ")");
            return;
        }
        // engine and engineIn are set only after a successful start.
        engine = p;
        engineIn = p.StandardInput.BaseStream;
        // Cleared so that an exit of this run counts as unexpected unless StopEngine is called.
        stopping = false;
        SendEngine("starting", "");
        EvviVia.Log.Line("home: engine started on " + net.Adapter + " (" + devices.Count + " devices)");
        // Each thread captures its own process, which lets OnEngineExit tell a stale run from the
        // current one.
        new Thread(() => ReadOut(p)) { IsBackground = true }.Start();
        new Thread(() => ReadErr(p)) { IsBackground = true }.Start();
    }

    void StopEngine()
    {
        // Called with gate held.
        Process p = engine;
        if (p == null) return;
        // Set before quit is sent, so OnEngineExit reports the exit as intended and does not
        // restart.
        stopping = true;
        try { WriteRaw("quit"); } catch { }
        // Waits up to three seconds for the engine to quit, then kills it.
        try { if (!p.WaitForExit(3000)) p.Kill(); } catch { }
        // OnEngineExit also needs gate, so for this process it runs only after this method and its
        // caller finish. If the caller has started a new engine by then, the old exit is dropped.
        engine = null;
        engineIn = null;
    }

    void ReadOut(Process p)
    {
        try
        {
            while (true)
            {
                // ReadLine returns null at end of stream, when the engine has closed its output.
                string line = p.StandardOutput.ReadLine();
                if (line == null) break;
                OnEngineLine(line);
            }
        }
        catch { }
        // Only the stdout thread reports the exit, so OnEngineExit runs once per process.
        try { p.WaitForExit(); } catch { }
        OnEngineExit(p);
    }

    void ReadErr(Process p)
    {
        try
        {
            while (true)
            {
                string line = p.StandardError.ReadLine();
                if (line == null) break;
                // Blank lines are dropped. Every other line goes to the engine log.
                if (line.Trim().Length == 0) continue;
                EngLog("engine: " + line);
                // Only warning and error lines reach the user log, each cut to 300 characters and
                // scrubbed.
                if (line.Contains(" WARN ") || line.Contains(" ERROR "))
                    if (proLines++ < 200) EvviVia.Log.Line("home: engine says " + Scrub(line.Length > 300 ? line.Substring(0, 300) : line));
            }
        }
        catch { }
    }

    // ----- the detailed engine log file (beside home.ini, no secrets in it) ---
    string EngLogPath { get { return Path.Combine(dir, "engine.log"); } }

    void RotateEngLog()
    {
        lock (logGate)
        {
            try
            {
                var p = EngLogPath;
                // Above 5,000,000 bytes the log becomes engine.old.log, replacing any earlier one,
                // and a new file starts.
                if (File.Exists(p) && new FileInfo(p).Length > 5000000)
                {
                    File.Copy(p, Path.Combine(dir, "engine.old.log"), true);
                    File.Delete(p);
                }
            }
            catch { }
        }
    }

    void EngLog(string text)
    {
        if (text == null) return;
        // Long lines are cut to 600 characters plus "...".
        if (text.Length > 600) text = text.Substring(0, 600) + "...";
        lock (logGate)
        {
            // RotateEngLog takes logGate again; C# locks allow that on the same thread.
            if (++logLines % 2000 == 0) RotateEngLog();
            // Makes up to three tries, 20 ms apart, in case the file is briefly in use. After that
            // the line is dropped.
            for (int t = 0; t < 3; t++)
                try { File.AppendAllText(EngLogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + Scrub(text) + "\r\n", new UTF8Encoding(false)); return; }
                catch { Thread.Sleep(20); }
        }
    }

    // Removes every secret this process knows (the QR text, the pairing code with and
    // without dashes, and the passcode) from one line before it is logged.
    string Scrub(string s)
    {
        // The length check skips any secret not yet known. The code is also checked without its
        // dashes.
        foreach (var secret in new[] { secretQr, secretCode, secretCode.Replace("-", ""), secretPass })
            if (secret.Length >= 6 && s.Contains(secret)) s = s.Replace(secret, "<hidden>");
        return s;
    }

    // Which engine is at hand, without reading the whole file: size and time is enough to
    // tell two builds apart when a system started breaking after an update.
    string EngineStamp()
    {
        try
        {
            var fi = new FileInfo(engineExe);
            // The size is in whole KB, e.g. 2,560,000 bytes gives "2500 KB of" plus the file time.
            return fi.Exists ? (fi.Length / 1024) + " KB of " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm") : "missing";
        }
        catch { return "?"; }
    }

    // A cut down form of one engine event line for the log: the setup code, the QR
    // text and a device name are left out.
    static string EngLineForLog(string[] w, string line)
    {
        switch (w[0])
        {
            // Keeps only the paired flag from a ready line.
            case "ready": return "ready (paired " + (w.Length > 3 ? w[3] : "?") + ")";
            // Keeps the endpoint and gives the length of the name. For "name 4 Lamp" (11 chars)
            // that is 11 - 6 - 1 = 4, giving "name 4 <4 chars>".
            case "name": return "name " + (w.Length > 1 ? w[1] : "") + " <" + Math.Max(0, line.Length - 6 - (w.Length > 1 ? w[1].Length : 0)) + " chars>";
            // Leaves out the label that follows the vendor.
            case "fabric": return "fabric " + (w.Length > 2 ? w[1] + " vendor " + w[2] : "");
            default: return line;
        }
    }

    // =====================================================================
    // Engine output, one line per event
    // =====================================================================
    void OnEngineLine(string line)
    {
        // Words are split on spaces with empty entries removed, so a field given as one word
        // cannot contain a space.
        string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        // The secrets are taken before anything is logged, so this line and later ones are
        // scrubbed.
        if (w[0] == "ready" && w.Length >= 3) { secretQr = w[1]; secretCode = w[2]; }
        // The steady state events repeat on every refresh; everything else goes to the file.
        if (w[0] != "state" && w[0] != "levelstate" && w[0] != "reachable" && w[0] != "sense") EngLog("event: " + EngLineForLog(w, line));
        switch (w[0])
        {
            case "ready":
                // ready <qr> <code> <paired 0|1>
                if (w.Length < 4) return;
                // The image goes to a .tmp file first and then replaces pair.png, so a reader
                // never sees a half-written file.
                string png = Path.Combine(dir, "pair.png");
                try
                {
                    bool[,] m = Qr.Encode(w[1]);
                    // A null result, or any exception, leaves png empty, and the pair event then
                    // carries no image path.
                    if (m != null)
                    {
                        string tmp = png + ".tmp";
                        using (Bitmap bmp = Qr.ToBitmap(m, 8)) bmp.Save(tmp, ImageFormat.Png);
                        if (File.Exists(png)) File.Replace(tmp, png, null); else File.Move(tmp, png);
                    }
                    else png = "";
                }
                catch { png = ""; }
                // paired is true only when the fourth word is exactly "1".
                var pair = Obj("e", "pair", "qr", w[1], "code", w[2], "paired", w[3] == "1", "png", png);
                lock (gate) lastPair = pair;
                // The engine counts as running from its first ready line on.
                SendEngine("running", "");
                Emit(pair);
                break;

            case "state":
            case "sense":
            case "set":
            case "reachable":
                // E.g. "sense 7 0" becomes {e:"sense", ep:7, on:false}. Lines whose numbers do not
                // parse are dropped.
                if (w.Length >= 3)
                {
                    int ep, on;
                    if (int.TryParse(w[1], out ep) && int.TryParse(w[2], out on))
                        Emit(Obj("e", w[0], "ep", ep, "on", on != 0));
                }
                break;

            case "level":
            case "levelstate":
                // E.g. "levelstate 5 40" becomes {e:"levelstate", ep:5, pct:40}.
                if (w.Length >= 3)
                {
                    int ep, pct;
                    if (int.TryParse(w[1], out ep) && int.TryParse(w[2], out pct))
                        Emit(Obj("e", w[0], "ep", ep, "pct", pct));
                }
                break;

            case "fabrics":
                // fabrics <count>, then one fabric line each
                int count;
                if (w.Length < 2 || !int.TryParse(w[1], out count)) break;
                // A new count starts a new list. A count of zero sends the empty list at once.
                fabricsDue = count;
                fabrics.Clear();
                if (fabricsDue == 0) SendApps();
                break;

            case "fabric":
                // Fabric lines beyond the count, or with none announced, are ignored.
                if (w.Length < 3 || fabricsDue <= 0) break;
                int idx, vendor;
                if (!int.TryParse(w[1], out idx) || !int.TryParse(w[2], out vendor)) break;
                // The label is the remaining words joined again with single spaces.
                string flabel = w.Length > 3 ? string.Join(" ", w, 3, w.Length - 3) : "";
                fabrics.Add(Obj("idx", idx, "vendor", vendor, "app", AppName(vendor), "label", flabel));
                // The list is sent as soon as the announced count has arrived.
                if (fabrics.Count >= fabricsDue) SendApps();
                break;

            case "pairing":
                // Any word but "open" counts as closed.
                if (w.Length >= 2) { var o = Obj("e", "pairing", "open", w[1] == "open"); lock (gate) lastPairing = o; Emit(o); }
                break;

            case "identify":
                if (w.Length >= 3)
                {
                    int ep, secs;
                    if (int.TryParse(w[1], out ep) && int.TryParse(w[2], out secs))
                        Emit(Obj("e", "identify", "ep", ep, "secs", secs));
                }
                break;

            case "name":
                // A device renamed by an app. The name itself is never logged.
                if (w.Length >= 3)
                {
                    int ep;
                    if (int.TryParse(w[1], out ep))
                    {
                        // The name is every word after the endpoint, joined with single spaces.
                        string nm = string.Join(" ", w, 2, w.Length - 2);
                        EvviVia.Log.Line("home: device " + ep + " renamed by an app");
                        Emit(Obj("e", "name", "ep", ep, "name", nm));
                    }
                }
                break;

            case "devices":
                if (w.Length >= 3)
                {
                    int ver;
                    // Only the third word, the configuration version, is used.
                    if (int.TryParse(w[2], out ver))
                    {
                        EvviVia.Log.Line("home: device list changed, configuration version " + ver);
                        Emit(Obj("e", "devices", "version", ver));
                    }
                }
                break;

            case "error":
                // The text after the five letters of "error" is trimmed and passed on.
                EvviVia.Log.Line("home: engine error " + line.Substring(5).Trim());
                Emit(Obj("e", "error", "why", line.Substring(5).Trim()));
                break;
        }
    }

    void SendApps()
    {
        // A copy, so the emitted list does not change when the next fabrics line clears the shared
        // one.
        var list = new List<Dictionary<string, object>>(fabrics);
        fabricsDue = 0;
        var msg = Obj("e", "apps", "list", list);
        Dictionary<string, object> fix = null;
        lock (gate)
        {
            lastApps = msg;
            // The pairing state reported with the QR code is brought in line with the
            // list of paired apps.
            if (lastPair != null && (bool)lastPair["paired"] != (list.Count > 0))
            {
                lastPair = new Dictionary<string, object>(lastPair);
                lastPair["paired"] = list.Count > 0;
                fix = lastPair;
            }
        }
        EvviVia.Log.Line("home: paired with " + (list.Count == 0 ? "no app" : string.Join(", ", list.Select(f => (string)f["app"]))));
        Emit(msg);
        if (fix != null) Emit(fix);
    }

    /// <summary>
    /// Maps known vendor ids to app names and the range 0xFFF1 to 0xFFF4 to a test controller. Any
    /// other id is shown in decimal, e.g. 4660 gives "Matter app 4660".
    /// </summary>
    static string AppName(int vendor)
    {
        if (vendor == 0x6006) return "Google Home";
        if (vendor == 0x1349) return "Apple Home";
        if (vendor == 0x1217) return "Amazon Alexa";
        if (vendor == 0x110A) return "SmartThings";
        if (vendor >= 0xFFF1 && vendor <= 0xFFF4) return "Test controller";
        return "Matter app " + vendor;
    }

    // The engine stopped. Unless that was asked for, it is restarted on its own after a
    // pause; after more than five in ten minutes the person is told instead of looping forever.
    void OnEngineExit(Process p)
    {
        // -1 stands for an exit code that could not be read.
        int code = -1;
        try { code = p.ExitCode; } catch { }
        lock (gate)
        {
            if (engine != null && !ReferenceEquals(engine, p)) return; // a newer run has taken over
            // An exit is intended if StopEngine ran or nobody wants the engine.
            bool intended = stopping || !wanted;
            engine = null;
            engineIn = null;
            EngLog("engine ended, exit " + code + (intended ? " (stopped on purpose)" : " (unexpected)"));
            if (intended)
            {
                SendEngine("stopped", "");
                return;
            }
            EvviVia.Log.Line("home: engine ended unexpectedly (exit " + code + ")");
            DateTime now = DateTime.UtcNow;
            crashes.Add(now);
            // The list keeps only the last ten minutes. A sixth crash within that window gives a
            // count of 6, which ends the retries and sets wanted to false.
            crashes.RemoveAll(delegate(DateTime t) { return (now - t).TotalMinutes > 10; });
            if (crashes.Count > 5)
            {
                wanted = false;
                SendEngine("failed", "the Home Link engine keeps stopping (exit " + code + ")");
                return;
            }
            SendEngine("starting", "restarting after exit " + code);
        }
        // The restart waits two seconds outside the lock. Under gate it then checks wanted and
        // engine again, so a stop or a new start during the pause takes precedence.
        var t = new Thread(delegate()
        {
            Thread.Sleep(2000);
            lock (gate) { if (wanted && engine == null) StartEngine(); }
        });
        t.IsBackground = true;
        t.Start();
    }

    void WriteEngine(string line)
    {
        lock (gate)
        {
            // Without a running engine the panel gets an error instead of the command.
            if (engineIn == null) { Emit(Obj("e", "error", "why", "Home Link is not running")); return; }
            WriteRaw(line);
        }
    }

    void WriteRaw(string line)
    {
        // Sends a UTF-8 line ending in a newline and flushes at once. A write failure propagates
        // to the caller; StopEngine ignores it.
        Stream s = engineIn;
        if (s == null) return;
        byte[] b = new UTF8Encoding(false).GetBytes(line + "\n");
        s.Write(b, 0, b.Length);
        s.Flush();
    }

    void SendEngine(string run, string why)
    {
        // Also stored as lastEngine, so Status repeats the latest run state.
        var e = Obj("e", "engine", "run", run, "why", why ?? "");
        lock (gate) lastEngine = e;
        Emit(e);
    }

    // =====================================================================
    // Network changes
    // =====================================================================
    void NetChangedSoon()
    {
        lock (gate)
        {
            // One timer is made on first use. Each event pushes it 4 seconds out, so a burst of
            // events leads to a single NetChanged.
            if (netTimer == null) netTimer = new Timer(delegate { NetChanged(); }, null, Timeout.Infinite, Timeout.Infinite);
            netTimer.Change(4000, Timeout.Infinite); // gives the adapter time to settle
        }
    }

    void NetChanged()
    {
        lock (gate)
        {
            // Changes are ignored while the bridge is not wanted.
            if (!wanted) return;
            NetInfo now = NetInfo.Pick();
            // After resume the adapter often still shows its old address or only a
            // link-local one for a while, so the engine is restarted even when the first
            // address still looks the same.
            bool afterSleep = resumed;
            resumed = false;
            // Restarts only after sleep, on a different network, or when no engine runs.
            if (!afterSleep && net != null && now.Same(net) && engine != null) return; // an event for the same address: nothing to do
            EvviVia.Log.Line("home: " + (afterSleep ? "after sleep" : "network changed") + " (" + (now.Ok ? now.Adapter : now.Why) + ")");
            EngLog(afterSleep ? "restart: the PC woke from sleep" : "restart: the network changed");
            // A restart caused by the network does not count as a crash.
            crashes.Clear();
            StopEngine();
            StartEngine();
        }
    }

    static uint VersionNumber()
    {
        Version v = typeof(Home).Assembly.GetName().Version;
        // Packs the assembly version, e.g. 2.5.13 gives 20513.
        return (uint)(v.Major * 10000 + v.Minor * 100 + v.Build);
    }

    // =====================================================================
    // Helpers
    // =====================================================================
    public static Dictionary<string, object> Obj(params object[] kv)
    {
        var d = new Dictionary<string, object>();
        // Arguments are key, value pairs. A trailing key without a value is ignored, and a
        // repeated key keeps its last value.
        for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }

    public static string Str(Dictionary<string, object> d, string k)
    {
        // A missing key or a null value gives an empty string.
        if (d == null || !d.ContainsKey(k) || d[k] == null) return "";
        return Convert.ToString(d[k], CultureInfo.InvariantCulture);
    }

    static int Int(Dictionary<string, object> d, string k)
    {
        int n;
        // Anything that does not parse gives -1, which the endpoint and index checks reject.
        return int.TryParse(Str(d, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : -1;
    }

    static bool Bool(Dictionary<string, object> d, string k)
    {
        string v = Str(d, k).ToLowerInvariant();
        // Only "true", "1" and "on" count as true, in any case. Everything else, including a
        // missing key, is false.
        return v == "true" || v == "1" || v == "on";
    }

    static string Clean(string s, int max)
    {
        var b = new StringBuilder();
        // Removes control characters, trims, cuts to max and trims again, e.g. "  Lamp\t " gives
        // "Lamp".
        foreach (char ch in s ?? "") if (!char.IsControl(ch)) b.Append(ch);
        string t = b.ToString().Trim();
        if (t.Length > max) t = t.Substring(0, max).Trim();
        return t;
    }
}

// The identity of a Home Link bridge: the setup passcode, the discriminator and the node
// serial. Made at random once and kept.
internal class Identity
{
    // Passcodes that are never used.
    private static readonly uint[] Forbidden = {
        0, 11111111, 22222222, 33333333, 44444444, 55555555, 66666666, 77777777,
        88888888, 99999999, 12345678, 87654321, 20202021
    };

    public uint Passcode;
    public int Discriminator;
    public string Serial;

    public static Identity LoadOrCreate(string path)
    {
        var id = new Identity();
        try
        {
            // Reads key=value lines. Lines without '=' and unknown keys are skipped.
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    int e = line.IndexOf('=');
                    if (e < 0) continue;
                    string k = line.Substring(0, e).Trim(), v = line.Substring(e + 1).Trim();
                    if (k == "passcode") uint.TryParse(v, out id.Passcode);
                    else if (k == "discriminator") int.TryParse(v, out id.Discriminator);
                    else if (k == "serial") id.Serial = v;
                }
        }
        catch { }
        // Values read from the file are kept only if all three are valid. Otherwise every value is
        // made new and the file is rewritten.
        bool ok = id.Passcode >= 1 && id.Passcode <= 99999998
            && Array.IndexOf(Forbidden, id.Passcode) < 0
            && id.Discriminator >= 0 && id.Discriminator <= 4095 && !string.IsNullOrEmpty(id.Serial);
        if (!ok)
        {
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] b = new byte[4];
                // The draw repeats until the passcode is not a forbidden one.
                do { rng.GetBytes(b); id.Passcode = BitConverter.ToUInt32(b, 0) % 99999998u + 1; }
                while (Array.IndexOf(Forbidden, id.Passcode) >= 0);
                rng.GetBytes(b);
                // The low 12 bits give a discriminator from 0 to 4095.
                id.Discriminator = BitConverter.ToUInt16(b, 0) & 4095;
                byte[] s = new byte[5];
                rng.GetBytes(s);
                // The serial is SLY plus ten hex digits from five random bytes.
                id.Serial = "SLY" + BitConverter.ToString(s).Replace("-", "");
            }
            File.WriteAllText(path,
                "; Home Link identity of this install (made at random once; removing it means pairing every app again)\r\n" +
                "passcode=" + id.Passcode + "\r\n" +
                "discriminator=" + id.Discriminator + "\r\n" +
                "serial=" + id.Serial + "\r\n", new UTF8Encoding(false));
        }
        return id;
    }
}
