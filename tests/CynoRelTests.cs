using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// Debian's Radicale on 127.0.0.1, on a free port with a config of its own; users u1…u20, each with
// the password "secret", so that every test has a server account of its own.
public sealed class Radicale : IDisposable
{
    public readonly string Dir = Run.TempDir();
    public readonly string Url;
    readonly Process p;
    int users;

    public Radicale()
    {
        int port = Run.FreePort();
        Url = "http://127.0.0.1:" + port + "/";
        string pw = Path.Combine(Dir, "users"), cfg = Path.Combine(Dir, "config");
        File.WriteAllText(pw, string.Concat(Enumerable.Range(1, 20).Select(i => "u" + i + ":secret\n")));
        File.WriteAllText(cfg, "[server]\nhosts = 127.0.0.1:" + port + "\n[auth]\ntype = htpasswd\nhtpasswd_filename = " + pw +
            "\nhtpasswd_encryption = plain\n[storage]\nfilesystem_folder = " + Path.Combine(Dir, "store") + "\n[rights]\ntype = owner_only\n");
        p = Process.Start(new ProcessStartInfo("radicale", "--config \"" + cfg + "\"") { UseShellExecute = false });
        for (var sw = Stopwatch.StartNew(); ; System.Threading.Thread.Sleep(50))
            try { using (new TcpClient("127.0.0.1", port)) break; }
            catch (SocketException) { if (sw.ElapsedMilliseconds > 15000) throw; }
    }

    public string NewUser() { return "u" + (++users); }

    // One request as another CalDAV client would send it: the status, and the body in text.
    public int Send(string user, string method, string path, string body, out string text)
    {
        var req = (HttpWebRequest)WebRequest.Create(Url + path);
        req.Method = method;
        req.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":secret"));
        if (body != null)
        {
            byte[] b = Encoding.UTF8.GetBytes(body);
            req.ContentType = method == "PUT" ? "text/calendar" : "application/xml";
            using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        HttpWebResponse r;
        try { r = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) when (e.Response is HttpWebResponse) { r = (HttpWebResponse)e.Response; }
        using (r) using (var rd = new StreamReader(r.GetResponseStream())) { text = rd.ReadToEnd(); return (int)r.StatusCode; }
    }

    public void Dispose() { try { p.Kill(); } catch { } }
}

// CynoRel (001_EvviVia) from just behind its licence gate: Main's dispatch with its data folder,
// run as out/CynoRel/CynoRel.exe, so that it asks the PriraRa.exe in the folder above. Every run is
// on London's clock.
public class CynoRelTests : IClassFixture<Radicale>
{
    readonly Radicale dav;
    readonly string data = Run.TempDir();
    static readonly Dictionary<string, string> Env = new Dictionary<string, string> { { "TZ", "Europe/London" } };

    public CynoRelTests(Radicale dav) { this.dav = dav; }

    int Cyno(string args, out string o)
    {
        return Run.Exe("Tests.exe", "../CynoRel/CynoRel.exe CynoRel.Program Serve " + args + " --data \"" + data + "\"", out o, Env);
    }
    Dictionary<string, object> Cyno(string args)
    {
        string o;
        Assert.True(Cyno(args, out o) == 0, args + " => " + o);
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(o.Split('\n')[0]);
    }
    // PriraRa, the engine, on the same data folder.
    string Pim(string args, string now = "20261116T1000")
    {
        string o;
        Assert.True(Run.Exe("PriraRa.exe", args + " --now " + now + " --data \"" + data + "\"", out o, Env) == 0, args + " => " + o);
        return System.Text.RegularExpressions.Regex.Match(o, "\"id\":\"([^\"]*)\"").Groups[1].Value;
    }
    // The spans of a list as hhmm-hhmm,…
    static string Spans(object list)
    {
        return string.Join(",", ((IEnumerable)list).Cast<Dictionary<string, object>>().Select(s => s["start"].ToString().Substring(9, 4) + "-" + s["end"].ToString().Substring(9, 4)));
    }
    static string Event(string uid, string title)
    {
        return "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nBEGIN:VEVENT\r\nUID:" + uid + "\r\nDTSTAMP:20261101T000000Z\r\n" +
               "DTSTART:20261117T100000Z\r\nDTEND:20261117T110000Z\r\nSUMMARY:" + title + "\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
    }
    string Cal(string f) { return Path.Combine(data, "Pim", "calendars", "work", f); }

