// The licence key as the user entered it, encrypted with DPAPI for the current user.

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EvviVia
{
    /// <summary>
    /// Keeps one key file under the data directory, encrypted with DPAPI under the current Windows
    /// user plus a fixed entropy, so it decrypts only for that user account.
    /// </summary>
    internal static class KeyStore
    {
        public const string FileName = "SlyPilot.key";

        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SlyPilot Pro licence key");

        public static string PathOf(string dataDir) { return Path.Combine(dataDir, FileName); }

        // "" on success, otherwise the message of what went wrong.
        public static string Save(string dataDir, string key)
        {
            var p = PathOf(dataDir);
            // Writes a temporary file first and then swaps it in, so a failure while writing
            // leaves the existing key file as it was.
            var tmp = p + ".tmp";
            try
            {
                Directory.CreateDirectory(dataDir);
                File.WriteAllBytes(tmp, ProtectedData.Protect(Encoding.UTF8.GetBytes(key ?? ""), Entropy, DataProtectionScope.CurrentUser));
                // File.Replace needs the destination to exist and File.Move needs it absent, hence
                // the branch.
                if (File.Exists(p)) File.Replace(tmp, p, null); else File.Move(tmp, p);
                return "";
            }
            catch (Exception e)
            {
                // Removes any partial temporary file. A failure here is ignored so that the first
                // error's message is what gets returned.
                try { File.Delete(tmp); } catch { }
                return e.Message;
            }
        }

        public static string Load(string dataDir)
        {
            try
            {
                var p = PathOf(dataDir);
                if (!File.Exists(p)) return "";
                // A missing, unreadable or undecryptable file all give "", the same as having no
                // key.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(p), Entropy, DataProtectionScope.CurrentUser)).Trim();
            }
            catch { return ""; }
        }

        public static void Delete(string dataDir)
        {
            try { File.Delete(PathOf(dataDir)); } catch { }
        }

        // the key shortened for display: the shape, not the secret
        public static string Masked(string key)
        {
            key = (key ?? "").Trim();
            // Keys of up to 12 chars are shown whole. Longer ones keep the first 8 and last 4, so
            // a 20-char key shows 8 chars, "..." and 4 chars.
            return key.Length <= 12 ? key : key.Substring(0, 8) + "..." + key.Substring(key.Length - 4);
        }
    }
}
