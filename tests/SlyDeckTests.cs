using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class SlyDeckTests
{
    // The Stream Deck app's part: a WebSocket server on 127.0.0.1 that starts SlyDeck.exe with the
    // port, and talks to it.
    sealed class Deck : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Process plugin;
        readonly WebSocket ws;

        public Deck(string slyPilot)
        {
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            plugin = Run.Start("SlyDeck.exe", "-port " + port + " -pluginUUID U1 -registerEvent registerPlugin -info {}",
                new Dictionary<string, string> { { "SLYDECK_SLYPILOT", slyPilot } });
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(30000), "SlyDeck did not connect");
            NetworkStream s = accept.Result.GetStream();
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)s.ReadByte());
            string key = Regex.Match(head.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
            string hash = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + hash + "\r\n\r\n");
            s.Write(ok, 0, ok.Length);
            ws = WebSocketProtocol.CreateFromStream(s, true, null, TimeSpan.FromSeconds(30));
        }

        public void Send(string ev, string action, string context, string settings = "{}")
        {
            byte[] b = Encoding.UTF8.GetBytes("{\"event\":\"" + ev + "\",\"action\":\"com.slypilot.deck." + action + "\",\"context\":\"" + context + "\",\"payload\":{\"settings\":" + settings + "}}");
            ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        // The plug-in's next message.
        public string Next()
        {
            var buf = new byte[65536];
            var r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
            Assert.True(r.Wait(10000), "SlyDeck sent nothing");
            return Encoding.UTF8.GetString(buf, 0, r.Result.Count);
        }

        public bool Running { get { return !plugin.HasExited; } }

        public void Dispose()
        {
            try { plugin.Kill(); } catch { }
            listener.Stop();
        }
    }

    [Fact]
    public void RegistersTitlesKeysAndSaysPhrasesThroughSlyCtl()
    {
        // SlyPilot's folder, with the SlyCtl.exe that SlyDeck hands phrases to: it keeps its arguments.
        string dir = Run.TempDir();
        File.WriteAllText(Path.Combine(dir, "SlyPilot.exe"), "");
        StandIn.Exe(Path.Combine(dir, "SlyCtl.exe"),
            "System.IO.File.WriteAllText(System.Guid.NewGuid() + \".said\", string.Join(\"|\", a)); return 0;");
        using (var deck = new Deck(Path.Combine(dir, "SlyPilot.exe")))
        {
            Assert.Equal("{\"event\":\"registerPlugin\",\"uuid\":\"U1\"}", deck.Next());
            // A desktop key shows nothing until SlyPilot has sent its state; a command key shows its phrase.
            deck.Send("willAppear", "desktop", "d2", "{\"n\":2}");
            deck.Send("willAppear", "command", "c1", "{\"phrase\":\"snap the window to the left half\"}");
            Assert.Equal("{\"event\":\"setTitle\",\"context\":\"c1\",\"payload\":{\"title\":\"snap the wind.\"}}", deck.Next());
            deck.Send("keyDown", "command", "c1", "{\"phrase\":\" snap the \\\"window\\\" left \"}");
            Assert.Equal("{\"event\":\"showOk\",\"context\":\"c1\"}", deck.Next());
            deck.Send("keyDown", "desktop", "d2", "{\"n\":2}");
            Assert.Equal("{\"event\":\"showOk\",\"context\":\"d2\"}", deck.Next());
        }
        string[] said = null;
        for (int i = 0; i < 100 && (said == null || said.Length < 2); i++, Thread.Sleep(100))
            said = Directory.GetFiles(dir, "*.said").Select(File.ReadAllText).OrderBy(t => t).ToArray();
        Assert.Equal(new[] { "/say|go to desktop 2", "/say|snap the window left" }, said);
    }

    // With no SlyPilot to hand a phrase to, nor its window for dictation, a key alerts; the plug-in
    // keeps running past its hello to the missing window.
    [Fact]
    public void AlertsWithoutSlyPilot()
    {
        using (var deck = new Deck(""))
        {
            deck.Next();
            deck.Send("keyDown", "next", "k1");
            Assert.Equal("{\"event\":\"showAlert\",\"context\":\"k1\"}", deck.Next());
            deck.Send("keyDown", "dictate", "k2");
            Assert.Equal("{\"event\":\"showAlert\",\"context\":\"k2\"}", deck.Next());
            deck.Send("keyUp", "dictate", "k2");
            Assert.Equal("{\"event\":\"showAlert\",\"context\":\"k2\"}", deck.Next());
            deck.Send("keyDown", "command", "k3", "{\"phrase\":\"  \"}");
            Assert.Equal("{\"event\":\"showAlert\",\"context\":\"k3\"}", deck.Next());
            Thread.Sleep(1000);
            Assert.True(deck.Running);
        }
    }

    [Fact]
    public void TestPrintsTheLookTable()
    {
        string output;
        Assert.Equal(0, Run.Exe("SlyDeck.exe", "test", out output));
        Assert.Equal("desktop 1 = [Mail] 0\ndesktop 2 = [Code and buil.] 1\ndesktop 3 = [Desktop 3] 0\ndesktop 9 = [Desktop 9] 0\n"
            + "next = [2 / 3] -1\nprevious = [2 / 3] -1\nmic = [Muted] 1\ndictate = [-] 1\ncommand = [-] -1\n"
            + "nextevent = [11:00/Standup with.] 1\nno mic = [No mic] 0\ndictate ready = 0\nno events = [No events] 0\n"
            + "no state = [-] -1\nphrase = [snap the wind.]\n", output);
        Assert.Equal(2, Run.Exe("SlyDeck.exe", "-port 1", out output));
    }
}
