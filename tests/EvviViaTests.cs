using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using EvviVia;
using Xunit;

// EvviVia.exe, the Pro service: its command words, run as SlyPilot or a tester runs them, and its
// licence tools, which stay locked here.
public class EvviViaTests
{
    // Writes the input, runs "EvviVia.exe <words> <in> <out> <more>" and gives back the output file.
    static string Tool(string words, string input, string more = "", int exit = 0)
    {
        string dir = Run.TempDir(), inp = Path.Combine(dir, "in.txt"), outp = Path.Combine(dir, "out.txt");
        File.WriteAllText(inp, input);
        string printed;
        Assert.Equal(exit, Run.Exe("EvviVia.exe", words + " \"" + inp + "\" \"" + outp + "\" " + more, out printed));
        return File.ReadAllText(outp);
    }

    [Fact]
    public void VersionNamesTheBuild()
    {
        string printed;
        Assert.Equal(0, Run.Exe("EvviVia.exe", "version", out printed));
        Assert.Matches(@"^EvviVia 0\.1\.0 api 0 build \d{4}-\d\d-\d\d$", printed.Trim());
    }

    [Theory]
    [InlineData("SlyPilot licence\nlicensee: Ann\n", "why=[not a SlyPilot licence (no signature)]")]
    [InlineData(null, "why=[the file could not be read: ")]
    public void VerifyRefusesAnUnsignedOrMissingFile(string text, string why)
    {
        string f = Path.Combine(Run.TempDir(), "a.lic"), printed;
        if (text != null) File.WriteAllText(f, text);
        Assert.Equal(1, Run.Exe("EvviVia.exe", "verify \"" + f + "\"", out printed));
        Assert.StartsWith("ok=0 covers=0 " + why, printed);
    }

    [Fact]
    public void EditSimPlansDeleteReplaceSelectAndMiss()
    {
        string o = Tool("edit-test sim", "The quick brown fox jumps^ || delete brown\nThe quick brown fox^ || replace quick with slow\n" +
            "The @@quick@@ brown fox || delete that\nThe quick brown fox^ || select lazy dog\nThe quick brown fox^ || delete the second character\n" +
            "The quick brown fox jumps^ || delete the last few words I said\nThree or a few^ || select few\n");
        Assert.Equal(new[] {
            "The quick brown fox jumps^ || delete brown => The quick ^fox jumps  [1 match]",
            "The quick brown fox^ || replace quick with slow => The slow^ brown fox  [1 match]",
            "The @@quick@@ brown fox || delete that => The ^brown fox  [1 match]",
            "The quick brown fox^ || select lazy dog => err I could not find \"lazy dog\"",
            "The quick brown fox^ || delete the second character => T^e quick brown fox  [1 match]",
            "The quick brown fox jumps^ || delete the last few words I said => The quick ^  [1 match]",
            "Three or a few^ || select few => Three or a @@few@@  [1 match]" }, Lines(o));
    }

    [Fact]
    public void DictationCleansTextAndRunsASession()
    {
        Assert.Equal(new[] { "um so I think we should go => So I think we should go", "hello comma world period => hello, world.   [explicit end]" },
            Lines(Tool("dictation-test clean", "um so I think we should go\nhello comma world period\n")));
        // The cleaner's answer from its own worked example passes the guard, although it drops
        // almost half the words.
        string said = "um so yeah i think we should uh meet at three no wait four on thursday|I think we should meet at four on Thursday.";
        Assert.Equal(new[] { said + " => (ok)" }, Lines(Tool("dictation-test guard", said + "\n")));
        // An INI beside is read without stopping the run (kernel32 is Windows only).
        string ini = Path.Combine(Run.TempDir(), "SlyPilot.ini");
        File.WriteAllText(ini, "[Dictation]\nAddSpace=1\n");
        Assert.Equal(new[] { "> n", "> r 1 -1 hello world", "H [🎙️ hello world]", "> e 3.0 80", "X []", "B [done]", "F [text|hello world]" },
            Lines(Tool("dictation-test session", "n\nr 1 -1 hello world\ne 3.0 80\n", "--ini \"" + ini + "\"")));
    }

    [Fact]
    public void SyncCarriesASectionBetweenTwoPcs()
    {
        string o = Tool("sync-test run", "PREFIX Hotkeys\nSET A Hotkeys.Main ctrl+1\nRUN A\nRUN B\nSHOW B Hotkeys.Main\n" +
            "SET B Hotkeys.Main ctrl+2\nRUN B\nRUN A\nSHOW A Hotkeys.Main\n", "\"" + Run.TempDir() + "\"");
        Assert.Equal(new[] {
            "A: out=[Hotkeys.Main] in=[] conflicts=[] ws=0/0", "B: out=[] in=[Hotkeys.Main<A] conflicts=[] ws=0/0", "B Hotkeys.Main = ctrl+1",
            "B: out=[Hotkeys.Main] in=[] conflicts=[] ws=0/0", "A: out=[] in=[Hotkeys.Main<B] conflicts=[] ws=0/0", "A Hotkeys.Main = ctrl+2" }, Lines(o));
    }

