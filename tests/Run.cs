using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

// Starts one of the suite's programs from its Main, as SlyPilot or a person would: the exe that the
// build put beside Tests.dll, under Mono where the tests run on Mono.
static class Run
{
    public static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

    public static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

    // stdin is written and closed; with open, the input stays open for the test to write to.
    public static Process Start(string exe, string args, IDictionary<string, string> env = null, string stdin = null, bool open = false)
    {
        string path = Path.Combine(Dir, exe);
        var psi = new ProcessStartInfo(OnMono ? "mono" : path, OnMono ? "\"" + path + "\" " + args : args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            WorkingDirectory = Dir,
        };
        if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
        Process p = Process.Start(psi);
        if (stdin != null) p.StandardInput.Write(stdin);
        if (!open) p.StandardInput.Close();
        return p;
    }

    // Runs a program to its end: exit code and what it printed.
    public static int Exe(string exe, string args, out string output, IDictionary<string, string> env = null, string stdin = null, int seconds = 60)
    {
        using (Process p = Start(exe, args, env, stdin))
        {
            var err = p.StandardError.ReadToEndAsync();
            output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(seconds * 1000)) { p.Kill(); throw new TimeoutException(exe + " " + args); }
            output += err.Result;
            return p.ExitCode;
        }
    }

    // A process that stands in for a helper's parent (SlyPilot) until the test kills it.
    public static Process Parent()
    {
        return Process.Start(new ProcessStartInfo("sleep", "120") { UseShellExecute = false });
    }

    public static void End(Process parent) { parent.Kill(); parent.WaitForExit(); }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static string TempDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "slytest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}

// A listener on 127.0.0.1 that answers each request with the raw bytes it is given (status line,
// head and body) and keeps what it was sent.
sealed class RawServer : IDisposable
{
    readonly TcpListener l = new TcpListener(IPAddress.Loopback, 0);
    public readonly List<string> Requests = new List<string>();
    public int Port { get { return ((IPEndPoint)l.LocalEndpoint).Port; } }
    public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

    public RawServer(string reply)
    {
        l.Start();
        new System.Threading.Thread(delegate ()
        {
            try
            {
                while (true)
                    using (TcpClient c = l.AcceptTcpClient())
                    {
                        NetworkStream s = c.GetStream();
                        var head = new System.Text.StringBuilder();
                        while (!head.ToString().EndsWith("\r\n\r\n")) { int b = s.ReadByte(); if (b < 0) break; head.Append((char)b); }
                        int len = 0;
                        foreach (string line in head.ToString().Split('\n'))
                            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) len = int.Parse(line.Substring(15).Trim());
                        byte[] body = new byte[len];
                        for (int got = 0; got < len;) { int n = s.Read(body, got, len - got); if (n <= 0) break; got += n; }
                        lock (Requests) Requests.Add(head + System.Text.Encoding.UTF8.GetString(body));
                        byte[] r = System.Text.Encoding.UTF8.GetBytes(reply);
                        s.Write(r, 0, r.Length);
                    }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() { l.Stop(); }
}
