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
        // Mono has no IPv6 properties: there the link-local address's scope id names the interface.
        int v6Index = -1;
        try { v6 = p.GetIPv6Properties(); v6Index = v6.Index; }
        catch (NotImplementedException) { v6Index = p.UnicastAddresses.Where(u => u.Address.IsIPv6LinkLocal).Select(u => (int)u.Address.ScopeId).FirstOrDefault(); }
        catch { }
        // Only addresses in the "Preferred" state, link-local ones first, at most four.
        var ipv6 = p.UnicastAddresses
            .Where(u => u.Address.AddressFamily == AddressFamily.InterNetworkV6
                        && Preferred(u))
            .OrderBy(u => u.Address.IsIPv6LinkLocal ? 0 : 1)
            .Take(4)
            .Select(u => {
                // Rebuilding the address from its bytes drops the scope id, so link-local
                // addresses print without a "%n" suffix. IfIndex carries that interface
                // separately.
                var a = u.Address;
                return new IPAddress(a.GetAddressBytes()).ToString(); })
            .ToList();
        // v6Index stays -1 when IPv6 is not bound to the adapter. An empty list means no address has
        // reached the Preferred state.
        if (v6Index < 0 || ipv6.Count == 0)
        {
            n.Why = "IPv6 is switched off on " + pick.Name + " (Matter needs it: Network Connections > " + pick.Name + " > Properties > Internet Protocol Version 6)";
            return n;
        }
        n.Ipv6 = ipv6;
        // This is the IPv6 interface index, which need not equal the IPv4 index. Describe prints
        // both.
        n.IfIndex = v6Index;
        n.Ok = true;
        return n;
    }

    // Mono does not know the address states: there every address counts as preferred.
    static bool Preferred(UnicastIPAddressInformation u)
    {
        try { return u.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred; }
        catch (NotImplementedException) { return true; }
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
                int usable = v6.Count(Preferred);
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

