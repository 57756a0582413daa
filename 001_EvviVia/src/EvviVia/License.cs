/*
 * Checks an offline licence text file. Check normalises line ends, splits off the signature line,
 * parses "key: value" lines after a fixed header, and verifies an ECDSA signature over the exact
 * text before it. It then checks the product fields, a revocation list and whether the build date
 * falls within the updates period, and reports through the same LicenseResult the lease check
 * uses.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace EvviVia
{
    /// <summary>
    /// Ok marks acceptance, Why holds the reason for a rejection, and Fields holds the parsed
    /// values that Get reads, with "" for a missing key.
    /// </summary>
    internal sealed class LicenseResult
    {
        public bool Ok;
        public bool Covers; // the updates period covers the version in hand, not just authenticity

        public string Get(string k) { string v; return Fields.TryGetValue(k, out v) ? v : ""; }
        public string Why = "";
        public Dictionary<string, string> Fields = new Dictionary<string, string>();
    }

    internal static class License
    {
        // The public key licence files are verified with.
        public const string ProductionKeyB64 = "GdWLbiCKKZmusoDbb7M+nI2OI3fYjmXe/T4BoIoNPCcaaO51BULHo6aZ6RaGFY15BZebfKObU94lxWD6HrZ4aQ==";

        public static LicenseResult Check(string text, string publicKeyB64, string buildDate, System.Collections.Generic.ICollection<string> revoked)
        {
            // Null text or text over 16 K chars is rejected before any parsing.
            if (text == null || text.Length > 16 * 1024) return Bad("the file is too large to be a licence");
            // Line ends are turned into \n before anything is verified, so a file saved with CR LF
            // or with LF gives the same signed bytes.
            text = text.Replace("\r\n", "\n").Replace("\r", "\n");

            // The signature is the LAST line: everything before it is signed, verbatim.
            int read = text.IndexOf("\nsignature: ", StringComparison.Ordinal);
            // read is the position of the first "\nsignature: ".
            if (read < 0) return Bad("not a SlyPilot licence (no signature)");
            // The body keeps its final \n, so the signed text ends with a newline.
            var body = text.Substring(0, read + 1);
            // 12 is the length of "\nsignature: ". The rest, trimmed, is the base64 signature.
            var sig = text.Substring(read + 12).Trim(' ', '\n');
            // A further line after the signature, including a second signature line, is rejected.
            if (sig.IndexOf('\n') >= 0) return Bad("not a SlyPilot licence (text after the signature)");

            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            var first = true;
            foreach (var raw in body.Split('\n'))
            {
                if (first)
                {
                    first = false;
                    // The first line must match exactly, with no trailing spaces.
                    if (raw != "SlyPilot licence") return Bad("not a SlyPilot licence");
                    continue;
                }
                if (raw.Length == 0) continue; // the terminating blank line
                var cut = raw.IndexOf(": ", StringComparison.Ordinal);
                // cut < 1 also rejects a line that starts with ": ", which would give an empty
                // key.
                if (cut < 1) return Bad("a line of the licence cannot be read");
                var k = raw.Substring(0, cut);
                // A repeated key is rejected rather than overwritten.
                if (fields.ContainsKey(k)) return Bad("a field appears twice");
                fields[k] = raw.Substring(cut + 2);
            }

            // The fields are parsed before the signature is checked, but none of them is used
            // until it verifies.
            if (string.IsNullOrEmpty(publicKeyB64)) return Bad("this build has no licence key yet");
            if (!SignatureValid(body, sig, publicKeyB64))
                return Bad("the signature does not match: the file was changed, damaged or is not from us");

            string product, upd;
            if (!fields.TryGetValue("product", out product) || product != "SlyPilot" ||
                !fields.ContainsKey("edition") || !fields.ContainsKey("id") || !fields.ContainsKey("licensee"))
                return Bad("this licence is not for SlyPilot");

            // Revocation is matched on the exact id string.
            if (revoked != null && revoked.Contains(fields["id"])) return Bad("this licence was withdrawn (refund or chargeback)");

            var covers = true;
            if (fields.TryGetValue("updates-until", out upd) && IsDate(upd) && IsDate(buildDate))
                covers = long.Parse(buildDate.Replace("-", "")) <= long.Parse(upd.Replace("-", ""));

            return new LicenseResult { Ok = true, Covers = covers, Fields = fields };
        }

        static bool IsDate(string s)
        {
            long x;
            return s != null && s.Length == 10 && s[4] == '-' && s[7] == '-' && long.TryParse(s.Replace("-", ""), out x);
        }

        static LicenseResult Bad(string why) { return new LicenseResult { Ok = false, Covers = false, Why = why }; }

        // ECDSA P-256 with SHA-256: the key is the raw point (X then Y, 32 bytes each),
        // the signature the IEEE P1363 encoding (r then s, 32 bytes each).
        static bool SignatureValid(string body, string sigB64, string pubB64)
        {
            // The key and the signature must each decode to 64 bytes. Bad base64 throws, and the
            // catch turns that into false.
            try
            {
                var pub = Convert.FromBase64String(pubB64);
                var sig = Convert.FromBase64String(sigB64);
                if (pub.Length != 64 || sig.Length != 64) return false;
                using (var ec = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = Slice(pub, 0), Y = Slice(pub, 32) }
                }))
                return ec.VerifyData(Encoding.UTF8.GetBytes(body), sig, HashAlgorithmName.SHA256);
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies the 32 bytes that start at index at.
        /// </summary>
        static byte[] Slice(byte[] a, int at) { var b = new byte[32]; Array.Copy(a, at, b, 0, 32); return b; }
    }
}
