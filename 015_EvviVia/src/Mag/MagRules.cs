using System;

namespace EvviVia.Mag
{
    /// <summary>
    /// Per-window magnifier profiles. Lines are
    /// "exe<TAB>title<TAB>profile" in order, first match wins,
    /// a blank exe or title is a wildcard for that part.
    /// </summary>
    internal static class MagRules
    {
        public static string Match(string rules, string exe, string title)
        {
            if (String.IsNullOrEmpty(rules)) return "";
            exe = (exe ?? "").Trim();
            // The title is not trimmed, unlike exe, because it is only searched as a substring.
            if (title == null) title = "";
            foreach (var raw in rules.Split('\n'))
            {
                // Lines may end in CRLF.
                var line = raw.TrimEnd('\r');
                var p = line.Split('\t');
                // Lines with fewer than three fields are skipped. Fields after the third are
                // ignored.
                if (p.Length < 3) continue;
                var ex = p[0].Trim();
                var tt = p[1].Trim();
                var prof = p[2].Trim();
                // A rule with a blank profile never matches.
                if (prof == "") continue;
                // The exe must match whole, ignoring case. The title only has to contain tt.
                if (ex != "" && !String.Equals(ex, exe, StringComparison.OrdinalIgnoreCase)) continue;
                if (tt != "" && title.IndexOf(tt, StringComparison.OrdinalIgnoreCase) < 0) continue;
                return prof;
            }
            return "";
        }
    }
}
