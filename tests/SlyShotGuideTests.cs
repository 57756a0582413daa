using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SlyShot;
using SlyShot.Guide;
using Xunit;

// SlyShot's guides, from just behind its licence gate: guide-render and guide-export as Main runs
// them, and the guide window as the host's guide and close commands open and close it.
[Collection("SlyShot windows")]
public class SlyShotGuideTests
{
    // A two-step guide: a click on a boxed button, then a click with a part hidden.
    static string Guide()
    {
        string dir = Run.TempDir();
        SlyShotTests.Picture(dir, "step1.png", 600, 400);
        SlyShotTests.Picture(dir, "step2.png", 600, 400);
        string path = Path.Combine(dir, "guide.json");
        File.WriteAllText(path, "{\"v\":1,\"title\":\"Save a file\",\"app\":\"notepad.exe\",\"steps\":[" +
            "{\"kind\":\"click\",\"pic\":\"step1.png\",\"caption\":\"Click **Save**\",\"x\":300,\"y\":200,\"box\":[250,180,100,40]}," +
            "{\"kind\":\"click\",\"pic\":\"step2.png\",\"caption\":\"Type the name\",\"x\":500,\"y\":300,\"fill\":[[200,150,100,60]]}]}");
        return path;
    }

    [Fact]
    public void RendersAStepWithItsMarksWithinTheWidth()
    {
        string guide = Guide(), png = Path.Combine(Path.GetDirectoryName(guide), "out.png");
        string output;
        Assert.Equal(0, SlyShotTests.Serve("guide-render \"" + guide + "\" \"" + png + "\" --step 1 --maxw 300", out output));
        Assert.Equal("ok " + png, File.ReadAllText(png + ".txt"));
        using (var b = new Bitmap(png))
        {
            Assert.Equal(new Size(300, 200), b.Size);
            Assert.Equal(Color.Black.ToArgb(), b.GetPixel(125, 90).ToArgb());    // the hidden part, at half size
            Assert.Equal(Color.White.ToArgb(), b.GetPixel(20, 20).ToArgb());
            // The click's ring, in the page's step colour.
            Assert.Contains(Enumerable.Range(255, 8).Select(x => b.GetPixel(x, 150)), c => c.R > 200 && c.G < 140 && c.B < 120);
        }
    }

    [Fact]
    public void AStepOutOfRangeIsReported()
    {
        string guide = Guide(), png = Path.Combine(Path.GetDirectoryName(guide), "out.png");
        string output;
        Assert.Equal(1, SlyShotTests.Serve("guide-render \"" + guide + "\" \"" + png + "\" --step 2", out output));
        Assert.StartsWith("error ArgumentOutOfRangeException", File.ReadAllText(png + ".txt"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ExportsEveryStepWithItsPicture(bool md)
    {
        string guide = Guide(), to = Run.TempDir();
        string output;
        Assert.Equal(0, SlyShotTests.Serve("guide-export \"" + guide + "\" \"" + to + "\"" + (md ? " --md" : ""), out output));
        string status = File.ReadAllText(to + ".txt");
        Assert.StartsWith("ok ", status);
        string file = status.Substring(3), text = File.ReadAllText(file);
        if (md)
        {
            Assert.Equal(Path.Combine(to, "Save a file", "guide.md"), file);
            Assert.Contains("1. Click **Save**\n\n   ![Step 1](images/step-01.png)", text);
            Assert.Contains("2. Type the name\n\n   ![Step 2](images/step-02.png)", text);
            Assert.True(File.Exists(Path.Combine(to, "Save a file", "images", "step-02.png")));
        }
        else
        {
            Assert.Equal(Path.Combine(to, "Save a file.html"), file);
            Assert.Equal(2, text.Split(new[] { "<img src=\"data:image/png;base64," }, StringSplitOptions.None).Length - 1);
            Assert.Contains("width=\"600\" height=\"400\" alt=\"Step 1: Click Save\"", text);
            Assert.Contains("alt=\"Step 2: Type the name\"", text);
        }
    }

    [Fact]
    public void GuideWindowOpensEditsAndCloses()
    {
        string data = Run.TempDir(), guide = Guide();
        SlyShotTests.OnUiThread(() =>
        {
            var app = new ShotApp(IntPtr.Zero, 0, data);
            // A guide file opens in the guide window, whichever command names it.
            app.Handle(SlyShotTests.Cmd("c", "guide", "path", guide));
            Application.DoEvents();
            GuideForm g = Application.OpenForms.OfType<GuideForm>().Single();
            Assert.True(g.Visible);
            string state = null;
            g.Test("step", SlyShotTests.Cmd("i", 1), s => state = s);
            Assert.StartsWith("step=1 steps=2 undo=0 pic=600x400", state);
            g.Test("caption", SlyShotTests.Cmd("text", "Type **the** name"), s => state = s);
            Assert.Equal("Type **the** name", GuideDoc.Load(guide).Steps[1].Caption);
            g.Test("undo", SlyShotTests.Cmd(), s => state = s);
            Assert.Equal("Type the name", GuideDoc.Load(guide).Steps[1].Caption);
            app.Handle(SlyShotTests.Cmd("c", "close", "path", guide));
            Application.DoEvents();
            Assert.True(g.IsDisposed);
        });
    }
}
