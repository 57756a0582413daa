using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class SlyTtsTests
{
    const string Fake = "fake=1\nsilent=1\nfake_load_ms=20\nfake_synth_ms=20\nm_eng=kokoro\nm_mkey=k1\n";

    // SlyTts's work folder, and the helper serving it from just behind its licence gate.
    sealed class Helper : IDisposable
    {
        public readonly string Dir = Run.TempDir();
        public readonly Process P;
        int n;
        public Helper(string cfg, string owner = "")
        {
            if (cfg != null) File.WriteAllText(Path.Combine(Dir, "cfg.txt"), cfg);
            P = Run.Start("Tests.exe", "SlyTts.exe Program Serve \"" + Dir + "\" " + owner);
        }
        public void Req(string head, string text = "")
        {
            string tmp = Path.Combine(Dir, "new.tmp");
            File.WriteAllText(tmp, head.Replace(";", "\n") + "\n---\n" + text);
            File.Move(tmp, Path.Combine(Dir, "req_" + (++n).ToString("000") + ".txt"));
        }
        public Dictionary<string, string> State()
        {
            try { return File.ReadAllLines(Path.Combine(Dir, "state.txt")).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1)); }
            catch (IOException) { return new Dictionary<string, string>(); }
        }
        // Waits until state.txt holds every key=value given; the state then.
        public Dictionary<string, string> Until(params string[] kv)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                var s = State();
                string v;
                if (kv.All(p => s.TryGetValue(p.Split('=')[0], out v) && v == p.Split('=')[1])) return s;
                if (sw.ElapsedMilliseconds > 20000) throw new TimeoutException(string.Join(" ", kv) + " not reached: " + string.Join(" ", s.Select(x => x.Key + "=" + x.Value)));
                Thread.Sleep(40);
            }
        }
        public void Dispose() { try { P.Kill(); } catch { } }
    }

    [Fact]
    public void SpeaksARequestAndReportsItDone()
    {
        using (var h = new Helper(Fake))
        {
            h.Until("ready=1", "region=k1");
            h.Req("cmd=speak;seq=7;speed=9", "Hi there, Dr. Who!");
            var s = h.Until("done=7", "speaking=0");
            Assert.Equal("7", s["seq"]);
            Assert.Equal("1.00", s["speed"]);   // out of 0.4-2.5: back to 1
            Assert.True(int.Parse(s["first_ms"]) > 0);
            Assert.Equal("1", s["synth"]);
            Assert.Equal("", s["err"]);
        }
    }

    [Fact]
    public void PausesResumesSeeksStopsAndQuits()
    {
        string text = "The first sentence stands alone.\nThen comes a second line of words, long enough to fill a chunk.\n" +
            "And a third line, which also makes a chunk of its own here.\nThe last line ends it.";
        using (var h = new Helper(Fake))
        {
            h.Until("ready=1");
            h.Req("cmd=speak;seq=1", text);
            h.Until("speaking=1", "idx=0", "total=3", "lines=0,1,2");
            h.Req("cmd=pause");
            h.Until("paused=1");
            h.Req("cmd=resume");
            h.Until("paused=0");
            h.Req("cmd=seek;delta=1;mul=2");
            h.Until("idx=1", "speed=2.00", "speaking=1");
            h.Req("cmd=stop");
            h.Until("speaking=0", "done=0");
            h.Req("cmd=speak;seq=2", text);
            h.Until("speaking=1", "total=3");
            h.Req("cmd=seek;delta=100");
            h.Until("speaking=0", "done=2");
            // A command the helper does not know changes nothing; ping writes the state again.
            File.Delete(Path.Combine(h.Dir, "state.txt"));
            h.Req("cmd=dance");
            h.Req("cmd=ping");
            h.Until("seq=2", "done=2");
            h.Req("cmd=quit");
            Assert.True(h.P.WaitForExit(10000));
            Assert.Equal(0, h.P.ExitCode);
        }
    }

    [Fact]
    public void WithoutAModelTheRequestFails()
    {
        using (var h = new Helper("fake=1\nsilent=1\n"))
        {
            h.Until("ready=1");
            h.Req("cmd=speak;seq=3", "Hello.");
            Assert.Equal("no voice model was named", h.Until("done=3")["err"]);
            h.Req("cmd=speak;seq=4;eng=piper;mkey=p", "failtest here");
            var s = h.Until("done=4", "failed=4", "speaking=0");
            Assert.Equal("test failure", s["err"]);
        }
    }

    [Fact]
    public void ARequestWithNoModelSpeaksWithThePreloadedOne()
    {
        using (var h = new Helper("fake=1\nsilent=1\nfake_load_ms=20\nfake_synth_ms=20\n"))
        {
            h.Until("ready=1");
            h.Req("cmd=preload;eng=kokoro;mkey=k2");
            h.Until("region=k2");
            h.Req("cmd=speak;seq=5", "Hello again.");
            var s = h.Until("done=5", "speaking=0");
            Assert.Equal("", s["err"]);
            Assert.Equal("k2", s["region"]);
        }
    }

    [Fact]
    public void EndsWithItsOwnerOrWhenIdle()
    {
        var owner = Run.Parent();
        using (var h = new Helper(Fake, owner.Id.ToString()))
        {
            h.Until("ready=1");
            Assert.False(h.P.WaitForExit(300));
            Run.End(owner);
            Assert.True(h.P.WaitForExit(8000));
        }
        using (var h = new Helper(Fake + "idle_sec=1\n"))
            Assert.True(h.P.WaitForExit(8000));
    }

    [Fact]
    public void UnusableStartsExit()
    {
        string printed;
        Assert.Equal(1, Run.Exe("SlyTts.exe", "", out printed));
        // From its start, unlicensed: locked.
        Assert.Equal(9, Run.Exe("SlyTts.exe", "\"" + Run.TempDir() + "\" --data \"" + Run.TempDir() + "\"", out printed));
        using (var h = new Helper(null))
        {
            Assert.True(h.P.WaitForExit(10000));
            Assert.Equal(2, h.P.ExitCode);   // no cfg.txt
        }
    }

    [Theory]
    [InlineData("See https://x.org/a?b=1 or mail me@x.org", "See link or mail email address")]
    [InlineData("Dr. Smith vs. Mr. Jones, e.g. today", "Doctor Smith versus Mister Jones, for example today")]
    [InlineData("It costs $1,200.50 & 5% more + tax!!!", "It costs 1,200.50 dollars and 5 percent more plus tax!")]
    [InlineData("snake_case **bold** `code`  \r\n  next line \u2192 \U0001F600", "snake case bold code\nnext line")]
    public void NormalizeRewritesTextForSpeech(string text, string spoken)
    {
        string dir = Run.TempDir(), input = Path.Combine(dir, "in.txt"), output = Path.Combine(dir, "out.txt");
        File.WriteAllText(input, text);
        string printed;
        Assert.Equal(0, Run.Exe("SlyTts.exe", "--normalize \"" + input + "\" \"" + output + "\"", out printed));
        Assert.Equal(spoken, File.ReadAllText(output));
    }
}
