/*
 * Turns a parsed edit intent into an EditPlan: the span to select in a field's text, plus the
 * action that follows. Apply carries a plan out on a copy of the string, so edits can be checked
 * without a live field. Plan clamps the selection and answers undo, redo, cycle and target-less
 * "go" without phrase matching. Every other intent goes to EditMatch.Resolve for candidate spans,
 * and one of them is picked. Run chains Plan and Apply, while Mark and Unmark convert text plus
 * selection to and from a one-line picture, so test cases can be written as marked strings.
 */
using System;
using System.Collections.Generic;

namespace EvviVia.Edit
{
    // What an edit will do: the span to select, and what follows the selection.
    internal sealed class EditPlan
    {
        /// <summary>
        /// When Ok is false, Fail has set only Op and Error, and the selection fields stay zero.
        /// </summary>
        public bool Ok;
        public int SelStart, SelLen;
        /// <summary>
        /// Matches counts all candidate spans, and Pick is the zero-based index of the chosen one.
        /// </summary>
        public int Matches, Pick;
        public bool Fuzzy;
        public string Error = "";
        public string Op = "";
        public string After = "";     // "", copy, cut, delete, type, ai
        public string TypeText = "";
        /// <summary>
        /// Holds every candidate span, the picked one included, in the order Resolve returned them.
        /// </summary>
        public List<Span> Others = new List<Span>();
    }

    // The text and selection after a plan has been applied.
    internal sealed class EditResult
    {
        public bool Ok;
        public int SelStart, SelLen;
        public int Matches;
        public bool Fuzzy;
        public string Message = "";
        public string Text = "";
    }

    // Plans an edit against a field's text, and applies it to a copy of
    // that text for testing.
    internal static class EditSim
    {
        private static EditPlan Fail(string op, string why)
        {
            return new EditPlan { Ok = false, Op = op, Error = why };
        }

        public static EditPlan Plan(string text, int selStart, int selLen, EditIntent it, int saidLen = 0, int pick = 0)
        {
            text = text ?? "";
            // Clamping keeps the selection inside the text. For example, selStart 50 with selLen
            // 10 on a 20-character text becomes 20 and 0.
            selStart = Math.Max(0, Math.Min(text.Length, selStart));
            selLen = Math.Max(0, Math.Min(text.Length - selStart, selLen));
            if (!it.Ok) return Fail("", it.Error);
            if (it.Op == "undo" || it.Op == "redo")
                return new EditPlan { Ok = true, Op = it.Op, SelStart = selStart, SelLen = selLen };
            // A cycle plan carries the intent's position in After and its text in TypeText, and
            // leaves the selection unchanged.
            if (it.Op == "cycle")
                return new EditPlan { Ok = true, Op = "cycle", After = it.Position, TypeText = it.Text,
                    SelStart = selStart, SelLen = selLen };

            // "go to the start of the paragraph", "go to the end of the document"
            if (it.Op == "go" && it.Target == null)
            {
                int at;
                // For the document, the caret goes to 0 or to the text length. Any other place is
                // resolved as the current unit around the cursor, and that unit's start or end is
                // used.
                if (it.Where == "document")
                    at = it.Position == "start" ? 0 : text.Length;
                else
                {
                    MatchResult unit = EditMatch.Resolve(text, selStart, selLen,
                        new EditTarget { Kind = TargetKind.Unit, Scope = "current", Count = 1, Unit = it.Where }, 0);
                    if (!unit.Ok) return Fail(it.Op, unit.Error);
                    at = it.Position == "start" ? unit.Spans[0].Start : unit.Spans[0].End;
                }
                return new EditPlan { Ok = true, Op = "go", SelStart = at, SelLen = 0, Matches = 1 };
            }

            MatchResult m = EditMatch.Resolve(text, selStart, selLen, it.Target, saidLen);
            if (!m.Ok) return Fail(it.Op, m.Error);
            // A pick outside the list of matches falls back to the first span.
            if (pick < 0 || pick >= m.Spans.Count) pick = 0;
            Span s = m.Spans[pick];
            var p = new EditPlan { Ok = true, Op = it.Op, SelStart = s.Start, SelLen = s.Len,
                Matches = m.Spans.Count, Pick = pick, Fuzzy = m.Fuzzy };
            p.Others.AddRange(m.Spans);

            switch (it.Op)
            {
                case "select":
                case "correct":
                    break;
                case "copy":
                    p.After = "copy";
                    break;
                case "cut":
                    p.After = "cut";
                    break;
                case "go":
                    // "before" puts the caret at the match start; any other position puts it at
                    // the match end, with nothing selected.
                    p.SelStart = it.Position == "before" ? s.Start : s.End;
                    p.SelLen = 0;
                    break;
                case "delete":
                {
                    p.After = "delete";
                    // take one neighbouring space along, so no double space
                    // or space before punctuation is left behind
                    int a = s.Start, b = s.End;
                    // Deleting "big" (2..5) in "a big dog" takes the following space as well,
                    // removing "big " and leaving "a dog". In "a big, dog" the comma follows the
                    // word, so the preceding space goes instead, removing " big" and leaving "a,
                    // dog".
                    bool spaceBefore = a > 0 && text[a - 1] == ' ';
                    bool spaceAfter = b < text.Length && text[b] == ' ';
                    if ((spaceBefore || a == 0) && spaceAfter) b++;
                    else if (spaceBefore && b < text.Length && ",.;:!?".IndexOf(text[b]) >= 0) a--;
                    p.SelStart = a;
                    p.SelLen = b - a;
                    break;
                }
                case "replace":
                    p.After = "type";
                    p.TypeText = it.Text;
                    break;
                case "ai":
                    p.After = "ai";
                    p.TypeText = it.Text;
                    break;
                case "case":
                    p.After = "type";
                    // The replacement is computed here from the matched text and the intent's
                    // text, so a case change is then typed like a replace.
                    p.TypeText = Dictation.DictText.Transform(text.Substring(s.Start, s.Len), it.Text);
                    break;
                default:
                    // An unknown operation fails even though a span was found.
                    return Fail(it.Op, "unknown operation " + it.Op);
            }
            return p;
        }

