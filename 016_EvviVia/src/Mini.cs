using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;

// ---------------------------------------------------------------- the network

internal class NetInfo
{
    public bool Ok;
    public string Why = "";
    public string Adapter = "";
    public string Ipv4 = "";
    public List<string> Ipv6 = new List<string>();
    public int IfIndex;

    [DllImport("iphlpapi.dll")] private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

    // Which adapter the bridge speaks on, and why.  Windows says which interface
    // has the route to the internet (GetBestInterface); among the adapters that are
    // up and have an IPv4 gateway, that one wins, otherwise the first one found.
    public static NetInfo Pick()
    {
        var n = new NetInfo();
        int best = -1;
        // The four bytes are equal, so BitConverter's byte order cannot change the address. If the
        // call fails, best stays -1 and matches no index, so the first qualifying adapter wins.
        try { uint i; if (GetBestInterface(BitConverter.ToUInt32(new byte[]{8,8,8,8}, 0), out i) == 0) best = (int)i; } catch { }

        NetworkInterface pick = null;
        NetworkInterface[] all;
        try { all = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (Exception e) { n.Why = "the network adapters could not be read (" + e.Message + ")"; return n; }

        foreach (var a in all)
        {
            if (a.OperationalStatus != OperationalStatus.Up) continue;
            if (a.NetworkInterfaceType != NetworkInterfaceType.Ethernet
                && a.NetworkInterfaceType != NetworkInterfaceType.Wireless80211
                && a.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet) continue;
            var ip = a.GetIPProperties();
            if (!ip.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                              && !g.Address.Equals(IPAddress.Any))) continue;
            if (!ip.UnicastAddresses.Any(u => u.Address.AddressFamily == AddressFamily.InterNetwork)) continue;
            // GetIPv4Properties can throw when IPv4 is not bound. Such an adapter is skipped.
            IPv4InterfaceProperties v4 = null; try { v4 = ip.GetIPv4Properties(); } catch { }
            if (v4 == null) continue;
            // Windows' own routing table says which adapter carries the internet.  A
            // machine with both a cable and Wi-Fi connected can have a gateway on both,
            // so the gateway alone cannot tell them apart.
            if (pick == null || v4.Index == best) pick = a;
            if (v4.Index == best) break;
        }
        if (pick == null) { n.Why = "no network connection (Wi-Fi or cable with a router) was found"; return n; }

        n.Adapter = pick.Name;
        var p = pick.GetIPProperties();
        n.Ipv4 = p.UnicastAddresses.First(u => u.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();

        IPv6InterfaceProperties v6 = null;
        try { v6 = p.GetIPv6Properties(); } catch { }
        // Only addresses in the "Preferred" state, link-local ones first, at most four.
        var ipv6 = p.UnicastAddresses
            .Where(u => u.Address.AddressFamily == AddressFamily.InterNetworkV6
                        && u.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred)
            .OrderBy(u => u.Address.IsIPv6LinkLocal ? 0 : 1)
            .Take(4)
            .Select(u => {
                // Rebuilding the address from its bytes drops the scope id, so link-local
                // addresses print without a "%n" suffix. IfIndex carries that interface
                // separately.
                var a = u.Address;
                return new IPAddress(a.GetAddressBytes()).ToString(); })
            .ToList();
        // v6 is null when IPv6 is not bound to the adapter. An empty list means no address has
        // reached the Preferred state.
        if (v6 == null || ipv6.Count == 0)
        {
            n.Why = "IPv6 is switched off on " + pick.Name + " (Matter needs it: Network Connections > " + pick.Name + " > Properties > Internet Protocol Version 6)";
            return n;
        }
        n.Ipv6 = ipv6;
        // This is the IPv6 interface index, which need not equal the IPv4 index. Describe prints
        // both.
        n.IfIndex = v6.Index;
        n.Ok = true;
        return n;
    }

    // Everything Windows knows about its own adapters, one line per adapter.
    public static List<string> Describe()
    {
        var o = new List<string>();
        int best = -1;
        try { uint i; if (GetBestInterface(BitConverter.ToUInt32(new byte[]{8,8,8,8}, 0), out i) == 0) best = (int)i; } catch { }
        o.Add("Windows' route to the internet uses interface " + best);
        try
        {
            foreach (var a in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (a.OperationalStatus != OperationalStatus.Up) continue;
                if (a.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var p = a.GetIPProperties();
                int v4i = -1, v6i = -1;
                try { v4i = p.GetIPv4Properties().Index; } catch { }
                try { v6i = p.GetIPv6Properties().Index; } catch { }
                bool gw = p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                                      && !g.Address.Equals(IPAddress.Any));
                var v6 = p.UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetworkV6).ToList();
                int linklocal = v6.Count(u => u.Address.IsIPv6LinkLocal);
                // Unique local addresses are fc00::/7: a first byte of 0xfc or 0xfd.
                int uniquelocal = v6.Count(u => !u.Address.IsIPv6LinkLocal
                    && (u.Address.GetAddressBytes()[0] & 0xFE) == 0xFC);
                // Whatever is neither link-local nor unique local is counted here.
                int global = v6.Count - linklocal - uniquelocal;
                int usable = v6.Count(u => u.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred);
                o.Add(string.Format("adapter '{0}' type {1} interface {2}/{3}: IPv4 gateway {4}, IPv4 {5}, IPv6 {6} link-local + {7} unique local + {8} global ({9} usable), multicast {10}",
                    a.Name, a.NetworkInterfaceType, v4i, v6i, gw ? "yes" : "no",
                    p.UnicastAddresses.Any(u => u.Address.AddressFamily == AddressFamily.InterNetwork) ? "yes" : "no",
                    linklocal, uniquelocal, global, usable,
                    a.SupportsMulticast ? "yes" : "no"));
            }
        }
        catch (Exception e) { o.Add("the adapters could not be read (" + e.Message + ")"); }
        return o;
    }

