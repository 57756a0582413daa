using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// ZenriDex.exe serve on a pipe of its own, as SlyPilot starts it: one request line, one JSON reply.
sealed class ZenriServer : IDisposable
{
    public readonly string Log = Path.Combine(Run.TempDir(), "helper.log");
    public readonly Process P;
    readonly NamedPipeClientStream pipe;
    readonly StreamReader r;
    readonly StreamWriter w;

    public ZenriServer(string more = "")
    {
        string name = "zdx-" + Guid.NewGuid().ToString("N");
        P = Run.Start("ZenriDex.exe", "serve --pipe " + name + " --log \"" + Log + "\"" + more);
        pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);
        pipe.Connect(20000);
        r = new StreamReader(pipe, new UTF8Encoding(false));
        w = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
    }

    // One request: the verb and its fields, tab separated; the reply line.
    public string Send(params string[] fields)
    {
        w.WriteLine(string.Join("\t", fields));
        return r.ReadLine();
    }

    // A field of a one-line JSON reply, as written (strings without their quotes).
    public static string Field(string json, string name)
    {
        Match m = Regex.Match(json, "\"" + name + "\":(\"([^\"]*)\"|[^,}]*)");
        Assert.True(m.Success, name + " in " + json);
        return m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value;
    }

    public void Dispose()
    {
        try { pipe.Dispose(); } catch (Exception) { }
        try { if (!P.WaitForExit(200)) P.Kill(); } catch (Exception) { }
    }
}

public class ZenriDexTests
{
    [Fact]
    public void ServeAnswersOneClientUntilQuit()
    {
        using (var z = new ZenriServer())
        {
            Assert.Equal("{\"ok\":1,\"name\":\"ZenriDex\",\"v\":\"0.1\"}", z.Send("hello"));
            // The glass's window is made on its own thread, soon after the start.
            string st = z.Send("state");
            for (int i = 0; i < 50 && !st.Contains("\"frozen\""); i++) { System.Threading.Thread.Sleep(100); st = z.Send("state"); }
            Assert.Equal("1", ZenriServer.Field(st, "ok"));
            Assert.Equal("0", ZenriServer.Field(st, "frozen"));
            Assert.Equal("{\"ok\":1}", z.Send("freeze"));
            Assert.Equal("1", ZenriServer.Field(z.Send("state"), "frozen"));
            z.Send("unfreeze");
            Assert.Equal("0", ZenriServer.Field(z.Send("state"), "frozen"));
            var sw = Stopwatch.StartNew();
            Assert.Equal("{\"ok\":1}", z.Send("stall", "ms=300"));
            Assert.True(sw.ElapsedMilliseconds >= 250);
            Assert.Equal("{\"ok\":0,\"error\":\"unknown verb\"}", z.Send("bogus", "x=1"));
            Assert.Equal("{\"ok\":1}", z.Send("quit"));
            Assert.True(z.P.WaitForExit(10000));
            Assert.Contains("started", File.ReadAllText(z.Log));
        }
    }

    [Fact]
    public void ServeEndsWithItsParent()
    {
        // A sleeping process stands in for SlyPilot.
        var sleeper = Run.Parent();
        using (var z = new ZenriServer(" --parent " + sleeper.Id))
        {
            Assert.Equal("{\"ok\":1,\"name\":\"ZenriDex\",\"v\":\"0.1\"}", z.Send("hello"));
            Run.End(sleeper);
            Assert.True(z.P.WaitForExit(5000));
        }
    }

    static ZenriDex.GlassSpec Spec(Dictionary<string, string> o)
    {
        MethodInfo m = typeof(ZenriDex.Program).GetMethod("SpecFrom", BindingFlags.NonPublic | BindingFlags.Static);
        return (ZenriDex.GlassSpec)m.Invoke(null, new object[] { o, new ZenriDex.GlassSpec() });
    }

    [Fact]
    public void SpecFromTakesEveryKeyOfASpecLine()
    {
        string line = "smon=2\trmon=3\ttarget=1\ttx=4\tty=5\ttw=6\tth=7\tgrid=1\tregx=8\tregy=9\tregw=10\tregh=11\tcorner=tl\tslot=2"
            + "\tmode=region\tfollow=caret\tedge=left\tthick=120\treserve=1\tZOOM=2.5\tw=640\th=480\tshape=circle\tsmooth=0\tborder=5"
            + "\tfilter=invert\tbright=10\tcontrast=-20\toffx=12\toffy=-13\tparkx=100\tparky=200\topacity=128\tdip=1\tcpos=70"
            + "\tengine=gdi\tidlehide=1500";
        var o = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string f in line.Split('\t')) o[f.Substring(0, f.IndexOf('='))] = f.Substring(f.IndexOf('=') + 1);
        ZenriDex.GlassSpec s = Spec(o);
        Assert.Equal(new object[] { 2, 3, "1", 4, 5, 6, 7, 1, 8, 9, 10, 11, "tl", 2 },
            new object[] { s.SMon, s.RMon, s.Target, s.TX, s.TY, s.TW, s.TH, s.Grid, s.RegX, s.RegY, s.RegW, s.RegH, s.Corner, s.Slot });
        Assert.Equal(new object[] { "region", "caret", "left", 120, 1, 2.5, 640, 480, "circle", 0, 5 },
            new object[] { s.Mode, s.Follow, s.Edge, s.Thick, s.Reserve, s.Zoom, s.W, s.H, s.Shape, s.Smooth, s.Border });
        Assert.Equal(new object[] { "invert", 10, -20, 12, -13, 100, 200, 128, 1, 70, "gdi", 1500 },
            new object[] { s.Filter, s.Bright, s.Contrast, s.OffX, s.OffY, s.ParkX, s.ParkY, s.Opacity, s.Dip, s.CPos, s.Engine, s.IdleHide });

