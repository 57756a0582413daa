using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class SlySoundTests
{
    static string Job(string args, int want = 0)
    {
        string printed;
        Assert.Equal(want, Run.Exe("SlySound.exe", args, out printed));
        return printed.Trim();
    }

    [Fact]
    public void SelfTestPassesUpToMediaFoundation()
    {
        string printed;
        int code = Run.Exe("SlySound.exe", "test", out printed);
        Assert.DoesNotContain("FAIL", printed);
        // Its sound editing decodes even a WAV through Media Foundation, which only Windows has.
        Assert.True(code == 0 || printed.Contains("DllNotFoundException: mfplat.dll"), printed);
    }

    [Fact]
    public void ToneWritesTheWavItsFactsTell()
    {
        string wav = Path.Combine(Run.TempDir(), "a.wav");
        Assert.Contains("\"ms\":250", Job("tone \"" + wav + "\" --hz 440 --ms 250 --gain -6"));
        Assert.Equal("{\"ok\":true,\"format\":1,\"channels\":1,\"rate\":48000,\"bits\":16,\"secs\":0.250,\"peak\":-6.0,\"rms\":-9.1}", Job("wav \"" + wav + "\""));
    }

    [Theory]
    [InlineData("starter", "", 28)]
    [InlineData("style", " --voice marimba --mood spooky --key 9", 28)]
    [InlineData("desktop", " --kind pluck", 12)]
    public void MadePacksHoldPlayableWavs(string job, string flags, int sounds)
    {
        string dir = Run.TempDir(), made = Path.Combine(dir, "made");
        Assert.StartsWith("{\"ok\":true", Job(job + " \"" + made + "\"" + flags));
        string json = Job("check \"" + made + "\" --dest \"" + Path.Combine(dir, "out") + "\"");
        Assert.Equal(sounds, Regex.Matches(json, "\"secs\":[0-9.]+,\"rms\":-[0-9.]+,\"peak\":-[0-9.]+}").Count);
        Assert.EndsWith("\"problems\":[],\"audit\":[]}", json);
    }

    [Fact]
    public void BuildPacksAFolderAndCheckReadsItBack()
    {
        string dir = Run.TempDir(), src = Path.Combine(dir, "night"), pack = Path.Combine(dir, "night.slysound"), outDir = Path.Combine(dir, "out");
        Directory.CreateDirectory(src);
        Job("tone \"" + Path.Combine(src, "info.wav") + "\" --hz 880 --ms 200");
        Job("tone \"" + Path.Combine(src, "bin.wav") + "\" --hz 330 --ms 400 --gain -30");
        File.WriteAllText(Path.Combine(src, "pack.ini"), "[Pack]\r\nName=Night Owl\r\nLicence=CC0-1.0\r\n[Sounds]\r\nSystemAsterisk=info.wav\r\nExplorer/EmptyRecycleBin=bin.wav\r\n");
        File.WriteAllText(Path.Combine(src, "run.exe"), "MZ");
        Assert.StartsWith("{\"ok\":true,\"files\":3,", Job("build \"" + src + "\" --dest \"" + pack + "\""));
        string json = Job("check \"" + pack + "\" --dest \"" + outDir + "\"");
        Assert.Equal(new[] { "bin.wav", "info.wav", "pack.ini" }, Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n));
        Assert.StartsWith("{\"ok\":true,\"kind\":\"slysound\",\"name\":\"Night Owl\",\"licence\":\"CC0-1.0\"", json);
        Assert.Contains("{\"file\":\"info.wav\",\"size\":19244,\"secs\":0.20,", json);
        Assert.Contains("\"map\":[[\"SystemAsterisk\",\"info.wav\"],[\"Explorer/EmptyRecycleBin\",\"bin.wav\"]],\"problems\":[]", json);
        // A sound at -30 dBFS is too quiet to notice.
        Assert.EndsWith("\"audit\":[{\"event\":\"Explorer/EmptyRecycleBin\",\"file\":\"bin.wav\",\"kind\":\"quiet\",\"value\":-30.0,\"median\":-9.2}]}", json);
    }

    [Fact]
    public void CheckRefusesEntriesThatLeaveTheirFolder()
    {
        string dir = Run.TempDir(), zip = Path.Combine(dir, "t.zip"), wav = Path.Combine(dir, "a.wav"), outDir = Path.Combine(dir, "in", "out");
        Job("tone \"" + wav + "\"");
        byte[] sound = File.ReadAllBytes(wav);
        using (var z = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
            foreach (string name in new[] { "ok.wav", "../evil.wav", "C:/evil.wav", "sounds/../../evil.wav" })
                using (Stream s = z.CreateEntry(name).Open()) s.Write(sound, 0, sound.Length);
        string json = Job("check \"" + zip + "\" --dest \"" + outDir + "\"");
        Assert.Contains("\"../evil.wav: path with ..\"", json);
        Assert.Contains("\"C:/evil.wav: absolute path\"", json);
        Assert.Contains("\"sounds/../../evil.wav: path with ..\"", json);
        Assert.Equal(new[] { "ok.wav" }, Directory.GetFiles(outDir).Select(Path.GetFileName));
        Assert.False(File.Exists(Path.Combine(dir, "in", "evil.wav")) || File.Exists(Path.Combine(dir, "evil.wav")));
    }

    [Fact]
    public void CheckTurnsAFreedesktopThemesOggIntoWav()
    {
        // Debian's sound-theme-freedesktop: an index.theme and Vorbis sounds in stereo/, read by NVorbis.
        string dir = Run.TempDir(), tgz = Path.Combine(dir, "freedesktop.tar.gz"), outDir = Path.Combine(dir, "out");
        Process.Start(new ProcessStartInfo("tar", "czf \"" + tgz + "\" -C /usr/share/sounds freedesktop") { UseShellExecute = false }).WaitForExit();
        string json = Job("check \"" + tgz + "\" --dest \"" + outDir + "\"");
        Assert.StartsWith("{\"ok\":true,\"kind\":\"freedesktop\",\"name\":\"Default\"", json);
        Assert.Matches("\\{\"file\":\"bell.wav\",\"size\":[0-9]+,\"secs\":0\\.[0-9]+,\"rms\":-[0-9.]+,\"peak\":-[0-9.]+,\"from\":\"oga\"\\}", json);
        Assert.StartsWith("{\"ok\":true,\"format\":1,\"channels\":2,\"rate\":44100,\"bits\":16,", Job("wav \"" + Path.Combine(outDir, "bell.wav") + "\""));
    }

    [Fact]
    public void FetchRefusesHostsOffItsList()
    {
        string dest = Path.Combine(Run.TempDir(), "t.ths");
        Assert.Equal("{\"ok\":false,\"error\":\"not an allowed host: evil.example\"}", Job("fetch https://evil.example/t.ths --dest \"" + dest + "\"", 1));
        // Every redirect is checked again: this PC, allowed for tests, sends it elsewhere.
        using (var srv = new RawServer("HTTP/1.1 302 Found\r\nLocation: https://evil.example/t.ths\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"))
            Assert.Equal("{\"ok\":false,\"error\":\"redirected: not an allowed host: evil.example\"}", Job("fetch " + srv.Url + "t.ths --dest \"" + dest + "\" --local", 1));
        Assert.False(File.Exists(dest));
    }
}
