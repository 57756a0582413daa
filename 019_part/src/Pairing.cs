using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// The paired devices, kept in devices.json under the data folder, and the one-time pairing secret
/// that a pairing code carries for 120 s.
/// </summary>
static class Pairing
{
	public const int SecretSeconds = 120;
	static readonly object gate = new object();
	static readonly List<Device> devices = new List<Device>();
	static string file;
	static byte[] secret;
	static string preset = "full";
	static DateTime secretUntil;

	/// <summary>
	/// Reads the devices kept in dataDir. A missing or unreadable file is no devices.
	/// </summary>
	public static void Load(string dataDir)
	{
		lock (gate)
		{
			file = Path.Combine(dataDir, "devices.json");
			devices.Clear();
			try
			{
				if (!File.Exists(file)) return;
				foreach (Dictionary<string, object> o in new JavaScriptSerializer().Deserialize<ArrayList>(File.ReadAllText(file, Encoding.UTF8)))
				{
					var d = new Device { Id = (string)o["id"], Name = (string)o["name"], Token = Convert.FromBase64String((string)o["token"]),
						Paired = When(o["paired"]), LastSeen = When(o["seen"]), Until = When(o["until"]) };
					foreach (var s in (ArrayList)o["scopes"]) d.Scopes.Add((string)s);
					devices.Add(d);
				}
			}
			catch (Exception e) { Util.Log("devices could not be read (" + e.GetType().Name + ")"); }
		}
	}

	static DateTime When(object s) { return (string)s == "" ? DateTime.MinValue : DateTime.Parse((string)s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); }
	static string When(DateTime t) { return t == DateTime.MinValue ? "" : t.ToString("o"); }

	public static void Save()
	{
		lock (gate)
		{
			if (file == null) return;
			var a = new ArrayList();
			foreach (var d in devices)
				a.Add(Server.Obj("id", d.Id, "name", d.Name, "token", Convert.ToBase64String(d.Token), "scopes", new ArrayList(d.Scopes),
					"paired", When(d.Paired), "seen", When(d.LastSeen), "until", When(d.Until)));
			try { File.WriteAllText(file, new JavaScriptSerializer().Serialize(a), new UTF8Encoding(false)); }
			catch (Exception e) { Util.Log("devices could not be saved (" + e.GetType().Name + ")"); }
		}
	}

	public static Device Find(string id) { lock (gate) return devices.Find(d => d.Id == id); }
	public static List<Device> List() { lock (gate) return new List<Device>(devices); }

	/// <summary>
	/// Keeps a newly paired device. The pairing secret it used is spent, so the code pairs one phone.
	/// </summary>
	public static Device Add(string id, byte[] token, List<string> scopes)
	{
		var d = new Device { Id = id, Token = token, Scopes = scopes, Paired = DateTime.Now, LastSeen = DateTime.Now };
		lock (gate) { devices.Add(d); secret = null; }
		Save();
		return d;
	}

	public static void Remove(string id) { lock (gate) devices.RemoveAll(d => d.Id == id); Save(); }

	/// <summary>
	/// Opens pairing: a fresh 32-byte secret, valid for SecretSeconds, for phones with the preset's
	/// scopes. It replaces any secret still open.
	/// </summary>
	public static byte[] NewSecret(string scopePreset)
	{
		lock (gate)
		{
			secret = Util.Random(32);
			preset = scopePreset;
			secretUntil = DateTime.Now.AddSeconds(SecretSeconds);
			return secret;
		}
	}

	public static byte[] CurrentSecret() { lock (gate) return secret != null && DateTime.Now < secretUntil ? secret : null; }
	public static string CurrentPreset() { lock (gate) return preset; }
	public static bool HasOpenSecret() { return CurrentSecret() != null; }
	public static void CloseSecret() { lock (gate) secret = null; }
}