    [Fact]
    public void VocabFindsNamesAndRareWordsAgainstAWordList()
    {
        string dict = Path.Combine(Run.TempDir(), "words.txt");
        File.WriteAllText(dict, "the\nwe\nmet\nat\nto\ndiscuss\nand\nteam\nagain\nplan\nis\nfine\nlater\nbudget\n");
        string o = Tool("vocab-test extract", "We met Heather-Ann at Pro'Total to discuss the Zorblax budget. Later, Heather-Ann and the zorblax team met again. The zorblax plan is fine.\n",
            "--dict \"" + dict + "\"");
        Assert.Equal(new[] { "zorblax | rare | 3", "Heather-Ann | code | 2", "Pro'Total | name | 1" }, Lines(o));
    }

    [Fact]
    public void VocabReadsAPdfWhoseFontMapIsCutShort()
    {
        // The ToUnicode map's bfrange block has no closing keyword.
        string content = "BT /F1 12 Tf (Hello world from a short page) Tj ET", map = "begincmap 1 beginbfrange <20> <7E> <0020>";
        string pdf = "%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj\n" +
            "3 0 obj << /Type /Page /Parent 2 0 R /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >> endobj\n" +
            "4 0 obj << /Type /Font /Subtype /Type1 /ToUnicode 6 0 R >> endobj\n" +
            "5 0 obj << /Length " + content.Length + " >> stream\n" + content + "\nendstream endobj\n" +
            "6 0 obj << /Length " + map.Length + " >> stream\n" + map + "\nendstream endobj\n%%EOF\n";
        Assert.Equal("Hello world from a short page", Tool("vocab-test read", pdf).Trim());
    }

    [Fact]
    public void TranscribePlansCutsAndWritesSrtVttJson()
    {
        Assert.Equal(new[] { "total=20 => 0.0-20.0", "total=70 quiet=24,50 => 0.0-24.2 24.2-49.8 49.8-70.0" },
            Lines(Tool("transcribe-test plan", "total=20\ntotal=70 quiet=24,50\n")));
        string dir = Run.TempDir(), resp = Path.Combine(dir, "r.json"), outDir = Path.Combine(dir, "out"), printed;
        File.WriteAllText(resp, "{\"language\":\"en\",\"segments\":[{\"start\":0,\"end\":2.5,\"text\":\" Hello there.\"},{\"start\":2.5,\"end\":5,\"text\":\" [BLANK_AUDIO]\"}]}");
        Assert.Equal(0, Run.Exe("EvviVia.exe", "transcribe-test write \"" + resp + "\" \"" + outDir + "\" srt,vtt,json talk.m4a", out printed));
        Assert.Equal(new[] { "talk.transcript.srt", "talk.transcript.vtt", "talk.transcript.json" }, Lines(File.ReadAllText(Path.Combine(outDir, "index.txt"))));
        Assert.Equal("1\n00:00:00,000 --> 00:00:02,500\nHello there.", File.ReadAllText(Path.Combine(outDir, "talk.transcript.srt")).Replace("\r", "").Trim());
        Assert.Equal("WEBVTT\n\n00:00:00.000 --> 00:00:02.500\nHello there.", File.ReadAllText(Path.Combine(outDir, "talk.transcript.vtt")).Replace("\r", "").Trim());
        Assert.Equal("{\"file\":\"talk.m4a\",\"duration\":2.5,\"language\":\"en\",\"segments\":[{\"start\":0,\"end\":2.5,\"text\":\"Hello there.\"}]}",
            File.ReadAllText(Path.Combine(outDir, "talk.transcript.json")).Trim());
    }

    [Fact]
    public void LeaseVectorsMatchRfc8032AndRefuseTampering()
    {
        string dir = Run.TempDir(), f = Path.Combine(dir, "v.txt"), printed;
        Assert.Equal(0, Run.Exe("EvviVia.exe", "lease-test vectors \"" + f + "\"", out printed));
        string o = File.ReadAllText(f);
        Assert.Equal(3, Lines(o).Count(l => l.EndsWith("pub=same sig=same verify=1")));
        Assert.Contains("own=1\nchanged message=0\nchanged signature=0\nother key=0\nS out of range=0\nnot a point=0\n", o);
    }

