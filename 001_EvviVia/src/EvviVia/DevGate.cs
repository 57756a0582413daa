using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace EvviVia
{
    // Developer settings, read from the ini file in the data folder (a file
    // named for this computer first, the shared one otherwise).
    internal static class DevGate
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string def,
            StringBuilder buf, int size, string file);

        public static string SettingsFile(string dataDir)
        {
            string d = dataDir ?? "";
            StringBuilder sb = new StringBuilder();
            // Only ASCII letters, digits, '_' and '-' survive; anything else becomes '_', so "PC
            // 7" gives "BelvaRia.PC_7.ini".
            foreach (char c in (Environment.GetEnvironmentVariable("COMPUTERNAME") ?? ""))
                sb.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '-') ? c : '_');
            string own = Path.Combine(d, "BelvaRia." + sb + ".ini");
            // The shared name is returned even when that file is missing too; callers check that
            // it exists.
            return File.Exists(own) ? own : Path.Combine(d, "BelvaRia.ini");
        }

        public static string Ini(string dataDir, string section, string key, string def = "")
        {
            try
            {
                string f = SettingsFile(dataDir);
                if (!File.Exists(f)) return def;
                // Values longer than 2047 characters come back cut short.
                StringBuilder sb = new StringBuilder(2048);
                GetPrivateProfileString(section, key, def, sb, sb.Capacity, f);
                return sb.ToString();
            }
            catch { return def; }
        }

        // Hooks=1 is the sticky form. Any number greater than one is a Unix
        // expiry time, so the setting runs out by itself.
        public static bool Allowed(string dataDir)
        {
            string h = Ini(dataDir, "Developer", "Hooks", "0").Trim();
            if (h == "1") return true;
            long exp;
            // Requiring exp > 1 keeps "0" and negative values false. An expiry time already passed
            // also gives false.
            return long.TryParse(h, out exp) && exp > 1
                && exp > (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static string LicenseKey(string dataDir)
        {
            return "LICENSE_KEY_PLACEHOLDER";
        }
    }
}
