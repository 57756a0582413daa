using System.Diagnostics;
using System.IO;
using Xunit;

public class SlyUiaTests
{
    // Mono has no UIAutomationClient: every command's code cannot load here.
    const string NoUia = "{\"ok\":false,\"code\":\"error\",\"err\":\"FileNotFoundException";

    [Fact]
    public void NoRequestIsAnError()
    {
        string printed;
        Assert.Equal(1, Run.Exe("SlyUia.exe", "", out printed));
        Assert.Equal("{\"ok\":false,\"code\":\"error\",\"err\":\"no request\"}", printed.Trim());
    }

    [Fact]
    public void ACommandWithoutUiAutomationAnswersItsErrorInTheOutFile()
    {
        string file = Path.Combine(Run.TempDir(), "answer.json");
        string printed;
        Assert.Equal(1, Run.Exe("SlyUia.exe", "element.list --hwnd 1 --out " + file, out printed));
        Assert.Equal("", printed);
        Assert.StartsWith(NoUia + ": Could not load file or assembly 'UIAutomationClient", File.ReadAllText(file));
    }

    [Fact]
    public void ServeAnswersEachRequestLineWithOneLineAndEndsWithItsParent()
    {
        var sleeper = Run.Parent();
        using (var s = new PipeHelper("SlyUia.exe", "--parent " + sleeper.Id))
        {
            Assert.Equal(NoUia + "\"}", s.Ask("files.thumb\tpath=/nowhere\tpng=x.png\ttimeout=2000"));
            Assert.Equal(NoUia + "\"}", s.Ask("window.text\thwnd=1"));
            s.HangUp();
            Assert.False(s.Exited(500));
            Run.End(sleeper);
            Assert.True(s.Exited(5000));
        }
    }
}
