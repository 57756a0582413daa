using System.Drawing;

namespace SlyShot
{
    /// <summary>
    /// One pointer sample as the tools take it: where it is on screen (S, canvas pixels) and on
    /// the picture (P), the modifier keys held, the pen's pressure and the click count.
    /// </summary>
    internal struct Pt
    {
        public PointF S, P;
        public bool Shift, Ctrl, Alt;
        /// <summary>0..1; 0.5 when the device gives none.</summary>
        public float Pressure;
        public bool Pen;
        public int Clicks;
    }
}