    [Fact]
    public void EngineTestPostsTheAudioToTheEngine()
    {
        using (var srv = new RawServer("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 13\r\nConnection: close\r\n\r\n{\"text\":\"hi\"}"))
        {
            string dir = Run.TempDir(), wav = Path.Combine(dir, "a.wav"), outp = Path.Combine(dir, "o.txt"), printed;
            File.WriteAllBytes(wav, new byte[44 + 3200]);
            Assert.Equal(0, Run.Exe("EvviVia.exe", "engine-test " + srv.Port + " \"" + wav + "\" \"" + outp + "\" --lang de", out printed));
            Assert.Equal("status=200 err=\nbody={\"text\":\"hi\"}\n", File.ReadAllText(outp));
            string req = srv.Requests.Single();
            Assert.StartsWith("POST /inference HTTP/1.1", req);
            Assert.Contains("name=\"language\"\r\n\r\nde\r\n", req);
            Assert.Contains("name=\"file\"; filename=\"audio.wav\"", req);
        }
    }

    [Fact]
    public void StatusAndInstallStayLocked()
    {
        string dir = Run.TempDir(), printed;
        Assert.Equal(1, Run.Exe("EvviVia.exe", "status --data \"" + dir + "\"", out printed));
        Assert.Equal("licensed=0 ok=0 covers=0 why=[no licence file]", printed.Trim());
        Assert.Equal(1, Run.Exe("EvviVia.exe", "install \"hello, this is my licence\" --data \"" + dir + "\"", out printed));
        Assert.Equal("ok=0 covers=0 why=[not a SlyPilot licence (no signature)]", printed.Trim());
        Assert.False(File.Exists(ProGate.LicencePath(dir)));
        Assert.Equal(2, Run.Exe("EvviVia.exe", "status", out printed));
    }

    // The licence server's stand-in on a free port: every key is refused, so no lease comes.
    [Fact]
    public void TheLicenceServerRefusesAndRemoveStillUnlicenses()
    {
        int port = Run.FreePort();
        var srv = Run.Start("LicenceServer.exe", port.ToString());
        try
        {
            for (int i = 0; i < 100; i++) { try { using (new TcpClient("127.0.0.1", port)) break; } catch (SocketException) { Thread.Sleep(100); } }
            var env = new Dictionary<string, string> { { "SLYPILOT_LICENCE_SERVER", "http://127.0.0.1:" + port + "/" } };
            string dir = Run.TempDir(), printed;
            Assert.Equal(1, Run.Exe("EvviVia.exe", "renew --data \"" + dir + "\"", out printed, env));
            Assert.Equal("ok=0 why=[no licence key is saved on this PC]", printed.Trim());
            Assert.Equal(1, Run.Exe("EvviVia.exe", "install SLY-AB12-CD34 --data \"" + dir + "\"", out printed, env));
            Assert.Equal("ok=0 covers=0 why=[the licence server refused: this licence server accepts no key]", printed.Trim());
            Assert.Equal("", KeyStore.Load(dir));
            // A key and a lease from before: renewing is refused, and remove takes the lease even
            // though the server could not free the seat, keeping the key for another try.
            Assert.Equal("", KeyStore.Save(dir, "SLY-AB12-CD34"));
            File.WriteAllText(Lease.LeasePath(dir), "{}");
            Assert.Equal(1, Run.Exe("EvviVia.exe", "renew --data \"" + dir + "\"", out printed, env));
            Assert.Equal("ok=0 why=[the licence server refused: this licence server accepts no key]", printed.Trim());
            Assert.Equal(0, Run.Exe("EvviVia.exe", "remove --data \"" + dir + "\"", out printed, env));
            Assert.Contains("The licence server could not be told (the licence server refused: this licence server accepts no key)", printed);
            Assert.False(File.Exists(Lease.LeasePath(dir)));
            Assert.Equal("SLY-AB12-CD34", KeyStore.Load(dir));
        }
        finally { srv.Kill(); }
    }

    [Fact]
    public void TheLicenceWindowOpensAndCloses()
    {
        string dir = Run.TempDir(), status = null, title = null;
        bool shown = false;
        var t = new Thread(() =>
        {
            var w = new LicenceWindow(dir, "memory", "light,FF8800,default,1.25");
            w.Shown += delegate
            {
                shown = w.Visible;
                status = w.Controls["status"].Text;
                title = w.Text;
                ((Button)w.Controls["close"]).PerformClick();
            };
            Application.Run(w);
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        Assert.True(t.Join(30000), "the window did not close");
        Assert.True(shown);
        Assert.Equal("SlyPilot — Pro", title);
        Assert.Equal("SlyPilot Pro is not unlocked on this PC.", status);
    }

    static string[] Lines(string s) { return s.Replace("\r\n", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); }
}
