using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// One message from the phone: text (UTF-8 decoded) or binary.
/// </summary>
class WsMessage
{
	public bool Binary;
	public string Text;
	public byte[] Data;
}

/// <summary>
/// The server side of a WebSocket (RFC 6455) over an already upgraded stream: unmasked frames out,
/// masked frames in, fragments joined, pings answered. Sends may come from several threads.
/// </summary>
class WsConn
{
	readonly Stream s;
	readonly object sendLock = new object();
	volatile bool closed;
	/// <summary>
	/// A frame or a joined message longer than this ends the connection.
	/// </summary>
	const long MaxMessage = 16 * 1048576;

	public WsConn(Stream stream) { s = stream; }
	public bool Closed { get { return closed; } }

	public static string AcceptKey(string key)
	{
		using (var sha = SHA1.Create())
			return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key.Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
	}

	public void SendText(string text) { Send(1, Encoding.UTF8.GetBytes(text)); }
	public void SendBinary(byte[] data) { Send(2, data); }

	void Send(int op, byte[] data)
	{
		var h = new byte[10];
		int n = 2;
		h[0] = (byte)(0x80 | op);
		if (data.Length < 126) h[1] = (byte)data.Length;
		else if (data.Length < 65536) { h[1] = 126; h[2] = (byte)(data.Length >> 8); h[3] = (byte)data.Length; n = 4; }
		else { h[1] = 127; for (int i = 0; i < 8; i++) h[9 - i] = (byte)((long)data.Length >> (8 * i)); n = 10; }
		lock (sendLock)
		{
			if (closed) throw new IOException("the socket is closed");
			try { s.Write(h, 0, n); s.Write(data, 0, data.Length); s.Flush(); }
			catch { closed = true; throw; }
		}
	}

	/// <summary>
	/// The next data message, or null once the phone closes or the stream ends. A read timeout
	/// surfaces as the stream's IOException.
	/// </summary>
	public WsMessage Read()
	{
		var msg = new MemoryStream();
		int msgOp = 0;
		while (true)
		{
			byte[] h = ReadExactly(2);
			if (h == null) { closed = true; return null; }
			bool fin = (h[0] & 0x80) != 0;
			int op = h[0] & 0x0F;
			long len = h[1] & 0x7F;
			if (len == 126) { var e = ReadExactly(2); if (e == null) { closed = true; return null; } len = (e[0] << 8) | e[1]; }
			else if (len == 127) { var e = ReadExactly(8); if (e == null) { closed = true; return null; } len = 0; for (int i = 0; i < 8; i++) len = (len << 8) | e[i]; }
			if (len < 0 || len > MaxMessage || msg.Length + len > MaxMessage) throw new IOException("message too large");
			byte[] mask = (h[1] & 0x80) != 0 ? ReadExactly(4) : null;
			byte[] data = ReadExactly((int)len);
			if (data == null || ((h[1] & 0x80) != 0 && mask == null)) { closed = true; return null; }
			if (mask != null) for (int i = 0; i < data.Length; i++) data[i] ^= mask[i & 3];

			if (op == 8) { try { Send(8, data.Length >= 2 ? new[] { data[0], data[1] } : new byte[0]); } catch { } closed = true; return null; }
			if (op == 9) { Send(10, data); continue; }
			if (op == 10) continue;
			// A continuation keeps the opcode of the frame that began the message.
			if (op != 0) { msgOp = op; msg.SetLength(0); }
			msg.Write(data, 0, data.Length);
			if (!fin) continue;
			byte[] all = msg.ToArray();
			return msgOp == 2 ? new WsMessage { Binary = true, Data = all } : new WsMessage { Text = Encoding.UTF8.GetString(all), Data = all };
		}
	}

	byte[] ReadExactly(int n)
	{
		var b = new byte[n];
		for (int got = 0; got < n;)
		{
			int r = s.Read(b, got, n - got);
			if (r <= 0) return null;
			got += r;
		}
		return b;
	}

	/// <summary>
	/// Sends a close frame with the code and ends the stream, which also wakes a Read waiting on it.
	/// </summary>
	public void Close(int code)
	{
		lock (sendLock)
		{
			if (closed) return;
			try { var b = new byte[] { 0x88, 2, (byte)(code >> 8), (byte)code }; s.Write(b, 0, 4); s.Flush(); } catch { }
			closed = true;
		}
		try { s.Close(); } catch { }
	}
}
