namespace EvviVia.Edit
{
    /// <summary>
    /// What an editing command acts on. Phrase comes first, so a target whose kind is never set
    /// is a phrase.
    /// </summary>
    internal enum TargetKind
    {
        Phrase,
        That,
        All,
        Said,
        Unit,
        Range
    }
}
