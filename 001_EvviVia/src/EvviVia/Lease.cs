// A SlyPilot plug-in licence held as a SIGNED LEASE: the licence server signs it for
// this computer, and it is valid until the end date it names.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace EvviVia
{
    // The key the licence server signs its leases with. Not secret: only the private
    // half is.
    internal static class Lease
    {
        public const string ProductionPublicKeyHex = "b211eb92dd0c4475b8ff580d7389e499ec82466865c152665bf1ec4708297dc4";

        public const string LeaseFileName = "SlyPilot.lease";

        // where the lease lives next to the licence key the user activated with
        public static string LeasePath(string dataDir) { return Path.Combine(dataDir, LeaseFileName); }

        /// <summary>
        /// Returns the compiled-in key, whatever dataDir is.
        /// </summary>
        public static string TrustedKey(string dataDir)
        {
            return ProductionPublicKeyHex;
        }

        // a stable id for this computer: the Windows machine GUID hashed
        public static string MachineId(string dataDir)
        {
            // Reads MachineGuid from the 64-bit registry view, falling back to the computer name.
            // The value is lowercased and given a fixed prefix, and its SHA-256 is kept as the
            // first 40 hex chars (160 bits) after "sp1-".
            string guid = "";
            try
            {
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var s = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    var v = s != null ? s.GetValue("MachineGuid") : null;
                    if (v != null) guid = v.ToString().Trim();
                }
            }
            catch { }
            if (guid == "") guid = Environment.MachineName; // better than nothing
            using (var sha = SHA256.Create())
                return "sp1-" + Ed25519.ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes("SlyPilot Pro machine|" + guid.ToLowerInvariant()))).Substring(0, 40);
        }

        // The lease as the server hands it over may sit under "data" / "lease" or "lease".
        public static Dictionary<string, object> Unwrap(Dictionary<string, object> root)
        {
            if (root == null) return null;
            var data = Json.Sub(root, "data");
            // A "lease" inside "data" wins over a top-level "lease". With neither, the root itself
            // is treated as the lease.
            if (data != null && Json.Sub(data, "lease") != null) return Json.Sub(data, "lease");
            if (Json.Sub(root, "lease") != null) return Json.Sub(root, "lease");
            return root;
        }

        // Ed25519 over the UTF-8 bytes of the canonical JSON of the payload.
        public static LicenseResult Check(string jsonText, string dataDir)
        {
            // Steps run in order: parse and unwrap, require alg Ed25519 and the trusted key,
            // verify the signature over the payload, then check licence, status, machine and dates
            // on the payload's flattened fields. The first failure returns Bad with its reason.
            if (string.IsNullOrWhiteSpace(jsonText)) return Bad("the lease is empty");
            Dictionary<string, object> root;
            try { root = Json.Parse(jsonText); } catch { root = null; }
            var lease = Unwrap(root);
            if (lease == null) return Bad("the lease is not readable");

            if (Json.Str(lease, "alg", "") != "Ed25519") return Bad("the lease is not signed the way the licence server signs");
            var keyHex = Json.Str(lease, "publicKey", "");
            // The comparison ignores case, so upper- and lowercase hex of the same key both match.
            if (!string.Equals(keyHex, TrustedKey(dataDir), StringComparison.OrdinalIgnoreCase))
                return Bad("the lease was not signed by the SlyPilot licence server");

            Dictionary<string, object> payload = Json.Sub(lease, "payload");
            if (payload == null) return Bad("the lease holds nothing");

            // The payload is re-serialised in canonical form, so the signature holds however the
            // server spaced or ordered its JSON, provided the values come back the same through
            // the parser.
            var msg = Encoding.UTF8.GetBytes(CanonicalJson.Serialize(payload));
            if (!Ed25519.VerifyHex(Json.Str(lease, "signature", ""), msg, keyHex))
                return Bad("the lease signature does not match: it was changed or damaged");

            var fields = new Dictionary<string, string>();
            foreach (var kv in payload)
                fields[kv.Key] = kv.Value == null ? "" : kv.Value is string ? (string)kv.Value : Json.Write(kv.Value).Trim('"');
            var r = new LicenseResult { Ok = false, Covers = false, Fields = fields };

            var licence = Get(fields, "licence");
            if (licence == "") licence = Get(fields, "key");
            if (licence == "") return Bad("the lease names no licence", fields);

            string st = Get(fields, "status");
            // A missing status counts as active. Any other value than "active", compared ignoring
            // case, is rejected.
            if (st != "" && !string.Equals(st, "active", StringComparison.OrdinalIgnoreCase))
                return Bad("the licence is " + st, fields);

            if (Get(fields, "licensee") == "")
            {
                var key = string.IsNullOrEmpty(dataDir) ? "" : KeyStore.Load(dataDir);
                if (key == "") key = Get(fields, "key");
                // When the payload names no licensee, the display name is the masked stored key,
                // else the masked "key" field, else the first 10 chars of the licence id.
                fields["licensee"] = key != "" ? KeyStore.Masked(key) : ("licence " + (licence.Length > 10 ? licence.Substring(0, 10) + "..." : licence));
            }
            if (Get(fields, "seats") == "" && Get(fields, "activationLimit") != "")
                fields["seats"] = Get(fields, "activationLimit");

            // THIS computer only: a key copied to another machine finds a lease that
            // names a different one. The id is held either raw ("machineId") or as a
            // SHA-256 of it ("machine").
            var mid = MachineId(dataDir);
            // The raw id must match exactly. Only when it is absent is the hashed form checked.
            var named = Get(fields, "machineId");
            var alsoNamed = Get(fields, "machine");
            if (named != "")
            {
                if (!string.Equals(named, mid, StringComparison.Ordinal))
                    return Bad("this lease belongs to another computer: activate the licence key on this one", fields);
            }
            else if (alsoNamed != "")
            {
                // The expected hash is the SHA-256 of the whole "sp1-..." id as lowercase hex,
                // compared ignoring case.
                string hashed;
                using (var sha = SHA256.Create())
                    hashed = Ed25519.ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(mid)));
                if (!string.Equals(alsoNamed, hashed, StringComparison.OrdinalIgnoreCase))
                    return Bad("this lease belongs to another computer: activate the licence key on this one", fields);
            }
            else return Bad("the lease names no computer", fields);

            // All times are compared in UTC, and TryTime reads a time without an offset as UTC.
            var now = DateTime.UtcNow;
            var ends = Get(fields, "leaseExpiresAt");
            DateTime endsAt;
            if (ends == "" || !TryTime(ends, out endsAt)) return Bad("the lease has no end date", fields);
            if (now > endsAt) return Bad("the lease ended on " + endsAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC: connect to the internet so SlyPilot can renew it", fields);

            var issued = Get(fields, "issuedAt");
            DateTime made;
            // Up to one day of clock difference is allowed before an issuedAt in the future is
            // rejected.
            if (issued != "" && TryTime(issued, out made) && made > now.AddDays(1))
                return Bad("the lease was made in the future: check the date and time of this PC", fields);

            var lic = Get(fields, "licenceExpiresAt");
            // A missing or unparsable licenceExpiresAt means the licence has no end date.
            if (lic != "" && TryTime(lic, out made) && now > made)
                return Bad("the licence ended on " + made.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), fields);

            r.Ok = true;
            r.Why = "";

            // updates cover this build unless it was built after the updates end
            r.Covers = true;
            var upd = Get(fields, "updatesUntil");
            // Only dates are compared, so a build dated on the updatesUntil day is still covered.
            // If ProBuild.Date does not parse as yyyy-MM-dd, Covers stays true.
            if (upd != "" && TryTime(upd, out made) && ProBuild.Date != "")
            {
                DateTime built;
                if (DateTime.TryParseExact(ProBuild.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out built))
                    if (built.Date > made.Date) r.Covers = false;
            }
            if (upd != "" && TryTime(upd, out made))
                fields["updates-until"] = made.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return r;
        }

        /// <summary>
        /// Returns DateTime.MinValue when the result is null or holds no parsable leaseExpiresAt.
        /// </summary>
        public static DateTime Ends(LicenseResult r)
        {
            DateTime t;
            return r != null && TryTime(r.Get("leaseExpiresAt"), out t) ? t : DateTime.MinValue;
        }

        static string Get(Dictionary<string, string> f, string k)
        {
            string v;
            return f.TryGetValue(k, out v) && v != null ? v : "";
        }

        static bool TryTime(string s, out DateTime t)
        {
            return DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t);
        }

        /// <summary>
        /// Fields is never null on a Bad result.
        /// </summary>
        static LicenseResult Bad(string why, Dictionary<string, string> fields = null)
        {
            return new LicenseResult { Ok = false, Covers = false, Why = why, Fields = fields ?? new Dictionary<string, string>() };
        }
    }
}
