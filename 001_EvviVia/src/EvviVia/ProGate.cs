using System;
using System.IO;
using System.Text;

namespace EvviVia
{
    // The Pro gate. Decides whether a valid licence is on this computer; a
    // refused start is written to the log, not shown. The gate just returns
    // true or false.
    internal static class ProGate
    {
        public const int ExitLocked = 9;
        public const string LicenceFile = "BelvaRia.lic";

        public static string LicencePath(string dataDir)
        {
            return Path.Combine(dataDir, LicenceFile);
        }

        // The whole decision, in order. 1: a valid lease on this computer is all
        // that is needed. 2: otherwise the licence file is checked here, on this
        // computer, against the key. 3: with no licence file, the lease's own
        // answer stands.
        public static LicenseResult Evaluate(string dataDir)
        {
            if (string.IsNullOrEmpty(dataDir)) return new LicenseResult { Ok = false, Why = "no data folder was given" };

            string leasePath = Lease.LeasePath(dataDir);
            if (File.Exists(leasePath))
            {
                string text = null;
                // A lease that cannot be read is treated as having no text, and the licence file
                // is tried next.
                try { text = File.ReadAllText(leasePath, new UTF8Encoding(false)); } catch { text = null; }
                if (!string.IsNullOrEmpty(text))
                {
                    LicenseResult lease = Lease.Check(text, dataDir);
                    // Any lease result with Ok set returns here, whatever its Covers says.
                    if (lease.Ok) return lease;
                    // A lease that is there but not good does not stop here;
                    // the licence file is still tried.
                }
            }

            string path = LicencePath(dataDir);
            if (File.Exists(path))
            {
                string text2;
                try { text2 = File.ReadAllText(path, new UTF8Encoding(false)); }
                catch (Exception) { return new LicenseResult { Ok = false, Why = "the licence file could not be read" }; }
                // Once a licence file exists, it alone decides, and the lease is not asked again.
                return License.Check(text2, DevGate.LicenseKey(dataDir), ProBuild.Date, Revoked.Set(dataDir));
            }

            // No licence file: the lease, if any, gives the reason.
            if (File.Exists(leasePath))
            {
                try { return Lease.Check(File.ReadAllText(leasePath, new UTF8Encoding(false)), dataDir); }
                catch { }
            }
            return new LicenseResult { Ok = false, Why = "no licence file" };
        }

        public static bool Allows(LicenseResult r)
        {
            // A start needs both Ok and Covers.
            return r != null && r.Ok && r.Covers;
        }

        // Why a gate refused, in the words the log should carry.
        public static string WhyNot(LicenseResult r)
        {
            if (r == null) return "no licence";
            if (r.Ok && !r.Covers) return "the licence does not cover this build (updates ended)";
            return r.Why;
        }

        // Evaluates the gate and logs a refusal. Returns true when the program
        // may start.
        public static bool Pass(string dataDir, string program)
        {
            LicenseResult r = Evaluate(dataDir);
            if (Allows(r)) return true;
            try
            {
                // Without a data folder, nothing is logged.
                if (!string.IsNullOrEmpty(dataDir))
                {
                    string logs = Path.Combine(dataDir, "logs");
                    Directory.CreateDirectory(logs);
                    File.AppendAllText(Path.Combine(logs, "pro.log"),
                        DateTime.Now.ToString("yyyyMMddHHmmss") + ": gate: " + program + " not started, "
                        + WhyNot(r) + "\r\n", new UTF8Encoding(false)); // best effort
                }
            }
            catch { } // best effort
            return false;
        }

        // The data folder is the argument after --data; null when there is none.
        public static string DataArg(string[] args)
        {
            // The first "--data" wins. A "--data" given last with no value after it yields null.
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--data") return args[i + 1];
            return null;
        }
    }
}
