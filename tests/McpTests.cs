using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

public class McpTests
{
    static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
    const string Modern = "\"_meta\":{\"io.modelcontextprotocol/protocolVersion\":\"2026-07-28\"}";

    // Request lines to Mcp.exe on stdin (one id each, counting from 1); its answers by id.
    static Dictionary<string, object>[] Talk(string exe, params string[] requests)
    {
        string input = string.Join("\n", requests.Select((r, i) => "{\"jsonrpc\":\"2.0\",\"id\":" + (i + 1) + "," + r + "}")) + "\n";
        string output;
        Assert.Equal(0, Run.Exe(exe, "", out output, null, input));
        var byId = output.Split('\n').Where(l => l.StartsWith("{")).Select(l => Js.Deserialize<Dictionary<string, object>>(l))
            .ToDictionary(m => Convert.ToInt32(m["id"]));
        return Enumerable.Range(1, requests.Length).Select(i => byId[i]).ToArray();
    }

    static Dictionary<string, object> Result(Dictionary<string, object> answer) { return (Dictionary<string, object>)answer["result"]; }
    static string Text(Dictionary<string, object> answer) { return (string)((Dictionary<string, object>)((ArrayList)Result(answer)["contents"])[0])["text"]; }
    static string Error(Dictionary<string, object> answer) { var e = (Dictionary<string, object>)answer["error"]; return e["code"] + " " + e["message"]; }

    [Fact]
    public void InitializesAndListsTheTools()
    {
        var a = Talk("Mcp.exe",
            "\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2024-11-05\",\"clientInfo\":{\"name\":\"t\"}}",
            "\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"1999-01-01\"}",
            "\"method\":\"server/discover\"",
            "\"method\":\"ping\",\"params\":{" + Modern + "}",
            "\"method\":\"tools/list\"");
        Assert.Equal("2024-11-05", Result(a[0])["protocolVersion"]);
        Assert.StartsWith("SlyPilot runs on the user's Windows desktop.", (string)Result(a[0])["instructions"]);
        Assert.Equal("2025-11-25", Result(a[1])["protocolVersion"]);
        Assert.Equal(new ArrayList { "2026-07-28", "2025-11-25", "2025-06-18" }, Result(a[2])["supportedVersions"]);
        Assert.Equal("complete", Result(a[3])["resultType"]);
        var names = ((ArrayList)Result(a[4])["tools"]).Cast<Dictionary<string, object>>().Select(t => (string)t["name"]);
        Assert.Equal(new[] { "slypilot_state", "slypilot_windows", "slypilot_screenshot", "slypilot_ocr", "slypilot_window",
            "slypilot_ui", "slypilot_say", "slypilot_run", "slypilot_input", "slypilot_launch", "slypilot_layout",
            "slypilot_automation", "slypilot_meeting", "slypilot_notify", "slypilot_draw", "slypilot_present", "slypilot_board",
            "slypilot_transcribe", "slypilot_tools", "slypilot_wait", "slypilot_events", "slypilot_ask" }, names);
    }

    // The arguments are checked against tools.json and by the tool's own code before the host is
    // asked; a call that passes finds no SlyPilot here.
    [Theory]
    [InlineData("slypilot_say", "{}", "missing required argument 'phrase'")]
    [InlineData("slypilot_say", "{\"phrase\":\"hi\",\"loud\":1}", "unknown argument 'loud' for slypilot_say")]
    [InlineData("slypilot_windows", "{\"desktop\":\"two\"}", "argument 'desktop' has the wrong type (expected integer)")]
    [InlineData("slypilot_screenshot", "{\"hwnd\":1.5}", "argument 'hwnd' has the wrong type (expected string or integer)")]
    [InlineData("slypilot_ask", "{\"question\":\"q\",\"choices\":[1]}", "argument 'choices' must be a list of strings")]
    [InlineData("slypilot_input", "{\"action\":\"wave\"}", "argument 'action' must be one of: type, key, click, click_text, scroll, drag, clip_get, clip_set")]
    [InlineData("slypilot_window", "{\"action\":\"move\",\"x\":1}", "move needs x and y (and optionally w and h)")]
    [InlineData("slypilot_wait", "{\"condition\":\"idle\"}", "condition idle needs ms")]
    [InlineData("slypilot_say", "{\"phrase\":\"next desktop\"}", "\"error\":\"no_desktop\"")]
    public void ToolsCallChecksTheArgumentsThenAsksSlyPilot(string tool, string args, string expected)
    {
        var a = Talk("Mcp.exe", "\"method\":\"tools/call\",\"params\":{\"name\":\"" + tool + "\",\"arguments\":" + args + "}")[0];
        Assert.True((bool)Result(a)["isError"]);
        string text = (string)((Dictionary<string, object>)((ArrayList)Result(a)["content"])[0])["text"];
        Assert.Contains(expected, text);
    }

