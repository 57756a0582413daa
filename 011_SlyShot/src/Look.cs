using System;

namespace SlyShot
{
    /// <summary>
    /// The suite's look for every window of this process: one KitLook, replaced when SlyPilot
    /// hands over a new spec. Windows read it when they are made.
    /// </summary>
    internal static class Look
    {
        public static EvviVia.KitLook L = EvviVia.KitLook.Parse("");

        /// <summary>
        /// An empty spec keeps the look there is, so a command that names none changes nothing.
        /// </summary>
        public static void Set(string spec)
        {
            if (string.IsNullOrEmpty(spec)) return;
            L = EvviVia.KitLook.Parse(spec);
        }

        /// <summary>
        /// The dpi that type and padding are sized at: the window's own, times the look's UI
        /// scale. 96 dpi at scale 1.25 gives 120.
        /// </summary>
        public static int Dpi(int dpi) { return (int)Math.Round(dpi * L.UiScale); }
    }
}