        /// <summary>
        /// Only delete, cut and type change the text. Select, copy, go, ai and any other After
        /// value return the text unchanged with the planned selection.
        /// </summary>
        public static EditResult Apply(string text, EditPlan p)
        {
            var r = new EditResult { Ok = p.Ok, Message = p.Error, Text = text, SelStart = p.SelStart,
                SelLen = p.SelLen, Matches = p.Matches, Fuzzy = p.Fuzzy };
            if (!p.Ok) return r;
            if (p.Op == "undo" || p.Op == "redo")
            {
                r.Message = p.Op + " is done by the program itself";
                return r;
            }
            // Relies on p.SelStart and p.SelLen lying within this text, as Plan clamped them
            // against it.
            string before = text.Substring(0, p.SelStart);
            string after = text.Substring(p.SelStart + p.SelLen);
            if (p.After == "delete" || p.After == "cut")
            {
                r.Text = before + after;
                r.SelLen = 0;
            }
            else if (p.After == "type")
            {
                // The caret lands just past the inserted text. For example, replacing 2..5 with
                // "cat" leaves it at 5.
                r.Text = before + p.TypeText + after;
                r.SelStart = before.Length + p.TypeText.Length;
                r.SelLen = 0;
            }
            return r;
        }

        public static EditResult Run(string text, int selStart, int selLen, EditIntent it, int saidLen = 0, int pick = 0)
        {
            text = text ?? "";
            return Apply(text, Plan(text, selStart, selLen, it, saidLen, pick));
        }

        // one-line picture of text and selection: ^ is the caret, @@ .. @@
        // surrounds a selection, line breaks are written as \n
        public static string Mark(string text, int selStart, int selLen)
        {
            // The end marker goes in first, so selStart still points at the same place when the
            // start marker is inserted. Carriage returns are dropped, so a round trip through
            // Unmark yields bare \n breaks.
            return (selLen == 0
                    ? text.Insert(selStart, "^")
                    : text.Insert(selStart + selLen, "@@").Insert(selStart, "@@"))
                .Replace("\r", "").Replace("\n", "\\n");
        }

        public static string Unmark(string marked, out int selStart, out int selLen)
        {
            marked = marked.Replace("\\n", "\n");
            int a = marked.IndexOf("@@");
            if (a >= 0)
            {
                int b = marked.IndexOf("@@", a + 2);
                if (b > a)
                {
                    selStart = a;
                    selLen = b - a - 2;
                    return marked.Substring(0, a) + marked.Substring(a + 2, b - a - 2) + marked.Substring(b + 2);
                }
            }
            int caret = marked.IndexOf('^');
            if (caret >= 0)
            {
                selStart = caret;
                selLen = 0;
                return marked.Remove(caret, 1);
            }
            selStart = marked.Length;
            selLen = 0;
            return marked;
        }
    }
}