    /// <summary>
    /// Adapter and Why are not compared. The IPv6 lists must match in the same order.
    /// </summary>
    public bool Same(NetInfo o)
    {
        return o != null && Ok == o.Ok && Ipv4 == o.Ipv4 && IfIndex == o.IfIndex
            && string.Join(",", Ipv6) == string.Join(",", o.Ipv6);
    }

    public Dictionary<string, object> ToEvent()
    {
        return Home.Obj("e", "net", "ok", Ok, "adapter", Adapter, "ipv4", Ipv4,
            "ipv6", string.Join(",", Ipv6), "ifindex", IfIndex, "why", Why);
    }
}

// ---------------------------------------------------------------- the host link

// A message-only window that exchanges JSON events with the host window over
// WM_COPYDATA.  Outgoing events are queued and sent from one background thread,
// with a few retries each.
internal class HostLink : NativeWindow
{
    public const int WM_COPYDATA = 0x4A;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    [DllImport("user32.dll", CharSet = CharSet.Auto)] private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, ref COPYDATASTRUCT lParam, uint flags, uint timeout, out IntPtr result);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    private readonly IntPtr host;
    public readonly long Tag;
    public Action<Dictionary<string, object>> OnCommand;
    public Action OnCommandQuit;
    private volatile bool stopping;
    private int dropped, retries;
    public int Retries { get { return retries; } }
    public int Dropped { get { return dropped; } }
    private readonly Queue<string> outq = new Queue<string>();
    private readonly AutoResetEvent wake = new AutoResetEvent(false);
    private readonly System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer();

    public HostLink(IntPtr hostHwnd, long tag, string caption)
    {
        host = hostHwnd; Tag = tag;
        var cp = new CreateParams();
        cp.Caption = caption;
        cp.Parent = new IntPtr(-3);   // HWND_MESSAGE
        CreateHandle(cp);
        // This is a background thread, so it does not keep the process alive.
        new Thread(SendLoop) { IsBackground = true }.Start();
    }

    public bool HasHost { get { return host != IntPtr.Zero; } }
    /// <summary>
    /// The loop exits after the current attempt. Anything still queued is never sent.
    /// </summary>
    public void Stop() { stopping = true; wake.Set(); }

    // WM_COPYDATA (0x4A)
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_COPYDATA)
        {
            try
            {
                var cds = (COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));
                // A message is accepted only if dwData equals Tag, it holds at least one UTF-16
                // character, and its sender window belongs to the host's process. WM_COPYDATA
                // carries the sender's window in wParam.
                if ((long)cds.dwData == Tag && cds.cbData >= 2 && SenderIsHost(m.WParam))
                {
                    // cbData is in bytes, so cbData / 2 characters are read and an odd final byte
                    // is ignored. Trailing NULs are trimmed because senders such as SendLoop
                    // include the terminator.
                    string s = Marshal.PtrToStringUni(cds.lpData, cds.cbData / 2).TrimEnd('\0');
                    // The string is copied out before WndProc returns, because the WM_COPYDATA
                    // buffer is only valid during the message. Parsing and handlers then run on
                    // thread-pool threads, so OnCommand is off the UI thread and two commands may
                    // run in any order.
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        try
                        {
                            var ev = json.Deserialize<Dictionary<string, object>>((string)o);
                            object cmd;
                            // A quit command goes to OnCommandQuit, not on to OnCommand.
                            if (ev.TryGetValue("c", out cmd) && cmd != null && cmd.ToString() == "quit")
                            {
                                if (OnCommandQuit != null) OnCommandQuit();
                                return;
                            }
                            if (OnCommand != null) OnCommand(ev);
                        }
                        catch (Exception ex) { if (LogLine != null) LogLine("a command from SlyPilot could not be handled (" + ex.GetType().Name + ")"); }
                    }, s);
                    // Only accepted messages return 1. SendLoop treats anything but 1 as a failed
                    // attempt.
                    m.Result = new IntPtr(1);
                    return;
                }
            }
            catch { }
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
    }

    public void Send(Dictionary<string, object> ev)
    {
        if (host == IntPtr.Zero) return;
        string s = json.Serialize(ev);
        // New events are refused once more than 2000 are waiting, so the queue tops out at 2001.
        // Older events are kept.
        lock (outq) { if (outq.Count > 2000) { dropped++; return; } outq.Enqueue(s); }
        wake.Set();
    }

    private void SendLoop()
    {
        while (!stopping)
        {
            string s = null;
            lock (outq) { if (outq.Count > 0) s = outq.Dequeue(); }
            // The one-second timeout means stopping is re-checked at least once a second.
            if (s == null) { wake.WaitOne(1000); continue; }
            // The dequeued message is discarded here and is not counted in Dropped.
            if (!IsWindow(host)) continue;   // the host window no longer exists
            IntPtr p = Marshal.StringToHGlobalUni(s);
            try
            {
                // cbData counts the terminating NUL that StringToHGlobalUni writes, so "{}" is
                // sent as 6 bytes.
                var cds = new COPYDATASTRUCT { dwData = new IntPtr(Tag), cbData = (s.Length + 1) * 2, lpData = p };
                IntPtr result = IntPtr.Zero;
                bool ok = false;
                for (int attempt = 0; attempt < 5 && !ok && !stopping; attempt++)
                {
                    // Success needs both that the call neither failed nor timed out and that the
                    // receiver returned 1. With SMTO_ABORTIFHUNG, a hung host fails at once
                    // instead of waiting the 3000 ms.
                    ok = SendMessageTimeout(host, WM_COPYDATA, Handle, ref cds, SMTO_ABORTIFHUNG, 3000, out result) != IntPtr.Zero && result == new IntPtr(1);
                    // The backoff is 15, 30, 45, 60 and 75 ms. Every failed attempt, including the
                    // fifth, adds to retries and sleeps.
                    if (!ok) { retries++; Thread.Sleep(15 * (attempt + 1)); }
                }
                if (!ok)
                {
                    dropped++;
                    if (LogLine != null) LogLine("SlyPilot did not take a message (" + dropped + " lost, " + retries + " retries so far)");
                }
            }
            catch { }
            finally { Marshal.FreeHGlobal(p); }
        }
    }

    /// <summary>
    /// The empty delegate means LogLine is never null unless it is assigned null. It is static and
    /// shared by all links.
    /// </summary>
    public static Action<string> LogLine = delegate { };

    // Only a window of the host's own process may send a command.
    private bool SenderIsHost(IntPtr sender)
    {
        if (host == IntPtr.Zero || sender == IntPtr.Zero) return false;
        // GetWindowThreadProcessId yields a process id of 0 for a window that no longer exists.
        // The a != 0 test then refuses every sender.
        uint a; GetWindowThreadProcessId(host, out a);
        uint b; GetWindowThreadProcessId(sender, out b);
        return a != 0 && a == b;
    }

    // True while the host window exists, or when there is no host at all.
    public bool HostAlive() { return host == IntPtr.Zero || IsWindow(host); }

    [StructLayout(LayoutKind.Sequential)]
    private struct COPYDATASTRUCT { public IntPtr dwData; public int cbData; public IntPtr lpData; }
}

