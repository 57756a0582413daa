using System;

namespace PriraRa
{
    /// <summary>
    /// One to-do of the store, as PimStore.Read finds it in its .ics file. A new one is an open
    /// reminder that rings: NEEDS-ACTION, in the "reminders" list, with its alarm on.
    /// </summary>
    public sealed class Reminder
    {
        /// <summary>The file it lives in, and the list (the folder's name) it belongs to.</summary>
        public string Path = "", Calendar = "reminders";
        public string Uid = "", Title = "", Notes = "", Status = "NEEDS-ACTION";
        /// <summary>MinValue when not set; Dtstart is the anchor a repeat steps from.</summary>
        public DateTime Due, Dtstart, Completed, Created;
        public bool HasDue, DueDateOnly, HasAlarm = true;
        public string Rrule = "", Origin = "", Action = "", Link = "";
        /// <summary>Fired and Snooze are stamps as written in the file ("" for none).</summary>
        public string Fired = "", Snooze = "";
        public int Snoozes, Priority, Pct, Estimate;
        public string Categories = "", Parent = "";

        /// <summary>Still to do: neither completed nor cancelled.</summary>
        public bool Open { get { return Status != "COMPLETED" && Status != "CANCELLED"; } }
    }
}
