using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using PriraRa;
using Xunit;

// PriraRa's phrase reader: the words people type into the box, read as of Monday 16 Nov 2026 10:00.
public class PimPhraseTests
{
    static readonly DateTime Now = new DateTime(2026, 11, 16, 10, 0, 0);
    static readonly Dictionary<string, string> Env = new Dictionary<string, string> { { "TZ", "Europe/London" }, { "PRIRARA_NOW", "20261116T1000" } };

    // One phrase per rule; Line shows kind, title, start and whatever else the phrase set.
    [Theory]
    [InlineData("buy milk tomorrow", "", "task | buy milk | Tue 2026-11-17")]
    [InlineData("call bob friday at 5:30pm", "", "reminder | call bob | Fri 2026-11-20 17:30")]
    [InlineData("report next monday", "", "task | report | Mon 2026-11-23")]
    [InlineData("pay rent on 1/12", "", "task | pay rent | Tue 2027-01-12 | note: that day has passed this year, so 2027")]
    [InlineData("pay rent on 1/12", "dayfirst", "task | pay rent | Tue 2026-12-01")]
    [InlineData("stretch in 2 hours", "", "reminder | stretch | Mon 2026-11-16 12:00 (from now)")]
    [InlineData("lunch at noon", "", "event | lunch | Mon 2026-11-16 12:00")]
    [InlineData("run tomorrow evening", "", "reminder | run | Tue 2026-11-17 18:00")]
    [InlineData("call mum at 9", "", "reminder | call mum | Tue 2026-11-17 09:00 | note: 09:00 has passed today, so tomorrow")]
    [InlineData("conference on 3 Dec all day", "", "event | conference | Thu 2026-12-03 all day")]
    [InlineData("dentist thursday 3pm for 30 min", "", "event | dentist | Thu 2026-11-19 15:00 | for 30 min")]
    [InlineData("water plants every monday and thursday", "", "task | water plants | Mon 2026-11-16 | FREQ=WEEKLY;BYDAY=MO,TH")]
    [InlineData("backup every 2 weeks", "", "task | backup | Mon 2026-11-16 | FREQ=WEEKLY;INTERVAL=2")]
    [InlineData("gym daily at 7am", "", "reminder | gym | Tue 2026-11-17 07:00 | FREQ=DAILY")]
    [InlineData("file taxes !1 #home #money", "", "task | file taxes | no date | priority 1 | #home #money")]
    [InlineData("add eggs to my shopping list ~10m", "", "task | add eggs | no date | list shopping | estimate 10 min")]
    [InlineData("remind me to stretch tomorrow", "", "reminder | stretch | Tue 2026-11-17 09:00")]
    [InlineData("standup tomorrow", "event", "event | standup | Tue 2026-11-17")]
    [InlineData("standup tomorrow", "reminder", "reminder | standup | Tue 2026-11-17 09:00")]
    public void ReadsEachRule(string phrase, string how, string line)
    {
        var o = new PhraseOpts { DayFirst = how == "dayfirst", KindHint = how == "dayfirst" ? "" : how };
        Assert.Equal(line, PimPhrase.Line(PimPhrase.Parse(phrase, Now, o)));
    }

    [Fact]
    public void ParseAnswersWithTheFieldsAndTheirSpans()
    {
        string o;
        Assert.Equal(0, Run.Exe("PriraRa.exe", "parse --text \"Remind me to call mum tomorrow at 5pm #family\"", out o, Env));
        Assert.Equal("{\"ok\":true,\"kind\":\"reminder\",\"title\":\"call mum\",\"start\":\"20261117T1700\",\"hasTime\":1,\"allDay\":0," +
            "\"minutes\":0,\"rrule\":\"\",\"priority\":0,\"tags\":[\"family\"],\"list\":\"\",\"notes\":[]," +
            "\"spans\":[[0,12,\"kind\"],[22,8,\"date\"],[31,6,\"time\"],[38,7,\"tag\"]]}", o.Trim());
    }

    [Fact]
    public void ParseBatchReadsEachLineAsOfItsOwnStamp()
    {
        string f = Path.Combine(Run.TempDir(), "phrases.txt");
        File.WriteAllLines(f, new[] { "# a comment", "20261116T1000|lunch friday at 1pm", "20261120T1400|lunch friday at 1pm", "no stamp here" });
        string o;
        Assert.Equal(0, Run.Exe("PriraRa.exe", "parse-batch --file \"" + f + "\"", out o, Env));
        Assert.Equal("lunch friday at 1pm  =>  event | lunch | Fri 2026-11-20 13:00\n" +
                     "lunch friday at 1pm  =>  event | lunch | Fri 2026-11-27 13:00\n" +
                     "BAD LINE: no stamp here\n", o);
    }

    [Fact]
    public void QuickMakesAReminderAnEventAndATask()
    {
        string data = Run.TempDir(), o;
        Func<string, string> quick = text =>
        {
            Assert.Equal(0, Run.Exe("PriraRa.exe", "quick --text \"" + text + "\" --data \"" + data + "\"", out o, Env));
            return Regex.Match(o, "\"kind\":\"(\\w+)\",\"id\":\"([^\"]+)\"").Groups[1].Value;
        };
        Assert.Equal("reminder", quick("remind me to call mum tomorrow at 5pm"));
        Assert.Equal("event", quick("lunch with Sam friday at noon"));
        Assert.Equal("task", quick("buy milk #shop"));
        Run.Exe("PriraRa.exe", "remind list --data \"" + data + "\"", out o, Env);
        Assert.Contains("\"title\":\"call mum\",\"due\":\"20261117T1700\"", o);
        Run.Exe("PriraRa.exe", "event list --data \"" + data + "\"", out o, Env);
        Assert.Contains("\"title\":\"lunch with Sam\",\"start\":\"20261120T120000\",\"end\":\"20261120T130000\"", o);
        Run.Exe("PriraRa.exe", "task list --list tasks --data \"" + data + "\"", out o, Env);
        Assert.Contains("\"title\":\"buy milk\"", o);
        Assert.Contains("\"tags\":[\"shop\"]", o);
    }

    [Fact]
    public void APhraseWithNoTimeHasNoStartAndARemindAsksWhen()
    {
        var r = PimPhrase.Parse("buy milk", Now, new PhraseOpts { KindHint = "reminder" });
        Assert.False(r.HasStart);
        Assert.Equal("buy milk", r.Title);
        string o;
        Assert.Equal(1, Run.Exe("PriraRa.exe", "remind add --text \"buy milk\" --data \"" + Run.TempDir() + "\"", out o, Env));
        Assert.Contains("\"error\":\"no_when\",\"message\":\"say when\",\"title\":\"buy milk\"", o);
    }
}
