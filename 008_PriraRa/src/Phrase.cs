using System;
using System.Collections.Generic;

namespace PriraRa {
/// One thing the reader found: [start, start+len) and what it meant.
public sealed class PhraseSpan { public int Start, Len; public string Kind = ""; }

/// <summary>
/// Settings that steer reading. The hour fields fill in a time the phrase only hints at.
/// </summary>
public sealed class PhraseOpts {
    public bool DayFirst;                         // 03/10 read as 3 Oct (UK) instead of 10 Mar (US)
    public string KindHint = "";                  // task | event | reminder; call reads as event, note as task
    public int DefaultHour = 9;                   // the hour of a reminder whose words name a day but no time
    /// <summary>
    /// These are 24-hour clock hours, so 14 means 2 pm.
    /// </summary>
    public int MorningHour = 9, AfternoonHour = 14, EveningHour = 18, TonightHour = 20;
}

/// What a phrase meant.
public sealed class PhraseReading {
    public bool HasStart, HasTime, AllDay, Relative;
    public DateTime Start;
    public bool HasDuration;
    public int Priority, EstimateMinutes;
    public string Title = "", Kind = "task", Rrule = "", List = "";
    public TimeSpan Duration = TimeSpan.Zero;
    public List<string> Tags = new List<string>();
    public List<string> Notes = new List<string>();
    public List<PhraseSpan> Spans = new List<PhraseSpan>();
}
}
