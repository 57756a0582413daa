/*
 * Draws small vector icons for toolbar buttons with GDI+, choosing the shape by a string id and
 * scaling every coordinate to the target rectangle. Positions are fractions of the rectangle
 * passed through the local helper P, so an icon keeps its proportions at any size, while stroke
 * widths and corner radii scale with u. One round-capped pen and one solid brush in colour c serve
 * most shapes, and a few cases create extra brushes or pens for translucency or for the Hole
 * colour. Each case disposes what it creates, and the undo and redo case restores the graphics
 * state it changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SlyShot
{
  // Vector toolbar icons, drawn into the given rectangle.
  // An unknown id draws nothing.
  internal static class Icons
  {
    /// <summary>
    /// Shapes filled with this colour cover the strokes drawn before them, which is how copy,
    /// spotlight and saveas lay one part over another.
    /// </summary>
    public static Color Hole = Color.FromArgb(36, 36, 42); // punched-out parts of fills

    /// <summary>
    /// u scales stroke widths and corner radii only, while positions come from r alone.
    /// </summary>
    public static void Draw(Graphics g, string id, RectangleF r, Color c, float u)
    {
      float x = r.X, y = r.Y, w = r.Width, h = r.Height;
      // 0..1 coordinate inside the rectangle
      Func<float, float, PointF> P = (a, b) => new PointF(x + a * w, y + b * h);

      // The stroke width is 1.6 times u, so u = 1 gives a 1.6 pixel line.
      using (var pen = new Pen(c, 1.6f * u) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
      using (var brush = new SolidBrush(c))
        switch (id)
        {
          case "tool:select":
            // A seven-point pointer outline that is filled rather than stroked.
            g.FillPolygon(brush, new[] { P(0.22f, 0.05f), P(0.22f, 0.82f), P(0.40f, 0.65f),
                                         P(0.53f, 0.95f), P(0.65f, 0.90f), P(0.52f, 0.60f), P(0.77f, 0.60f) });
            break;

          case "tool:arrow":
            g.DrawLine(pen, P(0.12f, 0.88f), P(0.78f, 0.22f));
            // The head is a filled triangle whose tip at (0.92, 0.08) sits past the shaft's end at
            // (0.78, 0.22).
            g.FillPolygon(brush, new[] { P(0.92f, 0.08f), P(0.52f, 0.20f), P(0.80f, 0.48f) });
            break;

          case "tool:line":
            g.DrawLine(pen, P(0.12f, 0.88f), P(0.88f, 0.12f));
            break;

          case "tool:rect":
            g.DrawRectangle(pen, x + 0.08f * w, y + 0.20f * h, 0.84f * w, 0.60f * h);
            break;

          case "tool:ellipse":
            g.DrawEllipse(pen, x + 0.06f * w, y + 0.16f * h, 0.88f * w, 0.68f * h);
            break;

          case "tool:pen":
            g.DrawBezier(pen, P(0.06f, 0.75f), P(0.30f, 0.10f), P(0.55f, 1.00f), P(0.94f, 0.25f));
            break;

          case "tool:highlight":
            // A translucent yellow band with alpha 150, 5.5u wide, with flat caps so its ends stop
            // exactly at 0.05 and 0.95.
            using (var mark = new Pen(Color.FromArgb(150, 253, 216, 53), 5.5f * u) { StartCap = LineCap.Flat, EndCap = LineCap.Flat })
              g.DrawLine(mark, P(0.05f, 0.62f), P(0.95f, 0.62f));
            g.DrawLine(pen, P(0.12f, 0.36f), P(0.88f, 0.36f));
            break;

          case "tool:text":
            g.DrawLine(pen, P(0.15f, 0.12f), P(0.85f, 0.12f));
            g.DrawLine(pen, P(0.50f, 0.12f), P(0.50f, 0.90f));
            g.DrawLine(pen, P(0.35f, 0.90f), P(0.65f, 0.90f));
            break;

          case "tool:callout":
            using (GraphicsPath bub = Mark.RoundRect(new RectangleF(x + 0.05f * w, y + 0.08f * h, 0.9f * w, 0.58f * h), 3f * u))
              g.DrawPath(pen, bub);
            g.DrawLines(pen, new[] { P(0.28f, 0.66f), P(0.20f, 0.95f), P(0.50f, 0.66f) });
            break;

          case "tool:step":
            g.FillEllipse(brush, x + 0.04f * w, y + 0.04f * h, 0.92f * w, 0.92f * h);
            // The font height is 0.62 of the icon height in pixels, and the text box is moved down
            // by 0.04h to match the circle's top inset. The digit is coloured with
            // Mark.Contrast(c) because it is drawn over the filled circle.
            using (var font = new Font("Segoe UI", 0.62f * h, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (var tb = new SolidBrush(Mark.Contrast(c)))
              g.DrawString("1", font, tb, new RectangleF(x, y + 0.04f * h, w, h), sf);
            break;

          case "tool:blur":
            // Three nested ellipses grow more opaque as they shrink: alpha 90, 150 and 210, widths
            // 0.76, 0.60 and 0.44 of w, and heights 0.76, 0.52 and 0.28 of h.
            for (int i = 0; i < 3; i++)
            using (var b = new SolidBrush(Color.FromArgb(90 + i * 60, c)))
              g.FillEllipse(b, x + (0.12f + i * 0.04f) * w + i * 0f, y + (0.12f + i * 0.12f) * h, (0.76f - i * 0.16f) * w, (0.76f - i * 0.24f) * h);
            break;

          case "tool:pixelate":
            // A 3 by 3 checkerboard in which cells where i + j is even get alpha 230 and the rest
            // get 90. Each cell is inset by half a pixel and is one pixel smaller, so a gap shows
            // between cells.
            for (int i = 0; i < 3; i++)
              for (int j = 0; j < 3; j++)
              using (var b = new SolidBrush(Color.FromArgb(((i + j) % 2 == 0 ? 230 : 90), c)))
                g.FillRectangle(b, x + i * w / 3f + 0.5f, y + j * h / 3f + 0.5f, w / 3f - 1, h / 3f - 1);
            break;

          case "tool:redact":
            g.FillRectangle(brush, x + 0.05f * w, y + 0.32f * h, 0.9f * w, 0.36f * h);
            g.DrawLine(pen, P(0.05f, 0.14f), P(0.6f, 0.14f));
            g.DrawLine(pen, P(0.05f, 0.86f), P(0.75f, 0.86f));
            break;

          case "tool:spotlight":
            // The whole rectangle is shaded at alpha 110, then a circle in Hole is painted over it
            // and outlined, which gives a lit disc inside a dim frame.
            using (var shade = new SolidBrush(Color.FromArgb(110, c)))
              g.FillRectangle(shade, x, y, w, h);
            using (var hole = new SolidBrush(Hole))
              g.FillEllipse(hole, x + 0.22f * w, y + 0.22f * h, 0.56f * w, 0.56f * h);
            g.DrawEllipse(pen, x + 0.22f * w, y + 0.22f * h, 0.56f * w, 0.56f * h);
            break;

          case "tool:magnify":
            g.DrawEllipse(pen, x + 0.06f * w, y + 0.06f * h, 0.6f * w, 0.6f * h);
            // The handle uses a heavier 2.6u pen, and the two short lines after it form a plus
            // inside the lens.
            using (var thick = new Pen(c, 2.6f * u) { StartCap = LineCap.Round, EndCap = LineCap.Round })
              g.DrawLine(thick, P(0.6f, 0.6f), P(0.92f, 0.92f));
            g.DrawLine(pen, P(0.36f, 0.24f), P(0.36f, 0.48f));
            g.DrawLine(pen, P(0.24f, 0.36f), P(0.48f, 0.36f));
            break;

          case "tool:crop":
            // Two L-shaped brackets, each overshooting the other's corner.
            g.DrawLines(pen, new[] { P(0.25f, 0.02f), P(0.25f, 0.75f), P(0.98f, 0.75f) });
            g.DrawLines(pen, new[] { P(0.02f, 0.25f), P(0.75f, 0.25f), P(0.75f, 0.98f) });
            break;

          case "undo":
          case "redo":
            // Redo is undo mirrored horizontally inside r. The three transforms map a point at px
            // to x + w - (px - x), so with x = 10 and w = 40 the left edge 10 goes to 50 and the
            // right edge 50 goes to 10.
            bool fw = id == "redo";
            var s = g.Save();
            if (fw) { g.TranslateTransform(x + w, 0); g.ScaleTransform(-1, 1); g.TranslateTransform(-x, 0); }
            g.DrawArc(pen, x + 0.15f * w, y + 0.25f * h, 0.75f * w, 0.60f * h, 200, 250);
            g.FillPolygon(brush, new[] { P(0.02f, 0.38f), P(0.38f, 0.22f), P(0.30f, 0.62f) });
            // Restoring the saved state drops the mirror. Without this, everything drawn on g
            // after a redo icon would also be flipped.
            g.Restore(s);
            break;

          case "secrets":
            // A closed six-point shield outline, with two filled bars drawn inside it afterwards.
            using (var path = new GraphicsPath())
              { path.AddLines(new[] { P(0.5f, 0.02f), P(0.92f, 0.18f), P(0.88f, 0.55f), P(0.5f, 0.98f), P(0.12f, 0.55f), P(0.08f, 0.18f) });
                path.CloseFigure(); g.DrawPath(pen, path); }
            g.FillRectangle(brush, x + 0.28f * w, y + 0.34f * h, 0.44f * w, 0.12f * h);
            g.FillRectangle(brush, x + 0.32f * w, y + 0.56f * h, 0.36f * w, 0.12f * h);
            break;

          case "beautify":
            using (GraphicsPath win = Mark.RoundRect(new RectangleF(x + 0.02f * w, y + 0.12f * h, 0.96f * w, 0.80f * h), 3f * u))
              g.DrawPath(pen, win);
            g.FillRectangle(brush, x + 0.24f * w, y + 0.34f * h, 0.52f * w, 0.36f * h);
            // These two strokes form a plus at the top-right corner, and the -0.08 and 1.01
            // coordinates place it partly outside r.
            g.DrawLine(pen, P(0.86f, -0.08f), P(0.86f, 0.22f));
            g.DrawLine(pen, P(0.71f, 0.07f), P(1.01f, 0.07f));
            break;

          case "drag":
            using (GraphicsPath page = Mark.RoundRect(new RectangleF(x + 0.02f * w, y + 0.30f * h, 0.62f * w, 0.66f * h), 2f * u))
              g.DrawPath(pen, page);
            g.DrawLine(pen, P(0.42f, 0.56f), P(0.95f, 0.05f));
            g.DrawLines(pen, new[] { P(0.60f, 0.05f), P(0.95f, 0.05f), P(0.95f, 0.40f) });
            break;

          case "copy":
            // The back sheet is stroked first. The front sheet is then filled with Hole before its
            // outline is drawn, so the back sheet's lines vanish where the two overlap.
            using (GraphicsPath back = Mark.RoundRect(new RectangleF(x + 0.28f * w, y + 0.02f * h, 0.66f * w, 0.72f * h), 2f * u))
              g.DrawPath(pen, back);
            using (GraphicsPath front = Mark.RoundRect(new RectangleF(x + 0.06f * w, y + 0.26f * h, 0.66f * w, 0.72f * h), 2f * u))
            using (var hole = new SolidBrush(Hole))
              { g.FillPath(hole, front); g.DrawPath(pen, front); }
            break;

          case "save":
          case "saveas":
            using (var path = new GraphicsPath())
              { path.AddLines(new[] { P(0.05f, 0.05f), P(0.75f, 0.05f), P(0.95f, 0.25f), P(0.95f, 0.95f), P(0.05f, 0.95f) });
                path.CloseFigure(); g.DrawPath(pen, path); }
            g.DrawRectangle(pen, x + 0.25f * w, y + 0.05f * h, 0.42f * w, 0.26f * h);
            g.DrawRectangle(pen, x + 0.22f * w, y + 0.56f * h, 0.56f * w, 0.39f * h);
            // Save as adds a badge: a Hole-filled circle over the lower-right corner covers the
            // disk lines there, and a plus is drawn on top of it.
            if (id == "saveas")
              using (var hole = new SolidBrush(Hole))
              {
                g.FillEllipse(hole, x + 0.50f * w, y + 0.50f * h, 0.56f * w, 0.56f * h);
                g.DrawLine(pen, P(0.78f, 0.60f), P(0.78f, 0.96f));
                g.DrawLine(pen, P(0.60f, 0.78f), P(0.96f, 0.78f));
              }
            break;

          case "fill":
            // The rectangle is filled at alpha 150 and then outlined at full strength with the
            // same bounds.
            using (var fill = new SolidBrush(Color.FromArgb(150, c)))
              g.FillRectangle(fill, x + 0.12f * w, y + 0.12f * h, 0.76f * w, 0.76f * h);
            g.DrawRectangle(pen, x + 0.12f * w, y + 0.12f * h, 0.76f * w, 0.76f * h);
            break;
        }
    }
  }
}
