using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SlyShot;
using Xunit;

// SlyShot's text recognition (Windows' OCR, here tesseract behind the WinRT stand-in), the secrets
// found in what it reads, and the scrolling capture's stitcher, from just behind the licence gate.
[Collection("SlyShot windows")]
public class SlyShotOcrTests
{
    // White, with each text drawn in black at its point.
    static string Page(string dir, int w, int h, params object[] textAt)
    {
        string path = Path.Combine(dir, "page.png");
        using (var b = new Bitmap(w, h))
        using (var g = Graphics.FromImage(b))
        using (var f = new Font(FontFamily.GenericSansSerif, 16))
        {
            g.Clear(Color.White);
            for (int i = 0; i + 2 < textAt.Length; i += 3) g.DrawString((string)textAt[i], f, Brushes.Black, (int)textAt[i + 1], (int)textAt[i + 2]);
            b.Save(path, ImageFormat.Png);
        }
        return path;
    }

    static string SecretsPage(string dir)
    {
        return Page(dir, 900, 300, "Mail", 20, 30, "jane.doe@example.com", 200, 30,
            "Card", 20, 120, "4111 1111 1111 1111", 200, 120, "Due", 20, 210, "2024-05-12", 200, 210);
    }

    [Fact]
    public void SecretsFindsTheMailAndCardWhereTheyAreButNotTheDate()
    {
        string dir = Run.TempDir(), output;
        string outFile = Path.Combine(dir, "hits.txt");
        Assert.Equal(0, SlyShotTests.Serve("secrets \"" + SecretsPage(dir) + "\" \"" + outFile + "\"", out output));
        string[] lines = File.ReadAllLines(outFile);
        Assert.Equal("lines 3", lines.Last());
        var hits = lines.Take(lines.Length - 1).Select(l => l.Split(' ')).ToList();
        Assert.Equal(new[] { "email", "card" }, hits.Select(h => h[0]).ToArray());
        // Each box starts where its text was drawn (less the padding) and lies on its row.
        foreach (var h in hits)
        {
            int x = int.Parse(h[1]), y = int.Parse(h[2]), top = h[0] == "email" ? 30 : 120;
            Assert.InRange(x, 190, 205);
            Assert.InRange(y, top - 8, top + 10);
            Assert.InRange(int.Parse(h[3]), 150, 320);
        }
    }

    [Fact]
    public void OcrReadsATallPageInTilesWithoutCuttingALine()
    {
        // Line 20 stands across row 2000, where a fixed tile would cut it in two.
        string dir = Run.TempDir(), output;
        var text = new List<object>();
        for (int i = 0; i < 45; i++) text.AddRange(new object[] { "Line " + (i + 1) + " of the tall page", 20, 90 + i * 100 });
        string outFile = Path.Combine(dir, "page.txt");
        Assert.Equal(0, SlyShotTests.Serve("ocr \"" + Page(dir, 700, 4600, text.ToArray()) + "\" \"" + outFile + "\"", out output));
        Assert.Equal(Enumerable.Range(1, 45).Select(i => "Line " + i + " of the tall page").ToArray(), File.ReadAllLines(outFile));
    }

    // One recognised line of words, each 10 px a letter, 20 px tall, 10 px apart.
    static List<OcrLine> Line(string text)
    {
        var line = new OcrLine();
        float x = 0;
        foreach (string w in text.Split(' '))
        {
            line.Words.Add(new OcrWord { T = w, R = new RectangleF(x, 100, 10 * w.Length, 20) });
            x += 10 * w.Length + 10;
        }
        return new List<OcrLine> { line };
    }

    [Theory]
    [InlineData("write to a.b@example.org today", "email 87,97 156x26")]
    [InlineData("token: sk-abcdefghijklmnop1234", "key 67,97 236x26")]
    [InlineData("card 4111 1111 1111 1111 ok", "card 47,97 196x26")]
    [InlineData("iban DE89 3704 0044 0532 0130 00", "iban 47,97 276x26")]
    [InlineData("host 192.168.1.20 is up", "ip 47,97 126x26")]
    [InlineData("call +49 30 1234567 now", "phone 47,97 146x26")]
    [InlineData("project Falcon ships", "word 77,97 66x26")]
    [InlineData("card 4111 1111 1111 1112 ok", "")]      // fails the Luhn check
    [InlineData("due 2024-05-12 at 12.30", "")]          // a date and a time, not phone numbers
    public void SecretsAreFoundByKind(string text, string want)
    {
        var hits = SlyShot.Secrets.Find(Line(text), new[] { " falcon ", "" });
        Assert.Equal(want, string.Join("; ", hits.Select(h => h.Kind + " " + h.R.X + "," + h.R.Y + " " + h.R.Width + "x" + h.R.Height)));
    }

    [Fact]
    public void EditorFindSecretsCoversThemWithRedactBoxes()
    {
        string pic = SecretsPage(Run.TempDir());
        SlyShotTests.OnUiThread(() =>
        {
            var app = new ShotApp(IntPtr.Zero, 0, Run.TempDir());
            app.Handle(SlyShotTests.Cmd("c", "edit", "path", pic));
            Application.DoEvents();
            EditorForm f = Application.OpenForms.OfType<EditorForm>().Single();
            f.Test("secrets", SlyShotTests.Cmd());
            Assert.Matches(@"marks=redact #000000 w3 (19|20)\d,[23]\d,\d+,\d+; redact #000000 w3 (19|20)\d,1[12]\d,\d+,\d+$", f.State());
            // A second search finds them hidden already and adds none.
            f.Test("secrets", SlyShotTests.Cmd());
            Assert.Equal(2, f.State().Split(new[] { "redact" }, StringSplitOptions.None).Length - 1);
            f.Dispose();   // unsaved: Close would ask about saving
        });
    }

    [Fact]
    public void ScrollSynthStitchesEveryRowOnce()
    {
        string png = Path.Combine(Run.TempDir(), "long.png"), output;
        Assert.Equal(0, SlyShotTests.Serve("scroll-synth \"" + png + "\"", out output));
        Assert.StartsWith("ok w=1400 h=9114 expect=9114 ", File.ReadAllText(png + ".txt"));
        using (var b = new Bitmap(png)) Assert.Equal(9114, b.Height);
    }

    [Fact]
    public void AGrabThatMatchesNothingIsLeftOutAndTheNextOneJoins()
    {
        // Row k of the page has its own colours. The third grab is the first scrolled by 40 rows;
        // the second is from far down the page and overlaps neither.
        Func<int, SlyShot.Scroll.RowFrame> grab = from =>
        {
            using (var b = new Bitmap(200, 200))
            {
                for (int y = 0, k = from; y < 200; y++, k++)
                    for (int x = 0; x < 200; x++) b.SetPixel(x, y, Color.FromArgb((k * 7919 + x * 31) % 251, (k * 104729 % 241 + x) % 256, k * k % 239));
                return new SlyShot.Scroll.RowFrame(b);
            }
        };
        var st = new SlyShot.Scroll.Stitcher();
        st.Add(grab(0));
        Assert.Equal(-1, st.Add(grab(1000)));
        Assert.Equal(40, st.Add(grab(40)));
        Assert.Equal(new[] { 1, 1, 240 }, new[] { st.Failed, st.Joins, st.Height });
    }
}
