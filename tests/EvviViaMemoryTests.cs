using System;
using System.IO;
using Xunit;

// The Pro's memory through "EvviVia.exe memory-test run <script> <out> <data>": moments kept sealed
// one file per day, read back, searched in a throwaway SQLite database, and dropped past the
// retention.
public class EvviViaMemoryTests
{
    static string[] Script(string data, string script)
    {
        string dir = Run.TempDir(), inp = Path.Combine(dir, "s.txt"), outp = Path.Combine(dir, "o.txt"), printed;
        File.WriteAllText(inp, script);
        Assert.Equal(0, Run.Exe("EvviVia.exe", "memory-test run \"" + inp + "\" \"" + outp + "\" \"" + data + "\"", out printed));
        return File.ReadAllText(outp).Replace("\r\n", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    const string Two =
        "add 20261028093000 20261028093500 window|notepad.exe|Budget.txt - Notepad||the budget for next year is tight\n" +
        "add 20261029101500 20261029102000 clip|chrome.exe|News|https://example.org/a|Nadia sent the 100% link\n";

    [Fact]
    public void MomentsAreKeptByDayAndFoundByAWord()
    {
        string data = Run.TempDir();
        Assert.Equal(new[] {
            "added 20261028", "added 20261029", "days: 20261029 20261028",
            "day 20261029: 1 moment(s), 0 bad",
            "  20261029101500-20261029102000 clip chrome.exe \"News\" https://example.org/a | Nadia sent the 100% link",
            "search \"BUDGET\": 1 found, 0 bad",
            "  20261028093000-20261028093500 window notepad.exe \"Budget.txt - Notepad\"  | the budget for next year is tight",
            "search \"the\": 2 found, 0 bad",
            "  20261029101500-20261029102000 clip chrome.exe \"News\" https://example.org/a | Nadia sent the 100% link",
            "  20261028093000-20261028093500 window notepad.exe \"Budget.txt - Notepad\"  | the budget for next year is tight",
            // % is a word here, not a wildcard; the days bound the search.
            "search \"1%\": 0 found, 0 bad",
            "search \"the\": 1 found, 0 bad",
            "  20261028093000-20261028093500 window notepad.exe \"Budget.txt - Notepad\"  | the budget for next year is tight",
        }, Script(data, Two + "days\nday 20261029\nsearch BUDGET\nsearch the\nsearch 1%\nsearch the --to 20261028\n"));
        // The day files are sealed: the text is not in them.
        foreach (string f in Directory.GetFiles(Path.Combine(data, "Memory"), "*.mem"))
            Assert.DoesNotContain("budget", File.ReadAllText(f));
    }

    [Fact]
    public void RetentionRemovesTheDaysPastIt()
    {
        string data = Run.TempDir();
        Assert.Equal(new[] { "added 20261028", "added 20261029", "retain 2 on 20261030: gone [20261028]", "days: 20261029", "retain 0 on 20271030: gone []", "days: 20261029" },
            Script(data, Two + "retain 2 20261030\ndays\nretain 0 20271030\ndays\n"));
    }

    [Fact]
    public void ATornLastRecordCostsOnlyItself()
    {
        string data = Run.TempDir();
        Script(data, Two.Replace("20261029", "20261028"));
        string f = Path.Combine(data, "Memory", "2026-10-28.mem");
        using (var fs = new FileStream(f, FileMode.Open)) fs.SetLength(fs.Length - 3);
        Assert.Equal(new[] {
            "day 20261028: 1 moment(s), 1 bad",
            "  20261028093000-20261028093500 window notepad.exe \"Budget.txt - Notepad\"  | the budget for next year is tight",
            "search \"Nadia\": 0 found, 1 bad" }, Script(data, "day 20261028\nsearch Nadia\n"));
    }
}
