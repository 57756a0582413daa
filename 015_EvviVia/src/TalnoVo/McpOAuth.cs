using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace EvviVia.TalnoVo
{
    /// <summary>
    /// The sign-in for a web connector whose service asks for one (OAuth 2.1 with PKCE, as the
    /// tool protocol's authorization asks): the service's authorization server is found from its
    /// address, this program registers itself there, the user signs in in the browser, and the
    /// tokens are kept beside the configuration, sealed with the Windows user key like the
    /// connectors' other secrets.
    /// </summary>
    internal static class McpOAuth
    {
        /// <summary>
        /// The sign-in waits this long for the browser to come back.
        /// </summary>
        private const int WaitMs = 300000;

        /// <summary>
        /// The token store of the connectors saved in configPath: one entry per connector name.
        /// </summary>
        public static string TokensFile(string configPath)
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configPath)), "connectors_tokens.json");
        }

        static string Arg(string[] a, string name)
        {
            for (int i = 0; i + 1 < a.Length; i++) if (a[i] == name) return a[i + 1];
            return null;
        }

        /// <summary>
        /// connectors-signin --config &lt;file&gt; --name &lt;connector&gt;: signs in to one saved
        /// web connector. 0 signed in, 1 failed, 2 wrong use.
        /// </summary>
        public static int Cli(string[] args)
        {
            string config = Arg(args, "--config"), name = Arg(args, "--name");
            if (string.IsNullOrEmpty(config) || string.IsNullOrEmpty(name))
            {
                Console.Error.WriteLine("connectors-signin --config <file> --name <connector>");
                return 2;
            }
            if (!File.Exists(config)) { Console.WriteLine("error: no configuration"); return 2; }
            Dictionary<string, string> policies;
            ConnectorCfg c = ConnectorsConfig.Load(config, out policies).FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (c == null || c.Kind != "http") { Console.WriteLine("error: no web connector named " + name); return 2; }
            try
            {
                SignIn(c, TokensFile(config));
                Console.WriteLine("signed in: " + c.Name);
                return 0;
            }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); return 1; }
        }

        private static void SignIn(ConnectorCfg c, string tokensFile)
        {
            Uri u = new Uri(c.Url);
            string origin = u.GetLeftPart(UriPartial.Authority), path = u.AbsolutePath.TrimEnd('/');
            // The service names its authorization server (RFC 9728); one that does not is its own.
            Dictionary<string, object> prm = Get(origin + "/.well-known/oauth-protected-resource" + path) ?? Get(origin + "/.well-known/oauth-protected-resource");
            object asv = null;
            string auth = prm != null && prm.TryGetValue("authorization_servers", out asv) && asv is System.Collections.IList && ((System.Collections.IList)asv).Count > 0
                ? Convert.ToString(((System.Collections.IList)asv)[0]) : origin;
            string scope = "";
            object sc;
            if (prm != null && prm.TryGetValue("scopes_supported", out sc) && sc is System.Collections.IList)
                scope = string.Join(" ", ((System.Collections.IList)sc).Cast<object>());
            Uri a = new Uri(auth);
            string aOrigin = a.GetLeftPart(UriPartial.Authority), aPath = a.AbsolutePath.TrimEnd('/');
            // The server's metadata (RFC 8414), else the endpoints every such server has by default.
            Dictionary<string, object> meta = Get(aOrigin + "/.well-known/oauth-authorization-server" + aPath) ?? Get(aOrigin + "/.well-known/openid-configuration" + aPath)
                ?? Json.Obj("authorization_endpoint", aOrigin + "/authorize", "token_endpoint", aOrigin + "/token", "registration_endpoint", aOrigin + "/register");
            string authEp = Json.Str(meta, "authorization_endpoint", ""), tokenEp = Json.Str(meta, "token_endpoint", ""), regEp = Json.Str(meta, "registration_endpoint", "");
            if (authEp == "" || tokenEp == "") throw new Exception("the service's sign-in server names no endpoints");
            if (regEp == "") throw new Exception("the service's sign-in server takes no new programs (no registration)");

            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            try
            {
                string redirect = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/callback";
                // This program registers itself for this sign-in (RFC 7591), as a public client.
                int code;
                Dictionary<string, object> reg = Send(regEp, "application/json", Json.Write(Json.Obj(
                    "client_name", "SlyPilot", "redirect_uris", new[] { redirect },
                    "grant_types", new[] { "authorization_code", "refresh_token" }, "response_types", new[] { "code" },
                    "token_endpoint_auth_method", "none")), out code);
                string clientId = Json.Str(reg, "client_id", ""), secret = Json.Str(reg, "client_secret", "");
                if (clientId == "") throw new Exception("the sign-in server did not register this program (" + Why(reg, code) + ")");

                string verifier = B64Url(Random(32)), state = B64Url(Random(16));
                string challenge;
                using (SHA256 sha = SHA256.Create()) challenge = B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
                string go = authEp + (authEp.Contains("?") ? "&" : "?") + Form("response_type", "code", "client_id", clientId, "redirect_uri", redirect,
                    "code_challenge", challenge, "code_challenge_method", "S256", "state", state, "resource", c.Url) + (scope != "" ? "&" + Form("scope", scope) : "");
                Console.WriteLine("Open this address in a browser to sign in to " + c.Title + ":");
                Console.WriteLine(go);
                try { Process.Start(go); } catch { }

                Dictionary<string, string> q = Callback(l);
                string got;
                if (q.TryGetValue("error", out got)) throw new Exception("the sign-in was refused (" + got + ")");
                if (!q.TryGetValue("state", out got) || got != state) throw new Exception("the browser came back from another sign-in");
                if (!q.TryGetValue("code", out got) || got == "") throw new Exception("the browser came back with no code");

                Dictionary<string, object> tok = Send(tokenEp, "application/x-www-form-urlencoded", Form("grant_type", "authorization_code", "code", got,
                    "redirect_uri", redirect, "client_id", clientId, "code_verifier", verifier, "resource", c.Url) + (secret != "" ? "&" + Form("client_secret", secret) : ""), out code);
                if (Json.Str(tok, "access_token", "") == "") throw new Exception("no token came (" + Why(tok, code) + ")");
                var all = Load(tokensFile);
                all[c.Name] = Json.Obj("url", c.Url, "tokenEndpoint", tokenEp, "clientId", clientId, "secretEnc", Protect(secret));
                Store(all, c.Name, tok);
                Save(tokensFile, all);
            }
            finally { l.Stop(); }
        }

        /// <summary>
        /// Waits for the browser to come back to the loopback address and answers it with a line to
        /// read; other requests (an icon) get nothing.
        /// </summary>
        private static Dictionary<string, string> Callback(TcpListener l)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(WaitMs);
            while (true)
            {
                Task<TcpClient> t = l.AcceptTcpClientAsync();
                int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0 || !t.Wait(left)) throw new Exception("the browser did not come back in " + WaitMs / 60000 + " minutes");
                using (TcpClient cl = t.Result)
                {
                    NetworkStream s = cl.GetStream();
                    s.ReadTimeout = 10000;
                    var head = new StringBuilder();
                    try { while (!head.ToString().EndsWith("\r\n\r\n")) { int b = s.ReadByte(); if (b < 0) break; head.Append((char)b); } } catch (IOException) { }
                    string[] first = head.ToString().Split('\r')[0].Split(' ');
                    bool ours = first.Length > 1 && first[1].StartsWith("/callback");
                    byte[] page = Encoding.UTF8.GetBytes(ours ? "<!doctype html><meta charset=utf-8><title>SlyPilot</title><p>You can close this page and go back to SlyPilot.</p>" : "");
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 " + (ours ? "200 OK" : "404 Not Found") + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + page.Length + "\r\nConnection: close\r\n\r\n");
                    try { s.Write(reply, 0, reply.Length); s.Write(page, 0, page.Length); } catch (IOException) { }
                    if (!ours) continue;
                    var q = new Dictionary<string, string>();
                    int qi = first[1].IndexOf('?');
                    if (qi >= 0)
                        foreach (string kv in first[1].Substring(qi + 1).Split('&'))
                        {
                            int eq = kv.IndexOf('=');
                            if (eq > 0) q[Uri.UnescapeDataString(kv.Substring(0, eq))] = Uri.UnescapeDataString(kv.Substring(eq + 1).Replace('+', ' '));
                        }
                    return q;
                }
            }
        }

        /// <summary>
        /// The current access token of a connector, renewed first when it has run out; "" when it
        /// has none or was signed in at another address.
        /// </summary>
        public static string Access(string tokensFile, string name, string url)
        {
            if (string.IsNullOrEmpty(tokensFile) || !File.Exists(tokensFile)) return "";
            Dictionary<string, object> e = Json.Sub(Load(tokensFile), name);
            if (e == null || Json.Str(e, "url", "") != url) return "";
            DateTime exp;
            string why;
            if (DateTime.TryParse(Json.Str(e, "expires", ""), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out exp)
                && exp < DateTime.UtcNow.AddMinutes(1) && Refresh(tokensFile, name, url, out why))
                e = Json.Sub(Load(tokensFile), name);
            return ConnectorsConfig.Unprotect(Json.Str(e, "accessEnc", ""));
        }

        /// <summary>
        /// Renews a connector's access token with its refresh token. False with why when it has
        /// none or the server refused.
        /// </summary>
        public static bool Refresh(string tokensFile, string name, string url, out string why)
        {
            why = "";
            if (string.IsNullOrEmpty(tokensFile) || !File.Exists(tokensFile)) return false;
            var all = Load(tokensFile);
            Dictionary<string, object> e = Json.Sub(all, name);
            string refresh = ConnectorsConfig.Unprotect(Json.Str(e, "refreshEnc", ""));
            if (e == null || Json.Str(e, "url", "") != url || refresh == "") { why = "no sign-in to renew"; return false; }
            string secret = ConnectorsConfig.Unprotect(Json.Str(e, "secretEnc", ""));
            int code;
            Dictionary<string, object> tok;
            try
            {
                tok = Send(Json.Str(e, "tokenEndpoint", ""), "application/x-www-form-urlencoded", Form("grant_type", "refresh_token", "refresh_token", refresh,
                    "client_id", Json.Str(e, "clientId", ""), "resource", url) + (secret != "" ? "&" + Form("client_secret", secret) : ""), out code);
            }
            catch (Exception x) { why = x.Message; return false; }
            if (Json.Str(tok, "access_token", "") == "") { why = "the sign-in has run out (" + Why(tok, code) + ")"; return false; }
            Store(all, name, tok);
            Save(tokensFile, all);
            return true;
        }

        /// <summary>
        /// Puts a token answer into a connector's entry; a refresh token not sent again is kept.
        /// </summary>
        private static void Store(Dictionary<string, object> all, string name, Dictionary<string, object> tok)
        {
            Dictionary<string, object> e = Json.Sub(all, name);
            e["accessEnc"] = Protect(Json.Str(tok, "access_token", ""));
            if (Json.Str(tok, "refresh_token", "") != "") e["refreshEnc"] = Protect(Json.Str(tok, "refresh_token", ""));
            long sec = Json.Int(tok, "expires_in", 0);
            e["expires"] = sec > 0 ? DateTime.UtcNow.AddSeconds(sec).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        private static Dictionary<string, object> Load(string file)
        {
            try { return File.Exists(file) ? Json.Parse(File.ReadAllText(file, Encoding.UTF8)) ?? new Dictionary<string, object>() : new Dictionary<string, object>(); }
            catch (IOException) { return new Dictionary<string, object>(); }
        }

        private static void Save(string file, Dictionary<string, object> all)
        {
            string tmp = file + "." + Process.GetCurrentProcess().Id + ".tmp";
            File.WriteAllText(tmp, Json.Write(all), new UTF8Encoding(false));
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);
        }

        private static string Protect(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), Encoding.UTF8.GetBytes(ConnectorsConfig.Entropy), DataProtectionScope.CurrentUser));
        }

        private static byte[] Random(int n)
        {
            byte[] b = new byte[n];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return b;
        }

        private static string B64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        private static string Form(params string[] kv)
        {
            var parts = new List<string>();
            for (int i = 0; i + 1 < kv.Length; i += 2) parts.Add(Uri.EscapeDataString(kv[i]) + "=" + Uri.EscapeDataString(kv[i + 1]));
            return string.Join("&", parts);
        }

        private static string Why(Dictionary<string, object> r, int code)
        {
            string e = Json.Str(r, "error_description", Json.Str(r, "error", ""));
            return e != "" ? e : "HTTP " + code;
        }

        /// <summary>
        /// A JSON document from a GET, or null when there is none there.
        /// </summary>
        private static Dictionary<string, object> Get(string url)
        {
            int code;
            try { Dictionary<string, object> r = Send(url, null, null, out code); return code == 200 ? r : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A GET (body null) or a POST; the answer's JSON whatever its status, which comes in code.
        /// Throws only when the server cannot be reached.
        /// </summary>
        private static Dictionary<string, object> Send(string url, string type, string body, out int code)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 20000; req.ReadWriteTimeout = 20000;
            req.Accept = "application/json";
            req.UserAgent = "SlyPilot connectors";
            if (body != null)
            {
                req.Method = "POST";
                req.ContentType = type;
                byte[] b = Encoding.UTF8.GetBytes(body);
                using (Stream rs = req.GetRequestStream()) rs.Write(b, 0, b.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response is HttpWebResponse) { resp = (HttpWebResponse)e.Response; }
            using (resp)
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                code = (int)resp.StatusCode;
                return Json.Parse(sr.ReadToEnd());
            }
        }
    }
}
