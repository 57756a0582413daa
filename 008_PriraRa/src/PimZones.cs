using System;
using System.Globalization;
using TimeZoneConverter;

namespace PriraRa
{
    /// <summary>
    /// Time zones as the panels show them: a short name, how a zone stands to this PC's clock on a
    /// day, and an event's times on its own clock.
    /// </summary>
    public static class PimZones
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The place of a zone's IANA name ("America/New_York" gives "New York"); UTC stays UTC.</summary>
        public static string Short(TimeZoneInfo z)
        {
            string iana = z.Id;
            try { if (iana.IndexOf('/') < 0) iana = TZConvert.WindowsToIana(z.Id); } catch (Exception) { }
            int slash = iana.LastIndexOf('/');
            return (slash >= 0 ? iana.Substring(slash + 1) : iana).Replace('_', ' ');
        }

        static string Offset(TimeSpan o)
        {
            return (o < TimeSpan.Zero ? "-" : "+") + o.Duration().ToString("hh\\:mm", Inv);
        }

        /// <summary>
        /// One day of a zone against this PC, as JSON: the zone's and this PC's offsets at noon
        /// there, the difference in minutes (the zone ahead is positive), whether the zone is on
        /// summer time, and whether its clock changes that day.
        /// </summary>
        public static string Diff(TimeZoneInfo z, DateTime day)
        {
            DateTime noon = day.Date.AddHours(12);
            DateTime utc = PimTime.WallToUtc(noon, z);
            TimeSpan there = z.GetUtcOffset(utc), here = TimeZoneInfo.Local.GetUtcOffset(utc);
            bool change = z.GetUtcOffset(PimTime.WallToUtc(day.Date, z)) != z.GetUtcOffset(PimTime.WallToUtc(day.Date.AddDays(1), z));
            return "{\"day\":" + PimCli.J(day.ToString("yyyyMMdd", Inv)) + ",\"offset\":" + PimCli.J(Offset(there)) +
                ",\"local\":" + PimCli.J(Offset(here)) + ",\"diff\":" + (int)(there - here).TotalMinutes +
                ",\"dst\":" + (z.IsDaylightSavingTime(utc) ? 1 : 0) + ",\"change\":" + (change ? 1 : 0) + "}";
        }

        /// <summary>
        /// For an event kept in a zone of its own whose clock differs from this PC's, the JSON
        /// members that give its zone and its times on that clock (",\"tz\":…"); "" otherwise.
        /// </summary>
        public static string OwnPart(PimWhen start, DateTime localStart, DateTime localEnd)
        {
            if (start == null || start.Kind != TKind.Zoned || start.Tz == null) return "";
            DateTime us = PimTime.WallToUtc(localStart, TimeZoneInfo.Local), ue = PimTime.WallToUtc(localEnd, TimeZoneInfo.Local);
            if (start.Tz.GetUtcOffset(us) == TimeZoneInfo.Local.GetUtcOffset(us)) return "";
            DateTime s = TimeZoneInfo.ConvertTimeFromUtc(us, start.Tz), e = TimeZoneInfo.ConvertTimeFromUtc(ue, start.Tz);
            return ",\"tz\":" + PimCli.J(start.TzId) + ",\"tzName\":" + PimCli.J(Short(start.Tz)) +
                ",\"ownStart\":" + PimCli.J(s.ToString("yyyyMMdd'T'HHmmss", Inv)) +
                ",\"ownEnd\":" + PimCli.J(e.ToString("yyyyMMdd'T'HHmmss", Inv));
        }
    }
}
