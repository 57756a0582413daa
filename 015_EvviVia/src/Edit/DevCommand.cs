/*
 * Holds the result of parsing one editing command, with an optional target, and prints it as a
 * single line of text. An intent that failed to parse prints only its error. Otherwise the
 * operation is printed first, and each remaining field is appended only when it is set. The target
 * prints in a form chosen by its kind.
 */
using System;
using System.Text;

namespace EvviVia.Edit
{
    /// <summary>
    /// A parsed editing command.
    /// </summary>
    internal sealed class EditIntent
    {
        /// <summary>
        /// When Ok is false, ToString prints only Error, so any other fields are ignored.
        /// </summary>
        public bool Ok;
        public string Error = "";
        public string Op = "";
        public string Text = "";
        public string Position = "";
        public string Where = "";
        /// <summary>
        /// May be null, and ToString leaves the target part out in that case.
        /// </summary>
        public EditTarget Target;

        public override string ToString()
        {
            if (!Ok) return "err " + Error;
            var sb = new StringBuilder("op=" + Op);
            // For example, Op="insert", Position="after" and Text="hi" give: op=insert | pos=after
            // | text="hi".
            if (Position != "") sb.Append(" | pos=").Append(Position);
            if (Where != "") sb.Append(" | where=").Append(Where);
            if (Target != null) sb.Append(" | target=").Append(Target);
            if (Text != "") sb.Append(" | text=\"").Append(Text).Append('"');
            return sb.ToString();
        }
    }

    internal sealed class EditTarget
    {
        public TargetKind Kind;
        public string Phrase = "";
        public string To = "";
        public string Scope = "";
        /// <summary>
        /// Defaults to 1. For the Said kind, a Count of zero or less prints "all" instead of the
        /// count and unit.
        /// </summary>
        public int Count = 1;
        public string Unit = "";

        public override string ToString()
        {
            switch (Kind)
            {
                case TargetKind.That: return "that";
                case TargetKind.All: return "all";
                case TargetKind.Said: return "said " + (Count > 0 ? Count + " " + Unit : "all");
                case TargetKind.Unit: return "unit " + Scope + " " + Count + " " + Unit;
                case TargetKind.Range: return "range \"" + Phrase + "\" to \"" + To + "\"";
                // The Phrase kind and any kind not listed above fall through to here. Scope is
                // printed only when it is non-empty.
                default: return "phrase" + (Scope != "" ? " " + Scope : "") + " \"" + Phrase + "\"";
            }
        }
    }
}
