using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EvviVia
{
    /// <summary>
    /// SlyPilot's look, handed to a helper window as one spec: "mode,accent,style,scale", for example
    /// "dark,4C8DFF,default,1.25" (mode dark, light or hc; accent RRGGBB; the UI scale 1 to 3).
    /// This is the same form the windows report back in their status. Missing or unreadable parts
    /// keep the dark defaults.
    /// </summary>
    internal sealed class KitLook
    {
        public bool Light, Hc;
        public string Style = "default";
        public float UiScale = 1f;
        public Color Accent = Color.FromArgb(0x4C, 0x8D, 0xFF);
        public Color Back, Text, Strong, Hint, Field, Warn, Ok, Stage, Card, CardLine;

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);

        public static KitLook Parse(string spec)
        {
            KitLook k = new KitLook();
            string[] p = (spec ?? "").Split(',');
            string mode = p[0].Trim().ToLowerInvariant();
            k.Light = mode == "light";
            k.Hc = mode == "hc";
            int rgb;
            if (p.Length > 1 && p[1].Trim().Length == 6 && int.TryParse(p[1].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
                k.Accent = Color.FromArgb(255, Color.FromArgb(rgb));
            if (p.Length > 2 && p[2].Trim() != "") k.Style = p[2].Trim();
            float s;
            if (p.Length > 3 && float.TryParse(p[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out s))
                k.UiScale = Math.Max(1f, Math.Min(3f, s));
            if (k.Hc)
            {
                // High contrast: the system's own colours, which the user chose.
                k.Back = k.Stage = k.Card = k.Field = SystemColors.Window;
                k.Text = k.Strong = k.Hint = SystemColors.WindowText;
                k.CardLine = SystemColors.WindowText;
                k.Accent = SystemColors.Highlight;
                k.Warn = k.Ok = SystemColors.WindowText;
            }
            else if (k.Light)
            {
                k.Back = Color.FromArgb(249, 249, 251); k.Stage = Color.FromArgb(236, 236, 240);
                k.Card = Color.White; k.CardLine = Color.FromArgb(218, 218, 224); k.Field = Color.White;
                k.Text = Color.FromArgb(32, 32, 36); k.Strong = Color.Black; k.Hint = Color.FromArgb(100, 100, 110);
                k.Warn = Color.FromArgb(176, 64, 0); k.Ok = Color.FromArgb(16, 124, 16);
            }
            else
            {
                k.Back = Color.FromArgb(32, 32, 36); k.Stage = Color.FromArgb(24, 24, 28);
                k.Card = Color.FromArgb(44, 44, 50); k.CardLine = Color.FromArgb(64, 64, 72); k.Field = Color.FromArgb(52, 52, 58);
                k.Text = Color.FromArgb(228, 228, 232); k.Strong = Color.White; k.Hint = Color.FromArgb(150, 150, 160);
                k.Warn = Color.FromArgb(255, 170, 80); k.Ok = Color.FromArgb(110, 210, 120);
            }
            return k;
        }

        /// <summary>
        /// The spec given on the command line, else the one SlyPilot keeps in its settings INI
        /// ([Look] Spec), else "" (the defaults).
        /// </summary>
        public static string SpecOr(string spec, string dataDir)
        {
            if (!String.IsNullOrEmpty(spec)) return spec;
            return String.IsNullOrEmpty(dataDir) ? "" : DevGate.Ini(dataDir, "Look", "Spec", "");
        }

        // a + (b - a) × t per channel; t is clamped to 0..1.
        public static Color Mix(Color a, Color b, double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromArgb((int)Math.Round(a.R + (b.R - a.R) * t), (int)Math.Round(a.G + (b.G - a.G) * t), (int)Math.Round(a.B + (b.B - a.B) * t));
        }

        // The window's title bar in the look's mode (dark unless light or high contrast).
        public void TitleBar(IntPtr hwnd)
        {
            int dark = (Hc || Light) ? 0 : 1;   // DWMWA_USE_IMMERSIVE_DARK_MODE
            try { DwmSetWindowAttribute(hwnd, 20, ref dark, 4); } catch { }
        }
    }

    /// <summary>
    /// The colours of a menu drawn by ToolStripProfessionalRenderer in a KitLook.
    /// </summary>
    internal sealed class KitMenuColors : ProfessionalColorTable
    {
        readonly KitLook L;
        public KitMenuColors(KitLook look) { L = look; UseSystemColors = false; }
        public override Color ToolStripDropDownBackground { get { return L.Card; } }
        public override Color ImageMarginGradientBegin { get { return L.Card; } }
        public override Color ImageMarginGradientMiddle { get { return L.Card; } }
        public override Color ImageMarginGradientEnd { get { return L.Card; } }
        public override Color MenuBorder { get { return L.CardLine; } }
        public override Color MenuItemBorder { get { return L.Accent; } }
        public override Color MenuItemSelected { get { return KitLook.Mix(L.Card, L.Accent, 0.3); } }
        public override Color MenuItemSelectedGradientBegin { get { return MenuItemSelected; } }
        public override Color MenuItemSelectedGradientEnd { get { return MenuItemSelected; } }
        public override Color MenuItemPressedGradientBegin { get { return MenuItemSelected; } }
        public override Color MenuItemPressedGradientEnd { get { return MenuItemSelected; } }
        public override Color SeparatorDark { get { return L.CardLine; } }
        public override Color SeparatorLight { get { return L.Card; } }
    }
}
