using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace EvviVia
{
    /// <summary>
    /// Developer-settings gate: a 1 or an unexpired Unix time under [Developer] Hooks enables the hooks, anything else disables them.
    /// </summary>
    static class DevGate
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder buf, int size, string file);

        // SlyPilot keeps its INI in the data folder it passes to the Pro: SlyPilot.<pc>.ini when that file exists,
        // otherwise SlyPilot.ini.
        public static string SettingsFile(string dataDir)
        {
            string portable = dataDir ?? "";
            var pc = new StringBuilder();
            string cn = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "";
            // Non-ASCII characters and punctuation other than _ and - become '_', so "PC.1" gives
            // SlyPilot.PC_1.ini.
            foreach (char c in cn) pc.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '-') ? c : '_');
            string beside = Path.Combine(portable, "SlyPilot." + pc + ".ini");
            return File.Exists(beside) ? beside : Path.Combine(portable, "SlyPilot.ini");
        }

        public static string Ini(string dataDir, string section, string key, string def = "")
        {
            try
            {
                string f = SettingsFile(dataDir);
                if (!File.Exists(f)) return def;
                var sb = new StringBuilder(2048);
                // A value longer than the 2048-character buffer comes back cut.
                GetPrivateProfileString(section, key, def, sb, sb.Capacity, f);
                return sb.ToString();
            }
            catch { return def; }
        }

        // An expiry stamp in Unix seconds, written by SlyPilot. "1" still works; anything else is off.
        public static bool Allowed(string dataDir)
        {
            // With no file or no key, the default "0" means off.
            string v = Ini(dataDir, "Developer", "Hooks", "0").Trim();
            if (v == "1") return true;
            long exp;
            // exp > 1 keeps 0 and 1 from being read as times. A stamp enables hooks until that
            // second passes.
            if (long.TryParse(v, out exp) && exp > 1)
                return exp > (long)((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
            return false;
        }

        /// <summary>
        /// dataDir is not used; the text is the same as Verify's default key.
        /// </summary>
        public static string LicenseKey(string dataDir)
        {
            return "GdWLbiCKKZmusoDbb7M+nI2OI3fYjmXe/T4BoIoNPCcaaO51BULHo6aZ6RaGFY15BZebfKObU94lxWD6HrZ4aQ==";
        }
    }
}
