extern alias SlyRemote;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;
using Remote = SlyRemote::Server;
using Pairing = SlyRemote::Pairing;
using Scopes = SlyRemote::Scopes;
using Tls = SlyRemote::Tls;
using Util = SlyRemote::Util;
using WsConn = SlyRemote::WsConn;

// The phone remote, served on 127.0.0.1 from the code Main starts; the test is the phone.
public class SlyRemoteTests : IDisposable
{
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly string data = Run.TempDir();
    readonly Remote server;
    // One certificate for the class: making an RSA key takes a while.
    static readonly System.Security.Cryptography.X509Certificates.X509Certificate2 cert = Tls.LoadOrCreate(Run.TempDir(), Util.PrivateCandidates());

    public SlyRemoteTests()
    {
        server = new Remote { Port = Run.FreePort(), AllowSelf = true, DataDir = data };
        Pairing.Load(data);
        server.Start(cert);
    }

    public void Dispose() { server.Stop(); }

    static string B64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    static byte[] Hmac(byte[] key, string text) { using (var h = new HMACSHA256(key)) return h.ComputeHash(Encoding.UTF8.GetBytes(text)); }
    static Dictionary<string, object> Next(WsConn ws) { return json.Deserialize<Dictionary<string, object>>(ws.Read().Text); }
    static void Send(WsConn ws, params object[] kv) { ws.SendText(json.Serialize(Remote.Obj(kv))); }

