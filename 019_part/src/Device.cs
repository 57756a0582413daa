using System;
using System.Collections.Generic;

/// <summary>
/// A paired phone: its id, the token it signs in with, and what it may do until when.
/// </summary>
class Device
{
	public string Id;
	public string Name = "Phone";
	public byte[] Token;
	public List<string> Scopes = new List<string>();
	public DateTime Paired;
	public DateTime LastSeen;
	/// <summary>
	/// DateTime.MinValue means the device never expires.
	/// </summary>
	public DateTime Until = DateTime.MinValue;

	public bool Expired() { return Until != DateTime.MinValue && DateTime.Now > Until; }
}
