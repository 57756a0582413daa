using System;

namespace PriraRa {
/// Conference URLs found inside an event.
public static class PimMeet {
    static readonly string[] Hosts = new[] {
        "teams.microsoft.com", "teams.live.com", "teams.microsoft.us",
        "zoom.us", "zoomgov.com", "meet.google.com", "webex.com",
        "gotomeeting.com", "meet.goto.com", "whereby.com", "chime.aws",
        "bluejeans.com", "meet.jit.si", "join.skype.com", "facetime.apple.com",
        "meetings.ringcentral.com", "v.ringcentral.com"
    };
    static bool OnHost(string host, string h) {
        // The dot before the entry means a host that merely ends with the same letters without a
        // subdomain boundary does not match.
        return host == h || host.EndsWith("." + h, StringComparison.Ordinal);
    }
    /// First recognisable conference link in the text, trailing punctuation cut.
    public static string Link(string text) {
        if (string.IsNullOrEmpty(text)) return "";
        // Matching is case-insensitive on the lowered copy, but the URL is cut from the original
        // text so its case is kept.
        var low = text.ToLowerInvariant();
        int at = 0;
        while (at < low.Length) {
            int p = low.IndexOf("https://", at, StringComparison.Ordinal);
            if (p < 0) return "";
            int e = p;
            while (e < text.Length && !char.IsWhiteSpace(text[e]) && "<>\"'\\])".IndexOf(text[e]) < 0) e++;
            var url = text.Substring(p, e - p).TrimEnd('.', ',', ';', ':', '!', '?');
            var rest = url.Length > 8 ? url.Substring(8) : "";
            int cut = rest.IndexOfAny(new char[] { '/', '?', '#', ':' });
            var host = (cut < 0 ? rest : rest.Substring(0, cut)).ToLowerInvariant();
            foreach (var h in Hosts) {
                // Something must follow the host, so a bare service homepage with no path or query
                // is passed over.
                if (OnHost(host, h) && url.Length > 8 + host.Length) return url;
            }
            at = p + 8;
        }
        return "";
    }
    /// The service a conference URL points at, "" when unrecognised.
    public static string Service(string link) {
        if (link.Length < 9) return "";
        var rest = link.Substring(8);
        int cut = rest.IndexOfAny(new char[] { '/', '?', '#', ':' });
        var host = (cut < 0 ? rest : rest.Substring(0, cut)).ToLowerInvariant();
        if (OnHost(host, "teams.microsoft.com") || OnHost(host, "teams.live.com") || OnHost(host, "teams.microsoft.us")) return "Teams";
        if (OnHost(host, "zoom.us") || OnHost(host, "zoomgov.com")) return "Zoom";
        if (OnHost(host, "meet.google.com")) return "Google Meet";
        if (OnHost(host, "webex.com")) return "Webex";
        if (OnHost(host, "gotomeeting.com") || OnHost(host, "meet.goto.com")) return "GoTo";
        if (OnHost(host, "whereby.com")) return "Whereby";
        if (OnHost(host, "chime.aws")) return "Chime";
        if (OnHost(host, "bluejeans.com")) return "BlueJeans";
        if (OnHost(host, "meet.jit.si")) return "Jitsi";
        if (OnHost(host, "join.skype.com")) return "Skype";
        if (OnHost(host, "facetime.apple.com")) return "FaceTime";
        // This check is a substring match anywhere in the host, unlike the suffix checks above.
        if (host.Contains("ringcentral")) return "RingCentral";
        return "";
    }
    /// The conference an event points at: vendor keys first (Outlook writes
    /// X-MICROSOFT-SKYPETEAMSMEETINGURL), then LOCATION, URL and DESCRIPTION.
    public static string Find(IcsComp ev) {
        var keys = new[] { "X-GOOGLE-CONFERENCE", "X-MICROSOFT-SKYPETEAMSMEETINGURL", "X-MICROSOFT-ONLINEMEETINGEXTERNALLINK" };
        foreach (var k in keys) {
            var p = ev.Get(k);
            // A vendor property only wins if it holds a recognised link; otherwise the search
            // moves on.
            if (p != null) { var m = Link(Ics.Unescape(p.Value)); if (m != "") return m; }
        }
        foreach (var t in new[] { "LOCATION", "URL", "DESCRIPTION" }) {
            var m = Link(Ics.Unescape(ev.Text(t)));
            if (m != "") return m;
        }
        return "";
    }
}
}
