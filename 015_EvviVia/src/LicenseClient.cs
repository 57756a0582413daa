using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace EvviVia
{
    // The client of the licence server: a licence key (SLY-...) is activated on this PC, its lease
    // renewed and its seat freed again. The server answers with a lease signed for this PC, which is
    // checked here with the same Lease.Check every start uses before it is kept. The server's
    // address is a setting (SLYPILOT_LICENCE_SERVER); without one nothing is asked.
    internal static class LicenseClient
    {
        /// <summary>
        /// Sent with every call, so the server can tell which version asks. Program sets it first.
        /// </summary>
        public static string AppVersion = "";

        public const string ServerSetting = "SLYPILOT_LICENCE_SERVER";
        const int TimeoutMs = 15000;

        static readonly Regex KeyShape = new Regex(@"^SLY-[A-Z0-9]{2,}(-[A-Z0-9]{2,})*$", RegexOptions.IgnoreCase);

        // A licence key as the shop mails it: "SLY-" and groups of letters and digits, one line.
        public static bool LooksLikeKey(string text)
        {
            return KeyShape.IsMatch((text ?? "").Trim());
        }

        // One of the key's PCs: the lease the server signs for this PC is saved, and so is the key,
        // which renewals and the freeing of the seat need.
        public static LicenseResult Activate(string key, string dataDir)
        {
            key = (key ?? "").Trim().ToUpperInvariant();
            LicenseResult r = Ask("activate", key, dataDir);
            if (!r.Ok) return r;
            string err = KeyStore.Save(dataDir, key);
            if (err != "") Log.Line("licence key not saved: " + err);
            Log.Line("licence key activated on this PC");
            return r;
        }

        // Renews the lease with the saved key. A refusal or a failed call leaves the lease on this
        // PC as it was.
        public static LicenseResult Validate(string dataDir)
        {
            string key = KeyStore.Load(dataDir);
            if (key == "") return Bad("no licence key is saved on this PC");
            return Ask("validate", key, dataDir);
        }

        // Frees this PC's seat. The lease goes whatever the server says, so removing the licence
        // never leaves the PC licensed; the key goes only once the seat is free, so removing again
        // while online can still free it. True when the server freed the seat.
        public static bool Deactivate(string dataDir, out string err)
        {
            err = "";
            bool freed = false;
            string key = KeyStore.Load(dataDir);
            if (key != "")
            {
                string reply;
                freed = Call("deactivate", key, dataDir, out reply, out err);
                if (freed) KeyStore.Delete(dataDir);
            }
            else err = "no licence key is saved on this PC";
            try { File.Delete(Lease.LeasePath(dataDir)); }
            catch (Exception ex) { if (err == "") err = ex.Message; }
            Log.Line("licence server: deactivate " + (freed ? "done" : "not done (" + err + ")"));
            return freed;
        }

        // Asks for a lease and keeps it only when it checks out for this PC.
        static LicenseResult Ask(string action, string key, string dataDir)
        {
            string lease, why;
            if (!Call(action, key, dataDir, out lease, out why)) return Bad(why);
            LicenseResult r = Lease.Check(lease, dataDir);
            if (!r.Ok) return r;
            string tmp = Lease.LeasePath(dataDir) + ".tmp";
            try
            {
                Directory.CreateDirectory(dataDir);
                File.WriteAllText(tmp, lease, new UTF8Encoding(false));
                if (File.Exists(Lease.LeasePath(dataDir))) File.Replace(tmp, Lease.LeasePath(dataDir), null);
                else File.Move(tmp, Lease.LeasePath(dataDir));
            }
            catch (Exception ex)
            {
                try { File.Delete(tmp); } catch { }
                return Bad("the lease is genuine but could not be saved in " + dataDir + ": " + ex.Message);
            }
            Log.Line("licence server: " + action + " gave a lease until " + r.Get("leaseExpiresAt"));
            return r;
        }

        // POST <server>/<action> with the key, this PC's id and the version. True with the server's
        // answer (JSON) when it says yes; false with why in words otherwise.
        static bool Call(string action, string key, string dataDir, out string text, out string why)
        {
            text = null;
            why = "";
            string server = (Environment.GetEnvironmentVariable(ServerSetting) ?? "").Trim();
            if (server == "") { why = "no licence server is set on this PC"; return false; }
            byte[] body = Encoding.UTF8.GetBytes(Json.Write(Json.Obj("key", key, "machineId", Lease.MachineId(dataDir), "version", AppVersion)));
            int status;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(server.TrimEnd('/') + "/" + action);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                HttpWebResponse res;
                // A refusal comes as an error status with a JSON body that says why.
                try { res = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex) when (ex.Response != null) { res = (HttpWebResponse)ex.Response; }
                using (res)
                using (var rd = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                {
                    status = (int)res.StatusCode;
                    text = rd.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                why = "the licence server could not be reached (" + ex.Message + ")";
                return false;
            }
            Dictionary<string, object> reply;
            try { reply = Json.Parse(text); } catch { reply = null; }
            if (status / 100 == 2 && reply != null && Json.Bool(reply, "ok", true)) return true;
            string said = reply != null ? Json.Str(reply, "error", Json.Str(reply, "message", "")) : "";
            why = "the licence server refused" + (said != "" ? ": " + said : " (HTTP " + status + ")");
            return false;
        }

        static LicenseResult Bad(string why) { return new LicenseResult { Ok = false, Covers = false, Why = why }; }
    }
}
