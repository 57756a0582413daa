using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

public class SlyHookTests
{
    const string Secret = "0123456789abcdef-secret";

    // SlyHook.exe serve on a free loopback port, with no SlyPilot window to hand hooks to.
    sealed class Server : IDisposable
    {
        public readonly int Port = Run.FreePort();
        readonly Process p;
        public Server(string parent = "")
        {
            p = Run.Start("SlyHook.exe", "serve --port " + Port + " --notify 0" + parent,
                new Dictionary<string, string> { { "SLY_HOOK_SECRET", Secret }, { "SLY_HOOK_TOKEN", "tk" } });
            for (int i = 0; i < 100; i++) { try { using (new TcpClient("127.0.0.1", Port)) return; } catch (SocketException) { Thread.Sleep(100); } }
        }
        public bool Exited(int ms) { return p.WaitForExit(ms); }
        public void Dispose() { try { p.Kill(); } catch { } }

        // One raw request; the status code of the answer.
        public int Send(string head, string body = "")
        {
            using (var c = new TcpClient("127.0.0.1", Port))
            {
                byte[] b = Encoding.UTF8.GetBytes(head + "\r\n\r\n" + body);
                c.GetStream().Write(b, 0, b.Length);
                string answer = new System.IO.StreamReader(c.GetStream()).ReadToEnd();
                return int.Parse(answer.Split(' ')[1]);
            }
        }
        public int Post(string secretHeader, string body)
        {
            return Send("POST /hook/Build-Done HTTP/1.1\r\nHost: x\r\n" + secretHeader + "Content-Length: " + Encoding.UTF8.GetByteCount(body), body);
        }
    }

    [Fact]
    public void ServeChecksTheSecretTheSizeAndTheAddress()
    {
        using (var s = new Server())
        {
            // Past every check, the hook goes to SlyPilot's window: with --notify 0 there is none.
            Assert.Equal(503, s.Post("X-SlyPilot-Secret: " + Secret + "\r\n", "{\"text\":\"done\"}"));
            Assert.Equal(503, s.Send("POST /hook/x?key=" + Secret + " HTTP/1.1\r\nContent-Length: 0"));
            Assert.Equal(401, s.Post("", "{\"text\":\"done\"}"));
            Assert.Equal(401, s.Post("Authorization: Bearer wrong\r\n", "x"));
            Assert.Equal(413, s.Send("POST /hook/x HTTP/1.1\r\nX-SlyPilot-Secret: " + Secret + "\r\nContent-Length: 5000"));
            Assert.Equal(404, s.Send("POST /other HTTP/1.1"));
            Assert.Equal(405, s.Send("GET /hook/x HTTP/1.1"));
            Assert.Equal(400, s.Send("hello"));
        }
    }

    [Fact]
    public void ServeLimitsCallsAndBansWrongSecrets()
    {
        using (var s = new Server())
        {
            for (int i = 0; i < 4; i++) Assert.Equal(401, s.Post("X-SlyPilot-Secret: nope\r\n", "x"));
            Assert.Equal(401, s.Post("X-SlyPilot-Secret: nope\r\n", "x"));
            // The fifth wrong secret banned the address: even the right one waits a minute.
            Assert.Equal(429, s.Post("X-SlyPilot-Secret: " + Secret + "\r\n", "x"));
        }
        using (var s = new Server())
        {
            int[] codes = Enumerable.Range(0, 31).Select(i => s.Send("GET /hook/x HTTP/1.1")).ToArray();
            Assert.All(codes.Take(30), c => Assert.Equal(405, c));
            Assert.Equal(429, codes[30]);
        }
    }

    [Fact]
    public void ServeEndsWithItsParent()
    {
        // A sleeping process stands in for SlyPilot.
        var sleeper = Run.Parent();
        using (var s = new Server(" --parent " + sleeper.Id))
        {
            Assert.False(s.Exited(500));
            Run.End(sleeper);
            Assert.True(s.Exited(5000));
        }
    }

    [Fact]
    public void PostSendsTheHookAndReportsTheStatus()
    {
        using (var srv = new RawServer("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"))
        {
            string printed;
            var env = new Dictionary<string, string> { { "SLY_HOOK_URL", srv.Url + "in" }, { "SLY_HOOK_NAME", "build" }, { "SLY_HOOK_TEXT", "say \"hi\"" } };
            Assert.Equal(0, Run.Exe("SlyHook.exe", "post", out printed, env));
            Assert.Equal("status 200", printed.Trim());
            Assert.EndsWith("{\"from\":\"SlyPilot\",\"hook\":\"build\",\"text\":\"say \\\"hi\\\"\"}", srv.Requests.Single());
        }
        using (var s = new Server())
        {
            string printed;
            // SlyHook's own receiver wants a secret that post does not send.
            var env = new Dictionary<string, string> { { "SLY_HOOK_URL", "http://127.0.0.1:" + s.Port + "/hook/x" }, { "SLY_HOOK_NAME", "x" }, { "SLY_HOOK_TEXT", "t" } };
            Assert.Equal(1, Run.Exe("SlyHook.exe", "post", out printed, env));
            Assert.Equal("status 401", printed.Trim());
        }
        string none;
        Assert.Equal(2, Run.Exe("SlyHook.exe", "post", out none, new Dictionary<string, string> { { "SLY_HOOK_URL", "ftp://x/" } }));
        Assert.Equal(2, Run.Exe("SlyHook.exe", "post", out none, new Dictionary<string, string> { { "SLY_HOOK_URL", "http://127.0.0.1:" + Run.FreePort() + "/" } }));
    }

    [Fact]
    public void SelfTestAnswers()
    {
        string printed;
        Assert.Equal(0, Run.Exe("SlyHook.exe", "test", out printed));
        Assert.Contains("private 172.32.0.1 = 0", printed);
        Assert.Contains("secret same=1 other=0 short=0 empty=0", printed);
        Assert.Contains("head POST /hook/Build-Done name=build-done secret=zz key=s x", printed);
        Assert.Contains("data Build 42 \"ok\"  done | plain text line |  | 500", printed);
    }
}
