/*
 * Reads per-machine settings from an INI file in the data folder through the Win32 profile API.
 * SettingsFile picks the file, Ini reads one value and returns the default on a missing file or
 * any exception, and Allowed turns the Developer Hooks value into an on switch or an expiry time.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace EvviVia
{
    // Per-machine INI settings, the developer hooks switch and the licence key.
    internal static class DevGate
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] 
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder buf, int size, string file);

        // The per-machine INI: SlyPilot.<COMPUTERNAME>.ini, falling back
        // to SlyPilot.ini.
        public static string SettingsFile(string dataDir)
        {
            string d = dataDir ?? "";
            StringBuilder safe = new StringBuilder();
            // Non-ASCII and punctuation characters become underscores, so a COMPUTERNAME of
            // "PC.01" gives SlyPilot.PC_01.ini.
            foreach (char ch in (Environment.GetEnvironmentVariable("COMPUTERNAME") ?? ""))
                safe.Append((ch < 128 && (Char.IsLetterOrDigit(ch) || ch == '_' || ch == '-')) ? ch : '_');
            string per = Path.Combine(d, "SlyPilot." + safe + ".ini");
            return File.Exists(per) ? per : Path.Combine(d, "SlyPilot.ini");
        }
        
        // Read one value from the given section.
        public static string Ini(string dataDir, string section, string key, string def = "")
        {
            try
            {
                string f = SettingsFile(dataDir);
                if (!File.Exists(f)) return def;
                StringBuilder sb = new StringBuilder(2048);
                // Values longer than the 2048-character buffer come back truncated.
                GetPrivateProfileString(section, key, def, sb, sb.Capacity, f);
                return sb.ToString();
            }
            catch { return def; }
        }

        // Hooks=1 always allows; a Unix time allows until that moment.
        public static bool Allowed(string dataDir)
        {
            string v = Ini(dataDir, "Developer", "Hooks", "0").Trim();
            if (v == "1") return true;
            long until; 
            // Past times, non-numeric text and numbers up to 1 deny; for example, 2000000000
            // allows until that many seconds after the Unix epoch.
            return Int64.TryParse(v, out until) && until > 1L && until > (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static string LicenseKey(string dataDir)
        {
            return "YOUR_LICENSE_KEY_BASE64";
        }
    }
}
