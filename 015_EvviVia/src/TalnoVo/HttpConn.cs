using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace EvviVia.TalnoVo
{
    /// <summary>
    /// A service on the web that serves the tool protocol over HTTP (streamable HTTP): each
    /// message is POSTed to its address and the answer comes back as JSON or as an event stream.
    /// A sign-in made with connectors-signin is sent as a bearer token and renewed when refused.
    /// </summary>
    internal sealed class HttpConn : McpConn
    {
        private readonly string url;
        private readonly Dictionary<string, string> headers;
        private readonly string tokensFile;
        /// <summary>
        /// The session the service gave on initialize, sent back on every later request.
        /// </summary>
        private string session = "";

        public HttpConn(string name, string url, Dictionary<string, string> headers, string tokensFile) : base(name)
        {
            this.url = url;
            this.headers = headers ?? new Dictionary<string, string>();
            this.tokensFile = tokensFile ?? "";
        }

        private HttpWebRequest Make(string method, int ms)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = ms; req.ReadWriteTimeout = ms;
            req.UserAgent = "SlyPilot connectors";
            req.Accept = "application/json, text/event-stream";
            foreach (KeyValuePair<string, string> kv in headers)
                try { req.Headers[kv.Key] = kv.Value; } catch (ArgumentException) { }
            if (!headers.ContainsKey("Authorization"))
            {
                string token = McpOAuth.Access(tokensFile, Name, url);
                if (token != "") req.Headers["Authorization"] = "Bearer " + token;
            }
            if (session != "") req.Headers["Mcp-Session-Id"] = session;
            if (Agreed != "") req.Headers["MCP-Protocol-Version"] = Agreed;
            return req;
        }

        protected override bool Post(Dictionary<string, object> m, int ms, out string err)
        {
            byte[] body = new UTF8Encoding(false).GetBytes(Json.Write(m));
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    HttpWebRequest req = Make("POST", ms);
                    req.ContentType = "application/json";
                    req.ContentLength = body.Length;
                    using (Stream rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        string sid = resp.Headers["Mcp-Session-Id"];
                        if (!string.IsNullOrEmpty(sid)) session = sid;
                        Read(resp, m.ContainsKey("id") && m.ContainsKey("method") ? Convert.ToString(m["id"]) : null);
                    }
                    err = "";
                    return true;
                }
                catch (WebException e)
                {
                    HttpWebResponse r = e.Response as HttpWebResponse;
                    int code = r != null ? (int)r.StatusCode : 0;
                    string why = "";
                    // A refused token is renewed once with the sign-in's refresh token.
                    if (code == 401 && attempt == 0 && McpOAuth.Refresh(tokensFile, Name, url, out why)) continue;
                    string text = "";
                    try { if (r != null) using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) text = sr.ReadToEnd(); } catch { }
                    text = text.Replace("\r", " ").Replace("\n", " ");
                    if (text.Length > 160) text = text.Substring(0, 160);
                    err = code == 401 ? "the service asks for a sign-in (connectors-signin --name " + Name + (why != "" ? "; " + why : "") + ")"
                        : code > 0 ? "HTTP " + code + (text != "" ? ": " + text : "") : e.Message;
                    return false;
                }
                catch (Exception e) { err = e.Message; return false; }
            }
        }

        /// <summary>
        /// Hands each message of the answer to Receive. An event stream is read until the answer
        /// to the request comes, since the service may keep it open after that.
        /// </summary>
        private void Read(HttpWebResponse resp, string id)
        {
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), new UTF8Encoding(false)))
            {
                if ((resp.ContentType ?? "").IndexOf("text/event-stream", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    string text = sr.ReadToEnd();
                    if (text.TrimStart().StartsWith("{")) Receive(Json.Parse(text));
                    return;
                }
                var data = new StringBuilder();
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.StartsWith("data:")) { data.Append(data.Length > 0 ? "\n" : "").Append(line.Substring(5).TrimStart(' ')); continue; }
                    if (line != "" || data.Length == 0) continue;
                    Dictionary<string, object> m = Json.Parse(data.ToString());
                    data.Clear();
                    Receive(m);
                    if (id != null && m != null && !m.ContainsKey("method") && Json.Str(m, "id", "") == id) return;
                }
            }
        }

        /// <summary>
        /// Ends the service's session, if it gave one.
        /// </summary>
        public override void Dispose()
        {
            if (session == "") return;
            try { using (WebResponse r = Make("DELETE", 3000).GetResponse()) { } } catch { }
            session = "";
        }
    }
}