// ---------------------------------------------------------------- QR code

internal static class Qr
{
    // Byte-mode QR codes, versions 1 to 10, error correction level M, mask 0.

    private static readonly int[] EccPerBlock = { -1, 10, 16, 26, 18, 24, 16, 18, 22, 22, 26 };
    private static readonly int[] NumBlocks   = { -1,  1,  1,  1,  2,  2,  4,  4,  4,  5,  5 };

    private static int RawModules(int ver)
    {
        // Version 1 gives 208 modules, which is 26 codewords and 16 data codewords. Version 2
        // gives 384 - 25 = 359 modules, which is 44 codewords. Leftover modules (359 % 8 = 7)
        // receive no data bit.
        int r = (16 * ver + 128) * ver + 64;
        if (ver >= 2) { int na = ver / 7 + 2; r -= (25 * na - 10) * na - 55; if (ver >= 7) r -= 36; }
        return r;
    }
    private static int DataCodewords(int ver) { return RawModules(ver) / 8 - EccPerBlock[ver] * NumBlocks[ver]; }
    private static bool Bit(int x, int i) { return ((x >> i) & 1) != 0; }

    public static bool[,] Encode(string text)
    {
        byte[] utf8 = Encoding.UTF8.GetBytes(text);
        int ver = 0;
        for (int v = 1; v <= 10; v++)
        {
            int capBits = DataCodewords(v) * 8;
            // Byte mode has a 4-bit mode field and an 8-bit count, or a 16-bit count at version
            // 10. Version 1 therefore holds 4 + 8 + 8n <= 128, which is 14 bytes.
            if (4 + (v < 10 ? 8 : 16) + utf8.Length * 8 <= capBits) { ver = v; break; }
        }
        // Null once the UTF-8 form is longer than version 10's 213 bytes. The limit counts bytes,
        // not characters.
        if (ver == 0) return null;

        var bits = new List<bool>();
        Append(bits, 4, 4);
        Append(bits, utf8.Length, ver < 10 ? 8 : 16);
        foreach (byte b in utf8) Append(bits, b, 8);
        int dataCap = DataCodewords(ver) * 8;
        for (int i = 0; i < 4 && bits.Count < dataCap; i++) bits.Add(false);
        while (bits.Count % 8 != 0) bits.Add(false);
        // XOR with 0xEC ^ 0x11 swaps the pad byte between 0xEC and 0x11. dataCap is a multiple of
        // 8, so this ends exactly at capacity.
        for (int pad = 0xEC; bits.Count < dataCap; pad ^= 0xEC ^ 0x11) Append(bits, pad, 8);

        byte[] data = new byte[bits.Count / 8];
        for (int i = 0; i < bits.Count; i++) if (bits[i]) data[i >> 3] |= (byte)(1 << (7 - (i & 7)));

        byte[] cw = AddEcc(data, ver);
        int size = ver * 4 + 17;
        var mod = new bool[size, size];
        var fn = new bool[size, size];
        DrawFunctionPatterns(mod, fn, ver, size);
        DrawCodewords(mod, fn, cw, size);   // the data scatter skips exactly the cells DrawFormat owns
        ApplyMask0(mod, fn, size);
        DrawFormat(mod, fn, size, 0);       // last, and data-independent: nothing overwrites the reads
        return mod;
    }

