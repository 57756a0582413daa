using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace EvviVia.TalnoVo
{
    /// <summary>
    /// The client side of one connector: it is started once, says which tools the service has and
    /// runs a tool when asked. Each tool is a JSON object with name, description, inputSchema and
    /// annotations, as the service gave it; a call's answer is the service's CallToolResult.
    /// </summary>
    internal abstract class McpConn : IDisposable
    {
        /// <summary>
        /// The version of the tool protocol asked for, the same one ConnectorsProxy answers with.
        /// </summary>
        public const string ProtocolVersion = "2025-06-18";

        public readonly string Name;
        /// <summary>
        /// Why the connector is not ready: empty while all is well.
        /// </summary>
        public string Error = "";
        public volatile bool Ready;
        /// <summary>
        /// Replaced whole when the service's list changes, never changed in place, so a reader
        /// holding the old list is not disturbed.
        /// </summary>
        public List<Dictionary<string, object>> Tools = new List<Dictionary<string, object>>();

        protected McpConn(string name) { Name = name; }

        /// <summary>
        /// Starts the connector and reads its tools, within ms. False with Error set when it fails.
        /// </summary>
        public virtual bool Start(int ms)
        {
            string err;
            if (!Open(ms, out err) || !Handshake(ms, out err)) { Error = err; return false; }
            Error = "";
            Ready = true;
            return true;
        }

        /// <summary>
        /// Runs one tool. Null with err set when the service could not be asked or gave an error;
        /// a tool that ran and failed comes back as a result with isError set.
        /// </summary>
        public virtual Dictionary<string, object> Call(string tool, Dictionary<string, object> args, int ms, out string err)
        {
            return Request("tools/call", Json.Obj("name", tool, "arguments", args ?? Json.Obj()), ms, out err);
        }

        public virtual void Dispose() { }

        // ================= the tool protocol, for the connectors that speak it =================

        /// <summary>
        /// Makes the way to the service (starts the program, or nothing for a web address).
        /// </summary>
        protected virtual bool Open(int ms, out string err) { err = ""; return true; }

        /// <summary>
        /// Sends one message to the service. Whatever comes back is handed to Receive.
        /// </summary>
        protected virtual bool Post(Dictionary<string, object> m, int ms, out string err) { err = "this connector takes no messages"; return false; }

        private long nextId;
        private readonly Dictionary<long, ManualResetEventSlim> waits = new Dictionary<long, ManualResetEventSlim>();
        private readonly Dictionary<long, Dictionary<string, object>> answers = new Dictionary<long, Dictionary<string, object>>();
        private string closedWhy = "";
        /// <summary>
        /// The protocol version the service agreed to, sent back on every web request.
        /// </summary>
        protected string Agreed = "";

        /// <summary>
        /// initialize, the initialized notice and the whole tool list.
        /// </summary>
        protected bool Handshake(int ms, out string err)
        {
            var r = Request("initialize", Json.Obj(
                "protocolVersion", ProtocolVersion,
                "capabilities", Json.Obj(),
                "clientInfo", Json.Obj("name", "slypilot-connectors", "version", "0.1.0")), ms, out err);
            if (r == null) return false;
            Agreed = Json.Str(r, "protocolVersion", ProtocolVersion);
            if (!Post(Json.Obj("jsonrpc", "2.0", "method", "notifications/initialized"), ms, out err)) return false;
            return ListTools(ms, out err);
        }

        /// <summary>
        /// Reads every page of the tool list and puts it in place of the old one.
        /// </summary>
        protected bool ListTools(int ms, out string err)
        {
            var list = new List<Dictionary<string, object>>();
            string cursor = "";
            do
            {
                var r = Request("tools/list", cursor != "" ? Json.Obj("cursor", cursor) : null, ms, out err);
                if (r == null) return false;
                object tv;
                if (r.TryGetValue("tools", out tv) && tv is System.Collections.IEnumerable && !(tv is string))
                    foreach (object t in (System.Collections.IEnumerable)tv)
                        if (t is Dictionary<string, object> && Json.Str((Dictionary<string, object>)t, "name", "") != "") list.Add((Dictionary<string, object>)t);
                cursor = Json.Str(r, "nextCursor", "");
            } while (cursor != "");
            Tools = list;
            return true;
        }

        /// <summary>
        /// One request and its answer's result; null with err set on an error answer, no answer in
        /// ms, or a connection that has ended.
        /// </summary>
        protected Dictionary<string, object> Request(string method, Dictionary<string, object> p, int ms, out string err)
        {
            long id = Interlocked.Increment(ref nextId);
            var ev = new ManualResetEventSlim();
            lock (waits)
            {
                if (closedWhy != "") { err = closedWhy; return null; }
                waits[id] = ev;
            }
            try
            {
                var m = Json.Obj("jsonrpc", "2.0", "id", id, "method", method);
                if (p != null) m["params"] = p;
                if (!Post(m, ms, out err)) return null;
                if (!ev.Wait(ms)) { err = method + ": no answer within " + (ms / 1000) + " s"; return null; }
                Dictionary<string, object> a;
                lock (waits) { answers.TryGetValue(id, out a); if (a == null) { err = closedWhy; return null; } }
                var e = Json.Sub(a, "error");
                if (e != null) { err = Json.Str(e, "message", "error") + " (" + Json.Int(e, "code", 0) + ")"; return null; }
                err = "";
                return Json.Sub(a, "result") ?? Json.Obj();
            }
            finally { lock (waits) { waits.Remove(id); answers.Remove(id); } }
        }

        /// <summary>
        /// One message from the service: the answer to a request, a request of its own (ping is
        /// answered, anything else is refused) or a notice (a changed tool list is read again).
        /// </summary>
        protected void Receive(Dictionary<string, object> m)
        {
            if (m == null) return;
            string method = Json.Str(m, "method", "");
            bool hasId = m.ContainsKey("id") && m["id"] != null;
            if (method == "")
            {
                long id;
                if (!hasId || !long.TryParse(Convert.ToString(m["id"], CultureInfo.InvariantCulture), out id)) return;
                lock (waits)
                {
                    ManualResetEventSlim ev;
                    if (waits.TryGetValue(id, out ev)) { answers[id] = m; ev.Set(); }
                }
                return;
            }
            if (hasId)
            {
                // Posting from a task keeps a web connector's reply from waiting on its own read.
                object rid = m["id"];
                Task.Run(() => Post(method == "ping"
                    ? Json.Obj("jsonrpc", "2.0", "id", rid, "result", Json.Obj())
                    : Json.Obj("jsonrpc", "2.0", "id", rid, "error", Json.Obj("code", -32601, "message", "unknown method " + method)), 10000, out _));
                return;
            }
            if (method == "notifications/tools/list_changed" && Ready)
                Task.Run(() => { string err; if (!ListTools(30000, out err)) Log.Line("connectors: " + Name + " tools not read again (" + err + ")"); });
        }

        /// <summary>
        /// The connection has ended: every waiting request gets why, and so does every later one.
        /// </summary>
        protected void Closed(string why)
        {
            lock (waits)
            {
                closedWhy = why == "" ? "the connection ended" : why;
                foreach (ManualResetEventSlim ev in waits.Values) ev.Set();
            }
            if (Ready) { Ready = false; Error = closedWhy; }
        }
    }
}