    // A user with one calendar, Work, holding one event made on the server; connected and synced.
    string Connected(out Dictionary<string, object> sync)
    {
        string user = dav.NewUser(), t;
        Assert.Equal(201, dav.Send(user, "MKCALENDAR", user + "/work/", "<C:mkcalendar xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:caldav\">" +
            "<D:set><D:prop><D:displayname>Work</D:displayname></D:prop></D:set></C:mkcalendar>", out t));
        Assert.Equal(201, dav.Send(user, "PUT", user + "/work/srv1.ics", Event("srv1", "From the server"), out t));
        string pass = Path.Combine(data, "pass.txt");
        File.WriteAllText(pass, "secret\n");
        var c = Cyno("connect --server " + dav.Url + " --user " + user + " --passfile \"" + pass + "\" --name Home");
        Assert.Equal("home", c["account"]);
        var cal = ((ArrayList)c["calendars"]).Cast<Dictionary<string, object>>().Single();
        Assert.Equal(new[] { "work", "Work" }, new[] { cal["id"], cal["name"] });
        Assert.False(File.Exists(pass));
        Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(data, "Pim", "accounts", "home", "password.dat")));
        Pim("event add --literal 1 --text \"Made here\" --start 20261117T1400 --end 20261117T1500 --cal work");
        sync = (Dictionary<string, object>)((ArrayList)Cyno("sync")["calendars"])[0];
        return user;
    }

    [Fact]
    public void ConnectsAndSyncsBothWays()
    {
        Dictionary<string, object> s;
        string user = Connected(out s), t;
        Assert.Equal(new object[] { "work", 1, 1, 0, "" }, new[] { s["id"], s["pulled"], s["pushed"], s["conflicts"], s["error"] });
        Assert.Contains("SUMMARY:From the server", File.ReadAllText(Cal("srv1.ics")));
        Assert.Contains("href=" + dav.Url + user + "/work/", File.ReadAllText(Cal("calendar.ini")));
        Assert.Equal(200, dav.Send(user, "GET", user + "/work/", null, out t));
        Assert.Contains("SUMMARY:Made here", t);
        // Nothing moved since, and nothing comes back twice.
        s = (Dictionary<string, object>)((ArrayList)Cyno("sync")["calendars"])[0];
        Assert.Equal(new object[] { 0, 0 }, new[] { s["pulled"], s["pushed"] });
    }

    [Fact]
    public void AnEditMadeOnBothSidesKeepsTheServersAndParksMine()
    {
        Dictionary<string, object> s;
        string user = Connected(out s), t;
        File.WriteAllText(Cal("srv1.ics"), File.ReadAllText(Cal("srv1.ics")).Replace("From the server", "Edited here"));
        Assert.Equal(201, dav.Send(user, "PUT", user + "/work/srv1.ics", Event("srv1", "Edited there"), out t));
        s = (Dictionary<string, object>)((ArrayList)Cyno("sync")["calendars"])[0];
        Assert.Equal(new object[] { 1, 1, "" }, new[] { s["conflicts"], s["pushed"], s["error"] });
        Assert.Contains("SUMMARY:Edited there", File.ReadAllText(Cal("srv1.ics")));
        string mine = Directory.GetFiles(Path.GetDirectoryName(Cal("x")), "srv1-mine-*.ics").Single();
        Assert.Contains("SUMMARY:Edited here (your change)", File.ReadAllText(mine));
        // Parked under its own UID, it goes up as an event of its own.
        Assert.Equal(200, dav.Send(user, "GET", user + "/work/", null, out t));
        Assert.Contains("SUMMARY:Edited here (your change)", t);
        Assert.Contains("SUMMARY:Edited there", t);
    }

    [Fact]
    public void DisconnectLeavesTheCalendarsAsLocalCopies()
    {
        Dictionary<string, object> s;
        Connected(out s);
        Cyno("disconnect --account home");
        Assert.Empty((ArrayList)Cyno("accounts")["accounts"]);
        string ini = File.ReadAllText(Cal("calendar.ini"));
        Assert.Contains("source=local", ini);
        Assert.DoesNotContain("href=", ini);
        Assert.False(File.Exists(Cal("sync.state")));
        Assert.True(File.Exists(Cal("srv1.ics")));
    }

    [Fact]
    public void FreeBusyIsTheTimedEventsAndPublishesThem()
    {
        Pim("event add --literal 1 --text Standup --start 20261117T0900 --end 20261117T1000");
        Pim("event add --literal 1 --text Lunch --start 20261117T1200 --end 20261117T1300");
        Pim("event add --literal 1 --text Holiday --start 20261117");
        string ics = Path.Combine(data, "fb.ics");
        var j = Cyno("freebusy --from 20261117 --to 20261118 --ics \"" + ics + "\" --me me@example.org");
        Assert.Equal("0900-1000,1200-1300", Spans(j["busy"]));
        string text = File.ReadAllText(ics);
        Assert.Contains("ORGANIZER:mailto:me@example.org\r\n", text);
        Assert.Contains("FREEBUSY;FBTYPE=BUSY:20261117T090000Z/20261117T100000Z\r\nFREEBUSY;FBTYPE=BUSY:20261117T120000Z/20261117T130000Z\r\n", text);
    }

    [Theory]
    [InlineData("0", "1130-1230,1230-1330,1330-1430")]
    [InlineData("1", "1130-1700")]
    public void FindTimeMissesMineAndTheOthersBusyTime(string blocks, string slots)
    {
        Pim("event add --literal 1 --text Standup --start 20261117T0900 --end 20261117T1000");
        string other = Path.Combine(data, "other.ics");
        File.WriteAllText(other, "BEGIN:VCALENDAR\r\nBEGIN:VFREEBUSY\r\nFREEBUSY;FBTYPE=BUSY:20261117T100000Z/PT1H30M\r\n" +
            "FREEBUSY;FBTYPE=FREE:20261117T140000Z/20261117T170000Z\r\nEND:VFREEBUSY\r\nEND:VCALENDAR\r\n");
        var j = Cyno("findtime --from 20261117 --to 20261118 --minutes 60 --blocks " + blocks + " --other \"" + other + "\" --now 20261116T1000");
        Assert.Equal(slots, Spans(j["slots"]));
    }

    [Fact]
    public void PlanLaysTwoTasksIntoTheWorkingDaysOfTheSpan()
    {
        // Friday: its hour is taken. Two working days (Friday, Monday) hold one free hour: the
        // first task lands on Monday, late; the second is left over, not put on Tuesday.
        const string now = "20261120T0800";
        Pim("event add --literal 1 --text Review --start 20261120T0900 --end 20261120T1000", now);
        string first = Pim("task add --title \"Write report\" --due 20261120 --priority 1", now);
        string second = Pim("task add --title \"File taxes\" --due 20261120 --priority 2", now);
        var j = Cyno("plan --hours 9-10 --default 60 --now " + now);
        var plan = ((ArrayList)j["plans"]).Cast<Dictionary<string, object>>().Single();
        Assert.Equal(new object[] { first, "20261123T090000", "20261123T100000", 1 }, new[] { plan["id"], plan["start"], plan["end"], plan["late"] });
        Assert.Equal(second, ((ArrayList)j["left"]).Cast<Dictionary<string, object>>().Single()["id"]);
    }

    [Fact]
    public void InviteWritesTheRequestAndItsMailto()
    {
        string id = Pim("event add --literal 1 --text Planning --start 20261117T1400 --end 20261117T1500 " +
                        "--attendees \"Bob <bob@example.org>, me@example.org\" --me me@example.org");
        var j = Cyno("invite --id " + id + " --me Me@Example.org");
        string text = File.ReadAllText((string)j["file"]);
        Assert.Equal(Path.Combine(data, "Pim", "outbox", id + "-request.ics"), j["file"]);
        Assert.Contains("VERSION:2.0\r\nMETHOD:REQUEST\r\n", text);
        Assert.Equal("bob@example.org", j["to"]);
        Assert.StartsWith("mailto:bob@example.org?subject=Invitation%3A%20Planning&body=Planning%0D%0A%0D%0AWhen%3A%20Tue%2017%20Nov%202026%2014%3A00-15%3A00%0D%0A" +
                          "With%3A%20Bob%20%3Cbob%40example.org%3E%2C%20me%40example.org", (string)j["mailto"]);
    }

    [Theory]
    [InlineData("nothing", 2, "usage: CynoRel.exe connect|sync")]
    [InlineData("connect --server http://127.0.0.1:9/", 2, "the address and the user name are needed")]
    [InlineData("disconnect --account ..", 2, "no account")]
    [InlineData("invite --id x --me nobody", 2, "the event and your e-mail address are needed")]
    [InlineData("connect --server http://example.org/ --user u", 1, "the address must start with https://")]
    [InlineData("findtime --from tomorrow --to 20261118", 1, "bad date tomorrow")]
    [InlineData("freebusy --from 20261117 --to 20261118 --engine /nowhere/PriraRa.exe", 1, "PriraRa.exe is not next to the program")]
    public void BadRequestsAreRefused(string args, int code, string error)
    {
        string o;
        Assert.Equal(code, Cyno(args, out o));
        Assert.Contains("{\"ok\":false,\"error\":\"" + error, o);
    }

    [Fact]
    public void FromItsStartItIsLocked()
    {
        string o;
        Assert.Equal(9, Run.Exe("../CynoRel/CynoRel.exe", "accounts --data \"" + data + "\"", out o));
        Assert.Contains("gate: CynoRel not started", File.ReadAllText(Path.Combine(data, "logs", "pro.log")));
    }
}