    private static void Append(List<bool> bits, int val, int len)
    {
        for (int i = len - 1; i >= 0; i--) bits.Add(Bit(val, i));
    }

    private static int Mul(int x, int y)
    {
        int z = 0;
        // This is GF(256) multiplication reduced by 0x11D. For example, Mul(2, 0x80) overflows to
        // 0x100 and reduces to 0x1D.
        for (int i = 7; i >= 0; i--) { z = (z << 1) ^ ((z >> 7) * 0x11D); z ^= ((y >> i) & 1) * x; }
        return z;
    }

    private static byte[] Divisor(int degree)
    {
        // These are the generator coefficients, highest degree first, with the leading 1 left out.
        // The roots are 2^0 through 2^(degree-1).
        var r = new byte[degree]; r[degree - 1] = 1; int root = 1;
        for (int i = 0; i < degree; i++)
        {
            for (int j = 0; j < degree; j++)
            {
                r[j] = (byte)Mul(r[j], root);
                if (j + 1 < degree) r[j] ^= r[j + 1];
            }
            root = Mul(root, 2);
        }
        return r;
    }

    private static byte[] Remainder(byte[] data, int dataLen, byte[] div)
    {
        var rem = new byte[div.Length];
        for (int i = 0; i < dataLen; i++)
        {
            int factor = data[i] ^ rem[0];
            Array.Copy(rem, 1, rem, 0, rem.Length - 1);
            rem[rem.Length - 1] = 0;
            for (int j = 0; j < rem.Length; j++) rem[j] ^= (byte)Mul(div[j], factor);
        }
        return rem;
    }

