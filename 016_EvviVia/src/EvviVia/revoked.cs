using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace EvviVia
{
    // The revocation list: ids whose licences are refused.
    internal static class Revoked
    {
        // Empty in this build.
        private static readonly string[] Ids = new string[0];

        /// <summary>
        /// Each call builds a new set, so a caller's changes never reach another caller. Ids match
        /// regardless of case.
        /// </summary>
        public static ICollection<string> Set(string dataDir) { return new HashSet<string>(Ids, StringComparer.OrdinalIgnoreCase); }
        
        public static int Count { get { return Ids.Length; } }
    }
}
