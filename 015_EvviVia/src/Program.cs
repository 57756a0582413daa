/*
 * The first argument picks a one-shot console command (version, verify, the test runners, the
 * licence commands) that returns an exit code. Otherwise, --host, --parent and --dir start the
 * long-running service. ProService, an ApplicationContext on the STA message loop, owns the
 * CoreLink. It greets the core with hello, starts or stops every registered module according to
 * the licence, reports capabilities, and polls every 2 seconds. The licence result is shared
 * between the timer, pool threads and the constructor under gate. The started set has its own
 * lock. The process ends when the parent process or the core window goes away, or when the core
 * sends app.exit.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using EvviVia.Dictation;
using EvviVia.Memory;
using EvviVia.TalnoVo;
using EvviVia.Transcribe;
using EvviVia.Vocab;

namespace EvviVia
{
    static class Program
    {
        public const string Version = "0.1.0";
        /// <summary>
        /// CoreApi is sent in hello's arguments, while Api goes into the "api" field of every
        /// CoreLink message.
        /// </summary>
        public const int CoreApi = 1;
        public const int Api = 0;

        [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);
        [DllImport("kernel32.dll")] static extern IntPtr GetStdHandle(int which);
        [DllImport("kernel32.dll")] static extern int GetFileType(IntPtr h);
        /// <summary>
        /// -11 is STD_OUTPUT_HANDLE and a file type of 0 is FILE_TYPE_UNKNOWN. When output is
        /// missing or unusable, the process attaches to the parent's console (-1) so that Console
        /// text can be seen. Output already redirected to a file or pipe is left as it is.
        /// </summary>
        static void AttachParentConsole()
        {
            try
            {
                IntPtr h = GetStdHandle(-11);
                if (h == IntPtr.Zero || h == new IntPtr(-1) || GetFileType(h) == 0) AttachConsole(-1);
            }
            catch { }
        }

        static string Arg(string[] a, string name)
        {
            // Returns the value after the first match of name. A name given as the last argument
            // has no value and yields null. For example, install x --data D gives "D" for --data.
            for (int i = 0; i + 1 < a.Length; i++) if (a[i] == name) return a[i + 1];
            return null;
        }

        [STAThread]
        static int Main(string[] args)
        {
            LicenseClient.AppVersion = Version;
            // These commands run and exit before Log.Init, so they need no data folder.
            if (args.Length > 0 && args[0] == "version") { AttachParentConsole(); Console.WriteLine("EvviVia " + Version + " api " + Api + " build " + ProBuild.Date); return 0; }
            if (args.Length > 0 && args[0] == "verify") { AttachParentConsole(); return Verify(args); }

            if (args.Length > 0 && args[0] == "recorder-test")
                return DictCli.RecorderTest(args);
            if (args.Length > 0 && args[0] == "engine-test")
                return DictCli.EngineTest(args);
            if (args.Length > 0 && args[0] == "vocab-test")
                return VocabCli.Run(args);
            if (args.Length > 0 && args[0] == "transcribe-test")
                return TranscribeCli.Run(args);
            if (args.Length > 0 && args[0] == "lease-test")
                return LeaseCli.Run(args);
            if (args.Length > 0 && args[0] == "edit-test")
                return EvviVia.Edit.EditCli.Run(args);
            if (args.Length > 0 && args[0] == "dictation-test")
                return DictCli.Run(args);
            if (args.Length > 0 && args[0] == "sync-test")
                return EvviVia.Sync.SyncCli.Run(args);
            if (args.Length > 0 && args[0] == "talnovo-test")
                return TalnoVoModule.TestCli(args);
            if (args.Length > 0 && args[0] == "memory-test")
                return MemoryCli.Run(args);
            if (args.Length > 0 && args[0] == "connectors-mcp")
                return EvviVia.TalnoVo.ConnectorsProxy.Run(args);
            if (args.Length > 0 && args[0] == "connectors-signin") { AttachParentConsole(); return TalnoVo.McpOAuth.Cli(args); }
            if (args.Length > 0 && args[0] == "connectors-test") { AttachParentConsole(); return EvviVia.TalnoVo.ConnectorsProxy.Test(args); }

            if (args.Length > 0 && (args[0] == "install" || args[0] == "status" || args[0] == "licence" || args[0] == "remove" || args[0] == "renew"))
            {
                string data = Arg(args, "--data");
                // The licence command shows a window, so it does not attach a console.
                if (args[0] != "licence") AttachParentConsole();
                if (string.IsNullOrEmpty(data)) { Console.Error.WriteLine("--data <data folder> is needed"); return 2; }
                Log.Init(data);
                if (args[0] == "licence") return LicenceWindow.Show(data, Arg(args, "--feature"), KitLook.SpecOr(Arg(args, "--look"), data));
                if (args[0] == "status") return Status(data);
                if (args[0] == "remove") { Console.WriteLine(Licensing.Remove(data)); return 0; }
                if (args[0] == "renew")
                {
                    var r = LicenseClient.Validate(data);
                    Console.WriteLine("ok=" + (r.Ok ? 1 : 0) + " why=[" + r.Why + "]");
                    return r.Ok ? 0 : 1;
                }
                if (args.Length < 2) { Console.Error.WriteLine("install <file> --data <data folder>"); return 2; }
                // Install treats args[1] as a path when that file exists, and otherwise passes the
                // text itself to Licensing.Install.
                return Install(args[1], data);
            }

            // A value that fails to parse leaves 0, which, for host, ends in the usage message
            // with exit code 2. A missing parent stays 0.
            long host = 0, parent = 0; string dir = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--host") long.TryParse(args[i + 1], out host);
                else if (args[i] == "--parent") long.TryParse(args[i + 1], out parent);
                else if (args[i] == "--dir") dir = args[i + 1];
            }
            if (host == 0 || dir == null)
            {
                AttachParentConsole();
                Console.Error.WriteLine("EvviVia is started by SlyPilot. Usage: EvviVia.exe licence|status|install|verify|version (see the first lines of Program.cs)");
                return 2;
            }
            Log.Init(dir);
            Log.Line("start " + Version + " api " + Api + " build " + ProBuild.Date + " parent " + parent);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Run blocks until the context's thread exits, so "exit" is logged only after the
            // message loop ends.
            Application.Run(new ProService(new IntPtr(host), (uint)parent, dir));
            Log.Line("exit");
            return 0;
        }

        static int Status(string data)
        {
            var lr = ProGate.Evaluate(data);
            Console.WriteLine("licensed=" + (ProGate.Allows(lr) ? 1 : 0) + " ok=" + (lr.Ok ? 1 : 0) + " covers=" + (lr.Covers ? 1 : 0) +
                " why=[" + (ProGate.Allows(lr) ? "" : ProGate.WhyNot(lr)) + "]" +
                (lr.Ok ? " licensee=[" + lr.Get("licensee") + "] seats=[" + lr.Get("seats") + "] edition=[" + lr.Get("edition") + "]" : ""));
            // Exit code 0 means ProGate allows this licence, and 1 means it does not.
            return ProGate.Allows(lr) ? 0 : 1;
        }

        static int Install(string target, string data)
        {
            LicenseResult r = File.Exists(target) ? Licensing.InstallFile(target, data) : Licensing.Install(target, data);
            Console.WriteLine("ok=" + (r.Ok ? 1 : 0) + " covers=" + (r.Covers ? 1 : 0) + " why=[" + r.Why + "]" + (r.Ok ? " licensee=[" + (r.Get("licensee") != "" ? r.Get("licensee") : r.Get("key")) + "]" : ""));
            return r.Ok ? 0 : 1;
        }

        static int Verify(string[] a)
        {
            if (a.Length < 2) { Console.Error.WriteLine("verify <file> [--key <b64>] [--build yyyy-mm-dd] [--revoked <id>]"); return 2; }
            string hex = "GdWLbiCKKZmusoDbb7M+nI2OI3fYjmXe/T4BoIoNPCcaaO51BULHo6aZ6RaGFY15BZebfKObU94lxWD6HrZ4aQ==";
            string build = ProBuild.Date;
            var revoked = new System.Collections.Generic.HashSet<string>();
            // Options are read in pairs starting after the file, in steps of two, so they must
            // follow the file. An unknown option skips its value too. --revoked may be repeated,
            // and a later --key or --build replaces the earlier one.
            for (int i = 2; i + 1 < a.Length; i += 2)
            {
                if (a[i] == "--key") hex = a[i + 1];
                else if (a[i] == "--build") build = a[i + 1];
                else if (a[i] == "--revoked") revoked.Add(a[i + 1]);
            }
            string text;
            try { text = File.ReadAllText(a[1], new System.Text.UTF8Encoding(false)); }
            catch (Exception ex) { Console.WriteLine("ok=0 covers=0 why=[the file could not be read: " + ex.Message + "]"); return 1; }
            // A file that cannot be read prints an ok=0 line in the same format as any other
            // refusal and exits with 1.
            var r = License.Check(text, hex, build, revoked);
            Console.WriteLine("ok=" + (r.Ok ? 1 : 0) + " covers=" + (r.Covers ? 1 : 0) + " why=[" + r.Why + "]" +
                (r.Ok ? " licensee=[" + r.Get("licensee") + "] seats=[" + r.Get("seats") + "] edition=[" + r.Get("edition") + "]" : ""));
            return r.Ok ? 0 : 1;
        }
    }

    /// <summary>
    /// Every module is given this shared context when it starts.
    /// </summary>
    sealed class ProContext
    {
        public CoreLink Core;
        public string DataDir;
    }

    sealed class ProService : ApplicationContext
    {
        readonly System.Collections.Generic.List<IProModule> modules = new System.Collections.Generic.List<IProModule>();
        /// <summary>
        /// Holds the ids of modules whose Start has been called and not yet undone by Stop.
        /// </summary>
        readonly System.Collections.Generic.HashSet<string> started = new System.Collections.Generic.HashSet<string>();
        readonly object gate = new object();
        LicenseResult lic = new LicenseResult { Ok = false, Why = "no licence file" };
        /// <summary>
        /// A fingerprint of the licence and lease files. -1 means that neither was found.
        /// </summary>
        long licStamp = -1;
        readonly string dir;
        readonly CoreLink link;
        readonly ProContext ctx;
        readonly System.Threading.Timer tick;
        /// <summary>
        /// Set only after the core accepts hello. Capabilities and lease renewal wait for it.
        /// </summary>
        bool greeted;
        bool helloBusy;
        /// <summary>
        /// The first lease renewal comes at least one minute after start.
        /// </summary>
        System.DateTime nextValidateUtc = System.DateTime.UtcNow + System.TimeSpan.FromMinutes(1);
        bool validateBusy;

        bool StartedAdd(string id) { lock (started) return started.Add(id); }
        bool StartedRemove(string id) { lock (started) return started.Remove(id); }
        bool StartedHas(string id) { lock (started) return started.Contains(id); }

        public ProService(IntPtr coreHwnd, uint parentPid, string dataDir)
        {
            dir = dataDir;
            link = new CoreLink(coreHwnd);
            ctx = new ProContext { Core = link, DataDir = dir };

            // Register every Pro module here, one line each.
            modules.Add(new VocabModule());
            modules.Add(new TranscribeModule());
            modules.Add(new EvviVia.Edit.EditModule());
            modules.Add(new EvviVia.Mag.MagModule());
            modules.Add(new DictationModule());
            modules.Add(new EvviVia.Memory.MemoryModule());
            modules.Add(new EvviVia.Sync.SyncModule());
            modules.Add(new TalnoVoModule());

            link.OnEvent = OnCoreEvent;
            new Thread(() => WatchParent(parentPid)) { IsBackground = true, Name = "parent watch" }.Start();

            // The licence is evaluated and modules are started before Hello, so the capabilities
            // sent after a successful hello list the running modules.
            ReloadLicense(true);
            Hello();
            // Every 2 seconds: see that the core window is still there, ask
            // again if the core heard us, look at the licence, renew the lease.
            tick = new System.Threading.Timer(_ => Tick(), null, 2000, 2000);
        }

        void WatchParent(uint pid)
        {
            try
            {
                // If the process cannot be found, the catch falls through and the service exits at
                // once as well.
                using (var p = System.Diagnostics.Process.GetProcessById((int)pid)) p.WaitForExit();
            }
            catch { }
            Log.Line("the core ended: exit");
            Environment.Exit(0);
        }

        string LicensePath { get { return ProGate.LicencePath(dir); } }
        string LeasePath { get { return Lease.LeasePath(dir); } }

        // Reads the licence and lease files. True when they changed and the licence was re-evaluated.
        bool ReloadLicense(bool force)
        {
            long stamp = -1;
            // The fingerprint is the modify time XOR length of the licence, XORed with the lease's
            // time and doubled length. The shift keeps two files of the same size from cancelling
            // each other out. A change in either file's time or size almost always changes the
            // stamp.
            try { var fi = new FileInfo(LicensePath); if (fi.Exists) stamp = fi.LastWriteTimeUtc.Ticks ^ fi.Length; } catch { }
            try { var fi = new FileInfo(LeasePath); if (fi.Exists) stamp ^= fi.LastWriteTimeUtc.Ticks ^ (fi.Length << 1); } catch { }
            // Without force, nothing happens while the files look the same.
            if (!force && stamp == licStamp) return false;
            licStamp = stamp;
            var r = ProGate.Evaluate(dir);
            lock (gate) lic = r;
            Log.Line("licence: " + (r.Ok ? (r.Covers ? "valid" : "genuine, does not cover this build") : "none or refused (" + r.Why + ")"));
            // Runs on every re-evaluation, even when the result did not change. The started set
            // keeps that harmless, because running modules are not started again.
            ApplyModules();
            return true;
        }

        bool Licensed { get { lock (gate) return lic.Ok && lic.Covers; } }

        void ApplyModules()
        {
            foreach (var m in modules)
            {
                bool want = Licensed;
                if (want)
                {
                    // The id is recorded before Start. A module whose Start throws therefore stays
                    // marked as started: it is not tried again, and it is listed in capabilities.
                    if (StartedAdd(m.Id))
                    {
                        try { m.Start(ctx); Log.Line("module " + m.Id + " started"); } catch (Exception ex) { Log.Line("module " + m.Id + " failed to start: " + ex.GetType().Name); }
                    }
                }
                else
                {
                    if (StartedRemove(m.Id))
                    {
                        try { m.Stop(); } catch { }
                        Log.Line("module " + m.Id + " stopped");
                    }
                }
            }
        }

        async void Hello()
        {
            // Hello is called by the constructor and by each Tick. A request may wait up to 5 s,
            // so this guard keeps at most one hello open.
            if (helloBusy) return;       // another call is still waiting for the core
            helloBusy = true;
            try { await HelloOnce(); }
            finally { helloBusy = false; }
        }
        async System.Threading.Tasks.Task HelloOnce()
        {
            // "wants" asks the core to send the app.exit event handled in OnCoreEvent.
            var r = await link.Request("hello", Json.Obj("name", "EvviVia", "pid", System.Diagnostics.Process.GetCurrentProcess().Id,
                "hwnd", link.Handle.ToInt64(), "version", Program.Version, "api", Program.CoreApi,
                "wants", new object[] { "app.exit" }), 5000);
            // A null answer means the 5 s timeout ran out. version_mismatch ends the process with
            // code 3. Any other refusal leaves greeted false, so Tick tries again.
            if (r == null || !Json.Bool(r, "ok", false))
            {
                string why = Json.Str(r, "err", "no answer");
                Log.Line("hello: the core did not answer or refused (" + why + ")");
                if (why == "version_mismatch")
                {
                    Log.Line("this Pro folder and SlyPilot.exe come from different downloads: Pro ends here");
                    Environment.Exit(3);
                }
                return;
            }
            greeted = true;
            Log.Line("hello: core " + Json.Str(Json.Sub(r, "v"), "core", "") + " api " + Json.Int(Json.Sub(r, "v"), "api", 0));
            SendCapabilities();
        }

        void SendCapabilities()
        {
            LicenseResult lr;
            // The result is read once, so that licensee, seats, edition and why all come from the
            // same evaluation.
            lock (gate) lr = lic;
            var have = new System.Collections.Generic.List<object>();
            // Only started modules are listed, in registration order.
            foreach (var m in modules) if (StartedHas(m.Id)) have.Add(m.Id);
            link.Post("capabilities", Json.Obj("have", have.ToArray(),
                "licensed", Licensed,
                "licensee", lr.Ok ? lr.Get("licensee") : "",
                "seats", lr.Ok ? lr.Get("seats") : "",
                "edition", lr.Ok ? lr.Get("edition") : "",
                "covers", lr.Covers, "ok", lr.Ok,
                "updatesUntil", lr.Ok ? lr.Get("updates-until") : "",
                "buildDate", ProBuild.Date,
                "why", ProGate.Allows(lr) ? "" : ProGate.WhyNot(lr),
                "version", Program.Version));
        }

        void OnCoreEvent(string name, System.Collections.Generic.Dictionary<string, object> v)
        {
            // Events arrive on a pool thread from CoreLink.Dispatch.
            if (name == "app.exit")
            {
                Log.Line("app.exit");
                Environment.Exit(0);
                return;
            }
            if (name == "licence.reload")
            {
                // SlyPilot just wrote a new licence file: read it now and tell it what is on now.
                ReloadLicense(true);
                SendCapabilities();
                return;
            }
            // The first started module that implements IProEvents and returns true takes the
            // event, and later modules never see it.
            foreach (var m in modules) if (m is IProEvents me && StartedHas(m.Id) && me.OnEvent(name, v)) break;
        }

        // Asks the licence server for a new lease while a lease exists: 12 hours after a renewal, sooner after a failure.
        async void CheckLeaseRenewal()
        {
            // Tick calls this every 2 s once greeted. validateBusy keeps a slow server call from
            // starting a second one.
            if (validateBusy) return;
            if (!File.Exists(Lease.LeasePath(dir))) return; // a stand-alone Pro never needs a server
            if (System.DateTime.UtcNow < nextValidateUtc) return;
            validateBusy = true;
            try
            {
                // Validate runs on a pool thread so the network call does not hold up the timer.
                var r = await System.Threading.Tasks.Task.Run(() => LicenseClient.Validate(dir));
                bool renewed = r != null && r.Ok;
                LicenseResult cur; lock (gate) cur = lic;
                bool was = cur != null && cur.Ok;
                // After a renewal the next try is in 12 h. After a failure it is 1 h while the
                // current licence is still genuine, and 10 min when it is not.
                nextValidateUtc = System.DateTime.UtcNow + (renewed ? System.TimeSpan.FromHours(12)
                                                          : was ? System.TimeSpan.FromHours(1) : System.TimeSpan.FromMinutes(10));
                Log.Line("lease renewal: " + (renewed ? "renewed" : "not renewed (" + (r != null ? r.Why : "?") + "), the lease on this PC stays as it was") + "; next try " + nextValidateUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                // Validate may rewrite the lease file. The non-forced reload notices that through
                // the stamp and re-evaluates the licence.
                if (ReloadLicense(false) && greeted) SendCapabilities();
            }
            catch (Exception ex)
            {
                // An exception waits 1 h before the next try, the same as a failure with a genuine
                // licence.
                nextValidateUtc = System.DateTime.UtcNow + System.TimeSpan.FromHours(1);
                Log.Line("lease renewal error: " + ex.Message);
            }
            finally { validateBusy = false; }
        }

        /// <summary>
        /// Steps in order: exit with 0 when the core window is gone, retry hello, reload a licence
        /// that changed, and renew the lease. Exceptions are swallowed so the timer keeps firing.
        /// </summary>
        void Tick()
        {
            try
            {
                if (!link.CoreAlive) { Log.Line("the core window is gone: exit"); Environment.Exit(0); }
                // Only calls made from Tick are counted, so hello is tried at most 31 times in
                // all, the constructor's call included.
                if (!greeted && helloTries < 30) { helloTries++; Hello(); }
                if (ReloadLicense(false) && greeted) SendCapabilities();
                if (greeted) CheckLeaseRenewal();
            }
            catch { }
        }
        int helloTries;

        protected override void ExitThreadCore()
        {
            // Every module is stopped, started or not, and then the link is disposed, which also
            // ends its sender thread.
            foreach (var m in modules) { try { m.Stop(); } catch { } }
            link.Dispose();
            base.ExitThreadCore();
        }
    }
}
