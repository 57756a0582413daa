using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// PriraRa.exe, the calendar and task engine: one call a run, arguments in, JSON out, plain files
// under <data>/Pim. Every run here is on London's clock at a fixed "now" (Monday 16 Nov 2026 10:00).
public class PriraRaTests
{
    readonly string data = Run.TempDir();

    static readonly Dictionary<string, string> Env = new Dictionary<string, string> { { "TZ", "Europe/London" }, { "PRIRARA_NOW", "20261116T1000" } };

    // One run against this test's store; the exit code, and what it printed in out.
    int Pim(string args, out string output)
    {
        return Run.Exe("PriraRa.exe", args + " --data \"" + data + "\"", out output, Env);
    }
    string Pim(string args)
    {
        string o;
        Assert.True(Pim(args, out o) == 0, args + " => " + o);
        return o;
    }
    static string Field(string json, string name)
    {
        return Regex.Match(json, "\"" + name + "\":\"([^\"]*)\"").Groups[1].Value;
    }
    string Ics(string name, string body)
    {
        string f = Path.Combine(data, name);
        File.WriteAllText(f, "BEGIN:VCALENDAR\r\nVERSION:2.0\r\n" + body + "END:VCALENDAR\r\n");
        return f;
    }

    [Fact]
    public void SelfTestPassesWhole()
    {
        string o;
        Assert.Equal(0, Run.Exe("PriraRa.exe", "test", out o, Env));
        Assert.Matches(@"PriraRa test: all \d+ passed", o);
    }

    [Fact]
    public void ExpandKeepsTheLondonClockAcrossTheChangeWithAnExceptionAndAnOverride()
    {
        // Mondays at 09:30 London: 26 Oct left out, 2 Nov moved to 11:00. In UTC the series moves
        // an hour when the clocks go back on 25 Oct.
        string f = Ics("weekly.ics",
            "BEGIN:VEVENT\r\nUID:w\r\nDTSTART;TZID=Europe/London:20261019T093000\r\nDTEND;TZID=Europe/London:20261019T100000\r\n" +
            "RRULE:FREQ=WEEKLY\r\nEXDATE;TZID=Europe/London:20261026T093000\r\nSUMMARY:Review\r\nEND:VEVENT\r\n" +
            "BEGIN:VEVENT\r\nUID:w\r\nRECURRENCE-ID;TZID=Europe/London:20261102T093000\r\n" +
            "DTSTART;TZID=Europe/London:20261102T110000\r\nDTEND;TZID=Europe/London:20261102T113000\r\nSUMMARY:Review (moved)\r\nEND:VEVENT\r\n");
        string o;
        Assert.Equal(0, Run.Exe("PriraRa.exe", "expand --file \"" + f + "\" --from 20261015 --to 20261110 --zone utc", out o, Env));
        Assert.Equal("w|20261019T0830|20261019T0900|0|Review\n" +
                     "w|20261102T1100|20261102T1130|0|Review (moved)\n" +
                     "w|20261109T0930|20261109T1000|0|Review\n", o);
    }

    [Fact]
    public void ExpandReadsAnEndInItsOwnZoneAndKeepsAnOverrideWithABadRecurrenceId()
    {
        // 10:00 in New York to 16:00 in London is one hour, 15:00 to 16:00 UTC.
        string f = Ics("zones.ics",
            "BEGIN:VEVENT\r\nUID:z\r\nDTSTART;TZID=America/New_York:20261118T100000\r\nDTEND;TZID=Europe/London:20261118T160000\r\nSUMMARY:Call\r\nEND:VEVENT\r\n" +
            "BEGIN:VEVENT\r\nUID:r\r\nRECURRENCE-ID:2026111\r\nDTSTART:20261118T120000Z\r\nDTEND:20261118T123000Z\r\nSUMMARY:Moved\r\nEND:VEVENT\r\n");
        string o;
        Assert.Equal(0, Run.Exe("PriraRa.exe", "expand --file \"" + f + "\" --from 20261118 --to 20261119 --zone utc", out o, Env));
        Assert.Equal("r|20261118T1200|20261118T1230|0|Moved\nz|20261118T1500|20261118T1600|0|Call\n", o);
    }

