using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

public class SlyHomeTests
{
    // SlyHome's standalone mode from just behind its licence gate: {"c":…} lines in, {"e":…}
    // lines out, driving the engine stand-in built beside it.
    sealed class Home : IDisposable
    {
        public readonly string Dir = Run.TempDir();
        public readonly Process P;
        readonly BlockingCollection<Dictionary<string, object>> events = new BlockingCollection<Dictionary<string, object>>();
        public Home()
        {
            P = Run.Start("Tests.exe", "SlyHome.exe Program Run --dir \"" + Dir + "\"", open: true);
            P.OutputDataReceived += (s, e) => { if (e.Data != null) events.Add(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(e.Data)); };
            P.BeginOutputReadLine();
            Next("ready");
        }
        public void Send(string line) { P.StandardInput.WriteLine(line); P.StandardInput.Flush(); }
        // The next event named e (any event for null; others before it are passed over), whose
        // fields hold what is given.
        public Dictionary<string, object> Next(string e, string key = null, object value = null)
        {
            Dictionary<string, object> ev;
            while (events.TryTake(out ev, 20000))
                if ((e == null || (string)ev["e"] == e) && (key == null || Equals(ev[key], value))) return ev;
            throw new TimeoutException("no " + e + " event");
        }
        public void Dispose() { try { P.Kill(); } catch { } }
    }

    const string Start = "{\"c\":\"start\",\"label\":\"Test home\",\"devices\":[{\"ep\":2,\"kind\":\"switch\",\"uid\":\"a1\",\"name\":\"Lamp\"},{\"ep\":3,\"kind\":\"level\",\"uid\":\"b2\",\"name\":\"Dimmer\"}]}";

    static string QrOf(string png)
    {
        using (var bmp = new Bitmap(png))
            // The picture holds the code alone: read it as a pure barcode, without searching for it.
            return new ZXing.BarcodeReader { Options = { PureBarcode = true } }.Decode(bmp).Text;
    }

    [Fact]
    public void StartsTheEngineAndPairsWithItsQrCode()
    {
        using (var h = new Home())
        {
            h.Send(Start);
            Assert.Equal(true, h.Next("net")["ok"]);
            h.Next("engine", "run", "running");
            var pair = h.Next("pair");
            Assert.Equal(false, pair["paired"]);
            Assert.Matches("^[0-9]{4}-[0-9]{3}-[0-9]{4}$", (string)pair["code"]);
            Assert.StartsWith("MT:", (string)pair["qr"]);
            Assert.Equal(pair["qr"], QrOf((string)pair["png"]));
            Assert.Contains("device=2|switch|a1|Lamp", File.ReadAllText(Path.Combine(h.Dir, "engine.cfg")));
            // The engine log keeps no secret.
            Assert.DoesNotContain((string)pair["code"], File.ReadAllText(Path.Combine(h.Dir, "engine.log")));

            h.Send("{\"c\":\"state\",\"ep\":2,\"on\":true}");
            Assert.Equal(true, h.Next("state", "ep", 2)["on"]);
            h.Send("{\"c\":\"level\",\"ep\":3,\"pct\":150}");
            Assert.Equal(100, h.Next("levelstate", "ep", 3)["pct"]);

            // A new passcode after reset: every pairing is forgotten.
            string ini = File.ReadAllText(Path.Combine(h.Dir, "home.ini"));
            h.Send("{\"c\":\"reset\"}");
            Assert.NotEqual(pair["code"], h.Next("pair")["code"]);
            Assert.NotEqual(ini, File.ReadAllText(Path.Combine(h.Dir, "home.ini")));

            h.Send("{\"c\":\"stop\"}");
            h.Next("engine", "run", "stopped");
            h.Send("{\"c\":\"status\"}");
            // One "stopped" only: the status's first event (net) is the next one after it.
            Assert.Equal("net", h.Next(null)["e"]);
            Assert.Equal("stopped", h.Next("engine")["run"]);
            Assert.Equal("Home Link is not running", Send(h, "{\"c\":\"state\",\"ep\":2,\"on\":true}"));
            h.Send("{\"c\":\"quit\"}");
            Assert.True(h.P.WaitForExit(10000));
            Assert.Equal(0, h.P.ExitCode);
        }
    }

    static string Send(Home h, string line) { h.Send(line); return (string)h.Next("error")["why"]; }

    [Fact]
    public void RestartsTheEngineAfterACrash()
    {
        using (var h = new Home())
        {
            h.Send(Start);
            h.Next("engine", "run", "running");
            // The engine is the process whose command line names this folder's engine.cfg.
            string cfg = Path.Combine(h.Dir, "engine.cfg");
            int pid = Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(n => n.All(char.IsDigit))
                .First(n => { try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains(cfg); } catch { return false; } }).Select(c => c).Aggregate(0, (a, c) => a * 10 + c - '0');
            Process.GetProcessById(pid).Kill();
            Assert.StartsWith("restarting after exit", (string)h.Next("engine", "run", "starting")["why"]);
            h.Next("engine", "run", "running");
            h.Next("pair");
        }
    }

    [Theory]
    [InlineData("hello", "not JSON")]
    [InlineData("{\"c\":\"dance\"}", "unknown command")]
    [InlineData("{\"c\":\"start\",\"devices\":[{\"ep\":1,\"kind\":\"switch\",\"uid\":\"a\",\"name\":\"b\"}]}", "device endpoint 1 is not allowed or twice")]
    [InlineData("{\"c\":\"start\",\"devices\":[{\"ep\":5,\"kind\":\"oven\",\"uid\":\"a\",\"name\":\"b\"}]}", "unknown device kind oven")]
    [InlineData("{\"c\":\"forget\",\"idx\":3}", "that app is not paired")]
    public void RefusesWhatItCannotDo(string line, string why)
    {
        using (var h = new Home())
            Assert.Equal(why, Send(h, line));
    }

    [Fact]
    public void LockedWithoutALicence()
    {
        string printed, dir = Run.TempDir();
        Assert.Equal(9, Run.Exe("SlyHome.exe", "--dir \"" + dir + "\" --data \"" + dir + "\"", out printed));
    }
}
