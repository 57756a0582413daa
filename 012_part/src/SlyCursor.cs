/*
 * Turns a cursor pack (an archive or folder from SlySound.OpenSource, a folder holding an .inf, or
 * a single .cur/.ani file) into Windows pointer files named by role, and returns a JSON report.
 * Extract reads and size-limits the entries and picks one variant, either an .inf or an xcursor
 * theme folder. It then assigns roles, trying pack.ini first, then the .inf through ParseInf, then
 * xcursor names, and finally file-name guessing through GuessRole, which fills any gaps. Each
 * chosen pointer is parsed, resized, and rewritten with WriteCur or WriteAni. Extract changes
 * static settings on SlySound before it opens the source.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

internal static partial class SlyCursor
{
    /// <summary>
    /// Builds a RIFF "ACON" file in this order: an anih header, an optional rate chunk, an optional
    /// seq chunk, then a LIST "fram" holding one icon chunk per frame. Each frame is encoded by
    /// WriteCur.
    /// </summary>
    public static byte[] WriteAni(Ptr p)
    {
        var icons = new List<byte[]>();
        foreach (List<Img> frame in p.Frames)
            icons.Add(WriteCur(frame));
        // With a sequence, the step count is its length; otherwise there is one step per frame.
        // For example, 3 frames with Seq {0,1,2,1} give 4 steps.
        int steps = p.Seq != null ? p.Seq.Length : p.Frames.Count;

        byte[] body;
        using (var ms = new MemoryStream())
        {
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("ACON"));
            w.Write(Encoding.ASCII.GetBytes("anih"));
            // The chunk size is followed by the header's own size field; both are 36 because the
            // header is nine 4-byte ints.
            w.Write(36);
            w.Write(36);
            w.Write(p.Frames.Count);
            w.Write(steps);
            // The width, height, bit count and plane fields are left at zero, since every frame
            // carries its own image data.
            w.Write(0);
            w.Write(0);
            w.Write(0);
            w.Write(0);
            // The default display rate in jiffies (1/60 s), used for steps that have no entry in a
            // rate chunk.
            w.Write(p.Jif);
            // Bit 1 marks the frames as icon/cursor data; bit 2 announces the seq chunk written
            // below.
            w.Write(1 | (p.Seq != null ? 2 : 0));

            if (p.Rate != null)
            {
                w.Write(Encoding.ASCII.GetBytes("rate"));
                w.Write(4 * p.Rate.Length);
                foreach (int rate in p.Rate)
                    w.Write(rate);
            }
            if (p.Seq != null)
            {
                w.Write(Encoding.ASCII.GetBytes("seq "));
                w.Write(4 * p.Seq.Length);
                foreach (int step in p.Seq)
                    w.Write(step);
            }

            // The LIST size covers the 4-byte "fram" tag plus, for each icon, an 8-byte chunk
            // header, its data and a pad byte when the length is odd. Icons of 1001 and 766 bytes
            // give 4 + 1010 + 774 = 1788.
            int listSize = 4;
            foreach (byte[] icon in icons)
                listSize += 8 + icon.Length + (icon.Length & 1);
            w.Write(Encoding.ASCII.GetBytes("LIST"));
            w.Write(listSize);
            w.Write(Encoding.ASCII.GetBytes("fram"));
            foreach (byte[] icon in icons)
            {
                w.Write(Encoding.ASCII.GetBytes("icon"));
                w.Write(icon.Length);
                w.Write(icon);
                // RIFF chunks must start at even offsets. An odd-length icon therefore gets a zero
                // pad byte, which its own size field does not count.
                if ((icon.Length & 1) == 1)
                    w.Write((byte)0);
            }
            w.Flush();
            body = ms.ToArray();
        }

        using (var ms = new MemoryStream())
        {
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is everything after the size field, including the "ACON" tag at the
            // start of body.
            w.Write(body.Length);
            w.Write(body);
            w.Flush();
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Lowercases the text and drops every character outside a-z and 0-9, so "Left_Ptr" and "left
    /// ptr" both become "leftptr".
    /// </summary>
    private static string Norm(string s)
    {
        return Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]", "");
    }

    /// <summary>
    /// Builds candidate keys from the file name and looks each one up in RoleWords, where element 0
    /// of each row is the role and the rest are its spellings. The first hit wins, in key order and
    /// then table order. If nothing matches, it falls back to XRole on the name without its
    /// extension.
    /// </summary>
    public static string GuessRole(string file)
    {
        string name = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
        // Strips leading numbering, so "03 - busy" becomes "busy".
        name = Regex.Replace(name, @"^\d+[\s._-]*", "");

        var keys = new List<string>();
        // The second form drops a trailing number or size word: "arrow_large" becomes "arrow" and
        // "busy-2" becomes "busy".
        string[] forms = { name, Regex.Replace(name, @"[\s._-]+(\d+|x?l|large|small)$", "") };
        foreach (string form in forms)
        {
            keys.Add(Norm(form));
            // For names of several words, the last two words joined and the last word alone are
            // also tried. For "my pack normal select" the keys are "mypacknormalselect",
            // "normalselect" and "select", so a whole-name match takes precedence.
            string[] parts = Regex.Split(form, @"[\s._-]+");
            if (parts.Length >= 2)
            {
                keys.Add(Norm(parts[parts.Length - 2] + parts[parts.Length - 1]));
                keys.Add(Norm(parts[parts.Length - 1]));
            }
        }

        foreach (string key in keys)
            foreach (string[] words in RoleWords)
                for (int n = 1; n < words.Length; n++)
                    if (words[n] == key)
                        return words[0];

        return XRole(Path.GetFileNameWithoutExtension(file));
    }

    /// <summary>
    /// Case-insensitive lookup in Roles that returns the canonical spelling, or "" when the name is
    /// not a role.
    /// </summary>
    private static string RoleOf(string name)
    {
        foreach (string role in Roles)
            if (string.Equals(role, name, StringComparison.OrdinalIgnoreCase))
                return role;
        return "";
    }

    /// <summary>
    /// Parses a Windows cursor .inf. It gathers the [Strings] values first, then substitutes %key%
    /// tokens into the kept lines, which lets lines refer to strings defined further down the file.
    /// It returns a map of role to file leaf name, and sets scheme from a scheme line or
    /// SCHEME_NAME.
    /// </summary>
    public static Dictionary<string, string> ParseInf(string text, out string scheme)
    {
        scheme = "";
        var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string section = "";
        var lines = new List<string>();

        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim('\r', ' ', '\t');
            if (line.Length == 0 || line.StartsWith(";"))
                continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                // Section names are trimmed and lowercased, so "[ Strings ]" is recognised.
                section = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant();
            }
            else if (section == "strings")
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    strings[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Trim('"');
            }
            else
            {
                // Lines from every other section are kept, to be matched only after all strings
                // are known.
                lines.Add(line);
            }
        }

        Func<string, string> expand = s =>
        {
            // Up to four passes resolve nested references, such as %A% whose value contains %B%.
            // Unknown tokens are left as they are, so the loop stops after four passes. An
            // undefined %10% becomes empty.
            for (int pass = 0; pass < 4 && s.Contains("%"); pass++)
            {
                s = Regex.Replace(s, "%([^%]+)%", m =>
                {
                    string key = m.Groups[1].Value;
                    return strings.ContainsKey(key) ? strings[key] : key == "10" ? "" : m.Value;
                });
            }
            return s;
        };

        Func<string, string> leafOf = p =>
        {
            // Keeps only the file name after the last separator; forward slashes are converted
            // first. For example, "%10%\Cursors\Pack\arrow.cur" gives "arrow.cur".
            p = expand(p).Trim().Trim('"').Replace('/', '\\');
            int cut = p.LastIndexOf('\\');
            return cut < 0 ? p : p.Substring(cut + 1);
        };

        var direct = new Dictionary<string, string>();
        var fromScheme = new Dictionary<string, string>();
        foreach (string line in lines)
        {
            // Matches HKCU,"Control Panel\Cursors",<value name>,<flags>,<path>. Group 1 is the
            // value name, made of letters and hyphens, and group 2 is the path. The first line for
            // a role wins.
            Match m = Regex.Match(line,
                "^HKCU\\s*,\\s*\"?Control Panel\\\\Cursors\"?\\s*,\\s*\"?([A-Za-z\\-]+)\"?\\s*,\\s*[^,]*,\\s*\"?([^\"]+)\"?\\s*$",
                RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string role = RoleOf(m.Groups[1].Value);
                if (role != "" && !direct.ContainsKey(role))
                {
                    string leaf = leafOf(m.Groups[2].Value);
                    if (leaf != "")
                        direct[role] = leaf;
                }
                continue;
            }

            // A scheme line's value name is the scheme name, and its data is a quoted,
            // comma-separated list of paths in Roles order. The n-th path goes to Roles[n], and
            // paths beyond Roles.Length are ignored. With several scheme lines, the last name is
            // kept, but the first file for each role is kept.
            m = Regex.Match(line,
                "^HKCU\\s*,\\s*\"?Control Panel\\\\Cursors\\\\Schemes\"?\\s*,\\s*\"?([^\",]*)\"?\\s*,\\s*[^,]*,\\s*\"(.+)\"\\s*$",
                RegexOptions.IgnoreCase);
            if (m.Success)
            {
                scheme = expand(m.Groups[1].Value).Trim();
                string[] files = expand(m.Groups[2].Value).Split(',');
                for (int n = 0; n < files.Length && n < Roles.Length; n++)
                {
                    string leaf = leafOf(files[n]);
                    if (leaf != "" && !fromScheme.ContainsKey(Roles[n]))
                        fromScheme[Roles[n]] = leaf;
                }
            }
        }

        if (scheme == "" && strings.ContainsKey("SCHEME_NAME"))
            scheme = strings["SCHEME_NAME"];

        // Scheme entries only fill roles that no direct line already set.
        foreach (KeyValuePair<string, string> pair in fromScheme)
            if (!direct.ContainsKey(pair.Key))
                direct[pair.Key] = pair.Value;

        return direct;
    }

    /// <summary>
    /// Decodes text using its byte-order mark: UTF-16LE, or UTF-8. Without a mark it uses
    /// Encoding.Default.
    /// </summary>
    private static string ReadText(byte[] b)
    {
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
            return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        return Encoding.Default.GetString(b);
    }

    /// <summary>
    /// Returns null if there is no opener, if the declared size exceeds max, or if more than max
    /// bytes are actually read. The last check still applies when the declared size is lower than
    /// the real one. The caller treats null as "too large".
    /// </summary>
    private static byte[] ReadEntry(SlySound.Entry e, long max)
    {
        if (e.Open == null || e.Size > max)
            return null;

        using (Stream input = e.Open())
        using (var output = new MemoryStream())
        {
            var buffer = new byte[65536];
            long read = 0;
            int got;
            while ((got = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                read += got;
                // The limit is checked before the bytes are written, so no more than max bytes are
                // ever buffered.
                if (read > max)
                    return null;
                output.Write(buffer, 0, got);
            }
            return output.ToArray();
        }
    }

    private static string Extract(string src, string dir, string variant)
    {
        if (string.IsNullOrEmpty(dir))
            return "{\"ok\":false,\"error\":\"no --dir\"}";

        var problems = new List<string>();
        var items = new List<Item>();
        string lower = src.ToLowerInvariant();
        // When src is an .inf file, its folder is opened instead, so the pointer files next to it
        // are found.
        if (File.Exists(src) && lower.EndsWith(".inf"))
            src = Path.GetDirectoryName(Path.GetFullPath(src));

        string error = null;
        // These are static settings on SlySound, set before OpenSource. The filter keeps xcursor
        // files, .cur, .ani, .inf, licence files and index.theme, and both settings stay in effect
        // after this call.
        SlySound.MaxEntries = 3000;
        SlySound.ExtraAllow = n =>
        {
            string leaf = n.Substring(n.LastIndexOf('/') + 1);
            string ext = Path.GetExtension(leaf).ToLowerInvariant();
            return IsXcurPath(n) || ext == ".cur" || ext == ".ani" || ext == ".inf" || IsLicenceName(leaf)
                || leaf.Equals("index.theme", StringComparison.OrdinalIgnoreCase);
        };

        SlySound.Source source;
        if (File.Exists(src) && (lower.EndsWith(".cur") || lower.EndsWith(".ani")))
        {
            // A copy for the lambda; src is reassigned further down.
            string single = src;
            source = new SlySound.Source { Kind = "file" };
            source.Entries.Add(new SlySound.Entry
            {
                Full = Path.GetFileName(src),
                Size = new FileInfo(src).Length,
                Open = () => File.OpenRead(single)
            });
        }
        else
        {
            source = SlySound.OpenSource(src, out error);
        }

        if (source == null)
            return "{\"ok\":false,\"error\":" + Q(error) + "}";

        string kind;
        using (source)
        {
            kind = source.Kind;
            long total = 0;
            foreach (SlySound.Entry entry in source.Entries)
            {
                // Separators are normalised and a leading "./" is removed; directory entries are
                // skipped.
                string path = entry.Full.Replace('\\', '/');
                if (path.StartsWith("./"))
                    path = path.Substring(2);
                if (path.EndsWith("/"))
                    continue;

                string[] parts = path.Split('/');
                // A path counts as outside if it is absolute, contains a colon, has more than five
                // segments, or has a "." or ".." segment. It is only reported when the file is one
                // that would be kept.
                bool outside = path.StartsWith("/") || path.Contains(":") || parts.Length > 5;
                foreach (string part in parts)
                    if (part == ".." || part == ".")
                        outside = true;

                string leaf = parts[parts.Length - 1];
                string ext = Path.GetExtension(leaf).ToLowerInvariant();
                bool isXcur = IsXcurPath(path);
                bool isTheme = leaf.Equals("index.theme", StringComparison.OrdinalIgnoreCase);
                bool wanted = isXcur || isTheme || ext == ".cur" || ext == ".ani" || ext == ".inf"
                    || ext == ".ini" || ext == ".txt" || ext == ".png" || IsLicenceName(leaf);
                if (!wanted)
                    continue;

                if (outside)
                {
                    problems.Add(leaf + ": a path outside the pack");
                    continue;
                }
                if (items.Count >= MaxFiles)
                {
                    problems.Add("more than " + MaxFiles + " files: the rest is left out");
                    break;
                }

                // The size limit depends on the type: xcursor, .cur, .ani, or anything else.
                long max = isXcur ? MaxXcur : ext == ".cur" ? MaxCur : ext == ".ani" ? MaxAni : MaxOther;
                byte[] data = ReadEntry(entry, max);
                if (data == null)
                {
                    problems.Add(leaf + ": too large");
                    continue;
                }
                if (isXcur)
                {
                    // Xcursor candidates are kept only when the data starts with "Xc"; others are
                    // dropped silently. Kept ones are tagged ".xcur" for the steps below.
                    if (data.Length < 4 || data[0] != 'X' || data[1] != 'c')
                        continue;
                    ext = ".xcur";
                }

                // The running total counts only kept items. Going over MaxTotal aborts the whole
                // extraction.
                total += data.Length;
                if (total > MaxTotal)
                    return "{\"ok\":false,\"error\":\"the pack is larger than 150 MB\"}";

                items.Add(new Item { Path = path, Leaf = leaf, Ext = ext, Data = data });
            }
        }

        // Every .inf is listed as a variant. The one used is the requested variant if given, else
        // a path containing regular/normal/standard/default, else the shortest path.
        List<Item> infs = items.FindAll(i => i.Ext == ".inf");
        var variants = new List<string>();
        Item inf = null;
        foreach (Item found in infs)
            variants.Add(VariantName(found.Path));
        if (infs.Count > 0)
        {
            if (!string.IsNullOrEmpty(variant))
                inf = infs.Find(i => string.Equals(VariantName(i.Path), variant, StringComparison.OrdinalIgnoreCase));
            if (inf == null)
                inf = infs.Find(i => Regex.IsMatch(i.Path, "(?i)(regular|normal|standard|default)"));
            if (inf == null)
            {
                infs.Sort((a, b) => a.Path.Length.CompareTo(b.Path.Length));
                inf = infs[0];
            }
        }

        // The folder prefix of the chosen .inf, with a trailing slash, or "" when the .inf sits at
        // the root.
        string infDir = inf == null ? null
            : inf.Path.Contains("/") ? inf.Path.Substring(0, inf.Path.LastIndexOf('/') + 1) : "";
        string xDir = null;
        if (inf == null)
        {
            var xDirs = new List<string>();
            foreach (Item found in items)
            {
                if (found.Ext != ".xcur")
                    continue;
                // The theme folder is the path without "cursors/<leaf>", so
                // "Neon/cursors/left_ptr" gives "Neon/".
                string themeDir = found.Path.Substring(0, found.Path.Length - ("cursors/" + found.Leaf).Length);
                if (!xDirs.Contains(themeDir))
                    xDirs.Add(themeDir);
            }
            if (xDirs.Count > 0)
            {
                // Shortest first, with ordinal ties, so the last fallback is the shallowest theme.
                xDirs.Sort((a, b) => a.Length == b.Length ? string.CompareOrdinal(a, b) : a.Length.CompareTo(b.Length));
                if (!string.IsNullOrEmpty(variant))
                    xDir = xDirs.Find(d => string.Equals(XVariant(d), variant, StringComparison.OrdinalIgnoreCase));
                // Prefers a light or regular theme that is not a left-handed one.
                if (xDir == null)
                    xDir = xDirs.Find(d => Regex.IsMatch(XVariant(d), "(?i)(regular|default|light|white|classic)")
                        && !Regex.IsMatch(XVariant(d), "(?i)(left|hand)"));
                if (xDir == null)
                    xDir = xDirs[0];
                if (xDirs.Count > 1)
                    foreach (string d in xDirs)
                        variants.Add(XVariant(d));
                // infDir is reused as the scope prefix for the chosen theme folder.
                infDir = xDir;
            }
        }

        // In scope means inside the chosen folder or at the archive root. With no .inf and no
        // theme, everything is in scope.
        Func<Item, bool> inScope = i => infDir == null
            || i.Path.StartsWith(infDir, StringComparison.OrdinalIgnoreCase)
            || !i.Path.Contains("/");

        var meta = new Dictionary<string, string>();
        var chosen = new Dictionary<string, Item>();
        string how = "names";

        // pack.ini takes the highest priority. [pack] keys are lowercased into meta, with values
        // capped at 600 characters. Each [cursors] line maps a role to a leaf found anywhere in
        // the pack, and later lines overwrite earlier ones.
        Item packIni = items.Find(i => i.Leaf.Equals("pack.ini", StringComparison.OrdinalIgnoreCase));
        if (packIni != null)
        {
            string section = "";
            foreach (string raw in ReadText(packIni.Data).Split('\n'))
            {
                string line = raw.Trim('\r', ' ', '\t');
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']').ToLowerInvariant();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0 || line.StartsWith(";"))
                    continue;

                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (section == "pack")
                {
                    meta[key.ToLowerInvariant()] = value.Length > 600 ? value.Substring(0, 600) : value;
                }
                else if (section == "cursors")
                {
                    string role = RoleOf(key);
                    Item file = items.Find(i => i.Leaf.Equals(value, StringComparison.OrdinalIgnoreCase));
                    if (role != "" && file != null)
                        chosen[role] = file;
                }
            }
            if (chosen.Count > 0)
                how = "pack.ini";
        }

        // The .inf is used only when pack.ini assigned nothing. Each named file must be in scope
        // and be a .cur or .ani; names that cannot be found are reported.
        if (chosen.Count == 0 && inf != null)
        {
            string scheme;
            Dictionary<string, string> named = ParseInf(ReadText(inf.Data), out scheme);
            foreach (KeyValuePair<string, string> pair in named)
            {
                // A copy for the lambda to capture.
                KeyValuePair<string, string> kv = pair;
                Item file = items.Find(i => inScope(i)
                    && i.Leaf.Equals(kv.Value, StringComparison.OrdinalIgnoreCase)
                    && (i.Ext == ".cur" || i.Ext == ".ani"));
                if (file != null)
                    chosen[kv.Key] = file;
                else
                    problems.Add("the .inf names " + kv.Value + " for " + kv.Key + ", which is not in the pack");
            }
            if (scheme != "" && !meta.ContainsKey("name"))
                meta["name"] = scheme;
            if (chosen.Count > 0)
                how = "inf";
        }

        if (chosen.Count == 0 && xDir != null)
        {
            // Each XNames row holds the role first, then candidate names, tried in order until one
            // exists in the theme's cursors folder.
            foreach (string[] names in XNames)
            {
                for (int n = 1; n < names.Length && !chosen.ContainsKey(names[0]); n++)
                {
                    string want = xDir + "cursors/" + names[n];
                    Item file = items.Find(i => i.Ext == ".xcur" && i.Path.Equals(want, StringComparison.OrdinalIgnoreCase));
                    if (file != null)
                        chosen[names[0]] = file;
                }
            }

            Item theme = items.Find(i => i.Path.Equals(xDir + "index.theme", StringComparison.OrdinalIgnoreCase));
            if (theme != null)
            {
                // Name= and Comment= from index.theme fill name and about only if they are still
                // unset.
                foreach (string raw in ReadText(theme.Data).Split('\n'))
                {
                    string line = raw.Trim('\r', ' ', '\t');
                    if (line.StartsWith("Name=") && !meta.ContainsKey("name"))
                        meta["name"] = line.Substring(5).Trim();
                    if (line.StartsWith("Comment=") && !meta.ContainsKey("about"))
                        meta["about"] = line.Substring(8).Trim();
                }
            }
            if (!meta.ContainsKey("name") && XVariant(xDir) != "")
                meta["name"] = XVariant(xDir).Replace('_', ' ').Replace('-', ' ');
            if (chosen.Count > 0)
                how = "xcursor";
        }

        // If the pack has a default or left_ptr .cur/.ani, its files are treated as X-style names,
        // so XRole is tried first for every file.
        bool xNamed = items.Exists(i => (i.Ext == ".cur" || i.Ext == ".ani")
            && Regex.IsMatch(i.Leaf, @"^(default|left_ptr)\.(cur|ani)$", RegexOptions.IgnoreCase));
        // This pass always runs and fills the remaining roles from file names. The first in-scope
        // file per role wins, a file already chosen is not reused, and how keeps its earlier
        // value.
        foreach (Item item in items)
        {
            if (item.Ext != ".cur" && item.Ext != ".ani")
                continue;
            if (!inScope(item))
                continue;
            string role = xNamed ? XRole(Path.GetFileNameWithoutExtension(item.Leaf)) : "";
            if (role == "")
                role = GuessRole(item.Leaf);
            if (role != "" && !chosen.ContainsKey(role) && !chosen.ContainsValue(item))
                chosen[role] = item;
        }

        if (chosen.Count == 0)
            return "{\"ok\":false,\"error\":\"no pointer files SlyPilot could match to Windows' pointers\",\"problems\":" + Arr(problems) + "}";

        Directory.CreateDirectory(dir);
        var rolesJson = new StringBuilder();
        int written = 0;
        int enlarged = 0;
        string title = null;
        string artist = null;
        // Files are written in Roles order. A pointer that ParseAny rejects is reported and its
        // role is skipped.
        foreach (string role in Roles)
        {
            if (!chosen.ContainsKey(role))
                continue;
            Item item = chosen[role];

            Ptr ptr;
            try
            {
                ptr = ParseAny(item.Data, item.Leaf);
            }
            catch (Exception ex)
            {
                problems.Add(item.Leaf + " (" + role + "): left out, " + ex.Message);
                continue;
            }

            // enlarged counts roles that had at least one size added.
            int added = AddSizes(ptr);
            if (added > 0)
                enlarged++;
            string fit = FitAni(ptr);
            if (fit != "")
                problems.Add(role + ": " + fit);
            // Title and artist come from the first pointer, in Roles order, that carries them.
            if (ptr.Title != null && title == null)
                title = ptr.Title;
            if (ptr.Artist != null && artist == null)
                artist = ptr.Artist;

            bool animated = ptr.Frames.Count > 1;
            string ext = animated ? ".ani" : ".cur";
            // A pointer with more than one frame is written as .ani, otherwise as .cur from its
            // first frame.
            byte[] bytes = animated ? WriteAni(ptr) : WriteCur(ptr.Frames[0]);
            File.WriteAllBytes(Path.Combine(dir, role + ext), bytes);

            // Lists the widths from the first frame, for example "32 48 64".
            var sizes = new List<string>();
            foreach (Img img in ptr.Frames[0])
                sizes.Add(img.W.ToString());

            rolesJson.Append(written > 0 ? "," : "")
                .Append("{\"role\":").Append(Q(role))
                .Append(",\"file\":").Append(Q(role + ext))
                .Append(",\"from\":").Append(Q(item.Leaf))
                .Append(",\"frames\":").Append(ptr.Frames.Count)
                .Append(",\"sizes\":").Append(Q(string.Join(" ", sizes.ToArray())))
                .Append(",\"added\":").Append(added)
                .Append("}");
            written++;
        }

        if (written == 0)
            return "{\"ok\":false,\"error\":\"none of the pointer files could be read\",\"problems\":" + Arr(problems) + "}";

        // The cover is cover.png if present, otherwise a PNG whose name contains preview, cover or
        // scheme. It is re-encoded as PNG only if both sides are at most 2048; a larger image is
        // skipped without a problem entry.
        Item cover = items.Find(i => i.Leaf.Equals("cover.png", StringComparison.OrdinalIgnoreCase))
            ?? items.Find(i => i.Ext == ".png" && Regex.IsMatch(i.Leaf, "(?i)preview|cover|scheme"));
        string coverFile = "";
        if (cover != null)
        {
            try
            {
                using (var ms = new MemoryStream(cover.Data))
                using (var bmp = new Bitmap(ms))
                {
                    if (bmp.Width <= 2048 && bmp.Height <= 2048)
                    {
                        bmp.Save(Path.Combine(dir, "cover.png"), ImageFormat.Png);
                        coverFile = "cover.png";
                    }
                }
            }
            catch
            {
                problems.Add(cover.Leaf + ": not a picture");
            }
        }

        // An in-scope licence is preferred, else any licence in the pack. It is written as UTF-8
        // without a BOM.
        Item licence = items.Find(i => IsLicenceName(i.Leaf) && inScope(i))
            ?? items.Find(i => IsLicenceName(i.Leaf));
        if (licence != null)
            File.WriteAllText(Path.Combine(dir, "LICENSE.txt"), ReadText(licence.Data), new UTF8Encoding(false));

        if (!meta.ContainsKey("name") && title != null)
            meta["name"] = title;
        if (!meta.ContainsKey("author") && artist != null)
            meta["author"] = artist;
        // The last fallback is the source's own name: "C:\packs\Neon_Blue.zip" gives "Neon Blue".
        // TrimEnd handles folder paths that end in a slash.
        if (!meta.ContainsKey("name"))
            meta["name"] = Path.GetFileNameWithoutExtension(src.TrimEnd('\\', '/')).Replace('_', ' ').Replace('-', ' ');

        Preview(dir);

        var json = new StringBuilder("{\"ok\":true,\"kind\":").Append(Q(kind)).Append(",\"how\":").Append(Q(how));
        // Metadata keys are emitted in this fixed order, and only those present; every value goes
        // through Q.
        foreach (string key in new[] { "name", "id", "version", "author", "licence", "about", "credits", "url" })
        {
            if (meta.ContainsKey(key))
                json.Append(",\"").Append(key).Append("\":").Append(Q(meta[key]));
        }
        json.Append(",\"cover\":").Append(Q(coverFile))
            .Append(",\"licencefile\":").Append(Q(licence != null ? "LICENSE.txt" : ""));
        json.Append(",\"enlarged\":").Append(enlarged)
            .Append(",\"variants\":").Append(Arr(variants))
            .Append(",\"variant\":").Append(Q(inf != null ? VariantName(inf.Path) : xDir != null ? XVariant(xDir) : ""));
        json.Append(",\"roles\":[").Append((object)rolesJson).Append("],\"problems\":").Append(Arr(problems)).Append("}");
        return json.ToString();
    }

    /// <summary>
    /// Matches names such as "LICENSE", "licence.txt", "COPYING" and "credits-fonts.md", but not
    /// "mylicense.txt", because the name must begin with one of the words.
    /// </summary>
    private static bool IsLicenceName(string leaf)
    {
        return Regex.IsMatch(leaf, @"^(licen[cs]e|copying|credits|authors)([-_. ].*)?(\.txt|\.md)?$", RegexOptions.IgnoreCase);
    }
}
