/*
 * Turns a comma-separated option string into a profile: bare keys switch flags on, "key=value"
 * items set the paste chord or one of four three-state switches, and keys with no matching case
 * are skipped without error.
 */
using System;

namespace EvviVia.Dictation
{
    internal sealed class DictProfile
    {
        public string PasteChord = "^v";
        public bool NoSpace, NoDot, LowerFirst, ShiftEnter, Enter, NoLive;
        /// <summary>
        /// Each stays -1 unless its key appears; then "0" or "off" gives 0 and any other value,
        /// even none, gives 1, so "fillers=off,polish" sets Fillers 0 and Polish 1.
        /// </summary>
        public int Fillers = -1, Spoken = -1, Punct = -1, Polish = -1;
        public string Name = "";
        public static DictProfile Parse(string s)
        {
            DictProfile p = new DictProfile();
            // A null string parses like an empty one, leaving every default.
            foreach (string raw in (s ?? "").Split(','))
            {
                string t = Rx.Trim(raw), v = "";
                int e = t.IndexOf('=');
                if (e >= 0) { v = Rx.Trim(t.Substring(e + 1)); t = Rx.Trim(t.Substring(0, e)); }
                switch (Rx.Lower(t))
                {
                    case "nospace": p.NoSpace = true; break;
                    case "nodot": p.NoDot = true; break;
                    case "lowerfirst": p.LowerFirst = true; break;
                    case "shiftenter": p.ShiftEnter = true; break;
                    case "enter": p.Enter = true; break;
                    case "nolive": p.NoLive = true; break;
                    case "pastechord": if (v != "") p.PasteChord = v; break;
                    case "fillers": p.Fillers = (v == "0" || Rx.Lower(v) == "off") ? 0 : 1; break;
                    case "spoken": p.Spoken = (v == "0" || Rx.Lower(v) == "off") ? 0 : 1; break;
                    case "punct": p.Punct = (v == "0" || Rx.Lower(v) == "off") ? 0 : 1; break;
                    case "polish": p.Polish = (v == "0" || Rx.Lower(v) == "off") ? 0 : 1; break;
                }
            }
            return p;
        }
    }
}
