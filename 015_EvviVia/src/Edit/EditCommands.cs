    /*
     * Turns a spoken utterance into an EditIntent. Clean strips speech padding, then Parse tries a
     * fixed sequence of regex families and returns the first that fits. Each family's object text
     * goes through ParseTarget, which resolves it to an EditTarget of kind That, All, Said, Range,
     * Unit or Phrase. ParseCount turns digits or number words into the counts used by targets and
     * numbered cycling. IsInline reruns Parse and applies stricter rules to decide whether an
     * utterance is clearly a command. The only shared state is a number-word table that is built
     * once and then only read.
     */
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    namespace EvviVia.Edit
    {
        // Pure command understanding: what does this spoken text ask for, and what is it
        // about? Here we only need to recognise the shape of a request and pull out the
        // named target. Families: edit operations (replace/delete/select/case/rewrite/fix),
        // cycling between matches, absolute movement, undo/redo.
        internal static class EditCommands
        {
            /// <summary>
            /// Shared by every pattern, so matching ignores letter case and uses culture-invariant
            /// rules.
            /// </summary>
            const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
            /// <summary>
            /// Unit alternation spliced into the target patterns; callers append "s?" outside the
            /// group, so "words" captures "word" and "chars" captures "char".
            /// </summary>
            const string Units = "character|char|letter|word|sentence|paragraph|line";

            /// <summary>
            /// Built once at type initialisation and only read afterwards.
            /// </summary>
            static readonly Dictionary<string, int> NumWords = MakeNumWords();

            /// <summary>
            /// Maps zero through nineteen to 0–19, twenty through ninety to 20–90, and vague
            /// quantities: "a", "an" and "single" to 1, "couple" and "a couple of" to 2, "few" to
            /// 3.
            /// </summary>
            static Dictionary<string, int> MakeNumWords()
            {
                var d = new Dictionary<string, int>();
                string[] small = { "zero","one","two","three","four","five","six","seven","eight","nine",
                    "ten","eleven","twelve","thirteen","fourteen","fifteen","sixteen","seventeen","eighteen","nineteen" };
                for (int i = 0; i < small.Length; i++) d[small[i]] = i;
                string[] tens = { "", "", "twenty","thirty","forty","fifty","sixty","seventy","eighty","ninety" };
                // Starting at index 2 skips the two placeholder slots, so only twenty through
                // ninety are added.
                for (int i = 2; i < tens.Length; i++) d[tens[i]] = i * 10;
                d["a"] = 1; d["an"] = 1; d["single"] = 1; d["couple"] = 2; d["a couple of"] = 2; d["few"] = 3;
                return d;
            }

            // "3" / "three" / "twenty two" -> 3/3/22. -1 if it isn't a count.
            public static int ParseCount(string s)
            {
                // Null becomes empty and ends at -1; hyphens become spaces so "twenty-two" takes
                // the two-word path below.
                s = (s ?? "").Trim().ToLowerInvariant().Replace("-", " ");
                // Only one or two digits are accepted, so the digit range is 0–99 and "100" falls
                // through to -1.
                if (Regex.IsMatch(s, @"^\d{1,2}$") && int.TryParse(s, out int n)) return n;
                if (NumWords.TryGetValue(s, out n)) return n;
                var parts = s.Split(' ');
                // A compound needs a round tens value of 20–90 followed by a unit of 1–9: "twenty
                // two" gives 20+2=22, while "twenty zero" or "ten five" give -1.
                if (parts.Length == 2 && NumWords.TryGetValue(parts[0], out int tensV)
                    && NumWords.TryGetValue(parts[1], out int unitV) && tensV >= 20 && tensV % 10 == 0 && unitV >= 1 && unitV <= 9)
                    return tensV + unitV;
                return -1;
            }

            /// <summary>
            /// A failure carries only its reason; the other fields keep their defaults.
            /// </summary>
            static EditIntent Fail(string why) => new EditIntent { Ok = false, Error = why };
            /// <summary>
            /// Every successful intent is built here; unused text, position and location default to
            /// empty strings, not null.
            /// </summary>
            static EditIntent Make(string op, EditTarget t, string text = "", string pos = "", string where = "")
                => new EditIntent { Ok = true, Op = op, Target = t, Text = text, Position = pos, Where = where };

            // Strip the speech padding around a command: punctuation the engine adds,
            // "okay/now/then" leaders, and trailing "please/thanks".
            public static string Clean(string s)
            {
                // Curly apostrophes are normalised first so later patterns such as "that's wrong"
                // match either form.
                s = (s ?? "").Replace('’', '\'').Trim();
                s = Regex.Replace(s, @"^[\s""'(]+|[\s""')]+$", "");
                // Runs after quote stripping and before the "please/thanks" rule, so "delete that,
                // please." loses both the period and the suffix.
                s = Regex.Replace(s, @"[.!?,;:]+$", "");
                // One leader is removed per call: "okay then delete that" becomes "then delete
                // that".
                s = Regex.Replace(s, @"^(?:please|okay|ok|hey|now|and then|then)[ ,]+", "", O);
                s = Regex.Replace(s, @"[ ,]+(?:please|thanks|thank you)$", "", O);
                // Collapses the double spaces left by the removals above.
                s = Regex.Replace(s, @"\s{2,}", " ");
                return s.Trim();
            }

            // Is the utterance obviously an edit request rather than dictation?
            public static bool IsInline(string utterance)
            {
                // A full parse runs first; each op then has its own stricter test, so a valid
                // intent can still count as not inline.
                var i = Parse(utterance);
                if (!i.Ok) return false;
                switch (i.Op)
                {
                    case "undo": case "redo":
                        // Parse also accepts "undo", "undo it" and "undo the last edit", but only
                        // the exact forms "undo that" and "redo that" count as inline here.
                        return Regex.IsMatch(Clean(utterance),
                            @"^(?:undo|redo) that$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    // Only start/end movement has no target; "move before X" carries one and
                    // returns false.
                    case "go": return i.Target == null;
                    case "copy": case "select":
                    case "delete": case "cut":
                        if (i.Target == null) return false;
                        // That targets are always inline and All only for select. Of the Unit
                        // targets, all but single characters are inline; phrases, ranges and Said
                        // targets return false.
                        if (i.Target.Kind == TargetKind.That) return true;
                        if (i.Target.Kind == TargetKind.All) return i.Op == "select";
                        return i.Target.Kind == TargetKind.Unit && i.Target.Unit != "character";
                    // Replace, ai, case and cycle intents never count as inline.
                    default: return false;
                }
            }

            // ------------ parsing ------------

            public static EditIntent Parse(string utterance)
            {
                // Cleaning happens once here; every pattern below sees the cleaned text.
                string t = Clean(utterance);
                if (t == "") return Fail("nothing was said");
                Match m;

                // Families are tried in this fixed order and the first match returns, so earlier
                // patterns shadow later ones.
                if ((m = Regex.Match(t, @"^(undo|redo)(?: that| this| it| the last (?:edit|change))?$", O)).Success)
                    return Make(m.Groups[1].Value.ToLowerInvariant(), null);
                // Spoken retractions are treated as a plain undo.
                if (Regex.IsMatch(t, @"^(?:that was wrong|that is wrong|that's wrong|take that back)$", O))
                    return Make("undo", null);

                // Cycling between matches / list items.
                if ((m = Regex.Match(t, @"^(next|previous|another|the other)(?: one| match| occurrence| result)?$", O)).Success)
                    return Make("cycle", null, "", m.Groups[1].Value.ToLowerInvariant() == "previous" ? "previous" : "next");
                // The cycle intent carries the number as text and sets Position to "number". If
                // the count doesn't parse, control falls through: "go to the end" matches here
                // with "the end", ParseCount gives -1, and the movement pattern below takes it.
                if ((m = Regex.Match(t, @"^(?:number|(?:choose|pick|take|go to)(?: number)?|select number) (.+)$", O)).Success
                    || (m = Regex.Match(t, @"^(?:the )?(first|second|third|fourth|fifth|sixth|seventh|eighth|ninth|tenth) one$", O)).Success)
                {
                    var word = m.Groups[1].Value.ToLowerInvariant();
                    var ords = new[] { "first", "second", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth", "tenth" };
                    // Ordinals first to tenth give 1–10; anything else goes through ParseCount, so
                    // "number zero" yields 0 and falls through.
                    int n = Array.IndexOf(ords, word) >= 0 ? Array.IndexOf(ords, word) + 1 : ParseCount(word);
                    if (n >= 1) return Make("cycle", null, n.ToString(), "number");
                }

                // Absolute cursor movement: the start / end of the whole document or a unit.
                if ((m = Regex.Match(t, @"^(?:go|move|jump)(?: to)?(?: the)? (start|end|beginning|top|bottom)(?: of(?: the)?(?: (line|paragraph|sentence|document|text|page))?)?$", O)).Success)
                {
                    // Position gets the endpoint and Where the scope: "jump to the bottom of the
                    // paragraph" gives ("end", "paragraph").
                    string ep = m.Groups[1].Value.ToLowerInvariant();
                    var scope2 = m.Groups[2].Value.ToLowerInvariant();
                    if (ep == "beginning" || ep == "top") ep = "start"; else if (ep == "bottom") ep = "end";
                    // "text", "page" or no scope at all all mean the whole document.
                    if (scope2 == "text" || scope2 == "page") scope2 = "document";
                    if (scope2 == "") scope2 = "document";
                    return Make("go", null, "", ep, scope2);
                }
                // "move before X" / "move after X" / "put the cursor before X".
                if ((m = Regex.Match(t, @"^(?:go|move|jump|insert|put (?:the )?(?:cursor|caret)|place (?:the )?(?:cursor|caret)|cursor|caret)(?: to| at)? (before|after) (.+)$", O)).Success)
                {
                    // Position holds "before" or "after": "put the cursor after the word receive"
                    // gives a Phrase target "receive".
                    var tg = ParseTarget(m.Groups[2].Value);
                    if (tg == null) return Fail("no target after " + m.Groups[1].Value.ToLowerInvariant());
                    return Make("go", tg, "", m.Groups[1].Value.ToLowerInvariant());
                }

                // Replacement: "replace X with Y", "change X to Y", "swap X with Y".
                if ((m = Regex.Match(t, @"^(?:(?:replace|swap) (.+?) with|change (.+?) (?:to|with)) (.+)$", O)).Success)
                {
                    // Group 1 is filled by replace/swap and group 2 by change. The lazy capture
                    // stops at the first connector, so "replace colour with color" gives target
                    // "colour" and text "color".
                    var tg = ParseTarget(m.Groups[1].Success && m.Groups[1].Value != "" ? m.Groups[1].Value : m.Groups[2].Value);
                    string rep = m.Groups[3].Value.Trim();
                    // Fails when either the target or the replacement is missing.
                    if (tg == null || rep == "") return Fail("replace what with what?");
                    return Make("replace", tg, rep);
                }

                // Structured transforms with a target up front but no literal replacement:
                // "make X more formal", "shorten X", "fix X", "polish ...", "summarise ...".
                if ((m = Regex.Match(t, @"^(?:make|rewrite|rephrase|reword) (.+?) (?:a bit |a little |much |even )?(?:more )?(formal|professional|casual|friendly|friendlier|shorter|concise|longer|polite|politer|clearer|simpler)$", O)).Success)
                {
                    // The target is the text between the verb and the tone word, with intensifiers
                    // and "more" skipped: "make that a bit more formal" targets "that".
                    var tg = ParseTarget(m.Groups[1].Value);
                    if (tg == null) return Fail("make what?");
                    string tone = m.Groups[2].Value.ToLowerInvariant();
                    // Tones fold into an instruction: formal/professional → formal,
                    // casual/friendly/friendlier → casual, shorter/concise → shorten, clearer →
                    // polish. The rest (longer, polite, politer, simpler) become "make it …
                    // >replace", e.g. politer → "make it more polite >replace".
                    string inst = tone == "formal" || tone == "professional" ? "formal"
                        : tone == "casual" || tone == "friendly" || tone == "friendlier" ? "casual"
                        : tone == "shorter" || tone == "concise" ? "shorten"
                        : tone == "clearer" ? "polish" : ("make it " + (tone == "politer" ? "more polite" : tone) + " >replace");
                    return Make("ai", tg, inst);
                }
                // Proofread maps to fix and both spellings of summarise map to "summarize"; fix,
                // polish and shorten pass through unchanged.
                if ((m = Regex.Match(t, @"^(fix|polish|proofread|shorten|summari[sz]e) (.+)$", O)).Success)
                {
                    var tg = ParseTarget(m.Groups[2].Value);
                    if (tg == null) return Fail("no target after " + m.Groups[1].Value.ToLowerInvariant());
                    string verb = m.Groups[1].Value.ToLowerInvariant();
                    return Make("ai", tg, verb == "proofread" ? "fix" : (verb.StartsWith("summari") ? "summarize" : verb));
                }

                // Case: "capitalise X", "make that uppercase", "lower case X", "title case X", "all caps X".
                if ((m = Regex.Match(t, @"^make (?:that|it|this) (uppercase|lowercase|upper case|lower case|all caps|title case|capitali[sz]ed)$", O)).Success)
                    return Make("case", new EditTarget { Kind = TargetKind.That }, CaseMode(m.Groups[1].Value));
                // "upper ?case" accepts both "uppercase" and "upper case"; a bare case verb with
                // no object applies to a That target.
                if ((m = Regex.Match(t, @"^(capitali[sz]e|upper ?case|lower ?case|all caps|title case)(?: (.+))?$", O)).Success)
                {
                    string rest = m.Groups[2].Value;
                    var tg = rest == "" ? new EditTarget { Kind = TargetKind.That } : ParseTarget(rest);
                    if (tg == null) return Fail("capitalise what?");
                    return Make("case", tg, CaseMode(m.Groups[1].Value));
                }

                // Plain selection / removal / copy of a named target.
                if ((m = Regex.Match(t, @"^(select|highlight|correct|delete|remove|erase|copy|cut) (.+)$", O)).Success)
                {
                    // Highlight folds into select, and remove and erase into delete; correct,
                    // copy, cut, select and delete keep their own names.
                    string verb = m.Groups[1].Value.ToLowerInvariant();
                    string kind = verb == "highlight" ? "select" : (verb == "remove" || verb == "erase" ? "delete" : verb);
                    var tg = ParseTarget(m.Groups[2].Value);
                    if (tg == null) return Fail("no target after " + verb);
                    return Make(kind, tg);
                }

                // Reached only when no family matched or a numbered pick failed to parse.
                return Fail("not an edit command");
            }

            // ------------ targets ------------

            // "previous sentence", "the word receive", "from error through apology".
            public static EditTarget ParseTarget(string s)
            {
                // Target kinds are tried from most specific to least, and the last step accepts
                // any non-empty text as a phrase. The result is null only when nothing is left.
                s = (s ?? "").Trim();
                // Trailing "please" rides along.
                s = Regex.Replace(s, @"[ ,]+(?:please|thanks)$", "", O);
                // Null lets every caller in Parse report its own failure message.
                if (s == "") return null;
                if (Regex.IsMatch(s, @"^(?:that|this|it|the selection|the selected text|selection)$", O))
                    return new EditTarget { Kind = TargetKind.That };
                if (Regex.IsMatch(s, @"^(?:all|everything|all text|all of it|the whole (?:document|text|thing)|the entire (?:document|text)|the document)$", O))
                    return new EditTarget { Kind = TargetKind.All };
                // The last dictation as a whole.
                if (Regex.IsMatch(s, @"^(?:what i (?:just )?(?:said|dictated)|the last thing i (?:said|dictated)|the last dictation|my last dictation)$", O))
                    return new EditTarget { Kind = TargetKind.Said, Count = 0 };

                // Range: "from error through apology".
                var m = Regex.Match(s, @"^from (.+?) (?:through|thru|to|until|up to) (.+)$", O);
                // Both ends must be non-empty. The lazy first capture splits at the first
                // connector: "from error through apology" gives Phrase "error", To "apology".
                if (m.Success && m.Groups[1].Value.Trim() != "" && m.Groups[2].Value.Trim() != "")
                    return new EditTarget { Kind = TargetKind.Range, Phrase = CleanPhrase(m.Groups[1].Value), To = CleanPhrase(m.Groups[2].Value) };

                // Said + unit: "the last few words I said", "previous 2 sentences I dictated".
                if ((m = Regex.Match(s, @"^(?:the )?(?:last|previous) (?:(\d{1,2}|[a-z]+(?: [a-z]+)?) )?(" + Units + @")s? i (?:just )?(?:said|dictated)$", O)).Success)
                {
                    int said = m.Groups[1].Value == "" ? 1 : ParseCount(m.Groups[1].Value);
                    if (said >= 1) return new EditTarget { Kind = TargetKind.Said, Count = said, Unit = NormUnit(m.Groups[2].Value) };
                }

                // Structural: "previous sentence", "current word", "next paragraph", "the last sentence".
                if ((m = Regex.Match(s, @"^(?:the )?(previous|last|next|this|current)(?: (\d{1,2}|[a-z]+(?: [a-z]+)?))? (" + Units + @")s?$", O)).Success)
                {
                    string sc = m.Groups[1].Value.ToLowerInvariant();
                    if (sc == "last") sc = "previous";
                    if (sc == "this") sc = "current";
                    int count = m.Groups[2].Value == "" ? 1 : ParseCount(m.Groups[2].Value);
                    // "current" is accepted only without a count. "next 3 words" gives Scope
                    // "next", Count 3, Unit "word", while "current two words" falls through to the
                    // later patterns.
                    if (count >= 1 && (sc != "current" || m.Groups[2].Value == ""))
                        return new EditTarget { Kind = TargetKind.Unit, Scope = sc, Count = count, Unit = NormUnit(m.Groups[3].Value) };
                }

                // Ordinal: "second sentence", "first word", "fourth line".
                if ((m = Regex.Match(s, @"^(?:the )?(first|second|third|fourth|fifth|sixth|seventh|eighth|ninth|tenth) (" + Units + @")$", O)).Success)
                {
                    var ords = new[] { "first", "second", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth", "tenth" };
                    // Only the singular unit is accepted; Scope "nth" with Count 1–10.
                    return new EditTarget { Kind = TargetKind.Unit, Scope = "nth", Count = Array.IndexOf(ords, m.Groups[1].Value.ToLowerInvariant()) + 1, Unit = NormUnit(m.Groups[2].Value) };
                }

                // Bare phrase with a direction cue: "next error", "previous colour thank you".
                if ((m = Regex.Match(s, @"^(previous|last|next) (.+)$", O)).Success)
                {
                    // Plain units were caught above, so this handles phrases such as "next error",
                    // which gives Phrase "error" with Scope "next". "last" folds into "previous".
                    string ph0 = CleanPhrase(m.Groups[2].Value);
                    if (ph0 != "") return new EditTarget { Kind = TargetKind.Phrase, Scope = m.Groups[1].Value.ToLowerInvariant() == "next" ? "next" : "previous", Phrase = ph0 };
                }

                // Anything else is taken at face value as the thing to look for: "colour", "error".
                string ph = CleanPhrase(s);
                // Plain phrases carry no scope.
                return ph == "" ? null : new EditTarget { Kind = TargetKind.Phrase, Phrase = ph };
            }

            /// <summary>
            /// Removes one introducer such as "the word" or "sentence containing", so "the word
            /// receive" becomes "receive"; a bare "the" before another word is kept.
            /// </summary>
            static string CleanPhrase(string p)
            {
                p = (p ?? "").Trim();
                // Drop leading articles the speaker uses to introduce a term.
                p = Regex.Replace(p, @"^(?:the )?(?:word|words|phrase|text|sentence containing|sentence with) ", "", O);
                return p.Trim();
            }

            static string CaseMode(string verb)
            {
                verb = verb.ToLowerInvariant();
                // "capital" is checked first so "capitalised" gives caps. "uppercase", "upper
                // case" and "all caps" reach the final upper branch.
                if (verb.Contains("capital")) return "caps";
                if (verb.Contains("title")) return "title";
                if (verb.Contains("lower")) return "lower";
                return "upper";
            }

            static string NormUnit(string u)
            {
                u = u.ToLowerInvariant();
                // Folds "char" and "letter" into "character" so IsInline's character test sees one
                // name.
                return u == "char" || u == "letter" ? "character" : u;
            }
        }
    }
