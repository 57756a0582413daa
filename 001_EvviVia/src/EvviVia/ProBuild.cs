using System.Reflection;

namespace EvviVia
{
    // The release's pinned updates date, read from the assembly's BuildDate
    // metadata. Empty when the build carries none.
    internal static class ProBuild
    {
        public static string Date
        {
            get
            {
                Assembly a = typeof(ProBuild).Assembly;
                // The first BuildDate entry wins; any later ones are ignored.
                foreach (AssemblyMetadataAttribute m in a.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
                    if (m.Key == "BuildDate") return m.Value;
                return "";
            }
        }
    }
}
