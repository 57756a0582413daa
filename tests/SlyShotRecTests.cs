using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SlyShot.Rec;
using StbImageSharp;
using Xunit;

// SlyShot's recording side as far as it runs here: the GIF writer, the trim window's timeline and
// the command line's answers. Capture, Direct3D and Media Foundation are not on this machine.
public class SlyShotRecTests
{
    // A gradient (more shades than a GIF frame holds) with a white square at x.
    static int[] Drawn(int w, int h, int x)
    {
        var px = new int[w * h];
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
                px[j * w + i] = i >= x && i < x + 16 && j >= 8 && j < 24 ? 0xFFFFFF
                    : (i * 255 / (w - 1)) << 16 | (j * 255 / (h - 1)) << 8 | 90;
        return px;
    }

    // The frames as a viewer shows them, each laid over the one before.
    static AnimatedFrameResult[] Decode(byte[] gif)
    {
        return ImageResult.AnimatedGifFramesFromStream(new MemoryStream(gif), ColorComponents.RedGreenBlueAlpha)
            .Select(f => new AnimatedFrameResult { Width = f.Width, Height = f.Height, DelayInMs = f.DelayInMs, Data = (byte[])f.Data.Clone() })
            .ToArray();
    }

    static double MeanDiff(AnimatedFrameResult f, int[] src)
    {
        double d = 0;
        for (int i = 0; i < src.Length; i++)
            d += Math.Abs(f.Data[i * 4] - (src[i] >> 16 & 255)) + Math.Abs(f.Data[i * 4 + 1] - (src[i] >> 8 & 255))
                + Math.Abs(f.Data[i * 4 + 2] - (src[i] & 255));
        return d / src.Length / 3;
    }

    [Fact]
    public void GifOfDrawnFramesKeepsCountSizeDelaysAndColours()
    {
        int w = 96, h = 64;
        int[][] frames = { Drawn(w, h, 8), Drawn(w, h, 40), Drawn(w, h, 40) };   // the last changes nothing
        var ms = new MemoryStream();
        var gw = new GifWriter(ms, w, h);
        gw.AddFrame(frames[0], 10);
        gw.AddFrame(frames[1], 10);
        gw.AddFrame(frames[2], 20);
        gw.Finish();

        AnimatedFrameResult[] got = Decode(ms.ToArray());
        Assert.Equal(3, got.Length);
        Assert.Equal(new[] { 100, 100, 200 }, got.Select(f => f.DelayInMs).ToArray());
        for (int k = 0; k < 3; k++)
        {
            Assert.Equal(w, got[k].Width);
            Assert.Equal(h, got[k].Height);
            // Dithered down to 255 shades, a few steps off on average.
            Assert.True(MeanDiff(got[k], frames[k]) < 8, "frame " + k + ": " + MeanDiff(got[k], frames[k]));
            // The square is where it was drawn, and gone from where it was.
            int at = (16 * w + (k == 0 ? 16 : 48)) * 4, was = (16 * w + 16) * 4;
            Assert.True(got[k].Data[at] > 240 && got[k].Data[at + 1] > 240 && got[k].Data[at + 2] > 240);
            if (k > 0) Assert.True(got[k].Data[was + 1] < 200);
        }
    }

    [Fact]
    public void FewColoursComeBackExact()
    {
        // Four flat quarters: the octree keeps every colour, so nothing is dithered.
        int w = 32, h = 32;
        int[] c = { 0xE53935, 0x1E88E5, 0x43A047, 0x101010 };
        int[] px = Enumerable.Range(0, w * h).Select(i => c[(i % w) / 16 + (i / w) / 16 * 2]).ToArray();
        var ms = new MemoryStream();
        var gw = new GifWriter(ms, w, h);
        gw.AddFrame(px, 10);
        gw.Finish();
        Assert.Equal(0, MeanDiff(Decode(ms.ToArray())[0], px));
    }

    static void Mouse(Control c, string what, int x)
    {
        typeof(Control).GetMethod("OnMouse" + what, BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, 30, 0) });
    }

    [Theory]
    [InlineData(96, 14)]
    [InlineData(144, 21)]    // the margins grow with the dpi
    public void TimelineMapsTheStripAndKeepsTheHandlesApart(int dpi, int margin)
    {
        // A strip 200 px wide between the margins: 50 ms a pixel.
        int width = 2 * margin + 200;
        using (var t = new Timeline { Dpi = dpi, Width = width, Height = 60, Length = 10000, Start = 0, End = 10000 })
        {
            int changed = 0;
            t.Changed = () => changed++;
            // A click off the handles moves only the head.
            Mouse(t, "Down", margin + 100);
            Mouse(t, "Up", margin + 100);
            Assert.Equal(5000, t.Head);
            Assert.Equal(0, changed);
            // The start handle dragged past the end stops 200 ms short of it, the head with it.
            Mouse(t, "Down", margin + 2);
            Mouse(t, "Move", width + 50);
            Mouse(t, "Up", width + 50);
            Assert.Equal(9800, t.Start);
            Assert.Equal(9800, t.Head);
            Assert.Equal(10000, t.End);
            Assert.True(changed > 0);
        }
    }

    [Theory]
    [InlineData("trim")]
    [InlineData("gif")]
    [InlineData("probe")]
    public void VideoToolsWithTooFewWordsDoNothing(string word)
    {
        string dir = Run.TempDir();
        string file = Path.Combine(dir, "a.mp4");
        string output;
        Assert.Equal(2, Run.Exe("Tests.exe", "SlyShot.exe SlyShot.Program Serve " + word + " \"" + file + "\"", out output));
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void RecordTestReportsThatCaptureIsUnsupported()
    {
        string dir = Run.TempDir();
        string mp4 = Path.Combine(dir, "a.mp4");
        string output;
        Assert.Equal(1, Run.Exe("Tests.exe", "SlyShot.exe SlyShot.Program Serve record-test \"" + mp4 + "\" --seconds 1", out output));
        Assert.Equal("error NotSupportedException: screen capture is not supported on this PC", File.ReadAllText(mp4 + ".txt"));
        Assert.False(File.Exists(mp4));
    }
}
