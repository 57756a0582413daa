/*
 * Plain data holder for one drawn mark: a Kind, two coordinate pairs, text and style strings, and
 * integer Ttl and Born fields, defaulting to a red, medium box.
 */
namespace ZenriDex
{
    // One drawn thing.
    sealed class AnnoMark
    {
        public int Id;
        public string Kind = "box";
        public float X1, Y1, X2, Y2;
        public string Name = "";
        public string Group = "";
        public string Agent = "";
        public int N;
        public string Label = "";
        public string Text = "";
        public string Size = "medium";
        public string ColorSpec = "red";
        public float Width = 4;
        public bool Keep, Fill;
        public int Ttl = 10000;
        public int Born;
    }
}
