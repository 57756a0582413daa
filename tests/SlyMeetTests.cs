using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class SlyMeetTests
{
    // SlyMeet's recording from just behind its licence gate, in a process of its own.
    static Process Record(string dir, string args)
    {
        return Run.Start("Tests.exe", "SlyMeet.exe SlyMeet Record --dir \"" + dir + "\" " + args);
    }

    static string[] Chunks(string dir) { return Directory.GetFiles(dir, "chunk_*.wav").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToArray(); }

    [Fact]
    public void FakeFeedIsCutIntoChunksOnItsPauses()
    {
        string dir = Run.TempDir();
        using (Process p = Record(dir, "--fake --speed 20 --max-minutes 1 --minms 1000 --pausems 700"))
        {
            Assert.True(p.WaitForExit(30000));
            Assert.Equal(0, p.ExitCode);
        }
        string[] chunks = Chunks(dir);
        // "you": a 1.8 s burst every 5 s from 0.5 s, "them": 2.4 s every 7 s from 3 s; each chunk
        // starts 300 ms early and ends after 700 ms of quiet.
        Assert.StartsWith("chunk_00001_you_200_2800_", chunks[0]);
        Assert.Contains(chunks, c => c.Contains("_them_2700_3400_"));
        // The run stops on the first tick past a minute, which may already hold the 13th burst's start.
        Assert.InRange(chunks.Count(c => c.Contains("_you_")), 12, 13);
        Assert.Equal(9, chunks.Count(c => c.Contains("_them_")));
        byte[] wav = File.ReadAllBytes(Path.Combine(dir, chunks[0] + ".wav"));
        Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
        Assert.Equal(1, BitConverter.ToInt16(wav, 22));
        Assert.Equal(16, BitConverter.ToInt16(wav, 34));
        Assert.Equal(2800 * 32, BitConverter.ToInt32(wav, 40));
        string state = File.ReadAllText(Path.Combine(dir, "state.txt"));
        Assert.StartsWith("ready=1\nyou=1\nthem=1\nfake=1\nelapsedMs=", state);
        Assert.EndsWith("\ndone=1\n", state);
    }

    [Fact]
    public void StopFileOrADeadParentEndsTheRecording()
    {
        string dir = Run.TempDir();
        using (Process p = Record(dir, "--fake --no-mic"))
        {
            Assert.False(p.WaitForExit(1500));
            File.WriteAllText(Path.Combine(dir, "stop.txt"), "");
            Assert.True(p.WaitForExit(10000));
        }
        Assert.StartsWith("ready=1\nyou=0\nthem=1\n", File.ReadAllText(Path.Combine(dir, "state.txt")));
        Assert.All(Chunks(dir), c => Assert.Contains("_them_", c));
        var parent = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false });
        using (Process p = Record(Run.TempDir(), "--fake --parent " + parent.Id))
            Assert.True(p.WaitForExit(10000));
    }

    [Fact]
    public void NoFolderNoDeviceAndNoLicenceExit()
    {
        string dir = Run.TempDir(), printed;
        using (Process p = Run.Start("Tests.exe", "SlyMeet.exe SlyMeet Record --fake"))
        {
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(2, p.ExitCode);
        }
        // No sound device on this machine (and no WASAPI): 3.
        using (Process p = Record(dir, ""))
        {
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(3, p.ExitCode);
        }
        Assert.Contains("error=no audio device could be opened\ndone=1", File.ReadAllText(Path.Combine(dir, "state.txt")));
        Assert.Equal(9, Run.Exe("SlyMeet.exe", "--dir \"" + dir + "\" --fake --data \"" + dir + "\"", out printed));
    }
}
