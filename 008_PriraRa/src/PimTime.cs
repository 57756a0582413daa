using System;
using System.Globalization;
using System.Text.RegularExpressions;
using TimeZoneConverter;

namespace PriraRa
{
    /// <summary>
    /// A time as a calendar file writes it: the wall clock it shows and how that is read (a date,
    /// UTC, a named zone or floating). Tz and TzId are set for a zoned time only.
    /// </summary>
    public sealed class PimWhen
    {
        public DateTime Wall;
        public TKind Kind;
        public TimeZoneInfo Tz;
        public string TzId = "";

        public bool AllDay { get { return Kind == TKind.Date; } }

        /// <summary>Another wall time read the same way.</summary>
        public PimWhen Copy(DateTime wall) { return new PimWhen { Wall = wall, Kind = Kind, Tz = Tz, TzId = TzId }; }
    }

    /// <summary>
    /// Time values of calendar files (RFC 5545 3.3.4, 3.3.5, 3.3.6) and the zones they name.
    /// </summary>
    public static class PimTime
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>A zone by its IANA or its Windows name, whichever this PC uses; null when unknown.</summary>
        public static TimeZoneInfo Zone(string name)
        {
            TimeZoneInfo z;
            if (string.IsNullOrEmpty(name)) return null;
            try { return TZConvert.TryGetTimeZoneInfo(name.Trim(), out z) ? z : null; }
            catch (Exception) { return null; }
        }

        static readonly Regex Dur = new Regex(@"^([+-])?P(?:(\d+)W)?(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>An RFC 5545 duration (P1DT2H, -PT15M, P1W); a day counts as 24 hours. Zero when unreadable.</summary>
        public static TimeSpan Duration(string iso)
        {
            Match m = Dur.Match((iso ?? "").Trim());
            if (!m.Success) return TimeSpan.Zero;
            Func<int, int> n = delegate(int g) { return m.Groups[g].Success ? int.Parse(m.Groups[g].Value, Inv) : 0; };
            TimeSpan t = new TimeSpan(n(2) * 7 + n(3), n(4), n(5), n(6));
            return m.Groups[1].Value == "-" ? -t : t;
        }

        /// <summary>
        /// One value: a DATE (VALUE=DATE or eight digits), a UTC time (trailing Z), a time in the
        /// zone tzid names, or a floating time (no zone, or one this PC does not know). Null when it
        /// is no time at all (20261131).
        /// </summary>
        public static PimWhen ParseValue(string value, string valueType, string tzid)
        {
            string v = (value ?? "").Trim();
            DateTime d;
            if (string.Equals(valueType, "DATE", StringComparison.OrdinalIgnoreCase) || v.Length == 8)
                return DateTime.TryParseExact(v, "yyyyMMdd", Inv, DateTimeStyles.None, out d)
                    ? new PimWhen { Wall = d, Kind = TKind.Date } : null;
            bool utc = v.EndsWith("Z", StringComparison.OrdinalIgnoreCase);
            if (utc) v = v.Substring(0, v.Length - 1);
            if (!DateTime.TryParseExact(v, new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm" }, Inv, DateTimeStyles.None, out d)) return null;
            if (utc) return new PimWhen { Wall = d, Kind = TKind.Utc };
            TimeZoneInfo z = Zone(tzid);
            if (z != null) return new PimWhen { Wall = d, Kind = TKind.Zoned, Tz = z, TzId = tzid };
            return new PimWhen { Wall = d, Kind = TKind.Floating };
        }

        /// <summary>A property's value read with its VALUE and TZID parameters; null for no property.</summary>
        public static PimWhen Parse(IcsProp p)
        {
            if (p == null) return null;
            return ParseValue(p.Value, p.Param("VALUE"), p.Param("TZID"));
        }

        /// <summary>
        /// The instant of a time in UTC. A floating time or a date is read on the clock of
        /// floatingIn, or this PC's when that is null.
        /// </summary>
        public static DateTime ToUtc(PimWhen w, TimeZoneInfo floatingIn)
        {
            if (w.Kind == TKind.Utc) return DateTime.SpecifyKind(w.Wall, DateTimeKind.Utc);
            if (w.Kind == TKind.Zoned) return WallToUtc(w.Wall, w.Tz);
            return WallToUtc(w.Wall, floatingIn ?? TimeZoneInfo.Local);
        }

        /// <summary>
        /// The wall clock of a time in the target zone. No target, a date or a floating time keep
        /// their own wall clock.
        /// </summary>
        public static DateTime ToTarget(PimWhen w, TimeZoneInfo target)
        {
            if (target == null || w.Kind == TKind.Date || w.Kind == TKind.Floating) return w.Wall;
            return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(ToUtc(w, null), target), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// A wall time of a zone as UTC. A time the clock skips (spring forward) moves on by the
        /// jump; a time the clock shows twice (fall back) is the first of the two.
        /// </summary>
        public static DateTime WallToUtc(DateTime wall, TimeZoneInfo tz)
        {
            DateTime w = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
            TimeSpan off;
            if (tz.IsInvalidTime(w))
                // The offset before the jump is the smaller one, on either side of the gap.
                off = TimeSpan.FromTicks(Math.Min(tz.GetUtcOffset(w.AddDays(-1)).Ticks, tz.GetUtcOffset(w.AddDays(1)).Ticks));
            else if (tz.IsAmbiguousTime(w))
            {
                off = TimeSpan.MinValue;
                foreach (TimeSpan o in tz.GetAmbiguousTimeOffsets(w)) if (o > off) off = o;
            }
            else off = tz.GetUtcOffset(w);
            return DateTime.SpecifyKind(w - off, DateTimeKind.Utc);
        }

        /// <summary>yyyyMMdd for a date, else yyyyMMddTHHmm.</summary>
        public static string Fmt(DateTime d, bool allDay)
        {
            return d.ToString(allDay ? "yyyyMMdd" : "yyyyMMdd'T'HHmm", Inv);
        }
    }
}
