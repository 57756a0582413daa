using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using EvviVia;
using EvviVia.TalnoVo;
using Xunit;

// TalnoVo's connectors bridge (connectors-mcp) and connectors-test list, run from just behind their
// licence gate in a process of their own (tests/Behind.cs), with a calendar file and the suite's own
// Mcp.exe (003) as the connectors.
public class TalnoVoProxyTests
{
    static readonly string Mcp = Path.Combine(Run.Dir, "Mcp.exe");

    // A calendar connector as SlyPilot saves it: the file's path sealed for this user.
    static Dictionary<string, object> Calendar(string name)
    {
        string ics = Path.Combine(Run.TempDir(), "work.ics");
        File.WriteAllText(ics, "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nEND:VCALENDAR\r\n");
        byte[] sealedPath = ProtectedData.Protect(Encoding.UTF8.GetBytes(ics), Encoding.UTF8.GetBytes(ConnectorsConfig.Entropy), DataProtectionScope.CurrentUser);
        return Json.Obj("name", name, "kind", "ics", "sourceEnc", Convert.ToBase64String(sealedPath));
    }

    static Dictionary<string, object> Stdio(string name, string command, params string[] args)
    {
        return Json.Obj("name", name, "kind", "stdio", "command", command, "args", args);
    }

    static string Config(Dictionary<string, object> tools, params object[] connectors)
    {
        string config = Path.Combine(Run.TempDir(), "connectors.json");
        File.WriteAllText(config, Json.Write(Json.Obj("tools", tools, "connectors", connectors)));
        return config;
    }

    static string Args(string config)
    {
        return "--data \"" + Run.TempDir() + "\" --config \"" + config + "\"";
    }

    // connectors-mcp from just behind its gate: lines in, messages out (in any order).
    sealed class Bridge : IDisposable
    {
        readonly Process p;
        readonly List<Dictionary<string, object>> got = new List<Dictionary<string, object>>();
        Task<string> reading;

        public Bridge(string config)
        {
            p = Run.Start("Tests.exe", "EvviVia.exe EvviVia.TalnoVo.ConnectorsProxy Serve " + Args(config), open: true);
        }

        public void Send(string line) { p.StandardInput.WriteLine(line); p.StandardInput.Flush(); }

        // The next message that fits, within 30 s.
        public Dictionary<string, object> Next(Func<Dictionary<string, object>, bool> fits)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                var m = got.FirstOrDefault(fits);
                if (m != null) { got.Remove(m); return m; }
                reading = reading ?? p.StandardOutput.ReadLineAsync();
                if (!reading.Wait((int)Math.Max(1, 30000 - sw.ElapsedMilliseconds))) throw new TimeoutException("no fitting message; got " + got.Count);
                Assert.NotNull(reading.Result);
                got.Add(Json.Parse(reading.Result));
                reading = null;
            }
        }

        public Dictionary<string, object> Ask(int id, string method, string paramsJson = "{}")
        {
            Send("{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"" + method + "\",\"params\":" + paramsJson + "}");
            return Next(m => Json.Str(m, "id", "") == id.ToString());
        }

        public void Dispose() { try { p.Kill(); } catch { } }
    }

    static string[] Names(Dictionary<string, object> listAnswer)
    {
        return ((IEnumerable)Json.Sub(listAnswer, "result")["tools"]).Cast<Dictionary<string, object>>().Select(t => Json.Str(t, "name", "")).ToArray();
    }

    // Each call is first put to SlyPilot (CoreAgent, through its window); with no SlyPilot window,
    // as here, the call answers that as a tool error, and the connector is not used.
    [Fact]
    public void BridgeListsTheConnectorsToolsAndPutsEachCallToSlyPilot()
    {
        string config = Config(Json.Obj("work.find", "off"), Calendar("work"), Stdio("pc", "mono", Mcp));
        using (var b = new Bridge(config))
        {
            var init = Json.Sub(b.Ask(1, "initialize", "{\"protocolVersion\":\"2025-03-26\"}"), "result");
            Assert.Equal("2025-03-26", Json.Str(init, "protocolVersion", ""));
            Assert.True(Json.Bool(Json.Sub(Json.Sub(init, "capabilities"), "tools"), "listChanged", false));
            b.Send("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
            Assert.Empty(Json.Sub(b.Ask(2, "ping"), "result"));

            b.Send("{not json");
            Assert.Equal(-32700, Json.Int(Json.Sub(b.Next(m => m.ContainsKey("error") && m["id"] == null), "error"), "code", 0));
            var unknown = Json.Sub(b.Ask(3, "resources/list"), "error");
            Assert.Equal(-32601, Json.Int(unknown, "code", 0));
            Assert.Equal("unknown method resources/list", Json.Str(unknown, "message", ""));

            // The first list waits for Mcp.exe to start; work.find is switched off.
            string[] names = Names(b.Ask(4, "tools/list"));
            Assert.Equal("work_events", names[0]);
            Assert.DoesNotContain("work_find", names);
            Assert.Contains("pc_slypilot_state", names);

            int id = 5;
            foreach (string tool in new[] { "work_events", "pc_slypilot_state" })
            {
                var r = Json.Sub(b.Ask(id++, "tools/call", "{\"name\":\"" + tool + "\",\"arguments\":{}}"), "result");
                Assert.True(Json.Bool(r, "isError", false));
                Assert.Equal("SlyPilot is not running.", Json.Str(((IEnumerable)r["content"]).Cast<Dictionary<string, object>>().First(), "text", ""));
            }
            var none = Json.Sub(b.Ask(id, "tools/call", "{\"name\":\"work_find\",\"arguments\":{}}"), "result");
            Assert.Equal("No connected service has the tool work_find.", Json.Str(((IEnumerable)none["content"]).Cast<Dictionary<string, object>>().First(), "text", ""));
        }
    }

    // A connector that becomes ready after the list was answered (the list waits 8 s at most) is
    // announced by list_changed and is in the next list.
    [Fact]
    public void BridgeAnnouncesALateConnector()
    {
        string config = Config(null, Stdio("pc", "sh", "-c", "sleep 9; exec mono \"" + Mcp + "\""));
        using (var b = new Bridge(config))
        {
            Assert.Empty(Names(b.Ask(1, "tools/list")));
            b.Next(m => Json.Str(m, "method", "") == "notifications/tools/list_changed");
            Assert.Contains("pc_slypilot_state", Names(b.Ask(2, "tools/list")));
        }
    }

    [Fact]
    public void ConnectorsTestListPrintsEachConnectorsTools()
    {
        string config = Config(null, Calendar("work"), Stdio("pc", "mono", Mcp), Stdio("gone", "no-such-program"));
        string printed;
        Assert.Equal(0, Run.Exe("Tests.exe", "EvviVia.exe EvviVia.TalnoVo.ConnectorsProxy List " + Args(config), out printed));
        string[] lines = printed.Trim().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        Assert.Equal("work ok=1 tools=[events,find] error=[]", lines[0]);
        Assert.StartsWith("pc ok=1 tools=[", lines[1]);
        Assert.Contains("slypilot_state", lines[1]);
        Assert.StartsWith("gone ok=0 tools=[] error=[the program no-such-program cannot be started: ", lines[2]);
    }
}
