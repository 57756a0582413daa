extern alias SlyCursorExe;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;
using Cur = SlyCursorExe::SlyCursor;

public class SlyCursorTests
{
    static string Job(string args, int want = 0)
    {
        string printed;
        Assert.Equal(want, Run.Exe("SlyCursor.exe", args, out printed));
        return printed;
    }

    [Fact]
    public void SelfTestPasses()
    {
        Assert.Equal("{\"ok\":true,\"checks\":\"all\"}", Job("test").Trim());
    }

    [Fact]
    public void MakeThenPackThenImportReadsEverySizeBack()
    {
        string dir = Run.TempDir(), set = Path.Combine(dir, "set"), back = Path.Combine(dir, "back"), zip = Path.Combine(dir, "set.zip");
        Assert.StartsWith("{\"ok\":true,\"kind\":\"made\"", Job("make --dir \"" + set + "\" --style sticker --color FF8C00 --busy dots"));
        File.WriteAllText(Path.Combine(set, "pack.ini"), "[Pack]\r\nName=Orange\r\n");
        Assert.Contains("\"files\":18", Job("pack --dir \"" + set + "\" --dest \"" + zip + "\""));
        string json = Job("import \"" + zip + "\" --dir \"" + back + "\"");
        // Every pointer is found by its name, read back from the .cur or .ani the set was given.
        Assert.StartsWith("{\"ok\":true,\"kind\":\"zip\",\"how\":\"names\",\"name\":\"Orange\"", json);
        Assert.Contains("{\"role\":\"Arrow\",\"file\":\"Arrow.cur\",\"from\":\"Arrow.cur\",\"frames\":1,\"sizes\":\"32 48 64 96 128\",\"added\":0}", json);
        Assert.Contains("{\"role\":\"Wait\",\"file\":\"Wait.ani\",\"from\":\"Wait.ani\",\"frames\":12,\"sizes\":\"32 64 96 128\",\"added\":0}", json);
        Assert.EndsWith("}],\"problems\":[]}", json.Trim());
        Assert.Equal(15, Directory.GetFiles(back, "*.cur").Length);
        Assert.Equal(2, Directory.GetFiles(back, "*.ani").Length);
        Assert.True(File.Exists(Path.Combine(back, "preview.png")));
    }

    [Fact]
    public void PointerBuildsFromAPictureAndSpinsAPointer()
    {
        string dir = Run.TempDir(), png = Path.Combine(dir, "arrow.png");
        using (var bmp = new Bitmap(200, 200))
        {
            using (Graphics g = Graphics.FromImage(bmp)) g.FillPolygon(Brushes.Black, new[] { new Point(20, 10), new Point(20, 190), new Point(150, 120) });
            bmp.Save(png);
        }
        // A picture over 128 px is brought down to 128, then given the four smaller sizes.
        Assert.Equal("{\"ok\":true,\"role\":\"Arrow\",\"file\":\"Arrow.cur\",\"frames\":1,\"added\":4}", Job("pointer --build \"" + png + "\" --dir \"" + dir + "\" --role arrow --hot tl --name Arrow").Trim());
        // The largest size turns in 8 frames; an animation is given the smaller sizes below it.
        Assert.Equal("{\"ok\":true,\"role\":\"Wait\",\"file\":\"Wait.ani\",\"frames\":8,\"added\":3}", Job("pointer --import \"" + Path.Combine(dir, "Arrow.cur") + "\" --dir \"" + dir + "\" --role Wait --spin 8 --name Wait").Trim());
        Assert.Contains("preview.png", Job("preview --dir \"" + dir + "\""));
        Assert.True(File.Exists(Path.Combine(dir, "busy-100.png")));
        Assert.Equal("{\"ok\":false,\"error\":\"no such role\"}", Job("pointer --build \"" + png + "\" --dir \"" + dir + "\" --role Zoom", 1).Trim());
    }

    [Fact]
    public void LookDrawsSizeAllAsFourArrows()
    {
        string png = Path.Combine(Run.TempDir(), "look.png");
        Assert.Contains("\"w\":84,\"h\":152", Job("look --png \"" + png + "\" --roles SizeAll --px 64"));
        using (var bmp = new Bitmap(png))
        {
            // The dark row: the pointer's 32-unit box starts at (10, 82) and is 64 px wide.
            Func<int, int, int> at = (ux, uy) => bmp.GetPixel(10 + 2 * ux, 82 + 2 * uy).R;
            Assert.True(at(16, 16) > 200, "the middle is drawn");
            foreach (int[] corner in new[] { new[] { 5, 5 }, new[] { 27, 5 }, new[] { 5, 27 }, new[] { 27, 27 } })
                Assert.True(at(corner[0], corner[1]) < 60, "the corner " + corner[0] + "," + corner[1] + " between the arrows is clear");
        }
    }

    [Fact]
    public void ImportRefusesAnAniCutShort()
    {
        var ani = new Cur.Ptr { Ani = true };
        for (int f = 0; f < 2; f++)
            ani.Frames.Add(new List<Cur.Img> { new Cur.Img { W = 32, H = 32, Px = new int[32 * 32] } });
        byte[] whole = Cur.WriteAni(ani);
        string dir = Run.TempDir(), file = Path.Combine(dir, "busy.ani");
        File.WriteAllBytes(file, whole.Take(whole.Length - 9).ToArray());
        string json = Job("import \"" + file + "\" --dir \"" + Path.Combine(dir, "out") + "\"", 1);
        Assert.Equal("{\"ok\":false,\"error\":\"none of the pointer files could be read\",\"problems\":[\"busy.ani (Wait): left out, a chunk past the end\"]}", json.Trim());
    }
}
