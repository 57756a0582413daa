using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using EvviVia;
using EvviVia.TalnoVo;
using Xunit;

// TalnoVo's connectors: the calendar feed, a program and a web service as tool servers, the sign-in
// for a web service (against the stand-in authorization server, stubs/OAuthServer) and the
// connectors' command words.
public class TalnoVoConnectorsTests
{
    // Standup on Mondays and Thursdays (four times from Mon 7 Jan 2030), a review day on Wed 9 Jan.
    const string Calendar = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nUID:standup\r\nDTSTART:20300107T090000\r\nDTEND:20300107T093000\r\n" +
        "RRULE:FREQ=WEEKLY;BYDAY=MO,TH;COUNT=4\r\nSUMMARY:Standup\r\nLOCATION:Room 1\r\nEND:VEVENT\r\nBEGIN:VEVENT\r\nUID:review\r\n" +
        "DTSTART;VALUE=DATE:20300109\r\nSUMMARY:Review day\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
    static readonly string[] Week = { "Mon 7 Jan 09:00-09:30  Standup  (Room 1)", "Wed 9 Jan, all day  Review day", "Thu 10 Jan 09:00-09:30  Standup  (Room 1)" };

    static string Ics()
    {
        string f = Path.Combine(Run.TempDir(), "work.ics");
        File.WriteAllText(f, Calendar);
        return f;
    }

    static string Text(Dictionary<string, object> result)
    {
        return Json.Str((Dictionary<string, object>)((IEnumerable)result["content"]).Cast<object>().First(), "text", "");
    }

    [Fact]
    public void IcsConnListsItsToolsAndAnswersFromTheCalendar()
    {
        var c = new IcsConn("work", "Work", Ics(), Path.Combine(Run.TempDir(), "work.ics"));
        Assert.True(c.Start(5000), c.Error);
        Assert.Equal(new[] { "events", "find" }, c.Tools.Select(t => Json.Str(t, "name", "")));
        string err;
        var r = c.Call("events", Json.Obj("from", "2030-01-06", "to", "2030-01-13T00:00"), 5000, out err);
        Assert.False(Json.Bool(r, "isError", true));
        Assert.Equal(Week, Text(r).Split('\n').Skip(1));
        r = c.Call("find", Json.Obj("text", "REVIEW", "days", 3660), 5000, out err);
        Assert.Equal(new[] { Week[1] }, Text(r).Split('\n').Skip(1));
    }

    [Theory]
    [InlineData("events", "{\"from\":\"next week\"}", "from is not a time")]
    [InlineData("events", "{\"from\":\"2030-01-06\",\"to\":\"2030-01-06\"}", "to must come after from")]
    [InlineData("find", "{}", "text is needed")]
    [InlineData("delete", "{}", "has no tool delete")]
    public void IcsConnRefusesABadCall(string tool, string args, string why)
    {
        var c = new IcsConn("work", "Work", Ics(), "");
        Assert.True(c.Start(5000));
        string err;
        var r = c.Call(tool, Json.Parse(args), 5000, out err);
        Assert.True(Json.Bool(r, "isError", false));
        Assert.Contains(why, Text(r));
    }

    [Fact]
    public void ConnectorsTestIcsPrintsTheOccurrences()
    {
        string printed;
        Assert.Equal(0, Run.Exe("EvviVia.exe", "connectors-test ics \"" + Ics() + "\" --from 2030-01-06T00:00 --to 2030-01-13T00:00 --tz UTC", out printed));
        Assert.Equal(Week, printed.Trim().Split('\n').Select(l => l.TrimEnd('\r')));
    }

    // connectors-mcp and connectors-test list start behind the licence gate, which stays shut here.
    [Theory]
    [InlineData("connectors-mcp")]
    [InlineData("connectors-test list")]
    public void ConnectorToolsAreLocked(string words)
    {
        string printed;
        Assert.Equal(9, Run.Exe("EvviVia.exe", words + " --data \"" + Run.TempDir() + "\" --config none.json", out printed));
    }

    // The suite's own MCP server (003) as a connector program.
    [Fact]
    public void StdioConnStartsMcpExeAndListsItsTools()
    {
        string exe = Path.Combine(Run.Dir, "Mcp.exe");
        using (var c = new StdioConn("pc", Run.OnMono ? "mono" : exe, Run.OnMono ? new[] { exe } : new string[0], new Dictionary<string, string>()))
        {
            Assert.True(c.Start(30000), c.Error);
            Assert.Contains("slypilot_state", c.Tools.Select(t => Json.Str(t, "name", "")));
            string err;
            var r = c.Call("slypilot_say", Json.Obj(), 30000, out err);
            Assert.True(Json.Bool(r, "isError", false));
            Assert.Contains("missing required argument 'phrase'", Text(r));
        }
    }

    // A program that ends instead of answering fails the start at once, with why.
    [Fact]
    public void StdioConnFailsWhenTheProgramEnds()
    {
        string exe = Path.Combine(Run.Dir, "EvviVia.exe");
        var c = new StdioConn("x", Run.OnMono ? "mono" : exe, Run.OnMono ? new[] { exe, "version" } : new[] { "version" }, null);
        var t = Stopwatch.StartNew();
        Assert.False(c.Start(30000));
        Assert.True(t.ElapsedMilliseconds < 20000);
        Assert.StartsWith("the program ended (code 0)", c.Error);
    }

