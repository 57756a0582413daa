/*
 * Handles two events from the core. "edit.parse" only parses an utterance and posts "edit.parser"
 * with the parser's ok flag and operation. "edit.plan" parses the utterance, plans it against the
 * posted field text and selection through EditSim.Plan, and posts the plan as "edit.planr". Both
 * replies echo the request id. Start must have stored the context before any event is handled.
 */
using System;
using System.Collections.Generic;

namespace EvviVia.Edit
{
    // Edit-mode requests: parse an utterance, or plan an edit against the
    // text of a field and post the plan back.
    internal sealed class EditModule : IProModule, IProEvents
    {
        private ProContext ctx;
        public string Id { get { return "edit"; } }

        public void Start(ProContext c) { ctx = c; Log.Line("edit module started"); }
        public void Stop() { }

        public bool OnEvent(string name, Dictionary<string, object> v)
        {
            if (name == "edit.parse")
            {
                EditIntent it = EditCommands.Parse(Json.Str(v, "utterance", ""));
                ctx.Core.Post("edit.parser", Json.Obj(
                    "id", Json.Int(v, "id", 0), "ok", it.Ok ? 1 : 0, "op", it.Op));
                return true;
            }
            // Event names other than these two are left unhandled, and the method returns false.
            if (name != "edit.plan") return false;
            long id = Json.Int(v, "id", 0);
            try
            {
                EditIntent it = EditCommands.Parse(Json.Str(v, "utterance", ""));
                EditPlan p = EditSim.Plan(
                    Json.Str(v, "text", ""),
                    (int)Json.Int(v, "selStart", 0), (int)Json.Int(v, "selLen", 0),
                    it, (int)Json.Int(v, "said", 0), (int)Json.Int(v, "pick", 0));
                // The candidate spans are flattened to "start:len" pairs joined by semicolons. For
                // example, matches of length 3 at 4 and 20 give "4:3;20:3".
                var others = new System.Text.StringBuilder();
                foreach (Span o in p.Others)
                {
                    if (others.Length > 0) others.Append(';');
                    others.Append(o.Start).Append(':').Append(o.Len);
                }
                ctx.Core.Post("edit.planr", Json.Obj(
                    "id", id, "ok", p.Ok ? 1 : 0, "err", p.Ok ? "" : p.Error,
                    "op", p.Op, "selStart", p.SelStart, "selLen", p.SelLen,
                    "after", p.After, "type", p.TypeText,
                    "matches", p.Matches, "pick", p.Pick,
                    "fuzzy", p.Fuzzy ? 1 : 0, "spans", others.ToString()));
            }
            catch (Exception ex)
            {
                // An exception still produces an "edit.planr" reply with the same keys and ok 0,
                // so every plan request gets an answer for its id.
                Log.Line("edit.plan failed: " + ex.GetType().Name);
                ctx.Core.Post("edit.planr", Json.Obj("id", id, "ok", 0,
                    "err", "the edit parser failed", "op", "", "selStart", 0, "selLen", 0,
                    "after", "", "type", "", "matches", 0, "pick", 0, "fuzzy", 0, "spans", ""));
            }
            return true;
        }
    }
}
