/*
 * Talks CalDAV over HTTP: DavClient.Send makes one authenticated request, following redirects
 * itself, and Propfind wraps it to turn a 207 multistatus into DavItem records keyed by property
 * local name. FindHome, ListCalendars, Ctag, EtagOf and Items each run Propfind with a fixed
 * property list and read the DavItem maps. The usual order is FindHome to get the calendar home,
 * ListCalendars on that home, then Ctag and Items on each calendar href. Every failure surfaces as
 * a DavException whose message is a user-facing sentence and whose Status is the HTTP code, or 0
 * when no usable answer came back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace CynoRel
{
    // CalDAV client: WebDAV discovery, calendar listing, and single requests
    // with conditional If-Match / If-None-Match.

    public sealed class DavException : Exception
    {
        /// <summary>
        /// Propfind sets this to 401 or 403 for bad credentials or to the unexpected code; Send
        /// leaves it 0, so callers can tell credential problems from network ones.
        /// </summary>
        public int Status; // HTTP status, 0 for transport errors
        public DavException(string why, int status = 0) : base(why) { Status = status; }
    }

    public sealed class DavResponse
    {
        public int Status;
        public string Body = "";
        public string Etag = "";
        /// <summary>
        /// Send only changes this when it followed a 301, 302, 307 or 308 that carried a Location
        /// header.
        /// </summary>
        public string Url = "";    // final URL after redirects
    }

    public sealed class DavItem
    {
        public string Href = "";
        /// <summary>
        /// Keyed by local name only, so two properties with the same local name in different
        /// namespaces overwrite each other, and the later one read wins.
        /// </summary>
        public Dictionary<string, XmlElement> Props = new Dictionary<string, XmlElement>(); // localname -> element
        /// <summary>
        /// A missing property and an empty one both give "", so callers cannot tell them apart.
        /// </summary>
        public string Text(string name) { XmlElement e; return Props.TryGetValue(name, out e) ? e.InnerText.Trim() : ""; }
    }

    public sealed class DavCalendar
    {
        public string Href = "";
        public string Name = "";
        public string Color = "";       // #RRGGBB or ""
        /// <summary>
        /// ListCalendars sets this to "both" when the component set lists VEVENT and VTODO, to
        /// "tasks" for VTODO alone, and otherwise to "events".
        /// </summary>
        public string Kind = "events";  // events | tasks | both
        /// <summary>
        /// Stays false when the server does not report a privilege set.
        /// </summary>
        public bool ReadOnly;
    }

public sealed class DavClient
    {
        /// <summary>
        /// Checked after each chunk is added, so up to one 16384-byte buffer more than 8,388,608
        /// bytes is read before the limit throws.
        /// </summary>
        private const int MaxBytes = 8 * 1024 * 1024;
        private readonly string user, pass;
        public string BaseUrl; // the home or calendar URL we start from

        public DavClient(string baseUrl, string user, string pass)
        {
            this.BaseUrl = baseUrl;
            this.user = user;
            this.pass = pass;
        }

        // A password must not cross the internet in the clear. Only https is
        // allowed off the machine, with http accepted for loopback only so a
        // local server can be tested.
        public static bool SafeToSend(Uri u)
        {
            if (u.Scheme == "https") return true;
            return u.Scheme == "http" && (u.IsLoopback || u.Host == "localhost");
        }

        /// <summary>
        /// Callers insert property elements between Head and Tail, so they must use the d, c, cs
        /// and ic prefixes declared here.
        /// </summary>
        const string Head = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
            + "<d:propfind xmlns:d=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:caldav\""
            + " xmlns:cs=\"http://calendarserver.org/ns/\" xmlns:ic=\"http://apple.com/ns/ical/\"><d:prop>";
        const string Tail = "</d:prop></d:propfind>";

        // One request. Follows a few redirects itself so the Location is known.
        public DavResponse Send(string method, string url, string body, int depth,
            string ifMatch, string ifNoneMatch)
        {
            // ServicePointManager.SecurityProtocol is process-wide, so this affects every request
            // in the process. If the runtime rejects the combined value, TLS 1.2 alone is tried,
            // and a failure there is ignored.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { } }
            string current = url;
            Uri origin = null;
            // Six hops cap redirect chains. After the sixth redirect the loop ends and the "round
            // in circles" exception is thrown.
            for (int hop = 0; hop < 6; hop++)
            {
                Uri u;
                try { u = new Uri(current); }
                catch (Exception) { throw new DavException("that is not an address", 0); }
                // Checked on every hop, so a redirect from https to plain http off the machine
                // fails here instead of being followed.
                if (!SafeToSend(u)) throw new DavException("the address must start with https:// (a password is not sent in the clear)", 0);
                if (origin == null) origin = u;
                // The password goes only to the server first asked; a redirect
                // elsewhere is followed without it.
                bool sameServer = string.Equals(u.Host, origin.Host, StringComparison.OrdinalIgnoreCase)
                    && u.Port == origin.Port;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
                req.Method = method;
                // Turned off so this loop sees the Location header and the final address, and
                // decides for itself whether credentials go to the next host.
                req.AllowAutoRedirect = false;
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;
                req.UserAgent = "BelvaRia-CalDAV";
                req.KeepAlive = true;
                req.PreAuthenticate = true;
                if (sameServer)
                    req.Headers[HttpRequestHeader.Authorization] =
                        "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass));
                // A negative depth omits the header; Propfind passes 0 or 1.
                if (depth >= 0) req.Headers["Depth"] = depth.ToString();
                if (ifMatch != null) req.Headers["If-Match"] = ifMatch;
                if (ifNoneMatch != null) req.Headers["If-None-Match"] = ifNoneMatch;

                if (body != null)
                {
                    // Encoded as UTF-8 without a byte-order mark. The same bytes and method are
                    // sent again on every redirect hop.
                    byte[] b = new UTF8Encoding(false).GetBytes(body);
                    req.ContentType = method == "PUT" ? "text/calendar; charset=utf-8" : "application/xml; charset=utf-8";
                    req.ContentLength = b.Length;
                    try { using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length); }
                    catch (WebException) { throw new DavException("the server could not be reached", 0); }
                    catch (IOException) { throw new DavException("the server could not be reached", 0); }
                }
                else if (method != "GET" && method != "DELETE")
                    req.ContentLength = 0;

                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException wex)
                {
                    // Non-success statuses such as 404 or 412 arrive as a WebException that still
                    // carries a response, and they are returned like any other answer; only the
                    // absence of a response is an error.
                    resp = wex.Response as HttpWebResponse;
                    if (resp == null)
                        throw new DavException(wex.Status == WebExceptionStatus.Timeout ? "the server did not answer in time"
                            : wex.Status == WebExceptionStatus.TrustFailure || wex.Status == WebExceptionStatus.SecureChannelFailure
                                ? "the server's certificate was not accepted"
                                : "the server could not be reached", 0);
                }

                using (resp)
                {
                    int code = (int)resp.StatusCode;
                    // A redirect without a Location header falls through and is returned as an
                    // ordinary response with its 3xx status.
                    if (code == 301 || code == 302 || code == 307 || code == 308)
                    {
                        string loc = resp.Headers["Location"];
                        if (loc != null) { current = new Uri(u, loc).ToString(); continue; }
                    }
                    // A missing ETag header becomes "" instead of null.
                    DavResponse r = new DavResponse { Status = code, Etag = resp.Headers["ETag"] ?? "", Url = current };
                    MemoryStream ms = new MemoryStream();
                    byte[] buf = new byte[16384];
                    using (Stream s = resp.GetResponseStream())
                    {
                        int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            ms.Write(buf, 0, n);
                            if (ms.Length > MaxBytes) throw new DavException("an answer was larger than 8 MB", 0);
                        }
                    }
                    // The body is always decoded as UTF-8, whatever charset the response declares.
                    r.Body = new UTF8Encoding(false).GetString(ms.ToArray());
                    return r;
                }
            }
            throw new DavException("the server sent us round in circles", 0);
        }

        // Resolve a possibly path-only href against the URL we used.
        public static string Resolve(string baseUrl, string href)
        {
            try { return new Uri(new Uri(baseUrl), href).ToString(); }
            catch (Exception) { return href; }
        }

        // The path part of an href, for stable comparison and storage.
        public static string Key(string baseUrl, string href)
        {
            // Example: href "/cal/my%20work/" against any base on the same server gives "/cal/my
            // work/", so escaped and unescaped forms of one path compare equal.
            try { return Uri.UnescapeDataString(new Uri(new Uri(baseUrl), href).AbsolutePath); }
            catch (Exception) { return href; }
        }

        /// <summary>
        /// The URIs here must match the ones in Head, because the XPath queries in Propfind depend
        /// on them.
        /// </summary>
        private static XmlNamespaceManager Ns(XmlDocument d)
        {
            XmlNamespaceManager n = new XmlNamespaceManager(d.NameTable);
            n.AddNamespace("d", "DAV:");
            n.AddNamespace("c", "urn:ietf:params:xml:ns:caldav");
            n.AddNamespace("cs", "http://calendarserver.org/ns/");
            n.AddNamespace("ic", "http://apple.com/ns/ical/");
            return n;
        }

        // PROPFIND returning a parsed multistatus. Only successful propstats
        // contribute their properties; 404 propstats are dropped.
        public List<DavItem> Propfind(string url, int depth, string props)
        {
            // Any status other than 207 is rejected below, so 401 and 403 get the credentials
            // message and everything else reports the number.
            DavResponse r = Send("PROPFIND", url, Head + props + Tail, depth, null, null);
            if (r.Status == 401 || r.Status == 403) throw new DavException("wrong user name or password", r.Status);
            if (r.Status != 207) throw new DavException("the server answered " + r.Status, r.Status);
            XmlDocument doc = new XmlDocument();
            // With the resolver cleared, external resources named in the document are not fetched
            // while it is parsed.
            try { doc.XmlResolver = null; doc.LoadXml(r.Body); }
            catch (Exception) { throw new DavException("the server answered something that is not a calendar service", 0); }
            XmlNamespaceManager ns = Ns(doc);
            List<DavItem> items = new List<DavItem>();
            foreach (XmlNode resp in doc.SelectNodes("//d:response", ns))
            {
                DavItem it = new DavItem();
                XmlNode ha = resp.SelectSingleNode("d:href", ns);
                // Responses without an href are skipped entirely.
                if (ha == null) continue;
                it.Href = ha.InnerText.Trim();
                foreach (XmlNode ps in resp.SelectNodes("d:propstat", ns))
                {
                    XmlNode st = ps.SelectSingleNode("d:status", ns);
                    // Matches status lines such as "HTTP/1.1 200 OK" by the substring " 200", so a
                    // propstat with "HTTP/1.1 404 Not Found" adds nothing.
                    if (st == null || st.InnerText.IndexOf(" 200", StringComparison.Ordinal) < 0) continue;
                    XmlNode pr = ps.SelectSingleNode("d:prop", ns);
                    if (pr == null) continue;
                    foreach (XmlNode p in pr.ChildNodes)
                        if (p is XmlElement) it.Props[((XmlElement)p).LocalName] = (XmlElement)p;
                }
                items.Add(it);
            }
            return items;
        }

        // Find the calendar-home-set for a user. Some servers answer differently
        // for the base URL and the well-known path, so both are tried.
        public string FindHome(string start)
        {
            string principal = null;
            // The start URL is tried first, then the same host's /.well-known/caldav. The second
            // is skipped if the start URL cannot be parsed.
            List<string> tries = new List<string> { start };
            try
            {
                Uri u = new Uri(start);
                tries.Add(u.GetLeftPart(UriPartial.Authority) + "/.well-known/caldav");
            }
            catch (Exception) { }
            DavException lastErr = null;
            foreach (string t in tries)
            {
                try
                {
                    List<DavItem> items = Propfind(t, 0, "<d:current-user-principal/><c:calendar-home-set/>");
                    foreach (DavItem i in items)
                    {
                        XmlElement el;
                        if (i.Props.TryGetValue("calendar-home-set", out el))
                        {
                            // A home set found directly ends the search without a principal
                            // lookup, resolved against the URL that answered.
                            string h = HrefIn(el); if (h != "") return Resolve(t, h);
                        }
                        if (principal == null && i.Props.TryGetValue("current-user-principal", out el))
                        {
                            string h = HrefIn(el); if (h != "") principal = Resolve(t, h);
                        }
                    }
                    // Only the first principal found is kept, and finding one stops the remaining
                    // tries.
                    if (principal != null) break;
                }
                catch (DavException e) { lastErr = e; if (e.Status == 401 || e.Status == 403) throw; }
            }
            if (principal == null)
            {
                // If no principal was found and any try failed, that last failure is reported. The
                // start URL is assumed to be the principal only when every try succeeded without
                // naming one.
                if (lastErr != null) throw lastErr;
                principal = start;
            }
            List<DavItem> items2 = Propfind(principal, 0, "<c:calendar-home-set/>");
            foreach (DavItem i in items2)
            {
                XmlElement el;
                if (i.Props.TryGetValue("calendar-home-set", out el))
                {
                    string h = HrefIn(el); if (h != "") return Resolve(principal, h);
                }
            }
            throw new DavException("that address does not hold calendars (no calendar home was found)", 0);
        }

        private static string HrefIn(XmlElement e)
        {
            // Returns the first child whose local name is href, in any namespace, or "" when there
            // is none.
            foreach (XmlNode n in e.ChildNodes)
                if (n.LocalName == "href") return n.InnerText.Trim();
            return "";
        }

        // PROPFIND Depth 1 on the home, keeping only event and task collections.
        public List<DavCalendar> ListCalendars(string home)
        {
            List<DavCalendar> res = new List<DavCalendar>();
            // Depth 1 returns the home itself as well; it is dropped below unless its resourcetype
            // names a calendar.
            List<DavItem> items = Propfind(home, 1,
                "<d:resourcetype/><d:displayname/><ic:calendar-color/><c:supported-calendar-component-set/><d:current-user-privilege-set/>");
            foreach (DavItem it in items)
            {
                XmlElement rt;
                if (!it.Props.TryGetValue("resourcetype", out rt)) continue;
                bool isCal = false;
                foreach (XmlNode n in rt.ChildNodes) if (n.LocalName == "calendar") isCal = true;
                if (!isCal) continue;
                bool events = false, tasks = false;
                XmlElement comp;
                if (it.Props.TryGetValue("supported-calendar-component-set", out comp))
                {
                    foreach (XmlNode n in comp.ChildNodes)
                    {
                        // A component with no name attribute gives "" and counts as neither events
                        // nor tasks.
                        XmlElement e = n as XmlElement; if (e == null) continue;
                        string nm = (e.GetAttribute("name") ?? "").ToUpperInvariant();
                        if (nm == "VEVENT") events = true; else if (nm == "VTODO") tasks = true;
                    }
                }
                else events = true; // assume events when the server does not say
                // A calendar that lists only other components, such as VJOURNAL, is skipped.
                if (!events && !tasks) continue;
                DavCalendar c = new DavCalendar();
                c.Href = Resolve(home, it.Href);
                c.Name = it.Text("displayname");
                // With no display name, the last path segment is used: "/cal/work/" becomes
                // "work".
                if (c.Name == "") c.Name = Key(home, it.Href).TrimEnd('/').Split('/')[Key(home, it.Href).TrimEnd('/').Split('/').Length - 1];
                string col = it.Text("calendar-color");
                // Example: "#ff8800cc" becomes "#FF8800"; values shorter than seven characters or
                // without a leading '#' leave Color empty.
                if (col.Length >= 7 && col[0] == '#') c.Color = col.Substring(0, 7).ToUpperInvariant();
                c.Kind = events && tasks ? "both" : (tasks ? "tasks" : "events");
                XmlElement priv;
                if (it.Props.TryGetValue("current-user-privilege-set", out priv))
                {
                    bool w = false;
                    // The XPath searches every descendant, so a write privilege nested at any
                    // depth makes the calendar writable.
                    foreach (XmlNode n in priv.SelectNodes(".//*"))
                        if (n.LocalName == "write" || n.LocalName == "write-content" || n.LocalName == "all" || n.LocalName == "bind") w = true;
                    c.ReadOnly = !w;
                }
                res.Add(c);
            }
            return res;
        }

        // The collection's current change tag. Empty when the server has none.
        public string Ctag(string calUrl)
        {
            List<DavItem> items = Propfind(calUrl, 0, "<cs:getctag/>");
            // The first non-empty change tag among the responses is returned.
            foreach (DavItem i in items) { string t = i.Text("getctag"); if (t != "") return t; }
            return "";
        }

        // The etag of one resource. Empty when it cannot be read.
        public string EtagOf(string href)
        {
            try
            {
                List<DavItem> items = Propfind(href, 0, "<d:getetag/>");
                foreach (DavItem i in items) { string t = i.Text("getetag"); if (t != "") return t; }
            }
            catch (DavException) { }
            return "";
        }

        // href (path) -> etag, for a full refresh of one collection.
        public Dictionary<string, string[]> Items(string calUrl)
        {
            Dictionary<string, string[]> res = new Dictionary<string, string[]>();
            List<DavItem> items = Propfind(calUrl, 1, "<d:getetag/><d:getcontenttype/>");
            // Comparing trimmed keys drops the collection's own entry, whether or not its href
            // ends in a slash.
            string selfKey = Key(calUrl, calUrl).TrimEnd('/');
            foreach (DavItem it in items)
            {
                string key = Key(calUrl, it.Href);
                if (key.TrimEnd('/') == selfKey) continue;
                string ct = it.Text("getcontenttype");
                // An entry is kept if its path ends in .ics or its content type contains
                // "calendar"; a nested collection without either is skipped.
                if (!key.EndsWith(".ics", StringComparison.OrdinalIgnoreCase)
                    && ct.IndexOf("calendar", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // The value is { absolute URL, etag }, and the etag is "" when the server gave
                // none.
                res[key] = new string[] { Resolve(calUrl, it.Href), it.Text("getetag") };
            }
            return res;
        }
    }
}
