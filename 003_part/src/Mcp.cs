using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class Mcp
{
    /// <summary>
    /// Tasks whose Born time is older than this many milliseconds are dropped by TaskPurge, and
    /// clients are told this value as ttlMs. 3600000 ms is one hour.
    /// </summary>
    const long TASK_TTL_MS = 3600000;
    /// <summary>
    /// Cache lifetime, in milliseconds, that Hints gives modern clients for content that does not
    /// change while the program runs.
    /// </summary>
    const long TTL_CONTENT = 3600000;
    /// <summary>
    /// Host exit code that a probe returns while its condition is not yet true; DoWait and
    /// TaskAdvance keep polling on it and treat any other nonzero code as a failure.
    /// </summary>
    const int EXIT_NEXT = 5;
    /// <summary>
    /// The only version a request may name in _meta; HandleLine refuses any other with error -32022
    /// and the list from SupportedVersions.
    /// </summary>
    const string PROTOCOL = "2026-07-28";
    const string MCP_UI_EXT = "io.modelcontextprotocol/ui";
    const string MCP_TASKS_EXT = "io.modelcontextprotocol/tasks";
    /// <summary>
    /// MIME type that the client's ui extension must list in mimeTypes before UiOk offers the
    /// panel.
    /// </summary>
    const string UI_MIME = "text/html;profile=mcp-app";

    /// <summary>
    /// Counter that Progress increments; ToolsCall resets it to 0 at the start of each tool call,
    /// so a call's notifications are numbered 1, 2, 3 and so on.
    /// </summary>
    static long progressStep;
    /// <summary>
    /// Set by EnsureHost when it finds no host and there is no user desktop to start one on;
    /// HostRequest reads it to pick between two error answers.
    /// </summary>
    static bool noDesktop;
    /// <summary>
    /// True only while ToolsCall's HostRequest runs, and only for clients that take tasks; it tells
    /// HostRequest to hand an approval back through taskOffer instead of polling it. A finally
    /// block clears it, so resource reads and task polling never see it set.
    /// </summary>
    static bool taskOk;
    /// <summary>
    /// Approval id left by HostRequest for ToolsCall to turn into an approval task; null means no
    /// task is to be made.
    /// </summary>
    static object taskOffer;
    /// <summary>
    /// Appended to screenshot file names, so two shots taken in the same tick count still get
    /// different files.
    /// </summary>
    static int shotSeq;
    static long taskSeq;
    /// <summary>
    /// Progress token of the tool call being handled; the empty string stands for no token, and any
    /// other value, string or not, is sent back in progress notifications as it is.
    /// </summary>
    static object progressToken = "";
    /// <summary>
    /// Open tasks by id, with ordinal comparison so ids match exactly; only the handler thread
    /// reads or changes it.
    /// </summary>
    static readonly Dictionary<string, McpTask> tasks = new Dictionary<string, McpTask>(StringComparer.Ordinal);
    static readonly Random rnd = new Random();
    /// <summary>
    /// Serialises writes to stdout and stderr, which both the handler thread and the reader thread
    /// (for early ping answers) make.
    /// </summary>
    static readonly object outLock = new object();
    /// <summary>
    /// Guards curId and cancelled between the reader thread, which sets cancelled, and the handler
    /// thread, which sets and clears both.
    /// </summary>
    static readonly object stateLock = new object();
    /// <summary>
    /// Lines handed from the reader thread to Main; CompleteAdding at end of input ends Main's loop
    /// once every queued line is handled.
    /// </summary>
    static readonly BlockingCollection<string> queue = new BlockingCollection<string>();
    static Stream stdout;
    static Stream stderr;
    /// <summary>
    /// Name passed to the host with --as in every argv; Argv falls back to a fixed name while it is
    /// empty.
    /// </summary>
    static string clientName = "";
    /// <summary>
    /// Set from the --as command-line switch; while it is non-empty, names from clientInfo are
    /// ignored.
    /// </summary>
    static string forcedName = "";
    /// <summary>
    /// Capabilities of the client that sent the request now being handled; a modern request
    /// replaces it with its own, and a request without a version gets legacyCaps.
    /// </summary>
    static JObj caps = new JObj();
    /// <summary>
    /// Capabilities from the last initialize, kept so every later request without a version gets
    /// them.
    /// </summary>
    static JObj legacyCaps = new JObj();

    /// <summary>
    /// State of one background task. Kind is approval, ask or wait, and which fields are used
    /// depends on it: Aid for approval and ask; Verb, Flags, Texts and Shot to replay an approved
    /// request; Flags, Texts, T0 and Timeout for a wait. Deadline is used by every kind.
    /// </summary>
    sealed class McpTask
    {
        public string TaskId;
        public string Kind;
        public string Status;
        public string StatusMessage;
        public string CreatedAt;
        public string LastUpdatedAt;
        /// <summary>
        /// Now() in milliseconds at creation, used by TaskPurge; CreatedAt is the wall-clock string
        /// the client is shown.
        /// </summary>
        public long Born;
        /// <summary>
        /// Poll interval in milliseconds suggested to the client as pollIntervalMs.
        /// </summary>
        public long Poll;
        /// <summary>
        /// Finished tool result map, the same shape a direct call would get; TaskPublic shows it
        /// only when the task is completed.
        /// </summary>
        public JObj Result;
        public object Aid;
        public string Verb;
        public List<string> Flags;
        public List<string> Texts;
        /// <summary>
        /// Deadline in Now() milliseconds, after which TaskAdvance ends the task.
        /// </summary>
        public long Deadline;
        public long T0;
        public long Timeout;
        /// <summary>
        /// Path of the screenshot file the host is to write when an approval task is replayed;
        /// empty when the call takes no screenshot.
        /// </summary>
        public string Shot = "";
    }

    /// <summary>
    /// A token counts as present when it is any non-string value or a non-empty string, so a
    /// numeric token 0 still counts.
    /// </summary>
    static bool HasToken()
    {
        return !(progressToken is string) || (string)progressToken != "";
    }

    // A progress notification for the current call, numbered in order.
    static void Progress(string msg)
    {
        if (!HasToken())
        {
            return;
        }
        // Incremented before sending, so the first notification of a call carries progress 1.
        progressStep++;
        // Double quotes in msg become single quotes so that this hand-built JSON stays well
        // formed; the token itself goes through Json.Write.
        WriteLine("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/progress\",\"params\":{\"progressToken\":" + Json.Write(progressToken) + ",\"progress\":" + progressStep + ",\"message\":\"" + (msg.Replace("\"", "'")) + "\"}}");
    }

    /// <summary>
    /// Takes its step number from the caller, which keeps its own counter, and puts msg in as it
    /// is; both callers check HasToken first and pass fixed messages.
    /// </summary>
    static void ProgressStep(long step, string msg)
    {
        WriteLine("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/progress\",\"params\":{\"progressToken\":" + Json.Write(progressToken) + ",\"progress\":" + step + ",\"message\":\"" + msg + "\"}}");
    }

    // {"ok":false,"error":"...","message":"..."}, the shape the whole API uses for failures.
    static string ErrJson(string err, string msg)
    {
        // The same shape is built by hand in TaskAdvance's ask timeout and in AskInChat, but with
        // ok true, because those are answers rather than failures.
        JObj o = new JObj();
        o["ok"] = Json.False;
        o["error"] = err;
        o["message"] = msg;
        return Json.Write(o);
    }

    /// <summary>
    /// Keys of extra are written after ok, error and message, so an extra key with one of those
    /// names replaces it; DoWait and TaskAdvance add waited_ms this way.
    /// </summary>
    static string ErrJson(string err, string msg, JObj extra)
    {
        JObj o = new JObj();
        o["ok"] = Json.False;
        o["error"] = err;
        o["message"] = msg;
        foreach (KeyValuePair<string, object> kv in extra)
        {
            o[kv.Key] = kv.Value;
        }
        return Json.Write(o);
    }

    // Find SlyPilot's agent host, starting it if it is not running. Where there is no user
    // desktop, nothing is started and noDesktop says why.
    static IntPtr EnsureHost(out bool started)
    {
        // Both outputs are reset on each call so that a noDesktop left from an earlier call cannot
        // change the error given now.
        noDesktop = false;
        started = false;
        IntPtr h = AgentLink.FindHost();
        if (h != IntPtr.Zero)
        {
            return h;
        }
        // With no user desktop, started stays false and nothing is launched; HostRequest then
        // answers no_desktop.
        if (!AgentLink.UserDesktopHere())
        {
            noDesktop = true;
            return IntPtr.Zero;
        }
        // Set before the wait, so it stays true even when the host never appears; HostRequest then
        // gives a freshly started host forty tries.
        started = true;
        AgentLink.LaunchSlyPilot();
        // Wait up to 40 s for it to come up.
        long until = Now() + 40000;
        while (Now() < until)
        {
            // Polls every 500 ms, which makes about 80 checks in the 40 s.
            Thread.Sleep(500);
            h = AgentLink.FindHost();
            if (h != IntPtr.Zero)
            {
                return h;
            }
        }
        // Reached after 40 s; noDesktop is false here, so HostRequest answers not_running.
        return IntPtr.Zero;
    }

    // Send the host an argv (approvals, status, catalog ...).
    static string Agent(List<string> argv, int timeoutMs, out int code)
    {
        // Sends straight to whatever host FindHost finds, without starting one, retrying or
        // handling approval; used to poll and cancel approvals.
        return AgentLink.Request(argv, AgentLink.FindHost(), timeoutMs, out code);
    }

    static JObj ParseObj(string text)
    {
        string err;
        // Null when the text is not JSON or is JSON but not an object; a null text is parsed as
        // empty.
        return Json.Parse(text ?? "", out err) as JObj;
    }

    // Runs one verb on the host. When the host answers that the user must approve the request
    // (code 3), the call either becomes a task or waits here up to 50 s for the user's answer,
    // cancelling the request on screen if the client gives up.
    static string HostRequest(string verb, List<string> flags, List<string> texts, out int code)
    {
        // Code 2 is the failure code every early return here reports; a reply from the host
        // overwrites it.
        code = 2;
        bool fresh;
        IntPtr hwnd = EnsureHost(out fresh);
        if (hwnd == IntPtr.Zero)
        {
            code = 2;
            if (noDesktop)
            {
                return ErrJson("no_desktop", "SlyPilot is not running here, and this MCP server runs where there is no user desktop (a service, an SSH session or a contained Windows agent connector), so it does not start one. Start the MCP client in the user's own Windows session, where SlyPilot runs.");
            }
            return ErrJson("not_running", "SlyPilot is not running and could not be started.");
        }

        // A host that was just started gets more tries to take the request.
        string raw = "";
        // Tries are one second apart, so a host that was just started gets about 40 s to take the
        // request and a running host gets two tries.
        int tries = fresh ? 40 : 2;
        for (int i = 0; i < tries; i++)
        {
            // The handle is looked up again on each try, because a host that was just started may
            // only now have its window.
            hwnd = AgentLink.FindHost();
            if (hwnd != IntPtr.Zero)
            {
                raw = AgentLink.Request(Argv(verb, flags, texts, null), hwnd, 55000, out code);
            }
            // Any reply ends the loop, and so does AgentLink.Delivered being set even with an
            // empty reply, so a request the host has taken is never sent twice.
            if ((raw != "") || AgentLink.Delivered)
            {
                break;
            }
            Thread.Sleep(1000);
        }
        // An empty reply becomes no_reply with code 2, so ToolsCall marks it as an error.
        if (raw == "")
        {
            code = 2;
            return ErrJson("no_reply", "SlyPilot did not answer in time. A dialog may be open on the user's screen, or the program is busy.");
        }
        // Every code other than 3 is passed through as it is, and ToolsCall flags the result as an
        // error whenever the code is not 0.
        if (code != 3)
        {
            return raw;
        }

        JObj r = ParseObj(raw);
        JObj ap = (r != null) ? (r.Get("approval") as JObj) : null;
        // When the reply has no approval id, 0 is used, which Truthy reads as false, so the host's
        // reply is returned as it is.
        object aid = (ap != null && ap.Has("id")) ? ap["id"] : 0L;
        if (!Truthy(aid))
        {
            return raw;
        }
        if (taskOk)
        {
            // The client turns this into a task and calls back while the user answers on screen.
            taskOffer = aid;
            return raw;
        }

        // Poll the approval; a client cancel meanwhile cancels the request the user is shown,
        // or an Allow they click later would still go through.
        long giveUpAt = Now() + 50000;
        // The first keep-alive goes out 4 s after the wait begins, then one every 4 s.
        long nextChat = Now() + 4000;
        long chatN = 0;
        while (Now() < giveUpAt)
        {
            // Checks for a client cancel every 500 ms. The answer built after a cancel is never
            // written, because SendResult and SendError drop replies to a cancelled id; the code
            // is set only for the caller.
            if (McpSleep(500))
            {
                Agent(Argv("approval", new List<string> { "--cancel" }, new List<string> { S(aid) }, null), 15000, out code);
                code = 1;
                return ErrJson("cancelled", "The client cancelled this call.");
            }
            int wCode;
            // The approval is read afresh each round with no extra flags and its id as the only
            // text; a reply that does not parse gives an empty state and the loop goes on.
            string w = Agent(Argv("approval", new List<string>(), new List<string> { S(aid) }, null), 15000, out wCode);
            JObj wr = ParseObj(w);
            string st = (wr != null && wr.Has("state")) ? S(wr["state"]) : "";
            if (AhkEq(st, "approved"))
            {
                // Once approved, the original verb is sent again with --approval and the id as
                // extra flags, and that reply and its code become the call's result.
                return Agent(Argv(verb, flags, texts, new List<string> { "--approval", S(aid) }), 55000, out code);
            }
            if (AhkEq(st, "denied"))
            {
                code = 1;
                return ErrJson("approval_denied", "The user denied this request. Do not try again unless they ask you to.");
            }
            // A used approval is treated like an expired one: both need a new request.
            if (AhkEq(st, "expired") || AhkEq(st, "used"))
            {
                code = 1;
                return ErrJson("approval_expired", "The approval ran out before the user answered. Ask again if it is still needed.");
            }
            if (Now() >= nextChat && HasToken())
            {
                // Every few seconds, to reset the client's progress clock while the user decides.
                chatN++;
                nextChat = Now() + 4000;
                // Numbered by chatN, which counts only these notices, so the client sees 1, 2, 3
                // and so on.
                ProgressStep(chatN, "Waiting for the user to approve this on their screen");
            }
        }
        // Reached after 50 s with no decision; code 1 makes ToolsCall send this as an error
        // result.
        code = 1;
        return ErrJson("approval_timeout", "The user did not answer the approval window within 50 seconds. Tell them what you are waiting for (slypilot_notify) and ask again.");
    }

    /// <summary>
    /// Builds the MCP tool result: a text item with the host's whole answer, an optional PNG image
    /// item, isError and, for object answers, structuredContent.
    /// </summary>
    static JObj ToolResultMap(string rawJson, bool isError, string imageB64)
    {
        // The text content is the whole JSON answer, which is what agents without structured
        // content read. The structured copy lets schema-aware clients use it as-is.
        JArr content = new JArr();
        JObj text = new JObj();
        text["type"] = "text";
        text["text"] = rawJson;
        content.Add(text);
        if (!string.IsNullOrEmpty(imageB64))
        {
            JObj img = new JObj();
            img["type"] = "image";
            img["data"] = imageB64;
            img["mimeType"] = "image/png";
            content.Add(img);
        }

        JObj res = new JObj();
        res["content"] = content;
        res["isError"] = Json.Bool(isError);
        // Only an answer that begins with an opening brace is copied to structuredContent, wrapped
        // in JLit so it is written as raw JSON without parsing it again; any other answer goes out
        // as text only.
        if (rawJson.StartsWith("{"))
        {
            res["structuredContent"] = new JLit(rawJson);
        }
        return res;
    }

    /// <summary>
    /// The overload for results without an image.
    /// </summary>
    static void SendToolResult(object id, string rawJson, bool isError, bool modern)
    {
        SendToolResult(id, rawJson, isError, modern, "");
    }

    static void SendToolResult(object id, string rawJson, bool isError, bool modern, string imageB64)
    {
        SendResult(id, ToolResultMap(rawJson, isError, imageB64), modern);
    }

    /// <summary>
    /// Returns an empty string when the file cannot be read, which ToolResultMap takes to mean no
    /// image item.
    /// </summary>
    static string Base64File(string path)
    {
        try
        {
            return Convert.ToBase64String(File.ReadAllBytes(path));
        }
        catch (Exception)
        {
            return "";
        }
    }

    // The temp folder screenshots are written to.
    static string AgentTempDir()
    {
        // A trailing backslash is trimmed from the temp path before the two fixed subfolders are
        // joined to it.
        return System.IO.Path.Combine(System.IO.Path.GetTempPath().TrimEnd('\\'), "SlyPilot", "agent");
    }

    // One tool call. The progressToken the client sent is used for the long ones, and for a dialog
    // the client can work as a task, the call is handed back while the user answers on screen.
    static void ToolsCall(object id, JObj prm, JObj meta, bool modern)
    {
        // A missing name becomes empty, which FindTool never matches, so it is answered as an
        // unknown tool.
        string name = prm.Has("name") ? S(prm["name"]) : "";
        JObj args = (prm.Get("arguments") as JObj) ?? new JObj();
        // Looked up in ToolDefs, which is the catalogue as this client would list it.
        JObj def = FindTool(name);
        if (def == null)
        {
            // An unknown tool is a protocol error (-32602), while bad arguments below are tool
            // results with isError, which the agent itself gets to read.
            SendError(id, -32602L, "Unknown tool: " + name);
            return;
        }
        // Validate returns an empty string when the arguments fit the schema; anything else is the
        // message sent back.
        string bad = Validate(def, args);
        if (bad != "")
        {
            SendToolResult(id, ErrJson("invalid_arguments", bad), true, modern);
            return;
        }
        // The token comes from the request's _meta, which HandleLine passes in as meta; it and the
        // step counter are reset here, so a call never reuses the previous call's token.
        progressToken = meta.Has("progressToken") ? meta["progressToken"] : "";
        progressStep = 0;

        // These three tools run their own polling loops and answer themselves, so they skip Build
        // and the approval task below.
        if (name == "slypilot_wait")
        {
            DoWait(id, args, modern);
            return;
        }
        if (name == "slypilot_events")
        {
            DoEvents(id, args, modern);
            return;
        }
        if (name == "slypilot_ask")
        {
            DoAsk(id, args, modern, prm);
            return;
        }

        string verb;
        List<string> flags;
        List<string> texts;
        string err;
        // Build fills verb, flags and texts, or sets err for an action whose extra arguments are
        // missing.
        Build(name, args, out verb, out flags, out texts, out err);
        if (err != "")
        {
            SendToolResult(id, ErrJson("invalid_arguments", err), true, modern);
            return;
        }

        // A screenshot is written by the host to a file and shown back here (MCP image content),
        // so the agent gets the picture and nothing is lost in a text pipe.
        string shot = "";
        if (name == "slypilot_screenshot" || (name == "slypilot_board" && args.Has("action") && AhkEq(S(args["action"]), "shot")))
        {
            string dir = AgentTempDir();
            try
            {
                System.IO.Directory.CreateDirectory(dir);
            }
            catch (Exception)
            {
            }
            shotSeq++;
            // The file name is the text of the unsigned tick count followed by shotSeq, joined as
            // strings: a tick count of 123456 and shotSeq 2 give mcp_shot_1234562.png.
            shot = Path.Combine(dir, "mcp_shot_" + (uint)Environment.TickCount + shotSeq + ".png");
            // --out tells the host where to write the PNG, which is read back and deleted below,
            // or by TaskAdvance when the call became a task.
            flags.Add("--out");
            flags.Add(shot);
        }

        int code;
        // Set just for the HostRequest below and cleared in finally, so that other HostRequest
        // calls, such as resource reads and task polling, always poll approvals themselves.
        taskOk = TasksOk(modern);
        taskOffer = null;
        if (taskOk)
        {
            // The client turns the call into a task and calls back while the approval window is open.
            flags.Add("--approval-wait");
            // The task's deadline, set below to 610000 ms, is what TaskAdvance enforces on this
            // approval.
            flags.Add("600");
        }
        string raw;
        try
        {
            raw = HostRequest(verb, flags, texts, out code);
        }
        finally
        {
            taskOk = false;
        }
        // The call is answered with a task rather than a result; the task keeps the verb, flags,
        // texts and screenshot path so TaskAdvance can send the request again with --approval once
        // the user allows it.
        if (taskOffer != null)
        {
            McpTask t0 = TaskNew("approval", "Waiting for the user to click Allow on their screen");
            t0.Aid = taskOffer;
            t0.Verb = verb;
            t0.Flags = flags;
            t0.Texts = texts;
            t0.Shot = shot;
            // 610000 ms is 610 s from now.
            t0.Deadline = Now() + 610000;
            taskOffer = null;
            SendTask(id, t0);
            return;
        }
        string img = "";
        // The picture is read only when the host reports success, but the file is deleted either
        // way, so no screenshot is left in the temp folder.
        if (shot != "")
        {
            if (code == 0)
            {
                img = Base64File(shot);
            }
            try
            {
                File.Delete(shot);
            }
            catch (Exception)
            {
            }
        }
        // Any nonzero host code marks the result as an error; the host's JSON is sent unchanged as
        // text.
        SendToolResult(id, raw, (code != 0), modern, img);
    }

    // Adds "waited_ms" to a JSON object answer.
    static string WithWaited(string raw, long ms)
    {
        // Splices the field in before the closing brace of the text: {"ok":true} with 1500 gives
        // {"ok":true,"waited_ms":1500}. An answer that does not end with a brace is returned
        // unchanged.
        if (raw.EndsWith("}"))
        {
            return raw.Substring(0, raw.Length - 1) + ",\"waited_ms\":" + ms + "}";
        }
        return raw;
    }

    // Wait for a condition inside one call (nothing for the agent to poll). The host's probe
    // is one short check; this calls it every 300 ms until it succeeds, fails or runs out of
    // time. A long wait sends a progress notification every few seconds, and a client that
    // takes tasks gets the wait as a task instead.
    static void DoWait(object id, JObj a, bool modern)
    {
        string c = S(a["condition"]);
        bool taskHere = TasksOk(modern);
        // Clamped to 1 to 55 s inside a call, or 1 to 1800 s when the client takes tasks, with 20
        // s when none is given; 120 without tasks becomes 55.
        long timeout = a.Has("timeout") ? Math.Max(1L, Math.Min(taskHere ? 1800 : 55, Int(a["timeout"]))) : 20;

        List<string> flags = new List<string>();
        // The condition name is the first text after --, and the condition's own value, where it
        // has one, follows it.
        List<string> wargs = new List<string> { c };
        // Condition names are matched with AhkEq, so case does not matter for ASCII letters.
        if (AhkEq(c, "ui") || AhkEq(c, "text"))
        {
            if (!a.Has("text"))
            {
                SendToolResult(id, ErrJson("invalid_arguments", "condition " + c + " needs text"), true, modern);
                return;
            }
            AddTarget(flags, a);
            AddBool(flags, a, "gone", "gone");
            wargs.Add(S(a["text"]));
        }
        else if (AhkEq(c, "window") || AhkEq(c, "active"))
        {
            // Window conditions take only these filters and gone, not hwnd.
            string[] keys = { "title", "exe", "class", "desktop" };
            foreach (string key in keys)
            {
                AddFlag(flags, a, key, key);
            }
            AddBool(flags, a, "gone", "gone");
        }
        else if (AhkEq(c, "change") || AhkEq(c, "settle"))
        {
            AddTarget(flags, a);
            // Only settle passes ms on, as --quiet; change ignores it.
            if (AhkEq(c, "settle") && a.Has("ms"))
            {
                flags.Add("--quiet");
                flags.Add(Num(a["ms"]));
            }
        }
        else if (AhkEq(c, "desktop"))
        {
            if (!a.Has("n"))
            {
                SendToolResult(id, ErrJson("invalid_arguments", "condition desktop needs n"), true, modern);
                return;
            }
            wargs.Add(Num(a["n"]));
        }
        else // idle
        {
            // Every condition not matched above is handled as idle, which needs ms.
            if (!a.Has("ms"))
            {
                SendToolResult(id, ErrJson("invalid_arguments", "condition idle needs ms"), true, modern);
                return;
            }
            wargs.Add(Num(a["ms"]));
        }

        long t0 = Now();
        // The deadline is measured from t0, before the first probe, so probe time counts toward
        // the timeout.
        long until = t0 + timeout * 1000;
        if (taskHere)
        {
            // The first check goes out with the call; the rest come from tasks/get.
            string praw;
            int pcode;
            // One probe goes out before any task exists, so a condition that is already true, or a
            // probe that fails, is answered at once without a task.
            praw = HostRequest("probe", flags, wargs, out pcode);
            if (pcode == EXIT_NEXT)
            {
                McpTask tw = TaskNew("wait", "Waiting for " + c);
                tw.Flags = flags;
                tw.Texts = wargs;
                tw.T0 = t0;
                tw.Deadline = until;
                tw.Timeout = timeout;
                SendTask(id, tw);
                return;
            }
            // Success gets waited_ms 0, since only the one probe ran; a failure passes the host's
            // answer through as an error.
            SendToolResult(id, (pcode == 0) ? WithWaited(praw, 0) : praw, (pcode != 0), modern);
            return;
        }
        // Each round: one probe, then success, failure or timeout ends the call, else a 300 ms
        // sleep that a cancel cuts short.
        while (true)
        {
            int code;
            string raw = HostRequest("probe", flags, wargs, out code);
            if (code == 0)
            {
                SendToolResult(id, WithWaited(raw, Now() - t0), false, modern);
                return;
            }
            if (code != EXIT_NEXT)
            {
                SendToolResult(id, raw, true, modern);
                return;
            }
            // The timeout is checked after the probe, so a condition that comes true in the last
            // round is still reported as success.
            if (Now() >= until)
            {
                JObj extra = new JObj();
                extra["waited_ms"] = Now() - t0;
                SendToolResult(id, ErrJson("timeout", "The condition did not become true in " + timeout + " s.", extra), true, modern);
                return;
            }
            // A cancelled call returns without an answer; SendResult would drop one for the
            // cancelled id anyway.
            if (McpSleep(300))
            {
                return;
            }
            long waited = Now() - t0;
            // A keep-alive every few seconds, so a client whose clock runs out at around a minute
            // does not give up on a wait that asked to be this long.
            if (waited > 4000 && waited / 300 % 14 == 0)
            {
                // waited/300 counts 300 ms slots and fires on multiples of 14: at 4200 ms the
                // count is 14, at 8400 ms it is 28, so roughly every 4.2 s once past the first 4
                // s.
                Progress("Waiting for the condition (" + (waited / 1000) + " s)");
            }
        }
    }

    // The host's event queue. With a wait, it is asked again every 400 ms until something comes
    // in or the wait runs out.
    static void DoEvents(object id, JObj a, bool modern)
    {
        List<string> flags = new List<string>();
        // since is passed through as it is, so the host decides which events are new.
        AddFlag(flags, a, "since", "since");
        // The wait is clamped to 0 to 55 s, and 0, the default, means one read answered at once.
        long waitSec = a.Has("wait") ? Math.Max(0L, Math.Min(55, Int(a["wait"]))) : 0;
        long until = Now() + waitSec * 1000;
        while (true)
        {
            int code;
            string raw = HostRequest("events", flags, new List<string>(), out code);
            // Answer at once unless asked to wait and nothing has come in yet.
            if (code != 0 || waitSec == 0 || raw.IndexOf("\"events\":[]", StringComparison.OrdinalIgnoreCase) < 0 || Now() >= until)
            {
                SendToolResult(id, raw, (code != 0), modern);
                return;
            }
            // Asked again every 400 ms; a client cancel ends the call with no answer.
            if (McpSleep(400))
            {
                return;
            }
        }
    }

    // Ask the user a question on their screen and wait for the answer, or hand it back as a task.
    static void DoAsk(object id, JObj a, bool modern, JObj prm)
    {
        // The chat route needs all three: in_chat set, a modern request and a client that accepts
        // form elicitation; otherwise the question goes to a window on the user's screen.
        if (a.Has("in_chat") && Truthy(a["in_chat"]) && modern && ElicitOk())
        {
            AskInChat(id, a, prm ?? new JObj());
            return;
        }
        bool taskHere = TasksOk(modern);
        // Clamped to 10 to 55 s, or up to 300 s when tasks are possible, with 45 s when none is
        // given; a timeout of 5 becomes 10.
        long timeout = a.Has("timeout") ? Math.Max(10, Math.Min(taskHere ? 300 : 55, Int(a["timeout"]))) : 45;
        List<string> choices = new List<string>();
        if (a.Has("choices"))
        {
            JArr arr = (JArr)a["choices"];
            foreach (object c in arr)
            {
                // Choices are sent joined with '|', so a '|' inside one becomes a space first:
                // "A|B" becomes "A B".
                choices.Add(S(c).Replace("|", " "));
            }
        }
        else
        {
            choices.Add("Yes");
            choices.Add("No");
        }
        int code;
        // The host gets the choices and the timeout in seconds as flags and the question as the
        // only text.
        string raw = HostRequest("ask", new List<string> { "--choices", string.Join("|", choices.ToArray()), "--timeout", timeout.ToString() }, new List<string> { S(a["question"]) }, out code);
        JObj ro = ParseObj(raw);
        // A failed request, or an answer without an ask object, goes back as an error result.
        if (code != 0 || ro == null || !ro.Has("ask"))
        {
            SendToolResult(id, raw, true, modern);
            return;
        }
        // The id of the question on screen, used to read or cancel its answer.
        object aid = ((JObj)ro["ask"])["id"];
        if (taskHere)
        {
            McpTask tk = TaskNew("ask", "Waiting for the user to answer on their screen");
            tk.Aid = aid;
            // The task runs 15 s past the timeout given to the host before TaskAdvance reports it
            // as expired.
            tk.Deadline = Now() + (timeout + 15L) * 1000;
            SendTask(id, tk);
            return;
        }
        // Inside a call, polling goes on until 3 s past the timeout the host was given.
        long give = Now() + (timeout + 3L) * 1000;
        long next = Now() + 4000;
        long n = 0;
        while (true)
        {
            if (McpSleep(500))
            {
                // On a client cancel, the question on screen is withdrawn too, and the call
                // returns with no answer.
                HostRequest("answer", new List<string> { "--cancel" }, new List<string> { S(aid) }, out code);
                return;
            }
            string r = HostRequest("answer", new List<string>(), new List<string> { S(aid) }, out code);
            JObj o = ParseObj(r);
            string st = (o != null && o.Has("state")) ? S(o["state"]) : "";
            // Any state other than pending, including none at all when the reply does not parse,
            // ends the call with the host's reply as it is, never flagged as an error.
            if (!AhkEq(st, "pending"))
            {
                SendToolResult(id, r, false, modern);
                return;
            }
            if (Now() >= next && HasToken())
            {
                n++;
                next = Now() + 4000;
                ProgressStep(n, "Waiting for the user to answer on their screen");
            }
            // After the give-up time, the last pending reply is sent as the result, not as an
            // error.
            if (Now() > give)
            {
                SendToolResult(id, r, false, modern);
                return;
            }
        }
    }

    // Ask the user in their chat instead of opening a window, when the client answers an elicitation.
    static void AskInChat(object id, JObj a, JObj prm)
    {
        int code;
        // The agent status is read first, so a question is never put in the chat while agent
        // control is off or paused.
        string raw = HostRequest("status", new List<string>(), new List<string>(), out code);
        JObj status = ParseObj(raw);
        JObj agent = (status != null) ? (status.Get("agent") as JObj) : null;
        if (agent == null)
        {
            SendToolResult(id, raw, true, true);
            return;
        }
        if (!agent.Has("level_number"))
        {
            // This exception is caught in HandleLine and answered as an internal error (-32603).
            throw new InvalidOperationException("Item has no value.");
        }
        // A level that is missing a number reads as 0 through NumberValueLoose and is treated as
        // switched off.
        if (NumberValueLoose(agent["level_number"]) < 1)
        {
            SendToolResult(id, ErrJson("agent_off", "Agent control is switched off. The user can turn it on in the SlyPilot tray menu: Agent Control."), true, true);
            return;
        }
        object paused = agent.Get("paused");
        // Only a number, or numeric text, equal to 1 counts as paused; any other value lets the
        // question go ahead.
        if (paused != null && IsNumber(paused) && NumberValue(paused) == 1)
        {
            SendToolResult(id, ErrJson("agent_paused", "The user paused agent control. Ask them to resume it."), true, true);
            return;
        }
        List<string> opts = new List<string>();
        JArr given = a.Has("choices") ? (JArr)a["choices"] : new JArr(new object[] { "Yes", "No" });
        foreach (object o in given)
        {
            string t = AhkTrim(S(o));
            // Blank choices are dropped, at most four are kept and each is cut to 40 characters.
            if (t != "" && opts.Count < 4)
            {
                opts.Add(Left(t, 40));
            }
        }
        // Fewer than two usable choices fall back to Yes and No, so the form always offers a real
        // choice.
        if (opts.Count < 2)
        {
            opts = new List<string> { "Yes", "No" };
        }
        // A reply to the elicitation this request itself sent, arriving as params.inputResponses.
        JObj ir = (prm.Get("inputResponses") as JObj);
        // The key answer matches the key this method gives its own inputRequests below, so only a
        // reply to that request is read here.
        if (ir != null && ir.Get("answer") is JObj)
        {
            JObj ans = (JObj)ir["answer"];
            string act = ans.Has("action") ? S(ans["action"]) : "";
            JObj content = ans.Get("content") as JObj;
            // An accepted choice must match one of the options, ignoring ASCII case; the answer
            // then gives the option's index and its own spelling. A choice that matches none falls
            // through and the question is asked again.
            if (AhkEq(act, "accept") && content != null && content.Has("choice"))
            {
                string chosen = S(content["choice"]);
                for (int i = 0; i < opts.Count; i++)
                {
                    if (AhkEq(opts[i], chosen))
                    {
                        JObj r = new JObj();
                        r["ok"] = Json.True;
                        r["state"] = "answered";
                        r["index"] = (long)i;
                        r["choice"] = opts[i];
                        r["via"] = "chat";
                        SendToolResult(id, Json.Write(r), false, true);
                        return;
                    }
                }
            }
            else if (AhkEq(act, "decline") || AhkEq(act, "cancel"))
            {
                JObj r = new JObj();
                r["ok"] = Json.True;
                r["state"] = AhkEq(act, "decline") ? "declined" : "cancelled";
                r["via"] = "chat";
                SendToolResult(id, Json.Write(r), false, true);
                return;
            }
        }
        // Ask the question in the chat itself, with the options as a choice list.
        string question = Left(AhkTrim(S(a["question"])), 300);
        // The form has one required string property, choice, restricted by enum to the options, so
        // the client can only send back one of them.
        JObj enum0 = new JObj();
        enum0["type"] = "string";
        enum0["title"] = "Your answer";
        JArr choiceEnum = new JArr();
        foreach (string c in opts)
        {
            choiceEnum.Add(c);
        }
        enum0["enum"] = choiceEnum;
        JObj props = new JObj();
        props["choice"] = enum0;
        JObj schema = new JObj();
        schema["type"] = "object";
        schema["properties"] = props;
        schema["required"] = new JArr(new object[] { "choice" });
        JObj ask = new JObj();
        ask["mode"] = "form";
        ask["message"] = question;
        ask["requestedSchema"] = schema;
        JObj payload = new JObj();
        payload["method"] = "elicitation/create";
        payload["params"] = ask;
        JObj input = new JObj();
        input["answer"] = payload;
        JObj res = new JObj();
        // input_required tells a modern client to get the user's answer and call again with
        // inputResponses, which the branch above reads.
        res["resultType"] = "input_required";
        res["inputRequests"] = input;
        SendResult(id, res, true);
    }

    /// <summary>
    /// Null and anything that is not a number give 0.
    /// </summary>
    static double NumberValueLoose(object v)
    {
        return (v != null && IsNumber(v)) ? NumberValue(v) : 0;
    }

    /// <summary>
    /// Counts longs, doubles and text that parses as an invariant float after trimming spaces and
    /// tabs: " 2.5" counts, "1,5" does not.
    /// </summary>
    static bool IsNumber(object v)
    {
        if (v is long || v is double)
        {
            return true;
        }
        string s = v as string;
        if (s != null)
        {
            double d;
            return double.TryParse(s.Trim(' ', '\t'), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }
        return false;
    }

    /// <summary>
    /// Call only when IsNumber is true; anything else fails the cast or the parse and throws.
    /// </summary>
    static double NumberValue(object v)
    {
        if (v is long)
        {
            return (long)v;
        }
        if (v is double)
        {
            return (double)v;
        }
        return double.Parse(((string)v).Trim(' ', '\t'), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// UTC time to the second in ISO 8601 form, used for the createdAt and lastUpdatedAt shown to
    /// clients.
    /// </summary>
    static string IsoNow()
    {
        return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Runs on each TaskNew and on each tasks request, so an old task is removed before anyone can
    /// look it up; the keys are collected first because removing entries while enumerating the
    /// dictionary throws.
    /// </summary>
    static void TaskPurge()
    {
        List<string> dead = new List<string>();
        foreach (KeyValuePair<string, McpTask> kv in tasks)
        {
            if (Now() - kv.Value.Born > TASK_TTL_MS)
            {
                dead.Add(kv.Key);
            }
        }
        foreach (string k in dead)
        {
            tasks.Remove(k);
        }
    }

    /// <summary>
    /// Purges first, then registers the new task as working. Ids read
    /// sly-&lt;kind&gt;-&lt;seq&gt;-&lt;six random digits&gt;, such as sly-wait-3-482915; the
    /// counter keeps them unique within a run.
    /// </summary>
    static McpTask TaskNew(string kind, string msg)
    {
        TaskPurge();
        taskSeq++;
        string now = IsoNow();
        McpTask t = new McpTask();
        t.TaskId = "sly-" + kind + "-" + taskSeq + "-" + rnd.Next(100000, 1000000);
        t.Kind = kind;
        t.Status = "working";
        t.StatusMessage = msg;
        t.CreatedAt = now;
        t.LastUpdatedAt = now;
        t.Born = Now();
        // Waits suggest a 1 s poll interval and approvals and questions 2 s.
        t.Poll = kind == "wait" ? 1000 : 2000;
        tasks[t.TaskId] = t;
        return t;
    }

    /// <summary>
    /// The task as the client sees it. The result is added only when detailed is set and the task
    /// is completed, and statusMessage is left out when it is empty.
    /// </summary>
    static JObj TaskPublic(McpTask t, bool detailed)
    {
        JObj o = new JObj();
        o["taskId"] = t.TaskId;
        o["status"] = t.Status;
        o["createdAt"] = t.CreatedAt;
        o["lastUpdatedAt"] = t.LastUpdatedAt;
        o["ttlMs"] = TASK_TTL_MS;
        o["pollIntervalMs"] = t.Poll;
        if (t.StatusMessage != "")
        {
            o["statusMessage"] = t.StatusMessage;
        }
        if (detailed && t.Status == "completed" && t.Result != null)
        {
            o["result"] = t.Result;
        }
        return o;
    }

    /// <summary>
    /// Answers the original tools/call with the task's public fields and resultType task, which
    /// SendResult leaves as it is; the result itself comes later through tasks/get.
    /// </summary>
    static void SendTask(object id, McpTask t)
    {
        JObj o = TaskPublic(t, false);
        o["resultType"] = "task";
        SendResult(id, o, true);
    }

    /// <summary>
    /// Marks the task completed with the same result map a direct call would have sent, and clears
    /// the status message.
    /// </summary>
    static void TaskDone(McpTask t, string rawJson, bool isError, string img)
    {
        t.Status = "completed";
        t.StatusMessage = "";
        t.Result = ToolResultMap(rawJson, isError, img);
        t.LastUpdatedAt = IsoNow();
    }

    // One check of a background task, run on each tasks/get while it is working.
    static void TaskAdvance(McpTask t)
    {
        // Approvals are read with Agent, which neither starts nor waits for the host; each
        // tasks/get makes at most one check.
        if (t.Kind == "approval")
        {
            int ac;
            string raw = Agent(Argv("approval", new List<string>(), new List<string> { S(t.Aid) }, null), 15000, out ac);
            JObj o = ParseObj(raw);
            string st = (o != null && o.Has("state")) ? S(o["state"]) : "";
            if (AhkEq(st, "approved"))
            {
                // The approved request is sent again with --approval and the id, and its reply and
                // code become the task's result.
                string r = Agent(Argv(t.Verb, t.Flags, t.Texts, new List<string> { "--approval", S(t.Aid) }), 55000, out ac);
                // An empty reply becomes no_reply, so the task never completes with empty text.
                if (r == "")
                {
                    r = ErrJson("no_reply", "SlyPilot did not answer in time.");
                }
                string img = "";
                if (t.Shot != "")
                {
                    // The screenshot is read only on success and deleted either way, as in
                    // ToolsCall.
                    if (ac == 0)
                    {
                        img = Base64File(t.Shot);
                    }
                    try
                    {
                        File.Delete(t.Shot);
                    }
                    catch (Exception)
                    {
                    }
                }
                TaskDone(t, r, (ac != 0), img);
                return;
            }
            if (AhkEq(st, "denied"))
            {
                TaskDone(t, ErrJson("approval_denied", "The user denied this request. Do not try again unless they ask you to."), true, "");
                return;
            }
            // Unlike the in-call loop in HostRequest, a cancelled approval state also ends the
            // task as expired.
            if (AhkEq(st, "expired") || AhkEq(st, "used") || AhkEq(st, "cancelled"))
            {
                TaskDone(t, ErrJson("approval_expired", "The approval ran out before the user answered. Ask again if it is still needed."), true, "");
                return;
            }
            // Checked only after the state is read, so an approval answered just before the
            // deadline still counts.
            if (Now() > t.Deadline)
            {
                // Cancel the request the user is shown, too, or the client giving up would not
                // keep their window from doing it.
                Agent(Argv("approval", new List<string> { "--cancel" }, new List<string> { S(t.Aid) }, null), 15000, out ac);
                TaskDone(t, ErrJson("approval_timeout", "The user did not answer the approval window within 10 minutes."), true, "");
            }
            return;
        }
        if (t.Kind == "ask")
        {
            int ac;
            // Questions use HostRequest, so a host that has gone away is started again for this
            // check.
            string raw = HostRequest("answer", new List<string>(), new List<string> { S(t.Aid) }, out ac);
            JObj o = ParseObj(raw);
            string st = (o != null && o.Has("state")) ? S(o["state"]) : "";
            // Any real state other than pending is the final answer and becomes the result,
            // flagged as an error only when the host code is nonzero.
            if (!AhkEq(st, "pending") && st != "")
            {
                TaskDone(t, raw, (ac != 0), "");
                return;
            }
            // No readable state together with a failing code ends the task with the host's reply
            // as an error.
            if (st == "" && ac != 0)
            {
                TaskDone(t, raw, true, "");
                return;
            }
            // Past the deadline the task ends with a made-up expired answer, not an error, in the
            // same shape the host uses for answers.
            if (Now() > t.Deadline)
            {
                JObj ex = new JObj();
                ex["ok"] = Json.True;
                ex["id"] = t.Aid;
                ex["state"] = "expired";
                TaskDone(t, Json.Write(ex), false, "");
            }
            return;
        }
        if (t.Kind == "wait")
        {
            int wc;
            // One probe per tasks/get, so a wait task moves on only as often as the client polls
            // it.
            string raw = HostRequest("probe", t.Flags, t.Texts, out wc);
            if (wc == 0)
            {
                TaskDone(t, WithWaited(raw, Now() - t.T0), false, "");
                return;
            }
            if (wc != EXIT_NEXT)
            {
                TaskDone(t, raw, true, "");
                return;
            }
            // Timeout uses the same answer and waited_ms field as the in-call wait in DoWait.
            if (Now() >= t.Deadline)
            {
                JObj extra = new JObj();
                extra["waited_ms"] = Now() - t.T0;
                TaskDone(t, ErrJson("timeout", "The condition did not become true in " + t.Timeout + " s.", extra), true, "");
            }
        }
    }

    // tasks/get and tasks/cancel, the pull side of a task; no task here asks for input.
    static void TasksMethod(object id, string method, JObj prm)
    {
        // Purging first means a task past its lifetime is answered as not found.
        TaskPurge();
        object rawId = prm.Get("taskId");
        // Only a scalar taskId is accepted; an object, array or missing id becomes empty, which
        // never matches a task.
        string tid = (rawId != null && !(rawId is JObj) && !(rawId is JArr)) ? S(rawId) : "";
        McpTask t;
        if (!tasks.TryGetValue(tid, out t))
        {
            SendError(id, -32602L, "Failed to retrieve task: Task not found");
            return;
        }
        if (AhkEq(method, "tasks/get"))
        {
            if (t.Status == "working")
            {
                // A working task is checked once before its state is returned, which is what lets
                // a task finish at all.
                TaskAdvance(t);
            }
            SendResult(id, TaskPublic(t, true), true);
            return;
        }
        if (AhkEq(method, "tasks/cancel"))
        {
            // Cancelling a finished or already cancelled task changes nothing and still gets an
            // empty success answer.
            if (t.Status == "working")
            {
                // Cancel the question on screen, too.
                int ac;
                if (t.Kind == "approval")
                {
                    Agent(Argv("approval", new List<string> { "--cancel" }, new List<string> { S(t.Aid) }, null), 15000, out ac);
                }
                else if (t.Kind == "ask")
                {
                    HostRequest("answer", new List<string> { "--cancel" }, new List<string> { S(t.Aid) }, out ac);
                }
                // The state is set to cancelled whether or not the host took the cancel.
                t.Status = "cancelled";
                t.StatusMessage = "";
                t.LastUpdatedAt = IsoNow();
            }
            SendResult(id, new JObj(), true);
            return;
        }
        // Only tasks/update reaches this line, since HandleLine routes just these three methods
        // here.
        SendError(id, -32602L, "This task does not ask for input");
    }

    // --- texts embedded in the assembly, read once and kept.

    static readonly Dictionary<string, string> texts = new Dictionary<string, string>();

    /// <summary>
    /// Reads an embedded manifest resource once and caches it under the lock. The cache key is the
    /// name alone, so each name must always be asked for with the same normalise value, as every
    /// caller here does.
    /// </summary>
    static string Res(string name, bool normalise)
    {
        lock (texts)
        {
            string hit;
            if (texts.TryGetValue(name, out hit))
            {
                return hit;
            }
            using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                // A missing resource throws, which HandleLine answers as an internal error.
                if (stm == null)
                {
                    throw new InvalidOperationException("the embedded file " + name + " is missing");
                }
                using (MemoryStream m = new MemoryStream())
                {
                    stm.CopyTo(m);
                    hit = new UTF8Encoding(false).GetString(m.ToArray());
                }
            }
            if (normalise)
            {
                // Normalising turns CRLF into LF only; lone CR characters stay.
                hit = hit.Replace("\r\n", "\n");
            }
            texts[name] = hit;
            return hit;
        }
    }

    static string Instructions()
    {
        // Sent as the instructions of initialize and server/discover.
        return Res("instructions.txt", true);
    }

    static string GuideText()
    {
        return Res("guide.md", true);
    }

    // The MCP Apps panel: the desktops and their windows as cards.
    static string PanelUri()
    {
        return "ui://slypilot/desktops";
    }

    /// <summary>
    /// Read without normalising, so the page is served byte for byte as embedded.
    /// </summary>
    static string PanelHtml()
    {
        return Res("desktops_panel.html", false);
    }

    // --- the built-in recipes, embedded as recipes.json; the same texts are served as prompts
    // and as one resource.

    static JArr recipes;

    /// <summary>
    /// Parsed once and cached; text that is not a JSON array throws, with the parser's message.
    /// </summary>
    static JArr Recipes()
    {
        if (recipes == null)
        {
            string err;
            recipes = Json.Parse(Res("recipes.json", false), out err, true) as JArr;
            if (recipes == null)
            {
                throw new InvalidOperationException("recipes.json: " + err);
            }
        }
        return recipes;
    }

    /// <summary>
    /// An empty array when the recipe has no args or args is not an array.
    /// </summary>
    static JArr RecipeArgs(JObj rc)
    {
        return rc.Get("args") as JArr ?? new JArr();
    }

    /// <summary>
    /// Each prompt carries the recipe's name, title and description; arguments is left out for
    /// recipes without any.
    /// </summary>
    static JArr PromptList()
    {
        JArr list = new JArr();
        foreach (JObj rc in Recipes())
        {
            JObj one = new JObj();
            one["name"] = rc["name"];
            one["title"] = rc["title"];
            one["description"] = rc["description"];
            if (RecipeArgs(rc).Count > 0)
            {
                one["arguments"] = RecipeArgs(rc);
            }
            list.Add(one);
        }
        return list;
    }

    // Replaces every spelling of needle, ignoring case; the replacement is taken literally.
    static string ReplaceCi(string text, string needle, string with)
    {
        // A delegate is used so the replacement is inserted as it is: a value such as $1 is not
        // read as a group reference, as it would be with a replacement string.
        return Regex.Replace(text, Regex.Escape(needle), delegate { return with; }, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Finds the recipe by name, ignoring ASCII case, and fills each {argument} in its text with
    /// the value given.
    /// </summary>
    static void PromptGet(object id, JObj prm, bool modern)
    {
        string name = prm.Has("name") ? Json.Scalar(prm["name"]) : "";
        JObj args = (prm.Get("arguments") as JObj) ?? new JObj();
        foreach (JObj rc in Recipes())
        {
            if (AhkEq((string)rc["name"], name))
            {
                string text = (string)rc["text"];
                foreach (JObj def in RecipeArgs(rc))
                {
                    string an = (string)def["name"];
                    // Values are read as scalar text, and an argument not given reads as empty.
                    string val = args.Has(an) ? Json.Scalar(args[an]) : "";
                    if (Truthy(def.Get("required")) && AhkTrim(val) == "")
                    {
                        SendError(id, -32602L, "The prompt " + name + " needs the argument " + an + ": " + (string)def["description"]);
                        return;
                    }
                    // {app} with the value Notepad becomes Notepad; an optional argument left
                    // blank becomes the words not given.
                    text = ReplaceCi(text, "{" + an + "}", AhkTrim(val) == "" ? "not given" : val);
                }
                JObj part = new JObj();
                part["type"] = "text";
                part["text"] = text;
                JObj msg = new JObj();
                msg["role"] = "user";
                msg["content"] = part;
                JObj res = new JObj();
                res["description"] = rc["description"];
                // The prompt is one user message holding the filled text.
                res["messages"] = new JArr(new object[] { msg });
                SendResult(id, res, modern);
                return;
            }
        }
        // Reached when no recipe name matches.
        SendError(id, -32602L, "Unknown prompt: " + name);
    }

    // All the recipes as one document, each argument shown as <name>.
    static string RecipesText()
    {
        // Starts with a fixed heading and introduction, then each recipe is appended under its
        // title.
        StringBuilder sb = new StringBuilder("# SlyPilot recipes\n\nReady-made ways to do common jobs with the slypilot_* tools. The same texts are the prompts of this server.\n");
        foreach (JObj rc in Recipes())
        {
            string text = (string)rc["text"];
            foreach (JObj def in RecipeArgs(rc))
            {
                // Placeholders are shown in angle brackets: {app} becomes <app>.
                text = ReplaceCi(text, "{" + (string)def["name"] + "}", "<" + (string)def["name"] + ">");
            }
            sb.Append("\n## ").Append((string)rc["title"]).Append("\n\n").Append(text).Append("\n");
        }
        return sb.ToString();
    }

    // The command-line reference: the copy in the skill folder next to the program or one level
    // up, else the embedded fallback.
    static string CliText()
    {
        // The folder beside the program is tried first, then the one a level up.
        string[] hits = {Path.Combine(AgentLink.ExeDir, "skills", "slypilot", "references", "cli-commands.md"), Path.Combine(AgentLink.ExeDir, "..", "skills", "slypilot", "references", "cli-commands.md")};
        foreach (string path in hits)
        {
            if (File.Exists(path))
            {
                try
                {
                    // A read failure falls through to the next path, and in the end to the
                    // embedded copy.
                    return File.ReadAllText(path, new UTF8Encoding(false));
                }
                catch (Exception)
                {
                }
            }
        }
        return Res("cli_fallback.md", true);
    }

    // --- resources and prompts: documents the client can read by address. They carry no actions
    // (the tools do that), so the same server serves every level.

    static JObj Resource(string uri, string name, string title, string description, string mime)
    {
        // One resources/list entry; the same shape is used for every resource.
        JObj o = new JObj();
        o["uri"] = uri;
        o["name"] = name;
        o["title"] = title;
        o["description"] = description;
        o["mimeType"] = mime;
        return o;
    }

    /// <summary>
    /// Static documents and live host reads are listed together; the panel is listed only for
    /// clients that draw MCP Apps.
    /// </summary>
    static JArr ResourceList()
    {
        JArr list = new JArr();
        list.Add(Resource("slypilot://voice-commands", "voice-commands", "SlyPilot voice commands", "Every built-in voice command with what it does and whether it needs approval (for slypilot_say). Generated live from the running program.", "text/markdown"));
        list.Add(Resource("slypilot://agent-api", "agent-rules", "SlyPilot agent rules", "The permission levels and the rules for acting on the user's desktop.", "text/markdown"));
        list.Add(Resource("slypilot://recipes", "recipes", "SlyPilot recipes", "Ready-made ways to do common jobs: getting started, pointing at things, walking the user through a screen, explaining with a drawing, presenting, tidying windows, find and click.", "text/markdown"));
        list.Add(Resource("slypilot://cli-commands", "cli-commands", "SlyPilot command-line switches", "The switches slypilot_run takes (virtual desktops, windows, audio, timers, notes, magnifier ...) with their parameters and how risky each one is.", "text/markdown"));
        list.Add(Resource("slypilot://status", "status", "Your agent status", "Your level, whether you are paused, the scope and how to ask for more. Works at every level.", "application/json"));
        list.Add(Resource("slypilot://state", "state", "Desktop state", "The same as slypilot_state: desktops, foreground window, monitors, idle time, volume.", "application/json"));
        list.Add(Resource("slypilot://windows", "windows", "Open windows", "The same as slypilot_windows without a filter.", "application/json"));
        if (UiOk())
        {
            list.Add(Resource(PanelUri(), "desktops-panel", "SlyPilot desktops panel", "The desktops and their windows as cards: click to go or focus, drag a window to move it. Shown with slypilot_state.", "text/html;profile=mcp-app"));
        }
        return list;
    }

    /// <summary>
    /// Answers resources/read by uri: documents from embedded text or files, live host state, the
    /// panel page or a skill file.
    /// </summary>
    static void ResourceRead(object id, JObj prm, bool modern)
    {
        string uri = prm.Has("uri") ? Json.Scalar(prm["uri"]) : "";
        string text = "";
        string mime = "text/markdown";
        int code;
        // The uri is matched with AhkEq, so case does not matter for ASCII letters.
        if (AhkEq(uri, "slypilot://agent-api"))
        {
            text = GuideText();
        }
        else if (AhkEq(uri, "slypilot://recipes"))
        {
            text = RecipesText();
        }
        else if (AhkEq(uri, "slypilot://cli-commands"))
        {
            text = CliText();
        }
        else if (AhkEq(uri, "slypilot://status") || AhkEq(uri, "slypilot://state") || AhkEq(uri, "slypilot://windows"))
        {
            text = HostRequest(uri.Substring(11), new List<string>(), new List<string>(), out code);
            mime = "application/json";
        }
        else if (AhkEq(uri, "slypilot://voice-commands"))
        {
            string raw = HostRequest("catalog", new List<string>(), new List<string>(), out code);
            string err;
            JObj r = Json.Parse(raw, out err) as JObj;
            if (r != null && r.Has("markdown"))
            {
                text = Json.Scalar(r["markdown"]);
            }
            else
            {
                // A catalog answer without markdown is a protocol error that quotes at most the
                // first 200 characters of the reply.
                SendError(id, -32603L, "SlyPilot could not produce the command list: " + (Left(raw, 200)));
                return;
            }
        }
        else if (uri == PanelUri())
        {
            JObj body = new JObj();
            // prefersBorder is a display hint for MCP Apps clients, carried in _meta.ui of the
            // content item.
            body["prefersBorder"] = Json.True;
            JObj meta = new JObj();
            meta["ui"] = body;
            JObj part = new JObj();
            part["uri"] = uri;
            part["mimeType"] = "text/html;profile=mcp-app";
            part["text"] = PanelHtml();
            part["_meta"] = meta;
            JObj res = new JObj();
            res["contents"] = new JArr(new object[] { part });
            SendResult(id, Hints(res, modern), modern);
            return;
        }
        else
        {
            if (!AhkEq(Left(uri, 8), "skill://") || !SkillRead(uri, out text, out mime))
            {
                SendError(id, -32602L, "Unknown resource: " + uri);
                return;
            }
        }
        // Live content (host JSON and the command list generated by the running program) is marked
        // with ttl 0 and a private cache scope; documents get TTL_CONTENT and public.
        bool live = (AhkEq(mime, "application/json") || AhkEq(uri, "slypilot://voice-commands"));
        JObj j = new JObj();
        j["uri"] = uri;
        j["mimeType"] = mime;
        j["text"] = text;
        JObj res2 = new JObj();
        res2["contents"] = new JArr(new object[] { j });
        SendResult(id, Hints(res2, modern, live ? 0 : TTL_CONTENT, live ? "private" : "public"), modern);
    }

    // --- the skill folder the program ships, served through the MCP skills extension and as
    // skill:// resources.

    static string SkillDir()
    {
        // The skill folder beside the program; SkillFiles, SkillEntry and SkillRead all read from
        // it.
        return Path.Combine(AgentLink.ExeDir, "skills", "slypilot");
    }

    // A case-insensitive character-by-character sort, the same on every machine.
    static int AhkSortCompare(string a, string b)
    {
        // Compares character by character after ToLowerInvariant, not by culture; when one is a
        // prefix of the other, the shorter comes first, so "ref" sorts before "references".
        int n = Math.Min(a.Length, b.Length);
        for (int i = 0; i < n; i++)
        {
            char x = char.ToLowerInvariant(a[i]);
            char y = char.ToLowerInvariant(b[i]);
            if (x != y)
            {
                return (x < y) ? -1 : 1;
            }
        }
        return a.Length.CompareTo(b.Length);
    }

    /// <summary>
    /// Relative paths of the skill's .md, .ps1 and .txt files in every subfolder, sorted by
    /// AhkSortCompare; empty when there is no SKILL.md at the top.
    /// </summary>
    static List<string> SkillFiles()
    {
        string dir = SkillDir();
        List<string> list = new List<string>();
        if (!File.Exists(Path.Combine(dir, "SKILL.md")))
        {
            return list;
        }
        try
        {
            foreach (string p in Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories))
            {
                // Cuts the folder and its separator off the full path, which gives paths such as
                // references\cli-commands.md.
                string r = p.Substring(dir.Length + 1);
                if (Regex.IsMatch(r, @"\.(md|ps1|txt)$", RegexOptions.IgnoreCase))
                {
                    list.Add(r);
                }
            }
        }
        catch (Exception)
        {
        }
        list.Sort(AhkSortCompare);
        return list;
    }

    static string SkillUri(string rel)
    {
        return "skill://slypilot/" + rel.Replace("\\", "/");
    }

    // The YAML front matter of SKILL.md as a map of its top-level keys; quoted values lose
    // their quotes.
    static JObj SkillFrontmatter(string text)
    {
        JObj meta = new JObj();
        // The block is the text between a leading --- line, after an optional byte order mark, and
        // the next --- line.
        Match fm = Regex.Match(text, @"^\uFEFF?---\r?\n(.*?)\r?\n---", RegexOptions.Singleline);
        if (!fm.Success)
        {
            return meta;
        }
        foreach (string raw in fm.Groups[1].Value.Split('\n'))
        {
            string line = raw.Trim('\r');
            // Only unindented key: value lines match, so nested or list lines are skipped.
            Match kv = Regex.Match(line, @"^([A-Za-z0-9_-]+):[ \t\n\r\u000C\u000B]*(.*)$");
            if (kv.Success)
            {
                string v = AhkTrim(kv.Groups[2].Value);
                // One pair of matching quotes around a value is removed: name: "demo" gives demo.
                if (v.Length >= 2 && ((v[0] == '"' && v[v.Length - 1] == '"') || (v[0] == '\'' && v[v.Length - 1] == '\'')))
                {
                    v = v.Substring(1, v.Length - 2);
                }
                meta[kv.Groups[1].Value] = v;
            }
        }
        return meta;
    }

    // One file's SHA-256 digest in lowercase hex, or "" when the file cannot be read.
    static string Sha256File(string path)
    {
        try
        {
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                // The whole file is read into memory and hashed.
                hash = sha.ComputeHash(File.ReadAllBytes(path));
            }
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hash)
            {
                // Two lowercase hex digits per byte, so 64 characters for SHA-256.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
        catch (Exception)
        {
            return "";
        }
    }

    // The skill's entry for skills/list and skills/get: its address, front matter and files,
    // or null when there is no skill folder.
    static JObj SkillEntry()
    {
        // Null when SkillFiles finds nothing, including when SKILL.md is missing.
        List<string> rels = SkillFiles();
        if (rels.Count == 0)
        {
            return null;
        }
        string dir = SkillDir();
        JArr resources = new JArr();
        foreach (string rel in rels)
        {
            string path = Path.Combine(dir, rel);
            string digest = Sha256File(path);
            // A file that cannot be hashed is left out of resources.
            if (digest != "")
            {
                JObj o = new JObj();
                o["uri"] = SkillUri(rel);
                o["digest"] = "sha256:" + digest;
                o["size"] = new FileInfo(path).Length;
                resources.Add(o);
            }
        }
        JObj entry = new JObj();
        entry["uri"] = SkillUri("SKILL.md");
        // Read with a UTF-8 encoding without a byte order mark; SkillFrontmatter allows for a
        // leading mark in the text.
        entry["frontmatter"] = SkillFrontmatter(File.ReadAllText(Path.Combine(dir, "SKILL.md"), new UTF8Encoding(false)));
        entry["resources"] = resources;
        return entry;
    }

    /// <summary>
    /// Only files in SkillFiles' list can be read this way, and the address must match SkillUri
    /// exactly, case and all.
    /// </summary>
    static bool SkillRead(string uri, out string text, out string mime)
    {
        text = "";
        mime = "text/markdown";
        foreach (string rel in SkillFiles())
        {
            if (SkillUri(rel) == uri)
            {
                text = File.ReadAllText(Path.Combine(SkillDir(), rel), new UTF8Encoding(false));
                // Markdown files are served as text/markdown, .ps1 and .txt files as text/plain.
                mime = Regex.IsMatch(rel, @"\.md$", RegexOptions.IgnoreCase) ? "text/markdown" : "text/plain";
                return true;
            }
        }
        return false;
    }

    // --- the transport: newline-delimited JSON on stdin/stdout. A reader thread queues the
    // lines and this thread handles them one at a time; a cancel or a ping is taken by the
    // reader while a call runs.
    //
    // Modern clients (2026-07-28) have no initialize: every request carries its own version and
    // capabilities in params._meta, and an unknown version is refused with the supported list.

    static volatile bool cancelled;
    /// <summary>
    /// Id of the request HandleLine is working on, or empty between requests;
    /// notifications/cancelled is matched against it.
    /// </summary>
    static object curId = "";
    static volatile bool busy;
    /// <summary>
    /// Now() when the current line was taken, read by the reader thread to decide whether to answer
    /// a ping itself.
    /// </summary>
    static long busySince;

    /// <summary>
    /// Reads the command line, opens the standard streams, starts the reader thread, then handles
    /// queued lines one at a time until input ends.
    /// </summary>
    static int Main(string[] args)
    {
        // selftest runs the build-time checks in SelfTest and exits without serving.
        if (args.Length > 0 && args[0].ToLowerInvariant() == "selftest")
        {
            return SelfTest(args);
        }
        // "--as Name" names this client (when it gives no clientInfo, or to force a name).
        for (int ai = 0; ai < args.Length; ai++)
        {
            // With several --as switches, the last one wins; an --as with nothing after it is
            // ignored.
            if (string.Equals(args[ai], "--as", StringComparison.OrdinalIgnoreCase) && ai < args.Length - 1)
            {
                forcedName = CleanName(args[ai + 1]);
            }
        }
        clientName = forcedName;

        stdout = System.Console.OpenStandardOutput();
        stderr = System.Console.OpenStandardError();
        // Standard error is the log, since standard output carries only protocol messages.
        Log("slypilot mcp: ready (" + Process.GetCurrentProcess().MainModule.FileName + ")");
        // A background thread, so it cannot keep the process alive once Main returns.
        new Thread(ReadInput) { IsBackground = true }.Start();
        foreach (string line in queue.GetConsumingEnumerable())
        {
            // busySince is stamped before busy is set, so a reader thread that sees busy reads
            // this line's start time.
            Interlocked.Exchange(ref busySince, Now());
            busy = true;
            try
            {
                HandleLine(line);
            }
            catch (Exception e)
            {
                // One bad request never ends the server.
                Log("internal error: " + e.Message + " (" + What(e) + ")");
            }
            // Cleared after every line, so a late cancel cannot match a request that has already
            // finished.
            lock (stateLock)
            {
                curId = "";
                cancelled = false;
            }
            busy = false;
        }
        Log("slypilot mcp: stdin closed, exiting");
        return 0;
    }

    /// <summary>
    /// Name of the method that threw, for the log; empty when it cannot be had.
    /// </summary>
    static string What(Exception e)
    {
        try { return e.TargetSite != null ? e.TargetSite.Name : ""; }
        catch (Exception) { return ""; }
    }

    // Reads stdin a block at a time, decodes UTF-8 across block boundaries and hands on each
    // complete line; what is left at the end is the last line.
    static void ReadInput()
    {
        Stream stdin = Console.OpenStandardInput();
        // A decoder rather than per-block decoding, so a multi-byte character split across two
        // reads is kept and completed by the next read.
        Decoder dec = new UTF8Encoding(false, false).GetDecoder();
        byte[] raw = new byte[65536];
        // A little larger than the byte buffer, because bytes left over from the previous read can
        // add characters to this block's output.
        char[] chars = new char[65540];
        StringBuilder buf = new StringBuilder();
        bool first = true;
        while (true)
        {
            int n;
            try
            {
                n = stdin.Read(raw, 0, raw.Length);
            }
            catch (Exception)
            {
                // A read error is treated like the end of input.
                n = 0;
            }
            if (n <= 0)
            {
                break;
            }
            int cn = dec.GetChars(raw, 0, n, chars, 0, false);
            buf.Append(chars, 0, cn);
            while (true)
            {
                string s = buf.ToString();
                int nl = s.IndexOf('\n');
                if (nl < 0)
                {
                    break;
                }
                string one = s.Substring(0, nl);
                // The newline itself is removed along with the line, so buf keeps only what
                // follows.
                buf.Remove(0, nl + 1);
                TakeLine(one, ref first);
            }
        }
        if (buf.Length > 0)
        {
            TakeLine(buf.ToString(), ref first);
        }
        // Lets Main's loop end once the queued lines are handled.
        queue.CompleteAdding();
    }

    /// <summary>
    /// Cleans one line, then takes cancels and early pings itself and queues everything else for
    /// Main.
    /// </summary>
    static void TakeLine(string line, ref bool first)
    {
        if (first)
        {
            // A byte order mark may come before the first line.
            line = line.TrimStart('\uFEFF');
            first = false;
        }
        // A CRLF line loses its CR here, and lines of only spaces and tabs are dropped.
        line = line.TrimEnd('\r', '\n');
        if (line.Trim(' ', '\t') == "")
        {
            return;
        }

        // A notification carrying a matching requestId interrupts a running call, and a ping is
        // answered while a call runs: both from outside, without waiting in the queue.
        string err;
        JObj m = Json.Parse(line, out err) as JObj;
        // Lines that do not parse are queued anyway, so HandleLine answers them with a parse
        // error.
        if (err == "" && m != null && m.Get("method") is string)
        {
            JObj mp = (m.Get("params") as JObj) ?? new JObj();
            string meth = (string)m["method"];
            if (meth == "notifications/cancelled")
            {
                lock (stateLock)
                {
                    // A cancel matches only the request being handled; a cancel for a request
                    // still in the queue is dropped, and cancels are never queued.
                    if (mp.Has("requestId") && Json.Scalar(curId) != "" && SameId(mp["requestId"], curId))
                    {
                        cancelled = true;
                    }
                }
                return;
            }
            // A ping is answered here only while a line has been busy for more than 150 ms;
            // otherwise it is queued and HandleLine answers it in turn.
            if (meth == "ping" && m.Has("id") && busy && Now() - Interlocked.Read(ref busySince) > 150)
            {
                // Answered from here, as the handler is busy with a call.
                JObj mm = mp.Get("_meta") as JObj;
                // Treated as modern when its _meta carries a protocol version, so a modern client
                // gets resultType and server info.
                SendResult(m["id"], new JObj(), mm != null && mm.Has("io.modelcontextprotocol/protocolVersion"));
                return;
            }
        }
        queue.Add(line);
    }

    /// <summary>
    /// Compares the two ids as scalar text, ignoring ASCII case, so an id written as a number and
    /// the same digits as a string match; any failure counts as different.
    /// </summary>
    static bool SameId(object a, object b)
    {
        try
        {
            return AhkEq(Json.Scalar(a), Json.Scalar(b));
        }
        catch (Exception)
        {
            return false;
        }
    }

    // A sleep that a client cancel cuts short.
    // Returns true when the call was cancelled during the sleep.
    static bool McpSleep(int ms)
    {
        // Sleeps in slices of at most 40 ms, checking the cancel flag after each, so a cancel ends
        // the wait within about 40 ms.
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            Thread.Sleep((int)Math.Min(40, Math.Max(1, ms - sw.ElapsedMilliseconds)));
            if (cancelled)
            {
                return true;
            }
        }
        // Also true when the cancel came in during the last slice.
        return cancelled;
    }

    /// <summary>
    /// One write and flush per line under outLock, so lines from the two threads never interleave.
    /// </summary>
    static void WriteLine(string line)
    {
        byte[] bytes = new UTF8Encoding(false).GetBytes(line + "\n");
        lock (outLock)
        {
            // A broken stdout must not crash the server.
            try
            {
                stdout.Write(bytes, 0, bytes.Length);
                stdout.Flush();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Takes the same lock as WriteLine, since both threads may log or answer at once.
    /// </summary>
    static void Log(string text)
    {
        try
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(text + "\n");
            lock (outLock)
            {
                stderr.Write(bytes, 0, bytes.Length);
                stderr.Flush();
            }
        }
        catch (Exception)
        {
        }
    }

    // A response is never sent for a cancelled request.
    static bool CancelledFor(object id)
    {
        // True only for the id now being handled and only after a cancel for it came in.
        lock (stateLock)
        {
            return cancelled && Json.Scalar(curId) != "" && SameId(id, curId);
        }
    }

    // Every result goes out through here. Modern clients get resultType and the server info
    // in result._meta; legacy ones get the result as it is.
    static void SendResult(object id, JObj res, bool modern)
    {
        if (CancelledFor(id))
        {
            return;
        }
        if (modern)
        {
            // A resultType already set, such as task or input_required, is kept.
            if (!res.Has("resultType"))
            {
                res["resultType"] = "complete";
            }
            // An existing _meta object keeps its entries, and server info is added to it.
            if (!res.Has("_meta"))
            {
                res["_meta"] = new JObj();
            }
            ((JObj)res["_meta"])["io.modelcontextprotocol/serverInfo"] = ServerInfo();
        }
        WriteLine("{\"jsonrpc\":\"2.0\",\"id\":" + Json.Write(id) + ",\"result\":" + Json.Write(res) + "}");
    }

    // An id that could not be read (a parse error, a request without one) is null on the wire;
    // the id member is always written, as the spec requires.
    static void SendError(object id, long code, string message, JObj data)
    {
        if (CancelledFor(id))
        {
            return;
        }
        JObj err = new JObj();
        err["code"] = code;
        err["message"] = message;
        if (data != null)
        {
            err["data"] = data;
        }
        // A null or empty id is written as null, which is how HandleLine reports errors for
        // requests whose id could not be read.
        bool none = (id == null) || (id is string && ((string)id) == "");
        WriteLine("{\"jsonrpc\":\"2.0\",\"id\":" + (none ? "null" : Json.Write(id)) + ",\"error\":" + Json.Write(err) + "}");
    }

    /// <summary>
    /// The overload without data.
    /// </summary>
    static void SendError(object id, long code, string message)
    {
        SendError(id, code, message, null);
    }

    // A client name as the host is given it: no control characters, quotes or backslashes,
    // trimmed, at most 40 characters.
    static string CleanName(string s)
    {
        // Drops characters below space, DEL, quotes and backslashes, then trims and cuts: "
        // My\tApp\"  " becomes MyApp.
        StringBuilder sb = new StringBuilder();
        foreach (char c in s)
        {
            if (c >= ' ' && c != (char)127 && c != '"' && c != '\\')
            {
                sb.Append(c);
            }
        }
        string t = sb.ToString().Trim(' ', '\t');
        return (t.Length > 40) ? t.Substring(0, 40) : t;
    }

    // Case-insensitive string equality, ASCII letters only.
    static bool AhkEq(string a, string b)
    {
        // Only A to Z are folded, so non-ASCII letters in different case are not equal.
        if (a == null || b == null || a.Length != b.Length)
        {
            return false;
        }
        for (int i = 0; i < a.Length; i++)
        {
            char x = a[i];
            char y = b[i];
            if (x >= 'A' && x <= 'Z')
            {
                x = (char)(x + 32);
            }
            if (y >= 'A' && y <= 'Z')
            {
                y = (char)(y + 32);
            }
            if (x != y)
            {
                return false;
            }
        }
        return true;
    }

    // Trims spaces and tabs.
    static string AhkTrim(string s)
    {
        // Only spaces and tabs; other whitespace such as newlines stays.
        return s.Trim(' ', '\t');
    }

    // The first n characters.
    static string Left(string s, int n)
    {
        // The whole string when it has n characters or fewer.
        return (s.Length <= n) ? s : s.Substring(0, n);
    }

    /// <summary>
    /// How flags and booleans from JSON are read: a JLit is true only when its text is true,
    /// numbers when not 0, and text when it is not empty and not a number equal to 0. So "0" and ""
    /// are false, and "yes" is true.
    /// </summary>
    static bool Truthy(object v)
    {
        if (v == null)
        {
            return false;
        }
        if (v is JLit)
        {
            return (((JLit)v).Text) == "true";
        }
        if (v is long)
        {
            return ((long)v) != 0;
        }
        if (v is double)
        {
            return ((double)v) != 0;
        }
        if (v is string)
        {
            string s = (string)v;
            if (s == "")
            {
                return false;
            }
            double d;
            if (double.TryParse(s.Trim(' ', '\t'), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                return d != 0;
            }
            return true;
        }
        // Any other value, such as an object or array, counts as true.
        return true;
    }

    /// <summary>
    /// Milliseconds from the high-resolution monotonic timer, so wall-clock changes do not move
    /// deadlines; it is not a time of day.
    /// </summary>
    static long Now()
    {
        return Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }

    /// <summary>
    /// Build-time helpers, run with selftest as the first argument; returns 1 for an unknown or
    /// incomplete subcommand.
    /// </summary>
    static int SelfTest(string[] args)
    {
        string which = (args.Length > 1) ? args[1].ToLowerInvariant() : "";
        if (which == "json" && args.Length > 2)
        {
            // For build-time checks: one input per line in, "OK <parsed>" or "ERR <why>" per
            // line out, the parser and the serialiser together.
            StringBuilder sb = new StringBuilder();
            try
            {
                // The input file is split on LF and each line loses a trailing CR, so CRLF files
                // work too.
                string[] lines = File.ReadAllText(args[2], new UTF8Encoding(false)).Split('\n');
                foreach (string one in lines)
                {
                    string line = one.TrimEnd('\r');
                    // Empty lines are skipped.
                    if (line == "")
                    {
                        continue;
                    }
                    string perr;
                    object r = Json.Parse(line, out perr);
                    // Writing the parsed value back out checks the parser and serialiser together,
                    // as the existing note says.
                    sb.Append(perr == "" ? "OK " + Json.Write(r) : "ERR " + perr).Append('\n');
                }
            }
            catch (Exception e)
            {
                // Any exception replaces the partial output with one FAILED line, and the exit
                // code is still 0.
                sb.Length = 0;
                sb.Append("FAILED " + e.Message + "\n");
            }
            // The results go to a file named like the input plus .out.
            File.WriteAllText(args[2] + ".out", sb.ToString(), new UTF8Encoding(false));
            return 0;
        }
        if (which == "panel" && args.Length > 2)
        {
            // Writes the panel page out, to look at in a browser.
            File.WriteAllText(args[2], PanelHtml(), new UTF8Encoding(false));
            return 0;
        }
        if (which == "version")
        {
            // The version followed by a newline, written as ASCII to standard output.
            byte[] vb = Encoding.ASCII.GetBytes(BuildInfo.AppVersion + "\n");
            System.Console.OpenStandardOutput().Write(vb, 0, vb.Length);
            return 0;
        }
        return 1;
    }

    // --- protocol constants ---
    static JArr SupportedVersions()
    {
        // The modern PROTOCOL value first, then older versions; sent with -32022 errors and in
        // server/discover.
        return new JArr(new object[] { "2026-07-28", "2025-11-25", "2025-06-18" });
    }

    /// <summary>
    /// Put in the _meta of every modern result by SendResult, and in the initialize answer for
    /// legacy clients.
    /// </summary>
    static JObj ServerInfo()
    {
        JObj o = new JObj();
        o["name"] = "slypilot";
        o["title"] = "SlyPilot Desktop Helpers";
        o["version"] = BuildInfo.AppVersion;
        return o;
    }

    /// <summary>
    /// Built fresh each time, so callers may change the result freely.
    /// </summary>
    static JObj ServerCaps(bool modern)
    {
        // The apps and skills extensions, and tasks for modern clients only; tools, resources
        // and prompts take no options.
        JObj ext = new JObj();
        ext[MCP_UI_EXT] = new JObj();
        ext["io.modelcontextprotocol/skills"] = new JObj();
        if (modern)
        {
            ext[MCP_TASKS_EXT] = new JObj();
        }
        JObj caps = new JObj();
        caps["tools"] = new JObj();
        caps["resources"] = new JObj();
        caps["prompts"] = new JObj();
        caps["extensions"] = ext;
        return caps;
    }

    /// <summary>
    /// The cache hints are added only for modern clients; legacy answers are left as they are.
    /// </summary>
    static JObj Hints(JObj res, bool modern, long ttl, string scope)
    {
        if (modern)
        {
            res["ttlMs"] = ttl;
            res["cacheScope"] = scope;
        }
        return res;
    }

    /// <summary>
    /// The default for content that does not change while the program runs: TTL_CONTENT and public.
    /// </summary>
    static JObj Hints(JObj res, bool modern)
    {
        return Hints(res, modern, TTL_CONTENT, "public");
    }

    // --- client capabilities (params._meta in modern clients, the initialize params in legacy
    // ones): MCP Apps support is detected from the ui extension, and elicitation from elicitation.

    static object CapExt(string name)
    {
        JObj extCaps = (caps.Get("extensions") as JObj);
        // An empty string when the client has no such extension, so callers test for an object.
        return (extCaps != null && extCaps.Has(name)) ? extCaps[name] : "";
    }

    /// <summary>
    /// True only when the client's ui extension lists UI_MIME, ignoring ASCII case, among its
    /// mimeTypes; decides whether the panel resource and slypilot_state's _meta.ui are offered.
    /// </summary>
    static bool UiOk()
    {
        JObj ui = (CapExt(MCP_UI_EXT) as JObj);
        if (ui == null || !(ui.Get("mimeTypes") is JArr))
        {
            return false;
        }
        foreach (object mt in (JArr)ui["mimeTypes"])
        {
            string s = mt as string;
            if (s == null && (mt is long || mt is double))
            {
                // A numeric entry is turned into text before the comparison.
                s = Json.Scalar(mt);
            }
            if (s != null && AhkEq(s, UI_MIME))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tasks need both a modern request and the tasks extension in that request's capabilities.
    /// </summary>
    static bool TasksOk(bool modern)
    {
        return modern && (CapExt(MCP_TASKS_EXT) is JObj);
    }

    /// <summary>
    /// An empty elicitation object counts as support for form mode, as does one that names form.
    /// </summary>
    static bool ElicitOk()
    {
        JObj el = (caps.Get("elicitation") as JObj);
        if (el == null)
        {
            return false;
        }
        return el.Count == 0 || el.Has("form");
    }

    // --- HandleLine ---

    static void HandleLine(string line)
    {
        // Each queued line is parsed here; TakeLine parsed it only to look for cancels and pings.
        string perr;
        object parsed = Json.Parse(line, out perr);
        if (perr != "")
        {
            // An empty id makes SendError write null, since the id cannot be known.
            SendError("", -32700L, "Parse error: " + perr);
            return;
        }
        JObj msg = parsed as JObj;
        if (msg == null)
        {
            SendError("", -32600L, "Invalid Request: a JSON object was expected");
            return;
        }
        // Notifications get no answer.
        if (!msg.Has("id"))
        {
            // Messages without an id are notifications, and get no answer whatever their method.
            return;
        }
        object id = msg["id"];
        // Only string and integer ids are accepted; a fractional number, null, object or array id
        // is refused with a null id.
        if (!(id is string) && !(id is long))
        {
            SendError("", -32600L, "Invalid Request: the id must be a string or an integer");
            return;
        }
        // Set before any work, so a cancel that the reader thread sees from now on matches this
        // request.
        lock (stateLock)
        {
            curId = id;
            cancelled = false;
        }
        if (!msg.Has("method"))
        {
            // A message with a result or error is a reply, which this server ignores.
            if (!(msg.Has("result") || msg.Has("error")))
            {
                SendError(id, -32600L, "Invalid Request: no method");
            }
            return;
        }
        string method = msg["method"] as string;
        if (method == null)
        {
            SendError(id, -32600L, "Invalid Request: the method must be a string");
            return;
        }
        JObj prm = (msg.Get("params") as JObj) ?? new JObj();
        // Modern requests carry their own version (and clientInfo and capabilities); anything
        // that is not a supported version is refused here.
        JObj reqMeta = (prm.Get("_meta") as JObj) ?? new JObj();
        object reqVer = reqMeta.Has("io.modelcontextprotocol/protocolVersion") ? reqMeta["io.modelcontextprotocol/protocolVersion"] : "";
        // A string or number version becomes text; an object or array becomes ? so the request
        // counts as modern but is refused just below.
        string ver = (reqVer is string || reqVer is long || reqVer is double) ? Json.Scalar(reqVer) : (reqVer is JObj || reqVer is JArr) ? "?" : "";
        // No version in _meta means legacy, and the capabilities from initialize apply.
        bool modern = (ver != "");
        if (modern)
        {
            if (ver != PROTOCOL)
            {
                JObj data = new JObj();
                data["supported"] = SupportedVersions();
                data["requested"] = ver;
                SendError(id, -32022L, "Unsupported protocol version", data);
                return;
            }
            JObj ci = (reqMeta.Get("io.modelcontextprotocol/clientInfo") as JObj);
            if (ci != null && ci.Has("name") && forcedName == "")
            {
                // The name is taken from each request, so the last one given applies to later host
                // calls.
                clientName = CleanName(Json.Scalar(ci["name"]));
            }
            // Modern capabilities come with each request and fully replace the previous ones.
            caps = (reqMeta.Get("io.modelcontextprotocol/clientCapabilities") as JObj) ?? new JObj();
        }
        else
        {
            caps = legacyCaps;
        }
        try
        {
            switch (method)
            {
                case "initialize":
                    Initialize(id, prm);
                    break;
                case "ping":
                    SendResult(id, new JObj(), modern);
                    break;
                case "server/discover":
                    {
                    JObj res = new JObj();
                    res["supportedVersions"] = SupportedVersions();
                    // Discovery always describes the modern server, tasks included, whatever the
                    // request carried.
                    res["capabilities"] = ServerCaps(true);
                    res["instructions"] = Instructions();
                    SendResult(id, Hints(res, true), true);
                    break;
                    }
                case "tools/list":
                    {
                    JObj res = new JObj();
                    res["tools"] = ToolDefs();
                    SendResult(id, Hints(res, modern), modern);
                    break;
                    }
                case "tools/call":
                    ToolsCall(id, prm, reqMeta, modern);
                    break;
                case "resources/list":
                    {
                    JObj res = new JObj();
                    res["resources"] = ResourceList();
                    SendResult(id, Hints(res, modern), modern);
                    break;
                    }
                case "resources/read":
                    ResourceRead(id, prm, modern);
                    break;
                case "prompts/list":
                    {
                    JObj res = new JObj();
                    res["prompts"] = PromptList();
                    SendResult(id, Hints(res, modern), modern);
                    break;
                    }
                case "tasks/get":
                case "tasks/cancel":
                case "tasks/update":
                    // tasks/update is routed here too; TasksMethod refuses it as a method this
                    // server has no use for.
                    TasksMethod(id, method, prm);
                    break;
                case "skills/list":
                    {
                    JObj entry = SkillEntry();
                    JObj res = new JObj();
                    // At most one skill, the program's own, or an empty list when the folder is
                    // missing.
                    res["skills"] = (entry == null) ? new JArr() : new JArr(new object[] { entry });
                    SendResult(id, Hints(res, modern), modern);
                    break;
                    }
                case "skills/get":
                    {
                    JObj entry = SkillEntry();
                    object rawUri = prm.Get("uri");
                    string want = (rawUri != null && !(rawUri is JObj) && !(rawUri is JArr)) ? Json.Scalar(rawUri) : "";
                    // The uri must match the skill's SKILL.md address exactly.
                    if (entry != null && want == (string)entry["uri"])
                    {
                        JObj res = new JObj();
                        res["skill"] = entry;
                        SendResult(id, Hints(res, modern), modern);
                        break;
                    }
                    SendError(id, -32602L, "Unknown skill: " + want);
                    break;
                    }
                case "prompts/get":
                    PromptGet(id, prm, modern);
                    break;
                default:
                    SendError(id, -32601L, "Method not found: " + method);
                    break;
            }
        }
        catch (Exception e)
        {
            Log("error in " + method + ": " + e.Message + " (" + What(e) + ")");
            // Any exception thrown while handling a method is logged and answered as an internal
            // error, so the server keeps running.
            SendError(id, -32603L, "Internal error: " + e.Message);
        }
    }

    // --- lifecycle (the 2025-era handshake; modern clients never call it) ---

    static void Initialize(object id, JObj prm)
    {
        // The newest version listed comes first and is the default.
        string[] supported = {"2025-11-25", "2025-06-18", "2025-03-26", "2024-11-05"};
        string req = prm.Has("protocolVersion") ? Json.Scalar(prm["protocolVersion"]) : "";
        string chosen = supported[0];
        foreach (string v in supported)
        {
            // A requested version that is listed is echoed back; any other gets the first one.
            if (AhkEq(v, req))
            {
                chosen = v;
            }
        }
        JObj ci = (prm.Get("clientInfo") as JObj);
        if (ci != null && ci.Has("name") && forcedName == "")
        {
            clientName = CleanName(Json.Scalar(ci["name"]));
        }
        // Stored as legacyCaps, so every later request without a version uses these capabilities.
        legacyCaps = (prm.Get("capabilities") as JObj) ?? new JObj();
        caps = legacyCaps;
        JObj res = new JObj();
        res["protocolVersion"] = chosen;
        // Without the tasks extension, since tasks are only used with modern requests.
        res["capabilities"] = ServerCaps(false);
        res["serverInfo"] = ServerInfo();
        res["instructions"] = Instructions();
        SendResult(id, res, false);
    }

    // --- tools/list ---

    static JArr toolDefsBase;

    /// <summary>
    /// The tool catalogue, parsed once from tools.json and cached; text that is not a JSON array
    /// throws.
    /// </summary>
    static JArr ToolDefsBase()
    {
        if (toolDefsBase == null)
        {
            string err;
            toolDefsBase = Json.Parse(Res("tools.json", false), out err, true) as JArr;
            if (toolDefsBase == null)
            {
                throw new InvalidOperationException("tools.json: " + err);
            }
        }
        return toolDefsBase;
    }

    // The same catalogue, plus the panel on slypilot_state for clients that draw MCP Apps tools.
    static JArr ToolDefs()
    {
        // Clients that do not draw MCP Apps get the cached catalogue itself.
        JArr defs = ToolDefsBase();
        if (!UiOk())
        {
            return defs;
        }
        JArr outDefs = new JArr();
        foreach (JObj td in defs)
        {
            JObj use = td;
            if (((string)td["name"]) == "slypilot_state")
            {
                // A clone is changed so the cached catalogue never carries the panel link.
                use = td.Clone();
                JObj uiM = new JObj();
                uiM["resourceUri"] = PanelUri();
                JObj m0 = new JObj();
                m0["ui"] = uiM;
                use["_meta"] = m0;
            }
            outDefs.Add(use);
        }
        return outDefs;
    }

    /// <summary>
    /// Exact, case-sensitive match on the tool name; null when no tool has that name.
    /// </summary>
    static JObj FindTool(string name)
    {
        foreach (JObj td in ToolDefs())
        {
            if (((string)td["name"]) == name)
            {
                return td;
            }
        }
        return null;
    }

    // --- argument checking ---

    static bool TypeOk(object v, object kind)
    {
        // A list of types, as in a schema such as ["string","integer"], passes when any one of
        // them matches.
        if (kind is JArr)
        {
            foreach (object k in (JArr)kind)
            {
                if (TypeOk(v, k))
                {
                    return true;
                }
            }
            return false;
        }
        string t = kind as string;
        if (t != null)
        {
            switch (t)
            {
                case "string":
                    return v is string;
                case "integer":
                    if (v is long) { return true; }
                    // A double passes as an integer when it is whole, such as 3.0 but not 3.5.
                    if (v is double) { return ((double)v) == Math.Floor((double)v); }
                    break;
                case "boolean":
                    return (v is long) && (((long)v) == 0 || ((long)v) == 1);
                case "array":
                    return v is JArr;
                case "object":
                    return v is JObj;
            }
        }
        // A type name not handled above matches nothing, and so does a kind that is neither text
        // nor a list.
        return false;
    }

    /// <summary>
    /// Scalar text of each entry joined with commas, used to list allowed values in error messages.
    /// </summary>
    static string Join(JArr arr)
    {
        List<string> parts = new List<string>();
        foreach (object v in arr)
        {
            parts.Add(Json.Scalar(v));
        }
        return string.Join(", ", parts.ToArray());
    }

    // "" when the call's arguments fit the tool's schema, else the message that says otherwise.
    // A call the catalogue should have refused never reaches the host.
    static string Validate(JObj def, JObj args)
    {
        // Every definition in tools.json needs inputSchema with properties and required, or these
        // casts throw.
        JObj schema = (JObj)def["inputSchema"];
        JObj props = (JObj)schema["properties"];
        // Checks run in a fixed order: unknown keys, missing required keys, then each value's
        // type, range, list items and allowed values; the first problem found is the one reported.
        foreach (KeyValuePair<string, object> kv in args)
        {
            if (!props.Has(kv.Key))
            {
                return "unknown argument '" + kv.Key + "' for " + ((string)def["name"]);
            }
        }
        foreach (object r in (JArr)schema["required"])
        {
            if (!args.Has((string)r))
            {
                return "missing required argument '" + ((string)r) + "'";
            }
        }
        foreach (KeyValuePair<string, object> kv in args)
        {
            string key = kv.Key;
            object v = kv.Value;
            JObj spec = (JObj)props[key];
            if (!TypeOk(v, spec["type"]))
            {
                return "argument '" + key + "' has the wrong type (expected " + (spec["type"] is JArr ? "string or integer" : (string)spec["type"]) + ")";
            }
            // Numbers past 2^53 are not exact as doubles, so they are refused.
            if (v is long && ((long)v) != long.MinValue && Math.Abs((long)v) > 9007199254740991L || v is double && Math.Abs((double)v) > 9007199254740991.0)
            {
                return "argument '" + key + "' is out of range";
            }
            JObj items = spec.Get("items") as JObj;
            // Entries of a list are checked only when the schema gives items a type.
            if (v is JArr && items != null && items.Has("type"))
            {
                foreach (object e in (JArr)v)
                {
                    if (!TypeOk(e, items["type"]))
                    {
                        return "argument '" + key + "' must be a list of " + Json.Scalar(items["type"]) + "s";
                    }
                }
            }
            JArr en = spec.Get("enum") as JArr;
            if (en != null)
            {
                bool ok = false;
                foreach (object e in en)
                {
                    // Allowed values match only as exact, case-sensitive strings, so a number
                    // never matches an enum.
                    if ((e is string) && (v is string) && ((string)e) == ((string)v))
                    {
                        ok = true;
                    }
                }
                if (!ok)
                {
                    return "argument '" + key + "' must be one of: " + Join(en);
                }
            }
        }
        return "";
    }

    // --- translation: one MCP tool call becomes one host invocation ---
    // verb (the host's first parameter), flags (switches before --) and texts (the verb's
    // parameters after --).

    static bool Has(JObj a, string k)
    {
        // Thin wrapper over JObj.Has.
        return a.Has(k);
    }

    /// <summary>
    /// Thin wrapper over JObj.Get.
    /// </summary>
    static object Get(JObj a, string k)
    {
        return a.Get(k);
    }

    // Argument values as strings.
    static string S(object v)
    {
        // Every text and flag value passed to the host goes through here.
        return Json.Scalar(v);
    }

    // Numbers as whole numbers, without a decimal point.
    static string Num(object v)
    {
        // Doubles are cut toward zero rather than rounded: 12.9 gives 12 and -1.5 gives -1.
        return (v is double) ? ((long)((double)v)).ToString(CultureInfo.InvariantCulture) : Json.Scalar(v);
    }

    /// <summary>
    /// Adds --flag and its value when the argument is there: {"desktop":2} gives --desktop 2. Text
    /// goes in as it is and numbers through Num.
    /// </summary>
    static void AddFlag(List<string> flags, JObj a, string key, string flag)
    {
        if (a.Has(key))
        {
            flags.Add("--" + flag);
            flags.Add((a[key] is string) ? (string)a[key] : Num(a[key]));
        }
    }

    /// <summary>
    /// Adds --flag with no value, and only when the argument is truthy.
    /// </summary>
    static void AddBool(List<string> flags, JObj a, string key, string flag)
    {
        if (a.Has(key) && Truthy(a[key]))
        {
            flags.Add("--" + flag);
        }
    }

    /// <summary>
    /// The window target filters, added in a fixed order when given.
    /// </summary>
    static void AddTarget(List<string> flags, JObj a)
    {
        string[] keys = {"hwnd", "title", "exe", "class"};
        foreach (string key in keys)
        {
            AddFlag(flags, a, key, key);
        }
    }

    // A number as a whole number: a JSON number, or a string that reads as one.
    static long Int(object v)
    {
        // A long as it is and a double cut toward zero, then text read first as a whole number and
        // then as a float: "7" gives 7 and "2.9" gives 2.
        if (v is long)
        {
            return (long)v;
        }
        if (v is double)
        {
            return (long)(double)v;
        }
        string text = v as string;
        if (text != null)
        {
            long whole;
            if (long.TryParse(text.Trim(' ', '\t'), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out whole))
            {
                return whole;
            }
            double d;
            if (double.TryParse(text.Trim(' ', '\t'), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                return (long)d;
            }
        }
        // Anything else throws, which HandleLine answers as an internal error.
        throw new InvalidOperationException("Expected a Number but got a " + (v == null ? "String" : v.GetType().Name) + ".");
    }

    /// <summary>
    /// Turns one tool call into a host verb, the flags before -- and the texts after it. err is set
    /// when the action needs an argument that is missing; Validate has already checked names, types
    /// and allowed values.
    /// </summary>
    static void Build(string name, JObj a, out string verb, out List<string> flags, out List<string> texts, out string err)
    {
        flags = new List<string>();
        texts = new List<string>();
        err = "";
        verb = "";
        string action;
        switch (name)
        {
            case "slypilot_state":
                // status takes precedence over capabilities, and with neither the verb is state.
                verb = (a.Has("status") && Truthy(a["status"])) ? "status" : (a.Has("capabilities") && Truthy(a["capabilities"])) ? "capabilities" : "state";
                break;
            case "slypilot_windows":
                verb = "windows";
                foreach (string key in new string[] { "title", "exe", "class", "desktop" })
                {
                    AddFlag(flags, a, key, key);
                }
                AddBool(flags, a, "full", "full");
                break;
            case "slypilot_screenshot":
                {
                verb = "screenshot";
                AddTarget(flags, a);
                AddFlag(flags, a, "monitor", "monitor");
                AddFlag(flags, a, "region", "region");
                // Clamped to 100 to 2560 with 1280 by default, and always sent: 4000 becomes 2560.
                long maxWidth = a.Has("max_width") ? Math.Max(100L, Math.Min(2560L, Int(a["max_width"]))) : 1280L;
                flags.Add("--max-width");
                flags.Add(maxWidth.ToString());
                AddBool(flags, a, "redact", "redact");
                break;
                }
            case "slypilot_ocr":
                verb = "ocr";
                AddTarget(flags, a);
                foreach (string key in new string[] { "monitor", "region", "find", "lang" })
                {
                    AddFlag(flags, a, key, key);
                }
                AddBool(flags, a, "partial", "partial");
                AddBool(flags, a, "words", "words");
                break;
            case "slypilot_window":
                verb = "win";
                action = S(a["action"]);
                // The action is always the first text, before its own values.
                texts.Add(action);
                AddTarget(flags, a);
                if (AhkEq(action, "move"))
                {
                    if (!a.Has("x") || !a.Has("y"))
                    {
                        err = "move needs x and y (and optionally w and h)";
                        return;
                    }
                    if (a.Has("w") != a.Has("h"))
                    {
                        err = "move: give w and h together, or neither";
                        return;
                    }
                    // Values follow in the order x, y, w, h, as many as are given.
                    foreach (string key in new string[] { "x", "y", "w", "h" })
                    {
                        if (a.Has(key))
                        {
                            texts.Add(Num(a[key]));
                        }
                    }
                }
                else if (AhkEq(action, "resize"))
                {
                    if (!a.Has("w") || !a.Has("h"))
                    {
                        err = "resize needs w and h";
                        return;
                    }
                    texts.Add(Num(a["w"]));
                    texts.Add(Num(a["h"]));
                }
                else if (AhkEq(action, "topmost"))
                {
                    // on defaults to true, so only an explicit falsy on turns topmost off.
                    texts.Add((a.Has("on") && !Truthy(a["on"])) ? "off" : "on");
                }
                else if (AhkEq(action, "opacity"))
                {
                    if (!a.Has("percent"))
                    {
                        err = "opacity needs percent (10-100)";
                        return;
                    }
                    texts.Add(Num(a["percent"]));
                }
                else if (AhkEq(action, "snap"))
                {
                    if (!a.Has("zone"))
                    {
                        err = "snap needs zone (left, right, top, bottom, max, center, left13 ...)";
                        return;
                    }
                    texts.Add(S(a["zone"]));
                }
                else if (AhkEq(action, "desktop") || AhkEq(action, "monitor"))
                {
                    if (!a.Has("n"))
                    {
                        err = action + " needs n";
                        return;
                    }
                    texts.Add(Num(a["n"]));
                }
                break;
            case "slypilot_ui":
                action = S(a["action"]);
                // An action such as ctl_set becomes verb ctl with the sub-action set as the first
                // text.
                if (AhkEq(Left(action, 4), "ctl_"))
                {
                    verb = "ctl";
                    string sub = action.Substring(Math.Min(4, action.Length));
                    texts.Add(sub);
                    AddTarget(flags, a);
                    AddFlag(flags, a, "index", "index");
                    // Every sub-action but list names a control as the second text.
                    if (!AhkEq(sub, "list"))
                    {
                        if (!a.Has("control"))
                        {
                            err = action + " needs control (Edit1, #1001, @handle or part of its text)";
                            return;
                        }
                        texts.Add(S(a["control"]));
                    }
                    if (AhkEq(sub, "set") || AhkEq(sub, "send"))
                    {
                        if (!a.Has("text"))
                        {
                            err = action + " needs text";
                            return;
                        }
                        texts.Add(S(a["text"]));
                    }
                    // Returns at once, so a ctl_ action skips the preview flag below, which
                    // slypilot_ui never adds anyway.
                    return;
                }
                verb = "ui";
                texts.Add(action);
                AddTarget(flags, a);
                foreach (string key in new string[] { "type", "id", "index", "depth", "max", "ref" })
                {
                    AddFlag(flags, a, key, key);
                }
                AddBool(flags, a, "exact", "exact");
                // These actions need name or ref; a name, when given, is the second text, and set
                // adds its text after that.
                if (AhkEq(action, "click") || AhkEq(action, "read") || AhkEq(action, "focus") || AhkEq(action, "set"))
                {
                    if (!a.Has("name") && !a.Has("ref"))
                    {
                        err = action + " needs name or ref";
                        return;
                    }
                    if (a.Has("name"))
                    {
                        texts.Add(S(a["name"]));
                    }
                    if (AhkEq(action, "set"))
                    {
                        if (!a.Has("text"))
                        {
                            err = "set needs text";
                            return;
                        }
                        texts.Add(S(a["text"]));
                    }
                }
                else if (AhkEq(action, "find"))
                {
                    // find without a name sends an empty text, so the argument count stays the
                    // same.
                    texts.Add(a.Has("name") ? S(a["name"]) : "");
                }
                break;
            case "slypilot_say":
                verb = "say";
                texts.Add(S(a["phrase"]));
                break;
            case "slypilot_run":
                verb = "run";
                AddTarget(flags, a);
                texts.Add(S(a["switch"]));
                // Each params entry becomes its own text after the switch name.
                if (a.Has("params"))
                {
                    foreach (object p in (JArr)a["params"])
                    {
                        texts.Add(S(p));
                    }
                }
                break;
            case "slypilot_input":
                action = S(a["action"]);
                AddTarget(flags, a);
                AddBool(flags, a, "bg", "bg");
                // An explicit falsy bg sends --fg; leaving bg out sends neither.
                if (a.Has("bg") && !Truthy(a["bg"]))
                {
                    flags.Add("--fg");
                }
                AddFlag(flags, a, "ref", "ref");
                if (AhkEq(action, "type"))
                {
                    verb = "type";
                    if (!a.Has("text"))
                    {
                        err = "type needs text";
                        return;
                    }
                    AddBool(flags, a, "enter", "enter");
                    texts.Add(S(a["text"]));
                }
                else if (AhkEq(action, "key"))
                {
                    verb = "key";
                    if (!a.Has("keys"))
                    {
                        err = "key needs keys, for example ctrl+s";
                        return;
                    }
                    texts.Add(S(a["keys"]));
                }
                else if (AhkEq(action, "click_text"))
                {
                    verb = "click";
                    if (!a.Has("text"))
                    {
                        err = "click_text needs text (the label to click)";
                        return;
                    }
                    AddFlag(flags, a, "text", "text");
                    AddFlag(flags, a, "index", "index");
                    AddBool(flags, a, "first", "first");
                }
                else if (AhkEq(action, "click"))
                {
                    verb = "click";
                    // A background click on a ref needs no coordinates; any other click needs x
                    // and y.
                    bool bgRef = a.Has("ref") && a.Has("bg") && Truthy(a["bg"]);
                    if (!bgRef && (!a.Has("x") || !a.Has("y")))
                    {
                        err = "click needs x and y (or bg with a ref)";
                        return;
                    }
                    AddFlag(flags, a, "button", "button");
                    AddBool(flags, a, "rel", "rel");
                    AddBool(flags, a, "double", "double");
                    if (!bgRef)
                    {
                        texts.Add(Num(a["x"]));
                        texts.Add(Num(a["y"]));
                    }
                }
                else if (AhkEq(action, "scroll"))
                {
                    verb = "scroll";
                    if (!a.Has("direction"))
                    {
                        err = "scroll needs direction";
                        return;
                    }
                    // Scroll coordinates are sent only when both are given.
                    if (a.Has("x") && a.Has("y"))
                    {
                        AddFlag(flags, a, "x", "x");
                        AddFlag(flags, a, "y", "y");
                    }
                    texts.Add(S(a["direction"]));
                    if (a.Has("amount"))
                    {
                        texts.Add(Num(a["amount"]));
                    }
                }
                else if (AhkEq(action, "drag"))
                {
                    verb = "drag";
                    if (!a.Has("x") || !a.Has("y") || !a.Has("x2") || !a.Has("y2"))
                    {
                        err = "drag needs x, y, x2 and y2";
                        return;
                    }
                    foreach (string key in new string[] { "x", "y", "x2", "y2" })
                    {
                        texts.Add(Num(a[key]));
                    }
                }
                else if (AhkEq(action, "clip_get"))
                {
                    verb = "clip";
                    texts.Add("get");
                }
                else
                {
                    verb = "clip";
                    if (!a.Has("text"))
                    {
                        err = "clip_set needs text";
                        return;
                    }
                    texts.Add("set");
                    texts.Add(S(a["text"]));
                }
                break;
            case "slypilot_launch":
                verb = "launch";
                // A timeout above 40 is lowered to 40 in the arguments themselves before it is
                // turned into a flag.
                if (a.Has("timeout") && IsNumber(a["timeout"]) && NumberValue(a["timeout"]) > 40)
                {
                    a["timeout"] = 40L;
                }
                foreach (string key in new string[] { "desktop", "snap", "timeout" })
                {
                    AddFlag(flags, a, key, key);
                }
                AddBool(flags, a, "here", "here");
                // The argument agent_desktop becomes the host flag --agent-desktop.
                AddBool(flags, a, "agent_desktop", "agent-desktop");
                texts.Add(S(a["command"]));
                if (a.Has("args"))
                {
                    foreach (object p in (JArr)a["args"])
                    {
                        texts.Add(S(p));
                    }
                }
                break;
            case "slypilot_layout":
                verb = "layout";
                action = S(a["action"]);
                if (AhkEq(action, "workspaces"))
                {
                    verb = "workspaces";
                }
                else if (AhkEq(action, "workspace_save") || AhkEq(action, "workspace_open"))
                {
                    if (!a.Has("name"))
                    {
                        err = action + " needs name";
                        return;
                    }
                    verb = "run";
                    // Saving and opening a workspace go through the host's run verb, as a
                    // workspace-save or workspace switch with the name.
                    texts.Add(AhkEq(action, "workspace_save") ? "workspace-save" : "workspace");
                    texts.Add(S(a["name"]));
                }
                else
                {
                    foreach (string key in new string[] { "title", "exe", "class" })
                    {
                        AddFlag(flags, a, key, key);
                    }
                    texts.Add(action);
                    if (a.Has("name"))
                    {
                        texts.Add(S(a["name"]));
                    }
                }
                break;
            case "slypilot_automation":
                action = S(a["action"]);
                // modes lists the modes, and mode_on, for example, becomes verb mode with text on.
                if (AhkEq(action, "modes") || AhkEq(Left(action, 5), "mode_"))
                {
                    verb = "mode";
                    texts.Add(AhkEq(action, "modes") ? "list" : action.Substring(Math.Min(5, action.Length)));
                }
                else
                {
                    verb = "automation";
                    texts.Add(action);
                }
                if (a.Has("name"))
                {
                    texts.Add(S(a["name"]));
                }
                foreach (string key in new string[] { "line", "levers", "minutes", "enter", "exit" })
                {
                    AddFlag(flags, a, key, key);
                }
                break;
            case "slypilot_meeting":
                verb = "meeting";
                action = S(a["action"]);
                texts.Add(action);
                if (AhkEq(action, "read"))
                {
                    if (a.Has("name"))
                    {
                        texts.Add(S(a["name"]));
                    }
                    AddFlag(flags, a, "offset", "offset");
                    AddFlag(flags, a, "max", "max");
                }
                break;
            case "slypilot_notify":
                verb = "notify";
                AddBool(flags, a, "speak", "speak");
                AddBool(flags, a, "aloud", "aloud");
                AddBool(flags, a, "toast", "toast");
                AddBool(flags, a, "phone", "phone");
                AddBool(flags, a, "urgent", "urgent");
                texts.Add(S(a["text"]));
                break;
            case "slypilot_draw":
                verb = "draw";
                action = a.Has("action") ? S(a["action"]) : "marks";
                if (AhkEq(action, "marks"))
                {
                    JArr marks = a.Get("marks") as JArr;
                    if (marks == null || marks.Count == 0)
                    {
                        err = "marks needs at least one mark";
                        return;
                    }
                    flags.Add("--marks");
                    // The marks list is sent as one JSON text in a single flag value.
                    flags.Add(Json.Write(marks));
                    AddTarget(flags, a);
                    AddBool(flags, a, "rel", "rel");
                }
                else if (AhkEq(action, "around"))
                {
                    if (!a.Has("text") && !a.Has("name"))
                    {
                        err = "around needs text or name";
                        return;
                    }
                    texts.Add("around");
                    AddTarget(flags, a);
                    foreach (string key in new string[] { "monitor", "region", "kind", "label", "name", "text" })
                    {
                        AddFlag(flags, a, key, key);
                    }
                    AddBool(flags, a, "partial", "partial");
                    if (a.Has("match"))
                    {
                        string match = S(a["match"]);
                        // first and all become flags of their own, and digits become --index; any
                        // other match value is left out.
                        if (AhkEq(match, "first") || AhkEq(match, "all"))
                        {
                            flags.Add("--" + match);
                        }
                        else if (Regex.IsMatch(match, "^[0-9]+$"))
                        {
                            flags.Add("--index");
                            flags.Add(match);
                        }
                    }
                    JObj style = a.Get("style") as JObj;
                    if (style != null)
                    {
                        // Style keys are read from the nested style object and sent as top-level
                        // flags.
                        foreach (string key in new string[] { "color", "width", "ttl", "size" })
                        {
                            if (style.Has(key))
                            {
                                AddFlag(flags, style, key, key);
                            }
                        }
                        foreach (string key in new string[] { "keep", "fill" })
                        {
                            if (style.Has(key) && Truthy(style[key]))
                            {
                                flags.Add("--" + key);
                            }
                        }
                    }
                }
                else if (AhkEq(action, "tour"))
                {
                    JArr steps = a.Get("steps") as JArr;
                    if (steps == null || steps.Count == 0)
                    {
                        err = "tour needs steps";
                        return;
                    }
                    texts.Add("tour");
                    flags.Add("--steps");
                    flags.Add(Json.Write(steps));
                }
                else if (AhkEq(action, "clear"))
                {
                    texts.Add("clear");
                    AddFlag(flags, a, "id", "id");
                    AddFlag(flags, a, "name", "name");
                }
                else
                {
                    // Any other action asks for the drawing state.
                    texts.Add("state");
                }
                break;
            case "slypilot_present":
                verb = "present";
                action = a.Has("action") ? S(a["action"]) : "state";
                if (AhkEq(action, "spot_clear"))
                {
                    texts.Add("spot");
                    texts.Add("clear");
                }
                else if (AhkEq(action, "timer"))
                {
                    texts.Add("timer");
                    long minutes = a.Has("minutes") ? Int(a["minutes"]) : 0L;
                    // A timer of 0 minutes, or one with no minutes, sends stop.
                    texts.Add(minutes > 0 ? minutes.ToString() : "stop");
                }
                else if (AhkEq(action, "keys") || AhkEq(action, "spotlight") || AhkEq(action, "halo"))
                {
                    texts.Add(action);
                    // on defaults to true, as for topmost.
                    texts.Add((a.Has("on") && !Truthy(a["on"])) ? "off" : "on");
                }
                else if (AhkEq(action, "spot"))
                {
                    texts.Add("spot");
                    // Giving r picks a round spot from x, y and r; otherwise a box needs x, y, w
                    // and h.
                    string[] keys = a.Has("r") ? new string[] { "x", "y", "r" } : new string[] { "x", "y", "w", "h" };
                    foreach (string key in keys)
                    {
                        if (!a.Has(key))
                        {
                            err = "spot needs x, y and r (round) or x, y, w and h (box)";
                            return;
                        }
                        // Values are sent as whole numbers through Int.
                        texts.Add(Int(a[key]).ToString());
                    }
                    AddFlag(flags, a, "ttl", "ttl");
                }
                else if (AhkEq(action, "read"))
                {
                    texts.Add("read");
                    if (a.Has("target"))
                    {
                        texts.Add(S(a["target"]));
                    }
                }
                else
                {
                    texts.Add(action);
                    if (AhkEq(action, "on"))
                    {
                        AddFlag(flags, a, "minutes", "minutes");
                    }
                }
                break;
            case "slypilot_board":
                verb = "board";
                action = S(a["action"]);
                texts.Add(action);
                if (AhkEq(action, "draw"))
                {
                    JArr marks = a.Get("marks") as JArr;
                    if (marks == null || marks.Count == 0)
                    {
                        err = "draw needs at least one mark";
                        return;
                    }
                    flags.Add("--marks");
                    flags.Add(Json.Write(marks));
                }
                else if (AhkEq(action, "page"))
                {
                    if (!a.Has("page"))
                    {
                        err = "page needs page (new, next, prev, screen or a number)";
                        return;
                    }
                    texts.Add(S(a["page"]));
                }
                else if (AhkEq(action, "tool") || AhkEq(action, "color") || AhkEq(action, "paper") || AhkEq(action, "bg"))
                {
                    if (!a.Has("name"))
                    {
                        err = action + " needs name";
                        return;
                    }
                    texts.Add(S(a["name"]));
                }
                else if (AhkEq(action, "open"))
                {
                    foreach (string key in new string[] { "mode", "bg", "paper", "monitor" })
                    {
                        AddFlag(flags, a, key, key);
                    }
                }
                else if (AhkEq(action, "shot"))
                {
                    if (a.Has("page"))
                    {
                        AddFlag(flags, a, "page", "page");
                    }
                    AddFlag(flags, a, "max_width", "max-width");
                }
                // force applies to every board action.
                AddBool(flags, a, "force", "force");
                break;
            case "slypilot_transcribe":
                verb = "transcribe";
                action = S(a["action"]);
                texts.Add(action);
                if (AhkEq(action, "add"))
                {
                    // add sends every file as its own text; other actions may send one id.
                    JArr files = a.Get("files") as JArr;
                    if (files == null || files.Count == 0)
                    {
                        err = "add needs files";
                        return;
                    }
                    foreach (object f in files)
                    {
                        texts.Add(S(f));
                    }
                }
                else if (a.Has("id"))
                {
                    texts.Add(S(a["id"]));
                }
                break;
            case "slypilot_tools":
                // The tool name is used as the host verb as it stands.
                verb = S(a["tool"]);
                if (AhkEq(verb, "clip"))
                {
                    // The clip tool allows only the history action.
                    if (!a.Has("action") || !AhkEq(S(a["action"]), "history"))
                    {
                        err = "clip: only action history (list, or args [n] to read one entry with the user's Allow)";
                        return;
                    }
                }
                if (a.Has("action"))
                {
                    texts.Add(S(a["action"]));
                }
                if (AhkEq(verb, "listen") && a.Has("args"))
                {
                    // With action start or no action, listen's args are joined with spaces into
                    // one --prompt value and removed, so the loop below does not send them again.
                    if (!a.Has("action") || AhkEq(S(a["action"]), "start"))
                    {
                        List<string> words = new List<string>();
                        foreach (object w in (JArr)a["args"])
                        {
                            words.Add(S(w));
                        }
                        flags.Add("--prompt");
                        flags.Add(string.Join(" ", words.ToArray()));
                        a.Remove("args");
                    }
                }
                if (a.Has("args"))
                {
                    JArr list = (JArr)a["args"];
                    int i = 0;
                    while (i < list.Count)
                    {
                        string one = S(list[i]);
                        // For watch, --gone and --partial pass through as flags.
                        if (AhkEq(verb, "watch") && Regex.IsMatch(one, "^--(?:gone|partial)$"))
                        {
                            flags.Add(one);
                            i++;
                            continue;
                        }
                        // These switches take the next entry as their value: for record and
                        // classify ["--title","Notes"] gives --title Notes. A switch in last place
                        // has no value to take and is sent as a text.
                        bool takesValue = ((AhkEq(verb, "record") || AhkEq(verb, "classify")) && Regex.IsMatch(one, "^--(?:hwnd|title|exe|monitor)$")) || (AhkEq(verb, "watch") && Regex.IsMatch(one, "^--(?:hwnd|title|exe|class|say)$"));
                        if (takesValue && i < list.Count - 1)
                        {
                            flags.Add(one);
                            flags.Add(S(list[i + 1]));
                            i += 2;
                            continue;
                        }
                        texts.Add(one);
                        i++;
                    }
                }
                AddFlag(flags, a, "minutes", "minutes");
                AddFlag(flags, a, "seconds", "seconds");
                AddFlag(flags, a, "at", "at");
                // A reminder with minutes and no at also gets --in, such as 5m for 5 minutes.
                if (AhkEq(S(a["tool"]), "remind") && a.Has("minutes") && !a.Has("at"))
                {
                    flags.Add("--in");
                    flags.Add(Num(a["minutes"]) + "m");
                }
                AddFlag(flags, a, "progress", "progress");
                // For the buttons tool, why is sent as --title.
                AddFlag(flags, a, "why", AhkEq(S(a["tool"]), "buttons") ? "title" : "why");
                AddBool(flags, a, "once", "once");
                AddBool(flags, a, "wait", "wait");
                AddBool(flags, a, "urgent", "urgent");
                AddBool(flags, a, "interrupt", "interrupt");
                break;
            default:
                // A name not handled above is refused.
                err = "unknown tool " + name;
                break;
        }
        // Window and input actions can be previewed instead of done.
        if (name == "slypilot_window" || name == "slypilot_input")
        {
            // Added after the action's own flags, and only for these two tools.
            AddBool(flags, a, "preview", "preview");
        }
    }

    // The host's argv: verb, the client's name, flags, extra flags, then -- and the texts.
    static List<string> Argv(string verb, List<string> flags, List<string> texts, List<string> extra)
    {
        // The argv is the verb, --as and the client name, the flags, any extra flags such as
        // --approval, then -- and the texts. A move of a titled window might give win --as <name>
        // --title Notes -- move 10 20.
        List<string> argv = new List<string>();
        argv.Add(verb);
        argv.Add("--as");
        argv.Add(clientName != "" ? clientName : "MCP client");
        argv.AddRange(flags);
        if (extra != null)
        {
            argv.AddRange(extra);
        }
        argv.Add("--");
        argv.AddRange(texts);
        return argv;
    }
}
