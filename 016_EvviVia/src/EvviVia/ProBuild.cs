using System.Reflection;

namespace EvviVia
{
    // The compiled code's own build date, read from an AssemblyMetadata attribute
    // named BuildDate. Empty when the attribute is absent.
    internal static class ProBuild
    {
        public static string Date
        {
            get
            {
                // The first attribute keyed exactly "BuildDate" wins; the key match is
                // case-sensitive.
                foreach (AssemblyMetadataAttribute a in typeof(ProBuild).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
                    if (a.Key == "BuildDate") return a.Value;
                return "";
            }
        }
    }
}
