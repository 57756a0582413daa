// Stand-in for Windows.Globalization (WinRT): the Language a text recognizer is asked for, named by
// its BCP-47 tag (en-US …).
namespace Windows.Globalization
{
    public sealed class Language
    {
        internal readonly string Tag;
        public Language(string languageTag) { Tag = languageTag; }
    }
}
