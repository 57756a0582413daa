/*
 * Reads and writes iCalendar text. Unfold joins continuation lines into logical lines. Parse turns
 * each logical line into a property and nests BEGIN/END blocks into a tree under a nameless root,
 * and Write serialises that tree back. Fold splits one content line into pieces of at most 75
 * UTF-8 bytes, and Escape and Unescape convert text values to and from their escaped form.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;

namespace PriraRa {
public static class Ics {
    /// Unfold into logical lines (CRLF preferred; bare LF accepted)
    public static List<string> Unfold(string text) {
        var lines = new List<string>();
        var sb = new StringBuilder();
        bool any = false;
        for (int i = 0; i < text.Length; i++) {
            char c = text[i];
            if (c == '\r' || c == '\n') {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                // A break followed by a space or tab is a fold, so the break and that one
                // whitespace character are both skipped and the next physical line continues the
                // current logical one.
                if (i + 1 < text.Length && (text[i + 1] == ' ' || text[i + 1] == '\t')) { i++; continue; } // fold
                // Empty lines are dropped; `any` tells them apart from a line that has content.
                if (any) lines.Add(sb.ToString());
                sb.Length = 0; any = false;
            } else { sb.Append(c); any = true; }
        }
        if (any) lines.Add(sb.ToString());
        return lines;
    }
    /// Fold at 75 bytes (RFC 5545 3.1)
    public static string Fold(string line) {
        var outp = new StringBuilder();
        int blen = 0;
        for (int i = 0; i < line.Length; i++) {
            // Width is counted in UTF-8 bytes, not chars, and a surrogate pair is measured and
            // copied as one unit so it is never split across a fold.
            int n = 1; int nb = Encoding.UTF8.GetByteCount(line.Substring(i, 1));
            if (char.IsHighSurrogate(line[i]) && i + 1 < line.Length) { n = 2; nb = Encoding.UTF8.GetByteCount(line.Substring(i, 2)); }
            // For an 80-char ASCII line, the first 75 chars fill line one, then "\r\n " starts a
            // continuation whose leading space already counts as 1 byte, and the last 5 chars
            // follow.
            if (blen + nb > 75) { outp.Append("\r\n "); blen = 1; }
            outp.Append(line, i, n); blen += nb; i += n - 1;
        }
        outp.Append("\r\n");
        return outp.ToString();
    }
    public static IcsComp Parse(string text) {
        var root = new IcsComp("");
        var stack = new List<IcsComp>();
        stack.Add(root);
        foreach (var line in Unfold(text)) {
            var p = IcsProp.Parse(line);
            if (p == null) continue;
            var top = stack[stack.Count - 1];
            // BEGIN opens a child of the current component and pushes it, so the properties that
            // follow land inside it.
            if (p.Name == "BEGIN") { var c = new IcsComp(p.Value.Trim()); top.Items.Add(c); stack.Add(c); continue; }
            // END pops only when it names the open component (ignoring case) and never pops the
            // root; a mismatched END is ignored.
            if (p.Name == "END") { if (stack.Count > 1 && string.Equals(stack[stack.Count - 1].Name, p.Value.Trim(), StringComparison.OrdinalIgnoreCase)) stack.RemoveAt(stack.Count - 1); continue; }
            top.Items.Add(p);
        }
        return root;
    }
    public static string Write(IcsComp root) { var sb = new StringBuilder(); root.Write(sb); return sb.ToString(); }
    public static string Unescape(string s) {
        if (s.IndexOf('\\') < 0) return s;
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++) {
            // A backslash followed by n or N becomes a newline, and any other escaped char is kept
            // as itself; a lone trailing backslash stays as it is.
            if (s[i] == '\\' && i + 1 < s.Length) { char c = s[++i]; sb.Append(c == 'n' || c == 'N' ? '\n' : c); }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }
    public static string Escape(string s) {
        // Backslashes are doubled first, so the backslashes added before ; and , are not doubled
        // again.
        return s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");
    }
}
}
