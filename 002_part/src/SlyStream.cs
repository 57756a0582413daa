using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;

// The Action's reply streamer.
//
// It reads the service's event stream a line at a time and writes each
// finished event to a file at once, so the reader of that file can show the
// reasoning while it runs and then the words as they arrive.
//
// The request body travels in a file; the address, the key and any extra
// headers come from the environment. Every text written to the output file
// is Base64-encoded UTF-8, so the file itself stays plain ASCII.

static class SlyStream
{
    /// <summary>
    /// Set in Main before any write. W appends to this path.
    /// </summary>
    static string outF = "";

    // Empty when the variable is absent.
    static string Env(string n) { string v = Environment.GetEnvironmentVariable(n); return v == null ? "" : v; }

    // One line to the output file, retried while another reader holds it.
    static void W(string s) { byte[] b = Encoding.ASCII.GetBytes(s + "\n"); for (int i = 0; i < 40; i++) { try { using (FileStream f = new FileStream(outF, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { f.Write(b, 0, b.Length); } break; } catch (IOException) { System.Threading.Thread.Sleep(25); } catch (UnauthorizedAccessException) { System.Threading.Thread.Sleep(25); } } }

    // The bytes of a UTF-8 text, for putting across one line.
    static string B(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s == null ? "" : s)); }

    static object Get(object o, string key) { IDictionary<string, object> d = o as IDictionary<string, object>; object v; if (d != null && d.TryGetValue(key, out v)) { return v; } return null; }
    /// <summary>
    /// Non-text values read as empty, so a model name that is not a JSON text is never reported.
    /// </summary>
    static string Str(object o) { return o == null ? "" : (o as string) != null ? (string)o : ""; }

    // A text whether it arrived as a JSON text or as an object that carries one.
    static string ErrorText(object err) { if (err is string) { return (string)err; } object m = Get(err, "message"); return m == null ? "" : m.ToString(); }

    // A value that is there, not false and not empty. JavaScriptSerializer
    // decodes a JSON false as a Boolean, which a bare null test would read
    // as present.
    static bool Present(object o) { if (o == null) { return false; } if (o is string) { return ((string)o).Length > 0; } return !(o is bool) || (bool)o; }

    // A message's words whether the model handed them as one text or in pieces.
    static string MessageText(object content)
    {
        // A string is itself enumerable, so it must be caught here first. Otherwise each character
        // would be read as a piece with no "text" field and the words would be lost.
        if (content is string) { return (string)content; }
        System.Collections.IEnumerable pieces = content as System.Collections.IEnumerable;
        if (pieces == null) { return ""; }
        StringBuilder sb = new StringBuilder();
        // A piece that is neither a text nor an object with a "text" string adds nothing.
        foreach (object p in pieces) { string t = p as string; if (t == null) { t = Str(Get(p, "text")); } sb.Append(t); }
        return sb.ToString();
    }

    static int Main(string[] args)
    {
        // Exit code 2 means the call was not usable. Every failure after this point is reported in
        // the output file, and Main returns 0.
        if (args.Length < 1 || args[0] != "stream") { return 2; }
        outF = Env("SLY_ACTION_OUT");
        // Without an output file, an address or a body there is nothing to do.
        if (outF == "" || Env("SLY_ACTION_URL") == "" || Env("SLY_ACTION_BODY") == "") { return 2; }
        try { Run(); }
        catch (Exception ex)
        {
            Exception e = ex;
            // HttpClient's wrapper message names no cause, so the inner
            // exception's message is reported instead.
            while (e.InnerException != null && e.Message == "An error occurred while sending the request.") { e = e.InnerException; }
            // A failure to reach the service is reported as "E conn 0" with the innermost useful
            // message.
            W("E conn 0 " + B(e.Message));
        }
        return 0;
    }

    static void Run()
    {
        // TLS 1.2 and 1.3 where the runtime accepts both, else TLS 1.2 alone.
        try { ServicePointManager.SecurityProtocol = (SecurityProtocolType)(3072 | 12288); }
        catch (Exception) { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch (Exception) {} }

        // SLY_ACTION_DIRECT=1 bypasses the runner's configured proxy.
        HttpClientHandler handler = new HttpClientHandler();
        if (Env("SLY_ACTION_DIRECT") == "1") { handler.UseProxy = false; }

        // The call's own ceiling is ten minutes.
        using (HttpClient http = new HttpClient(handler))
        {
            http.Timeout = TimeSpan.FromSeconds(600);
            // The request is raw JSON read from a file, UTF-8 without a marker,
            // because Content-Type already names it.
            string body = File.ReadAllText(Env("SLY_ACTION_BODY"), new UTF8Encoding(false));
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, Env("SLY_ACTION_URL"));
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.TryAddWithoutValidation("Accept", "text/event-stream");
            string apiKey = Env("SLY_ACTION_KEY");
            if (apiKey != "") { req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey); }
            // Extra headers as name=value pairs, pipe-joined.
            string xh = Env("SLY_ACTION_XH");
            if (xh != "")
            {
                foreach (string part in xh.Split(new char[] { '|' }))
                {
                    int sep = part.IndexOf('=');
                    // Requiring sep > 0 skips pairs with no '=' or an empty name. Only the first
                    // '=' splits, so "a=b=c" sends header a with value "b=c". No value can contain
                    // '|'.
                    if (sep > 0) { req.Headers.TryAddWithoutValidation(part.Substring(0, sep), part.Substring(sep + 1)); }
                }
            }

