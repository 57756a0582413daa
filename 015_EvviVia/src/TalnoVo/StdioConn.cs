using System;
using System.Collections.Generic;
using System.Linq;

namespace EvviVia.TalnoVo
{
    /// <summary>
    /// A program on this PC that serves the tool protocol on its standard input and output, one
    /// JSON message a line, driven as PiDriver drives the engine. The program is started by Start
    /// and ended by Dispose.
    /// </summary>
    internal sealed class StdioConn : McpConn
    {
        private readonly string command;
        private readonly string[] args;
        private readonly Dictionary<string, string> env;
        private PiDriver proc;

        public StdioConn(string name, string command, string[] args, Dictionary<string, string> env) : base(name)
        {
            this.command = command;
            this.args = args ?? new string[0];
            this.env = env ?? new Dictionary<string, string>();
        }

        protected override bool Open(int ms, out string err)
        {
            err = "";
            if (command == "") { err = "no program is set"; return false; }
            var d = new PiDriver { OnRecord = Receive };
            d.OnExit = code => Closed("the program ended (code " + code + ")" + (d.LastStderr != "" ? ": " + d.LastStderr : ""));
            if (!d.Start(command, string.Join(" ", args.Select(PiDriver.Quote)), "", env, out err)) { err = "the program " + command + " cannot be started: " + err; return false; }
            proc = d;
            return true;
        }

        protected override bool Post(Dictionary<string, object> m, int ms, out string err)
        {
            err = "";
            if (proc != null && proc.Send(m)) return true;
            err = "the program no longer reads";
            return false;
        }

        /// <summary>
        /// Closing its input asks the program to end; it is ended after two seconds if it has not.
        /// </summary>
        public override void Dispose()
        {
            if (proc != null) proc.Stop(2000);
        }
    }
}
