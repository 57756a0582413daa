/*
 * Runs a TLS-only HTTP and WebSocket server through which paired phones on the private network
 * move this PC's pointer and exchange text, audio, files and screen pictures with it. AcceptLoop
 * admits connections under per-address and total caps and gives each its own thread. On that
 * thread HandleCore checks the address, Host and method, then either serves an embedded web file
 * or upgrades to a WebSocket. RunSocket authenticates the phone with an HMAC challenge, keeps one
 * Session per device, and dispatches its frames until it goes quiet or closes. HandleCommand takes
 * orders from the host Link and reaches live sessions through the sessions list, which every
 * access locks; results go back to the host through Event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

class Server
{
	public int Port;
	public bool AllowSelf;
	public string DataDir;
	public HostLink Link;
	X509Certificate2 cert;
	TcpListener listener;
	/// <summary>
	/// Set by Stop and read by the accept thread, so it is volatile.
	/// </summary>
	volatile bool stop;
	List<IPAddress> locals;
	readonly JavaScriptSerializer json = new JavaScriptSerializer();
	/// <summary>
	/// Live sessions, at most one per device id; every read or write of the list takes its lock.
	/// </summary>
	readonly List<Session> sessions = new List<Session>();
	/// <summary>
	/// Handshake failure counts per remote address, shared by all Server instances and cleared by a
	/// successful sign-in.
	/// </summary>
	static readonly Dictionary<string, int> failures = new Dictionary<string, int>();
	/// <summary>
	/// Most messages accepted from one phone in a window of at least one second before its socket
	/// is closed.
	/// </summary>
	public int RateLimit = 240;
	public long TotalConnections;
	/// <summary>
	/// Cap on one file in either direction: 209715200 bytes (200 × 1024 × 1024).
	/// </summary>
	public const long MaxFileBytes = 209715200;
	/// <summary>
	/// Payload bytes per outgoing file packet, not counting the one-byte tag.
	/// </summary>
	const int OutChunk = 131072;
	/// <summary>
	/// Audio buffer cap: at 32000 bytes per second (see SaveWav) this is 120 seconds of recording.
	/// </summary>
	const long PCM_LIMIT = 3840000;
	public int Connected { get { lock (sessions) return sessions.Count; } }

	/// <summary>
	/// Per-connection state of one signed-in phone: its device, socket, voice buffer, the upload in
	/// progress and the queue of files to send to it.
	/// </summary>
	class Session
	{
		public Device Dev;
		public WsConn Ws;
		public MemoryStream Audio;
		public long AudioFrames;
		public FileStream File;
		public string FilePath;
		public string FileName;
		public string FileId;
		public long FileBytes;
		public long FileSize;
		public bool Sending;
		/// <summary>
		/// Set when the connection ends so the sender thread stops between packets.
		/// </summary>
		public volatile bool Gone;
		public string VoiceMode = "dictate";
		public readonly Queue<OutFile> Out = new Queue<OutFile>();
	}

	class OutFile
	{
		public string Path;
		public string Name;
		public double Id;
	}

	/// <summary>
	/// Binds the first free port from the list, starting with the configured one, then starts the
	/// accept thread; Port is updated to the port actually bound.
	/// </summary>
	public void Start(X509Certificate2 c)
	{
		cert = c;
		locals = Util.LocalAddresses(true);
		int want = Port;
		int[] candidates = { want, 38410, 38420, 38430, 39110, 41110 };
		for (int i = 0; i < candidates.Length; i++)
		{
			// Skips a later entry equal to the wanted port, since that port has already been
			// tried.
			if (i > 0 && candidates[i] == want) continue;
			try
			{
				listener = new TcpListener(IPAddress.Any, candidates[i]);
				listener.Start(16);
				Port = candidates[i];
				if (Port != want) Util.Log("port " + want + " is refused (another program, or a block Windows keeps for its virtual networks): using " + Port);
				break;
			}
			catch (SocketException)
			{
				listener = null;
				// Only when every candidate fails does the SocketException reach the caller.
				if (i == candidates.Length - 1) throw;
			}
		}
		new Thread(AcceptLoop) { IsBackground = true }.Start();
		Util.Log("listening on port " + Port);
	}
	public void Stop()
	{
		// Setting stop before stopping the listener lets the accept thread treat the resulting
		// exception as the end rather than retrying.
		stop = true;
		try { listener.Stop(); } catch { }
		lock (sessions) foreach (var s in sessions) try { s.Ws.Close(1001); } catch { }
	}
	/// <summary>
	/// Affects only handshakes made after the call; the local address list is refreshed along with
	/// it.
	/// </summary>
	public void SetCertificate(X509Certificate2 c) { cert = c; locals = Util.LocalAddresses(true); }

	/// <summary>
	/// Admits a connection only while its address has fewer than MaxPerIp open and the total is
	/// under MaxTotal; the count is taken here and released by Handle or, if the thread cannot
	/// start, right away.
	/// </summary>
	void AcceptLoop()
	{
		while (!stop)
		{
			TcpClient c = null;
			try { c = listener.AcceptTcpClient(); }
			catch { if (stop) break; continue; }
			string ipKey = "?";
			try { ipKey = ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString(); } catch { }
			bool admit;
			lock (openByIp)
			{
				int n; openByIp.TryGetValue(ipKey, out n);
				admit = n < MaxPerIp && openTotal < MaxTotal;
				if (admit) { openByIp[ipKey] = n + 1; openTotal++; }
			}
			if (!admit) { try { c.Close(); } catch { } continue; }
			var worker = new Thread(() => Handle(c, ipKey));
			worker.IsBackground = true;
			try { worker.Start(); }
			catch { Uncount(ipKey); try { c.Close(); } catch { } }
		}
	}

	/// <summary>
	/// An IPv4-mapped IPv6 address is turned into plain IPv4 first so the comparisons below match.
	/// Loopback and this PC's own addresses pass only with AllowSelf; anything else must pass
	/// Util.IsPrivate.
	/// </summary>
	bool AllowedRemote(IPAddress ip)
	{
		if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
		if (AllowSelf && IPAddress.IsLoopback(ip)) return true;
		foreach (var l in locals) if (l.Equals(ip)) return AllowSelf;
		return Util.IsPrivate(ip);
	}

	bool HostOk(string host)
	{
		if (host == null) return false;
		int colon = host.LastIndexOf(':');
		if (colon < 0) return false;
		int p;
		if (!int.TryParse(host.Substring(colon + 1), out p) || p != Port) return false;
		string h = host.Substring(0, colon);
		if (h == "localhost") return AllowSelf;
		IPAddress a;
		if (!IPAddress.TryParse(h, out a)) return false;
		foreach (var l in Util.LocalAddresses(true)) if (l.Equals(a)) return true;
		return false;
	}

	public const int MaxPerIp = 12;
	public const int MaxTotal = 64;
	/// <summary>
	/// Open connections per remote address; static and guarded by its own lock together with
	/// openTotal.
	/// </summary>
	static readonly Dictionary<string, int> openByIp = new Dictionary<string, int>();
	static int openTotal = 0;

	static void Uncount(string ipKey)
	{
		lock (openByIp)
		{
			int n;
			if (openByIp.TryGetValue(ipKey, out n))
			{
				// The entry is removed at one so the dictionary does not keep addresses with zero
				// connections.
				if (n <= 1) openByIp.Remove(ipKey);
				else openByIp[ipKey] = n - 1;
			}
			openTotal--;
		}
	}

	static int handled;
	/// <summary>
	/// The finally always returns the admission slot, whatever HandleCore does. Every MaxTotal-th
	/// finished connection (64, 128, ...) also forces a garbage collection.
	/// </summary>
	void Handle(TcpClient c, string ipKey)
	{
		try { HandleCore(c); }
		finally { Uncount(ipKey); if (Interlocked.Increment(ref handled) % MaxTotal == 0) GC.Collect(); }
	}

	void HandleCore(TcpClient c)
	{
		IPAddress remote = IPAddress.None;
		SslStream ssl = null;
		try
		{
			remote = ((IPEndPoint)c.Client.RemoteEndPoint).Address;
			// The address check comes before TLS so refused peers cost no handshake.
			if (!AllowedRemote(remote)) { Util.Log("refused a connection from outside the private network or from this PC"); c.Close(); return; }
			c.NoDelay = true;
			c.ReceiveTimeout = 8000; c.SendTimeout = 8000;
			ssl = new SslStream(c.GetStream(), false);
			ssl.ReadTimeout = 8000; ssl.WriteTimeout = 8000;
			// TLS 1.2 only, with no client certificate; the socket and stream time out after 8 s
			// of no progress.
			ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
			string method, path;
			var hdr = new Dictionary<string, string>();
			if (!ReadRequest(ssl, out method, out path, hdr)) { c.Close(); return; }

			string host;
			hdr.TryGetValue("host", out host);
			if (!HostOk(host)) { Respond(ssl, 400, "text/plain", Encoding.ASCII.GetBytes("bad host")); c.Close(); return; }

			// Only GET gets through; query and fragment are cut from the path before it is
			// matched.
			if (method != "GET") { Respond(ssl, 405, "text/plain", Encoding.ASCII.GetBytes("no")); c.Close(); return; }
			int q = path.IndexOf('?'); if (q >= 0) path = path.Substring(0, q);
			int h = path.IndexOf('#'); if (h >= 0) path = path.Substring(0, h);

			string up;
			hdr.TryGetValue("upgrade", out up);
			if (path == "/ws" && up != null && up.ToLowerInvariant() == "websocket")
			{
				string origin;
				if (hdr.TryGetValue("origin", out origin) && origin != "https://" + host) { Respond(ssl, 403, "text/plain", Encoding.ASCII.GetBytes("bad origin")); c.Close(); return; }
				string k;
				hdr.TryGetValue("sec-websocket-key", out k);
				if (k == null) { Respond(ssl, 400, "text/plain", Encoding.ASCII.GetBytes("no key")); c.Close(); return; }
				string resp = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + WsConn.AcceptKey(k) + "\r\n\r\n";
				var rb = Encoding.ASCII.GetBytes(resp);
				ssl.Write(rb, 0, rb.Length); ssl.Flush();
				// TotalConnections counts WebSocket upgrades only, not page fetches.
				Interlocked.Increment(ref TotalConnections);
				RunSocket(ssl, remote);
				c.Close();
				return;
			}
			Serve(ssl, path);
			c.Close();
		}
		catch (Exception e)
		{
			// The exception text is logged only when it is shorter than 100 characters.
			Util.Log("connection ended: " + e.GetType().Name + (e.Message.Length < 100 ? " " + e.Message : ""));
			try { c.Close(); } catch { }
		}
		finally
		{
			if (ssl != null) try { ssl.Dispose(); } catch { }
			try { c.Close(); } catch { }
		}
	}

	/// <summary>
	/// Reads one byte at a time until CR LF CR LF, tracked as state 0 to 4; any other byte resets
	/// the state to 0. It gives up after 8192 bytes, a closed stream or 15 s, measured between
	/// reads. Header names are lowercased, a repeated name keeps its last value, and lines without
	/// a name before the colon are skipped.
	/// </summary>
	static bool ReadRequest(Stream s, out string method, out string path, Dictionary<string, string> hdr)
	{
		method = path = null;
		MemoryStream ms = new MemoryStream();
		byte[] one = new byte[1];
		int state = 0;
		var timer = System.Diagnostics.Stopwatch.StartNew();
		while (ms.Length < 8192)
		{
			if (timer.ElapsedMilliseconds > 15000) return false;
			if (s.Read(one, 0, 1) <= 0) return false;
			ms.WriteByte(one[0]);
			if (one[0] == '\r' && (state == 0 || state == 2)) { state++; continue; }
			if (one[0] == '\n' && (state == 1 || state == 3)) { state++; if (state == 4) break; continue; }
			state = 0;
		}
		if (state != 4) return false;
		string all = Encoding.ASCII.GetString(ms.ToArray());
		string[] lines = all.Split(new[] { "\r\n" }, StringSplitOptions.None);
		string[] first = lines[0].Split(' ');
		// The request line needs method, path and version separated by spaces.
		if (first.Length < 3) return false;
		method = first[0]; path = first[1];
		for (int i = 1; i < lines.Length; i++)
		{
			int c = lines[i].IndexOf(':');
			if (c <= 0) continue;
			hdr[lines[i].Substring(0, c).Trim().ToLowerInvariant()] = lines[i].Substring(c + 1).Trim();
		}
		return true;
	}

	static void Respond(Stream s, int code, string type, byte[] body)
	{
		// Only 400, 403, 404 and 200 have their own reason; every other code, as used here for
		// 405, is labelled Method Not Allowed.
		string reason = code == 404 ? "Not Found" : code == 403 ? "Forbidden" : code == 400 ? "Bad Request" : code == 200 ? "OK" : "Method Not Allowed";
		string h = "HTTP/1.1 " + code + " " + reason + "\r\n" +
			"Content-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\n" +
			"Cache-Control: no-store\r\n" +
			"X-Content-Type-Options: nosniff\r\n" +
			"Referrer-Policy: no-referrer\r\n" +
			"Cross-Origin-Opener-Policy: same-origin\r\n" +
			"Cross-Origin-Resource-Policy: same-origin\r\n" +
			"Permissions-Policy: microphone=(self), camera=(), geolocation=(), payment=(), usb=(), serial=(), bluetooth=()\r\n" +
			"Content-Security-Policy: default-src 'self'; connect-src 'self' wss:; style-src 'self'; img-src 'self' data:; media-src 'self'; frame-ancestors 'none'\r\n" +
			"Connection: close\r\n\r\n";
		byte[] hb = Encoding.ASCII.GetBytes(h);
		s.Write(hb, 0, hb.Length); s.Write(body, 0, body.Length); s.Flush();
	}

	/// <summary>
	/// Maps "/" to index.html and any other path to an embedded resource "web." plus the name.
	/// Names containing a slash or ".." are refused, so only flat resource names can be reached.
	/// </summary>
	static void Serve(Stream s, string path)
	{
		string name = path == "/" ? "index.html" : path.TrimStart('/');
		if (name.IndexOf('/') >= 0 || name.IndexOf("..") >= 0) { Respond(s, 404, "text/plain", Encoding.ASCII.GetBytes("not found")); return; }
		using (var m = Assembly.GetExecutingAssembly().GetManifestResourceStream("web." + name))
		{
			if (m == null) { Respond(s, 404, "text/plain", Encoding.ASCII.GetBytes("not found")); return; }
			MemoryStream ms = new MemoryStream();
			m.CopyTo(ms);
			string type = name.EndsWith(".html") ? "text/html; charset=utf-8" : name.EndsWith(".js") ? "text/javascript; charset=utf-8" : name.EndsWith(".css") ? "text/css; charset=utf-8" : "application/octet-stream";
			Respond(s, 200, type, ms.ToArray());
		}
	}

	static string Str(Dictionary<string, object> o, string k) { object v; return o.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }
	/// <summary>
	/// Missing, null or unparsable values give 0; parsing uses the invariant culture so "1.5" reads
	/// the same on every system locale.
	/// </summary>
	static double Num(Dictionary<string, object> o, string k) { object v; double d; return o.TryGetValue(k, out v) && v != null && double.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0; }
	/// <summary>
	/// Builds a dictionary from alternating key and value arguments; an odd last argument is
	/// ignored and a repeated key keeps its last value.
	/// </summary>
	public static Dictionary<string, object> Obj(params object[] kv)
	{
		var d = new Dictionary<string, object>();
		for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
		return d;
	}
	string Msg(params object[] kv) { return json.Serialize(Obj(kv)); }
	/// <summary>
	/// Link is copied to a local first so a concurrent change cannot null it between the check and
	/// the call.
	/// </summary>
	void Event(params object[] kv) { var l = Link; if (l != null) l.Send(Obj(kv)); }

	/// <summary>
	/// Drops control characters and keeps at most 40 others before trimming; an empty result
	/// becomes "Phone".
	/// </summary>
	static string CleanName(string n)
	{
		StringBuilder b = new StringBuilder();
		foreach (char ch in n) { if (!char.IsControl(ch) && b.Length < 40) b.Append(ch); }
		string s = b.ToString().Trim();
		return s.Length == 0 ? "Phone" : s;
	}

	/// <summary>
	/// Each failure from an address raises the delay before the error reply by 400 ms, capped at
	/// five steps: 400, 800, up to 2000 ms.
	/// </summary>
	void Fail(WsConn ws, IPAddress remote, string why)
	{
		string ip = remote.ToString();
		int n;
		lock (failures) { failures.TryGetValue(ip, out n); n = n + 1; failures[ip] = n; }
		Util.Log("handshake refused (" + why + "), failures from this address: " + n);
		Thread.Sleep(Math.Min(n, 5) * 400);
		ws.SendText(Msg("t", "err", "code", why));
		ws.Close(1008);
	}

	void RunSocket(SslStream ssl, IPAddress remote)
	{
		var ws = new WsConn(ssl);
		// Ends the message loop after 6 s without a frame, which the loop treats as the phone
		// leaving.
		ssl.ReadTimeout = 6000;
		Session s = null;
		int sCount = 0;
		DateTime sLast = DateTime.Now;

		try
		{
			byte[] serverNonce = Util.Random(16);
			string serverNonceB64 = Util.B64Url(serverNonce);
			// The server nonce is fresh for each connection, so a proof computed for one session
			// cannot be used in another.
			ws.SendText(Msg("t", "hello", "v", 1, "pc", Environment.MachineName, "sn", serverNonceB64));

			var first = ws.Read();
			if (first == null || first.Binary) return;
			var o = json.Deserialize<Dictionary<string, object>>(first.Text);
			if (Str(o, "t") != "auth" || Str(o, "v") != "1") { Fail(ws, remote, "protocol"); return; }
			string devId = Str(o, "dev"), clientNonce = Str(o, "cn"), mac = Str(o, "mac");
			// The client nonce must be 16 to 64 characters; its content is only fed into the
			// HMACs.
			if (clientNonce.Length < 16 || clientNonce.Length > 64) { Fail(ws, remote, "protocol"); return; }

			bool isNew = devId == "new";
			byte[] secret = null;
			Device dev = null;
			if (isNew)
			{
				secret = Pairing.CurrentSecret();
				if (secret == null) { Fail(ws, remote, "pairing closed"); return; }
			}
			else
			{
				dev = Pairing.Find(devId);
				if (dev == null) { Fail(ws, remote, "unknown device"); return; }
				if (dev.Expired()) { Fail(ws, remote, "expired"); return; }
				secret = dev.Token;
			}
			// The client proves it holds the secret (the pairing secret for a new phone, the
			// device token otherwise) by an HMAC over both nonces.
			string proof = Util.Hmac(secret, "c|" + serverNonceB64 + "|" + clientNonce);
			if (!Util.SameText(proof, mac)) { Fail(ws, remote, "bad proof"); return; }

			if (isNew)
			{
				byte[] tok;
				// The new device token is derived from the pairing secret and both nonces and is
				// never sent in any message.
				using (var hm = new HMACSHA256(secret)) tok = hm.ComputeHash(Encoding.UTF8.GetBytes("token|" + serverNonceB64 + "|" + clientNonce));
				devId = Util.Hex(Util.Random(8));
				dev = Pairing.Add(devId, tok, Scopes.Preset(Pairing.CurrentPreset()));
				Util.Log("paired a new phone (device " + devId + ")");
				Event("e", "paired", "dev", devId, "name", dev.Name);
			}
			// A successful sign-in clears this address's failure count, so its next failure waits
			// only 400 ms.
			lock (failures) failures.Remove(remote.ToString());

			// The server's own proof uses prefix "s" and reverses the nonce order, so it differs
			// from the client's proof over the same values.
			ws.SendText(Msg("t", "welcome", "dev", devId, "new", isNew, "name", dev.Name,
				"scopes", ArrayListOf(dev.Scopes), "mac", Util.Hmac(secret, "s|" + clientNonce + "|" + serverNonceB64)));

			dev.LastSeen = DateTime.Now;
			// Phones come and go by waking up, and a phone that was walked away from still
			// holds its old connection until the operating system gives up on it: one person
			// can be nine sockets over, and the counter says nine. One device has one
			// connection, so a sign-in ends whatever that device had before it.
			s = new Session { Dev = dev, Ws = ws };
			// Checking and adding under one lock keeps a second sign-in of the same device from
			// slipping in between.
			lock (sessions)
			{
				foreach (var other in sessions.ToArray())
				{
					if (other.Dev.Id == dev.Id) { try { other.Ws.Close(1000); } catch { } sessions.Remove(other); }
				}
				sessions.Add(s);
			}
			Util.Log("phone connected (device " + devId + ")");
			Event("e", "connected", "dev", devId, "name", dev.Name, "scopes", ArrayListOf(dev.Scopes), "n", Connected);

			while (true)
			{
				WsMessage m;
				try { m = ws.Read(); }
				catch (IOException) { Util.Log("phone silent for 6 s: releasing everything"); break; }
				if (m == null) break;
				var now = DateTime.Now;
				// The counter restarts when a second has passed since the window began; with
				// RateLimit 240 the 241st message in a window closes the socket with 1008.
				if ((now - sLast).TotalSeconds >= 1) { sLast = now; sCount = 0; }
				if (++sCount > RateLimit) { Util.Log("too many messages: closing"); ws.Close(1008); break; }
				if (m.Binary)
				{
					// The first byte tags binary frames: 3 is a file chunk, 1 is audio. Audio is
					// kept only after voice.begin and while the buffer is under PCM_LIMIT, so it
					// can pass the limit by at most one frame.
					if (m.Data.Length > 1 && m.Data[0] == 3) OnFileChunk(s, m.Data);
					else if (s.Audio != null && m.Data.Length > 1 && m.Data[0] == 1 && s.Audio.Length < PCM_LIMIT) { s.Audio.Write(m.Data, 1, m.Data.Length - 1); s.AudioFrames++; }
					continue;
				}
				Dictionary<string, object> msg;
				try { msg = json.Deserialize<Dictionary<string, object>>(m.Text); } catch { continue; }
				try { OnPhoneMessage(s, msg, m.Text); }
				catch (Exception ex) { Util.Log("a message could not be handled (" + ex.GetType().Name + ")"); }
				dev.LastSeen = DateTime.Now;
			}
		}
		finally
		{
			// Runs for every ending, even a failed handshake, so no button or key stays held.
			Pointer.ReleaseAll();
			if (s != null)
			{
				// A half-received upload is deleted, and Gone plus the cleared queue make any
				// running send loop stop.
				FileAbort(s);
				s.Gone = true;
				lock (s.Out) s.Out.Clear();
				lock (sessions) sessions.Remove(s);
				Pairing.Save();
				Util.Log("phone disconnected (device " + s.Dev.Id + ")");
				Event("e", "disconnected", "dev", s.Dev.Id, "name", s.Dev.Name, "n", Connected);
			}
		}
	}

	static ArrayList ArrayListOf(List<string> l)
	{
		var a = new ArrayList();
		foreach (var x in l) a.Add(x);
		return a;
	}

	/// <summary>
	/// Refuses any type whose scope from Scopes.For the device lacks, echoing the request id in
	/// "re". Known types are handled here; unknown ones are forwarded to the host only if they need
	/// a scope, and are otherwise dropped.
	/// </summary>
	void OnPhoneMessage(Session ses, Dictionary<string, object> o, string rawText)
	{
		var ws = ses.Ws;
		string t = Str(o, "t");
		string need = Scopes.For(t);
		if (need != "" && !ses.Dev.Scopes.Contains(need))
		{
			ws.SendText(Msg("t", "err", "re", Num(o, "id"), "code", "scope", "scope", need));
			return;
		}
		switch (t)
		{
			case "ping": ws.SendText(Msg("t", "pong", "re", Num(o, "id"), "c", Num(o, "c"))); return;
			case "name": ses.Dev.Name = CleanName(Str(o, "name")); Pairing.Save(); Event("e", "device.changed", "dev", ses.Dev.Id, "name", ses.Dev.Name); return;
			case "text":
				// Without a host link the text is kept in last_text.txt and acknowledged here;
				// with a link it is forwarded and no reply is sent from here.
				if (Link == null)
				{
					string s = Str(o, "s");
					Util.Log("text received: " + s.Length + " characters");
					try { File.WriteAllText(Path.Combine(DataDir, "last_text.txt"), s, Encoding.UTF8); } catch { }
				} else { Forward(ses, o); return; }
				ws.SendText(Msg("t", "ok", "re", Num(o, "id"), "chars", Str(o, "s").Length));
				return;
			// Movement is clamped to ±2000 per message and acknowledged only when the phone sends
			// a sequence number "n".
			case "ptr": Pointer.Move(Math.Max(-2000, Math.Min(2000, Num(o, "dx"))), Math.Max(-2000, Math.Min(2000, Num(o, "dy")))); if (o.ContainsKey("n")) ws.SendText(Msg("t", "ack", "n", Num(o, "n"))); return;
			case "btn": Pointer.Button(Str(o, "b"), Num(o, "d") != 0); return;
			case "wheel": Pointer.Wheel((int)Math.Max(-50, Math.Min(50, Num(o, "d"))), Str(o, "h") == "1"); return;
			// Starting again discards any earlier unfinished recording; any mode other than
			// "command" is treated as "dictate".
			case "voice.begin": ses.Audio = new MemoryStream(); ses.AudioFrames = 0; ses.VoiceMode = Str(o, "mode") == "command" ? "command" : "dictate"; return;
			case "voice.end":
				if (ses.Audio != null)
				{
					byte[] pcm = ses.Audio.ToArray();
					string wav = SaveWav(pcm);
					// At 32 bytes per millisecond, 64000 bytes of PCM report 2000 ms.
					ws.SendText(Msg("t", "voice.saved", "bytes", pcm.Length, "ms", pcm.Length / 32, "frames", ses.AudioFrames, "file", Path.GetFileName(wav)));
					Event("e", "voice", "dev", ses.Dev.Id, "mode", ses.VoiceMode, "wav", wav, "ms", pcm.Length / 32);
					ses.Audio = null;
				}
				return;
			case "file.begin":
			{
				// A new upload first drops any unfinished one from the same session.
				FileAbort(ses);
				long size = (long)Num(o, "size");
				string fid = Str(o, "id");
				if (size < 0 || size > MaxFileBytes) { ws.SendText(Msg("t", "err", "re", Num(o, "id"), "code", "toolarge")); return; }
				try
				{
					string dir = Path.Combine(DataDir, "incoming");
					Directory.CreateDirectory(dir);
					// The file on disk gets a random hex name; the name the phone sent is only
					// stored and passed on in the event.
					ses.FilePath = Path.Combine(dir, Util.Hex(Util.Random(8)) + ".part");
					ses.File = new FileStream(ses.FilePath, FileMode.Create, FileAccess.Write, FileShare.None);
					ses.FileName = Str(o, "name"); ses.FileId = fid; ses.FileBytes = 0; ses.FileSize = size;
					ws.SendText(Msg("t", "ok", "re", Num(o, "id")));
				}
				catch (Exception) { FileAbort(ses); ws.SendText(Msg("t", "err", "re", Num(o, "id"), "code", "busy")); }
				return;
			}
			case "file.end":
			{
				// Fields are read before being cleared, since the checks and the event below still
				// need them.
				string path = ses.FilePath, name = ses.FileName;
				long bytes = ses.FileBytes, size = ses.FileSize;
				if (ses.File == null) { ws.SendText(Msg("t", "err", "re", Num(o, "id"), "code", "none")); return; }
				try { ses.File.Flush(); ses.File.Close(); } catch { }
				ses.File = null; ses.FilePath = null;
				// A byte count different from the declared size deletes the file and reports
				// "incomplete"; otherwise the .part file stays and its path goes to the host.
				if (bytes != size) { try { File.Delete(path); } catch { } ws.SendText(Msg("t", "err", "re", Num(o, "id"), "code", "incomplete")); return; }
				Util.Log("file received: " + bytes + " bytes");
				ws.SendText(Msg("t", "ok", "re", Num(o, "id")));
				Event("e", "file", "dev", ses.Dev.Id, "name", name, "path", path, "size", bytes, "id", Num(o, "id"));
				return;
			}
			case "selftest":
				try { string report = Path.Combine(DataDir, "selftest_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json"); File.WriteAllText(report, rawText, Encoding.UTF8); Util.Log("self-test report saved: " + Path.GetFileName(report)); } catch { }
				return;
			default:
				if (need != "") Forward(ses, o);
				return;
		}
	}

	/// <summary>
	/// Writes everything after the tag byte and aborts once the total passes the declared size or
	/// MaxFileBytes. A write error also aborts, with no reply.
	/// </summary>
	void OnFileChunk(Session ses, byte[] data)
	{
		if (ses.File == null) return;
		try
		{
			ses.File.Write(data, 1, data.Length - 1);
			ses.FileBytes += data.Length - 1;
			if (ses.FileBytes > ses.FileSize || ses.FileBytes > MaxFileBytes) { FileAbort(ses); ses.Ws.SendText(Msg("t", "err", "code", "toolarge")); }
		}
		catch (Exception) { FileAbort(ses); }
	}

	/// <summary>
	/// The Sending flag, read and set under the queue lock, keeps at most one sender thread per
	/// session; a later file just joins the queue.
	/// </summary>
	void SendFileQueue(Session ses, OutFile f)
	{
		lock (ses.Out) { ses.Out.Enqueue(f); if (ses.Sending) return; ses.Sending = true; }
		new Thread(() => SendFileLoop(ses)) { IsBackground = true }.Start();
	}
	void SendFileLoop(Session ses)
	{
		while (true)
		{
			OutFile f;
			lock (ses.Out)
			{
				// Clearing Sending under the same lock that Enqueue takes means a file queued
				// after this point starts a new thread.
				if (ses.Out.Count == 0 || ses.Gone) { ses.Out.Clear(); ses.Sending = false; return; }
				f = ses.Out.Dequeue();
			}
			long sent = 0; bool ok = false; string why = "";
			try
			{
				using (FileStream fs = new FileStream(f.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				{
					long size = fs.Length;
					if (size > MaxFileBytes) { why = "toolarge"; }
						else
						{
							// Sends "file.out" first, then packets tagged 5 with up to OutChunk
							// bytes each. The last short chunk is copied to an exact-length array,
							// so a 300000-byte file goes as 131072, 131072 and 37856 bytes.
							ses.Ws.SendText(Msg("t", "file.out", "id", f.Id, "name", f.Name, "size", size));
							byte[] buf = new byte[1 + OutChunk];
							buf[0] = 5;
							while (sent < size)
							{
								int n = fs.Read(buf, 1, (int)Math.Min(OutChunk, size - sent));
								if (n <= 0) break;
								byte[] pkt = buf;
								if (n < OutChunk) { pkt = new byte[n + 1]; Buffer.BlockCopy(buf, 0, pkt, 0, n + 1); }
								ses.Ws.SendBinary(pkt);
								sent += n;
								if (ses.Ws.Closed || ses.Gone) { why = "gone"; break; }
							}
					// Success needs no stop reason and every byte sent; a short read is reported
					// as "read".
					ok = why == "" && sent == size;
					if (!ok && why == "") why = "read";
					if (!ses.Ws.Closed) ses.Ws.SendText(ok ? Msg("t", "file.out.end", "id", f.Id, "size", sent) :
						Msg("t", "file.out.end", "id", f.Id, "size", sent, "err", why));
					}
				}
			}
			catch (Exception) { why = "read"; try { if (!ses.Ws.Closed) ses.Ws.SendText(Msg("t", "file.out.end", "id", f.Id, "size", sent, "err", why)); } catch { } }
			Util.Log("file sent to a phone: " + sent + " bytes" + (ok ? "" : " (stopped: " + why + ")"));
			Event("e", "sent", "dev", ses.Dev.Id, "id", f.Id, "ok", ok, "size", sent, "name", f.Name, "why", why);
		}
	}

	/// <summary>
	/// Can be called any number of times: it closes and deletes the partial file only if one is
	/// open.
	/// </summary>
	void FileAbort(Session ses)
	{
		if (ses.File != null) { try { ses.File.Close(); } catch { } ses.File = null; }
		if (ses.FilePath != null) { try { File.Delete(ses.FilePath); } catch { } ses.FilePath = null; }
	}

	void Forward(Session ses, Dictionary<string, object> o)
	{
		Event("e", "msg", "dev", ses.Dev.Id, "m", o, "sc", ArrayListOf(ses.Dev.Scopes));
	}

	/// <summary>
	/// Carries out commands from the host link; unknown commands are ignored.
	/// </summary>
	public void HandleCommand(Dictionary<string, object> c)
	{
		string cmd = Str(c, "c");
		switch (cmd)
		{
			case "pair.open":
			{
				string ip = Str(c, "ip"), preset = Str(c, "preset");
				var cand = Util.PrivateCandidates();
				IPAddress want;
				// Pairing is offered only on one of the private candidate addresses, and the
				// certificate is reloaded for them first.
				if (!IPAddress.TryParse(ip, out want) || !cand.Exists(x => x.Equals(want))) { Event("e", "pair.error", "why", "address"); return; }
				try { SetCertificate(Tls.LoadOrCreate(DataDir, cand)); } catch (Exception e) { Util.Log("certificate: " + e.GetType().Name); }
				byte[] secret = Pairing.NewSecret(preset == "" ? "full" : preset);
				// The secret travels in the URL fragment, which browsers do not send in requests.
				string url = "https://" + ip + ":" + Port + "/#k=" + Util.B64Url(secret);
				string png = Path.Combine(DataDir, "qr.png");
				var matrix = Qr.Encode(url);
				if (matrix == null) { Event("e", "pair.error", "why", "qr"); return; }
				using (var b = Qr.ToBitmap(matrix, 8)) b.Save(png, ImageFormat.Png);
				Event("e", "pair.code", "url", url, "png", png, "secs", Pairing.SecretSeconds);
				Util.Log("pairing code made for " + ip);
				return;
			}
			case "pair.close":
				Pairing.CloseSecret();
				Event("e", "pair.closed");
				return;
			case "devices":
				Event("e", "devices", "list", DeviceList());
				return;
			case "device.set":
			{
				var d = Pairing.Find(Str(c, "id"));
				if (d == null) return;
				if (c.ContainsKey("name")) d.Name = CleanName(Str(c, "name"));
				if (c.ContainsKey("scopes"))
				{
					var list = new List<string>();
					// Only names listed in Scopes.All are kept; anything else is dropped.
					foreach (var x in (IEnumerable)c["scopes"]) if (Array.IndexOf(Scopes.All, x.ToString()) >= 0) list.Add(x.ToString());
					d.Scopes = list;
				}
				if (c.ContainsKey("hours"))
				{
					double hours = Num(c, "hours");
					// Hours above 0 set an expiry counted from now; 0 or less stores
					// DateTime.MinValue, which means no expiry and shows as "" in DeviceList.
					d.Until = hours > 0 ? DateTime.Now.AddHours(hours) : DateTime.MinValue;
				}
				Pairing.Save();
				lock (sessions)
					foreach (var s in sessions) if (s.Dev.Id == d.Id) try { s.Ws.SendText(Msg("t", "scopes", "scopes", ArrayListOf(d.Scopes), "name", d.Name)); } catch { }
				Event("e", "devices", "list", DeviceList());
				return;
			}
			case "device.revoke":
			{
				string devId = Str(c, "id");
				Pairing.Remove(devId);
				lock (sessions)
					foreach (var s in sessions.ToArray()) if (s.Dev.Id == devId) try { s.Ws.Close(1008); } catch { }
				Event("e", "devices", "list", DeviceList());
				return;
			}
			case "to":
			{
				string dev = Str(c, "dev"), scope = Str(c, "scope");
				object m;
				c.TryGetValue("msg", out m);
				// The message is serialized once and sent as is to every matching session; "*"
				// targets all devices and an empty scope skips the scope filter.
				string txt = json.Serialize(m);
				lock (sessions)
					foreach (var s in sessions)
						if ((dev == "*" || s.Dev.Id == dev) && (scope == "" || s.Dev.Scopes.Contains(scope)))
							s.Ws.SendText(txt);
				return;
			}
			case "sendfile":
			{
				string dev = Str(c, "dev"), path = Str(c, "path");
				// Path.GetFileName drops any directory part, then control characters go and the
				// name is cut to 120 characters; empty becomes "file".
				string name = Path.GetFileName(Str(c, "name"));
				var sb = new StringBuilder();
				foreach (char ch in name) if (!char.IsControl(ch) && sb.Length < 120) sb.Append(ch);
				name = sb.Length == 0 ? "file" : sb.ToString();
				double id = Num(c, "id");
				if (!File.Exists(path)) { Event("e", "sent", "dev", dev, "id", id, "ok", false, "size", 0, "name", name, "why", "missing"); return; }
				int reached = 0;
				lock (sessions)
					foreach (var s in sessions)
						if ((dev == "*" || s.Dev.Id == dev) && s.Dev.Scopes.Contains("files"))
						{
							reached++;
							// Each matching session gets its own queue entry for the same path.
							SendFileQueue(s, new OutFile { Path = path, Name = name, Id = id });
						}
				if (reached == 0) Event("e", "sent", "dev", dev, "id", id, "ok", false, "size", 0, "name", name, "why", "none");
				return;
			}
			case "picture":
			{
				string dev = Str(c, "dev"), file = Str(c, "file");
				try
				{
					byte[] jpg = File.ReadAllBytes(file);
					byte[] meta = Encoding.UTF8.GetBytes(Str(c, "meta"));
					// Meta longer than 60000 bytes is dropped, since its length must fit the
					// two-byte field.
					if (meta.Length > 60000) meta = new byte[0];
					byte[] pkt = new byte[jpg.Length + meta.Length + 4];
					// Packet layout: kind (2 unless given), monitor number, meta length high and
					// low byte, the meta, then the JPEG.
					pkt[0] = (byte)(c.ContainsKey("kind") ? (int)Num(c, "kind") : 2);
					pkt[1] = (byte)Num(c, "mon");
					pkt[2] = (byte)(meta.Length >> 8); pkt[3] = (byte)(meta.Length & 255);
					Buffer.BlockCopy(meta, 0, pkt, 4, meta.Length); Buffer.BlockCopy(jpg, 0, pkt, 4 + meta.Length, jpg.Length);
					lock (sessions)
						foreach (var s in sessions)
							if (s.Dev.Id == dev && s.Dev.Scopes.Contains("screen")) s.Ws.SendBinary(pkt);
				}
				catch (Exception e) { Util.Log("picture not sent (" + e.GetType().Name + ")"); }
				// The picture file is deleted whether or not it was sent.
				try { File.Delete(file); } catch { }
				return;
			}
			case "lease":
				// Only "0" or "False" ends the lease; any other value, including a missing one,
				// renews it.
				if (Str(c, "on") != "0" && Str(c, "on") != "False") Pointer.RenewLease(); else Pointer.EndLease();
				return;
			case "status":
				Event("e", "status", "port", Port, "n", Connected, "pairing", Pairing.HasOpenSecret(), "retries", Link != null ? Link.Retries : 0, "dropped", Link != null ? Link.Dropped : 0);
				return;
			case "ips":
			{
				var l = new ArrayList();
				foreach (var a in Util.PrivateCandidates()) l.Add(a.ToString());
				Event("e", "ips", "list", l);
				return;
			}
		}
	}

	ArrayList DeviceList()
	{
		var a = new ArrayList();
		foreach (var d in Pairing.List())
		{
			bool online;
			// A device counts as online while any session holds its id.
			lock (sessions) online = sessions.Exists(s => s.Dev.Id == d.Id);
			a.Add(Obj("id", d.Id, "name", d.Name, "scopes", ArrayListOf(d.Scopes),
				"paired", d.Paired.ToString("o"), "seen", d.LastSeen.ToString("o"),
				"until", d.Until == DateTime.MinValue ? "" : d.Until.ToString("o"), "online", online));
		}
		return a;
	}

	string SaveWav(byte[] pcm)
	{
		string dir = Path.Combine(DataDir, "audio");
		Directory.CreateDirectory(dir);
		string path = Path.Combine(dir, "phone_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".wav");
		using (var fs = new FileStream(path, FileMode.Create))
		using (var bw = new BinaryWriter(fs))
		{
			// Writes a 44-byte WAV header: RIFF size 36 plus data, a 16-byte fmt chunk for PCM,
			// mono, 16000 Hz, 32000 bytes per second, 2-byte blocks of 16 bits.
			bw.Write(Encoding.ASCII.GetBytes("RIFF")); bw.Write(36 + pcm.Length);
			bw.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); bw.Write(16);
			bw.Write((short)1); bw.Write((short)1); bw.Write(16000); bw.Write(32000); bw.Write((short)2); bw.Write((short)16);
			bw.Write(Encoding.ASCII.GetBytes("data")); bw.Write(pcm.Length); bw.Write(pcm);
		}
		// Names carry a sortable timestamp, so sorting puts the oldest first and everything but
		// the newest 10 is deleted; with 12 files the first 2 go.
		try { var all = Directory.GetFiles(dir, "phone_*.wav"); Array.Sort(all); for (int i = 0; i < all.Length - 10; i++) File.Delete(all[i]); } catch { }
		Util.Log("audio saved: " + (pcm.Length / 32) + " ms");
		return path;
	}
}
