// Stand-in for SlyPilot's licence server, which activates a licence key on a PC, renews its lease and
// frees its seat. This one refuses every request (activate, validate, deactivate) with the server's
// error shape, so no lease ever comes from it.
//   LicenceServer.exe <port>    listens on 127.0.0.1:<port> until it is stopped
using System;
using System.Net;
using System.Text;

static class LicenceServer
{
    static int Main(string[] args)
    {
        int port;
        if (args.Length < 1 || !int.TryParse(args[0], out port)) { Console.Error.WriteLine("LicenceServer <port>"); return 2; }
        var l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        l.Start();
        Console.WriteLine("listening on 127.0.0.1:" + port);
        while (true)
        {
            HttpListenerContext c = l.GetContext();
            Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath);
            byte[] b = Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"this licence server accepts no key\"}");
            c.Response.StatusCode = 403;
            c.Response.ContentType = "application/json";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }
    }
}