            // ResponseHeadersRead returns once headers arrive, so the body is read as it streams
            // instead of after it is all buffered.
            HttpResponseMessage resp = http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
            int status = (int)resp.StatusCode;
            if (status < 200 || status >= 300)
            {
                string detail = "";
                try { detail = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult(); } catch (Exception) {}
                // Only the first 800 characters are kept. A 2000-character error body yields 800
                // characters before encoding.
                if (detail.Length > 800) { detail = detail.Substring(0, 800); }
                W("E http " + status + " " + B(detail));
                return;
            }

            JavaScriptSerializer ser = new JavaScriptSerializer();
            // Without this, the serializer's default length limit would reject a large whole-body
            // answer.
            ser.MaxJsonLength = Int32.MaxValue;

            // The whole body may be a complete answer none of whose lines began
            // data:. What arrived is kept, and when no data: line came it is put
            // through the ordinary reading once the stream has ended.
            using (Stream stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
            using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false)))
            {
                bool sawEvent = false;
                bool finished = false;
                bool named = false;
                // Collects every line that is not a data line, a ':' heartbeat or an event, id or
                // retry field.
                StringBuilder whole = new StringBuilder();
                string ln;
                while ((ln = reader.ReadLine()) != null)
                {
                    if (ln.StartsWith("data:", StringComparison.Ordinal))
                    {
                        sawEvent = true;
                        // Trim accepts both "data:x" and "data: x".
                        string d = ln.Substring(5).Trim();
                        // [DONE] is the stream's end marker. Breaking here skips any lines after
                        // it.
                        if (d == "[DONE]") { finished = true; break; }
                        object ev;
                        // A data line that is not valid JSON is skipped rather than ending the
                        // reply.
                        try { ev = ser.DeserializeObject(d); } catch (Exception) { continue; }
                        object err = Get(ev, "error");
                        // An error inside an event ends the reply and is reported.
                        if (Present(err))
                        {
                            // Returning here means this E line is the last one, with no "E ok" or
                            // "E cut" after it.
                            W("E api 0 " + B(ErrorText(err)));
                            return;
                        }
                        // The first model name the stream reports is passed on once.
                        string model = Str(Get(ev, "model"));
                        if (!named && model != "")
                        {
                            named = true;
                            W("M " + B(model));
                        }
                        System.Collections.IList choices = Get(ev, "choices") as System.Collections.IList;
                        if (choices != null && choices.Count > 0)
                        {
                            object c0 = choices[0];
                            // finish_reason marks the answer complete, but reading goes on so
                            // later events, such as a trailing [DONE], are still consumed.
                            if (Present(Get(c0, "finish_reason"))) { finished = true; }
                            object delta = Get(c0, "delta");
                            if (delta != null)
                            {
                                string piece = Str(Get(delta, "content"));
                                if (piece != "") { W("D " + B(piece)); }
                                else if (Present(Get(delta, "reasoning")) || Present(Get(delta, "reasoning_content"))) { W("R"); }
                            }
                        }
                    }
                    else if (ln.Length > 0 && ln[0] == ':') { /* heartbeat */ }
                    else if (ln.StartsWith("event:", StringComparison.Ordinal) || ln.StartsWith("id:", StringComparison.Ordinal) || ln.StartsWith("retry:", StringComparison.Ordinal)) { /* ignored */ }
                    else { whole.AppendLine(ln); }
                }
                // Body lines that are not data: lines are used only when no data: line came at
                // all. Once one event arrived, they are dropped.
                if (!sawEvent && whole.Length > 0)
                {
                    // Nothing carried data: but the body did say something: it may be the
                    // complete reply, so it is read as a whole answer.
                    try
                    {
                        object whole_reply = ser.DeserializeObject(whole.ToString());
                        object full_err = Get(whole_reply, "error");
                        if (Present(full_err)) { W("E api 0 " + B(ErrorText(full_err))); return; }
                        System.Collections.IList full_choices = Get(whole_reply, "choices") as System.Collections.IList;
                        string full_text = "";
                        if (full_choices != null && full_choices.Count > 0) { full_text = MessageText(Get(Get(full_choices[0], "message"), "content")); }
                        if (full_text != "") { W("D " + B(full_text)); }
                    }
                    catch (Exception) { W("E parse 0 " + B("The server did not answer in the expected format.")); return; }
                }
                // With no events and an empty body, only "E ok" is written. Every path that does
                // not return early ends with exactly one E line.
                if (sawEvent && !finished) { W("E cut 0 " + B("The connection ended before the answer was finished.")); }
                else { W("E ok"); }
            }
        }
    }
}
