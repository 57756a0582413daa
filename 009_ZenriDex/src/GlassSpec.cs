namespace ZenriDex
{
    // What the glass shows and how: one spec key a field (Program.SpecFrom reads them by name, in
    // lower case). The render thread works on a Clone, so a frame never sees a half-made change.
    internal sealed class GlassSpec
    {
        // where: lens (under the pointer), parked, region, mirror, strip or full; what it follows:
        // pointer, caret or auto
        public string Mode = "lens";
        public string Follow = "pointer";
        public double Zoom = 2.0;
        public int W = 400, H = 260;
        public string Shape = "rounded";    // circle, rounded or rect
        public int Smooth = 1;
        public int Border = 3;              // px of BorderColor inside the edge
        public uint BorderColor = 0x7D64FF; // 0xRRGGBB
        public string Filter = "none";      // none, invert, grey, sepia, yellow, white-on-blue
        public int Bright, Contrast;        // -100..100
        public int Opacity = 255;
        public int OffX, OffY;              // the window's shift from the point it shows
        public int Grid;                    // the loupe: pixel grid and colour reading
        public int Dip;                     // same reading size on a screen of another scale
        public int CPos = 50;               // where the caret sits across the glass, percent
        public int IdleHide;                // ms a still caret keeps the glass up; 0 never hides
        public string Engine = "";          // full screen: "gdi" keeps it off the dwm transform
        // parked
        public int ParkX, ParkY;
        // mirror: a monitor number, or a rectangle when TW is positive
        public string Target = "";
        public int TX, TY, TW, TH;
        // region: the area shown, the monitor and corner it is shown in, its place in a stack
        public int RegX, RegY, RegW = 300, RegH = 200;
        public int RMon;
        public string Corner = "";
        public int Slot;
        // strip: the screen edge, its depth, whether the shell reserves it, and the monitor
        public string Edge = "top";
        public int Thick = 160;
        public int Reserve;
        public int SMon;

        public GlassSpec Clone() { return (GlassSpec)MemberwiseClone(); }

        // The window sits where it is put, not shifted from the point it shows.
        public void Offsetless() { OffX = 0; OffY = 0; }
    }
}