    private static byte[] AddEcc(byte[] data, int ver)
    {
        int nb = NumBlocks[ver], bsize = EccPerBlock[ver];
        // Short blocks come first, and long blocks hold one more data byte. For version 9: 292
        // codewords in 5 blocks gives shortLen 58 and 3 short blocks, holding 36 data bytes each,
        // while the 2 long ones hold 37 (3*36 + 2*37 = 182 data bytes).
        int rawCw = RawModules(ver) / 8, shortLen = rawCw / nb, shortBlocks = nb - rawCw % nb;
        byte[] div = Divisor(bsize);
        var blocks = new List<byte[]>();
        for (int b = 0, k = 0; b < nb; b++)
        {
            int len = shortLen - bsize + (b >= shortBlocks ? 1 : 0);
            var d = new byte[len]; Array.Copy(data, k, d, 0, len); k += len;
            byte[] e = Remainder(d, len, div);
            // Every block is stored at the long length with its ECC right-aligned, so short blocks
            // have an unused slot at index shortLen - bsize.
            var block = new byte[shortLen + 1];
            Array.Copy(d, 0, block, 0, len);
            Array.Copy(e, 0, block, shortLen + 1 - bsize, bsize);
            blocks.Add(block);
        }
        var res = new List<byte>();
        for (int i = 0; i < shortLen + 1; i++)
            for (int b = 0; b < blocks.Count; b++)
                if (i != shortLen - bsize || b >= shortBlocks) res.Add(blocks[b][i]);
        return res.ToArray();
    }

    private static void SetFn(bool[,] mod, bool[,] fn, int x, int y, bool dark, int size)
    {
        // Clipping lets the separator ring of each finder run off the symbol edge without bounds
        // checks.
        if (x < 0 || y < 0 || x >= size || y >= size) return;
        mod[y, x] = dark; fn[y, x] = true;
    }

    private static void DrawFunctionPatterns(bool[,] mod, bool[,] fn, int ver, int size)
    {
        for (int i = 0; i < size; i++)
        {
            SetFn(mod, fn, 6, i, i % 2 == 0, size);
            SetFn(mod, fn, i, 6, i % 2 == 0, size);
        }
        DrawFinder(mod, fn, 3, 3, size);
        DrawFinder(mod, fn, size - 4, 3, size);
        DrawFinder(mod, fn, 3, size - 4, size);
        var al = AlignPositions(ver, size);
        int na = al.Count;
        for (int i = 0; i < na; i++)
            for (int j = 0; j < na; j++)
            {
                // These three centres would land on finder patterns.
                if (i == 0 && j == 0) continue;
                if (i == 0 && j == na - 1) continue;
                if (i == na - 1 && j == 0) continue;
                for (int dy = -2; dy <= 2; dy++)
                    for (int dx = -2; dx <= 2; dx++)
                        SetFn(mod, fn, al[i] + dx, al[j] + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1, size);
            }
        // This call only marks the format cells in fn so that DrawCodewords skips them. Encode
        // draws them again at the end.
        DrawFormat(mod, fn, size, 0);
        if (ver >= 7)
        {
            int rem = ver;
            for (int i = 0; i < 12; i++) rem = (rem << 1) ^ ((rem >> 11) * 0x1F25);
            int bits = (ver << 12) | rem;
            for (int i = 0; i < 18; i++)
            {
                bool b = Bit(bits, i);
                int a = size - 11 + i % 3, c = i / 3;
                SetFn(mod, fn, a, c, b, size);
                SetFn(mod, fn, c, a, b, size);
            }
        }
    }

    private static void DrawFinder(bool[,] mod, bool[,] fn, int cx, int cy, int size)
    {
        for (int dy = -4; dy <= 4; dy++)
            for (int dx = -4; dx <= 4; dx++)
            {
                int d = Math.Max(Math.Abs(dx), Math.Abs(dy));
                // Rings 0, 1 and 3 are dark. Ring 2 is light, and ring 4 is the light separator.
                SetFn(mod, fn, cx + dx, cy + dy, d != 2 && d != 4, size);
            }
    }

