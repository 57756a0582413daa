/*
 * Runs a head-driven pointer helper process. Main reads the command-line switches into one shared
 * Engine, creates its windows on the STA main thread and runs a message loop with no main form. It
 * also starts background threads: the engine loop, a control pipe server, an optional gaze pipe
 * reader and a watchdog on the parent process. The pipe threads change Engine fields as requests
 * arrive, and each control request gets one JSON line back. The words "test", "gazeprobe" and
 * "cameras" instead print a diagnostic report and return without starting anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SlyHead {
    static class Program {
        /// <summary>
        /// Set once in Main before any thread starts, then shared by the watchdog, the engine loop,
        /// both pipe servers and the bar. It stays null in the test, gazeprobe and cameras paths,
        /// which use only static members.
        /// </summary>
        static Engine engine;

        /// <summary>
        /// Returns the word after the first exact, case-sensitive match of n. The loop stops one
        /// short of the end, so a switch given last with no value yields d. Example: with
        /// {"serve","--pipe"} and n "--pipe" the result is d.
        /// </summary>
        static string Arg(string[] a, string n, string d) {
            for (int i = 0; i < a.Length - 1; i++)
                if (a[i] == n) return a[i + 1];
            return d;
        }

        /// <summary>
        /// The first argument picks the mode and is lowercased, so "TEST" works too; the switches
        /// after it are matched case-sensitively.
        /// </summary>
        [STAThread]
        static int Main(string[] a) {
            // sharp pictures on a scaled screen
            try { Native.SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }

            string cmd = a.Length > 0 ? a[0].ToLowerInvariant() : "";
            if (cmd == "test") {
                Console.Out.Write(SelfTest());
                return 0;
            }
            if (cmd == "gazeprobe") {
                Console.Out.WriteLine(GazeProbe());
                return 0;
            }
            if (cmd == "cameras") {
                Console.Out.Write(Cameras());
                return 0;
            }
            // Any first argument other than the three diagnostics and "serve" prints usage and
            // exits with code 1.
            if (cmd != "serve") {
                Console.Out.WriteLine("SlyHead.exe serve --pipe <name> --parent <pid> [--speed 1-10] [--sim] [--dry] [--log <file>] | test");
                return 1;
            }
            // Set before anything is logged, so the "started" line and pipe errors go to this
            // path; empty when --log is not given.
            Log.Path = Arg(a, "--log", "");
            string pipe = Arg(a, "--pipe", "SlyHead");
            int parent = 0;
            // A failed TryParse writes 0 into its out variable, so an unparsable --parent leaves
            // parent at 0 and no watchdog starts.
            int.TryParse(Arg(a, "--parent", "0"), out parent);
            int s0 = 5;
            // On a failed parse s0 becomes 0, not 5, and the clamp further down raises it to 1;
            // "--speed x" therefore gives speed 1.
            int.TryParse(Arg(a, "--speed", "5"), out s0);
            engine = new Engine();
            engine.Sim = Array.IndexOf(a, "--sim") >= 0;
            bool track = Array.IndexOf(a, "--track") >= 0;   // follow the head, act on nothing
            // Tracking forces Dry, and the later settings also switch off the magnet, words, dwell
            // and bar and leave the marker and calibration windows unattached.
            engine.Dry = track || Array.IndexOf(a, "--dry") >= 0;
            // These simulation extras count only together with --sim.
            engine.SimBlack = engine.Sim && Array.IndexOf(a, "--simblack") >= 0;
            engine.SimBrows = engine.Sim && Array.IndexOf(a, "--simbrows") >= 0;
            engine.BrowClick = Arg(a, "--gesture", "off") == "brows";
            string bl = Arg(a, "--browlong", "none");
            // Only the four listed actions are kept; any other value, including a typo, becomes
            // "none".
            engine.BrowLong = Array.IndexOf(new string[] { "right", "drag", "pause", "scroll" }, bl) >= 0 ? bl : "none";
            engine.SimBrowsLong = engine.Sim && Array.IndexOf(a, "--simbrowslong") >= 0;
            int sl = -1;
            // The default "-1" parses, so SimLum is set whenever --sim is given, clamped to
            // -1..255. Without --sim it keeps the Engine's own value.
            if (engine.Sim && int.TryParse(Arg(a, "--simlum", "-1"), out sl))
                engine.SimLum = Math.Max(-1, Math.Min(255, sl));
            // the reach rectangle: left,right,up,down as offsets from the rest point, 0.03-0.6
            string[] rr = Arg(a, "--reach", "").Split(',');
            // Taken only when the value splits into exactly four parts. Each part that fails to
            // parse or lies outside 0.03-0.6 becomes -1 alone. Example: "0.2,abc,0.08,0.7" gives L
            // 0.2, R -1, U 0.08, D -1. An absent switch splits into one empty part, so the reach
            // fields are left untouched.
            if (rr.Length == 4) {
                double[] rv = new double[4];
                for (int i = 0; i < 4; i++)
                    if (!double.TryParse(rr[i], NumberStyles.Float, CultureInfo.InvariantCulture, out rv[i]) ||
                        rv[i] < 0.03 || rv[i] > 0.6) rv[i] = -1;
                engine.ReachL = rv[0]; engine.ReachR = rv[1]; engine.ReachU = rv[2]; engine.ReachD = rv[3];
            }
            engine.ReachGivenCam = Arg(a, "--reachcam", "");
            int st = 2;
            int.TryParse(Arg(a, "--steady", "2"), out st);
            // An unparsable --steady yields 0 from TryParse, which survives the 0-3 clamp and so
            // turns steadying off.
            engine.Steady = Math.Max(0, Math.Min(3, st));
            // The magnet defaults to on, or off under --sim, and only the exact value "1" enables
            // it. The Magnet object is created and started whether or not it is enabled.
            engine.MagnetOn = !track && Arg(a, "--magnet", engine.Sim ? "0" : "1") == "1";
            engine.TheMagnet = new Magnet(); engine.TheMagnet.Start();
            engine.WordsOn = !track && Arg(a, "--words", "1") != "0";
            engine.Speed = Math.Max(1, Math.Min(10, s0));
            int dms = 1200;
            int.TryParse(Arg(a, "--dwellms", "1200"), out dms);
            // On the command line only "mouse" selects mouse following. The pipe's follow request
            // works the other way round: only mode=point gives point.
            engine.Follow = Arg(a, "--follow", "point") == "mouse" ? "mouse" : "point";
            string src = Arg(a, "--source", "camera");
            // Any source other than "pointer" or "gaze" falls back to "camera"; "gaze" also starts
            // the gaze pipe below.
            engine.Source = src == "pointer" || src == "gaze" ? src : "camera";
            engine.WantW = Arg(a, "--width", "1280") == "640" ? 640 : 1280;
            // A failed parse leaves dms at 0, which clamps up to 400 ms.
            engine.DwellMs = Math.Max(400, Math.Min(3000, dms));
            engine.DwellOn = !track && Arg(a, "--dwell", "0") == "1";
            // The side is passed through unfiltered here, whereas the pipe's bar request narrows
            // it to left, off or right.
            engine.BarSide = track ? "off" : Arg(a, "--bar", "right");
            long nh = 0; long.TryParse(Arg(a, "--notify", "0"), out nh);
            engine.NotifyHwnd = new IntPtr(nh);
            // The message is registered only when a target window is given. The same name returns
            // the same message number in every process that registers it.
            if (nh != 0)
                engine.NotifyMsg = Native.RegisterWindowMessage("SlyPilot.HeadSwitch");

            // Must come before any control is created for visual styles to apply.
            Application.EnableVisualStyles();
            Marker mark = new Marker();
            if (!track) engine.Mark = mark;
            Words words = new Words();
            // Reading Handle forces the window to be made now, on the main thread, so its messages
            // are pumped by Application.Run below. The same is done for the marker, bar and
            // calibration windows.
            IntPtr wh = words.Handle;                 // create it on this thread
            if (!track) engine.TheWords = words;

            // With no --parent, or a value that is 0 or unparsable, nothing watches the parent. If
            // the parent is already gone, GetProcessById throws, and the catch leads straight to
            // release and exit. Mono's WaitForExit returns at once for a process that is not its
            // child, so HasExited is then polled.
            if (parent > 0)
                new Thread(() => {
                    // Exits the process once the parent ends. If the parent is already gone,
                    // GetProcessById throws and control goes straight to release and exit.
                    try { Process pp = Process.GetProcessById(parent); pp.WaitForExit(); while (!pp.HasExited) Thread.Sleep(1000); } catch { }
                    // Errors from Release are swallowed so that Environment.Exit always runs and
                    // ends the message loop as well.
                    try { engine.Release(); } catch { }
                    Environment.Exit(0);
                }) { IsBackground = true }.Start();

            IntPtr h = mark.Handle;                   // create the window on this thread
            engine.MarkHwnd = h.ToInt64();
            // The bar gets its engine before its handle is created.
            Bar bar = new Bar(); bar.Eng = engine;
            IntPtr bh = bar.Handle;                   // create it on this thread
            engine.TheBar = bar;
            Calib calib = new Calib();
            IntPtr ch = calib.Handle;                 // create it on this thread
            if (!track) engine.CalibWin = calib;
            // Called only after TheBar and CalibWin are assigned, so the bar's first layout sees
            // the final side and mode settings.
            engine.ApplyBar();
            // The engine loop and the pipe server start only after every window exists. As
            // background threads they do not keep the process alive on their own.
            new Thread(engine.Run) { IsBackground = true }.Start();
            new Thread(() => Serve(pipe)) { IsBackground = true }.Start();
            if (engine.Source == "gaze") {
                // Where the eyes are gazing arrives on a pipe of its own.
                string gp = Arg(a, "--gazepipe", pipe + "_gaze");
                // The gaze pipe is named after the control pipe with "_gaze" appended unless
                // --gazepipe says otherwise.
                new Thread(() => ServeGaze(gp)) { IsBackground = true }.Start();
            }
            Log.Line("started (process " + Process.GetCurrentProcess().Id + ", pipe " + pipe + ")");
            // A loop with no form: it runs until Environment.Exit, from quit or the watchdog, so
            // the return below is reached only if the loop ends some other way.
            Application.Run();
            return 0;
        }

        /// <summary>
        /// Serves one writer at a time on an inbound pipe, feeding each parsed position to the
        /// engine. engine.Stop is checked only between connections, so an open connection keeps
        /// being read until it closes.
        /// </summary>
        static void ServeGaze(string pipe) {
            while (!engine.Stop) {
                try {
                    using (NamedPipeServerStream ps = new NamedPipeServerStream(pipe, PipeDirection.In, 1,
                            PipeTransmissionMode.Byte, PipeOptions.None, 4096, 4096)) {
                        ps.WaitForConnection();
                        StreamReader r = new StreamReader(ps, new UTF8Encoding(false));
                        string line;
                        while ((line = r.ReadLine()) != null) {
                            // Spaces, commas and tabs all separate fields and empty fields are
                            // dropped, so "0.5, 0.25" gives ["0.5","0.25"]. Extra fields are
                            // ignored, and a line with fewer than two numbers is skipped silently.
                            string[] w = line.Trim().Split(new char[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            if (w.Length >= 2) {
                                double gx, gy;
                                if (double.TryParse(w[0], NumberStyles.Float, CultureInfo.InvariantCulture, out gx) &&
                                    double.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out gy))
                                    engine.PushGaze(gx, gy);
                            }
                        }
                    }
                } catch (Exception e) {
                    // After a failure, such as the pipe name being in use, the error is logged and
                    // the loop waits 200 ms before making a new pipe, so a persistent error does
                    // not spin.
                    Log.Line("gaze pipe: " + e.GetType().Name + ": " + e.Message);
                    Thread.Sleep(200);
                }
            }
        }

        // Every camera, and what arrives from it; exactly which ways of asking
        // can deliver a picture (this is how the "always black" problem is
        // diagnosed).
        static string Cameras() {
            // Lists every stream of every frame source group, then reads from the first colour
            // preview or record stream of each group once per way in Cam.Ways. The report is plain
            // text with CRLF line ends.
            StringBuilder sb = new StringBuilder();
            var groups = Rt.Op(Windows.Media.Capture.Frames.MediaFrameSourceGroup.FindAllAsync(), 10000);
            foreach (var g in groups) {
                sb.Append("group: ").Append(g.DisplayName).Append("\r\n");
                foreach (var si in g.SourceInfos) {
                    string dev = si.DeviceInformation != null ? si.DeviceInformation.Name : "";
                    sb.Append("  stream: kind=").Append(si.SourceKind)
                      .Append(" type=").Append(si.MediaStreamType)
                      .Append(" device=").Append(dev);
                    // Looking up the panel can fail for some devices; the error is ignored and the
                    // line is simply printed without it.
                    try {
                        if (si.DeviceInformation != null && si.DeviceInformation.EnclosureLocation != null)
                            sb.Append(" panel=").Append(si.DeviceInformation.EnclosureLocation.Panel);
                    } catch { }
                    sb.Append("\r\n");
                }
                foreach (var src in g.SourceInfos) {
                    if (src.SourceKind != Windows.Media.Capture.Frames.MediaFrameSourceKind.Color) continue;
                    if (src.MediaStreamType != Windows.Media.Capture.MediaStreamType.VideoPreview &&
                        src.MediaStreamType != Windows.Media.Capture.MediaStreamType.VideoRecord) continue;
                    for (int w = 0; w < Cam.Ways.Length; w++) {
                        var c = new Cam();
                        try {
                            c.OpenStream(g, src, 640, w);
                            double lum = 0, con = 0; int n = 0;
                            var sw = System.Diagnostics.Stopwatch.StartNew();
                            // Stops after 30 frames or 5 seconds, whichever comes first, sleeping
                            // 10 ms between empty samples; Lum and Contrast are kept from the last
                            // frame that arrived.
                            while (n < 30 && sw.ElapsedMilliseconds < 5000) {
                                if (c.Sample()) { n++; lum = c.Lum; con = c.Contrast; }
                                else Thread.Sleep(10);
                            }
                            // "BLACK" needs at least one frame, with brightness under 8 and
                            // contrast under 4. Example: 30 frames at 3.2 and 1.1 is flagged,
                            // while no frames at all is not flagged even though brightness reads
                            // 0.
                            sb.Append("  read as ").Append(Cam.Ways[w]).Append(": ").Append(c.Desc)
                              .Append(", ").Append(n).Append(" frames (").Append(c.LastFormat)
                              .Append("), brightness ").Append(lum.ToString("0.0", CultureInfo.InvariantCulture))
                              .Append(" (0-255), contrast ").Append(con.ToString("0.0", CultureInfo.InvariantCulture))
                              .Append(", brightest ").Append(c.MaxY)
                              .Append(n > 0 && lum < 8 && con < 4 ? "  BLACK" : "")
                              .Append("\r\n");
                        } catch (Exception ex) {
                            // A way that fails to open is reported with its exception message, and
                            // the next way is still tried.
                            sb.Append("  read as ").Append(Cam.Ways[w]).Append(": could not open (").Append(ex.Message).Append(")\r\n");
                        } finally {
                            // Disposed on every path, including a failed open, so the next way can
                            // open the same device.
                            c.Dispose();
                        }
                    }
                    // Only the first colour video stream of each group is read; further matching
                    // streams in that group are skipped.
                    break;
                }
            }
            return sb.ToString();
        }

        // Asks Windows which eye gaze devices there are, and whether this
        // program can get gaze input. What is seen is returned; SlyHead is
        // not started.
        static string GazeProbe() {
            // The probe results are locals captured by the worker thread; stage records which step
            // was running when the watcher threw, for watcher_error.
            string info = "", names = "", werr = "", stage = "";
            int n = 0;
            Thread th = new Thread(delegate () {
                try {
                    stage = "CreateWatcher";
                    var w = Windows.Devices.Input.Preview.GazeInputSourcePreview.CreateWatcher();
                    stage = "events";
                    ManualResetEvent done = new ManualResetEvent(false);
                    w.Added += delegate (Windows.Devices.Input.Preview.GazeDeviceWatcherPreview s,
                            Windows.Devices.Input.Preview.GazeDeviceWatcherAddedPreviewEventArgs e) {
                        n++;
                        try { names += (names != "" ? "; " : "") + "device " + e.Device.Id + " eyes=" + (e.Device.CanTrackEyes ? 1 : 0) + " state=" + e.Device.ConfigurationState; } catch { }
                    };
                    // Completion releases the wait early; otherwise the worker stops the watcher
                    // after 3 seconds.
                    w.EnumerationCompleted += delegate (Windows.Devices.Input.Preview.GazeDeviceWatcherPreview s, object o) { done.Set(); };
                    stage = "Start";
                    w.Start();
                    stage = "wait";
                    done.WaitOne(3000);
                    try { w.Stop(); } catch { }
                } catch (Exception e) { werr = stage + ": " + e.GetType().Name + ": " + e.Message; }
            });
            // The apartment must be set before Start; the watcher runs on this separate MTA thread
            // while the rest of the probe stays on the STA main thread.
            th.SetApartmentState(ApartmentState.MTA);
            th.Start();
            // Waits up to 6 seconds, longer than the worker's 3-second wait, then reads whatever
            // the worker has collected.
            th.Join(6000);
            try {
                // Asked on the calling thread; a null source gives "none", and an exception's type
                // and message are reported instead.
                var s = Windows.Devices.Input.Preview.GazeInputSourcePreview.GetForCurrentView();
                info = s != null ? "ok" : "none";
            } catch (Exception e) { info = e.GetType().Name + ": " + e.Message; }
            // The count and the three strings go out as one JSON object, each string first passed
            // through Engine.Jx.
            return "{\"ok\":1,\"devices\":" + n
                + ",\"names\":\"" + Engine.Jx(names)
                + "\",\"watcher_error\":\"" + Engine.Jx(werr)
                + "\",\"for_this_program\":\"" + Engine.Jx(info) + "\"}";
        }

        /// <summary>
        /// Control server: one client at a time on an InOut pipe, and after each disconnect the
        /// pipe is disposed and a new one waits. A request is one line of tab-separated fields: a
        /// command, then key=value pairs. Commands are trimmed and case-insensitive, keys are
        /// case-insensitive, values are compared exactly. Example: "Dwell\ton=1\tms=5000" sets
        /// dwell on with 3000 ms and answers with the state JSON.
        /// </summary>
        static void Serve(string pipe) {
            while (true) {
                using (NamedPipeServerStream ps = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.None, 65536, 65536)) {
                    ps.WaitForConnection();
                    // A read or write error is logged and ends only this connection; the outer
                    // loop then opens a fresh pipe.
                    try {
                        StreamReader r = new StreamReader(ps, new UTF8Encoding(false));
                        StreamWriter w = new StreamWriter(ps, new UTF8Encoding(false));
                        // Each reply line is flushed at once, since the client waits for it before
                        // sending its next request.
                        w.AutoFlush = true;
                        string line;
                        while ((line = r.ReadLine()) != null) {
                            string[] parts = line.Split('\t');
                            string cmd = parts[0].Trim().ToLowerInvariant();
                            Dictionary<string, string> kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            for (int i = 1; i < parts.Length; i++) {
                                int eq = parts[i].IndexOf('=');
                                // A field without '=' or starting with '=' is dropped; a repeated
                                // key keeps its last value.
                                if (eq > 0) kv[parts[i].Substring(0, eq)] = parts[i].Substring(eq + 1);
                            }
                            // Requests that set no other reply answer with this, as pause, resume
                            // and speed do.
                            string resp = "{\"ok\":1}";
                            switch (cmd) {
                                case "hello":
                                    resp = "{\"ok\":1,\"name\":\"SlyHead\",\"v\":\"0.1\"}";
                                    break;
                                case "gaze":
                                    double x, y;
                                    // Both x and y must be present and parse in the invariant
                                    // culture; otherwise nothing is pushed and an error is
                                    // returned.
                                    if (!kv.ContainsKey("x") || !kv.ContainsKey("y")
                                        || !double.TryParse(kv["x"], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                                        || !double.TryParse(kv["y"], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                                        resp = "{\"ok\":0,\"err\":\"x and y\"}";
                                    else engine.PushGaze(x, y);
                                    break;
                                case "state":
                                    resp = engine.StateJson();
                                    break;
                                case "pause":
                                    engine.UserPaused = true;
                                    break;
                                case "resume":
                                    engine.UserPaused = false;
                                    break;
                                case "recentre":
                                case "calibrate":
                                    engine.RecentreAsked = true;
                                    break;
                                case "follow":
                                    // Only mode=point selects point following; anything else or a
                                    // missing mode gives mouse. A recentre is then requested so
                                    // the new mode starts from a fresh reference.
                                    engine.Follow = kv.ContainsKey("mode") && kv["mode"] == "point" ? "point" : "mouse";
                                    engine.RecentreAsked = true;   // a new reference
                                    resp = engine.StateJson();
                                    break;
                                case "dwell":
                                    // Only "1" turns dwell on; any other value turns it off.
                                    if (kv.ContainsKey("on")) engine.DwellOn = kv["on"] == "1";
                                    if (kv.ContainsKey("ms")) {
                                        int ms;
                                        // An unparsable ms leaves DwellMs unchanged; a number is
                                        // clamped, so ms=100 gives 400.
                                        if (int.TryParse(kv["ms"], out ms))
                                            engine.DwellMs = Math.Max(400, Math.Min(3000, ms));
                                    }
                                    if (!engine.DwellOn) engine.Release();    // a dwell cannot be half of a click
                                    engine.ApplyBar();
                                    resp = engine.StateJson();
                                    break;
                                case "mode": {                 // name= one of the bar's modes
                                    string[] names = Bar.Names;
                                    string nm = kv.ContainsKey("name") ? kv["name"] : "";
                                    // The name must match an entry of Bar.Names exactly, including
                                    // case.
                                    int idx = Array.IndexOf(names, nm);
                                    if (idx < 0) resp = "{\"ok\":0,\"err\":\"no such mode\"}";
                                    else { engine.PickName(Bar.Names[idx]); resp = engine.StateJson(); }
                                    break;
                                }
                                case "scan":                   // state= 0 to 2
                                    int ss = 0;
                                    // A missing or unparsable state gives 0, and the clamp caps
                                    // larger values, so state=5 becomes 2.
                                    if (kv.ContainsKey("state")) int.TryParse(kv["state"], out ss);
                                    engine.Scan = Math.Max(0, Math.Min(2, ss));
                                    engine.ApplyBar();
                                    resp = engine.StateJson();
                                    break;
                                case "press": {                // name= press a mode on the bar
                                    string nm = kv.ContainsKey("name") ? kv["name"] : "";
                                    // The name must pass Engine.IsSwitch and also be among the
                                    // engine's current bar items.
                                    if (!Engine.IsSwitch(nm) || Array.IndexOf(engine.Items(), nm) < 0) resp = "{\"ok\":0,\"err\":\"not on the bar\"}";
                                    else { engine.PickName(nm); resp = engine.StateJson(); }
                                    break;
                                }
                                case "bar":
                                    engine.BarSide = kv.ContainsKey("side") && (kv["side"] == "left" || kv["side"] == "off") ? kv["side"] : "right";
                                    engine.ApplyBar();
                                    resp = engine.StateJson();
                                    break;
                                case "reach":                  // on, or cancel, or clear
                                    // For the pointer and gaze sources only cancel and clear are
                                    // accepted; starting a reach needs the camera.
                                    if (engine.Source != "camera" && !kv.ContainsKey("cancel") && !kv.ContainsKey("clear")) {
                                        resp = "{\"ok\":0,\"err\":\"the reach is for the camera\"}";
                                        break;
                                    }
                                    // If both are given, cancel wins. Clear sets all four sides to
                                    // -1, the same value Main stores for an unset side.
                                    if (kv.ContainsKey("cancel")) engine.ReachCancel = true;
                                    else if (kv.ContainsKey("clear")) { engine.ReachL = engine.ReachR = engine.ReachU = engine.ReachD = -1; engine.ReachCam = ""; }
                                    else {
                                        int to;
                                        if (kv.ContainsKey("timeout") && int.TryParse(kv["timeout"], out to))
                                            engine.ReachTimeout = Math.Max(1000, Math.Min(10000, to));
                                        // A missing or unparsable timeout leaves ReachTimeout as
                                        // it was; a given one is clamped to 1000-10000, so 500
                                        // becomes 1000.
                                        engine.ReachAsked = true;
                                    }
                                    resp = engine.StateJson();
                                    break;
                                case "gesture":
                                    if (kv.ContainsKey("brows")) engine.BrowClick = kv["brows"] == "1";
                                    // The long action uses the same four-item list as the command
                                    // line, and anything else becomes "none".
                                    if (kv.ContainsKey("long"))
                                        engine.BrowLong = Array.IndexOf(new string[] { "right", "drag", "pause", "scroll" }, kv["long"]) >= 0 ? kv["long"] : "none";
                                    resp = engine.StateJson();
                                    break;
                                case "wheel":                   // n clicks, h=1 sideways
                                    int wn = 0;
                                    if (kv.ContainsKey("n")) int.TryParse(kv["n"], out wn);
                                    // Wheel takes the wheel delta: 120 to a click.
                                    Native.Wheel(wn * 120, kv.ContainsKey("h") && kv["h"] == "1");
                                    // Negative counts pass through, so n=-3 gives a delta of -360.
                                    // The reply echoes the count rather than the state.
                                    resp = "{\"ok\":1,\"wheel\":" + wn + "}";
                                    break;
                                case "words":
                                    // Words stay on unless on=0 is sent; a bare "words" request
                                    // turns them on.
                                    engine.WordsOn = !kv.ContainsKey("on") || kv["on"] != "0";
                                    resp = engine.StateJson();
                                    break;
                                case "scroll":
                                    // Turning scroll on needs the camera source and a neutral
                                    // position from calibration; turning it off is always
                                    // accepted. The error names the source first when both are
                                    // missing.
                                    bool so = kv.ContainsKey("on") && kv["on"] == "1";
                                    if (so && (engine.Source != "camera" || !engine.Neutral))
                                        resp = "{\"ok\":0,\"err\":\"" + (engine.Source != "camera"
                                            ? "scroll mode needs the camera" : "not calibrated yet") + "\"}";
                                    else { engine.ScrollMode = so; resp = engine.StateJson(); }
                                    break;
                                case "magnet":
                                    // Only on=1 enables the magnet; a missing value turns it off.
                                    engine.MagnetOn = kv.ContainsKey("on") && kv["on"] == "1";
                                    resp = engine.StateJson();
                                    break;
                                case "steady":                 // n= amount, 0 off to 3
                                    int sn = 2;
                                    // A missing n gives 2, but an unparsable one gives 0 from
                                    // TryParse, which turns steadying off.
                                    if (kv.ContainsKey("n")) int.TryParse(kv["n"], out sn);
                                    engine.Steady = Math.Max(0, Math.Min(3, sn));
                                    resp = engine.StateJson();
                                    break;
                                case "speed":
                                    int sp;
                                    sp = 5;
                                    // A missing n gives 5; an unparsable one gives 0, which clamps
                                    // to 1.
                                    if (kv.ContainsKey("n")) int.TryParse(kv["n"], out sp);
                                    engine.Speed = Math.Max(1, Math.Min(10, sp));
                                    break;
                                case "quit":
                                    // The reply is written before exit so the client gets it. Stop
                                    // lets the gaze server loop end, the 300 ms pause leaves time
                                    // for the reply and log line to go out, and Environment.Exit
                                    // never returns, so the shared reply line below is not
                                    // reached.
                                    engine.Release();
                                    w.WriteLine(resp);
                                    engine.Stop = true;
                                    Thread.Sleep(300);
                                    Log.Line("quit");
                                    Environment.Exit(0);
                                    break;
                                default:
                                    resp = "{\"ok\":0,\"err\":\"unknown request\"}";
                                    break;
                            }
                            w.WriteLine(resp);
                        }
                    } catch (Exception e) { Log.Line("pipe: " + e.GetType().Name + ": " + e.Message); }
                }
            }
        }

        /// <summary>
        /// Builds a fixed text report by running the tracking, dwell, hold, scroll, zone,
        /// smoothing, shift-finding and gain routines on hard-coded inputs. Numbers are formatted
        /// in the invariant culture, so the text is the same on any locale.
        /// </summary>
        static string SelfTest() {
            StringBuilder sb = new StringBuilder();
            CultureInfo ci = CultureInfo.InvariantCulture;
            // between pixels must be smooth with no jump at a crossing
            long[][] cs = { new long[] { 100, 50, 100 }, new long[] { 80, 50, 120 },
                            new long[] { 120, 50, 80 }, new long[] { 50, 50, 50 },
                            new long[] { -1, 50, 80 }, new long[] { 1000, 10, 20 } };
            // Each triple is passed to Track.SubPixel as given and its result printed to three
            // decimals.
            foreach (long[] c in cs)
                sb.Append("subpixel ").Append(c[0]).Append(',').Append(c[1]).Append(',').Append(c[2])
                  .Append(" = ").Append(Track.SubPixel(c[0], c[1], c[2]).ToString("0.000", ci)).Append('\n');

            // turning: a head move mapped to a cursor move
            double[][] ms = { new double[] { 0.2, 0.0 }, new double[] { 0.3, 0.0 },
                              new double[] { 1.0, 0.0 }, new double[] { 0.0, -2.0 },
                              new double[] { 10.0, 0.0 } };
            foreach (double[] m in ms) {
                double px, py;
                // Every move is mapped with the gain for speed 5.
                Track.Map(m[0], m[1], Track.GainFor(5), out px, out py);
                sb.Append("map ").Append(m[0].ToString("0.0", ci)).Append(',').Append(m[1].ToString("0.0", ci))
                  .Append(" = ").Append(px.ToString("0.0", ci)).Append(',').Append(py.ToString("0.0", ci)).Append('\n');
            }

            // dwell: keeping still fires, moving does not
            {
                Dwell d = new Dwell();
                d.Init(0, 0, 0);
                StringBuilder fires = new StringBuilder();
                // rests, arrives at a point (100, 100), waits there
                for (long t = 0; t <= 9000; t += 50) {
                    // Samples every 50 ms. t/50 alternates between even and odd, so the shake
                    // swings ±3 at each step: at t=2500, t/50 is 50, giving 103.
                    double x = t < 2000 ? 0 : t < 2500 ? (t - 2000) / 5.0
                        : t < 4500 ? 100 + (t / 50 % 2 == 0 ? 3 : -3)     // a little shake: holds still
                        : t < 5000 ? 100 + (t - 4500) * 30.0 / 500.0      // moves away: nothing
                        : t < 6500 ? 130                                  // waits ahead of where it was
                        : t < 7000 ? 130 + (t - 6500) * 60.0 / 500.0      // goes further: nothing
                        : 190;                                            // keeps still: fires
                    // Only the times at which Step reports a fire are recorded, as a
                    // space-separated list.
                    if (d.Step(x, 0, t))
                        fires.Append(fires.Length > 0 ? " " : "").Append(t);
                }
                sb.Append("dwell fires at ").Append(fires).Append('\n');

                // again: after firing, the dwell starts over where it is
                Dwell d2 = new Dwell();
                // Ms is set before Init. After each fire, Again re-arms at the current position,
                // so a head that stays still can fire repeatedly.
                d2.Ms = 1000; d2.Init(0, 0, 0);
                StringBuilder fires2 = new StringBuilder();
                for (long t = 0; t <= 4500; t += 50) {
                    double x = t < 500 ? t / 5.0 : 100;   // reach 100, then still
                    if (d2.Step(x, 0, t)) { fires2.Append(fires2.Length > 0 ? " " : "").Append(t); d2.Again(x, 0, t); }
                }
                sb.Append("dwell again fires at ").Append(fires2).Append('\n');
            }
            // the point: where a head position lands on the screen
            {
                Rectangle s0 = new Rectangle(0, 0, 2000, 1000);
                // All four positions are mapped onto a 2000 by 1000 screen at speed 5.
                double[][] pk = { new double[] { 0.0, 0.0 }, new double[] { 0.0, 0.09 }, new double[] { -0.18, 0.072 }, new double[] { 0.5, -0.5 } };
                foreach (double[] q in pk) {
                    double px, py;
                    Track.PointMap(q[0], q[1], 5, s0, out px, out py);
                    sb.Append("point ").Append(q[0].ToString("0.000", ci)).Append(',').Append(q[1].ToString("0.000", ci))
                      .Append(" = ").Append(px.ToString("0", ci)).Append(',').Append(py.ToString("0", ci)).Append('\n');
                }
                // the reach: towards the edges where the rectangle was set:
                // left, right, up, down
                double[][] rc = { new double[] { 0.1, 0 }, new double[] { -0.05, 0 },
                                  new double[] { 0, -0.04 }, new double[] { 0, 0.2 }, new double[] { 0.3, 0.3 } };
                // Four reach values follow the speed and screen, one of them -1, the value Main
                // stores for a side not given or out of range.
                foreach (double[] q in rc) {
                    double px, py;
                    Track.PointMapReach(q[0], q[1], 5, s0, 0.2, 0.1, 0.08, -1, out px, out py);
                    sb.Append("reach ").Append(q[0].ToString("0.000", ci)).Append(',').Append(q[1].ToString("0.000", ci))
                      .Append(" = ").Append(px.ToString("0", ci)).Append(',').Append(py.ToString("0", ci)).Append('\n');
                }
                sb.Append("range 1 = ").Append(Track.RangeFor(1).ToString("0.000", ci))
                  .Append(", 5 = ").Append(Track.RangeFor(5).ToString("0.000", ci))
                  .Append(", 10 = ").Append(Track.RangeFor(10).ToString("0.000", ci)).Append('\n');
            }
            // band lock: with the narrow band only a real move is shown
            {
                // The held point starts at 100,100 and is updated in place by each call, so every
                // result depends on the ones before it.
                double lx = 100, ly = 100;
                StringBuilder held = new StringBuilder();
                double[][] pts = { new double[] { 105, 103 }, new double[] { 92, 100 },
                                   new double[] { 150, 100 }, new double[] { 152, 101 },
                                   new double[] { 100, 100 } };
                foreach (double[] q in pts) {
                    Track.Band(ref lx, ref ly, q[0], q[1], 10);
                    held.Append(held.Length > 0 ? " " : "").Append(lx.ToString("0", ci)).Append(',').Append(ly.ToString("0", ci));
                }
                sb.Append("band ").Append(held).Append('\n');
            }
            // hold: a shaking head that settles, turns, and settles again
            {
                // Only every fifth sample is printed (t divisible by 250), giving 13 values over
                // 0-3000 ms.
                Hold h = new Hold(); h.H = 30;
                StringBuilder seq = new StringBuilder();
                for (long t = 0; t <= 3000; t += 50) {
                    double x = t < 1000 ? 100 + (t / 50 % 2 == 0 ? 20 : -20)       // settles at 100
                             : t < 1500 ? 100 + (t - 1000) * 300.0 / 500.0        // turns right
                             : 400 + (t / 50 % 2 == 0 ? 20 : -20);                // and stays
                    double px, py;
                    // A shake of ±20 around 100, then a 300-pixel turn over 500 ms, then the same
                    // shake around 400; y is fixed at 100.
                    h.Step(x, 100, t, out px, out py);
                    if (t % 250 == 0) seq.Append(seq.Length > 0 ? " " : "").Append(px.ToString("0", ci));
                }
                sb.Append("hold ").Append(seq).Append('\n');
            }
            // the scroll rate
            sb.Append("scroll 0.020 = ").Append(Engine.ScrollRate(0.020, 5).ToString("0", ci))
              .Append(", 0.065 = ").Append(Engine.ScrollRate(0.065, 5).ToString("0", ci))
              .Append(", -0.105 = ").Append(Engine.ScrollRate(-0.105, 5).ToString("0", ci))
              .Append(", 0.3 x10 = ").Append(Engine.ScrollRate(0.3, 10).ToString("0", ci)).Append('\n');
            // the zones on a screen 1920 wide
            sb.Append("zone 0 = ").Append(Hold.ZoneFor(0, 1920).ToString("0", ci))
              .Append(", 1 = ").Append(Hold.ZoneFor(1, 1920).ToString("0", ci))
              .Append(", 2 = ").Append(Hold.ZoneFor(2, 1920).ToString("0", ci))
              .Append(", 3 = ").Append(Hold.ZoneFor(3, 1920).ToString("0", ci)).Append('\n');

            // smoothing: keeps still, follows a real move
            OneEuro f = new OneEuro(0.8, 0.08);
            // Nine samples at 1/15 s intervals: small jitter around 100, then a jump to 130 held
            // for four samples.
            StringBuilder o = new StringBuilder();
            double[] xs = { 100, 100.4, 99.7, 100.2, 99.9, 130, 130, 130, 130 };
            foreach (double x in xs) {
                o.Append(o.Length > 0 ? " " : "").Append(f.Filter(x, 1.0 / 15).ToString("0.0", ci));
            }
            sb.Append("euro ").Append(o).Append('\n');
            // finding a known shift
            sb.Append(Cam.FindTest(640, 360, 7.4, -3.3)).Append('\n');
            // Each call returns its own report line for a frame size and a known shift in x and y.
            sb.Append(Cam.FindTest(1280, 720, 24.6, -9.2)).Append('\n');
            // the gain at speeds 1, 5 and 10
            sb.Append("gain 1 = ").Append(Track.GainFor(1).ToString("0.0", ci))
              .Append(", 5 = ").Append(Track.GainFor(5).ToString("0.0", ci))
              .Append(", 10 = ").Append(Track.GainFor(10).ToString("0.0", ci)).Append('\n');
            // Every line ends with '\n' rather than CRLF, unlike the cameras report.
            return sb.ToString();
        }
    }
}
