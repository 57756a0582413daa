/*
 * Packs calendar folders and a few root text files into a zip with a JSON manifest, inspects such
 * a zip, and merges it back into the store. Make writes calendars/<id>/calendar.ini plus that
 * folder's .ics files, then the extras, then backup.json. Read scans an archive into an Info
 * without writing anything. Restore relies on Read's verdict, can move current data to a trash
 * folder, and then copies in entries that do not already exist. ManifestJson and InfoJson
 * serialize an Info with the same per-calendar layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace PriraRa
{
    public static class PimBackup
    {
        /// <summary>
        /// 400 * 1024 * 1024 = 419,430,400 bytes. Read compares this with the summed uncompressed
        /// entry lengths, not with the size of the zip file.
        /// </summary>
        const long MaxBytes = 400L * 1024 * 1024;
        /// <summary>
        /// Checked before any entry is opened, so a zip with a huge directory is rejected without
        /// reading any entry.
        /// </summary>
        const int MaxEntries = 200000;
        /// <summary>
        /// Group 1 is the calendar id, group 2 is the file name with extension, and group 3 is
        /// "ics" or "ini". Neither group allows a slash, so only two-level paths match. Names such
        /// as ".." still match, which is why Restore also checks the resolved path.
        /// </summary>
        static readonly Regex Entry = new Regex(@"^calendars/([A-Za-z0-9._@-]{1,64})/([A-Za-z0-9._@ \-]{1,160}\." + "(ics|ini))$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Stored at the zip root under these exact names and restored to PimStore.Root.
        /// </summary>
        static readonly string[] Extras = { "tasklinks.txt", "actions.txt", "attachments.txt" };
        /// <summary>
        /// Gives 8 digits, a 'T' and 6 digits, which fits the [0-9T]* pattern Read uses to take
        /// "created" back out of the manifest.
        /// </summary>
        static string St(DateTime d) { return d.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Returns an Info with Valid set and Bytes set to the finished zip's size on disk.
        /// </summary>
        public static Info Make(string zipPath)
        {
            Info s = new Info();
            // The archive is built under a temporary name so an existing backup at zipPath is
            // replaced only after the new one is complete. A leftover .tmp is deleted first
            // because Create mode refuses an existing file.
            string tmp = zipPath + ".tmp";
            if (File.Exists(tmp)) { File.Delete(tmp); }
            using (ZipArchive z = ZipFile.Open(tmp, ZipArchiveMode.Create))
            {
                if (Directory.Exists(PimStore.CalRoot))
                {
                    foreach (string dir in Directory.GetDirectories(PimStore.CalRoot))
                    {
                        string ini = Path.Combine(dir, "calendar.ini");
                        string id = Path.GetFileName(dir);
                        // Folders without calendar.ini, or whose name would not match Entry's id
                        // group, are skipped, so everything archived can be recognized by Read.
                        if (!File.Exists(ini) || !Regex.IsMatch(id, @"^[A-Za-z0-9._@-]{1,64}$")) { continue; }
                        PimCalendar m = PimStore.ReadCalendar(dir);
                        Cal c = new Cal { Id = id, Name = m.Name, Kind = m.Kind, Source = m.Source };
                        z.CreateEntryFromFile(ini, "calendars/" + id + "/calendar.ini", CompressionLevel.Optimal);
                        foreach (string fi in Directory.GetFiles(dir, "*.ics"))
                        {
                            string n = Path.GetFileName(fi);
                            // Non-matching .ics names are neither archived nor counted in Items.
                            if (!Regex.IsMatch(n, @"^[A-Za-z0-9._@ \-]{1,160}\.ics$")) { continue; }
                            z.CreateEntryFromFile(fi, "calendars/" + id + "/" + n, CompressionLevel.Optimal);
                            c.Items++;
                        }
                        s.Cals.Add(c); s.Items += c.Items;
                    }
                }
                foreach (string e in Extras)
                {
                    string f = Path.Combine(PimStore.Root, e);
                    if (File.Exists(f)) { z.CreateEntryFromFile(f, e, CompressionLevel.Optimal); }
                }
                // The manifest is written last so it can carry the totals counted above.
                s.Created = St(PimStore.Clock());
                ZipArchiveEntry m2 = z.CreateEntry("backup.json", CompressionLevel.Optimal);
                using (StreamWriter w = new StreamWriter(m2.Open(), new UTF8Encoding(false)))
                { w.Write(ManifestJson(s)); }
            }
            // File.Move will not overwrite an existing file, so the old backup is removed just
            // before the move.
            if (File.Exists(zipPath)) { File.Delete(zipPath); }
            File.Move(tmp, zipPath);
            s.Bytes = new FileInfo(zipPath).Length;
            s.Valid = true; return s;
        }

        public static string ManifestJson(Info i)
        {
            // Read marks an archive valid only when the manifest text contains the "pim-backup"
            // kind written here.
            StringBuilder b = new StringBuilder("{\"app\":\"SlyPilot\",\"kind\":\"pim-backup\",\"version\":1,\"created\":" + PimCli.J(i.Created) + ",\"items\":" + i.Items + ",\"calendars\":[");
            int k = 0;
            foreach (Cal c in i.Cals)
            {
                // k++ > 0 puts a comma before every calendar object except the first.
                b.Append(k++ > 0 ? "," : "").Append("{\"id\":").Append(PimCli.J(c.Id)).Append(",\"name\":").Append(PimCli.J(c.Name)).Append(",\"kind\":").Append(PimCli.J(c.Kind)).Append(",\"source\":").Append(PimCli.J(c.Source)).Append(",\"items\":").Append(c.Items).Append("}");
            }
            return b.Append("]}").ToString();
        }

        /// <summary>
        /// Exceptions from opening or enumerating the zip are caught below and reported through
        /// Why. Failures reading a single entry are ignored, and that entry simply contributes
        /// nothing.
        /// </summary>
        public static Info Read(string zipPath)
        {
            Info s = new Info();
            try
            {
                using (ZipArchive z = ZipFile.OpenRead(zipPath))
                {
                    if (z.Entries.Count > MaxEntries)
                    {
                        s.Why = "too many files in it";
                        return s;
                    }
                    long tot = 0;
                    Dictionary<string, Cal> by = new Dictionary<string, Cal>(StringComparer.Ordinal);
                    foreach (ZipArchiveEntry e in z.Entries)
                    {
                        // Every entry's uncompressed length counts toward the limit, including
                        // entries that are skipped.
                        tot += e.Length;
                        // Backslash separators are normalized so such archives still match Entry
                        // and the extras names.
                        string n = e.FullName.Replace('\\', '/');
                        if (n == "backup.json")
                        {
                            try
                            {
                                using (StreamReader r = new StreamReader(e.Open(), new UTF8Encoding(false)))
                                {
                                    string t = r.ReadToEnd();
                                    // Without backup.json, or without the kind string in it, Valid
                                    // stays false.
                                    Match m = Regex.Match(t, "\"created\":\"([0-9T]*)\"");
                                    if (m.Success) { s.Created = m.Groups[1].Value; }
                                    s.Valid = t.Contains("\"pim-backup\"");
                                }
                            }
                            catch (Exception) { }
                            continue;
                        }
                        Match f = Entry.Match(n);
                        if (!f.Success) { continue; }
                        Cal c;
                        // The first entry seen for an id creates its Cal in archive order. Its ini
                        // and ics entries then update that same object.
                        if (!by.TryGetValue(f.Groups[1].Value, out c))
                        {
                            c = new Cal { Id = f.Groups[1].Value };
                            by[c.Id] = c; s.Cals.Add(c);
                        }
                        // .ics entries are only counted, never opened.
                        if (f.Groups[3].Value == "ics") { c.Items++; s.Items++; continue; }
                        try
                        {
                            using (StreamReader r2 = new StreamReader(e.Open(), new UTF8Encoding(false)))
                            {
                                foreach (string raw in r2.ReadToEnd().Split('\n'))
                                {
                                    string ln = raw.Trim();
                                    int eq = ln.IndexOf('=');
                                    // Skips lines without '=' or starting with it. A repeated key
                                    // overwrites the earlier value.
                                    if (eq <= 0) { continue; }
                                    string k = ln.Substring(0, eq).Trim(), v = ln.Substring(eq + 1).Trim();
                                    if (k == "name") c.Name = v;
                                    else if (k == "kind") c.Kind = v;
                                    else if (k == "source") c.Source = v;
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                    s.Bytes = tot;
                    // The size verdict is reached only after the whole loop and overrides any
                    // Valid set from the manifest.
                    if (tot > MaxBytes)
                    {
                        s.Why = "it is bigger than a calendar backup can be";
                        s.Valid = false;
                        return s;
                    }
                    if (!s.Valid) { s.Why = "it is not a SlyPilot calendar backup"; }
                    // A valid manifest with no matching calendar entries is still rejected.
                    if (s.Valid && s.Cals.Count == 0) { s.Valid = false; s.Why = "there is no calendar in it"; }
                }
            }
            catch (Exception x) { s.Valid = false; s.Why = "it could not be read as a zip file (" + x.Message + ")"; }
            return s;
        }

        /// <summary>
        /// A calendar that was synced over CalDAV must not come back from
        /// a backup still saying it is one: restoring it as CalDAV with
        /// nothing to sync it would fail on the first read of its server.
        /// </summary>
        static string Plain(string ini)
        {
            // Drops sync bookkeeping keys and rewrites source=caldav to source=local. Blank lines
            // are removed and line endings become CRLF.
            StringBuilder b = new StringBuilder();
            string[] own = { "account", "href", "etag", "lastmodified", "lasterror", "lastsync" };
            foreach (string raw in ini.Replace("\r", "").Split('\n'))
            {
                string ln = raw.Trim();
                if (ln == "") { continue; }
                int eq = ln.IndexOf('=');
                // Keys are lowercased, so "Href=x" is dropped too. A line with no '=' is compared
                // whole.
                string k = eq > 0 ? ln.Substring(0, eq).Trim().ToLowerInvariant() : ln;
                if (Array.IndexOf(own, k) >= 0) { continue; }
                // Example: "source = caldav" gives k "source" and value "caldav", so the line
                // becomes "source=local".
                if (k == "source" && ln.Substring(eq + 1).Trim() == "caldav") { ln = "source=local"; }
                b.Append(ln).Append("\r\n");
            }
            return b.ToString();
        }

        /// <summary>
        /// Returns "" on success, or the reason text when Read rejects the archive. Counts and the
        /// trash folder are passed out.
        /// </summary>
        public static string Restore(string zipPath, bool replace, out int added, out int newCals, out string trashDir)
        {
            added = 0; newCals = 0; trashDir = "";
            Info info = Read(zipPath);
            // Nothing is moved or written unless Read accepted the archive.
            if (!info.Valid) { return info.Why != "" ? info.Why : "it is not a SlyPilot calendar backup"; }
            // The trailing separator keeps the later prefix check from accepting a sibling folder
            // whose name merely starts with the root's name.
            string root = Path.GetFullPath(PimStore.CalRoot).TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(PimStore.CalRoot);
            if (replace)
            {
                // With replace, current calendar folders and extras are moved, not deleted, into a
                // folder named from the clock to the second.
                trashDir = Path.Combine(PimStore.Root, "trash", "restore_" + PimStore.Clock().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                Directory.CreateDirectory(trashDir);
                foreach (string dir in Directory.GetDirectories(PimStore.CalRoot))
                { Directory.Move(dir, Path.Combine(trashDir, Path.GetFileName(dir))); }
                foreach (string e in Extras)
                {
                    string f = Path.Combine(PimStore.Root, e);
                    if (File.Exists(f)) { File.Move(f, Path.Combine(trashDir, e)); }
                }
            }
            using (ZipArchive z = ZipFile.OpenRead(zipPath))
            {
                HashSet<string> fresh = new HashSet<string>(StringComparer.Ordinal);
                foreach (ZipArchiveEntry e in z.Entries)
                {
                    string n = e.FullName.Replace('\\', '/');
                    // Extras are merged line by line. Example: an existing file with a, b and a
                    // backup with b, c ends as a, b, c. Lines already in the file, duplicates
                    // included, keep their order. After a replace the files were moved away, so
                    // the body is written as is.
                    if (Array.IndexOf(Extras, n) >= 0)
                    {
                        string dest = Path.Combine(PimStore.Root, n), body;
                        using (StreamReader r = new StreamReader(e.Open(), new UTF8Encoding(false)))
                        { body = r.ReadToEnd(); }
                        if (File.Exists(dest))
                        {
                            HashSet<string> had = new HashSet<string>(File.ReadAllLines(dest, new UTF8Encoding(false)));
                            List<string> all = new List<string>(File.ReadAllLines(dest, new UTF8Encoding(false)));
                            foreach (string ln in body.Replace("\r", "").Split('\n'))
                            { if (ln != "" && had.Add(ln)) { all.Add(ln); } }
                            PimStore.WriteAtomic(dest, string.Join("\r\n", all.ToArray()) + "\r\n");
                        }
                        else { PimStore.WriteAtomic(dest, body); }
                        continue;
                    }
                    Match m = Entry.Match(n); if (!m.Success) { continue; }
                    string id = m.Groups[1].Value, name = m.Groups[2].Value;
                    string dir = Path.Combine(PimStore.CalRoot, id), file = Path.Combine(dir, name);
                    string full = Path.GetFullPath(file);
                    // Drops any entry whose resolved path leaves the calendar root, for example an
                    // id of "..".
                    if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) { continue; }
                    string parent = Path.GetDirectoryName(full);
                    // Existing files are never overwritten, so local versions win over archived
                    // ones.
                    bool exists = File.Exists(full);
                    if (m.Groups[3].Value == "ini")
                    {
                        if (!exists)
                        {
                            Directory.CreateDirectory(parent);
                            string ini;
                            using (StreamReader r = new StreamReader(e.Open(), new UTF8Encoding(false)))
                            { ini = r.ReadToEnd(); }
                            PimStore.WriteAtomic(full, Plain(ini));
                            // newCals counts each id once, and only when its calendar.ini was
                            // newly written.
                            if (fresh.Add(id)) { newCals++; }
                        }
                    }
                    else if (!exists && File.Exists(Path.Combine(parent, "calendar.ini")))
                    {
                        string ics;
                        using (StreamReader r = new StreamReader(e.Open(), new UTF8Encoding(false)))
                        { ics = r.ReadToEnd(); }
                        File.WriteAllText(full, ics, new UTF8Encoding(false));
                        added++;
                    }
                }
            }
            // The store is refreshed once, after all files are in place.
            PimStore.Refresh();
            return "";
        }

        /// <summary>
        /// Same calendar layout as ManifestJson, plus Read's verdict, byte total and reason.
        /// </summary>
        public static string InfoJson(Info i)
        {
            StringBuilder b = new StringBuilder("{\"ok\":" + (i.Valid ? "true" : "false") + ",\"created\":" + PimCli.J(i.Created) + ",\"items\":" + i.Items + ",\"bytes\":" + i.Bytes + ",\"why\":" + PimCli.J(i.Why) + ",\"calendars\":[");
            int k = 0;
            foreach (Cal c in i.Cals)
            {
                b.Append(k++ > 0 ? "," : "").Append("{\"id\":").Append(PimCli.J(c.Id)).Append(",\"name\":").Append(PimCli.J(c.Name)).Append(",\"kind\":").Append(PimCli.J(c.Kind)).Append(",\"source\":").Append(PimCli.J(c.Source)).Append(",\"items\":").Append(c.Items).Append("}");
            }
            return b.Append("]}").ToString();
        }
        /// <summary>
        /// Why is empty unless Read fills in a reason. Bytes is the file size after Make and the
        /// uncompressed total after Read.
        /// </summary>
        public sealed class Info { public string Created = ""; public int Items; public long Bytes; public bool Valid; public List<Cal> Cals = new List<Cal>(); public string Why = ""; }
        public sealed class Cal { public string Id; public string Name = "", Kind = "", Source = ""; public int Items; }
    }
}
