/*
 * Keeps subscribed calendars up to date and builds national holiday calendars without any network
 * access. PimFeed decides when a feed calendar is due, then fetches it. A holidays: address is
 * generated by PimHoliday, any non-HTTP scheme is read from disk, and everything else goes over
 * HTTP with ETag and Last-Modified revalidation. Store accepts only text that contains a
 * VCALENDAR, writes it atomically to feed.ics and records the outcome on the calendar through
 * PimStore. PimHoliday builds each country's holidays year by year from fixed dates, nth weekdays,
 * weekend moves and the date of Easter, and renders them as all-day VEVENTs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace PriraRa
{
    // ---------------------------------------------------------------------
    //  Keeping a calendar up to date, and the holidays
    // ---------------------------------------------------------------------
    public static class PimFeed
    {
        /// <summary>
        /// Both the declared Content-Length and the number of bytes actually read are checked
        /// against this 8 MiB limit.
        /// </summary>
        const int MaxBytes = 8 * 1024 * 1024;   // a file that size we read is the wrong one
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Normalize(string url)
        {
            url = (url ?? "").Trim();
            if (url.StartsWith("webcal://", StringComparison.OrdinalIgnoreCase))
                url = "https://" + url.Substring(9);
            return url;
        }

        public static string Host(string url)
        {
            // Returns a display label rather than a host for holiday and file addresses, and an
            // empty string when the address cannot be parsed as a Uri.
            if (PimHoliday.IsUrl(url)) return "holidays";
            if ((url ?? "").StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return "a file on this PC";
            try { return new Uri(Normalize(url)).Host; } catch (Exception) { return ""; }
        }

        // Due when it has never been fetched, or its interval has run out.
        public static bool Due(PimCalendar c, DateTime now)
        {
            // Only feed calendars that have an address take part; any other calendar is never due.
            if (c.Source != "feed" || c.Url == "") return false;
            if (c.LastSync == "") return true;
            DateTime d;
            // A LastSync that cannot be read in the yyyyMMddHHmmss format is treated as never
            // synced.
            if (!DateTime.TryParseExact(c.LastSync, "yyyyMMddHHmmss", Inv, DateTimeStyles.None, out d)) return true;
            // A last-synced time in the future is a clock that was set wrongly — fetch again.
            return now >= d.AddMinutes(c.Refresh) || now < d;
        }

        // Fetch one calendar into its own folder, then write its file.
        public static string Sync(PimCalendar c)
        {
            // Each calendar keeps its fetched text at feed.ics inside its own folder. The
            // conditional headers below are sent only if this file exists.
            string feed = Path.Combine(c.Dir, "feed.ics");
            DateTime now = PimStore.Clock();

            try
            {
                // Older Windows Server defaults to TLS 1.0, which modern hosts refuse — name
                // the versions we can speak, and let the OS pick among them.
                try { ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
                catch (Exception) { }

                string url = Normalize(c.Url);

                // Holidays draw from a calculation, not the network.
                if (PimHoliday.IsUrl(url))
                {
                    // An unknown country code fails before anything is written. A known one gets
                    // the year before the current one through three years ahead, five years in
                    // all.
                    if (PimHoliday.NameOf(PimHoliday.CodeOf(url)) == "") return Fail(c, "no holidays are known for that country", now);
                    return Store(c, feed, PimHoliday.Ics(PimHoliday.CodeOf(url), now.Year - 1, now.Year + 3), "", "", now);
                }

                Uri u = new Uri(url);
                // Any scheme other than http or https is read as a local path, decoded as UTF-8,
                // and has no ETag or Last-Modified to store.
                if (u.Scheme == "file" || (u.Scheme != "https" && u.Scheme != "http"))
                {
                    string text = File.ReadAllText(u.LocalPath, new UTF8Encoding(false));
                    return Store(c, feed, text, "", "", now);
                }

                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(u);
                r.Method = "GET";
                r.Timeout = 20000;
                r.ReadWriteTimeout = 20000;
                r.UserAgent = "BelvaRia-Calendar";
                r.AllowAutoRedirect = true;
                r.MaximumAutomaticRedirections = 4;
                // Ask again with the ETag - most servers then answer 304, and we keep what we have.
                if (c.Etag != "" && File.Exists(feed)) r.Headers[HttpRequestHeader.IfNoneMatch] = c.Etag;
                if (c.Modified != "" && File.Exists(feed))
                {
                    DateTime m;
                    if (DateTime.TryParse(c.Modified, Inv, DateTimeStyles.AdjustToUniversal, out m)) r.IfModifiedSince = m;
                }

                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                {
                    // ContentLength is -1 when the server sends no length, so this early check is
                    // skipped and the read loop enforces the limit instead.
                    if (resp.ContentLength > MaxBytes) return Fail(c, "the file is larger than 8 MB", now);

                    MemoryStream ms = new MemoryStream();
                    byte[] buf = new byte[16384];
                    using (Stream s = resp.GetResponseStream())
                    {
                        int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            ms.Write(buf, 0, n);
                            // Returning here stops the download partway through and leaves the
                            // existing feed.ics untouched.
                            if (ms.Length > MaxBytes) return Fail(c, "the file is larger than 8 MB", now);
                        }
                    }

                    // The bytes are always decoded as UTF-8, whatever charset the server declares.
                    string text = new UTF8Encoding(false).GetString(ms.ToArray());
                    string etag = resp.Headers["ETag"] ?? "", mod = resp.Headers["Last-Modified"] ?? "";
                    return Store(c, feed, text, etag, mod, now);
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse er = ex.Response as HttpWebResponse;
                // HttpWebRequest reports a 304 as a WebException. In that case the sync time is
                // recorded and the error cleared, but ETag, Modified and feed.ics stay as they
                // were.
                if (er != null && er.StatusCode == HttpStatusCode.NotModified)
                {
                    c.LastSync = now.ToString("yyyyMMddHHmmss", Inv); c.LastError = "";
                    PimStore.SaveCalendar(c);
                    return "same";
                }
                // A status code in the message means the server answered; no response object means
                // the request never got an answer.
                return Fail(c, er != null ? "the server answered " + (int)er.StatusCode : "the server could not be reached", now);
            }
            catch (Exception ex)
            {
                // The exception is matched by type name, so only a malformed address gets its own
                // message and every other failure reads "could not be read".
                return Fail(c, ex.GetType().Name == "UriFormatException" ? "that is not an address" : "could not be read", now);
            }
        }

        /// <summary>
        /// Every failure stamps LastSync as well, so a failing calendar is not fetched again until
        /// its Refresh interval has passed. The message is saved on the calendar, and the "error: "
        /// prefix is what SyncAll looks for.
        /// </summary>
        static string Fail(PimCalendar c, string why, DateTime now)
        {
            c.LastSync = now.ToString("yyyyMMddHHmmss", Inv);
            c.LastError = why;
            PimStore.SaveCalendar(c);
            return "error: " + why;
        }

        static string Store(PimCalendar c, string feed, string text, string etag, string mod, DateTime now)
        {
            // A web server answers a broken address with a page, which we should not write
            // over the calendar.
            if (text.IndexOf("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase) < 0)
                return Fail(c, "that is not a calendar file", now);

            IcsComp cal = Ics.Parse(text);
            // The text must parse into at least one VCALENDAR component; otherwise the stored file
            // is left alone.
            if (cal.Comps("VCALENDAR").Count == 0) return Fail(c, "that is not a calendar file", now);

            // The raw text is written, not a re-serialized tree, and only after validation. The
            // calendar record is saved after the file.
            PimStore.WriteAtomic(feed, text);
            c.LastSync = now.ToString("yyyyMMddHHmmss", Inv);
            c.LastError = "";
            // File and holiday sources pass empty validators, which clears any ETag or Modified
            // value left from an earlier HTTP fetch.
            c.Etag = etag;
            c.Modified = mod;
            PimStore.SaveCalendar(c);
            return "ok";
        }

        // Sync everything that is due. Returns one line per calendar for the log.
        public static List<string> SyncAll(bool force, string only)
        {
            List<string> lines = new List<string>();
            bool any = false;
            DateTime now = PimStore.Clock();
            foreach (PimCalendar c in PimStore.Calendars())
            {
                if (c.Source != "feed") continue;
                // An empty only selects every feed calendar. Otherwise just the calendar with that
                // Id is considered.
                if (only != "" && c.Id != only) continue;
                if (!force && !Due(c, now)) continue;
                string r = Sync(c);
                lines.Add(c.Id + ":" + r);
                // "same" does not count as a change, so a run where every server answered 304
                // skips PimStore.Refresh.
                if (r == "ok" || r.StartsWith("error")) any = true;
            }
            if (any) PimStore.Refresh();
            return lines;
        }

        // ---- adding calendars from a list of addresses ---------------------------------
        public static List<string> Migrate(string[] links)
        {
            List<string> ids = new List<string>();
            List<string> seen = new List<string>();
            // A calendar we already have keeps its place - running this twice adds nothing.
            foreach (PimCalendar c in PimStore.Calendars()) if (c.Source == "feed") seen.Add(Normalize(c.Url));
            // Colour assignment continues from the number of existing feeds. With two feeds
            // already present, the first new one gets Palette[2], and the index wraps after six.
            int n = seen.Count;
            foreach (string L in links)
            {
                string u = Normalize(L);
                if (u == "" || seen.Contains(u)) continue;
                string host = Host(u);
                // The display name comes from substrings of the host. A holiday address gets
                // "holidays", a file address gets "a file on this PC", and an address that cannot
                // be parsed gets "Calendar".
                string name = host == "" ? "Calendar"
                    : host.Contains("google") ? "Google Calendar"
                    : (host.Contains("outlook") || host.Contains("office") || host.Contains("live.com")) ? "Outlook calendar"
                    : host.Contains("icloud") ? "iCloud calendar"
                    : host;
                PimCalendar c = PimStore.AddCalendar(name, "events", Palette[n % Palette.Length], "feed", u);
                seen.Add(u); ids.Add(c.Id); n++;
            }
            return ids;
        }
        static string[] Palette = { "#3FB68B", "#9B6BDF", "#D9534F", "#2FB5C9", "#E5A53B", "#4C8DF6" };
    }

    // ---------------------------------------------------------------------
    //  National holidays, worked out by rule - no network, no library.
    //  Most holidays fall on a fixed date or an nth weekday, a few move off a weekend,
    //  and some hang on Easter.
    // ---------------------------------------------------------------------
    public static class PimHoliday
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Each entry is a code followed by a display name. NameOf searches this list, and Raw has
        /// a case for each code.
        /// </summary>
        public static readonly string[][] Countries = new string[][]
        {
            new string[]{"US","United States"}, new string[]{"GB","United Kingdom (England and Wales)"},
            new string[]{"CA","Canada (national)"}, new string[]{"IE","Ireland"},
            new string[]{"AU","Australia (national)"}, new string[]{"DE","Germany (national)"},
            new string[]{"FR","France"}, new string[]{"NL","Netherlands"},
            new string[]{"ES","Spain (national)"}, new string[]{"IT","Italy"},
        };

        public static bool IsUrl(string url) { return (url ?? "").StartsWith("holidays:", StringComparison.OrdinalIgnoreCase); }

        public static string CodeOf(string url)
        {
            if (!IsUrl(url)) return "";
            // Drops the 9-character "holidays:" prefix, then trims and uppercases the rest, so
            // "holidays: us" gives "US".
            return url.Substring(9).Trim().ToUpperInvariant();
        }

        public static string NameOf(string code)
        {
            // Codes are compared exactly, so callers pass the uppercased form that CodeOf returns.
            foreach (string[] c in Countries) if (c[0] == code) return c[1];
            return "";
        }

        // Easter Sunday, by the Gregorian computus.
        public static DateTime Easter(int y)
        {
            // Integer arithmetic throughout. For 2024: a=10, h=4, l=5, m=0, which gives month
            // 123/31=3 and day 123%31+1=31, so 31 March 2024.
            int a = y % 19, b = y / 100, c = y % 100;
            int d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
            int h = (19 * a + b - d - g + 15) % 30;
            int i = c / 4, k = c % 4;
            int l = (32 + 2 * e + 2 * i - h - k) % 7;
            int m = (a + 11 * h + 22 * l) / 451;
            int mon = (h + l - 7 * m + 114) / 31;
            int day = (h + l - 7 * m + 114) % 31 + 1;
            return new DateTime(y, mon, day);
        }

        static DateTime Nth(int y, int m, DayOfWeek dow, int n)
        {
            DateTime d = new DateTime(y, m, 1);
            while (d.DayOfWeek != dow) d = d.AddDays(1);
            // For n=3 and January Mondays, the first Monday is found, then 14 days are added.
            return d.AddDays(7 * (n - 1));
        }

        static DateTime Last(int y, int m, DayOfWeek dow)
        {
            // Steps back from the month's last day to the last matching weekday, as used for
            // Memorial Day and the UK spring bank holiday.
            DateTime d = new DateTime(y, m, DateTime.DaysInMonth(y, m));
            while (d.DayOfWeek != dow) d = d.AddDays(-1);
            return d;
        }

        // The last Monday strictly before the given day (Victoria Day: the Monday before 25 May).
        static DateTime MondayBefore(int y, int m, int day)
        {
            DateTime d = new DateTime(y, m, day);
            // Starting one day early keeps the given day out of the result. In 2020, 25 May is
            // itself a Monday, so the result is 18 May; in 2024 it is 20 May.
            DateTime pivot = d.AddDays(-1);
            while (pivot.DayOfWeek != DayOfWeek.Monday) pivot = pivot.AddDays(-1);
            return pivot;
        }

        static void Add(List<KeyValuePair<DateTime, string>> l, DateTime d, string name)
        {
            l.Add(new KeyValuePair<DateTime, string>(d, name));
        }

        // A holiday that falls on a weekend is taken the following Monday instead.
        static void Sub(List<KeyValuePair<DateTime, string>> l, DateTime d, string name)
        {
            // Saturday moves forward two days and Sunday one, so the holiday always lands on the
            // Monday. Only the substitute entry is added, not the weekend date.
            if (d.DayOfWeek == DayOfWeek.Saturday) Add(l, d.AddDays(2), name + " (substitute day)");
            else if (d.DayOfWeek == DayOfWeek.Sunday) Add(l, d.AddDays(1), name + " (substitute day)");
            else Add(l, d, name);
        }

        // Christmas and Boxing Day together: a day that falls on a weekend moves to the
        // next weekday the other one does not take.
        static void Christmas(List<KeyValuePair<DateTime, string>> l, int y)
        {
            DateTime d = new DateTime(y, 12, 25);
            // In 2021 the 25th is a Saturday, so Christmas goes to Monday the 27th and Boxing Day
            // to Tuesday the 28th. In 2022 the 25th is a Sunday, so Boxing Day stays on Monday the
            // 26th and Christmas moves to the 27th.
            if (d.DayOfWeek == DayOfWeek.Saturday) { Add(l, d.AddDays(2), "Christmas Day (substitute day)"); Add(l, d.AddDays(3), "Boxing Day (substitute day)"); }
            else if (d.DayOfWeek == DayOfWeek.Sunday) { Add(l, d.AddDays(2), "Christmas Day (substitute day)"); Add(l, d.AddDays(1), "Boxing Day"); }
            else if (d.DayOfWeek == DayOfWeek.Friday) { Add(l, d, "Christmas Day"); Add(l, d.AddDays(3), "Boxing Day (substitute day)"); }
            else { Add(l, d, "Christmas Day"); Add(l, d.AddDays(1), "Boxing Day"); }
        }

        // A fixed holiday on a Saturday is also observed the Friday before, on a Sunday the
        // Monday after.
        static void Observed(List<KeyValuePair<DateTime, string>> l, DateTime d, string name)
        {
            // Unlike Sub, the actual date is kept and the observed day is added as a second entry.
            // 4 July 2020 was a Saturday, so Friday 3 July is listed too.
            Add(l, d, name);
            // The observed day can fall in the neighbouring year. New Year's Day on a Saturday
            // yields 31 December of the year before, which For picks up.
            if (d.DayOfWeek == DayOfWeek.Saturday) Add(l, d.AddDays(-1), name + " (observed)");
            else if (d.DayOfWeek == DayOfWeek.Sunday) Add(l, d.AddDays(1), name + " (observed)");
        }

        static List<KeyValuePair<DateTime, string>> Raw(string code, int y)
        {
            List<KeyValuePair<DateTime, string>> l = new List<KeyValuePair<DateTime, string>>();
            // Easter is computed for every code, even the ones whose holidays do not use it.
            DateTime e = Easter(y);

            // An unknown code matches no case and returns an empty list.
            switch (code)
            {
                case "US":
                    Observed(l, new DateTime(y, 1, 1), "New Year's Day");
                    Add(l, Nth(y, 1, DayOfWeek.Monday, 3), "Martin Luther King Jr. Day");
                    Add(l, Nth(y, 2, DayOfWeek.Monday, 3), "Presidents' Day");
                    Add(l, Last(y, 5, DayOfWeek.Monday), "Memorial Day");
                    Observed(l, new DateTime(y, 6, 19), "Juneteenth");
                    Observed(l, new DateTime(y, 7, 4), "Independence Day");
                    Add(l, Nth(y, 9, DayOfWeek.Monday, 1), "Labor Day");
                    Add(l, Nth(y, 10, DayOfWeek.Monday, 2), "Columbus Day / Indigenous Peoples' Day");
                    Observed(l, new DateTime(y, 11, 11), "Veterans Day");
                    Add(l, Nth(y, 11, DayOfWeek.Thursday, 4), "Thanksgiving");
                    Observed(l, new DateTime(y, 12, 25), "Christmas Day");
                    break;

                case "GB":
                    // A holiday on a weekend is observed on the next weekday; Christmas has its own rule.
                    Sub(l, new DateTime(y, 1, 1), "New Year's Day");
                    Add(l, e.AddDays(-2), "Good Friday");
                    Add(l, e.AddDays(1), "Easter Monday");
                    Add(l, Nth(y, 5, DayOfWeek.Monday, 1), "Early May bank holiday");
                    Add(l, Last(y, 5, DayOfWeek.Monday), "Spring bank holiday");
                    Add(l, Last(y, 8, DayOfWeek.Monday), "Summer bank holiday");
                    Christmas(l, y);
                    break;

                case "CA":
                    Sub(l, new DateTime(y, 1, 1), "New Year's Day");
                    Add(l, e.AddDays(-2), "Good Friday");
                    Add(l, MondayBefore(y, 5, 25), "Victoria Day");
                    // Canada Day on a Sunday moves to the Monday.
                    DateTime c1 = new DateTime(y, 7, 1);
                    // Only the observed Monday is listed when 1 July is a Sunday; a Saturday date
                    // stays where it is.
                    if (c1.DayOfWeek == DayOfWeek.Sunday) Add(l, c1.AddDays(1), "Canada Day (observed)");
                    else Add(l, c1, "Canada Day");
                    Add(l, Nth(y, 9, DayOfWeek.Monday, 1), "Labour Day");
                    Add(l, new DateTime(y, 9, 30), "National Day for Truth and Reconciliation");
                    Add(l, Nth(y, 10, DayOfWeek.Monday, 2), "Thanksgiving");
                    Add(l, new DateTime(y, 11, 11), "Remembrance Day");
                    Add(l, new DateTime(y, 12, 25), "Christmas Day");
                    Add(l, new DateTime(y, 12, 26), "Boxing Day");
                    break;

                case "IE":
                    Add(l, new DateTime(y, 1, 1), "New Year's Day");
                    // St Brigid's Day is 1 February when that is a Friday, otherwise the first Monday in February.
                    DateTime feb = new DateTime(y, 2, 1);
                    // In 2022, 1 February was a Tuesday, so the first Monday, 7 February, is used
                    // instead.
                    Add(l, feb.DayOfWeek == DayOfWeek.Friday ? feb : Nth(y, 2, DayOfWeek.Monday, 1), "St Brigid's Day");
                    Add(l, new DateTime(y, 3, 17), "St Patrick's Day");
                    Add(l, e.AddDays(1), "Easter Monday");
                    Add(l, Nth(y, 5, DayOfWeek.Monday, 1), "May bank holiday");
                    Add(l, Nth(y, 6, DayOfWeek.Monday, 1), "June bank holiday");
                    Add(l, Nth(y, 8, DayOfWeek.Monday, 1), "August bank holiday");
                    Add(l, Last(y, 10, DayOfWeek.Monday), "October bank holiday");
                    Add(l, new DateTime(y, 12, 25), "Christmas Day");
                    Add(l, new DateTime(y, 12, 26), "St Stephen's Day");
                    break;

                case "AU":
                    // New Year's Day and Australia Day move off a weekend.
                    Sub(l, new DateTime(y, 1, 1), "New Year's Day");
                    Sub(l, new DateTime(y, 1, 26), "Australia Day");
                    Add(l, e.AddDays(-2), "Good Friday");
                    Add(l, e.AddDays(-1), "Easter Saturday");
                    // Easter Sunday is a public holiday in some states.
                    Add(l, e, "Easter Sunday");
                    Add(l, e.AddDays(1), "Easter Monday");
                    Add(l, new DateTime(y, 4, 25), "Anzac Day");
                    Christmas(l, y);
                    break;

                case "DE":
                    Add(l, new DateTime(y, 1, 1), "New Year's Day");
                    Add(l, e.AddDays(-2), "Good Friday");
                    Add(l, e.AddDays(1), "Easter Monday");
                    Add(l, new DateTime(y, 5, 1), "Labour Day");
                    Add(l, e.AddDays(39), "Ascension Day");
                    Add(l, e.AddDays(50), "Whit Monday");
                    Add(l, new DateTime(y, 10, 3), "German Unity Day");
                    Add(l, new DateTime(y, 12, 25), "Christmas Day");
                    Add(l, new DateTime(y, 12, 26), "Second Day of Christmas");
                    break;

                case "FR":
                    Add(l, new DateTime(y, 1, 1), "New Year's Day");
                    Add(l, e.AddDays(1), "Easter Monday");
                    Add(l, new DateTime(y, 5, 1), "Labour Day");
                    Add(l, new DateTime(y, 5, 8), "Victory in Europe Day");
                    Add(l, e.AddDays(39), "Ascension Day");
                    Add(l, e.AddDays(50), "Whit Monday");
                    Add(l, new DateTime(y, 7, 14), "Bastille Day");
                    Add(l, new DateTime(y, 8, 15), "Assumption of Mary");
                    Add(l, new DateTime(y, 11, 1), "All Saints' Day");
                    Add(l, new DateTime(y, 11, 11), "Armistice Day");
                    Add(l, new DateTime(y, 12, 25), "Christmas Day");
                    break;

                case "NL":
                    Add(l, new DateTime(y, 1, 1), "New Year's Day");
                    Add(l, e.AddDays(-2), "Good Friday");
                    Add(l, e, "Easter Sunday");
                    Add(l, e.AddDays(1), "Easter Monday");
                    DateTime kd = new DateTime(y, 4, 27);
                    // When 27 April is a Sunday, King's Day moves back to Saturday the 26th.
                    Add(l, kd.DayOfWeek == DayOfWeek.Sunday ? kd.AddDays(-1) : kd, "King's Day");
                    Add(l, new DateTime(y, 5, 5), "Liberation Day");
                    Add(l, e.AddDays(39), "Ascension Day");
                    Add(l, e.AddDays(49), "Whit Sunday");
                    Add(l, e.AddDays(50), "Whit Monday");
                    Add(l, new DateTime(y, 12, 25), "Christmas Day");
                    Add(l, new DateTime(y, 12, 26), "Boxing Day");
                    break;

                case "ES":
                    Add(l, new DateTime(y, 1, 1), "New Year's Day");
                    Add(l, new DateTime(y, 1, 6), "Epiphany");
                    Add(l, e.AddDays(-2), "Good Friday");
                    Add(l, new DateTime(y, 5, 1), "Labour Day");
                    Add(l, new DateTime(y, 8, 15), "Assumption of Mary");
                    Add(l, new DateTime(y, 10, 12), "National Day of Spain");
                    Add(l, new DateTime(y, 11, 1), "All Saints' Day");
                    Add(l, new DateTime(y, 12, 6), "Constitution Day");
                    Add(l, new DateTime(y, 12, 8), "Immaculate Conception");
                    Add(l, new DateTime(y, 12, 25), "Christmas Day");
                    break;

                case "IT":
                    Add(l, new DateTime(y, 1, 1), "New Year's Day");
                    Add(l, new DateTime(y, 1, 6), "Epiphany");
                    Add(l, e, "Easter Sunday");
                    Add(l, e.AddDays(1), "Easter Monday");
                    Add(l, new DateTime(y, 4, 25), "Liberation Day");
                    Add(l, new DateTime(y, 5, 1), "Labour Day");
                    Add(l, new DateTime(y, 6, 2), "Republic Day");
                    Add(l, new DateTime(y, 8, 15), "Assumption of Mary");
                    Add(l, new DateTime(y, 11, 1), "All Saints' Day");
                    Add(l, new DateTime(y, 12, 8), "Immaculate Conception");
                    Add(l, new DateTime(y, 12, 25), "Christmas Day");
                    Add(l, new DateTime(y, 12, 26), "St Stephen's Day");
                    break;
            }
            return l;
        }

        // A year's holidays for a country.
        public static List<KeyValuePair<DateTime, string>> For(string code, int year)
        {
            List<KeyValuePair<DateTime, string>> all = new List<KeyValuePair<DateTime, string>>();
            HashSet<string> seen = new HashSet<string>();
            // A substitute day can fall in the next year, and one from the year before can land in this one.
            for (int y = year - 1; y <= year + 1; y++)
                foreach (KeyValuePair<DateTime, string> h in Raw(code, y))
                {
                    if (h.Key.Year != year) continue;
                    // The key is the date plus the name, so the same holiday from two source years
                    // is listed once, while two different names on one date are both kept.
                    if (seen.Add(h.Key.ToString("yyyyMMdd", Inv) + h.Value)) all.Add(h);
                }
            all.Sort(delegate(KeyValuePair<DateTime, string> a, KeyValuePair<DateTime, string> b)
            {
                int c = a.Key.CompareTo(b.Key);
                // Entries sort by date, and names on the same date sort by ordinal comparison, so
                // the order does not depend on culture.
                return c != 0 ? c : string.CompareOrdinal(a.Value, b.Value);
            });
            return all;
        }

        // A calendar of holidays for the years from..to, inclusive.
        public static string Ics(string code, int from, int to)
        {
            StringBuilder sb = new StringBuilder();
            // Lines are built directly with CRLF endings and are not folded.
            sb.Append("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//BelvaRia//Holidays//EN\r\nX-WR-CALNAME:")
              .Append(NameOf(code)).Append(" holidays\r\n");
            for (int y = from; y <= to; y++)
                foreach (KeyValuePair<DateTime, string> h in For(code, y))
                {
                    string d = h.Key.ToString("yyyyMMdd", Inv);
                    // The UID keeps only lowercase letters and digits of the name, so "New Year's
                    // Day" in the US on 1 January 2024 becomes
                    // holiday-US-20240101-newyearsday@belvaria.
                    string slug = new string(Array.FindAll(h.Value.ToLowerInvariant().ToCharArray(),
                        delegate(char ch) { return (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'); }));
                    sb.Append("BEGIN:VEVENT\r\nUID:holiday-").Append(code).Append('-').Append(d).Append('-').Append(slug)
                      .Append("@belvaria\r\nDTSTAMP:20200101T000000Z\r\n");
                    // All-day events: DTEND is the following day, since the end date is exclusive
                    // in iCalendar.
                    sb.Append("DTSTART;VALUE=DATE:").Append(d).Append("\r\nDTEND;VALUE=DATE:").Append(h.Key.AddDays(1).ToString("yyyyMMdd", Inv)).Append("\r\n");
                    // Commas are escaped because they are list separators in iCalendar text
                    // values. Events are marked transparent so they do not show as busy time.
                    sb.Append("SUMMARY:").Append(h.Value.Replace(",", "\\,")).Append("\r\nTRANSP:TRANSPARENT\r\nCATEGORIES:Holiday\r\nEND:VEVENT\r\n");
                }
            return sb.Append("END:VCALENDAR\r\n").ToString();
        }
    }
}
