using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Small helpers the server shares: the log, this PC's addresses, random bytes and the HMAC proofs.
/// </summary>
static class Util
{
	static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();

	/// <summary>
	/// One line in the suite's log (logs\pro.log under the data folder), marked as the remote's.
	/// </summary>
	public static void Log(string s) { EvviVia.Log.Line("remote: " + s); }

	/// <summary>
	/// The unicast addresses of the interfaces that are up; loopback ones only when asked for.
	/// </summary>
	public static List<IPAddress> LocalAddresses(bool withLoopback)
	{
		var l = new List<IPAddress>();
		foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
		{
			if (ni.OperationalStatus != OperationalStatus.Up) continue;
			foreach (var u in ni.GetIPProperties().UnicastAddresses)
				if (withLoopback || !IPAddress.IsLoopback(u.Address)) l.Add(u.Address);
		}
		if (withLoopback) { l.Add(IPAddress.Loopback); l.Add(IPAddress.IPv6Loopback); }
		return l;
	}

	/// <summary>
	/// The IPv4 addresses of this PC in a private range: the ones a phone on the same Wi-Fi can reach
	/// and a pairing code may name.
	/// </summary>
	public static List<IPAddress> PrivateCandidates()
	{
		var l = new List<IPAddress>();
		foreach (var a in LocalAddresses(false))
			if (a.AddressFamily == AddressFamily.InterNetwork && IsPrivate(a) && !l.Contains(a)) l.Add(a);
		return l;
	}

	/// <summary>
	/// 10/8, 172.16/12, 192.168/16 and link-local 169.254/16; for IPv6, unique local fc00::/7 and
	/// link-local fe80::/10.
	/// </summary>
	public static bool IsPrivate(IPAddress ip)
	{
		if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
		byte[] b = ip.GetAddressBytes();
		if (ip.AddressFamily == AddressFamily.InterNetwork)
			return b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
		return (b[0] & 0xFE) == 0xFC || ip.IsIPv6LinkLocal;
	}

	public static byte[] Random(int n) { var b = new byte[n]; lock (rng) rng.GetBytes(b); return b; }

	/// <summary>
	/// Base64 for URLs: '-' and '_' for '+' and '/', no '=' padding.
	/// </summary>
	public static string B64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

	public static string Hex(byte[] b)
	{
		var sb = new StringBuilder(b.Length * 2);
		foreach (byte x in b) sb.Append(x.ToString("x2"));
		return sb.ToString();
	}

	/// <summary>
	/// HMAC-SHA256 of the UTF-8 text under key, as B64Url: what the phone computes with Web Crypto.
	/// </summary>
	public static string Hmac(byte[] key, string text)
	{
		using (var h = new HMACSHA256(key)) return B64Url(h.ComputeHash(Encoding.UTF8.GetBytes(text)));
	}

	/// <summary>
	/// Compares in time that depends only on the lengths, so a proof can't be guessed a character at
	/// a time.
	/// </summary>
	public static bool SameText(string a, string b)
	{
		if (a == null || b == null || a.Length != b.Length) return false;
		int d = 0;
		for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i];
		return d == 0;
	}
}
