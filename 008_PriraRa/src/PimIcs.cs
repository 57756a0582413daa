/*
 * Models iCalendar text as a tree: IcsProp holds one content line and IcsComp holds an ordered mix
 * of properties and nested components. IcsProp.Parse splits an unfolded line into an uppercased
 * name, parameters and a raw value. ToLine gives back the exact parsed text until SetParam or
 * SetValue clears the kept copy. IcsComp.Write walks the tree depth-first and passes each BEGIN,
 * property and END line through Ics.Fold, so the output keeps the order in which items sit in
 * Items.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;

namespace PriraRa
{
    // One content line (RFC 5545 3.1): a name, its parameters and a value
    public sealed class IcsProp
    {
        public string Name = "";
        /// <summary>
        /// Each entry is a two-element array of an uppercased name and a value with its surrounding
        /// quotes removed.
        /// </summary>
        public List<string[]> Params = new List<string[]>();
        public string Value = "";
        /// <summary>
        /// ToLine returns this string while it is set; only SetParam and SetValue clear it, so
        /// assigning Name, Value or Params directly leaves the old line in the output.
        /// </summary>
        string raw;     // the exact line, kept so an edit elsewhere changes nothing

        public IcsProp() { }
        public IcsProp(string name, string value) { Name = name.ToUpperInvariant(); Value = value; }

        public string Param(string n)
        {
            // The name is compared case-insensitively and the first match wins; null means the
            // parameter is absent.
            for (int i = 0; i < Params.Count; i++)
                if (string.Equals(Params[i][0], n, StringComparison.OrdinalIgnoreCase)) return Params[i][1];
            return null;
        }
        public void SetParam(string n, string v)
        {
            // Any change drops the kept line, so ToLine rebuilds the line from Name, Params and
            // Value.
            raw = null;
            for (int i = 0; i < Params.Count; i++)
                if (string.Equals(Params[i][0], n, StringComparison.OrdinalIgnoreCase))
                {
                    // A null value removes only the first parameter with that name; a name that is
                    // not present is not added.
                    if (v == null) Params.RemoveAt(i); else Params[i][1] = v;
                    return;
                }
            if (v != null) Params.Add(new string[] { n.ToUpperInvariant(), v });
        }
        public void SetValue(string v) { raw = null; Value = v; }

        // One unfolded line; quotes around parameter values are dropped
        public static IcsProp Parse(string line)
        {
            // split name;params from value at the first unquoted colon
            int colon = -1; bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // Colons inside double quotes belong to a parameter value, so a quote toggles the
                // state. For DESCRIPTION;ALTREP="cid:a":text the split happens at the colon before
                // "text".
                if (c == '"') q = !q;
                else if (c == ':' && !q) { colon = i; break; }
            }
            // No colon, or a colon in the first position (no name), makes the line unusable, and
            // the caller gets null.
            if (colon <= 0) return null;
            IcsProp p = new IcsProp();
            p.raw = line;
            // The value is kept exactly as written, with no unescaping.
            p.Value = line.Substring(colon + 1);
            string head = line.Substring(0, colon);
            List<string> parts = new List<string>();
            StringBuilder b = new StringBuilder();
            q = false;
            for (int i = 0; i < head.Length; i++)
            {
                char c = head[i];
                // Quotes are kept at this stage so that a semicolon between them does not split a
                // parameter; they are stripped below.
                if (c == '"') { q = !q; b.Append(c); }
                else if (c == ';' && !q) { parts.Add(b.ToString()); b.Length = 0; }
                else b.Append(c);
            }
            parts.Add(b.ToString());
            p.Name = parts[0].Trim().ToUpperInvariant();
            for (int i = 1; i < parts.Count; i++)
            {
                int e = parts[i].IndexOf('=');
                // A parameter with no '=' or an empty name is skipped.
                if (e <= 0) continue;
                string v = parts[i].Substring(e + 1);
                // Quotes are removed only when they are the first and last characters. "a" becomes
                // a, but a"b stays as written.
                if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"') v = v.Substring(1, v.Length - 2);
                p.Params.Add(new string[] { parts[i].Substring(0, e).Trim().ToUpperInvariant(), v });
            }
            return p;
        }

        public string ToLine()
        {
            if (raw != null) return raw;
            StringBuilder b = new StringBuilder(Name);
            for (int i = 0; i < Params.Count; i++)
            {
                string v = Params[i][1];
                // A value that holds a colon, semicolon or comma is written in double quotes so
                // Parse can split the line the same way again.
                bool quote = v.IndexOfAny(new char[] { ':', ';', ',' }) >= 0;
                b.Append(';').Append(Params[i][0]).Append('=').Append(quote ? "\"" + v + "\"" : v);
            }
            b.Append(':').Append(Value);
            return b.ToString();
        }
    }

    // One calendar component: its properties and subcomponents, in order.
    public sealed class IcsComp
    {
        public string Name = "";
        /// <summary>
        /// Holds IcsProp and IcsComp objects in document order. Write casts every item that is not
        /// an IcsProp to IcsComp.
        /// </summary>
        public List<object> Items = new List<object>();

        public IcsComp() { }
        public IcsComp(string name) { Name = name.ToUpperInvariant(); }

        // The property of this component by name, or null
        public IcsProp Get(string n)
        {
            // Names are compared exactly, and stored names are uppercase, so n has to be passed in
            // uppercase to find anything.
            for (int i = 0; i < Items.Count; i++)
            {
                IcsProp p = Items[i] as IcsProp;
                if (p != null && p.Name == n) return p;
            }
            return null;
        }
        public List<IcsProp> All(string n)
        {
            List<IcsProp> list = new List<IcsProp>();
            for (int i = 0; i < Items.Count; i++)
            {
                IcsProp p = Items[i] as IcsProp;
                if (p != null && p.Name == n) list.Add(p);
            }
            return list;
        }
        public List<IcsComp> Comps(string n)
        {
            List<IcsComp> list = new List<IcsComp>();
            for (int i = 0; i < Items.Count; i++)
            {
                IcsComp c = Items[i] as IcsComp;
                // Passing null for n returns every subcomponent.
                if (c != null && (n == null || c.Name == n)) list.Add(c);
            }
            return list;
        }

        // The value of a property by name, or empty
        public string Text(string n)
        {
            IcsProp p = Get(n);
            return p == null ? "" : p.Value;
        }
        // Set a property's value; a new one goes after the last property, or before the first subcomponent
        public IcsProp Set(string n, string value)
        {
            IcsProp p = Get(n);
            if (p != null) { p.SetValue(value); return p; }
            p = new IcsProp(n, value);
            int at = Items.Count;
            // Searching backwards finds the last property. For [VERSION, VEVENT], at becomes 1, so
            // the new property lands between them.
            for (int i = Items.Count - 1; i >= 0; i--) if (Items[i] is IcsProp) { at = i + 1; break; }
            // With no properties at all, the new one goes before the first subcomponent, or at the
            // end of an empty list.
            if (at == Items.Count) for (int i = 0; i < Items.Count; i++) if (Items[i] is IcsComp) { at = i; break; }
            Items.Insert(at, p);
            return p;
        }
        public void Remove(string n)
        {
            // The loop runs backwards so RemoveAt does not shift items that have not been checked
            // yet; every property with that name is removed.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                IcsProp p = Items[i] as IcsProp;
                if (p != null && p.Name == n) Items.RemoveAt(i);
            }
        }

        public void Write(StringBuilder sb)
        {
            // A component with an empty name writes only its items and no BEGIN/END lines. This
            // lets it act as a container for one or more calendars.
            if (Name != "") sb.Append(Ics.Fold("BEGIN:" + Name));
            for (int i = 0; i < Items.Count; i++)
            {
                IcsProp p = Items[i] as IcsProp;
                if (p != null) sb.Append(Ics.Fold(p.ToLine()));
                else ((IcsComp)Items[i]).Write(sb);
            }
            if (Name != "") sb.Append(Ics.Fold("END:" + Name));
        }
    }
}
