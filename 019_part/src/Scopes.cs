using System;
using System.Collections.Generic;

/// <summary>
/// What a paired phone may do. Each message type needs at most one scope; a device holds a list.
/// </summary>
static class Scopes
{
	public static readonly string[] All = { "pointer", "keys", "text", "voice", "files", "screen", "touchbar" };

	/// <summary>
	/// "full" is every scope; any other preset is a comma-separated list of scope names, of which
	/// only known ones are kept.
	/// </summary>
	public static List<string> Preset(string name)
	{
		var l = new List<string>();
		foreach (var x in name == "full" ? All : name.Split(','))
			if (Array.IndexOf(All, x.Trim()) >= 0 && !l.Contains(x.Trim())) l.Add(x.Trim());
		return l;
	}

	/// <summary>
	/// The scope a message type needs, "" for none (ping, name, selftest, anything unknown). Types
	/// the server only forwards to the host are named "scope.action", e.g. "keys.down".
	/// </summary>
	public static string For(string type)
	{
		switch (type)
		{
			case "ptr": case "btn": case "wheel": return "pointer";
			case "text": return "text";
			case "voice.begin": case "voice.end": return "voice";
			case "file.begin": case "file.end": return "files";
		}
		int dot = type.IndexOf('.');
		string head = dot > 0 ? type.Substring(0, dot) : "";
		return Array.IndexOf(All, head) >= 0 ? head : "";
	}
}
