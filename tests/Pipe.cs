using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;

// A helper that serves a named pipe (`serve --pipe NAME …`), started as SlyPilot starts it, and one
// connection to it: a request line out, one answer line back.
sealed class PipeHelper : IDisposable
{
    readonly Process p;
    readonly NamedPipeClientStream pipe;
    readonly StreamReader reader;
    readonly StreamWriter writer;

    public readonly string Name = "slytest-" + Guid.NewGuid().ToString("N");

    public PipeHelper(string exe, string args)
    {
        p = Run.Start(exe, "serve --pipe " + Name + " " + args);
        pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut);
        pipe.Connect(15000);
        reader = new StreamReader(pipe, new UTF8Encoding(false));
        writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
    }

    public string Ask(string line)
    {
        writer.WriteLine(line);
        var answer = reader.ReadLineAsync();
        Xunit.Assert.True(answer.Wait(10000), "no answer to " + line);
        return answer.Result;
    }

    // Ends this connection; the helper waits for the next.
    public void HangUp() { pipe.Dispose(); }

    public bool Exited(int ms) { return p.WaitForExit(ms); }

    public int ExitCode { get { return p.ExitCode; } }

    public void Dispose()
    {
        pipe.Dispose();
        try { p.Kill(); } catch { }
    }
}
