/*
 * Handles only "mag.rule" events and ignores every other event. It looks up a profile for the
 * event's exe and title in the rules text sent with the event. It then posts "mag.ruler" with the
 * same id, so the requester can pair the reply with its request.
 */
using System;
using System.Collections.Generic;

namespace EvviVia.Mag
{
    /// <summary>
    /// Answers the magnifier's request for a window's profile from the rules
    /// it sends along.
    /// </summary>
    sealed class MagModule : IProModule, IProEvents
    {
        ProContext ctx;
        public string Id { get { return "magnifier"; } }

        public void Start(ProContext c)
        {
            ctx = c;
            Log.Line("magnifier module started");
        }
        public void Stop() { }

        public bool OnEvent(string name, Dictionary<string, object> v)
        {
            if (name != "mag.rule") return false;
            long id = Json.Int(v, "id");
            string prof = "";
            // If matching throws, the error is logged and prof stays empty, so a reply with an
            // empty profile is still posted.
            try { prof = MagRules.Match(Json.Str(v, "rules"), Json.Str(v, "exe"), Json.Str(v, "title")); }
            catch (Exception e) { Log.Line("mag.rule failed: " + e.GetType().Name); }
            ctx.Core.Post("mag.ruler", Json.Obj("id", id, "prof", prof));
            return true;
        }
    }
}
