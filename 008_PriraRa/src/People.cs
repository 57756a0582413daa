/*
 * Reads and edits the people on a calendar event. ATTENDEE and ORGANIZER properties become
 * PimPerson records whose addresses are normalised by EmailOf. SetAttendees rebuilds the attendee
 * list from free text parsed by ParseList and carries over earlier statuses. BumpSequence and
 * SetPartStat make the follow-up edits, Status maps words to PARTSTAT values, and the Json methods
 * render people as JSON text. Birthdays reads a vCard file and writes each card that has a name
 * and a usable BDAY as a yearly all-day event, all inside one PimStore.Grouped call followed by a
 * Refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PriraRa {

/// One attendee or organizer: email, name, role, and whether we await a reply
public sealed class PimPerson { public string Email = "", Name = "", Role = "REQ-PARTICIPANT", PartStat = "NEEDS-ACTION"; public bool Rsvp; }

/// Meeting invitations: the ATTENDEE / ORGANIZER / SEQUENCE calendar rules,
/// birthdays from a vCard file, and RSVP status by people word.
public static class PimPeople {
    /// <summary>
    /// The invariant culture keeps SEQUENCE digits independent of the user's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// The mail address of an ATTENDEE or ORGANIZER value: the "mailto:"
    /// spelling of RFC 5545 with the scheme optional, lower-cased.
    public static string EmailOf(IcsProp p) {
        var v = (p.Value ?? "").Trim();
        // 7 is the length of "mailto:".
        if (v.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) v = v.Substring(7);
        return v.Trim().ToLowerInvariant();
    }
    public static PimPerson Person(IcsProp p) {
        // Missing parameters take the defaults; PARTSTAT is upper-cased so it compares equal to
        // the values Status returns.
        return new PimPerson { Email = EmailOf(p), Name = p.Param("CN") ?? "", Role = p.Param("ROLE") ?? "REQ-PARTICIPANT",
            PartStat = (p.Param("PARTSTAT") ?? "NEEDS-ACTION").ToUpperInvariant(),
            Rsvp = string.Equals(p.Param("RSVP") ?? "", "TRUE", StringComparison.OrdinalIgnoreCase) };
    }
    public static List<PimPerson> Attendees(IcsComp ev) {
        var r = new List<PimPerson>();
        foreach (var p in ev.All("ATTENDEE")) r.Add(Person(p));
        return r;
    }
    public static PimPerson Organizer(IcsComp ev) { var p = ev.Get("ORGANIZER"); return p == null ? null : Person(p); }
    /// <summary>
    /// A missing or non-numeric SEQUENCE counts as 0.
    /// </summary>
    public static int Sequence(IcsComp ev) { int n; return int.TryParse(ev.Text("SEQUENCE"), out n) ? n : 0; }
    /// "a@x, Name <b@y>; c@z" into attendees with the common defaults.
    public static List<PimPerson> ParseList(string text) {
        var r = new List<PimPerson>();
        var seen = new HashSet<string>();
        foreach (var part in (text ?? "").Split(new[] { ';', ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)) {
            var item = part.Trim();
            if (item == "") continue;
            var name = "";
            var addr = item;
            var lt = item.IndexOf('<');
            var gt = item.IndexOf('>');
            if (lt >= 0 && gt > lt) { name = item.Substring(0, lt).Trim().Trim('"'); addr = item.Substring(lt + 1, gt - lt - 1).Trim(); }
            if (addr.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) addr = addr.Substring(7);
            addr = addr.Trim().ToLowerInvariant();
            // Skips entries with no '@' after the first char or with a space, and repeats of an
            // address already seen; the first occurrence wins, along with its name.
            if (addr.IndexOf('@') <= 0 || addr.IndexOf(' ') >= 0 || !seen.Add(addr)) continue;
            r.Add(new PimPerson { Email = addr, Name = name });
        }
        return r;
    }
    static IcsProp MakeProp(string kind, PimPerson p, bool attendee) {
        var pr = new IcsProp(kind, "mailto:" + p.Email);
        if (p.Name != "") pr.SetParam("CN", p.Name);
        // Attendees always get ROLE, PARTSTAT and RSVP=TRUE, while an organizer carries only the
        // mailto value and CN.
        if (attendee) { pr.SetParam("ROLE", p.Role); pr.SetParam("PARTSTAT", p.PartStat); pr.SetParam("RSVP", "TRUE"); }
        return pr;
    }
    /// Replaces the attendee list with addresses from the edit field, keeping
    /// statuses of people already on it; an empty field drops them all and
    /// removes the organizer when it is us.
    public static void SetAttendees(IcsComp ev, string list, string me, string meName) {
        var keep = ParseList(list);
        var had = new Dictionary<string, PimPerson>();
        // Earlier people are captured by normalised address before their properties are removed,
        // since removal would lose their statuses.
        foreach (var p in Attendees(ev)) had[p.Email] = p;
        foreach (var p in ev.All("ATTENDEE")) ev.Items.Remove(p);
        if (keep.Count == 0) {
            var org = Organizer(ev);
            // Our address is normalised the same way as EmailOf so the ordinal comparison can
            // match.
            if (org != null && string.Equals(org.Email, (me ?? "").Trim().ToLowerInvariant(), StringComparison.Ordinal))
                ev.Remove("ORGANIZER");
            return;
        }
        foreach (var p in keep) {
            PimPerson old;
            // A returning attendee keeps their old status and role; a name typed in the field
            // wins, otherwise the old name is kept.
            if (had.TryGetValue(p.Email, out old)) { p.PartStat = old.PartStat; p.Role = old.Role; if (p.Name == "") p.Name = old.Name; }
            ev.Items.Add(MakeProp("ATTENDEE", p, true));
        }
        // An organizer is added only when none exists and `me` looks like an address; an existing
        // organizer is kept even if it is someone else.
        if (ev.Get("ORGANIZER") == null && (me ?? "").IndexOf('@') > 0) {
            var o = new PimPerson { Email = me.Trim().ToLowerInvariant(), Name = meName ?? "" };
            ev.Items.Add(MakeProp("ORGANIZER", o, false));
        }
    }
    /// RFC 5546, 2.1.4: an organizer who changes a meeting raises SEQUENCE.
    public static void BumpSequence(IcsComp ev, string me) {
        // Only events with attendees whose organizer is us are bumped: SEQUENCE 2 becomes 3, and a
        // missing one becomes 1.
        if (ev.Get("ATTENDEE") == null) return;
        var org = Organizer(ev);
        if (org == null || me == null || me.Trim() == "" || org.Email != me.Trim().ToLowerInvariant()) return;
        ev.Set("SEQUENCE", (Sequence(ev) + 1).ToString(Inv));
    }
    /// Sets one attendee's partstat; a missing attendee answers false unless
    /// addIfMissing adds it.
    public static bool SetPartStat(IcsComp ev, string email, string status, bool addIfMissing) {
        email = (email ?? "").Trim().ToLowerInvariant();
        // Only the first matching attendee is changed, and `status` is stored as given, not
        // normalised.
        foreach (var p in ev.All("ATTENDEE")) if (EmailOf(p) == email) { p.SetParam("PARTSTAT", status); return true; }
        // An empty address is never added, even with addIfMissing.
        if (!addIfMissing || email == "") return false;
        var np = new PimPerson { Email = email, PartStat = status };
        ev.Items.Add(MakeProp("ATTENDEE", np, true));
        return true;
    }
    public static string Status(string word) {
        switch ((word ?? "").Trim().ToLowerInvariant()) {
            case "accepted": case "accept": case "yes": return "ACCEPTED";
            case "declined": case "decline": case "no": return "DECLINED";
            case "tentative": case "maybe": return "TENTATIVE";
            case "needs-action": case "none": return "NEEDS-ACTION";
            // The empty string signals a word with no known status.
            default: return "";
        }
    }
    public static string PersonJson(PimPerson p) {
        if (p == null) return "null";
        return "{\"email\":" + PimCli.J(p.Email) + ",\"name\":" + PimCli.J(p.Name)
            + ",\"role\":" + PimCli.J(p.Role) + ",\"status\":" + PimCli.J(p.PartStat) + "}";
    }
    public static string AttendeesJson(IcsComp ev) {
        var sb = new StringBuilder("[");
        int i = 0;
        // `i++ > 0` puts a comma before every element except the first.
        foreach (var p in Attendees(ev)) sb.Append(i++ > 0 ? "," : "").Append(PersonJson(p));
        return sb.Append("]").ToString();
    }

    /// The date part of a vCard 3.0 BDAY value, yyyyMMdd: "19850223",
    /// "1985-02-23", "19850223T090000Z", "--0223" (hasYear = false) or the
    /// 4.0 long forms.
    static string DateOfBday(string v, int thisYear, out bool hasYear) {
        hasYear = false;
        v = v.Trim();
        int t = v.IndexOf('T');
        // The time part after 'T' is dropped; the check is `t > 0`, so a value that starts with
        // 'T' is left unchanged.
        if (t > 0) v = v.Substring(0, t);
        string d = v.Replace("-", "");
        // A yearless value becomes the current year's four digits followed by its four MMdd
        // digits; any other length gives "".
        if (v.StartsWith("--")) {                              // yearless
            d = v.Substring(2).Replace("-", "");
            return d.Length == 4 ? thisYear.ToString("0000", Inv) + d : "";
        }
        // Eight digits once dashes are removed mean a full date, so dashed and compact forms both
        // pass; other lengths give "" and the card is skipped.
        if (d.Length == 8) { hasYear = true; return d; }
        return "";
    }
    /// Every vCard in one file into a yearly "Birthday" event on a calendar;
    /// the UID carries the contact and the date, so running twice adds nothing.
    public static int[] Birthdays(string vcf, PimCalendar cal) {
        int added = 0, skipped = 0, thisYear = PimStore.Clock().Year;
        var lines = Ics.Unfold(vcf);
        string fn = "", struct_ = "", bday = "";
        bool inCard = false;
        var cards = new List<string[]>();
        foreach (var raw in lines) {
            var line = raw.TrimEnd('\r');
            var up = line.ToUpperInvariant();
            // Each BEGIN clears the fields so values never carry over from the previous card.
            if (up == "BEGIN:VCARD") { inCard = true; fn = ""; struct_ = ""; bday = ""; continue; }
            // FN is preferred and the name built from N is the fallback; an END outside a card
            // adds nothing.
            if (up == "END:VCARD") { if (inCard) cards.Add(new[] { fn != "" ? fn : struct_, bday }); inCard = false; continue; }
            if (!inCard) continue;
            int c = line.IndexOf(':');
            if (c <= 0) continue;
            var head = line.Substring(0, c);
            var value = line.Substring(c + 1);
            int semi = head.IndexOf(';');
            // Parameters are cut off, so "BDAY;VALUE=date" is read as BDAY.
            if (semi > 0) head = head.Substring(0, semi);   // parameters drop with the property
            switch (head.ToUpperInvariant()) {
                case "FN": fn = Ics.Unescape(value).Trim(); break;
                // N is family;given;…, so part[1] + " " + part[0] gives "given family"; unlike FN,
                // this value is not unescaped.
                case "N": { var part = value.Split(new[] { ';' }); struct_ = (part.Length > 1 ? part[1] + " " + part[0] : part[0]).Trim(); break; }
                case "BDAY": bday = value; break;
            }
        }
        // All writes happen inside one Grouped call, and Refresh runs once afterwards.
        PimStore.Grouped(delegate {
            foreach (var card in cards) {
                var name = card[0];
                if (name == "" || card[1] == "") continue;
                bool hasYear;
                var d = DateOfBday(card[1], thisYear, out hasYear);
                DateTime date;
                // The date must be a real calendar day: a yearless 29 February in a non-leap
                // current year fails here and counts as skipped.
                if (d.Length != 8 || !DateTime.TryParseExact(d, "yyyyMMdd", Inv, DateTimeStyles.None, out date)) { skipped++; continue; }
                var slug = new StringBuilder();
                // The slug keeps only ASCII letters and digits, so contacts whose names reduce to
                // the same slug and share a birthday map to one UID, and only the first is added.
                foreach (var ch in name.ToLowerInvariant()) if (char.IsLetterOrDigit(ch) && ch < 128) slug.Append(ch);
                var uid = "birthday-" + slug + "-" + date.ToString("MMdd", Inv) + "@slypilot";
                var path = Path.Combine(cal.Dir, PimEvents.SafeName(uid) + ".ics");
                // An existing file for the UID counts as skipped, which makes re-running
                // idempotent.
                if (File.Exists(path)) { skipped++; continue; }
                PimStore.Put(path, PimEvents.Build(uid, new PimEvents.NewEvent {
                    Cal = cal.Id, Title = name + "'s birthday", AllDay = true,
                    Start = date, End = date.AddDays(1), Rrule = "FREQ=YEARLY",
                    Categories = "Birthday", Origin = ""
                }));
                added++;
            }
        });
        PimStore.Refresh();
        // Returns {added, skipped}; cards with no name or no BDAY are counted in neither.
        return new[] { added, skipped };
    }
}
}
