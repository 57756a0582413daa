/*
 * Plain record of a word array, six string fields and three flags, with no logic.
 */
namespace EvviVia.Dictation
{
    internal sealed class PunctEntry
    {
        public string[] W;
        public string Sym;
        public string Cls;
        public string Tier;
        public string Need;
        public string NotNext;
        public string NotPrev;
        public bool Amb;
        public bool Only;
        public bool Last;
    }
}
