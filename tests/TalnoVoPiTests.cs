using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using EvviVia;
using EvviVia.TalnoVo;
using Xunit;

// TalnoVo's engine driver with the real Pi engine (npm @mariozechner/pi-coding-agent, which .ci/run
// installs into out/pi) and the stand-in model service (stubs/ModelProvider), set up as
// TalnoVoModule sets it up: models.json and settings.json in the engine's folder, the key in the
// environment.
public class TalnoVoPiTests
{
    static readonly string Pi = Path.GetFullPath(Path.Combine(Run.Dir, "..", "pi", "node_modules", ".bin", "pi"));

    // The engine's folder with the stand-in service as provider "talnovo" (model "stand-in"), and
    // the environment TalnoVoModule gives the engine.
    static Dictionary<string, string> Folder(string dir, int port)
    {
        string pm;
        var prov = TalnoVoModule.ProviderFor("http://127.0.0.1:" + port + "/v1", "openai-completions", "stand-in", false, out pm);
        File.WriteAllText(Path.Combine(dir, "models.json"), Json.Write(Json.Obj("providers", Json.Obj("talnovo", prov))));
        File.WriteAllText(Path.Combine(dir, "settings.json"), TalnoVoModule.SettingsFor("", 0));
        File.WriteAllText(Path.Combine(dir, "system_prompt.txt"), "You answer briefly.");
        Directory.CreateDirectory(Path.Combine(dir, "work"));
        return new Dictionary<string, string> {
            { "PI_CODING_AGENT_DIR", dir }, { "PI_CODING_AGENT_SESSION_DIR", Path.Combine(dir, "sessions-unused") },
            { "PI_OFFLINE", "1" }, { "PI_SKIP_VERSION_CHECK", "1" }, { "PI_TELEMETRY", "0" }, { "TALNOVO_KEY", "none" } };
    }

    [Fact]
    public void DriverSendsAPromptAndReadsTheEnginesRecordsAndExit()
    {
        int port = Run.FreePort();
        using (Process provider = Run.Start("ModelProvider.exe", port.ToString()))
        try
        {
            provider.StandardOutput.ReadLine(); // listening
            string dir = Run.TempDir();
            var env = Folder(dir, port);
            var records = new BlockingCollection<Dictionary<string, object>>();
            var exited = new ManualResetEventSlim();
            var d = new PiDriver { OnRecord = records.Add, OnExit = code => exited.Set() };
            string err;
            Assert.True(d.Start(Pi, PiDriver.BuildArgs(Path.Combine(dir, "system_prompt.txt"), "talnovo/stand-in", "", "", true, false, "", false),
                Path.Combine(dir, "work"), env, out err), err);
            Assert.True(d.Running);
            Assert.True(d.Pid > 0);
            Assert.True(d.Send(Json.Obj("id", "p-1", "type", "prompt", "message", "hello there")));

            var seen = new List<Dictionary<string, object>>();
            Dictionary<string, object> r;
            do { Assert.True(records.TryTake(out r, 60000), "no agent_end from the engine: " + d.LastStderr); seen.Add(r); }
            while (Json.Str(r, "type", "") != "agent_end");
            var reply = seen.First(x => Json.Str(x, "type", "") == "response");
            Assert.Equal("p-1", Json.Str(reply, "id", ""));
            Assert.True(Json.Bool(reply, "success", false));
            string text = string.Concat(seen.Where(x => Json.Str(x, "type", "") == "message_update")
                .Select(x => Json.Sub(x, "assistantMessageEvent")).Where(e => Json.Str(e, "type", "") == "text_delta").Select(e => Json.Str(e, "delta", "")));
            Assert.Equal("Stand-in reply to: hello there", text);

            d.Stop(5000);
            Assert.True(exited.Wait(10000));
            Assert.False(d.Running);
        }
        finally { provider.Kill(); }
    }

    // An engine that cannot start its model ends by itself: OnExit gets its code and LastStderr its
    // last word, which TalnoVoModule logs.
    [Fact]
    public void DriverReportsAnEngineThatEndsByItself()
    {
        string dir = Run.TempDir();
        var env = Folder(dir, Run.FreePort());
        int code = 0;
        var exited = new ManualResetEventSlim();
        var d = new PiDriver { OnExit = c => { code = c; exited.Set(); } };
        string err;
        Assert.True(d.Start(Pi, PiDriver.BuildArgs("", "nobody/none", "", "", true, false, "", false), Path.Combine(dir, "work"), env, out err), err);
        Assert.True(exited.Wait(30000));
        Assert.Equal(1, code);
        Assert.Contains("Model \"nobody/none\" not found", d.LastStderr);
        Assert.False(d.Running);
    }

    // The engine's memory: a folder to keep conversations in (going on with the last one unless a
    // new one is asked for, or a chosen file), or none kept; tool_search joins an allow-list when
    // more tools are deferred.
    [Theory]
    [InlineData("", "", false, "", false, "--mode rpc --system-prompt \"C:\\a b\\p.txt\" --model talnovo/m:low --no-builtin-tools --no-session")]
    [InlineData("read,bash", "S", true, "", true, "--mode rpc --system-prompt \"C:\\a b\\p.txt\" --model talnovo/m:low --tools read,bash,tool_search --session-dir S --continue")]
    [InlineData("read", "S", false, "", false, "--mode rpc --system-prompt \"C:\\a b\\p.txt\" --model talnovo/m:low --tools read --session-dir S")]
    [InlineData("", "S", true, "S\\x.jsonl", true, "--mode rpc --system-prompt \"C:\\a b\\p.txt\" --model talnovo/m:low --no-builtin-tools --session-dir S --session S\\x.jsonl")]
    public void BuildArgsSetsToolsAndMemory(string tools, string sessions, bool cont, string path, bool deferred, string expected)
    {
        Assert.Equal(expected, PiDriver.BuildArgs("C:\\a b\\p.txt", "talnovo/m:low", tools, sessions, true, cont, path, deferred));
    }
}
