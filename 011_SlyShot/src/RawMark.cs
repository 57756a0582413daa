using System.Collections.Generic;
using System.Drawing;

namespace SlyShot
{
    /// <summary>
    /// A mark of a kind this version does not know, from a document a newer one wrote. It is
    /// kept exactly as stored and written back so, but it cannot be drawn, picked or moved:
    /// select-all, the marquee and the eraser leave it out.
    /// </summary>
    internal sealed class RawMark : Mark
    {
        private readonly Dictionary<string, object> raw;

        public RawMark(Dictionary<string, object> d) { raw = new Dictionary<string, object>(d); }

        public override string Type { get { return D.Str(raw, "type"); } }
        public override RectangleF Bounds { get { return RectangleF.Empty; } }
        public override void Move(float dx, float dy) { }
        public override bool Hit(PointF p, float tol) { return false; }
        public override void Draw(Graphics g, RenderCtx ctx) { }
        public override Dictionary<string, object> ToDict() { return new Dictionary<string, object>(raw); }
    }
}