    [Fact]
    public void ServesPromptsAndResources()
    {
        var a = Talk("Mcp.exe",
            "\"method\":\"prompts/list\"",
            "\"method\":\"prompts/get\",\"params\":{\"name\":\"Point-At\",\"arguments\":{\"thing\":\"the $1 OK button\"}}",
            "\"method\":\"prompts/get\",\"params\":{\"name\":\"present\"}",
            "\"method\":\"resources/list\"",
            "\"method\":\"resources/read\",\"params\":{\"uri\":\"slypilot://agent-api\"}",
            "\"method\":\"resources/read\",\"params\":{\"uri\":\"slypilot://recipes\"}",
            "\"method\":\"resources/read\",\"params\":{\"uri\":\"slypilot://cli-commands\"}",
            "\"method\":\"resources/read\",\"params\":{\"uri\":\"ui://slypilot/desktops\"}",
            "\"method\":\"resources/read\",\"params\":{\"uri\":\"slypilot://status\"}");
        Assert.Equal(7, ((ArrayList)Result(a[0])["prompts"]).Count);
        var msg = (Dictionary<string, object>)((ArrayList)Result(a[1])["messages"])[0];
        Assert.StartsWith("Find the $1 OK button with slypilot_ocr", (string)((Dictionary<string, object>)msg["content"])["text"]);
        Assert.Contains("Length of the talk in minutes: not given.", (string)((Dictionary<string, object>)((Dictionary<string, object>)((ArrayList)Result(a[2])["messages"])[0])["content"])["text"]);
        // Without the MCP Apps extension the panel is not listed, but it can still be read.
        Assert.Equal(7, ((ArrayList)Result(a[3])["resources"]).Count);
        Assert.StartsWith("# SlyPilot agent rules", Text(a[4]));
        Assert.Contains("## Pointing at things\n\nFind <thing> with", Text(a[5]));
        Assert.StartsWith("# SlyPilot command-line switches", Text(a[6]));
        Assert.StartsWith("<!DOCTYPE html>", Text(a[7]));
        Assert.Contains("\"error\":\"no_desktop\"", Text(a[8]));
    }

    [Theory]
    [InlineData("this is not json", "-32700 Parse error: unexpected character 't' at position 1")]
    [InlineData("[1]", "-32600 Invalid Request: a JSON object was expected")]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/delete\"}", "-32601 Method not found: tools/delete")]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\",\"params\":{\"_meta\":{\"io.modelcontextprotocol/protocolVersion\":\"2025-06-18\"}}}", "-32022 Unsupported protocol version")]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"slypilot_fly\"}}", "-32602 Unknown tool: slypilot_fly")]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"prompts/get\",\"params\":{\"name\":\"point-at\"}}", "-32602 The prompt point-at needs the argument thing: What to point at: a label, a button, a word on the screen.")]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"resources/read\",\"params\":{\"uri\":\"slypilot://nothing\"}}", "-32602 Unknown resource: slypilot://nothing")]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tasks/cancel\",\"params\":{\"taskId\":\"sly-wait-1-123456\"}}", "-32602 Failed to retrieve task: Task not found")]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"skills/get\",\"params\":{\"uri\":\"skill://slypilot/SKILL.md\"}}", "-32602 Unknown skill: skill://slypilot/SKILL.md")]
    public void AnswersErrorsWithTheirCodes(string line, string expected)
    {
        string output;
        Assert.Equal(0, Run.Exe("Mcp.exe", "", out output, null, line + "\n"));
        Assert.Equal(expected, Error(Js.Deserialize<Dictionary<string, object>>(output.Split('\n')[0])));
    }

    // The skill folder beside the program is served through skills/* and skill://, and its
    // command reference replaces the embedded one.
    [Fact]
    public void ServesTheSkillFolderBesideIt()
    {
        string dir = Run.TempDir();
        File.Copy(Path.Combine(Run.Dir, "Mcp.exe"), Path.Combine(dir, "Mcp.exe"));
        string skill = Path.Combine(dir, "skills", "slypilot");
        Directory.CreateDirectory(Path.Combine(skill, "references"));
        File.WriteAllText(Path.Combine(skill, "SKILL.md"), "---\nname: slypilot\ndescription: \"Drive the desktop\"\n---\nUse the tools.\n");
        File.WriteAllText(Path.Combine(skill, "references", "cli-commands.md"), "# All switches\n");
        var a = Talk(Path.Combine(dir, "Mcp.exe"),
            "\"method\":\"skills/list\"",
            "\"method\":\"resources/read\",\"params\":{\"uri\":\"skill://slypilot/references/cli-commands.md\"}",
            "\"method\":\"resources/read\",\"params\":{\"uri\":\"slypilot://cli-commands\"}");
        var entry = (Dictionary<string, object>)((ArrayList)Result(a[0])["skills"])[0];
        Assert.Equal("Drive the desktop", ((Dictionary<string, object>)entry["frontmatter"])["description"]);
        Assert.Equal(new[] { "skill://slypilot/references/cli-commands.md", "skill://slypilot/SKILL.md" },
            ((ArrayList)entry["resources"]).Cast<Dictionary<string, object>>().Select(r => (string)r["uri"]));
        Assert.Equal("# All switches\n", Text(a[1]));
        Assert.Equal("# All switches\n", Text(a[2]));
    }

    [Fact]
    public void SelfTestWritesJsonAndThePanel()
    {
        string dir = Run.TempDir(), input = Path.Combine(dir, "in.txt"), panel = Path.Combine(dir, "panel.html"), output;
        File.WriteAllText(input, "{\"b\":true,\"a\":[1,2.5,null]}\r\n\n[1,]\n\"\\u0041\"\n");
        Assert.Equal(0, Run.Exe("Mcp.exe", "selftest json \"" + input + "\"", out output));
        Assert.Equal("OK {\"a\":[1,2.5,\"\"],\"b\":1}\nERR unexpected character ']' at position 4\nOK \"A\"\n", File.ReadAllText(input + ".out"));
        Assert.Equal(0, Run.Exe("Mcp.exe", "selftest panel \"" + panel + "\"", out output));
        Assert.StartsWith("<!DOCTYPE html>", File.ReadAllText(panel));
        Assert.Equal(0, Run.Exe("Mcp.exe", "selftest version", out output));
        Assert.Equal("2.0.2\n", output);
        Assert.Equal(1, Run.Exe("Mcp.exe", "selftest json", out output));
    }
}
