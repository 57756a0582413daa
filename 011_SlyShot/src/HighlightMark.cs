/*
 * Marker highlight with two modes, chosen by whether Pts is null. In stroke mode it draws a wide
 * translucent polyline. In rectangle mode (R) it counts as an effect: MakeEffect builds the
 * bitmap, ctx.Effect hands it back at draw time and it is copied onto the canvas. Saving writes
 * either "pts" or "r", and on load the presence of "pts" selects stroke mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace SlyShot
{
    internal sealed class HighlightMark : Mark
    {
        public RectangleF R;
        public List<PointF> Pts;

        public HighlightMark() { C = Color.FromArgb(255, 235, 59); W = 18; }

        public override string Type { get { return "highlight"; } }
        public override RectangleF Bounds
        {
            get
            {
                if (Pts != null && Pts.Count > 0)
                {
                    float l = Pts.Min(p => p.X), t = Pts.Min(p => p.Y), r = Pts.Max(p => p.X), b = Pts.Max(p => p.Y);
                    // Pads by half the pen width plus one so the whole stroke lies inside;
                    // rectangle mode returns R unpadded.
                    return Inflate(RectangleF.FromLTRB(l, t, r, b), W / 2f + 1f);
                }
                return R;
            }
        }
        public override void Move(float dx, float dy)
        {
            R.Offset(dx, dy);
            if (Pts != null) for (int i = 0; i < Pts.Count; i++) Pts[i] = new PointF(Pts[i].X + dx, Pts[i].Y + dy);
        }
        public override bool IsEffect { get { return Pts == null; } }
        /// <summary>
        /// The key changes whenever the rectangle or the colour changes, tying the effect bitmap to
        /// those values.
        /// </summary>
        public override string EffectKey { get { return "hl" + R.ToString() + D.Hex(C); } }
        public override Bitmap MakeEffect(Bitmap original, bool preview)
        {
            return Effects.Multiply(original, Mark.Clip(R, original), C);
        }
        public override void Draw(Graphics g, RenderCtx ctx)
        {
            if (Pts != null)
            {
                if (Pts.Count < 2) return;
                // Alpha 110 keeps the image visible through the stroke, and flat caps stop the
                // ends growing past the first and last points.
                using (Pen p = new Pen(Color.FromArgb(110, C), W) { StartCap = LineCap.Flat, EndCap = LineCap.Flat, LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                    g.DrawLines(p, Pts.ToArray());
                return;
            }
            Bitmap fx = ctx.Effect != null ? ctx.Effect(this) : null;
            if (fx != null)
            {
                // Placed at the clipped rectangle's corner, the same region MakeEffect processed,
                // so a rectangle hanging off the image still lines up.
                Point clipped = Mark.Clip(R, ctx.Original).Location;
                Pic.Blit(g, fx, clipped.X, clipped.Y);
            }
        }
        public override Dictionary<string, object> ToDict() { var d = base.ToDict(); if (Pts != null) { var xs = new List<float>(); foreach (var p in Pts) { xs.Add(p.X); xs.Add(p.Y); } d["pts"] = D.Arr(xs.ToArray()); } else d["r"] = D.Arr(D.Rect(R)); return d; }
        protected override void Read(Dictionary<string, object> d)
        {
            base.Read(d);
            float[] f = D.Floats(d, "pts");
            // Values are read as x,y pairs; a trailing odd value is dropped.
            if (f != null) { Pts = new List<PointF>(); for (int i = 0; i + 1 < f.Length; i += 2) Pts.Add(new PointF(f[i], f[i + 1])); }
            else R = D.ToRect(D.Floats(d, "r"));
        }
    }
}
