using System;
using System.Collections.Generic;

namespace EvviVia
{
    // Identifiers whose keys no longer work. Empty in this build.
    internal static class Revoked
    {
        private static readonly string[] Ids = new string[0];
        public static ICollection<string> Set(string dataDir)
        {
            // A new case-insensitive set is built on each call, so changes to it never reach Ids.
            return new System.Collections.Generic.HashSet<string>(Ids, StringComparer.OrdinalIgnoreCase);
        }
        public static int Count { get { return Ids.Length; } }
    }
}
