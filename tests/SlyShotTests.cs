using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using SlyShot;
using Xunit;

// The windows of these tests run in this process, on a thread of their own, one test at a time.
[CollectionDefinition("SlyShot windows", DisableParallelization = true)]
public class SlyShotWindows { }

// SlyShot's screenshot editor, from just behind its licence gate: the render and roundtrip modes
// as Main runs them (Tests.exe SlyShot.exe SlyShot.Program Serve …), the marks, the store of
// editable copies, and the editor's window as the host's edit and close commands open and close it.
[Collection("SlyShot windows")]
public class SlyShotTests
{
    // Runs SlyShot's modes as Main does once the gate has let it start.
    internal static int Serve(string args, out string output)
    {
        return Run.Exe("Tests.exe", "SlyShot.exe SlyShot.Program Serve " + args, out output);
    }

    internal static Dictionary<string, object> Dict(string json)
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
    }

    // A picture file: white, with the given black and red squares.
    internal static string Picture(string dir, string name, int w, int h, Rectangle[] black = null, Rectangle[] red = null)
    {
        string path = Path.Combine(dir, name);
        using (var b = new Bitmap(w, h))
        using (var g = Graphics.FromImage(b))
        {
            g.Clear(Color.White);
            foreach (var r in black ?? new Rectangle[0]) g.FillRectangle(Brushes.Black, r);
            foreach (var r in red ?? new Rectangle[0]) using (var br = new SolidBrush(Color.FromArgb(255, 0, 0))) g.FillRectangle(br, r);
            b.Save(path, ImageFormat.Png);
        }
        return path;
    }

    static void Near(Color want, Color got, int tol = 40)
    {
        Assert.True(Math.Abs(want.R - got.R) <= tol && Math.Abs(want.G - got.G) <= tol && Math.Abs(want.B - got.B) <= tol,
                    "want " + want + ", got " + got);
    }

    // One mark of each kind, and one of a kind this version does not know.
    const string Marks = "[" +
        "{\"type\":\"rect\",\"c\":\"#FF0000\",\"w\":4,\"r\":[20,20,60,40]}," +
        "{\"type\":\"ellipse\",\"c\":\"#00A000\",\"w\":3,\"r\":[100,20,60,40],\"fill\":true}," +
        "{\"type\":\"pen\",\"c\":\"#8000FF\",\"w\":6,\"pts\":[200,20,0.5,260,40,0.5]}," +
        "{\"type\":\"text\",\"c\":\"#000000\",\"w\":3,\"p\":[300,15],\"s\":\"Hi\",\"size\":40}," +
        "{\"type\":\"line\",\"c\":\"#0000FF\",\"w\":6,\"a\":[20,100],\"b\":[120,100]}," +
        "{\"type\":\"arrow\",\"c\":\"#FF8000\",\"w\":5,\"a\":[150,100],\"b\":[280,100],\"mid\":[215,98]}," +
        "{\"type\":\"highlight\",\"c\":\"#FFEB3B\",\"w\":18,\"r\":[300,90,80,30]}," +
        "{\"type\":\"callout\",\"c\":\"#E53935\",\"w\":3,\"r\":[20,150,120,50],\"tail\":[60,230],\"s\":\"Look\",\"size\":28}," +
        "{\"type\":\"step\",\"c\":\"#1E88E5\",\"w\":3,\"p\":[200,175],\"n\":1,\"d\":40}," +
        "{\"type\":\"blur\",\"c\":\"#E53935\",\"w\":3,\"r\":[290,140,60,60],\"k\":8}," +
        "{\"type\":\"pixelate\",\"c\":\"#E53935\",\"w\":3,\"r\":[400,150,40,40],\"k\":40}," +
        "{\"type\":\"redact\",\"c\":\"#000000\",\"w\":3,\"r\":[20,230,40,30]}," +
        "{\"type\":\"magnify\",\"c\":\"#E53935\",\"w\":3,\"src\":[150,230,20,20],\"dst\":[200,220,60,60]}," +
        "{\"type\":\"spotlight\",\"c\":\"#8C000000\",\"w\":3,\"r\":[0,0,480,330]}," +
        "{\"type\":\"sticker\",\"c\":\"#123456\",\"what\":{\"id\":7,\"tags\":[\"a\",\"b\"]}}]";

    static string Doc(string basePic)
    {
        return "{\"v\":1,\"base\":" + new JavaScriptSerializer().Serialize(basePic) + ",\"crop\":[10,10,460,340]," +
            "\"beautify\":{\"on\":false,\"pad\":48,\"bg\":\"gradient:2\",\"radius\":12,\"shadow\":24,\"shape\":\"free\"}," +
            "\"marks\":" + Marks + ",\"flat\":{\"path\":\"x.png\",\"bytes\":12}}";
    }

    [Fact]
    public void RendersEveryMarkIntoTheCroppedPicture()
    {
        string dir = Run.TempDir();
        string pic = Picture(dir, "shot.png", 480, 360,
            black: new[] { new Rectangle(300, 150, 40, 40), new Rectangle(400, 150, 20, 20) },
            red: new[] { new Rectangle(150, 230, 20, 20) });
        string doc = Path.Combine(dir, "shot.sshot"), png = Path.Combine(dir, "out.png");
        File.WriteAllText(doc, Doc(pic));
        string output;
        Assert.Equal(0, Serve("render \"" + doc + "\" \"" + png + "\"", out output));
        using (var b = new Bitmap(png))
        {
            Assert.Equal(new Size(460, 340), b.Size);
            // Pixels of the picture, in the crop's coordinates.
            Func<int, int, Color> at = (x, y) => b.GetPixel(x - 10, y - 10);
            Near(Color.FromArgb(255, 0, 0), at(20, 40));                      // the rectangle's left edge
            Near(Color.White, at(50, 40));                                    // and its hollow inside
            Near(Color.FromArgb(0, 160, 0), at(130, 40));                     // the filled ellipse
            Near(Color.FromArgb(128, 0, 255), at(230, 30));                   // the pen stroke
            Assert.Contains(Enumerable.Range(300, 60).SelectMany(x => Enumerable.Range(15, 50).Select(y => at(x, y))), c => c.R < 80);  // the text
            Near(Color.FromArgb(0, 0, 255), at(70, 100));                     // the line
            Near(Color.FromArgb(255, 128, 0), at(275, 100));                  // the arrow's head
            Near(Color.FromArgb(255, 235, 59), at(340, 105), 10);             // the highlighter tints white
            Near(Color.FromArgb(229, 57, 53), at(24, 175));                   // the callout's bubble
            Near(Color.FromArgb(30, 136, 229), at(215, 175));                 // the step's disc
            Assert.InRange(at(301, 170).R, 40, 215);                          // the blur softens an edge
            Near(at(401, 151), at(435, 185), 2);                              // one pixelated block
            Assert.InRange(at(401, 151).R, 150, 230);
            Near(Color.Black, at(40, 245), 0);                                // the redaction
            Near(Color.FromArgb(255, 0, 0), at(230, 250));                    // the magnified red square
            Near(Color.White, at(465, 320), 0);                               // inside the spotlight
            Near(Color.FromArgb(115, 115, 115), at(465, 345), 3);             // dimmed outside it
        }
    }

    // Compares parsed JSON whatever the order of its keys.
    static string Canon(object o)
    {
        var d = o as IDictionary<string, object>;
        if (d != null) return "{" + string.Join(",", d.Keys.OrderBy(k => k, StringComparer.Ordinal).Select(k => k + ":" + Canon(d[k]))) + "}";
        if (o is IEnumerable && !(o is string)) return "[" + string.Join(",", ((IEnumerable)o).Cast<object>().Select(Canon)) + "]";
        return o == null ? "null" : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
    }

    [Fact]
    public void RoundtripKeepsTheDocument()
    {
        string dir = Run.TempDir(), doc = Path.Combine(dir, "in.sshot"), outDoc = Path.Combine(dir, "out.sshot");
        File.WriteAllText(doc, Doc("shot.png"));
        string output;
        Assert.Equal(0, Serve("roundtrip \"" + doc + "\" \"" + outDoc + "\"", out output));
        Assert.Equal(Canon(Dict(File.ReadAllText(doc))), Canon(Dict(File.ReadAllText(outDoc))));
    }

    [Fact]
    public void FromItsStartItAnswersLocked()
    {
        string dir = Run.TempDir(), doc = Path.Combine(dir, "in.sshot");
        File.WriteAllText(doc, Doc(Picture(dir, "shot.png", 100, 100)));
        string output;
        Assert.Equal(9, Run.Exe("SlyShot.exe", "render \"" + doc + "\" \"" + Path.Combine(dir, "out.png") + "\" --data \"" + dir + "\"", out output));
        Assert.False(File.Exists(Path.Combine(dir, "out.png")));
    }

    [Fact]
    public void AFailedRenderAnswersOne()
    {
        string dir = Run.TempDir(), doc = Path.Combine(dir, "in.sshot");
        File.WriteAllText(doc, Doc(Path.Combine(dir, "gone.png")));
        string output;
        Assert.Equal(1, Serve("render \"" + doc + "\" \"" + Path.Combine(dir, "out.png") + "\"", out output));
        Assert.False(File.Exists(Path.Combine(dir, "out.png")));
    }

    // A point each mark is picked at, and one beside it where it is not.
    [Theory]
    [InlineData("{\"type\":\"rect\",\"w\":4,\"r\":[10,10,100,50]}", 10, 30, 60, 35)]
    [InlineData("{\"type\":\"rect\",\"w\":4,\"r\":[10,10,100,50],\"fill\":true}", 60, 35, 60, 75)]
    [InlineData("{\"type\":\"ellipse\",\"w\":4,\"r\":[10,10,100,50]}", 10, 35, 60, 35)]
    [InlineData("{\"type\":\"line\",\"w\":4,\"a\":[10,10],\"b\":[110,10]}", 60, 11, 60, 30)]
    [InlineData("{\"type\":\"arrow\",\"w\":4,\"a\":[10,10],\"b\":[110,10],\"mid\":[60,50]}", 60, 50, 60, 10)]
    [InlineData("{\"type\":\"pen\",\"w\":4,\"pts\":[10,10,0.5,60,10,0.5,60,60,0.5]}", 60, 35, 30, 40)]
    [InlineData("{\"type\":\"highlight\",\"w\":18,\"r\":[10,10,100,20]}", 60, 20, 60, 50)]
    [InlineData("{\"type\":\"highlight\",\"w\":18,\"pts\":[10,10,110,10]}", 60, 15, 60, 50)]
    [InlineData("{\"type\":\"text\",\"p\":[10,10],\"s\":\"Hello\",\"size\":20}", 20, 20, 20, 80)]
    [InlineData("{\"type\":\"callout\",\"r\":[10,10,100,40],\"tail\":[60,120],\"s\":\"Hi\",\"size\":20}", 60, 110, 20, 110)]
    [InlineData("{\"type\":\"step\",\"p\":[50,50],\"n\":3,\"d\":40}", 65, 50, 72, 72)]
    [InlineData("{\"type\":\"blur\",\"r\":[10,10,100,50],\"k\":8}", 60, 35, 60, 75)]
    [InlineData("{\"type\":\"pixelate\",\"r\":[10,10,100,50],\"k\":8}", 60, 35, 60, 75)]
    [InlineData("{\"type\":\"redact\",\"r\":[10,10,100,50]}", 60, 35, 60, 75)]
    [InlineData("{\"type\":\"spotlight\",\"r\":[10,10,100,50]}", 60, 35, 60, 75)]
    [InlineData("{\"type\":\"magnify\",\"src\":[10,10,20,20],\"dst\":[60,10,50,50]}", 85, 35, 45, 20)]
    public void EachMarkIsPickedWhereItIsAndMovesWithIt(string json, float x, float y, float offX, float offY)
    {
        Mark m = Mark.FromDict(Dict(json));
        Assert.True(m.Hit(new PointF(x, y), 2));
        Assert.False(m.Hit(new PointF(offX, offY), 2));
        m.Move(300, 200);
        Assert.True(m.Hit(new PointF(x + 300, y + 200), 2));
        Assert.True(m.Bounds.Contains(x + 300, y + 200));
        // A magnifier moves its view only, so it is still picked at what it shows.
        if (!(m is MagnifyMark)) Assert.False(m.Hit(new PointF(x, y), 2));
    }

    [Fact]
    public void AMarkOfAnUnknownKindIsKeptButNeverPicked()
    {
        Mark m = Mark.FromDict(Dict("{\"type\":\"sticker\",\"r\":[0,0,100,100]}"));
        Assert.False(m.Hit(new PointF(50, 50), 5));
        Assert.Equal("sticker", m.Clone().ToDict()["type"]);
    }

    // The store of editable copies: a picture saved with marks opens again with them, unless a
    // redaction means its original must not be kept.
    [Theory]
    [InlineData("rect", false, true)]
    [InlineData("redact", false, false)]
    [InlineData("redact", true, true)]
    public void SavedPictureReopensEditableUnlessRedacted(string kind, bool keep, bool editable)
    {
        string data = Run.TempDir();
        string pic = Picture(Run.TempDir(), "shot.png", 200, 100, red: new[] { new Rectangle(20, 20, 40, 40) });
        // Saved with a relative --data, opened from another working folder.
        string cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Path.GetDirectoryName(data);
        var store = new EditStore(Path.GetFileName(data));
        Environment.CurrentDirectory = cwd;
        Bitmap original;
        bool reopened;
        ShotDoc doc = store.Open(pic, out original, out reopened);
        Assert.False(reopened);
        doc.Marks.Add(Mark.FromDict(Dict("{\"type\":\"" + kind + "\",\"c\":\"#000000\",\"w\":4,\"r\":[10,10,60,60]}")));
        Assert.Equal(new Size(200, 100), store.Save(doc, original, pic, keep, 90));
        original.Dispose();

        doc = new EditStore(data).Open(pic, out original, out reopened);
        using (original)
        {
            Assert.Equal(editable, reopened);
            Assert.Equal(editable ? 1 : 0, doc.Marks.Count);
            // Editable, the picture under the marks is the original; else it is what was saved.
            Near(editable ? Color.FromArgb(255, 0, 0) : Color.Black, original.GetPixel(40, 40), 0);
        }
        // The picture file itself holds the marks drawn in.
        using (var saved = new Bitmap(pic)) Near(Color.Black, saved.GetPixel(10, 40), 0);
        string edits = Path.Combine(data, "Shots", "Edits");
        bool kept = Directory.Exists(edits) && Directory.GetFiles(edits).Any(f => f.EndsWith(".png"));
        Assert.Equal(editable, kept);
    }

    // Runs body on a thread of its own, as a window's thread, and hands back what it threw.
    internal static void OnUiThread(Action body)
    {
        Exception failed = null;
        var t = new Thread(() => { try { body(); } catch (Exception e) { failed = e; } });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        Assert.True(t.Join(60000), "the window's thread did not end");
        if (failed != null) throw new Exception("on the window's thread", failed);
    }

    internal static Dictionary<string, object> Cmd(params object[] kv)
    {
        var d = new Dictionary<string, object>();
        for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }

    [Fact]
    public void EditorOpensDrawsUndoesSavesAndCloses()
    {
        string data = Run.TempDir();
        string pic = Picture(Run.TempDir(), "shot.png", 640, 400);
        OnUiThread(() =>
        {
            // The host's edit and close commands, as HostLink hands them on.
            var app = new ShotApp(IntPtr.Zero, 0, data);
            app.Handle(Cmd("c", "edit", "path", pic));
            Application.DoEvents();
            EditorForm f = Application.OpenForms.OfType<EditorForm>().Single();
            Assert.True(f.Visible);
            Assert.Contains("tool=arrow", f.State());

            f.Test("tool", Cmd("name", "rect"));
            string s = f.Test("drag", Cmd("x1", 100, "y1", 100, "x2", 300, "y2", 200));
            Assert.Contains("undo=1 redo=0 dirty=1", s);
            Assert.Contains("marks=rect #E53935 w3 100,100,200,100", s);
            s = f.Test("key", Cmd("keys", "ctrl+z"));
            Assert.Contains("undo=0 redo=1", s);
            Assert.EndsWith("marks=", s);
            Assert.Contains("marks=rect", f.Test("key", Cmd("keys", "ctrl+y")));

            f.SaveTo(f.FilePath, false, false);
            Assert.Contains("dirty=0", f.State());
            app.Handle(Cmd("c", "close", "path", pic));
            Application.DoEvents();
            Assert.True(f.IsDisposed);
            Assert.Empty(Application.OpenForms.OfType<EditorForm>());
        });
        using (var saved = new Bitmap(pic)) Near(Color.FromArgb(229, 57, 53), saved.GetPixel(100, 150));
    }
}
