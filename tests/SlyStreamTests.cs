using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class SlyStreamTests
{
    static string B(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

    // SlyStream.exe stream against url; the lines it wrote to SLY_ACTION_OUT.
    static string[] Stream(string url, out int code, string xh = "")
    {
        string dir = Run.TempDir();
        string body = Path.Combine(dir, "body.json"), outFile = Path.Combine(dir, "out.txt");
        File.WriteAllText(body, "{\"model\":\"m\",\"stream\":true}");
        var env = new Dictionary<string, string> { { "SLY_ACTION_OUT", outFile }, { "SLY_ACTION_URL", url },
            { "SLY_ACTION_BODY", body }, { "SLY_ACTION_KEY", "k1" }, { "SLY_ACTION_XH", xh }, { "SLY_ACTION_DIRECT", "1" } };
        string printed;
        code = Run.Exe("SlyStream.exe", "stream", out printed, env);
        return File.Exists(outFile) ? File.ReadAllLines(outFile) : new string[0];
    }

    const string Ok = "HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\nConnection: close\r\n\r\n";

    [Fact]
    public void StreamsModelReasoningAndWordsThenEnds()
    {
        using (var srv = new RawServer(Ok + ": ping\n\n" +
            "data: {\"model\":\"m1\",\"choices\":[{\"delta\":{\"reasoning\":\"hmm\"}}]}\n\n" +
            "data: {\"model\":\"m1\",\"choices\":[{\"delta\":{\"content\":\"Hel\"}}]}\n\n" +
            "data: {\"choices\":[{\"delta\":{\"content\":\"lo\"},\"finish_reason\":\"stop\"}]}\n\n" +
            "data: [DONE]\n\n"))
        {
            int code;
            string[] lines = Stream(srv.Url + "v1/chat", out code, "X-One=a=b|bad");
            Assert.Equal(0, code);
            Assert.Equal(new[] { "M " + B("m1"), "R", "D " + B("Hel"), "D " + B("lo"), "E ok" }, lines);
            string req = srv.Requests.Single();
            Assert.StartsWith("POST /v1/chat ", req);
            Assert.Contains("Authorization: Bearer k1", req);
            Assert.Contains("X-One: a=b", req);
            Assert.EndsWith("{\"model\":\"m\",\"stream\":true}", req);
        }
    }

    [Theory]
    [InlineData("HTTP/1.1 500 Oops\r\nContent-Length: 4\r\nConnection: close\r\n\r\nboom", "E http 500 |boom")]
    [InlineData(Ok + "data: {\"error\":{\"message\":\"bad key\"}}\n\n", "E api 0 |bad key")]
    [InlineData(Ok + "data: {\"choices\":[{\"delta\":{\"content\":\"a\"}}]}\n\n", "D |a;E cut 0 |The connection ended before the answer was finished.")]
    [InlineData(Ok + "{\"choices\":[{\"message\":{\"content\":[{\"text\":\"x\"},{\"text\":\"y\"}]}}]}", "D |xy;E ok")]
    [InlineData(Ok + "<html>not json</html>", "E parse 0 |The server did not answer in the expected format.")]
    public void OtherAnswersEndInTheirOwnLine(string reply, string expected)
    {
        using (var srv = new RawServer(reply))
        {
            int code;
            string[] lines = Stream(srv.Url, out code);
            Assert.Equal(0, code);
            // "prefix |text" stands for the prefix followed by the text in Base64.
            Assert.Equal(expected.Split(';').Select(e => e.Contains("|") ? e.Split('|')[0] + B(e.Split('|')[1]) : e), lines);
        }
    }

    [Fact]
    public void RefusedConnectionIsReportedAndUnusableCallsExit2()
    {
        int code;
        string[] lines = Stream("http://127.0.0.1:" + Run.FreePort() + "/", out code);
        Assert.Equal(0, code);
        Assert.StartsWith("E conn 0 ", Assert.Single(lines));
        string printed;
        Assert.Equal(2, Run.Exe("SlyStream.exe", "stream", out printed, new Dictionary<string, string> { { "SLY_ACTION_OUT", "" } }));
        Assert.Equal(2, Run.Exe("SlyStream.exe", "", out printed));
    }
}
