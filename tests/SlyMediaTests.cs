using System.Diagnostics;
using System.IO;
using Xunit;

public class SlyMediaTests
{
    [Fact]
    public void ServeSimAnswersAndPressesOverThePipe()
    {
        string dir = Run.TempDir();
        using (var s = new PipeHelper("SlyMedia.exe", "--sim --dir " + dir))
        {
            string state = s.Ask("state");
            Assert.StartsWith("{\"ok\":true,\"has\":true,\"app\":\"Sim Player\",\"title\":\"Sim Song 1\"", state);
            Assert.Contains("\"status\":\"playing\"", state);
            Assert.Contains("\"cover\":" + "\"" + Path.Combine(dir, "slymedia_cover_sim1.img").Replace("\\", "\\\\") + "\"", state);
            Assert.True(new FileInfo(Path.Combine(dir, "slymedia_cover_sim1.img")).Length > 100);
            Assert.Equal("{\"ok\":true,\"done\":true}", s.Ask("toggle\tapp=Sim.exe"));
            Assert.Contains("\"status\":\"paused\"", s.Ask("state"));
            s.Ask("next");
            state = s.Ask("state");
            Assert.Contains("\"title\":\"Sim Song 2\"", state);
            Assert.Contains("\"prev\":true", state);
            Assert.StartsWith("{\"ok\":false,\"code\":\"unknown\"", s.Ask("rewind"));
            Assert.Null(s.Ask("quit"));
            Assert.True(s.Exited(5000));
            Assert.Equal(0, s.ExitCode);
        }
    }

    [Fact]
    public void WithoutAPlayerStateHasNothingAndPressesAreRefused()
    {
        using (var s = new PipeHelper("SlyMedia.exe", "--dir " + Run.TempDir()))
        {
            Assert.Equal("{\"ok\":true,\"has\":false,\"app\":\"\",\"title\":\"\",\"artist\":\"\",\"album\":\"\",\"status\":\"stopped\","
                + "\"play\":false,\"pause\":false,\"next\":false,\"prev\":false,\"cover\":\"\",\"pos\":0,\"end\":0}", s.Ask("state"));
            Assert.StartsWith("{\"ok\":true,\"has\":false,", s.Ask("state\tapp=spotify.exe"));
            Assert.Equal("{\"ok\":false,\"code\":\"no_player\",\"err\":\"nothing is playing\"}", s.Ask("play"));
        }
    }

    [Fact]
    public void ServeEndsWithItsParent()
    {
        var sleeper = Run.Parent();
        using (var s = new PipeHelper("SlyMedia.exe", "--sim --parent " + sleeper.Id))
        {
            Assert.Contains("\"has\":true", s.Ask("state"));
            s.HangUp();
            Assert.False(s.Exited(500));
            Run.End(sleeper);
            Assert.True(s.Exited(5000));
        }
    }

    [Fact]
    public void SelfTestPasses()
    {
        string printed;
        Assert.Equal(0, Run.Exe("SlyMedia.exe", "test", out printed));
        Assert.Equal("SlyMedia test: all passed", printed.Trim());
    }

    [Theory]
    [InlineData("")]
    [InlineData("serve --sim")]
    public void WithoutAPipeItExits2(string args)
    {
        string printed;
        Assert.Equal(2, Run.Exe("SlyMedia.exe", args, out printed));
    }
}
