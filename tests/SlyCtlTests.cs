using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using Xunit;

// A program the tests build to stand in for another one (SlyPilot.exe, SlyCtl.exe): the body of
// Main(string[] a), compiled into an exe at path.
static class StandIn
{
    public static void Exe(string path, string main)
    {
        var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = path };
        CompilerResults r = new CSharpCodeProvider().CompileAssemblyFromSource(options,
            "static class P { static int Main(string[] a) { " + main + " } }");
        Assert.False(r.Errors.HasErrors);
    }
}

public class SlyCtlTests
{
    // SlyCtl.exe in a folder of its own, with a SlyPilot.exe beside it that prints its arguments,
    // writes to stderr and exits 7.
    static string WithSlyPilot()
    {
        string dir = Run.TempDir();
        File.Copy(Path.Combine(Run.Dir, "SlyCtl.exe"), Path.Combine(dir, "SlyCtl.exe"));
        StandIn.Exe(Path.Combine(dir, "SlyPilot.exe"),
            "System.Console.WriteLine(\"[\" + string.Join(\"][\", a) + \"]\"); System.Console.Error.WriteLine(\"err\"); return 7;");
        return dir;
    }

    // Any other word, and say or agent with no SlyPilot window to take them, go to SlyPilot.exe.
    [Theory]
    [InlineData("open-notes \"two words\" \"\"", "[open-notes][two words][]")]
    [InlineData("say hello there", "[say][hello][there]")]
    [InlineData("agent status", "[agent][status]")]
    public void ForwardsToSlyPilotAndRelaysItsAnswer(string args, string expected)
    {
        string output;
        Assert.Equal(7, Run.Exe(Path.Combine(WithSlyPilot(), "SlyCtl.exe"), args, out output));
        Assert.Equal(expected + "\nerr\n", output.Replace("\r", ""));
    }

    [Fact]
    public void AgentWithoutSlyPilotEndsWithTwo()
    {
        string output;
        Assert.Equal(2, Run.Exe("SlyCtl.exe", "agent status", out output));
        Assert.Equal("", output);
    }
}
