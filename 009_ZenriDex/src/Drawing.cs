using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenriDex
{
    // ---------------------------------------------------------------- drawing
    internal sealed class Stroke
    {
        /// <summary>
        /// One annotation. A new one is red, 4 wide, and uses the pen tool.
        /// </summary>
        public List<PointF> Pts = new List<PointF>();
        public List<float> Pr = new List<float>();
        public Color Col = Color.Red;
        public float Width = 4f;
        public string Tool = "pen";
        public bool Fill, Dash;
        public int Seq;
        public string Text = "";
        public Bitmap Img;
    }
    /// <summary>
    /// A toolbar button and its hit rectangle.
    /// </summary>
    internal sealed class DrawBtn { public Rectangle R; public string Id = ""; public string Label = "";
        public Color Swatch = Color.Empty; public bool Active; }
}
