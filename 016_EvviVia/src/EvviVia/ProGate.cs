using System;
using System.IO;
using System.Text;

namespace EvviVia
{
    // The on-disk glue around the licence checks: this is what a program calls
    // to get the verdict and act on it.
    internal static class ProGate
    {
        public const int ExitLocked = 9;
        public const string LicenceFile = "SlyPilot.lic";

        public static string LicencePath(string dataDir) { return Path.Combine(dataDir, LicenceFile); }

        // The newest acceptable proof for this machine: the signed lease
        // (fresher) over the licence file. Never throws; every failure is
        // a locked verdict saying why.
        public static LicenseResult Evaluate(string dataDir)
        {
            // A null or empty folder is locked before any path is built.
            if (String.IsNullOrEmpty(dataDir)) return new LicenseResult { Ok = false, Why = "no data folder was given" };
            string leasePath = Lease.LeasePath(dataDir);
            if (File.Exists(leasePath))
            {
                // A lease that cannot be read or is empty is not an error here; the licence file
                // is tried next.
                string lt = null; try { lt = File.ReadAllText(leasePath, new UTF8Encoding(false)); } catch { }
                if (!String.IsNullOrEmpty(lt))
                {
                    LicenseResult lr = Lease.Check(lt, dataDir);
                    if (lr.Ok) return lr;     // a current signed lease settles it
                }
            }
            string path = LicencePath(dataDir);
            if (File.Exists(path))
            {
                string text;
                try { text = File.ReadAllText(path, new UTF8Encoding(false)); }
                catch (Exception)
                {
                    return new LicenseResult { Ok = false, Why = "the licence file could not be read" };
                }
                // A readable licence file always gives the final verdict, even a locked one; the
                // lease is not consulted again.
                return License.Check(text, DevGate.LicenseKey(dataDir), ProBuild.Date, Revoked.Set(dataDir));
            }
            // No licence file: the lease's verdict, whatever it is, is the answer.
            if (File.Exists(leasePath))
            {
                // If this second read fails, the answer falls through to "no licence file".
                try { return Lease.Check(File.ReadAllText(leasePath, new UTF8Encoding(false)), dataDir); } catch { }
            }
            return new LicenseResult { Ok = false, Why = "no licence file" };
        }

        /// <summary>
        /// Ok alone does not allow a start: a valid licence may still not cover this build.
        /// </summary>
        public static bool Allows(LicenseResult r) { return r != null && r.Ok && r.Covers; }

        public static string WhyNot(LicenseResult r)
        {
            if (r == null) return "no licence";
            if (r.Ok && !r.Covers) return "the licence does not cover this build (updates ended)";
            return r.Why;
        }

        // Spawn-time gate: true when the program '--data <dir>' names may run. Failures are logged under
        // its data folder for the operator.
        public static bool Pass(string dataDir, string program)
        {
            LicenseResult r = Evaluate(dataDir);
            if (Allows(r)) return true;
            try
            {
                if (!String.IsNullOrEmpty(dataDir))
                {
                    string ld = Path.Combine(dataDir, "logs");
                    Directory.CreateDirectory(ld);
                    // This is written directly rather than through Log, so it does not depend on
                    // Log.Init having run. The stamp is local time, 14 digits.
                    File.AppendAllText(Path.Combine(ld, "pro.log"), DateTime.Now.ToString("yyyyMMddHHmmss") + ": gate: " + program + " not started, " + WhyNot(r) + "\r\n", new UTF8Encoding(false));
                }
            }
            catch { }
            return false;
        }

        // The value of the '--data' option in an argument list, or null.
        public static string DataArg(string[] args)
        {
            // The first "--data" wins. A trailing "--data" with no value yields null.
            for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "--data") return args[i + 1];
            return null;
        }
    }
}
