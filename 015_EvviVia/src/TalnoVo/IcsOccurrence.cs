using System;

namespace EvviVia.TalnoVo
{
    /// <summary>
    /// One dated occurrence pulled out of an iCalendar file.
    /// </summary>
    internal sealed class IcsOccurrence
    {
        public DateTime Start;
        public DateTime End;
        public bool AllDay;
        /// <summary>
        /// Summary and Location start as empty strings, not null.
        /// </summary>
        public string Summary = "";
        public string Location = "";
    }
}