    private static List<int> AlignPositions(int ver, int size)
    {
        var p = new List<int>();
        if (ver == 1) return p;
        int na = ver / 7 + 2;
        // The step is rounded down to an even number. For version 7: na 3, step 16 and size 45
        // give centres 6, 22 and 38.
        int step = (ver * 8 + na * 3 + 5) / (na * 4 - 4) * 2;
        p.Add(6);
        var rest = new List<int>();
        for (int pos = size - 7; rest.Count < na - 1; pos -= step) rest.Insert(0, pos);
        p.AddRange(rest);
        return p;
    }

    private static void DrawFormat(bool[,] mod, bool[,] fn, int size, int mask)
    {
        int data = (0 << 3) | mask;
        int rem = data;
        for (int i = 0; i < 10; i++) rem = (rem << 1) ^ ((rem >> 9) * 0x537);
        int bits = ((data << 10) | rem) ^ 0x5412;
        for (int i = 0; i <= 5; i++) SetFn(mod, fn, 8, i, Bit(bits, i), size);
        SetFn(mod, fn, 8, 7, Bit(bits, 6), size);
        SetFn(mod, fn, 8, 8, Bit(bits, 7), size);
        SetFn(mod, fn, 7, 8, Bit(bits, 8), size);
        for (int i = 9; i < 15; i++) SetFn(mod, fn, 14 - i, 8, Bit(bits, i), size);
        for (int i = 0; i < 8; i++) SetFn(mod, fn, size - 1 - i, 8, Bit(bits, i), size);
        for (int i = 8; i < 15; i++) SetFn(mod, fn, 8, size - 15 + i, Bit(bits, i), size);
        SetFn(mod, fn, 8, size - 8, true, size);
    }

    private static void DrawCodewords(bool[,] mod, bool[,] fn, byte[] data, int size)
    {
        int i = 0;
        for (int right = size - 1; right >= 1; right -= 2)
        {
            // Column 6 is the timing pattern, so the pair beside it shifts one column left.
            if (right == 6) right = 5;
            for (int vert = 0; vert < size; vert++)
                for (int j = 0; j < 2; j++)
                {
                    int x = right - j;
                    // Pairs alternate direction, and the rightmost pair runs upward.
                    bool upward = ((right + 1) & 2) == 0;
                    int y = upward ? size - 1 - vert : vert;
                    if (!fn[y, x] && i < data.Length * 8)
                    {
                        mod[y, x] = ((data[i >> 3] >> (7 - (i & 7))) & 1) != 0;
                        i++;
                    }
                }
        }
    }

    private static void ApplyMask0(bool[,] mod, bool[,] fn, int size)
    {
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (!fn[y, x] && (x + y) % 2 == 0) mod[y, x] = !mod[y, x];
    }

    public static Bitmap ToBitmap(bool[,] m, int scale)
    {
        // A 4-module quiet zone is added on every side. Version 1 at scale 4 gives a 116-pixel
        // square.
        int n = m.GetLength(0), border = 4;
        var bmp = new Bitmap((n + border * 2) * scale, (n + border * 2) * scale);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    if (m[y, x]) g.FillRectangle(Brushes.Black, (x + border) * scale, (y + border) * scale, scale, scale);
        }
        return bmp;
    }

    public static string SelfTest()
    {
        for (int v = 1; v <= 10; v++)
        {
            int cap = DataCodewords(v);
            var data = new byte[cap];
            for (int i = 0; i < cap; i++) data[i] = (byte)(i * 37 + 11);
            byte[] cw = AddEcc(data, v);
            if (cw.Length != RawModules(v) / 8) return "FAIL version " + v + ": " + cw.Length + " codewords instead of " + (RawModules(v) / 8);
            int bsize = EccPerBlock[v], nb = NumBlocks[v], total = cw.Length;
            int shortBlocks = nb - total % nb, shortLen = total / nb;
            byte[] div = Divisor(bsize);
            for (int b = 0; b < nb; b++)
            {
                var block = new List<byte>(); int k = 0;
                for (int i = 0; i < shortLen + 1; i++)
                    for (int b2 = 0; b2 < nb; b2++)
                        if (i != shortLen - bsize || b2 >= shortBlocks) { if (b2 == b) block.Add(cw[k]); k++; }
                var arr = block.ToArray();
                byte[] rem = Remainder(arr, arr.Length, div);
                foreach (byte r in rem) if (r != 0) return "FAIL version " + v + " block " + b + ": remainder not zero";
            }
        }
        var m = Encode("https://192.168.1.20:47110/#k=AAAAAAAAAAAAAAAAAAAAAA");
        return m == null ? "FAIL: encode returned nothing" : "RS ok, size " + m.GetLength(0);
    }
}
