/*
 * Turns licence input into installed files under the data directory. Install routes input by its
 * shape: a licence key goes to online activation through LicenseClient; text starting with "{" is
 * checked as a lease and saved at the lease path; anything else is rebuilt by Extract and checked
 * by License.Check against the key, build date and revoked set. Saved files go through SaveWhole,
 * which writes a temporary file and then replaces the target. Remove frees the online activation
 * and deletes the licence file, and Describe turns a result into the dialog's status text.
 */
using System;
using System.IO;
using System.Text;

namespace EvviVia
{
    // Installs a licence from pasted text, a licence file, a lease or an online licence key,
    // describes the licence state, and removes a licence.
    internal static class Licensing
    {
        public const string BuyUrl = "https://vendor.example/pro#buy";
        public const string RenewUrl = "https://vendor.example/pro#renew";
        public const string RefundUrl = "https://vendor.example/refund";
        public const string SupportUrl = "https://vendor.example/support";

        /// <summary>
        /// Rebuilds a licence body from pasted text. Example: "&gt; header / &gt; licensee: A /
        /// &gt; signature: AbC / &gt; dEf==" loses its quote markers, the body becomes the header
        /// and "licensee: A", and the wrapped signature is rejoined as "signature: AbCdEf==". Null
        /// gives "".
        /// </summary>
        public static string Extract(string text)
        {
            if (text == null)
                return "";
            // byte order mark, zero-width characters and non-breaking spaces are the marks word processors and e-mail programs add when the text is copied
            string t = text.Replace("\uFEFF", "").Replace("\u200B", "").Replace("\u00A0", " ")
                .Replace("\r\n", "\n").Replace("\r", "\n");
            // Every line ending is made \n before splitting.
            string[] rawLines = t.Split('\n');
            // trim the blockquote markers (>) e-mail programs add on the left
            var lines = new System.Collections.Generic.List<string>();
            foreach (string line in rawLines)
            {
                string s = line.Trim(' ', '\t');
                // Nested quote markers go one by one: ">> > x" ends as "x".
                while (s.StartsWith(">"))
                    s = s.Substring(1).TrimStart(' ', '\t');
                lines.Add(s);
            }
            // The first line that equals the header exactly, after trimming, starts the body.
            int start = lines.FindIndex(x => x == "SlyPilot licence");
            if (start < 0)
                return t.Trim(' ', '\t', '\r', '\n') + "\n";     // not a labelled body: the caller reports what is wrong with it
            var body = new System.Collections.Generic.List<string>();
            int i = start;
            for (; i < lines.Count; i++)
            {
                string s = lines[i];
                if (s.StartsWith("signature:"))
                    break;
                // A blank line between the header and the signature stops the rebuild: the lines
                // from the header onwards are returned joined, with only trailing whitespace
                // trimmed.
                if (s.Length == 0)
                {
                    if (i != start)                         // a blank line inside the body: the rest is handed over as it is, for the check to judge
                        return string.Join("\n", lines.GetRange(start, lines.Count - start)).TrimEnd() + "\n";
                    continue;
                }
                body.Add(s);
            }
            if (i >= lines.Count)
                return string.Join("\n", body) + "\n";     // no signature line (tampering): the signature check names it
            string sig = lines[i].Substring("signature:".Length).Trim();
            // Continuation lines are appended while they are non-empty, contain only base64
            // characters, and the signature gathered so far is under 120 characters; this rejoins
            // a signature that mail programs wrapped.
            for (int j = i + 1; j < lines.Count; j++)
            {
                string s = lines[j];
                if (s.Length == 0 || !System.Text.RegularExpressions.Regex.IsMatch(s, "^[A-Za-z0-9+/=]+$") || sig.Length >= 120)
                    break;
                sig += s;
            }
            // Any whitespace left inside the signature is removed.
            sig = System.Text.RegularExpressions.Regex.Replace(sig, @"\s+", "");
            body.Add("signature: " + sig);
            return string.Join("\n", body) + "\n";
        }

