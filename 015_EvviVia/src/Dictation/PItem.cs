/*
 * Plain holder of five string fields and one flag, with no behavior.
 */
namespace EvviVia.Dictation
{
    internal sealed class PItem
    {
        public string K, T, N, Sym, Cls;
        public bool Lc;
    }
}