        // Left out or unreadable, a key keeps what the spec had; cpos stays in 5..95, idlehide >= 0.
        s = Spec(new Dictionary<string, string> { { "zoom", "x" }, { "cpos", "200" }, { "idlehide", "-5" } });
        Assert.Equal(new object[] { new ZenriDex.GlassSpec().Zoom, "none", 95, 0 }, new object[] { s.Zoom, s.Filter, s.CPos, s.IdleHide });
        Assert.Equal(5, Spec(new Dictionary<string, string> { { "cpos", "0" } }).CPos);
    }

    [Fact]
    public void PresAnnoAndGlareStatesFollowTheirRequests()
    {
        using (var z = new ZenriServer())
        {
            Assert.Equal("{\"ok\":1}", z.Send("pres", "halo=1", "clicks=1", "spot=circle", "radius=90", "dim=0.99", "keys=1", "keysize=large", "keypos=top", "follow=10,20,300,200"));
            string p = z.Send("presstate");
            Assert.Equal(new[] { "1", "1", "circle", "90", "0.95", "1", "large", "top", "10,20,300,200" },
                new[] { "halo", "clicks", "spot", "radius", "dim", "keys", "keysize", "keypos", "follow" }.Select(k => ZenriServer.Field(p, k)));
            z.Send("pres", "follow=off", "spot=off");
            Assert.Equal("", ZenriServer.Field(z.Send("presstate"), "follow"));

            Assert.Equal("{\"ok\":1,\"id\":1}", z.Send("anno", "kind=box", "x1=10", "y1=10", "x2=80", "y2=60", "name=a", "group=g"));
            Assert.Equal("{\"ok\":1,\"id\":2}", z.Send("anno", "kind=arrow", "x1=100", "y1=100", "x2=200", "y2=150", "group=g", "keep=1"));
            // A mark named again takes the old one's place.
            Assert.Equal("{\"ok\":1,\"id\":3}", z.Send("anno", "kind=circle", "x1=10", "y1=10", "x2=50", "y2=50", "name=a"));
            string a = z.Send("annostate");
            Assert.Equal(new[] { "2", "2,3", "a", "0" }, new[] { "marks", "ids", "names", "hidden" }.Select(k => ZenriServer.Field(a, k)));
            Assert.Equal("{\"ok\":1}", z.Send("annohide"));
            Assert.Equal("1", ZenriServer.Field(z.Send("annostate"), "hidden"));
            Assert.Equal("{\"ok\":1,\"cleared\":1}", z.Send("annoclear", "group=g"));
            Assert.Equal("{\"ok\":1,\"cleared\":1}", z.Send("annoclear"));
            Assert.Equal("0", ZenriServer.Field(z.Send("annostate"), "marks"));

            // Screen capture is not here (the WinRT stand-in), so the watch does not start, and says why.
            Assert.Equal("{\"ok\":0,\"err\":\"screen capture is not supported here\"}", z.Send("glare", "mon=1", "limit=0.7"));
            string g = z.Send("glarestate");
            Assert.Equal(new[] { "0", "1", "0.7", "screen capture is not supported here" },
                new[] { "on", "mon", "limit", "err" }.Select(k => ZenriServer.Field(g, k)));
        }
    }

    [Theory]
    [InlineData(0x43, false, false, false, false, null)]            // typing a letter
    [InlineData(0x43, true, false, true, false, "Ctrl+Shift+C")]
    [InlineData(0x43, true, true, false, false, null)]              // AltGr
    [InlineData(0x43, true, true, false, true, "Ctrl+Alt+Win+C")]
    [InlineData(0x09, true, true, false, false, "Ctrl+Alt+Tab")]
    [InlineData(0x0D, false, false, true, false, "Shift+Enter")]
    [InlineData(0x71, false, false, false, false, "F2")]
    [InlineData(0x65, true, false, false, false, "Ctrl+Num 5")]
    [InlineData(0xA2, true, false, false, false, null)]             // a modifier alone
    public void KeyLabelsNameCombinations(int vk, bool ctrl, bool alt, bool shift, bool win, string shown)
    {
        Assert.Equal(shown, ZenriDex.KeyLabels.For(vk, ctrl, alt, shift, win));
    }
}
