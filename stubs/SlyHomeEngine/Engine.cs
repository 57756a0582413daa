// Stand-in for slyhome-engine.exe, the suite's Matter bridge engine (a separate program, not in
// this tree). It speaks the line protocol that SlyHome's Home.cs writes and reads, with no Matter
// network behind it: no app can reach it, so nothing pairs except what its storage folder already
// holds (one file k_<idx in 4 hex digits> per paired app: "<vendor> <label>").
//
//   start:   slyhome-engine.exe <engine.cfg>   (storage=, passcode=, discriminator=, label=,
//            device=<ep>|<kind>|<uid>|<name>, …)
//   prints:  reachable <ep> 1 per device, fabrics <n> and fabric <idx> <vendor> <label>,
//            pairing open|closed, ready <qr> <code> <paired 0|1>
//   reads:   state|sense|reachable <ep> <0|1>, level <ep> <pct>, open, quit
//   answers: the attribute as the bridge now reports it (state, sense, reachable, levelstate),
//            pairing open, or error <why>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

static class Engine
{
    static int Main(string[] args)
    {
        var cfg = new Dictionary<string, string>();
        var kinds = new Dictionary<int, string>();
        try
        {
            foreach (string line in File.ReadAllLines(args[0], Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                if (k == "device") { string[] f = v.Split('|'); kinds[int.Parse(f[0])] = f[1]; }
                else cfg[k] = v;
            }
        }
        catch (Exception e) { Console.WriteLine("error the configuration could not be read (" + e.Message + ")"); return 2; }
        uint passcode; int discriminator;
        if (!cfg.ContainsKey("storage") || !uint.TryParse(Get(cfg, "passcode"), out passcode) || !int.TryParse(Get(cfg, "discriminator"), out discriminator))
        { Console.WriteLine("error the configuration lacks storage, passcode or discriminator"); return 2; }
        Directory.CreateDirectory(cfg["storage"]);
        Console.Error.WriteLine("2000-01-01T00:00:00Z  INFO engine: bridge '" + Get(cfg, "label") + "' with " + kinds.Count + " devices on " + Get(cfg, "ipv4") + " interface " + Get(cfg, "ifindex"));

        foreach (int ep in kinds.Keys) Console.WriteLine("reachable " + ep + " 1");
        var fabrics = Directory.GetFiles(cfg["storage"], "k_*").OrderBy(f => f, StringComparer.Ordinal).ToList();
        Console.WriteLine("fabrics " + fabrics.Count);
        foreach (string f in fabrics)
            Console.WriteLine("fabric " + Convert.ToInt32(Path.GetFileName(f).Substring(2), 16) + " " + File.ReadAllText(f).Trim());
        Console.WriteLine("pairing " + (fabrics.Count == 0 ? "open" : "closed"));
        Console.WriteLine("ready " + QrText(discriminator, passcode) + " " + ManualCode(discriminator, passcode) + " " + (fabrics.Count > 0 ? 1 : 0));

        string cmd;
        while ((cmd = Console.ReadLine()) != null)
        {
            string[] w = cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            if (w[0] == "quit") return 0;
            if (w[0] == "open") { Console.WriteLine("pairing open"); continue; }
            int ep, value;
            string kind;
            if (w.Length < 3 || !int.TryParse(w[1], out ep) || !int.TryParse(w[2], out value)) { Console.WriteLine("error cannot read: " + cmd); continue; }
            if (!kinds.TryGetValue(ep, out kind)) { Console.WriteLine("error no device " + ep); continue; }
            if (w[0] == "reachable") Console.WriteLine("reachable " + ep + " " + (value != 0 ? 1 : 0));
            else if (w[0] == "sense" && kind == "occupancy") Console.WriteLine("sense " + ep + " " + (value != 0 ? 1 : 0));
            else if (w[0] == "state" && kind != "occupancy" && kind != "level") Console.WriteLine("state " + ep + " " + (value != 0 ? 1 : 0));
            else if (w[0] == "level" && (kind == "level" || kind == "speaker")) Console.WriteLine("levelstate " + ep + " " + Math.Max(0, Math.Min(100, value)));
            else Console.WriteLine("error device " + ep + " (" + kind + ") has no " + w[0]);
        }
        return 0;
    }

    static string Get(Dictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? v : ""; }

    // The onboarding payload of a commissionable device, as its QR code carries it: version 0,
    // the test vendor 0xFFF1 and product 0x8000, standard flow, on-network discovery, then the
    // discriminator and passcode, packed from the lowest bit and written in base 38.
    static string QrText(int discriminator, uint passcode)
    {
        var bits = new List<bool>();
        Action<long, int> put = (v, n) => { for (int i = 0; i < n; i++) bits.Add(((v >> i) & 1) != 0); };
        put(0, 3); put(0xFFF1, 16); put(0x8000, 16); put(0, 2); put(4, 8); put(discriminator, 12); put(passcode, 27); put(0, 4);
        byte[] b = new byte[bits.Count / 8];
        for (int i = 0; i < bits.Count; i++) if (bits[i]) b[i / 8] |= (byte)(1 << (i % 8));
        const string abc = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-.";
        var s = new StringBuilder("MT:");
        for (int i = 0; i < b.Length; i += 3)
        {
            int n = Math.Min(3, b.Length - i);
            long v = 0;
            for (int j = 0; j < n; j++) v |= (long)b[i + j] << (8 * j);
            for (int j = 0; j < (n == 3 ? 5 : n == 2 ? 4 : 2); j++) { s.Append(abc[(int)(v % 38)]); v /= 38; }
        }
        return s.ToString();
    }

    // The 11-digit manual pairing code: the discriminator's top four bits and the passcode in
    // three groups, then a Verhoeff check digit, shown as 4-3-4 digits.
    static string ManualCode(int discriminator, uint passcode)
    {
        int shortD = discriminator >> 8;
        string digits = (shortD >> 2).ToString() + (((shortD & 3) << 14) | (passcode & 0x3FFF)).ToString("D5") + (passcode >> 14).ToString("D4");
        digits += Verhoeff(digits);
        return digits.Substring(0, 4) + "-" + digits.Substring(4, 3) + "-" + digits.Substring(7);
    }

    static int Verhoeff(string num)
    {
        int[,] d = { {0,1,2,3,4,5,6,7,8,9}, {1,2,3,4,0,6,7,8,9,5}, {2,3,4,0,1,7,8,9,5,6}, {3,4,0,1,2,8,9,5,6,7}, {4,0,1,2,3,9,5,6,7,8},
                     {5,9,8,7,6,0,4,3,2,1}, {6,5,9,8,7,1,0,4,3,2}, {7,6,5,9,8,2,1,0,4,3}, {8,7,6,5,9,3,2,1,0,4}, {9,8,7,6,5,4,3,2,1,0} };
        int[,] p = { {0,1,2,3,4,5,6,7,8,9}, {1,5,7,6,2,8,3,0,9,4}, {5,8,0,3,7,9,6,1,4,2}, {8,9,1,6,0,4,3,5,2,7},
                     {9,4,5,3,1,2,7,6,8,0}, {4,2,8,6,5,7,3,9,0,1}, {2,7,9,3,8,0,6,4,1,5}, {7,0,4,6,9,1,3,2,5,8} };
        int[] inv = { 0, 4, 3, 2, 1, 5, 6, 7, 8, 9 };
        int c = 0;
        for (int i = 0; i < num.Length; i++) c = d[c, p[(i + 1) % 8, num[num.Length - 1 - i] - '0']];
        return inv[c];
    }
}
