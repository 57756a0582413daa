using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// ZenriDex's drawing board, driven over the pipe as SlyPilot drives it (draw, drawtest, drawstate …).
public class ZenriDexDrawTests
{
    static string F(string json, string k) { return ZenriServer.Field(json, k); }

    // A server with a board up on a white board (a live one would freeze the screen through Win32).
    static ZenriServer Board(params string[] opts)
    {
        var z = new ZenriServer();
        string r = z.Send(new[] { "draw", "bg=white" }.Concat(opts).ToArray());
        Assert.Equal("1", F(r, "ok"));
        return z;
    }

    static string Until(ZenriServer z, string field)
    {
        for (int i = 0; ; i++)
        {
            string s = z.Send("drawstate");
            if (s.Contains("\"" + field + "\"") || i == 50) return s;
            Thread.Sleep(100);
        }
    }

    [Fact]
    public void DrawnStrokesAreCounted()
    {
        using (var z = Board("width=6", "color=00FF00", "tool=box"))
        {
            z.Send("drawtest", "strokes=pen:100,200;150,260;220,240|line:300,300;500,320|500,500;600,600", "tool=arrow", "color=0000FF");
            string s = z.Send("drawstate");
            Assert.Equal(new[] { "1", "3", "arrow", "0000FF", "6", "white", "3" },
                new[] { "draw", "strokes", "tool", "color", "width", "bg", "ops" }.Select(k => F(s, k)));
        }
    }

    [Fact]
    public void UndoAndRedoWalkStrokesAndRubs()
    {
        using (var z = Board())
        {
            z.Send("drawtest", "strokes=line:100,300;500,300|line:100,600;500,600");
            z.Send("drawtest", "erase=300,300");
            Assert.Equal("1", F(z.Send("drawstate"), "strokes"));
            z.Send("drawundo");   // the rub
            Assert.Equal("2", F(z.Send("drawstate"), "strokes"));
            z.Send("drawundo");   // the second line
            Assert.Equal("1", F(z.Send("drawstate"), "strokes"));
            z.Send("drawredo");
            Assert.Equal("2", F(z.Send("drawstate"), "strokes"));
            z.Send("drawredo");
            Assert.Equal("1", F(z.Send("drawstate"), "strokes"));
            // A new stroke ends what could be redone.
            z.Send("drawundo"); z.Send("drawtest", "strokes=pen:700,700;800,800"); z.Send("drawredo");
            Assert.Equal("3", F(z.Send("drawstate"), "strokes"));
        }
    }

    [Fact]
    public void RoughCircleIsTidiedIntoAnOvalAndALineIntoALine()
    {
        var circle = Enumerable.Range(0, 38).Select(i =>
        {
            double a = i * Math.PI * 2 / 36, r = 150 + (i % 3 - 1) * 4;
            return FormattableString.Invariant($"{500 + r * Math.Cos(a):0.#},{500 + r * Math.Sin(a):0.#}");
        });
        var line = Enumerable.Range(0, 12).Select(i => (100 + i * 50) + "," + (700 + i * 3 + (i % 2) * 3));
        using (var z = Board())
        {
            z.Send("drawtest", "snap=" + string.Join(";", circle));
            Assert.Equal("oval", F(z.Send("drawstate"), "snap"));
            z.Send("drawtest", "snap=" + string.Join(";", line));
            Assert.Equal("line", F(z.Send("drawstate"), "snap"));
            z.Send("drawtest", "snap=100,100;300,300;100,300;300,100;100,120;290,280");
            Assert.Equal("none", F(z.Send("drawstate"), "snap"));
        }
    }

    [Fact]
    public void PagesAreAddedWalkedMovedAndDeleted()
    {
        using (var z = Board())
        {
            z.Send("drawtest", "strokes=line:100,300;500,300");
            z.Send("drawpage", "name=new");
            z.Send("drawtest", "strokes=line:100,300;500,300|line:100,400;500,400");
            string s = z.Send("drawstate");
            Assert.Equal(new[] { "2", "2", "1,2" }, new[] { "page", "pages", "order" }.Select(k => F(s, k)));
            z.Send("drawpage", "name=prev");
            Assert.Equal("1", F(z.Send("drawstate"), "page"));
            z.Send("drawpage", "name=next");
            Assert.Equal("2", F(z.Send("drawstate"), "page"));
            // The page open moves with its page.
            z.Send("drawpage", "name=move:2:1");
            s = z.Send("drawstate");
            Assert.Equal(new[] { "1", "2,1" }, new[] { "page", "order" }.Select(k => F(s, k)));
            z.Send("drawpage", "name=del:2");
            s = z.Send("drawstate");
            Assert.Equal(new[] { "1", "1", "2", "2" }, new[] { "page", "pages", "order", "strokes" }.Select(k => F(s, k)));
            // The last page is cleared, not deleted.
            z.Send("drawpage", "name=del:1");
            s = z.Send("drawstate");
            Assert.Equal(new[] { "1", "0" }, new[] { "pages", "strokes" }.Select(k => F(s, k)));
        }
    }

    [Fact]
    public void DumpWritesTheBoardAndItsStrokes()
    {
        string dir = Run.TempDir(), png = Path.Combine(dir, "b.png"), mask = Path.Combine(dir, "m.png");
        using (var z = Board("width=10", "color=0000FF"))
        {
            z.Send("drawtest", "strokes=line:100,500;600,500");
            Assert.Equal("{\"ok\":1}", z.Send("drawdump", png, "mask=" + mask));
            using (var b = new Bitmap(png))
            {
                Assert.Equal(Color.FromArgb(255, 0, 0, 255).ToArgb(), b.GetPixel(350, 500).ToArgb());
                Assert.Equal(Color.White.ToArgb(), b.GetPixel(350, 700).ToArgb());
            }
            using (var m = new Bitmap(mask)) Assert.Equal(new[] { 255, 0 }, new int[] { m.GetPixel(350, 500).A, m.GetPixel(350, 700).A });
            Assert.Equal("{\"ok\":1}", z.Send("drawdump", png, "maxw=320"));
            using (var b = new Bitmap(png)) Assert.Equal(320, b.Width);
            Assert.StartsWith("{\"ok\":0,\"err\":\"", z.Send("drawdump", Path.Combine(dir, "no", "such", "x.png")));
        }
    }

    [Fact]
    public void SavedPagesAndAKeptDrawingComeBack()
    {
        string keep = Path.Combine(Run.TempDir(), "board"), pics = Run.TempDir();
        using (var z = Board("resumedir=" + keep))
        {
            z.Send("drawtest", "strokes=line:100,300;500,300|pen:100,400;200,450;300,400");
            z.Send("drawpage", "name=new");
            z.Send("drawtest", "strokes=line:100,300;500,300");
            Assert.Equal("{\"ok\":1}", z.Send("drawsave", "folder=" + pics));
            Assert.Equal(pics, F(Until(z, "saved"), "saved"));
            Assert.Equal(new[] { "page-01.png", "page-02.png" }, Directory.GetFiles(pics).Select(Path.GetFileName).OrderBy(n => n));
            z.Send("drawstop");
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(keep, "board.txt")); i++) Thread.Sleep(100);
        }
        using (var z = new ZenriServer())
        {
            Assert.Equal("{\"ok\":1,\"resumed\":1}", z.Send("draw", "bg=white", "resumedir=" + keep, "resume=1"));
            string s = z.Send("drawstate");
            Assert.Equal(new[] { "2", "2", "2,1", "1" }, new[] { "page", "pages", "order", "strokes" }.Select(k => F(s, k)));
        }
    }
}
