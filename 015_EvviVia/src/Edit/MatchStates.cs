    /*
     * Holds the results of match resolution. Span is a start/length pair with an end of Start+Len;
     * MatchResult collects spans, a fuzzy flag and error text. Ok is true only with empty error
     * and at least one span.
     */
    using System.Collections.Generic;

    namespace EvviVia.Edit
    {
        // Result types for match resolution.
        internal struct Span
        {
            public int Start, Len;
            public Span(int s, int l) { Start = s; Len = l; }
            /// <summary>
            /// End is one past the last character: Start 4, Len 3 gives 7.
            /// </summary>
            public int End { get { return Start + Len; } }
        }

        internal sealed class MatchResult
        {
            public List<Span> Spans = new List<Span>();
            public bool Fuzzy;
            public string Error = "";
            public bool Ok { get { return Error == "" && Spans.Count > 0; } }
        }
    }
