// Stand-in for the user's model service, which TalnoVo's engine (Pi) asks through the provider that
// TalnoVoModule writes into models.json (api openai-completions, baseUrl http://127.0.0.1:<port>/v1).
// It answers every chat completion with one fixed reply that repeats the last user message, streamed
// as the OpenAI chat completions API streams (server-sent events, then [DONE]) or whole when the
// request does not ask for a stream. It calls no tool.
//   ModelProvider.exe <port>    listens on 127.0.0.1:<port> until it is stopped
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class ModelProvider
{
    static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    static int Main(string[] args)
    {
        int port;
        if (args.Length < 1 || !int.TryParse(args[0], out port)) { Console.Error.WriteLine("ModelProvider <port>"); return 2; }
        var l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        l.Start();
        Console.WriteLine("listening on 127.0.0.1:" + port);
        while (true)
        {
            HttpListenerContext c = l.GetContext();
            Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath);
            try { Answer(c); } catch (Exception e) { Console.WriteLine("  " + e.Message); }
            try { c.Response.Close(); } catch { }
        }
    }

    static void Answer(HttpListenerContext c)
    {
        if (c.Request.HttpMethod != "POST" || !c.Request.Url.AbsolutePath.EndsWith("/chat/completions"))
        {
            Write(c, 404, "application/json", "{\"error\":{\"message\":\"not found\"}}");
            return;
        }
        Dictionary<string, object> req;
        using (var sr = new StreamReader(c.Request.InputStream, Encoding.UTF8)) req = Js.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
        string model = req.ContainsKey("model") ? Convert.ToString(req["model"]) : "";
        string reply = "Stand-in reply to: " + LastUser(req);
        var usage = new Dictionary<string, object> { { "prompt_tokens", 10 }, { "completion_tokens", 5 }, { "total_tokens", 15 } };
        if (!(req.ContainsKey("stream") && req["stream"] is bool && (bool)req["stream"]))
        {
            Write(c, 200, "application/json", Js.Serialize(new Dictionary<string, object> {
                { "id", "chatcmpl-standin" }, { "object", "chat.completion" }, { "created", 0 }, { "model", model },
                { "choices", new object[] { new Dictionary<string, object> { { "index", 0 }, { "finish_reason", "stop" },
                    { "message", new Dictionary<string, object> { { "role", "assistant" }, { "content", reply } } } } } },
                { "usage", usage } }));
            return;
        }
        c.Response.StatusCode = 200;
        c.Response.ContentType = "text/event-stream";
        c.Response.SendChunked = true;
        // The reply goes out in two pieces, then the end with the usage.
        int half = reply.Length / 2;
        foreach (string piece in new[] { reply.Substring(0, half), reply.Substring(half) })
            Event(c, Chunk(model, new Dictionary<string, object> { { "role", "assistant" }, { "content", piece } }, null, null));
        Event(c, Chunk(model, new Dictionary<string, object>(), "stop", usage));
        Event(c, "[DONE]");
    }

    // The text of the last user message, whether it is a string or a list of parts.
    static string LastUser(Dictionary<string, object> req)
    {
        string last = "";
        foreach (object o in (req.ContainsKey("messages") ? req["messages"] as IEnumerable : null) ?? new object[0])
        {
            var m = o as Dictionary<string, object>;
            if (m == null || !"user".Equals(m["role"])) continue;
            object content = m.ContainsKey("content") ? m["content"] : null;
            if (content is string) { last = (string)content; continue; }
            var sb = new StringBuilder();
            foreach (object p in content as IEnumerable ?? new object[0])
            {
                var part = p as Dictionary<string, object>;
                if (part != null && part.ContainsKey("text")) sb.Append(part["text"]);
            }
            last = sb.ToString();
        }
        return last;
    }

    static string Chunk(string model, Dictionary<string, object> delta, string finish, Dictionary<string, object> usage)
    {
        var chunk = new Dictionary<string, object> {
            { "id", "chatcmpl-standin" }, { "object", "chat.completion.chunk" }, { "created", 0 }, { "model", model },
            { "choices", new object[] { new Dictionary<string, object> { { "index", 0 }, { "delta", delta }, { "finish_reason", finish } } } } };
        if (usage != null) chunk["usage"] = usage;
        return Js.Serialize(chunk);
    }

    static void Event(HttpListenerContext c, string data)
    {
        byte[] b = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.OutputStream.Flush();
    }

    static void Write(HttpListenerContext c, int status, string type, string body)
    {
        byte[] b = Encoding.UTF8.GetBytes(body);
        c.Response.StatusCode = status;
        c.Response.ContentType = type;
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length);
    }
}
