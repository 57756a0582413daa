/*
 * Reads the saved connector list and the tool policy map from a JSON file, decrypting each
 * connector's secret fields, and builds a live connector of the matching kind from one entry. Load
 * skips entries that are not objects or whose name fails the name pattern; Make picks the class
 * from the lowercased kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

// The connectors that can be added - external programs, HTTP servers, calendar feeds - and the
// saved set. Secrets are stored encrypted with the Windows user key.
namespace EvviVia.TalnoVo {
  /// <summary>
  /// One saved connector; which of its fields are used depends on Kind.
  /// </summary>
  internal sealed class ConnectorCfg {
    public string Name = "";
    public string Title = "";
    public string Kind = "";        // stdio, http, ics
    public string Command = "";     // stdio: the program
    public string[] Args = new string[0];
    public Dictionary<string, string> Env = new Dictionary<string, string>();
    public string Url = "";         // http
    public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string Source = "";      // ics: url or file
    public bool On = true;
  }

  internal static class ConnectorsConfig {
    /// <summary>
    /// Extra entropy handed to Windows data protection; decrypting needs this same value and the
    /// same Windows user.
    /// </summary>
    public const string Entropy = "SlyPilot.TalnoVoConnectors";

    /// <summary>
    /// Base64 text in, plain text out. Empty input, bad Base64 or data protected for another user
    /// all give an empty string instead of an exception.
    /// </summary>
    public static string Unprotect(string b64) {
      if (string.IsNullOrEmpty(b64)) return "";
      try {
        byte[] raw = Convert.FromBase64String(b64);
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(raw, Encoding.UTF8.GetBytes(Entropy), DataProtectionScope.CurrentUser));
      } catch { return ""; }
    }

    /// <summary>
    /// One key per line, split at the first separator with both sides trimmed. Lines whose
    /// separator is missing or comes first are dropped, and a repeated key keeps its last value.
    /// With ':' the line "X-Key: a:b" gives X-Key mapped to "a:b".
    /// </summary>
    private static Dictionary<string, string> Pairs(string text, char sep, StringComparer cmp) {
      var d = new Dictionary<string, string>(cmp);
      foreach (string l in (text ?? "").Replace("\r", "").Split('\n')) {
        int i = l.IndexOf(sep);
        if (i > 0) d[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
      }
      return d;
    }

    // policies gets the tool map stored in the file.
    public static List<ConnectorCfg> Load(string file, out Dictionary<string, string> policies) {
      policies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      var list = new List<ConnectorCfg>();
      var j = Json.Parse(File.ReadAllText(file, Encoding.UTF8));
      if (j == null) return list;
      var tools = Json.Sub(j, "tools");
      // Policy values are kept as their string form.
      if (tools != null) foreach (var kv in tools) policies[kv.Key] = Convert.ToString(kv.Value);
      object cv;
      if (j.TryGetValue("connectors", out cv)) {
        var items = cv as System.Collections.IList;
        if (items != null) foreach (object o in items) {
          var m = o as Dictionary<string, object>;
          if (m == null) continue;
          // Kind is lowercased here so Make's case labels match whatever case the file used.
          var c = new ConnectorCfg {
            Name = Json.Str(m, "name", ""), Title = Json.Str(m, "title", ""),
            Kind = Json.Str(m, "kind", "").ToLowerInvariant(),
            Command = Json.Str(m, "command", ""), Url = Json.Str(m, "url", ""),
            On = Json.Bool(m, "on", true),
            Source = Unprotect(Json.Str(m, "sourceEnc", "")),
          };
          // Names must be 1 to 24 lowercase letters, digits or hyphens and must not start with a
          // hyphen; any other entry is dropped without a word. This also keeps the name usable as
          // the cache file name in Make.
          if (!Regex.IsMatch(c.Name, "^[a-z0-9][a-z0-9-]{0,23}$")) continue;
          if (c.Title == "") c.Title = c.Name;
          object av;
          if (m.TryGetValue("args", out av) && av is System.Collections.IList)
            c.Args = ((System.Collections.IList)av).Cast<object>().Select(x => Convert.ToString(x)).ToArray();
          // Environment variables and headers are each stored as one encrypted text block and
          // split into pairs after decryption.
          c.Env = Pairs(Unprotect(Json.Str(m, "envEnc", "")), '=', StringComparer.OrdinalIgnoreCase);
          c.Headers = Pairs(Unprotect(Json.Str(m, "headersEnc", "")), ':', StringComparer.OrdinalIgnoreCase);
          list.Add(c);
        }
      }
      return list;
    }

    public static McpConn Make(ConnectorCfg c, string cacheDir, string tokensFile = "") {
      switch (c.Kind) {
        // Each calendar connector caches into its own file named after the connector.
        case "ics": return new IcsConn(c.Name, c.Title, c.Source, Path.Combine(cacheDir, c.Name + ".ics"));
        case "stdio": return new StdioConn(c.Name, c.Command, c.Args, c.Env);
        case "http": return new HttpConn(c.Name, c.Url, c.Headers, tokensFile);
        // An unknown kind gives null, so the result has to be checked before use.
        default: return null;
      }
    }
  }
}
