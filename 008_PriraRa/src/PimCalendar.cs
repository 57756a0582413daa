using System;

namespace PriraRa
{
    /// <summary>
    /// One list of the store: a folder under calendars/ with its calendar.ini. A new one is a
    /// visible local task list, as ReadCalendar reads a calendar.ini that says nothing.
    /// </summary>
    public sealed class PimCalendar
    {
        public string Dir = "", Id = "", Name = "";
        /// <summary>"tasks", "events" or "both".</summary>
        public string Kind = "tasks";
        /// <summary>"local", "feed" or "caldav"; Url is a feed's address.</summary>
        public string Source = "local", Url = "";
        public string Color = "#4C8DF6";
        public bool Visible = true, ReadOnly;
        public int Order = 50, Refresh = 30, Again;
        public string LastSync = "", LastError = "", Etag = "", Modified = "", Sound = "";
        public string Account = "", Href = "";

        string alarm;
        /// <summary>
        /// Minutes before an event its alarms ring ("15,60"), "" for none. Unset, it is ten
        /// minutes for a local calendar of events and none otherwise.
        /// </summary>
        public string Alarm
        {
            get { return alarm ?? (Source != "feed" && HoldsEvents ? "10" : ""); }
            set { alarm = value; }
        }

        public bool HoldsTasks { get { return Kind == "tasks" || Kind == "both"; } }
        public bool HoldsEvents { get { return Kind == "events" || Kind == "both"; } }
    }
}
