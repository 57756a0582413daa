using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvviVia.TalnoVo
{
    // === TalnoVo: the AI brain ===
    //
    // It drives a local agent program (Pi) over its line-by-line JSON protocol. The engine gets this PC's
    // tools through MCP and chooses by itself which to use. Each task's steps, streamed text and result
    // are reported to the core, which passes them on to the apps.
    //
    // The instructions that shape TalnoVo's answers come with the settings and are written to a small file
    // in the engine's folder before it starts.
    internal sealed class TalnoVoModule : IProModule, IProEvents
    {
        public string Id { get { return "talnovo"; } }

        private ProContext ctx;
        private PiDriver pi;
        /// <summary>
        /// Engine starts since the module started, reported in the state answer.
        /// </summary>
        private int starts;
        private Timer tick;
        private Timer flush;
        private bool busy;
        private int steps;
        private int turns;
        private long inTok;
        private long outTok;
        private DateTime taskStart;
        /// <summary>
        /// True only when the last EnsurePi call started a new process.
        /// </summary>
        private bool startedNow;
        /// <summary>
        /// Whether a prompt has been sent to the current engine process.
        /// </summary>
        private bool prompted;
        /// <summary>
        /// Whether the current process was started as a new conversation.
        /// </summary>
        private bool freshStart;
        /// <summary>
        /// Retries of the model service in a row; 0 once text or a tool step comes.
        /// </summary>
        private int retryAttempt;
        private DateTime retryAt;

        private readonly object gate = new object();
        private string runningKey = "";          // every setting the running engine was started with (executable, folder, model, tools, prompt, session folder)
        private string runningModel = "";        // the model of the running engine (shown in the state answer)
        private DateTime lastUse = DateTime.UtcNow;
        private int idleMin = 15;
        private string task = "";
        private int maxSteps = 20;
        private int maxSec = 180;
        private string stopWhy = "";             // why the task was stopped on purpose (asked, too many steps, too long, model busy)
        private string lastError = "";
        private readonly StringBuilder answer = new StringBuilder();
        private readonly StringBuilder pendingDelta = new StringBuilder();
        private readonly Dictionary<string, DateTime> toolStarted = new Dictionary<string, DateTime>();
        private string sessionsDir = "";          // where the conversation memory is written ("" when switched off for that request)
        private DateTime lastPrompt = DateTime.MinValue; // the last request (decides whether the conversation has gone cold)

        // Answers to commands sent with SendAndWait: key = command id, value = full reply.
        private readonly Dictionary<string, System.Threading.ManualResetEventSlim> waits = new Dictionary<string, System.Threading.ManualResetEventSlim>();
        private readonly Dictionary<string, Dictionary<string, object>> waitResults = new Dictionary<string, Dictionary<string, object>>();

        /// <summary>
        /// Sends one command and blocks for up to ms for the reply with the same id. The event is
        /// registered before sending so that a quick reply is not lost. Returns null when the
        /// engine is missing, the send fails or the time runs out; the entries are removed in every
        /// case.
        /// </summary>
        private Dictionary<string, object> SendAndWait(Dictionary<string, object> cmd, int ms)
        {
            string id = Json.Str(cmd, "id", "");
            var ev = new System.Threading.ManualResetEventSlim();
            lock (waits) waits[id] = ev;
            Dictionary<string, object> res = null;
            if (pi != null && pi.Send(cmd) && ev.Wait(ms))
                lock (waits) waitResults.TryGetValue(id, out res);
            lock (waits) { waits.Remove(id); waitResults.Remove(id); }
            return res;
        }
        private string retryMsg = "";            // the last error message from the model service while the engine retries

        public void Start(ProContext c)
        {
            ctx = c;
            // The tick runs every 2 s for the limits and the idle stop; the text flush runs every
            // 120 ms.
            tick = new Timer(delegate { Tick(); }, null, 2000, 2000);
            flush = new Timer(delegate { FlushText(); }, null, 120, 120);
            Log.Line("talnovo module started");
        }

        public void Stop()
        {
            // The timers go first, so no tick starts or stops an engine while it is being shut
            // down.
            try { tick.Dispose(); flush.Dispose(); } catch { }
            StopPi("module stopped");
        }

        /// <summary>
        /// Returns true for events this module takes and false for the rest. cal.next is handled
        /// apart from the "talnovo." events. A failing handler is logged with the exception type only
        /// and still counts as handled.
        /// </summary>
        public bool OnEvent(string name, Dictionary<string, object> v)
        {
            if (name == "cal.next") { CalNext(v); return true; }
            if (!name.StartsWith("talnovo.", StringComparison.Ordinal)) return false;
            try
            {
                switch (name)
                {
                    case "talnovo.prompt": Prompt(v); break;
                    case "talnovo.warm": Warm(v); break;
                    case "talnovo.steer": Control("steer", Json.Str(v, "text", "")); break;
                    case "talnovo.stop": Control("abort", ""); break;
                    case "talnovo.quit":
                        lock (gate)
                        {
                            // The running task gets its done answer before the engine goes,
                            // because OnPiExit ignores the exit of an engine stopped on purpose.
                            if (busy) FinishLocked(false, "stopped");
                        }
                        StopPi("asked"); Status("stopped", "asked"); break;
                    case "talnovo.state": State(Json.Int(v, "id", 0)); break;
                    case "talnovo.session": Session(v); break;
                    default: return false;
                }
            }
            catch (Exception x) { Log.Line("talnovo: " + name + " failed: " + x.GetType().Name); }
            return true;
        }

        // The next appointments from the user's own calendars: answered with a plain list, so that
        // every answer about "today" agrees with the others.
        private void CalNext(Dictionary<string, object> v)
        {
            long id = Json.Int(v, "id", 0);
            string config = Json.Str(v, "config", "");
            // hours is clamped to 1..48, and is 26 when missing.
            int hours = (int)Math.Max(1, Math.Min(48, Json.Int(v, "hours", 26)));
            // The calendars are read on a worker task so the event returns at once; the reply is
            // matched by id.
            Task.Run(delegate
            {
                var events = new List<object>(); var errors = new List<object>(); bool ok = true;
                try
                {
                    // With no config file, or one that does not exist, the answer is ok with an
                    // empty list.
                    if (config != "" && File.Exists(config))
                    {
                        Dictionary<string, string> extra; var all = ConnectorsConfig.Load(config, out extra);
                        string cache = Path.Combine(Path.GetDirectoryName(config), "connectors-cache");
                        var now = DateTime.Now;
                        foreach (var c in all.Where(delegate(ConnectorCfg x) { return x.On && x.Kind == "ics"; }))
                        {
                            try
                            {
                                // The window runs from 2 h ago, so an appointment already under
                                // way still shows, to hours ahead, in local time. Each calendar
                                // has its own cache file named after it.
                                string err; var occ = Ics.Occurrences(Ics.Fetch(c.Source, Path.Combine(cache, c.Name + ".ics"), out err), now.AddHours(-2), now.AddHours(hours), TimeZoneInfo.Local);
                                foreach (var o in occ)
                                {
                                    if (o.AllDay) continue; // an all-day entry is not an appointment
                                    events.Add(Json.Obj("cal", c.Name, "title", o.Summary, "t0", o.Start.ToString("yyyyMMddHHmmss"), "t1", o.End.ToString("yyyyMMddHHmmss")));
                                    // Reading a calendar stops once the list holds 300 entries.
                                    if (events.Count >= 300) break;
                                }
                            }
                            catch (Exception x) { errors.Add(c.Name); Log.Line("calendar " + c.Name + ": " + x.GetType().Name); }
                        }
                    }
                }
                catch (Exception x) { ok = false; Log.Line("cal.next: " + x.GetType().Name); }
                Log.Line("cal.next: " + events.Count + " event(s), " + errors.Count + " calendar(s) not read");
                ctx.Core.Post("cal.nextr", Json.Obj("id", id, "ok", ok ? 1 : 0, "events", events, "errors", errors));
            });
        }

        private void Prompt(Dictionary<string, object> v)
        {
            string t = Json.Str(v, "task", "");
            string text = Json.Str(v, "text", "");
            var cfg = Json.Sub(v, "cfg") ?? new Dictionary<string, object>();
            lock (gate)
            {
                // A second request while one runs is refused at once with "busy"; the running task
                // is left alone.
                if (busy) { Done(t, false, false, "busy", "", 0); return; }
                // Limits are clamped: maxSteps to 1..100, maxSec to 10..1800, idleMin to 1..240
                // minutes. Missing values give 20, 180 and 15.
                maxSteps = (int)Math.Max(1, Math.Min(100, Json.Int(cfg, "maxSteps", 20)));
                maxSec = (int)Math.Max(10, Math.Min(1800, Json.Int(cfg, "maxSec", 180)));
                idleMin = (int)Math.Max(1, Math.Min(240, Json.Int(cfg, "idleMin", 15)));
                string err;
                // New conversation only when asked for or when the last one has gone cold: a command from the same conversation keeps the thread.
                bool fresh = WantNew(cfg);
                if (!EnsurePi(cfg, out err, fresh))
                {
                    Status("failed", err);
                    Done(t, false, false, "engine_failed", "", 0);
                    return;
                }
                if (fresh && (startedNow || (!prompted && freshStart)))
                {
                    // The engine has just been started fresh (or was started fresh and not asked anything yet): the conversation is already new.
                    Log.Line("talnovo: a new conversation (a fresh engine)");
                }
                else if (fresh && !prompted)
                {
                    // The engine has only been running for other purposes (it was warmed up): stop it, then start the right way.
                    StopPi("a new conversation");
                    if (!EnsurePi(cfg, out err, true)) { Status("failed", err); Done(t, false, false, "engine_failed", "", 0); return; }
                    Log.Line("talnovo: a new conversation (a fresh engine)");
                }
                else if (fresh)
                {
                    // Start the new conversation without stopping the engine: the model stays loaded in memory.
                    var nr = SendAndWait(Json.Obj("id", "n-" + t, "type", "new_session"), 5000);
                    bool nok = nr != null && Json.Bool(nr, "success", false);
                    Log.Line("talnovo: a new conversation" + (nok ? "" : " (no answer: the engine starts again on a new one)"));
                    // With no confirmed reply the engine is restarted fresh, which also gives a
                    // new conversation.
                    if (!nok) { StopPi("no answer"); if (!EnsurePi(cfg, out err, true)) { Status("failed", err); Done(t, false, false, "engine_failed", "", 0); return; } }
                }
                // Which engine model this request uses: the stronger one only when asked and only when it is set up; otherwise the everyday one.
                string want = strongModel != "" && Json.Str(cfg, "useModel", "") == "strong" ? "strong" : "main";
                // curSlot tells which provider the running engine uses. Before the first request a
                // restart costs nothing; after it, the model is switched in place so the
                // conversation goes on.
                if (want != curSlot)
                {
                    if (!prompted)
                    {
                        // Nothing has been asked of the engine yet: start it again with the other model.
                        bool wasFresh = freshStart;
                        StopPi("another model");
                        if (!EnsurePi(cfg, out err, wasFresh || fresh)) { Status("failed", err); Done(t, false, false, "engine_failed", "", 0); return; }
                    }
                    else
                    {
                        var sr = SendAndWait(Json.Obj("id", "m-" + t, "type", "set_model",
                            "provider", want == "strong" ? "talnovo2" : "talnovo",
                            "modelId", want == "strong" ? strongModel : mainModel), 8000);
                        if (sr != null && Json.Bool(sr, "success", false))
                        {
                            // Only a confirmed switch changes curSlot; on failure the request goes
                            // on with the model already loaded.
                            curSlot = want;
                            SendAndWait(Json.Obj("id", "k-" + t, "type", "set_thinking_level", "level", want == "strong" ? strongThinking : mainThinking), 5000);
                            Log.Line("talnovo: " + (want == "strong" ? "the stronger model for this request" : "back to the everyday model"));
                        }
                        else Log.Line("talnovo: the model could not be switched (" + Short(Json.Str(sr, "error", "")) + ")");
                    }
                }
                // Every counter of the previous task is reset before the prompt is sent, because
                // records for the new task may follow at once.
                lastPrompt = DateTime.UtcNow;
                task = t;
                busy = true;
                steps = 0; turns = 0; inTok = 0; outTok = 0;
                stopWhy = ""; lastError = ""; retryAttempt = 0;
                answer.Clear();
                // pendingDelta has its own lock because FlushText runs on the timer without gate.
                lock (pendingDelta) pendingDelta.Clear();
                toolStarted.Clear();
                taskStart = DateTime.UtcNow;
                lastUse = taskStart;
                Log.Line("talnovo: task " + t + " (" + Log.Text(text, 60) + ")");
                var msg = Json.Obj("id", "p-" + t, "type", "prompt", "message", text);
                var imgs = Pictures(v);
                if (imgs.Count > 0) { msg["images"] = imgs.ToArray(); Log.Line("talnovo: " + imgs.Count + " picture(s) with the request"); }
                // When the prompt cannot be sent, busy is cleared so the next request is not
                // refused.
                if (!pi.Send(msg))
                { busy = false; Done(t, false, false, "engine_failed", "", 0); return; }
                // prompted is set only after the prompt went out. Prompt and Session use it to
                // decide whether a restart still costs nothing.
                prompted = true;
            }
        }

        private void Warm(Dictionary<string, object> v)
        {
            var cfg = Json.Sub(v, "cfg") ?? new Dictionary<string, object>();
            lock (gate)
            {
                // A warm-up never touches a running task.
                if (busy) return;
                bool was = pi != null && pi.Running;
                string err;
                if (!EnsurePi(cfg, out err, WantNew(cfg))) { Status("failed", err); return; }
                lastUse = DateTime.UtcNow; // the engine is being looked at: the idle clock starts after it
                // A new start already posts "ready" from EnsurePi; this covers an engine that was
                // already running.
                if (was) Status("ready", "warm");
            }
        }

        private void Control(string type, string text)
        {
            lock (gate)
            {
                if (pi == null || !pi.Running || !busy) return;
                if (type == "abort")
                {
                    // An abort keeps a reason already set by a limit, so the task reports why it
                    // was really stopped.
                    if (stopWhy == "") stopWhy = "stopped";
                    pi.Send(Json.Obj("id", "a-" + task, "type", "abort"));
                }
                else pi.Send(Json.Obj("id", "s-" + task, "type", "steer", "message", text));
                lastUse = DateTime.UtcNow;
            }
        }

        // Conversation memory switched from the menu: switch = go into the chosen past conversation; new = begin a new one.
        // The answer (success and the reason) goes back so that the list and the screen can be trusted.
        private void Session(Dictionary<string, object> v)
        {
            string action = Json.Str(v, "action", ""), path = Json.Str(v, "path", "");
            var cfg = Json.Sub(v, "cfg") ?? new Dictionary<string, object>();
            bool ok = false; string why = "";
            lock (gate)
            {
                string err;
                string folder = Json.Str(cfg, "sessionsDir", "");
                if (busy) why = "busy";
                else if (folder == "") why = "off_the_record";
                // Switching takes only an existing conversation file inside the chosen memory folder.
                else if (action == "switch" && (path == "" || !File.Exists(path) || !Path.GetFullPath(path).StartsWith(Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))) why = "no_such_session";
                else if (pi == null || !pi.Running || !prompted)
                {
                    // Not running, or not asked anything yet: the engine is started the right way, with the chosen conversation.
                    StopPi(pi != null && pi.Running ? "another conversation" : "");
                    // A copy, so that sessionPath does not stay in the caller's settings.
                    var c0 = new Dictionary<string, object>(cfg);
                    // Switching to a conversation: do not start a new one first (that would throw the chosen one away).
                    if (action == "switch") c0["sessionPath"] = path;
                    // fresh is true only for "new"; a switch starts with the chosen file instead.
                    ok = EnsurePi(c0, out err, action != "switch");
                    if (!ok) why = "engine_failed";
                    // lastPrompt is set to now so the next request does not find the chosen
                    // conversation cold.
                    lastPrompt = DateTime.UtcNow;
                }
                else if (!EnsurePi(cfg, out err, false)) why = "engine_failed";
                else
                {
                    var cmd = action == "switch"
                        ? Json.Obj("id", "w-" + DateTime.UtcNow.Ticks.ToString(), "type", "switch_session", "sessionPath", path)
                        : Json.Obj("id", "n-" + DateTime.UtcNow.Ticks.ToString(), "type", "new_session");
                    var r = SendAndWait(cmd, action == "switch" ? 8000 : 5000);
                    ok = r != null && Json.Bool(r, "success", false);
                    if (!ok) why = r == null ? "no_answer" : Json.Str(r, "error", "refused");
                    lastPrompt = DateTime.UtcNow;
                }
            }
            Log.Line("talnovo: session " + action + " ok=" + ok + (why != "" ? " (" + why + ")" : ""));
            // The answer is posted after gate is released.
            ctx.Core.Post("talnovo.sessionr", Json.Obj("action", action, "ok", ok, "why", why));
        }

        private void State(long id)
        {
            lock (gate)
            {
                ctx.Core.Post("talnovo.stater", Json.Obj("id", id,
                    "running", pi != null && pi.Running, "busy", busy, "task", task,
                    "pid", pi != null ? pi.Pid : 0, "model", runningModel, "starts", starts));
            }
        }
        /// <summary>
        /// Which provider the running engine uses: "main" or "strong".
        /// </summary>
        private string curSlot = "main";
        private string mainModel = "", strongModel = "";
        private string mainThinking = "off", strongThinking = "medium";
        private readonly HashSet<string> seenTypes = new HashSet<string>(); // Pi record types already written in the log once

        // === The model provider (models.json) ===
        //
        // The user's own model service as one Pi provider with ONE model. Tools are always offered; pictures
        // only if the model sees them. A Google generateContent link switches to "google-generative-ai" (and
        // loses a leading "models/" on the model name); an Anthropic link switches to "anthropic-messages".
        // A context window below 1024 is left out (the default stays); maxTokens below 256 is left out too.
        // The key is never written into the file: it is referenced as the environment variable $TALNOVO_KEY.
        public static Dictionary<string, object> ProviderFor(string baseUrl, string api, string model, bool vision, out string piModel, Dictionary<string, object> lim = null)
        {
            piModel = model ?? "";
            string b0 = (baseUrl ?? "").Trim().ToLowerInvariant();
            // Only an "openai-completions" setting is ever rewritten; any other api is passed on
            // as given.
            if (api == "openai-completions" && b0.Contains("generativelanguage.googleapis.com"))
            {
                api = "google-generative-ai";
                baseUrl = "https://generativelanguage.googleapis.com/v1beta";
                // "models/" is 7 characters long: "models/abc" becomes "abc".
                if (piModel.StartsWith("models/", StringComparison.OrdinalIgnoreCase)) piModel = piModel.Substring(7);
            }
            else if (api == "openai-completions")
            {
                // An Anthropic link: use Anthropic's own messages API on its link root.
                if (b0.StartsWith("https://api.anthropic.com") || b0.StartsWith("http://api.anthropic.com"))
                {
                    api = "anthropic-messages";
                    baseUrl = "https://api.anthropic.com";
                }
            }
            object[] input = vision ? new object[] { "text", "image" } : new object[] { "text" };
            var m = Json.Obj("id", piModel, "name", piModel, "input", input);
            // lim comes from the settings: context window, most words in the answer and, when known, the four prices in dollars per million.
            if (lim != null)
            {
                long ctxw = Json.Int(lim, "contextWindow", 0);
                long outmax = Json.Int(lim, "maxTokens", 0);
                if (ctxw >= 1024) m["contextWindow"] = ctxw;       // below 1024 the value is left out
                // Likewise maxTokens below 256 is left out: 200 is dropped, 4096 is written.
                if (outmax >= 256) m["maxTokens"] = outmax;
                if (Json.Bool(lim, "priced", false))
                    m["cost"] = Json.Obj("input", Num(lim, "costIn"), "output", Num(lim, "costOut"), "cacheRead", Num(lim, "costCacheRead"), "cacheWrite", Num(lim, "costCacheWrite"));
            }
            var prov = Json.Obj(
                "baseUrl", baseUrl, "api", api,
                // "$VAR": the engine reads the key from its environment, so the key is never a value in the file.
                "apiKey", "$TALNOVO_KEY",
                "models", new object[] { m });
            // compat: the request fields the service accepts (see CompatFor).
            var cmp = CompatFor(baseUrl, api);
            if (cmp != null) prov["compat"] = cmp;
            return prov;
        }

        /// <summary>
        /// The engine's thinking level, given to Pi when it starts:
        /// "minimal", "low", "medium" and "high" are passed on; anything else is "off".
        /// </summary>
        private static string Thinking(string s)
        {
            // Example: " High " gives "high"; "max" or null gives "off".
            s = (s ?? "").Trim().ToLowerInvariant();
            return (s == "minimal" || s == "low" || s == "medium" || s == "high") ? s : "off";
        }
        /// Marks the provider's model as a thinking model, so that a thinking level has an effect.
        private static void Reasoning(Dictionary<string, object> prov)
        {
            // Only the first model is marked; the provider holds one.
            var list = prov["models"] as object[];
            if (list != null && list.Length > 0 && list[0] is Dictionary<string, object> m0) m0["reasoning"] = true;
        }

        /// Picture files coming with a request ("images": a list of full names): the ones that exist and are of a fine size go to the engine as
        /// [{type:image,data:base64,mimeType}], alongside the text message. Up to four files.
        private static List<object> Pictures(Dictionary<string, object> v)
        {
            var images = new List<object>();
            object raw;
            if (v == null || !v.TryGetValue("images", out raw) || !(raw is System.Collections.IEnumerable) || raw is string) return images;
            foreach (var o in (System.Collections.IEnumerable)raw)
            {
                string p = Convert.ToString(o);
                // Entries past the fourth picture, empty names and missing files are skipped
                // silently; the rest of the list is still walked.
                if (images.Count >= 4 || string.IsNullOrEmpty(p) || !File.Exists(p)) continue;
                var fi = new FileInfo(p);
                // Empty files and files over 8 MiB (8,388,608 bytes) are left out. In Base64 the
                // largest allowed file grows to about 11.2 million characters.
                if (fi.Length <= 0 || fi.Length > 8 * 1024 * 1024) continue;
                string ext = fi.Extension.ToLowerInvariant();
                // The type comes from the extension alone; an unknown extension skips the file.
                string mime = ext == ".png" ? "image/png" : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : ext == ".gif" ? "image/gif" : ext == ".webp" ? "image/webp" : ext == ".bmp" ? "image/bmp" : "";
                if (mime == "") continue;
                images.Add(Json.Obj("type", "image", "data", Convert.ToBase64String(File.ReadAllBytes(p)), "mimeType", mime));
            }
            return images;
        }
        /// A value from the limits, read as a number (0 when missing or not a number).
        private static double Num(Dictionary<string, object> o, string k)
        {
            object v; double d = 0;
            // Both the text form and the parsing use the invariant culture, so 0.5 reads back as
            // 0.5 on a PC set to write decimals with a comma.
            if (o != null && o.TryGetValue(k, out v) && v != null) double.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d);
            return d;
        }

        /// <summary>
        /// The engine's settings.json: automatic compaction of the conversation sized to the model's context window,
        /// projects never trusted by default, an idle HTTP timeout unless the user set one, install telemetry off and
        /// cache warming off unless the user set it. Other settings already in the file are kept.
        /// </summary>
        public static string SettingsFor(string existing, long contextWindow)
        {
            Dictionary<string, object> s = null;
            // Text that is not valid JSON is dropped and the settings are rebuilt from scratch.
            try { if (!string.IsNullOrWhiteSpace(existing)) s = Json.Parse(existing); } catch { s = null; }
            if (s == null) s = new Dictionary<string, object>();
            long cw = contextWindow >= 1024 ? contextWindow : 128000;
            // Example: a window of 200000 gives reserve 16384 and recent 20000 (both capped). A
            // window of 8192 gives 2048 and 2730. An unknown window counts as 128000, giving 16384
            // and 20000.
            long reserve = Math.Min(16384, Math.Max(1024, cw / 4));
            long recent = Math.Min(20000, Math.Max(2048, cw / 3));
            var comp = Json.Sub(s, "compaction") ?? new Dictionary<string, object>();
            comp["enabled"] = true;
            comp["reserveTokens"] = reserve;
            comp["keepRecentTokens"] = recent;
            s["compaction"] = comp;
            // Trust and install telemetry are written every time, over any value in the file. The
            // idle timeout and cache warming are written only when absent.
            s["defaultProjectTrust"] = "never";
            if (!s.ContainsKey("httpIdleTimeoutMs")) s["httpIdleTimeoutMs"] = 120000;
            s["enableInstallTelemetry"] = false;
            if (!s.ContainsKey("cacheWarming")) s["cacheWarming"] = "off";
            return Json.Write(s);
        }

        // A check from the command line: "talnovo-test settings <cw> [file]" and "talnovo-test provider <baseUrl> <api> <model> [vision] [limits]".
        public static int TestCli(string[] a)
        {
            // a[0] is the command word itself. A window that is not a number throws from
            // long.Parse.
            if (a.Length >= 3 && a[1] == "settings")
            {
                string cur = a.Length > 3 && File.Exists(a[3]) ? File.ReadAllText(a[3]) : "";
                Console.Out.Write(SettingsFor(cur, long.Parse(a[2])));
                return 0;
            }
            if (a.Length >= 5 && a[1] == "provider")
            {
                Dictionary<string, object> lim = null;
                // The limits are given as JSON text in one argument.
                if (a.Length > 6) lim = Json.Parse(a[6]);
                string pm; var p = ProviderFor(a[2], a[3], a[4], a.Length > 5 && a[5] == "1", out pm, lim);
                Console.Out.Write(Json.Write(Json.Obj("model", pm, "provider", p)));
                return 0;
            }
            // Any other form prints the usage and returns 2.
            Console.Out.Write("usage: talnovo-test provider <baseUrl> <api> <model> [vision]"); return 2;
        }

        /// <summary>
        /// Provider "compat" settings: for an "openai-completions" service that is not OpenAI or OpenRouter, only the
        /// plain request fields are used (no "store", no developer role, "max_tokens", no prompt cache key, no long
        /// cache retention), so that a service that almost fits the OpenAI way of asking does not refuse the request.
        /// </summary>
        public static Dictionary<string, object> CompatFor(string baseUrl, string api)
        {
            // Only "openai-completions" gets a compat block. After ProviderFor's rewrite, Google
            // and Anthropic links never do.
            if (api != "openai-completions") return null;
            string b = (baseUrl ?? "").ToLowerInvariant();
            // A plain substring match on the link: OpenAI and OpenRouter get no compat block at
            // all.
            if (b.Contains("api.openai.com") || b.Contains("openrouter.ai")) return null;
            return Json.Obj("supportsStore", false, "supportsDeveloperRole", false, "maxTokensField", "max_tokens",
                "promptCacheKeyMode", "disabled", "supportsLongCacheRetention", false);
        }

        /// <summary>
        /// Whether this request starts a new conversation: when asked for (/new), or when the last request
        /// (or, with no engine running, the newest conversation file) is older than the configured gap.
        /// </summary>
        private bool WantNew(Dictionary<string, object> cfg)
        {
            string dir = Json.Str(cfg, "sessionsDir", "");
            if (dir == "") return false;                          // memory switched off for that request: nothing is remembered
            if (Json.Bool(cfg, "newTopic", false)) return true;   // /new: that word alone starts a new conversation
            long gapMin = Json.Int(cfg, "gapMin", 0);
            if (gapMin <= 0) return false;                        // treated as still going
            // Example: with gapMin 30, a last request 31 minutes ago starts a new conversation;
            // one 29 minutes ago keeps the thread.
            double gap = gapMin;
            DateTime last = lastPrompt;
            // With no engine running, lastPrompt is not used; the newest .jsonl file under the
            // folder stands in. If the folder cannot be read, the newest file found so far counts.
            if (pi == null || !pi.Running)
            {
                last = DateTime.MinValue;
                try { if (Directory.Exists(dir)) foreach (var f in Directory.GetFiles(dir, "*.jsonl", SearchOption.AllDirectories)) { var w = File.GetLastWriteTimeUtc(f); if (w > last) last = w; } } catch { }
            }
            return last != DateTime.MinValue && (DateTime.UtcNow - last).TotalMinutes > gap;   // no earlier conversation at all: not new
        }

        // === The engine: one Pi for all requests ===
        private bool EnsurePi(Dictionary<string, object> cfg, out string err, bool fresh = false)
        {
            // Keeps the running engine when its settings are unchanged; otherwise it writes the
            // engine's files and starts a new process. startedNow is cleared first, so it only
            // reports a start made in this call. On failure it returns false with err set to a
            // short text or an exception type name.
            err = "";
            startedNow = false;
            string pip = Json.Str(cfg, "pi", "");
            string dir = Json.Str(cfg, "agentDir", "");
            string mcp = Json.Str(cfg, "mcpExe", "");
            string baseUrl = Json.Str(cfg, "baseUrl", "");
            string model = Json.Str(cfg, "model", "");
            string api = Json.Str(cfg, "api", "openai-completions");
            string keyEnc = Json.Str(cfg, "keyEnc", "");
            string keyEnt = Json.Str(cfg, "keyEntropy", "");
            string tools = Json.Str(cfg, "tools", "");
            string sysPrompt = Json.Str(cfg, "system", "");
            bool vision = Json.Bool(cfg, "vision", false);
            string sessionsDir = Json.Str(cfg, "sessionsDir", "");
            // keepDays is clamped to 1..365, and is 7 when missing.
            int keepDays = (int)Math.Max(1, Math.Min(365, Json.Int(cfg, "keepDays", 7)));
            if (pip == "" || !File.Exists(pip)) { err = "the engine is not installed"; return false; }
            if (dir == "" || mcp == "" || baseUrl == "" || model == "") { err = "incomplete settings"; return false; }

            // The limits of the user's own model (empty = not known: the engine's defaults stay); the strong model's settings (empty: not set up).
            var lim = Json.Sub(cfg, "limits");
            var sg = Json.Sub(cfg, "strong");
            string sBase = Json.Str(sg, "baseUrl", "");
            string sModel = Json.Str(sg, "model", "");
            string sApi = Json.Str(sg, "api", "openai-completions");
            string sKeyEnc = Json.Str(sg, "keyEnc", "");
            if (sBase == "" || sModel == "") { sBase = ""; sModel = ""; } // incomplete: not used
            string mainThk = Thinking(Json.Str(cfg, "thinking", "off"));
            string strThk = Thinking(Json.Str(sg, "thinking", "medium"));
            bool useStrong = sModel != "" && Json.Str(cfg, "useModel", "") == "strong";
            var conn = Json.Sub(cfg, "connectors");
            string connFile = Json.Str(conn, "file", "");
            string connSig = Json.Str(conn, "sig", "");
            if (connFile != "" && !File.Exists(connFile)) connFile = "";   // no saved connections: the engine is not given an empty extra server
            bool deferred = Json.Bool(cfg, "moreTools", false);
            // The tools that stay directly visible when the others are deferred behind tool_search.
            object dt;
            List<string> directTools = cfg.TryGetValue("directTools", out dt) && dt is System.Collections.IList dl ? dl.Cast<object>().Select(delegate(object x){ return Convert.ToString(x); }).ToList() : new List<string>();
            // The key holds every setting that needs a new engine process. useModel and
            // sessionPath are not in it, so a switch of model or of conversation needs StopPi
            // first, as Prompt and Session do. The key lives only in memory, so the prompt's hash
            // only needs to be stable within this process. directTools is joined in order, so
            // reordering them restarts the engine.
            var key = pip + "|" + dir + "|" + mcp + "|" + baseUrl + "|" + model + "|" + api + "|" + keyEnc + "|" + tools + "|" + vision + "|" + sessionsDir + "|" + sysPrompt.GetHashCode() + "|" + sBase + "|" + sModel + "|" + sKeyEnc + "|" + mainThk + "|" + strThk + "|" + connFile + "|" + connSig + "|" + deferred.ToString() + "|" + string.Join(",", directTools) + "|" + Json.Str(conn, "exposure", "");
            // The running engine is kept as long as none of its settings changed.
            if (pi != null && pi.Running && key == runningKey) return true;
            // The old engine is stopped before the keys are read, so when a key cannot be read no
            // engine is left running.
            StopPi(pi != null && pi.Running ? "settings changed" : "");

            // "none" when no key is set, so the environment variables always get a value.
            string secret = "none", sSecret = "none";
            if (keyEnc != "")
            {
                // The keys are protected with DPAPI for the current Windows user and the given
                // entropy, so only that user on this PC can read them. The stronger model falls
                // back to the main entropy.
                try { secret = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(keyEnc), Encoding.UTF8.GetBytes(keyEnt), DataProtectionScope.CurrentUser)); }
                catch { err = "the key cannot be read"; return false; }
            }
            if (sModel != "" && sKeyEnc != "")
            {
                try { sSecret = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(sKeyEnc), Encoding.UTF8.GetBytes(Json.Str(sg, "keyEntropy", keyEnt)), DataProtectionScope.CurrentUser)); }
                catch { err = "the stronger model's key cannot be read"; return false; }
            }
            try
            {
                Directory.CreateDirectory(dir);
                string work = Path.Combine(dir, "work");
                Directory.CreateDirectory(work);

                string prompt = Path.Combine(dir, "system_prompt.txt");
                // Rewritten on every start, before the process reads it.
                File.WriteAllText(prompt, sysPrompt, new UTF8Encoding(false));
                // models.json: { "providers": { "<name>": { "baseUrl", "api", "apiKey", "models": [...] } } }. The key never goes into it:
                // the engine reads it from its environment.
                string piModel; var prov = ProviderFor(baseUrl, api, model, vision, out piModel, lim);
                // With thinking on, the model is marked as a thinking model; with thinking off nothing is said.
                if (mainThk != "off") Reasoning(prov);
                var provs = Json.Obj("talnovo", prov);
                string sPiModel = "";
                if (sModel != "")
                {
                    var snd = ProviderFor(sBase, sApi, sModel, Json.Bool(sg, "vision", false), out sPiModel, Json.Sub(sg, "limits"));
                    snd["apiKey"] = "$TALNOVO_KEY2"; // the stronger model's key, also given through the environment
                    if (strThk != "off") Reasoning(snd);
                    provs["talnovo2"] = snd;
                }
                var providers = Json.Obj("providers", provs);
                File.WriteAllText(Path.Combine(dir, "models.json"), Json.Write(providers), new UTF8Encoding(false));

                // mcp.json: the MCP servers the engine starts: the main bridge "slypilot" to this PC's tools and, when there are
                // saved connections, the connectors bridge beside it. Tool calls get 300 seconds. With more tools deferred, only the
                // chosen direct tools stay visible and the rest are found with tool_search.
                var sp = Json.Obj("command", mcp, "args", new object[] { "mcp", "--as", "TalnoVo" },
                    "exposure", "direct", "timeout", 300,
                    "description", "SlyPilot: this PC's desktops, windows, screen, sound and settings");
                if (deferred && directTools.Count > 0)
                {
                    sp["exposure"] = "deferred";
                    var te = new Dictionary<string, object>();
                    foreach (var t in directTools) te[t] = "direct";
                    sp["toolExposure"] = te;
                    sp["description"] = "SlyPilot: this PC's desktops, windows, screen, sound and settings; more of its tools (the drawing board, presenting, meetings, automations, events, transcribing) are found with tool_search";
                }
                var servers = Json.Obj("slypilot", sp);
                if (connFile != "")
                {
                    // The connectors bridge is this same program, started with "connectors-mcp".
                    servers["connectors"] = Json.Obj("command", Assembly.GetExecutingAssembly().Location,
                        "args", new object[] { "connectors-mcp", "--data", Json.Str(conn, "data", ""), "--config", connFile },
                        "exposure", deferred && Json.Str(conn, "exposure", "") == "deferred" ? "deferred" : "direct",
                        "timeout", 300, "description", Json.Str(conn, "desc", "The user's connected services"));
                }
                var mcpFile = Json.Obj("autoEnableCodemode", false, "mcpServers", servers);
                string settPath = Path.Combine(dir, "settings.json");
                File.WriteAllText(settPath, SettingsFor(File.Exists(settPath) ? File.ReadAllText(settPath) : "", lim != null ? Json.Int(lim, "contextWindow", 0) : 0), new UTF8Encoding(false));
                string authPath = Path.Combine(dir, "auth.json");
                // This only logs; auth.json is left as it is.
                try { if (File.Exists(authPath) && File.ReadAllText(authPath).Contains("\"talnovo\"")) Log.Line("talnovo: warning: auth.json in TalnoVo's folder has a key for talnovo; it is used instead of the key in SlyPilot"); } catch { }
                File.WriteAllText(Path.Combine(dir, "mcp.json"), Json.Write(mcpFile), new UTF8Encoding(false));

                // The conversation memory folder: old conversation files (".jsonl" only) are deleted after the keeping time;
                // the newest one is spared even if its time is up.
                if (sessionsDir != "")
                {
                    Directory.CreateDirectory(sessionsDir);
                    var files = Directory.GetFiles(sessionsDir, "*.jsonl", SearchOption.AllDirectories);
                    // The newest file is spared whatever its age, so the last conversation can
                    // always be taken up again. Example: with keepDays 7, a file last written 8
                    // days ago is deleted unless it is the newest.
                    string keepLast = files.OrderByDescending(delegate(string f) { try { return File.GetLastWriteTimeUtc(f); } catch { return DateTime.MinValue; } }).FirstOrDefault();
                    foreach (var f in files)
                    {
                        try
                        {
                            if (f == keepLast) continue;
                            if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalDays > keepDays) File.Delete(f);
                        }
                        catch { }
                    }
                }

                // The engine's environment: its folders, offline and no telemetry, and the keys.
                var pe = new Dictionary<string, string>();
                pe["PI_CODING_AGENT_DIR"] = dir;
                // The engine is always given a session folder; with memory off it points to a
                // folder that is never read back here.
                pe["PI_CODING_AGENT_SESSION_DIR"] = sessionsDir != "" ? sessionsDir : Path.Combine(dir, "sessions-unused");
                pe["PI_OFFLINE"] = "1";
                pe["PI_SKIP_VERSION_CHECK"] = "1";
                pe["PI_TELEMETRY"] = "0";
                pe["TALNOVO_KEY"] = secret;
                pe["TALNOVO_KEY2"] = sSecret;

                var d = new PiDriver();
                d.OnRecord = OnRecord;
                // The driver is captured so that OnPiExit can ignore the exit of a replaced or
                // stopped engine.
                d.OnExit = delegate(int code) { OnPiExit(d, code); };
                // Example: everyday model m1 with thinking low gives "talnovo/m1:low"; strong model
                // m2 with thinking off gives "talnovo2/m2".
                string modelArg = useStrong ? ("talnovo2/" + sPiModel + (strThk != "off" ? ":" + strThk : "")) : ("talnovo/" + piModel + (mainThk != "off" ? ":" + mainThk : ""));
                if (!d.Start(pip, PiDriver.BuildArgs(prompt, modelArg, tools, sessionsDir, true, !fresh, Json.Str(cfg, "sessionPath", ""), deferred), work, pe, out err)) { return false; }
                // Each new process begins unasked: prompted stays false until a prompt is sent.
                startedNow = true; prompted = false;
                freshStart = fresh;
                curSlot = useStrong ? "strong" : "main";
                mainModel = piModel; strongModel = sPiModel;
                mainThinking = mainThk; strongThinking = strThk;
                pi = d;
                runningKey = key;
                runningModel = model;
                starts++;
                this.sessionsDir = sessionsDir;
                // lastPrompt starts at the newest saved conversation file, so WantNew measures the
                // gap from the last conversation even right after a restart. With memory off it
                // stays MinValue.
                lastPrompt = DateTime.MinValue;
                if (sessionsDir != "")
                    foreach (var f in Directory.GetFiles(sessionsDir, "*.jsonl", SearchOption.AllDirectories)) { var w = File.GetLastWriteTimeUtc(f); if (w > lastPrompt) lastPrompt = w; }
                Log.Line("talnovo: engine started (pid " + pi.Pid + ", start " + starts + ")");
                Status("ready");
                return true;
            }
            catch (Exception x) { err = x.GetType().Name; return false; }
            finally
            {
                secret = null; sSecret = null;
            }
        }

        /// <summary>
        /// pi is swapped out under gate and the process is stopped outside it, so the wait of up to
        /// 3 s does not hold up records or ticks. Clearing pi first makes OnPiExit ignore this
        /// exit, so a stop on purpose posts no "crashed" status. Clearing runningKey makes the next
        /// EnsurePi start a new engine.
        /// </summary>
        private void StopPi(string why)
        {
            PiDriver old;
            lock (gate)
            {
                old = pi;
                pi = null;
                runningKey = "";
            }
            if (old == null) return;
            if (why != "") Log.Line("talnovo: engine stopped (" + why + ")");
            old.Stop(3000);
        }

        private void OnPiExit(PiDriver d, int code)
        {
            lock (gate)
            {
                // Only the current engine counts; exits of older drivers are dropped.
                if (d != pi) return;
                pi = null;
                runningKey = "";
                Log.Line("talnovo: the engine ended by itself (code " + code + (d.LastStderr != "" ? ", " + d.LastStderr : "") + ")");
                // A running task gets its done answer before the status, so the apps are not left
                // waiting.
                if (busy) FinishLocked(false, "engine_stopped");
            }
            Status("stopped", "crashed");
        }

        // === The records the engine sends back ===
        private void OnRecord(Dictionary<string, object> r)
        {
            string type = Json.Str(r, "type", "");
            // Questions the engine's extensions ask (select/confirm/input/editor) are answered as cancelled, so the engine
            // decides for itself and does not stay waiting; notices are only logged.
            if (type == "extension_ui_request")
            {
                string um = Json.Str(r, "method", ""), uid = Json.Str(r, "id", "");
                if (um == "select" || um == "confirm" || um == "input" || um == "editor")
                {
                    Log.Line("talnovo: Pi asked a question (" + um + "): answered cancelled");
                    // pi is read once, because another thread can replace it at any moment.
                    var d = pi;
                    if (d != null && uid != "") d.Send(Json.Obj("type", "extension_ui_response", "id", uid, "cancelled", true));
                }
                else if (um == "notify") Log.Line("talnovo: Pi notice (" + Json.Str(r, "notifyType", "") + "): " + Short(Json.Str(r, "message", "")));
                return;
            }
            // Record types not handled as usual are logged the first time they appear.
            lock (seenTypes) if (seenTypes.Add(type) && type != "response" && !type.StartsWith("message_", StringComparison.Ordinal) && !type.StartsWith("tool_execution_", StringComparison.Ordinal) && !type.StartsWith("turn_", StringComparison.Ordinal) && !type.StartsWith("agent_", StringComparison.Ordinal) && type != "auto_retry_start") Log.Line("talnovo: Pi said " + (type == "" ? "(no type)" : type) + " (first time)");
            if (type == "response")
            {
                // An answer someone waits for in SendAndWait goes there; the session statistics go on to the apps.
                string id = Json.Str(r, "id", "");
                var ev = default(System.Threading.ManualResetEventSlim);
                // Replies to SendAndWait are routed here, before lock (gate) below. Prompt and
                // Session wait while holding gate, so taking gate first would hold the reply back
                // until the wait timed out. A reply with an empty id is never matched.
                lock (waits) { if (id != "" && waits.TryGetValue(id, out ev)) { waitResults[id] = r; ev.Set(); return; } }
                if (Json.Str(r, "command", "") == "get_session_stats" && id.StartsWith("st-", StringComparison.Ordinal))
                {
                    var data = Json.Sub(r, "data");
                    object co; double cost = 0;
                    if (data != null && data.TryGetValue("cost", out co) && co != null) double.TryParse(Convert.ToString(co, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out cost);
                    var cu = Json.Sub(data, "contextUsage");
                    // The command id is "st-" plus the task, so Substring(3) gives the task back.
                    // Example: a cost of 0.0123456789 becomes "0.012346". context is -1 when the
                    // engine gave no percentage.
                    ctx.Core.Post("talnovo.stats", Json.Obj("task", id.Substring(3), "cost", cost.ToString("0.######", CultureInfo.InvariantCulture), "sessionFile", Json.Str(data, "sessionFile", ""), "context", Json.Int(cu, "percent", -1)));
                    return;
                }
            }
            lock (gate)
            {
                // Every record counts as activity: it resets both the idle clock and the 15 s
                // silence check in Tick.
                lastUse = DateTime.UtcNow;
                switch (type)
                {
                    case "response":
                        // The engine refused the prompt without asking the model: the task ends at once,
                        // instead of waiting for what is not coming.
                        if (Json.Str(r, "command", "") == "prompt" && !Json.Bool(r, "success", true) && busy)
                        { lastError = Json.Str(r, "error", ""); FinishLocked(false, "refused"); }
                        break;

                    case "message_start":
                        // The answer is cleared at each assistant message, so the text in
                        // talnovo.done is that of the last assistant message only, not of the whole
                        // task.
                        if (Json.Str(Json.Sub(r, "message"), "role", "") == "assistant") answer.Clear();
                        break;

                    case "message_update":
                        var ev = Json.Sub(r, "assistantMessageEvent");
                        // Only text deltas are kept; other kinds of update are not part of the
                        // answer.
                        if (Json.Str(ev, "type", "") != "text_delta") break;
                        string delta = Json.Str(ev, "delta", "");
                        answer.Append(delta);
                        lock (pendingDelta) pendingDelta.Append(delta);
                        retryAttempt = 0; // the model answered: the retrying is over
                        break;

                    case "message_end":
                        var msg = Json.Sub(r, "message");
                        if (Json.Str(msg, "role", "") != "assistant") break;
                        turns++;
                        var usage = Json.Sub(msg, "usage");
                        inTok += Json.Int(usage, "input", 0);
                        outTok += Json.Int(usage, "output", 0);
                        string merr = Json.Str(msg, "errorMessage", "");
                        if (merr != "") { lastError = merr.Length > 900 ? merr.Substring(0, 900) : merr; }
                        break;

                    case "tool_execution_start":

                        steps++;
                        retryAttempt = 0; // a new step is being made: the model had an answer
                        string toolName = ShortTool(Json.Str(r, "toolName", ""));
                        string startCallId = Json.Str(r, "toolCallId", "");
                        toolStarted[startCallId] = DateTime.UtcNow;
                        string args = "";
                        object a;
                        if (r.TryGetValue("args", out a) && a != null) args = Json.Write(a);
                        if (args.Length > 300) args = args.Substring(0, 300);
                        // Text streamed before the tool call goes out before its step, so the apps
                        // show both in order.
                        FlushText();
                        ctx.Core.Post("talnovo.step", Json.Obj("task", task, "n", steps, "tool", toolName, "args", args, "phase", "start"));
                        // The step that crosses the limit is still reported, then aborted: with
                        // maxSteps 20 the abort goes out as the 21st step starts. stopWhy keeps
                        // the first reason when several limits are hit.
                        if (steps > maxSteps && stopWhy == "")
                        {
                            stopWhy = "too_many_steps";
                            pi.Send(Json.Obj("id", "a-" + task, "type", "abort"));
                        }
                        break;

                    case "tool_execution_end":
                        string endCallId = Json.Str(r, "toolCallId", "");
                        DateTime startedAt;
                        int ms = toolStarted.TryGetValue(endCallId, out startedAt) ? (int)(DateTime.UtcNow - startedAt).TotalMilliseconds : 0;
                        long dur = Json.Int(r, "durationMs", -1);
                        // The engine's own duration wins. The local clock is the fallback, and the
                        // value is 0 when the start was never seen.
                        if (dur >= 0) ms = (int)dur;
                        ctx.Core.Post("talnovo.step", Json.Obj("task", task, "n", steps, "tool", ShortTool(Json.Str(r, "toolName", "")), "phase", "end", "ok", !Json.Bool(r, "isError", false), "ms", ms));
                        break;
                    case "auto_retry_start":
                        // attempt and retryAt feed the tick's rule that ends the task after three
                        // retries.
                        retryAttempt = (int)Json.Int(r, "attempt", 0);
                        retryAt = DateTime.UtcNow;
                        retryMsg = Json.Str(r, "errorMessage", "");
                        if (retryMsg.Length > 900) retryMsg = retryMsg.Substring(0, 900);
                        // A retry under way is not yet a failure; its error is kept in retryMsg
                        // instead.
                        lastError = "";
                        Status("retrying", Json.Str(r, "errorMessage", "").Substring(0, Math.Min(120, Json.Str(r, "errorMessage", "").Length)), (int)Json.Int(r, "attempt", 0));
                        break;
                    case "auto_retry_end":
                        if (!Json.Bool(r, "success", true))
                        {
                            lastError = Short(Json.Str(r, "finalError", ""));
                            if (lastError == "") lastError = "no answer after " + Json.Int(r, "attempt", 0) + " tries";
                            Status("gave_up", lastError, (int)Json.Int(r, "attempt", 0));
                            Log.Line("talnovo: the model service gave up after " + Json.Int(r, "attempt", 0) + " tries");
                        }
                        else lastError = "";
                        break;
                    case "compaction_start":
                        if (busy) ctx.Core.Post("talnovo.step", Json.Obj("task", task, "n", steps, "tool", "_compaction", "args", "", "phase", "start"));
                        Log.Line("talnovo: compacting the conversation (" + Json.Str(r, "reason", "") + ")");
                        break;
                    case "compaction_end":
                        if (busy) ctx.Core.Post("talnovo.step", Json.Obj("task", task, "n", steps, "tool", "_compaction", "phase", "end", "ok", !Json.Bool(r, "aborted", false) && Json.Str(r, "errorMessage", "") == "", "ms", 0));
                        if (Json.Str(r, "errorMessage", "") != "") Log.Line("talnovo: compaction failed: " + Short(Json.Str(r, "errorMessage", "")));
                        break;
                    case "agent_settled":
                    case "agent_end":
                        if (busy)
                        {
                            // Pi's agent_end carries an abort as its last message's stopReason.
                            var endMsgs = r.ContainsKey("messages") ? r["messages"] as System.Collections.IList : null;
                            bool aborted = Json.Bool(r, "aborted", false) || (endMsgs != null && endMsgs.Count > 0 && Json.Str(endMsgs[endMsgs.Count - 1] as Dictionary<string, object>, "stopReason", "") == "aborted");
                            // ok only when the task was not aborted and no model error was seen.
                            // An abort reports its chosen reason, or "stopped" when none was set.
                            FinishLocked(!aborted && lastError == "",
                                aborted ? (stopWhy != "" ? stopWhy : "stopped")
                                : (lastError != "" ? "model_error" : ""));
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Called with gate held. The busy check makes it run once per task, whichever of agent_end
        /// (or agent_settled), the tick, the engine's exit or quit gets there first. Only stopped,
        /// too_many_steps and too_long are reported as aborted; model_busy and refused are reported
        /// as failures.
        /// </summary>
        private void FinishLocked(bool ok, string why)
        {
            if (!busy) return;
            busy = false;
            // Pending text is sent before talnovo.done so the apps get the whole answer first.
            FlushText();
            string text = answer.ToString();
            // A model error with no streamed text sends the error itself as the answer.
            if (!ok && why == "model_error" && text == "") text = lastError;
            Done(task, ok, why == "stopped" || why == "too_many_steps" || why == "too_long", why, text,
                 (int)(DateTime.UtcNow - taskStart).TotalMilliseconds);
            Log.Line("talnovo: task " + task + " done ok=" + ok + (why != "" ? " why=" + why : "") + " steps=" + steps + " turns=" + turns + " tokens=" + inTok + "/" + outTok);
            lastUse = DateTime.UtcNow;
            // Ask for the session's cost and context use now; the answer goes on to the apps as talnovo.stats.
            if (pi != null && pi.Running) pi.Send(Json.Obj("id", "st-" + task, "type", "get_session_stats"));
        }

        private void Done(string t, bool ok, bool aborted, string why, string text, int ms)
        {
            ctx.Core.Post("talnovo.done", Json.Obj("task", t, "ok", ok, "aborted", aborted, "why", why, "text", text, "steps", steps, "turns", turns, "inTok", inTok, "outTok", outTok, "ms", ms));
        }
        private void Status(string state, string why = "", int attempt = 0)
        {
            ctx.Core.Post("talnovo.status", Json.Obj("state", state, "why", why, "attempt", attempt));
        }

        // The streamed text goes out to the apps in small batches (every 120 ms), not word by word.
        private void FlushText()
        {
            string delta;
            lock (pendingDelta)
            {
                // Runs on the 120 ms timer and from inside gate. The text is taken and cleared
                // under its own lock, so no delta is sent twice or lost.
                if (pendingDelta.Length == 0) return;
                delta = pendingDelta.ToString();
                pendingDelta.Clear();
            }
            ctx.Core.Post("talnovo.text", Json.Obj("task", task, "delta", delta));
        }

        // === The look-out (tick) ===
        private void Tick()
        {
            // Runs every 2 s on a timer thread. Exceptions are swallowed so that the timer keeps
            // running.
            try
            {
                bool idle;
                lock (gate)
                {
                    if (busy)
                    {
                        // A task that goes on too long is cut off (a quiet
                        // model must not keep a request waiting for ever; a repeat is always possible).
                        if ((DateTime.UtcNow - taskStart).TotalSeconds > maxSec && stopWhy == "" && pi != null)
                        { stopWhy = "too_long"; pi.Send(Json.Obj("id", "a-" + task, "type", "abort")); }
                        // The model service stays busy after three retries and 25 more seconds: the task is ended.
                        if (busy && stopWhy == "" && pi != null && retryAttempt >= 3 && (DateTime.UtcNow - retryAt).TotalSeconds > 25)
                        {
                            stopWhy = "model_busy"; lastError = retryMsg;
                            Log.Line("talnovo: the model service stayed busy after " + retryAttempt + " tries: the task ends");
                            pi.Send(Json.Obj("id", "a-" + task, "type", "abort"));
                        }
                        // A task that was stopped on purpose usually ends by itself; if the engine is
                        // silent, the answer to the request comes from here.
                        if (busy && stopWhy != "" && pi != null && (DateTime.UtcNow - lastUse).TotalSeconds > 15)
                            FinishLocked(false, stopWhy);
                    }
                    // Idle time is measured from lastUse, which prompts, warm-ups, steering and
                    // every record move forward. Example: idleMin 15 stops an unused engine
                    // between 15 min and about 15 min 2 s after last use.
                    idle = !busy && pi != null && (DateTime.UtcNow - lastUse).TotalMinutes >= idleMin;
                }
                if (idle)
                {
                    // StopPi is called outside gate so the process wait does not hold the lock.
                    StopPi("idle " + idleMin + " min");
                    Status("stopped", "idle");
                }
            }
            catch { }
        }

        private static string ShortTool(string n)
        {
            // SlyPilot's own tools are shown with their own names, without the bridge's prefix.
            if (!n.StartsWith("mcp__slypilot__", StringComparison.Ordinal)) return n;
            // Example: "mcp__slypilot__screen" becomes "screen".
            return n.Substring("mcp__slypilot__".Length);
        }

        private static string Short(string s)
        {
            s = s ?? "";
            // Cut to 120 characters for logs and statuses.
            return s.Length > 120 ? s.Substring(0, 120) : s;
        }
    }
}