        /// <summary>
        /// Routing uses the trimmed text; the signed-text path passes the untrimmed text to
        /// Extract, which trims each line itself.
        /// </summary>
        public static LicenseResult Install(string text, string dataDir)
        {
            string t = (text ?? "").Trim();
            if (LicenseClient.LooksLikeKey(t))
                return LicenseClient.Activate(t, dataDir);     // activated online: one of the key's PCs
            if (t.StartsWith("{", StringComparison.Ordinal))   // the same code path as a lease file (order, expiry, signature)
            {
                LicenseResult lr = Lease.Check(t, dataDir);
                if (!lr.Ok)
                    return lr;
                // A lease is saved only after Lease.Check accepts it.
                string lerr = SaveWhole(Lease.LeasePath(dataDir), t, dataDir);
                if (lerr != "")
                    return new LicenseResult { Ok = false, Why = "the lease is genuine but could not be saved in " + dataDir + ": " + lerr };
                Log.Line("lease installed from a file");
                return lr;
            }
            string text2 = text ?? "";
            string body = Extract(text2);
            LicenseResult res = License.Check(body, DevGate.LicenseKey(dataDir), ProBuild.Date, Revoked.Set(dataDir));
            if (!res.Ok)
            {
                // The hint is added only when the signature check fails and the raw text contains
                // typographic quotes, dashes or an ellipsis.
                if (res.Why.StartsWith("the signature does not match") &&
                    System.Text.RegularExpressions.Regex.IsMatch(text2, "[‘’“”–—…]"))
                    res.Why += " (the text holds characters that mail programs change, such as curly quotes: " +
                        "ask for the licence as a file and drop that file on this window)";
                return res;
            }
            // What is stored is the rebuilt body, not the raw paste.
            string err = SaveWhole(ProGate.LicencePath(dataDir), body, dataDir);
            if (err != "")
                return new LicenseResult { Ok = false, Why = "the licence is genuine but could not be saved in " + dataDir + ": " + err };
            Log.Line("licence installed: " + (res.Covers ? "covers this build" : "does not cover this build"));
            return res;
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark to a temporary file beside the target, then
        /// replaces or moves it into place, so the target holds either the old or the new full
        /// content. Returns "" on success, otherwise the exception message, after trying to delete
        /// the temporary file.
        /// </summary>
        static string SaveWhole(string dest, string text, string dataDir)
        {
            string tmp = dest + ".tmp";
            try
            {
                Directory.CreateDirectory(dataDir);
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                if (File.Exists(dest))
                    File.Replace(tmp, dest, null);
                else
                    File.Move(tmp, dest);
                return "";
            }
            catch (Exception ex)
            {
                try { File.Delete(tmp); }
                catch { }
                return ex.Message;
            }
        }

        /// <summary>
        /// Read errors become a rejected result; the contents then take the same routing as pasted
        /// text, so a file may hold a key, a lease or licence text.
        /// </summary>
        public static LicenseResult InstallFile(string path, string dataDir)
        {
            string text;
            try
            {
                text = File.ReadAllText(path, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                return new LicenseResult { Ok = false, Why = "the file could not be read: " + ex.Message };
            }
            return Install(text, dataDir);
        }

        /// <summary>
        /// Deactivation runs first and its exceptions are caught; the licence file is deleted
        /// either way, with errors ignored. The message depends on whether a lease existed and
        /// whether the server confirmed.
        /// </summary>
        public static string Remove(string dataDir)
        {
            string leaseErr = "";
            bool wasOnline = File.Exists(Lease.LeasePath(dataDir));
            bool tellerFreed = false;
            try { tellerFreed = LicenseClient.Deactivate(dataDir, out leaseErr); }
            catch (Exception ex) { leaseErr = ex.Message; }              // nothing lost: the activation just expires in time
            try { File.Delete(ProGate.LicencePath(dataDir)); }
            catch { }
            Log.Line("licence removed");
            if (!wasOnline)
                return "The licence was removed.";
            return tellerFreed
                ? "The licence was removed, and this PC's activation is free again for another PC."
                : "The licence was removed from this PC. The licence server could not be told (" + leaseErr +
                  "): this PC still counts as one of the key's activations until you free it on vendor.example or remove it again while online.";
        }

        /// <summary>
        /// Seats "1" gives "(1 PC)", "3" gives "(3 PCs)", and an empty value drops the part. A
        /// non-empty leaseExpiresAt marks an online activation. A missing result, or the reasons
        /// "no licence file" and "", read as not unlocked; any other reason is shown.
        /// </summary>
        public static string Describe(LicenseResult r)
        {
            if (r != null && r.Ok)
            {
                string name = r.Get("licensee"), seats = r.Get("seats"), till = r.Get("updates-until");
                bool online = r.Get("leaseExpiresAt") != "";
                string s = "Licensed to " + name + (seats.Length > 0 ? " (" + seats + (seats == "1" ? " PC)" : " PCs)") : "") + ".";
                if (!r.Covers)
                    return s + "\r\nThis licence includes updates until " + till + ". This version of SlyPilot Pro was built on " +
                           ProBuild.Date + ", after that date, so Pro stays locked in this version.\r\nThe version you had before keeps working with this licence for ever. To use this one, renew the updates.";
                string live = "";
                if (online)
                {
                    DateTime e = Lease.Ends(r);
                    live = "\r\nActivated online on this PC. SlyPilot renews it by itself while it runs; without internet it keeps working until " +
                           e.ToLocalTime().ToString("d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture) + ".";
                }
                return s + (till.Length > 0 ? "\r\nUpdates are included until " + till + "." : "") + live +
                       "\r\nNext: tray icon > Voice Commands > Dictation settings (it asks before it downloads the speech engines);" +
                       " the phone remote, natural voices and meeting notes are in the tray menu too.";
            }
            string why = r == null ? "" : r.Why;
            if (why == "no licence file" || why == "")
                return "SlyPilot Pro is not unlocked on this PC.";
            return "This licence was not accepted: " + why + ".";
        }
    }
}