    // A small tool server over streamable HTTP: a session from initialize, the tool list as an event
    // stream, calls answered as JSON, and nothing without the key.
    sealed class McpHttp : IDisposable
    {
        static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        readonly HttpListener l = new HttpListener();
        readonly string root = "http://127.0.0.1:" + Run.FreePort() + "/";
        public string Url { get { return root + "mcp"; } }
        public readonly List<string> Seen = new List<string>();

        public McpHttp()
        {
            l.Prefixes.Add(root);
            l.Start();
            new Thread(() =>
            {
                try { while (true) Answer(l.GetContext()); } catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        void Answer(HttpListenerContext c)
        {
            string body = new StreamReader(c.Request.InputStream).ReadToEnd();
            var m = body != "" ? Js.Deserialize<Dictionary<string, object>>(body) : new Dictionary<string, object>();
            string method = m.ContainsKey("method") ? (string)m["method"] : c.Request.HttpMethod;
            lock (Seen) Seen.Add(method + " " + c.Request.Headers["Mcp-Session-Id"]);
            string reply = null, type = "application/json";
            if (c.Request.Headers["Authorization"] != "Bearer k") c.Response.StatusCode = 401;
            else if (method == "initialize")
            {
                c.Response.Headers["Mcp-Session-Id"] = "s-1";
                reply = "{\"protocolVersion\":\"2025-06-18\",\"capabilities\":{\"tools\":{}},\"serverInfo\":{\"name\":\"t\",\"version\":\"1\"}}";
            }
            else if (method == "tools/list")
            {
                reply = "{\"tools\":[{\"name\":\"echo\",\"description\":\"says it back\",\"inputSchema\":{\"type\":\"object\"}}]}";
                type = "text/event-stream";
            }
            else if (method == "tools/call")
                reply = "{\"content\":[{\"type\":\"text\",\"text\":\"echo: " + ((Dictionary<string, object>)((Dictionary<string, object>)m["params"])["arguments"])["text"] + "\"}],\"isError\":false}";
            else c.Response.StatusCode = 202;
            if (reply != null)
            {
                reply = "{\"jsonrpc\":\"2.0\",\"id\":" + m["id"] + ",\"result\":" + reply + "}";
                if (type == "text/event-stream") reply = "event: message\ndata: " + reply + "\n\n";
                byte[] b = Encoding.UTF8.GetBytes(reply);
                c.Response.ContentType = type;
                c.Response.OutputStream.Write(b, 0, b.Length);
            }
            c.Response.Close();
        }

        public void Dispose() { l.Close(); }
    }

    [Fact]
    public void HttpConnSpeaksToAToolServerOverHttp()
    {
        using (var s = new McpHttp())
        {
            var c = new HttpConn("web", s.Url, new Dictionary<string, string> { { "Authorization", "Bearer k" } }, "");
            Assert.True(c.Start(10000), c.Error);
            Assert.Equal(new[] { "echo" }, c.Tools.Select(t => Json.Str(t, "name", "")));
            string err;
            Assert.Equal("echo: hi", Text(c.Call("echo", Json.Obj("text", "hi"), 10000, out err)));
            c.Dispose();
            Assert.Equal(new[] { "initialize ", "notifications/initialized s-1", "tools/list s-1", "tools/call s-1", "DELETE s-1" }, s.Seen);

            var anon = new HttpConn("web", s.Url, null, "");
            Assert.False(anon.Start(10000));
            Assert.StartsWith("the service asks for a sign-in", anon.Error);
        }
    }

    // connectors-signin against the stand-in authorization server, the browser played by the test:
    // the tokens land in TokensFile, sealed, and the refresh token renews them.
    [Fact]
    public void SignInStoresTheTokensWhereTokensFileSays()
    {
        int port = Run.FreePort();
        using (Process server = Run.Start("OAuthServer.exe", port.ToString()))
        try
        {
            server.StandardOutput.ReadLine(); // listening
            string url = "http://127.0.0.1:" + port + "/mcp";
            string config = Path.Combine(Run.TempDir(), "connectors.json");
            File.WriteAllText(config, Json.Write(Json.Obj("connectors", new object[] { Json.Obj("name", "svc", "title", "Service", "kind", "http", "url", url) })));
            using (Process p = Run.Start("EvviVia.exe", "connectors-signin --config \"" + config + "\" --name svc"))
            {
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null && !line.StartsWith("http")) { }
                Assert.NotNull(line);
                Assert.StartsWith("http://127.0.0.1:" + port + "/authorize?response_type=code&client_id=client-1&", line);
                using (var page = new StreamReader(WebRequest.Create(line).GetResponse().GetResponseStream()))
                    Assert.Contains("You can close this page", page.ReadToEnd());
                Assert.Equal("signed in: svc", p.StandardOutput.ReadLine());
                Assert.True(p.WaitForExit(10000));
                Assert.Equal(0, p.ExitCode);
            }
            string tokens = McpOAuth.TokensFile(config);
            Assert.Equal(Path.Combine(Path.GetDirectoryName(config), "connectors_tokens.json"), tokens);
            string first = McpOAuth.Access(tokens, "svc", url);
            Assert.StartsWith("at-", first);
            Assert.DoesNotContain(first, File.ReadAllText(tokens));
            Assert.Equal("", McpOAuth.Access(tokens, "svc", "http://127.0.0.1:" + port + "/other"));
            string why;
            Assert.True(McpOAuth.Refresh(tokens, "svc", url, out why), why);
            Assert.NotEqual(first, McpOAuth.Access(tokens, "svc", url));
        }
        finally { server.Kill(); }
    }
}
