// Stand-in for the authorization server of a web connector's service (OAuth 2.1 as the tool
// protocol's authorization uses it), where connectors-signin signs the user in. It serves its
// metadata (RFC 8414), registers any program that asks (RFC 7591), signs in one fixed user with no
// page to fill (the authorize step sends the browser straight back with a code), and hands out
// tokens for a code whose PKCE verifier matches, and new ones for a refresh token.
//   OAuthServer.exe <port>    listens on 127.0.0.1:<port> until it is stopped
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class OAuthServer
{
    static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
    static readonly Dictionary<string, string> clients = new Dictionary<string, string>();  // client id -> its redirect address
    static readonly Dictionary<string, string[]> codes = new Dictionary<string, string[]>(); // code -> client, redirect, challenge
    static readonly HashSet<string> refreshTokens = new HashSet<string>();
    static int n;

    static int Main(string[] args)
    {
        int port;
        if (args.Length < 1 || !int.TryParse(args[0], out port)) { Console.Error.WriteLine("OAuthServer <port>"); return 2; }
        string me = "http://127.0.0.1:" + port;
        var l = new HttpListener();
        l.Prefixes.Add(me + "/");
        l.Start();
        Console.WriteLine("listening on 127.0.0.1:" + port);
        while (true)
        {
            HttpListenerContext c = l.GetContext();
            string path = c.Request.Url.AbsolutePath;
            Console.WriteLine(c.Request.HttpMethod + " " + path);
            try
            {
                if (path == "/.well-known/oauth-authorization-server")
                    Json(c, 200, new Dictionary<string, object> {
                        { "issuer", me }, { "authorization_endpoint", me + "/authorize" }, { "token_endpoint", me + "/token" },
                        { "registration_endpoint", me + "/register" }, { "response_types_supported", new[] { "code" } },
                        { "grant_types_supported", new[] { "authorization_code", "refresh_token" } },
                        { "code_challenge_methods_supported", new[] { "S256" } } });
                else if (path == "/register" && c.Request.HttpMethod == "POST") Register(c);
                else if (path == "/authorize") Authorize(c);
                else if (path == "/token" && c.Request.HttpMethod == "POST") Token(c);
                else Json(c, 404, new Dictionary<string, object> { { "error", "not_found" } });
            }
            catch (Exception e) { Console.WriteLine("  " + e.Message); }
            try { c.Response.Close(); } catch { }
        }
    }

    static void Register(HttpListenerContext c)
    {
        Dictionary<string, object> r;
        using (var sr = new StreamReader(c.Request.InputStream, Encoding.UTF8)) r = Js.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
        var uris = r != null && r.ContainsKey("redirect_uris") ? r["redirect_uris"] as System.Collections.ArrayList : null;
        if (uris == null || uris.Count == 0) { Json(c, 400, new Dictionary<string, object> { { "error", "invalid_redirect_uri" } }); return; }
        string id = "client-" + (++n);
        clients[id] = Convert.ToString(uris[0]);
        Json(c, 201, new Dictionary<string, object> { { "client_id", id }, { "redirect_uris", uris }, { "token_endpoint_auth_method", "none" } });
    }

    static void Authorize(HttpListenerContext c)
    {
        var q = c.Request.QueryString;
        string client = q["client_id"] ?? "", redirect = q["redirect_uri"] ?? "";
        string registered;
        if (!clients.TryGetValue(client, out registered) || registered != redirect || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]))
        {
            Json(c, 400, new Dictionary<string, object> { { "error", "invalid_request" } });
            return;
        }
        string code = "code-" + (++n);
        codes[code] = new[] { client, redirect, q["code_challenge"] };
        c.Response.StatusCode = 302;
        c.Response.RedirectLocation = redirect + "?code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(q["state"] ?? "");
    }

    static void Token(HttpListenerContext c)
    {
        string body;
        using (var sr = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
        var f = new Dictionary<string, string>();
        foreach (string kv in body.Split('&'))
        {
            int eq = kv.IndexOf('=');
            if (eq > 0) f[Uri.UnescapeDataString(kv.Substring(0, eq))] = Uri.UnescapeDataString(kv.Substring(eq + 1).Replace('+', ' '));
        }
        Func<string, string> F = k => f.ContainsKey(k) ? f[k] : null;
        if (F("grant_type") == "authorization_code")
        {
            string[] w;
            if (!codes.TryGetValue(F("code") ?? "", out w) || w[0] != F("client_id") || w[1] != F("redirect_uri") || w[2] != S256(F("code_verifier") ?? ""))
            { Json(c, 400, new Dictionary<string, object> { { "error", "invalid_grant" } }); return; }
            codes.Remove(F("code"));
        }
        else if (F("grant_type") != "refresh_token" || !refreshTokens.Remove(F("refresh_token") ?? ""))
        { Json(c, 400, new Dictionary<string, object> { { "error", "invalid_grant" } }); return; }
        string refresh = "rt-" + (++n);
        refreshTokens.Add(refresh);
        Json(c, 200, new Dictionary<string, object> { { "access_token", "at-" + (++n) }, { "token_type", "Bearer" }, { "expires_in", 3600 }, { "refresh_token", refresh } });
    }

    static string S256(string verifier)
    {
        using (SHA256 sha = SHA256.Create())
            return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    static void Json(HttpListenerContext c, int status, Dictionary<string, object> o)
    {
        byte[] b = Encoding.UTF8.GetBytes(Js.Serialize(o));
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json";
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length);
    }
}