    // What the page does: the upgrade, then "auth" with the HMAC over both nonces. The answer is
    // welcome or err; token is the device token a new phone works out.
    WsConn Phone(string dev, byte[] secret, out Dictionary<string, object> answer, out byte[] token, bool wrongProof = false)
    {
        var tcp = new TcpClient("127.0.0.1", server.Port);
        var ssl = new SslStream(tcp.GetStream(), false, (a, b, c, d) => true);
        ssl.AuthenticateAsClient("127.0.0.1", null, SslProtocols.Tls12, false);
        byte[] up = Encoding.ASCII.GetBytes("GET /ws HTTP/1.1\r\nHost: 127.0.0.1:" + server.Port + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
        ssl.Write(up, 0, up.Length);
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)ssl.ReadByte());
        Assert.StartsWith("HTTP/1.1 101", head.ToString());
        Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", head.ToString());
        var ws = new WsConn(ssl);
        string sn = (string)Next(ws)["sn"], cn = B64Url(Guid.NewGuid().ToByteArray());
        Send(ws, "t", "auth", "v", 1, "dev", dev, "cn", cn, "mac", B64Url(Hmac(wrongProof ? new byte[32] : secret, "c|" + sn + "|" + cn)));
        answer = Next(ws);
        token = Hmac(secret, "token|" + sn + "|" + cn);
        if ((string)answer["t"] == "welcome") Assert.Equal(B64Url(Hmac(secret, "s|" + cn + "|" + sn)), answer["mac"]);
        return ws;
    }

    WsConn Paired(out string dev)
    {
        Dictionary<string, object> w; byte[] token;
        var ws = Phone("new", Pairing.NewSecret("full"), out w, out token);
        dev = (string)w["dev"];
        // The server counts the session just after its welcome.
        for (int i = 0; i < 200 && server.Connected == 0; i++) Thread.Sleep(10);
        return ws;
    }

    [Fact]
    public void PairsWithTheOpenSecretAndComesBackWithItsToken()
    {
        Dictionary<string, object> w; byte[] token;
        byte[] secret = Pairing.NewSecret("full");
        Phone("new", secret, out w, out token);
        Assert.Equal("welcome", w["t"]);
        Assert.Equal(true, w["new"]);
        Assert.Equal(Scopes.All, ((ArrayList)w["scopes"]).Cast<string>().ToArray());
        string dev = (string)w["dev"];

        // The secret pairs one phone only.
        Phone("new", secret, out w, out token);
        Assert.Equal("pairing closed", w["code"]);

        // As after a restart: the device is read back from the data folder, and a wrong HMAC is
        // refused as one.
        Pairing.Load(data);
        Phone(dev, token, out w, out token, wrongProof: true);
        Assert.Equal("bad proof", w["code"]);
    }

    [Fact]
    public void ReconnectsWithTheTokenUntilRevoked()
    {
        Dictionary<string, object> w; byte[] token;
        Phone("new", Pairing.NewSecret("text,voice"), out w, out token);
        string dev = (string)w["dev"];
        Phone(dev, token, out w, out token);
        Assert.Equal("welcome", w["t"]);
        Assert.Equal(false, w["new"]);
        Assert.Equal(new[] { "text", "voice" }, ((ArrayList)w["scopes"]).Cast<string>().ToArray());

        server.HandleCommand(Remote.Obj("c", "device.revoke", "id", dev));
        byte[] t2;
        Phone(dev, token, out w, out t2);
        Assert.Equal("unknown device", w["code"]);
    }

    [Fact]
    public void TextWithoutAHostIsKeptAndAcknowledged()
    {
        string dev;
        var ws = Paired(out dev);
        Send(ws, "t", "text", "id", 3, "s", "héllo");
        var ok = Next(ws);
        Assert.Equal("ok", ok["t"]);
        Assert.Equal(5, ok["chars"]);
        Assert.Equal("héllo", File.ReadAllText(Path.Combine(data, "last_text.txt")));
    }

    [Fact]
    public void UploadsAFileInChunks()
    {
        string dev;
        var ws = Paired(out dev);
        Send(ws, "t", "file.begin", "id", 7, "name", "a.txt", "size", 5);
        Assert.Equal("ok", Next(ws)["t"]);
        ws.SendBinary(new byte[] { 3, (byte)'h', (byte)'e' });
        ws.SendBinary(new byte[] { 3, (byte)'l', (byte)'l', (byte)'o' });
        Send(ws, "t", "file.end", "id", 8);
        var ok = Next(ws);
        Assert.Equal("ok", ok["t"]);
        Assert.Equal(8, ok["re"]);
        Assert.Equal("hello", File.ReadAllText(Directory.GetFiles(Path.Combine(data, "incoming")).Single()));
    }

    [Fact]
    public void SendsAFileOutInChunks()
    {
        string dev;
        var ws = Paired(out dev);
        string path = Path.Combine(data, "big.bin");
        File.WriteAllBytes(path, Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray());
        server.HandleCommand(Remote.Obj("c", "sendfile", "dev", dev, "path", path, "name", "big.bin", "id", 4));
        var head = Next(ws);
        Assert.Equal("file.out", head["t"]);
        Assert.Equal(300000, head["size"]);
        var got = new MemoryStream();
        SlyRemote::WsMessage m;
        while ((m = ws.Read()).Binary) { Assert.Equal(5, m.Data[0]); got.Write(m.Data, 1, m.Data.Length - 1); }
        var end = json.Deserialize<Dictionary<string, object>>(m.Text);
        Assert.Equal("file.out.end", end["t"]);
        Assert.False(end.ContainsKey("err"));
        Assert.Equal(File.ReadAllBytes(path), got.ToArray());
    }

    [Fact]
    public void VoiceIsSavedAsWav()
    {
        string dev;
        var ws = Paired(out dev);
        Send(ws, "t", "voice.begin", "mode", "command");
        for (int i = 0; i < 3; i++) { var frame = new byte[3201]; frame[0] = 1; ws.SendBinary(frame); }
        Send(ws, "t", "voice.end");
        var saved = Next(ws);
        Assert.Equal("voice.saved", saved["t"]);
        Assert.Equal(9600, saved["bytes"]);
        Assert.Equal(300, saved["ms"]);
        byte[] wav = File.ReadAllBytes(Path.Combine(data, "audio", (string)saved["file"]));
        Assert.Equal(44 + 9600, wav.Length);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
    }

    [Fact]
    public void DeviceSetNarrowsTheScopesOfALiveSession()
    {
        string dev;
        var ws = Paired(out dev);
        server.HandleCommand(Remote.Obj("c", "device.set", "id", dev, "scopes", new ArrayList { "pointer", "nonsense" }));
        var sc = Next(ws);
        Assert.Equal("scopes", sc["t"]);
        Assert.Equal(new[] { "pointer" }, ((ArrayList)sc["scopes"]).Cast<string>().ToArray());
        Send(ws, "t", "text", "id", 9, "s", "x");
        var err = Next(ws);
        Assert.Equal("scope", err["code"]);
        Assert.Equal("text", err["scope"]);
    }

    [Fact]
    public void PairOpenOnlyNamesAPrivateAddressOfThisPc()
    {
        server.HandleCommand(Remote.Obj("c", "pair.open", "ip", "127.0.0.1"));
        Assert.False(Pairing.HasOpenSecret());
        Assert.False(File.Exists(Path.Combine(data, "qr.png")));
    }

    [Fact]
    public void TheExeServesThePageOverHttps()
    {
        int port = Run.FreePort();
        var p = Run.Start("Tests.exe", "SlyRemote.exe Program Serve --data \"" + Run.TempDir() + "\" --port " + port + " --self");
        try
        {
            string page = null;
            for (int i = 0; i < 100 && page == null; i++)
            {
                try { page = Get(port, "/"); } catch (Exception) { Thread.Sleep(100); }
            }
            Assert.StartsWith("HTTP/1.1 200", page);
            Assert.Contains("<script src=\"app.js\"", page);
            Assert.StartsWith("HTTP/1.1 200", Get(port, "/app.js"));
            Assert.StartsWith("HTTP/1.1 404", Get(port, "/nothing.js"));
        }
        finally { p.Kill(); }
    }

    [Fact]
    public void ANormalStartIsRefusedByTheLicenceGate()
    {
        string dir = Run.TempDir(), o;
        Assert.Equal(9, Run.Exe("SlyRemote.exe", "--data \"" + dir + "\" --port " + Run.FreePort() + " --self", out o));
        Assert.Contains("gate: SlyRemote not started", File.ReadAllText(Path.Combine(dir, "logs", "pro.log")));
    }

    [Fact]
    public void TheCertificateIsKeptUntilAnAddressIsMissingFromIt()
    {
        string dir = Run.TempDir();
        var one = new List<System.Net.IPAddress> { System.Net.IPAddress.Parse("10.1.2.3") };
        string first = Tls.LoadOrCreate(dir, one).Thumbprint;
        Assert.Equal(first, Tls.LoadOrCreate(dir, one).Thumbprint);
        one.Add(System.Net.IPAddress.Parse("192.168.9.9"));
        Assert.NotEqual(first, Tls.LoadOrCreate(dir, one).Thumbprint);
    }

    static string Get(int port, string path)
    {
        using (var tcp = new TcpClient("127.0.0.1", port))
        using (var ssl = new SslStream(tcp.GetStream(), false, (a, b, c, d) => true))
        {
            ssl.AuthenticateAsClient("127.0.0.1", null, SslProtocols.Tls12, false);
            byte[] r = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\n\r\n");
            ssl.Write(r, 0, r.Length);
            return new StreamReader(ssl).ReadToEnd();
        }
    }

    static byte[] Frame(byte[] payload, byte[] mask)
    {
        var f = new MemoryStream();
        f.WriteByte(0x82);
        int n = payload.Length, m = mask != null ? 0x80 : 0;
        if (n < 126) f.WriteByte((byte)(m | n));
        else if (n < 65536) { f.WriteByte((byte)(m | 126)); f.WriteByte((byte)(n >> 8)); f.WriteByte((byte)n); }
        else { f.WriteByte((byte)(m | 127)); for (int i = 7; i >= 0; i--) f.WriteByte((byte)((long)n >> (8 * i))); }
        if (mask != null) f.Write(mask, 0, 4);
        for (int i = 0; i < n; i++) f.WriteByte(mask != null ? (byte)(payload[i] ^ mask[i & 3]) : payload[i]);
        return f.ToArray();
    }

    // Frames as a browser sends them (masked) and as the server sends them, in all three length
    // forms: 7 bits, 16 bits (126) and 64 bits (127).
    [Theory]
    [InlineData(5)]
    [InlineData(300)]
    [InlineData(70000)]
    public void WsConnFramesEveryLength(int length)
    {
        byte[] payload = Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();
        var read = new WsConn(new MemoryStream(Frame(payload, new byte[] { 0x12, 0x34, 0x56, 0x78 }))).Read();
        Assert.True(read.Binary);
        Assert.Equal(payload, read.Data);
        var sent = new MemoryStream();
        new WsConn(sent).SendBinary(payload);
        Assert.Equal(Frame(payload, null), sent.ToArray());
    }
}