    [Fact]
    public void FollowingSplitAndDeleteKeepEachExtraDateInOneSeries()
    {
        Pim("event list --from 20261116 --to 20261117");
        string cal = Path.Combine("Pim", "calendars", "calendar");
        Ics(Path.Combine(cal, "s.ics"), "BEGIN:VEVENT\r\nUID:s\r\n" +
            "DTSTART;TZID=Europe/London:20261116T093000\r\nDTEND;TZID=Europe/London:20261116T094500\r\nRRULE:FREQ=DAILY;COUNT=2\r\n" +
            "RDATE;TZID=Europe/London:20261120T093000\r\nSUMMARY:Standup\r\nEND:VEVENT\r\n");
        Ics(Path.Combine(cal, "d.ics"), "BEGIN:VEVENT\r\nUID:d\r\n" +
            "DTSTART;TZID=Europe/London:20261116T120000\r\nDTEND;TZID=Europe/London:20261116T130000\r\nRDATE;TZID=Europe/London:20261118T120000\r\n" +
            "RDATE;TZID=Europe/London:20261120T120000\r\nSUMMARY:Lunch\r\nEND:VEVENT\r\n");
        string later = Field(Pim("event set --id s --rid 20261117T0930 --scope following --title Later"), "new");
        Pim("event delete --id d --rid 20261118T1200 --scope following");
        var events = Regex.Matches(Pim("event list --from 20261116 --to 20261130"), "\"id\":\"([^\"]*)\",\"rid\":\"[^\"]*\",\"title\":\"([^\"]*)\",\"start\":\"([^\"]*)\"")
            .Cast<Match>().Select(m => (m.Groups[1].Value == later ? "new" : m.Groups[1].Value) + " " + m.Groups[2].Value + " " + m.Groups[3].Value);
        // The split's extra date on the 20th goes with the new series only; the delete takes the
        // lunch series' dates from the 18th on.
        Assert.Equal(new[] { "s Standup 20261116T093000", "d Lunch 20261116T120000", "new Later 20261117T093000", "new Later 20261120T093000" }, events);
    }

    [Fact]
    public void EventSetFollowingSplitsTheSeries()
    {
        string id = Field(Pim("event add --literal 1 --text Standup --start 20261116T0930 --end 20261116T0945 --rrule FREQ=DAILY;COUNT=5"), "id");
        string answer = Pim("event set --id " + id + " --rid 20261118T0930 --scope following --title Later");
        string later = Field(answer, "new");
        Assert.NotEqual("", later);
        var events = Regex.Matches(Pim("event list --from 20261116 --to 20261130"), "\"id\":\"([^\"]*)\",\"rid\":\"[^\"]*\",\"title\":\"([^\"]*)\",\"start\":\"([^\"]*)\"")
            .Cast<Match>().Select(m => (m.Groups[1].Value == id ? "old" : m.Groups[1].Value == later ? "new" : "?") + " " + m.Groups[2].Value + " " + m.Groups[3].Value);
        // The old series stops before the 18th; the new one keeps what is left of COUNT=5.
        Assert.Equal(new[] { "old Standup 20261116T093000", "old Standup 20261117T093000", "new Later 20261118T093000",
                             "new Later 20261119T093000", "new Later 20261120T093000" }, events);
    }

    [Fact]
    public void RemindAddAtWritesItsAlarmLine()
    {
        string id = Field(Pim("remind add --text \"Call mum\" --at 20261116T1200"), "id");
        string[] lines = File.ReadAllLines(Path.Combine(data, "Pim", "alarms.txt"));
        // 12:00 on 16 Nov in London (GMT) is 1794830400 in Unix seconds; not yet due, so "due".
        Assert.StartsWith("#PRIRARA 1 1794823200 48", lines[0]);
        Assert.Equal("1794830400\t" + id + "\treminders\tdue\t0\t-\tCall mum", lines[1]);
    }

    [Fact]
    public void RemindDoneMovesARepeatingOneOn()
    {
        string id = Field(Pim("task add --title Pills --due 20261116T0800 --list reminders"), "id");
        Pim("task set --id " + id + " --rrule FREQ=DAILY");
        // Past due at 08:00: the next one is tomorrow's, and it stays open.
        Assert.Contains("\"next\":\"20261117T0800\"", Pim("remind done --id " + id));
        Assert.Contains("\"status\":\"open\"", Pim("remind get --id " + id));
    }

