using System;
using System.Globalization;
using System.Text;

namespace PriraRa
{
    /// <summary>
    /// agenda.json: what is coming up, for other programs that only read. It is written after every
    /// change (PimStore.Refresh) and holds this week's events and the open to-dos that are due.
    /// </summary>
    public static class PimSnap
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static string St(DateTime d, bool dateOnly) { return d.ToString(dateOnly ? "yyyyMMdd" : "yyyyMMdd'T'HHmmss", Inv); }

        public static void Write()
        {
            DateTime now = PimStore.Clock(), from = now.Date, to = from.AddDays(7);
            StringBuilder sb = new StringBuilder("{\"made\":" + PimCli.J(St(now, false)) + ",\"from\":" + PimCli.J(St(from, true)) +
                ",\"to\":" + PimCli.J(St(to, true)) + ",\"events\":[");
            int n = 0;
            foreach (PimOcc o in PimEvents.Range(from, to, true, ""))
                sb.Append(n++ > 0 ? "," : "").Append("{\"id\":").Append(PimCli.J(o.Uid)).Append(",\"rid\":").Append(PimCli.J(o.Rid))
                  .Append(",\"cal\":").Append(PimCli.J(o.Cal)).Append(",\"title\":").Append(PimCli.J(o.Title))
                  .Append(",\"start\":").Append(PimCli.J(St(o.Start, o.AllDay))).Append(",\"end\":").Append(PimCli.J(St(o.End, o.AllDay)))
                  .Append(",\"allDay\":").Append(o.AllDay ? 1 : 0).Append(",\"loc\":").Append(PimCli.J(o.Location)).Append("}");
            sb.Append("],\"todos\":[");
            n = 0;
            foreach (Reminder r in PimStore.All())
            {
                if (!r.Open || !r.HasDue || r.Due >= to) continue;
                sb.Append(n++ > 0 ? "," : "").Append("{\"id\":").Append(PimCli.J(r.Uid)).Append(",\"cal\":").Append(PimCli.J(r.Calendar))
                  .Append(",\"title\":").Append(PimCli.J(r.Title)).Append(",\"due\":").Append(PimCli.J(St(r.Due, r.DueDateOnly)))
                  .Append(",\"dateOnly\":").Append(r.DueDateOnly ? 1 : 0).Append(",\"priority\":").Append(r.Priority).Append("}");
            }
            PimStore.WriteAtomic(PimStore.AgendaFile, sb.Append("]}").ToString());
        }
    }
}
