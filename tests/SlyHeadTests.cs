using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// SlyHead.exe serve with its made-up camera (--sim) and no input sent (--dry), driven through its
// pipe as SlyPilot drives it.
public sealed class SlyHeadServer : IDisposable
{
    readonly PipeHelper pipe;
    public string Pipe { get { return pipe.Name; } }

    public SlyHeadServer() : this("--sim --dry") { }

    internal SlyHeadServer(string options) { pipe = new PipeHelper("SlyHead.exe", options); }

    public string Ask(string request) { return pipe.Ask(request); }

    public Dictionary<string, object> State()
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Ask("state"));
    }

    // Asks for the state until it passes, for at most the given time; the last state.
    public Dictionary<string, object> WaitFor(Func<Dictionary<string, object>, bool> ok, int ms = 20000)
    {
        var sw = Stopwatch.StartNew();
        var s = State();
        while (!ok(s) && sw.ElapsedMilliseconds < ms) { Thread.Sleep(100); s = State(); }
        return s;
    }

    public void Dispose()
    {
        try { Ask("quit"); } catch { }
        pipe.Exited(5000);
        pipe.Dispose();
    }
}

public class SlyHeadTests : IClassFixture<SlyHeadServer>
{
    readonly SlyHeadServer head;
    public SlyHeadTests(SlyHeadServer head) { this.head = head; }

    static int N(Dictionary<string, object> s, string k) { return Convert.ToInt32(s[k]); }

    [Fact]
    public void SelfTestFindsTheMadeFaceWhereItWasMoved()
    {
        string o;
        Assert.Equal(0, Run.Exe("SlyHead.exe", "test", out o));
        Assert.Contains("find 640x360 moved 7.4,-3.3 = 7.4,-3.3\n", o);
        Assert.Contains("find 1280x720 moved 24.6,-9.2 = 24.6,-9.2\n", o);
        Assert.Contains("dwell fires at 3450 7850\n", o);
        Assert.Contains("gain 1 = 1.8, 5 = 9.0, 10 = 18.0\n", o);
    }

    [Theory]
    [InlineData("gazeprobe", "{\"ok\":1,\"devices\":0,\"names\":\"\",\"watcher_error\":\"\",\"for_this_program\":\"none\"}")]
    [InlineData("cameras", "")]
    public void ProbesAnswerAsAPcWithoutGazeDeviceOrCamera(string cmd, string expected)
    {
        string o;
        Assert.Equal(0, Run.Exe("SlyHead.exe", cmd, out o));
        Assert.Equal(expected, o.Trim());
    }

    [Fact]
    public void CalibrateTakesANewCentreFromTheFace()
    {
        var s = head.WaitFor(x => N(x, "calibrations") >= 1 && N(x, "calibrating") == 0);
        int before = N(s, "calibrations");
        Assert.Equal(1, N(s, "face"));
        Assert.Equal("{\"ok\":1}", head.Ask("calibrate"));
        s = head.WaitFor(x => N(x, "calibrations") > before && N(x, "calibrating") == 0);
        Assert.Equal(before + 1, N(s, "calibrations"));
        Assert.Equal(1, N(s, "detects"));
        Assert.Equal("made-up camera, 640x360", s["camera"]);
    }

    // Requests in a row (split at '|'); the last answer holds every fragment.
    [Theory]
    [InlineData("dwell\ton=1\tms=800", "\"dwell\":1", "\"dwellms\":800", "\"items\":\"left|right|double|drag|scroll|clicks|centre\"")]
    [InlineData("dwell\ton=1|mode\tname=right", "\"mode\":\"right\"")]
    [InlineData("mode\tname=Right", "{\"ok\":0,\"err\":\"no such mode\"}")]
    [InlineData("dwell\ton=0|scan\tstate=1", "\"items\":\"centre|scan\"")]
    [InlineData("dwell\ton=0|scan\tstate=2|press\tname=next", "\"lastswitch\":\"next\"")]
    [InlineData("scan\tstate=0|press\tname=scan", "{\"ok\":0,\"err\":\"not on the bar\"}")]
    [InlineData("gesture\tbrows=1\tlong=drag", "\"browclick\":1", "\"browlong\":\"drag\"")]
    [InlineData("gesture\tlong=sideways", "\"browlong\":\"none\"")]
    [InlineData("fly\tx=1", "{\"ok\":0,\"err\":\"unknown request\"}")]
    public void RequestsAnswerWithTheState(string requests, params string[] expected)
    {
        string last = "";
        foreach (string q in requests.Split('|')) last = head.Ask(q);
        foreach (string e in expected) Assert.Contains(e, last);
    }

    [Theory]
    [InlineData("--simbrows --gesture brows", "browclicks", "left")]
    [InlineData("--simbrowslong --gesture brows --browlong right", "browlongs", "right")]
    public void ARaiseOfTheMadeFacesBrowsIsAGesture(string options, string count, string click)
    {
        using (var h = new SlyHeadServer("--sim --dry " + options))
        {
            var s = h.WaitFor(x => N(x, count) >= 1);
            Assert.Equal(1, N(s, count));
            Assert.Equal(click, s["lastclick"]);
        }
    }

    [Fact]
    public void GazePipeMovesTheReportedPoint()
    {
        using (var h = new SlyHeadServer("--dry --source gaze"))
        {
            Assert.Equal("nogaze", h.WaitFor(x => (string)x["status"] != "starting")["status"]);
            using (var g = new NamedPipeClientStream(".", h.Pipe + "_gaze", PipeDirection.Out))
            {
                g.Connect(20000);
                var w = new StreamWriter(g) { AutoFlush = true };
                w.WriteLine("not a point");
                for (int i = 0; i < 10; i++) { w.WriteLine("300,200"); Thread.Sleep(20); }
                var s = h.WaitFor(x => N(x, "x") == 300 && N(x, "y") == 200, 5000);
                Assert.Equal("following", s["status"]);
                Assert.Equal(300, N(s, "x"));
                Assert.Equal(200, N(s, "y"));
                Assert.Equal(10, N(s, "gazepoints"));
            }
        }
    }
}