    [Fact]
    public void UndoPutsTheFileBack()
    {
        string id = Field(Pim("remind add --text Keys --at 20261116T1200"), "id");
        string file = Path.Combine(data, "Pim", "calendars", "reminders", id + ".ics");
        string before = File.ReadAllText(file);
        Pim("remind delete --id " + id);
        Assert.False(File.Exists(file));
        Assert.Contains("\"undone\":\"calendars/reminders/" + id + ".ics\"", Pim("undo"));
        Assert.Equal(before, File.ReadAllText(file));
    }

    [Fact]
    public void BackupThenRestoreIntoAnEmptyStoreAddsTheItems()
    {
        Pim("remind add --text Keys --at 20261116T1200");
        Pim("event add --literal 1 --text Lunch --start 20261117T1200");
        string zip = Path.Combine(data, "b.zip");
        Pim("backup --file \"" + zip + "\"");
        string other = Run.TempDir(), o;
        Assert.Equal(0, Run.Exe("PriraRa.exe", "restore --file \"" + zip + "\" --data \"" + other + "\"", out o, Env));
        Assert.Contains("\"mode\":\"merge\",\"added\":2", o);
        Run.Exe("PriraRa.exe", "event list --from 20261117 --to 20261118 --data \"" + other + "\"", out o, Env);
        Assert.Contains("\"title\":\"Lunch\"", o);
    }

    [Fact]
    public void CalHolidaysForOneCountryAndYear()
    {
        // Boxing Day 2026 is a Saturday, so England takes Monday 28 Dec instead.
        Assert.Contains("\"days\":[\"20260101 New Year's Day\",\"20260403 Good Friday\",\"20260406 Easter Monday\"," +
            "\"20260504 Early May bank holiday\",\"20260525 Spring bank holiday\",\"20260831 Summer bank holiday\"," +
            "\"20261225 Christmas Day\",\"20261228 Boxing Day (substitute day)\"]", Pim("cal holidays --country gb --year 2026"));
    }

    [Fact]
    public void ZoneInfoTakesWindowsNamesAndRefusesUnknownOnes()
    {
        // On 1 July New York is on summer time (UTC-4), five hours behind London's summer clock.
        string o = Pim("zone info --zone \"Eastern Standard Time\" --day 20260701 --days 2");
        Assert.Contains("\"name\":\"New York\"", o);
        Assert.Contains("{\"day\":\"20260701\",\"offset\":\"-04:00\",\"local\":\"+01:00\",\"diff\":-300,\"dst\":1,\"change\":0}", o);
        Assert.Equal(2, Pim("zone info --zone Nowhere/City", out o));
        Assert.Contains("bad_zone", o);
    }

    [Fact]
    public void SyncReadsAFileFeed()
    {
        string f = Ics("feed.ics", "BEGIN:VEVENT\r\nUID:f1\r\nDTSTART:20261118T090000Z\r\nSUMMARY:From the feed\r\nEND:VEVENT\r\n");
        string id = Field(Pim("cal add --name Club --url \"" + new Uri(f).AbsoluteUri + "\""), "id");
        Assert.Contains("\"feeds\":[\"" + id + ":ok\"]", Pim("sync --force 1"));
        Assert.Contains("\"title\":\"From the feed\"", Pim("event list --cal " + id + " --from 20261118 --to 20261119"));
    }

    [Fact]
    public void SyncFetchesOverHttpAndKeepsItsEtag()
    {
        string body = "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:h1\r\nDTSTART:20261118T090000Z\r\nSUMMARY:Served\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        using (var server = new RawServer("HTTP/1.1 200 OK\r\nETag: \"v1\"\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body))
        {
            string id = Field(Pim("cal add --name Web --url " + server.Url + "cal.ics"), "id");
            Assert.Contains(":ok\"]", Pim("sync --force 1"));
            Pim("sync --force 1");
            // The second fetch asks again with the ETag the first one got.
            Assert.Contains("If-None-Match: \"v1\"", server.Requests[1]);
            Assert.Contains("\"title\":\"Served\"", Pim("event list --cal " + id + " --from 20261118 --to 20261119"));
        }
    }

    [Theory]
    [InlineData("", false, "PriraRa.exe test | parse")]
    [InlineData("remind add --text x", false, "\"error\":\"no_data\"")]
    [InlineData("event list --scope some", true, "\"error\":\"bad_scope\"")]
    public void UsageErrorsExitTwo(string args, bool withData, string said)
    {
        string o;
        int rc = withData ? Pim(args, out o) : Run.Exe("PriraRa.exe", args, out o, Env);
        Assert.Contains(said, o);
        Assert.Equal(2, rc);
    }
}
