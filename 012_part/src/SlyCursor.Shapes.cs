/*
 * Turns a style name and colour string into a Look, then builds the vector shapes for each cursor
 * role on a grid centred at (16,16). MakeLook settles the fill, outline, accent, pen width, corner
 * radius and per-style flags. Shapes reads that Look to draw one role's geometry with Poly, RRect,
 * Ell, Rot and DoubleArrow, and reports the hotspot through out parameters. When the Look names a
 * theme, ApplyTheme swaps the busy and badge motifs through AddItem and Put, which places paths
 * drawn around the origin. The frame index drives animation: busy roles and themes read it, static
 * roles ignore it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

static partial class SlyCursor
{
    public static Look MakeLook(string style, string color)
    {
        // A null style becomes "classic"; any other style is lower-cased, so "Neon" and "neon"
        // match the same branch below.
        Look k = new Look { Style = (style ?? "classic").ToLowerInvariant() };
        string accent2 = null;
        // A value such as "red,blue" splits in two. Only the aurora branch (Fill2) and the pop
        // branch (ShadowCol) read the second part.
        if (!string.IsNullOrEmpty(color) && color.Contains(","))               // color can carry a second colour
        {
            var pair = color.Split(',');
            color = pair[0];
            accent2 = pair.Length > 1 ? pair[1] : null;
        }
        // The default applies only when ParseColor cannot read the colour string, including when
        // it is null or empty.
        Color def = k.Style == "contrast" ? Color.FromArgb(255, 224, 0) :      // yellow default for contrast
                    k.Style == "neon"     ? Color.FromArgb(0, 229, 255) :      // electric cyan for neon
                    k.Style == "sticker"  ? Color.FromArgb(255, 140, 0) :      // bright orange for stickers
                    k.Style == "aurora"   ? Color.FromArgb(255, 43, 214) :     // hot pink for aurora
                    (k.Style == "glass" || k.Style == "facet") ? Color.FromArgb(45, 125, 255) :
                    k.Style == "chrome"   ? Color.FromArgb(200, 206, 214) :    // brushed silver for chrome
                    k.Style == "pop"      ? Color.FromArgb(255, 214, 10) :     // saturated yellow for pop
                    k.Style == "paper"    ? Color.FromArgb(255, 107, 94) :     // coral for paper
                    k.Style == "holo"     ? Color.FromArgb(138, 92, 246) :     // violet for holo
                    k.Style == "blueprint"? Color.FromArgb(45, 125, 255) :     // steel blue for blueprint
                    k.Style == "puffy"    ? Color.FromArgb(255, 122, 184) :    // candy pink for puffy
                    k.Style == "halftone" ? Color.FromArgb(255, 183, 3) :      // canary for halftone
                    Color.White;
        k.Fill = ParseColor(color, def);
        // Rec. 601 luma weights give 0..1. For the contrast default (255,224,0): (0.299*255 +
        // 0.587*224 + 0*0)/255 ≈ 0.815, so that fill gets the dark outline.
        double lum = (0.299 * k.Fill.R + 0.587 * k.Fill.G + 0.114 * k.Fill.B) / 255.0;
        k.Line = lum > 0.5 ? Color.FromArgb(16, 16, 16) : Color.White;        // dark outline on light fills
        if (k.Style == "rounded") { k.Pen = 2.6f; k.Round = 1.6f; }
        else if (k.Style == "contrast") { k.Pen = 4.6f; k.Round = 0.8f; k.Shadow = false; }
        else if (Array.IndexOf(Styles, k.Style) < 3) k.Style = "classic";
        // A very light (>0.8) or very dark (<0.12) fill would not show as an accent, so a fixed
        // blue is used instead. White (lum 1.0) gets (0,120,212).
        k.Accent = lum > 0.8 || lum < 0.12 ? Color.FromArgb(0, 120, 212) : k.Fill;   // theme-default accent
        // Contrast keeps its own fill as the accent even though its yellow default (lum ≈ 0.815)
        // would otherwise get the blue.
        if (k.Style == "contrast") k.Accent = k.Fill;
        if (k.Style == "neon")
        {
            // The order of the next lines matters: Line and Accent copy the chosen colour before
            // Fill is overwritten by the dark body.
            k.Glow = true; k.Pen = 2.1f; k.Round = 1.0f; k.Shadow = false;
            k.Line = k.Fill;                       // lit tube: stroke colour becomes the glow colour
            k.Accent = k.Fill;                     // busy animations glow along with the cursor
            k.Fill = Color.FromArgb(14, 17, 32);   // near-black body, dark enough to outline light colours
        }
        else if (k.Style == "sticker")
        {
            k.Sticker = true; k.Pen = 3.2f; k.Round = 1.8f;
            k.Line = Color.White; k.Key = Color.FromArgb(22, 22, 34);
            k.Accent = k.Fill;                     // busy animations wear the sticker colour
        }
        else if (k.Style == "aurora")
        {
            k.Gradient = true; k.Pen = 2.4f; k.Round = 1.2f;
            // The second colour from the comma pair wins. Otherwise the hue is turned 55°,
            // saturation is raised to at least 0.75 and lightness is held between 0.45 and 0.6, so
            // the blend partner stays vivid.
            k.Fill2 = accent2 != null ? ParseColor(accent2, k.Fill) :
                      FromHsl(k.Fill.GetHue() + 55, Math.Max(k.Fill.GetSaturation(), 0.75),
                              Math.Min(Math.Max(k.Fill.GetBrightness(), 0.45), 0.6));
            // Average luma of the two gradient ends; 510 is 2*255. Black plus white gives 0.5,
            // which is above 0.28, so the outline is dark.
            double mid = (0.299 * (k.Fill.R + k.Fill2.R) + 0.587 * (k.Fill.G + k.Fill2.G) + 0.114 * (k.Fill.B + k.Fill2.B)) / 510.0;
            k.Line = mid < 0.28 ? Color.White : Color.FromArgb(20, 20, 30);   // dark blend colours need a light lift
            k.Accent = k.Fill;                     // busy animations take the first colour
        }
        else if (k.Style == "pixel")
        {
            k.Pixel = true; k.Pen = 4f; k.Round = 0f;
            // A hard grey drop shadow offset 2 units right and down.
            k.ShadowCol = Color.FromArgb(255, 96, 96, 104); k.ShadowX = 2f; k.ShadowY = 2f;
            k.Line = lum > 0.5 ? Color.FromArgb(16, 16, 24) : Color.White;
            k.Accent = k.Fill;                     // busy animations paint the same colour
        }
        else if (k.Style == "chrome")
        {
            k.Gradient = true; k.Pen = 2f; k.Round = 1.2f;
            // Lerp towards black with weight 0.78.
            k.Line = Lerp(k.Fill, Color.Black, 0.78);      // deep engraved outline, not an outer glow
            k.Accent = k.Fill;                             // busy animations stay polished metal
        }
        else if (k.Style == "pop")
        {
            k.Pen = 2.8f; k.Round = 1.0f; k.ShadowX = 2.2f; k.ShadowY = 2.2f;
            // The second colour from the pair replaces the complementary hue (hue + 180°) as the
            // offset shadow colour.
            k.ShadowCol = accent2 != null ? ParseColor(accent2, Color.Black) :
                          FromHsl(k.Fill.GetHue() + 180, 0.85, 0.50);      // hard complementary duotone shadow
            k.Line = Color.FromArgb(20, 20, 30);
            k.Accent = k.Fill;
        }
        else if (k.Style == "facet")
        {
            k.Gradient = true; k.Pen = 2.2f; k.Round = 0.6f;               // faintly crisp cut edges
            k.Line = Lerp(k.Fill, Color.Black, 0.70);
            k.Accent = k.Fill;
        }
        else if (k.Style == "paper")
        {
            k.Paper = true; k.Pen = 2.2f; k.Round = 0.9f;
            k.ShadowX = 2.4f; k.ShadowY = 3.0f; k.ShadowCol = Color.FromArgb(58, 0, 0, 0);
            // Here lum comes from the original fill. Under, Line and Accent all read punch before
            // the fill is replaced on the last line of this branch.
            Color punch = lum > 0.86 ? Color.FromArgb(142, 150, 164) : k.Fill;   // pale stock gets a visible border
            k.Under = Lerp(punch, Color.Black, 0.28);                            // layered card edge bottom-right
            k.Line = punch; k.Accent = punch;
            k.Fill = Lerp(Color.FromArgb(251, 247, 238), punch, 0.07);           // warm cream white tinted by the chosen colour
        }
        else if (k.Style == "holo")
        {
            k.Gradient = true; k.Holo = true; k.Pen = 2f; k.Round = 1.2f;
            k.ShadowCol = Color.FromArgb(40, 20, 10, 80);
            k.Line = Color.FromArgb(22, 20, 58);
            // The accent hue is turned 40° from the fill, with saturation and lightness fixed.
            k.Accent = FromHsl(k.Fill.GetHue() + 40, 0.85, 0.62);                // small diamonds flash along the iris
        }
        else if (k.Style == "blueprint")
        {
            k.Blue = true; k.Pen = 1.7f; k.Round = 0.5f; k.Shadow = false;
            Color ink = Lerp(k.Fill, Color.Black, 0.72), line = Lerp(k.Fill, Color.White, 0.82),
                  sheen = Lerp(k.Fill, Color.White, 0.18);
            k.Fill = ink; k.Line = line; k.Accent = sheen;                       // drawing ink plus cut lines and highlights
        }
        else if (k.Style == "halftone")
        {
            k.Halftone = true; k.Pen = 2.3f; k.Round = 0.8f;
            k.ShadowX = 1.9f; k.ShadowY = 1.9f;
            k.ShadowCol = Color.FromArgb(120, 20, 20, 30);     // translucent black print shadow
            k.Line = Color.FromArgb(20, 20, 30);
            k.Accent = k.Fill;
            k.Under = Lerp(k.Fill, Color.Black, 0.34);          // darker dot colour stamped inside
        }
        else if (k.Style == "puffy")
        {
            k.Gradient = true; k.Puffy = true; k.Pen = 1.9f; k.Round = 2.4f;
            k.ShadowX = 1.3f; k.ShadowY = 1.9f;
            k.ShadowCol = Color.FromArgb(70, 0, 0, 0);
            k.Line = Lerp(k.Fill, Color.Black, 0.6);
            k.Accent = k.Fill;
        }
        else if (k.Style == "glass")
        {
            k.Gradient = true; k.Gloss = true; k.Pen = 2f; k.Round = 1.8f;   // softly rounded glass corners
            k.Line = Lerp(k.Fill, Color.Black, 0.6);      // tinted rim
            k.Accent = k.Fill;                            // busy animations travel across the glass
        }
        // Classic, rounded and contrast have no branch here, so they keep the luma-based outline
        // and accent chosen above.
        return k;
    }

    /// <summary>
    /// Accepts six hex digits with or without a leading '#', or a known colour name. Anything else
    /// returns def, and the result is always opaque.
    /// </summary>
    public static Color ParseColor(string s, Color def)
    {
        if (string.IsNullOrEmpty(s)) return def;
        s = s.Trim().TrimStart('#');
        int v;
        // Only exactly six digits are read as hex; "#F80" falls through to the name lookup. For
        // example "#FF8000" gives v = 0xFF8000, which becomes (255,128,0).
        if (s.Length == 6 && Int32.TryParse(s, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out v))
            return Color.FromArgb((v >> 16) & 255, (v >> 8) & 255, v & 255);
        // Color.FromName yields all-zero ARGB for an unknown name, which is what the next test
        // detects.
        Color named = Color.FromName(s);
        if (named.A != 0 || named.R != 0 || named.G != 0 || named.B != 0)
            return Color.FromArgb(named.R, named.G, named.B);
        return def;
    }

    static PointF P(float x, float y) { return new PointF(x, y); }

    /// <summary>Polygon path with rounded corners.</summary>
    static GraphicsPath Poly(float r, params PointF[] pts)
    {
        // Returns a closed single-figure path. The caller owns it and must dispose it.
        GraphicsPath g = new GraphicsPath();
        if (r <= 0)                    // pixel look stays angular
        {
            g.AddPolygon(pts);
            return g;
        }
        int n = pts.Length;
        for (int i = 0; i < n; i++)
        {
            // a, b and c are the previous, current and next vertices, wrapping at both ends.
            PointF a = pts[(i - 1 + n) % n], b = pts[i], c = pts[(i + 1) % n];
            float la = (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
            float lc = (float)Math.Sqrt((c.X - b.X) * (c.X - b.X) + (c.Y - b.Y) * (c.Y - b.Y));
            // The radius is capped at half of each adjacent edge so two rounded corners never
            // overlap on a short edge.
            float rr = Math.Min(r, Math.Min(la / 2f, lc / 2f));
            // p and q sit rr units from b along the edges to a and c. With r = 1 at the arrow tip
            // (1.5,1.5), p and q are one unit down each edge.
            PointF p = P(b.X + (a.X - b.X) / la * rr, b.Y + (a.Y - b.Y) / la * rr);
            PointF q = P(b.X + (c.X - b.X) / lc * rr, b.Y + (c.Y - b.Y) / lc * rr);
            // GraphicsPath joins each new Bezier to the previous end point with a straight line,
            // so the straight edges come from those joins. CloseFigure adds the last edge.
            g.AddBezier(p, b, b, q);   // cubic pulled towards b acts as a rounded corner
        }
        g.CloseFigure();
        return g;
    }

    static GraphicsPath RRect(float x, float y, float w, float h, float r)
    {
        GraphicsPath g = new GraphicsPath();
        // The radius is clamped to half the shorter side. RRect(10,1.5,5.2,17,2.6) keeps r = 2.6
        // and gives fully round finger ends.
        r = Math.Min(r, Math.Min(w, h) / 2f);
        if (r <= 0.05f) { g.AddRectangle(new RectangleF(x, y, w, h)); return g; }
        // The four 90° arcs run clockwise from the top-left corner (start angle 180) and are
        // joined by straight sides.
        g.AddArc(x, y, 2 * r, 2 * r, 180, 90);
        g.AddArc(x + w - 2 * r, y, 2 * r, 2 * r, 270, 90);
        g.AddArc(x + w - 2 * r, y + h - 2 * r, 2 * r, 2 * r, 0, 90);
        g.AddArc(x, y + h - 2 * r, 2 * r, 2 * r, 90, 90);
        g.CloseFigure();
        return g;
    }

    static GraphicsPath Ell(float x, float y, float w, float h)
    {
        GraphicsPath g = new GraphicsPath();
        g.AddEllipse(x, y, w, h);
        return g;
    }

    /// <summary>Rotate about the centre (16,16).</summary>
    static GraphicsPath Rot(GraphicsPath p, float deg)
    {
        // Transforms the given path in place and returns the same object.
        using (Matrix m = new Matrix()) { m.RotateAt(deg, P(16, 16)); p.Transform(m); }
        return p;
    }

    static GraphicsPath SizeAllShape(Look k)
    {
        // The pixel look reaches further (15.2) but has narrower heads and a thinner neck.
        float r = k.Pixel ? 15.2f : 14.2f, hw = k.Pixel ? 3.6f : 5.5f, hn = k.Pixel ? 3.2f : 5.4f,
              ht = k.Pixel ? 1.2f : 2.0f;
        // The arrowhead is built around the origin pointing up (negative Y): neck edges at ±ht,
        // barbs at ±hn, tip at -r.
        PointF[] a = { P(-ht, -r + hw), P(-hn, -r + hw), P(0, -r), P(hn, -r + hw), P(ht, -r + hw) };  // up arrowhead, +Y south
        List<PointF> q = new List<PointF>();
        // Four turns of five head points plus one notch point give 24 vertices.
        for (int t = 0; t < 4; t++)
        {
            Func<PointF, PointF> tw = new Rotation { Turns = t }.Apply;   // a quarter turn about (0,0) a step, then to (16,16)
            foreach (PointF z in a) q.Add(tw(z)); // one arrowhead per compass point...
            q.Add(tw(P(ht, -ht)));                // ...joined by a corner notch
        }
        // Corner radius is at least 0.8, so even pixel (Round 0) gets slightly softened corners
        // here: Max(0.8, 0*0.5) = 0.8.
        return Poly(Math.Max(0.8f, k.Round * 0.5f), q.ToArray());
    }

    /// <summary>Arrow pointer with a diagonal tail.</summary>
    static GraphicsPath Arrow(Look k) { return Poly(k.Round * 0.6f, P(1.5f, 1.5f), P(1.5f, 23.5f), P(7, 18.3f), P(10.6f, 26.8f), P(14.2f, 25.2f), P(10.7f, 17.1f), P(17.8f, 17.1f)); }

    /// <summary>Vertical double arrow centred on (16,16); callers rotate it for the diagonals.</summary>
    static GraphicsPath DoubleArrow(Look k, float len)
    {
        // len is the half-length, so len 14 puts the tips at y = 2 and 30. Heads are 7 deep and 13
        // wide (9.5..22.5); the shaft spans 13.6..18.4.
        float a = 16 - len, b = 16 + len;
        return Poly(k.Round * 0.5f, P(16, a), P(22.5f, a + 7), P(18.4f, a + 7), P(18.4f, b - 7), P(22.5f, b - 7), P(16, b), P(9.5f, b - 7), P(13.6f, b - 7), P(13.6f, a + 7), P(9.5f, a + 7));
    }

    /// <summary>
    /// Shapes for one cursor role.  Busy roles follow the animation frame;
    /// static roles ignore the frame.
    /// </summary>
    static List<Shape> Shapes(string role, Look k, int frame, out float hx, out float hy)
    {
        List<Shape> s = new List<Shape>();
        // The centre is the hotspot for every role that does not set its own.
        hx = 16; hy = 16;
        // Adds a plain body shape, with no accent or hollow flag.
        Action<GraphicsPath> a = p => s.Add(new Shape { Path = p });
        // A role not listed adds nothing, leaving the list empty before any theme runs.
        switch (role)
        {
            case "Arrow":
                a(Arrow(k));
                hx = 1.5f; hy = 1.5f;
                break;
            case "Help":
                a(Arrow(k));
                hx = 1.5f; hy = 1.5f;
                GraphicsPath qm = new GraphicsPath();
                // Style 1 is FontStyle.Bold. The glyph has a 16-unit em and is placed to the upper
                // right of the arrow.
                using (FontFamily ff = new FontFamily("Segoe UI"))
                    qm.AddString("?", ff, 1, 16f, P(15.5f, 5f), StringFormat.GenericTypographic);
                s.Add(new Shape { Path = qm, Accent = true });
                break;
            case "AppStarting":
                a(Arrow(k));
                hx = 1.5f; hy = 1.5f;
                // A small ring spinner sits at the lower right. It is also used when Busy names no
                // entry in BusyKinds.
                if (k.Busy == "ring" || Array.IndexOf(BusyKinds, k.Busy) < 0) s.Add(Spinner(23, 23, 5.2f, 2.6f, frame));
                else s.AddRange(BusyShapes(k.Busy, 23.5f, 23.5f, 0.5f, frame));
                break;
            case "Wait":
                // The full-size busy indicator fills the centre, with the same ring fallback.
                if (k.Busy == "ring" || Array.IndexOf(BusyKinds, k.Busy) < 0) s.Add(Spinner(16, 16, 10, 4, frame));
                else s.AddRange(BusyShapes(k.Busy, 16, 16, 1f, frame));
                break;
            case "Crosshair":
            {
                // Four arms leave a gap from 12.5 to 19.5 so the centre hotspot stays visible.
                foreach (RectangleF m in new[] {
                    new RectangleF(15, 2, 2, 10.5f), new RectangleF(15, 19.5f, 2, 10.5f),
                    new RectangleF(2, 15, 10.5f, 2), new RectangleF(19.5f, 15, 10.5f, 2)})
                    a(RRect(m.X, m.Y, m.Width, m.Height, k.Round * 0.4f));
                break;
            }
            case "IBeam":
            {
                // beam with head, stem and foot
                a(RRect(11, 3.0f, 10, 2.4f, k.Round * 0.5f));
                a(RRect(14.8f, 4.0f, 2.4f, 24.0f, k.Round * 0.4f));
                a(RRect(11, 26.6f, 10, 2.4f, k.Round * 0.5f));
                break;
            }
            case "NWPen":
                a(Poly(k.Round * 0.5f, P(2, 30), P(4.3f, 23.2f), P(22.5f, 5), P(27, 9.5f), P(8.8f, 27.7f)));
                // The accent triangle marks the nib at (2,30), which is also the hotspot.
                s.Add(new Shape { Path = Poly(0, P(2, 30), P(3.3f, 26.2f), P(5.8f, 28.7f)), Accent = true });
                hx = 2; hy = 30;
                break;
            case "No":
            {
                // Alternate fill leaves the inner ellipse as a hole, so the two circles, both
                // centred on (16,16), form a ring 23 across.
                GraphicsPath g = new GraphicsPath(FillMode.Alternate);
                g.AddEllipse(4.5f, 4.5f, 23, 23);
                g.AddEllipse(8.6f, 8.6f, 14.8f, 14.8f);
                s.Add(new Shape { Path = g, Accent = true, Warn = true });
                // The bar is centred on (16,16) (x 14.4..17.6, y 6..26) and turned 45° about that
                // centre into the slash.
                s.Add(new Shape { Path = Rot(RRect(14.4f, 6, 3.2f, 20, k.Round * 0.4f), 45), Accent = true, Warn = true });
                break;
            }
            case "SizeNS":    a(DoubleArrow(k, 14)); break;
            // Horizontal and diagonal resizers reuse the vertical arrow; the diagonals use len 15,
            // giving 1..31 before rotation.
            case "SizeWE":    a(Rot(DoubleArrow(k, 14), 90)); break;
            case "SizeNWSE":  a(Rot(DoubleArrow(k, 15), -45)); break;
            case "SizeNESW":  a(Rot(DoubleArrow(k, 15), 45)); break;
            case "SizeAll":   a(SizeAllShape(k)); break;
            case "UpArrow":
                // The hotspot goes at the tip (16,1.5).
                a(Poly(k.Round * 0.5f, P(16, 1.5f), P(26, 12.5f), P(19.6f, 12.5f), P(19.6f, 30), P(12.4f, 30), P(12.4f, 12.5f), P(6, 12.5f)));
                hx = 16; hy = 1.5f;
                break;
            case "Hand":
            {
                // raised finger, folded fingers, palm and thumb
                a(RRect(10, 1.5f, 5.2f, 17, 2.6f));
                a(RRect(14.6f, 9.5f, 4.6f, 9, 2.3f));
                a(RRect(18.6f, 10.5f, 4.4f, 8.5f, 2.2f));
                a(RRect(22.4f, 12, 4.2f, 7.5f, 2.1f));
                a(Poly(3.4f, P(10, 14), P(27, 14), P(27, 25.5f), P(22.8f, 30), P(12.2f, 30), P(8.4f, 26.2f)));
                a(Poly(2.4f, P(13.2f, 21.2f), P(6.5f, 13.2f), P(2.3f, 16.4f), P(8.2f, 24.6f)));
                // thin relief lines between the fingers
                foreach (float t in new[] { 15.2f, 19.1f, 22.9f })
                {
                    // The seams are drawn with Hollow set, at each gap between the folded fingers.
                    s.Add(new Shape { Path = RRect(t - 0.45f, 12.4f, 0.9f, 6.6f, 0.45f), Hollow = true });
                }
                hx = 12.6f; hy = 1.5f;
                break;
            }
            case "Pin":
                a(Arrow(k));
                hx = 1.5f; hy = 1.5f;
                GraphicsPath head = new GraphicsPath();
                head.AddEllipse(17.5f, 11, 11, 11);
                s.Add(new Shape { Path = head, Accent = true });
                s.Add(new Shape { Path = Poly(0, P(18.6f, 18.5f), P(27.4f, 18.5f), P(23, 29.5f)), Accent = true });
                // A small hollow circle inside the pin head.
                s.Add(new Shape { Path = Ell(21, 14.5f, 4, 4), Hollow = true });
                break;
            case "Person":
                a(Arrow(k));
                hx = 1.5f; hy = 1.5f;
                s.Add(new Shape { Path = Ell(19.2f, 11.5f, 7.6f, 7.6f), Accent = true });
                s.Add(new Shape { Path = RRect(16.5f, 20, 13, 9.5f, 4.5f), Accent = true });
                break;
        }
        // The theme runs last and may discard the motifs added above.
        if (!string.IsNullOrEmpty(k.Theme)) ApplyTheme(role, k, frame, s);
        return s;
    }

    /// <summary>
    /// Unpacks 0xRRGGBB into an opaque colour; 0x2B2B3A gives (43,43,58).
    /// </summary>
    static Color Rgb(int v) { return Color.FromArgb(255, (v >> 16) & 255, (v >> 8) & 255, v & 255); }

    static void ApplyTheme(string role, Look k, int frame, List<Shape> s)
    {
        string[] th = null;
        // No break, so the last row whose name matches wins. An unknown theme leaves the shapes
        // untouched.
        foreach (string[] t in Themes) if (t[0] == k.Theme) th = t;
        if (th == null) return;
        double f = frame * 30.0;                                          // 30-degrees-per-frame clock
        // th[1] lists motif characters, th[2][0] picks the motion mode, and th[3][0] and th[4][0]
        // pick the Pin and Person badges. Spin speed is 15, 5 or 7.5 degrees per frame, chosen by
        // the first motif character.
        float rotC = th[1][0] == 'g' ? 15f : (th[1][0] == 'N' ? 5f : 7.5f);
        // At frame 3, f = 90°: pulse = 1.16 and dip = Max(0.14, |cos 90°|) = 0.14. At frame 0,
        // both are 1.
        float pulse = th[2][0] == 'p' ? 1 + 0.16f * (float)Math.Sin(f * Math.PI / 180.0) : 1f;
        float dip = th[2][0] == 'c' ? Math.Max(0.14f, (float)Math.Abs(Math.Cos(f * Math.PI / 180.0))) : 1f;
        if (role == "Wait")
        {
            // Wait drops the spinner entirely and shows only theme motifs.
            s.Clear();
            if (th[2][0] == 'o')
                for (int t = 0; t < 3; t++)
                {
                    // Three motifs sit 120° apart at radius 8.6 and start at the top. At frame 0
                    // the first is at (16, 7.4). Motif characters repeat when th[1] is shorter
                    // than three.
                    double q = (f + t * 120 - 90) * Math.PI / 180.0;
                    AddItem(s, th[1][t % th[1].Length], 16 + 8.6f * (float)Math.Cos(q), 16 + 8.6f * (float)Math.Sin(q), 5f, 0, frame, k);
                }
            else
                AddItem(s, th[1][0], 16, 16, (th[2][0] == 'f' ? 11.6f : 13.5f) * pulse, th[2][0] == 's' ? frame * rotC : 0, frame, k, dip);
        }
        else if (role == "AppStarting")
        {
            // Index 0 is always the arrow for AppStarting, Pin and Person, so only the badge or
            // busy parts are removed.
            s.RemoveRange(1, s.Count - 1);                                // keep the arrow, swap its motifs
            if (th[2][0] == 'o')
            {
                double q = (f - 90) * Math.PI / 180.0;
                // One motif circles (23.5,23.5) at radius 3.4.
                AddItem(s, th[1][0], 23.5f + 3.4f * (float)Math.Cos(q), 23.5f + 3.4f * (float)Math.Sin(q), 4.8f, 0, frame, k);
            }
            else AddItem(s, th[1][0], 23.5f, 23.5f, 6.2f * pulse, th[2][0] == 's' ? frame * rotC : 0, frame, k, dip);
        }
        else if (role == "Pin")
        {
            s.RemoveRange(1, s.Count - 1);
            AddItem(s, th[3][0], 22, 21.5f, 7.4f, 0, frame, k);
        }
        else if (role == "Person")
        {
            s.RemoveRange(1, s.Count - 1);
            AddItem(s, th[4][0], 22.5f, 21.5f, 7.0f, 0, frame, k);
        }
    }

    /// <summary>
    /// The motif path is built around the origin at size 10. It is rotated there first, scaled so
    /// 10 units become r (with xs stretching x only), then moved to (cx,cy). Reordering these steps
    /// would rotate about the wrong point.
    /// </summary>
    static void Put(List<Shape> s, GraphicsPath p, float cx, float cy, float r, float rot,
                    Color? tint, bool hollow, float xs = 1)
    {
        using (Matrix m = new Matrix())
        {
            m.Rotate(rot);
            m.Scale(r / 10f * xs, r / 10f, MatrixOrder.Append);
            m.Translate(cx, cy, MatrixOrder.Append);
            p.Transform(m);
        }
        // Feature is set only when the tint is exactly Rgb(0x2B2B3A).
        s.Add(new Shape { Path = p, Tint = tint, Hollow = hollow, Over = true,
            Feature = tint.HasValue && tint.Value.ToArgb() == Rgb(0x2B2B3A).ToArgb() });
    }

    static GraphicsPath Turned(GraphicsPath p, float deg)
    {
        // Rotates about the origin, unlike Rot, which turns about (16,16). Meant for motifs before
        // Put places them.
        using (Matrix m = new Matrix()) { m.Rotate(deg); p.Transform(m); }
        return p;
    }

    /// <summary>Star polygon points alternating between the big and small radius.</summary>
    static PointF[] StarPts(float cx, float cy, float big, float small, int n)
    {
        // Returns 2n points starting at the top (-90°) and stepping π/n. Even indices use big, odd
        // use small; n = 5 gives a ten-point five-armed star.
        PointF[] q = new PointF[2 * n];
        for (int i = 0; i < 2 * n; i++)
        {
            double a = i * Math.PI / n - Math.PI / 2;
            float rr = (i % 2 == 0) ? big : small;
            q[i] = P(cx + rr * (float)Math.Cos(a), cy + rr * (float)Math.Sin(a));
        }
        return q;
    }

    /// <summary>Heart curve points, scaled by sc.</summary>
    static PointF[] HeartPts(float sc)
    {
        // 48 samples of the heart curve, 7.5° apart. Y is negated because screen Y grows downward.
        PointF[] q = new PointF[48];
        for (int i = 0; i < 48; i++)
        {
            double t = i * Math.PI * 2 / 48;
            double x = 16 * Math.Pow(Math.Sin(t), 3), y = -(13 * Math.Cos(t) - 5 * Math.Cos(2 * t)
                 - 2 * Math.Cos(3 * t) - Math.Cos(4 * t));
            // At t = 0, y = -5, which becomes (-5*0.6 - 1.4)*sc = -4.4*sc, the top notch. At t =
            // π, y = 17, which becomes 8.8*sc, the bottom tip.
            q[i] = P((float)x * 0.6f * sc, ((float)y * 0.6f - 1.4f) * sc);
        }
        return q;
    }

    /// <summary>Crescent: a big outer ring with a smaller ring biting into its upper-right side.</summary>
    static PointF[] CrescentPts()
    {
        List<PointF> oa = new List<PointF>(), ob = new List<PointF>();
        // The outer circle has radius 9 about the origin. The bite circle has radius 7.4 about
        // (4.4,-1.4).
        float ox = 4.4f, oy = -1.4f, r2 = 7.4f, r1 = 9f;
        bool[] inO = new bool[MaxFrames]; PointF[] outerPts = new PointF[MaxFrames];
        // The outer circle is sampled in 3° steps. A point is kept when it lies on or outside the
        // bite circle.
        for (int i = 0; i < MaxFrames; i++)
        {
            double b = i * Math.PI * 2 / 120;
            outerPts[i] = P(r1 * (float)Math.Cos(b), r1 * (float)Math.Sin(b));
            inO[i] = Math.Sqrt((outerPts[i].X - ox) * (outerPts[i].X - ox) + (outerPts[i].Y - oy) * (outerPts[i].Y - oy)) >= r2;
        }
        int start = 0;
        // The start is the kept point whose predecessor was not kept, so the walk below collects
        // one unbroken outer arc.
        for (int i = 0; i < MaxFrames; i++) if (inO[i] && !inO[(i + 119) % 120]) start = i;
        for (int k = 0; k < MaxFrames && inO[(start + k) % 120]; k++) oa.Add(outerPts[(start + k) % 120]);
        bool[] inI = new bool[MaxFrames]; PointF[] innerPts = new PointF[MaxFrames];
        for (int i = 0; i < MaxFrames; i++)
        {
            double b = i * Math.PI * 2 / 120;
            innerPts[i] = P(ox + r2 * (float)Math.Cos(b), oy + r2 * (float)Math.Sin(b));
            // Bite-circle points inside the outer circle form the inner edge of the crescent.
            inI[i] = Math.Sqrt(innerPts[i].X * innerPts[i].X + innerPts[i].Y * innerPts[i].Y) <= r1;
        }
        int innerStart = 0;
        for (int i = 0; i < MaxFrames; i++) if (inI[i] && !inI[(i + 119) % 120]) innerStart = i;
        for (int k = 0; k < MaxFrames && inI[(innerStart + k) % 120]; k++) ob.Add(innerPts[(innerStart + k) % 120]);
        ob.Reverse();                          // inner ring reversed so the two arcs weld into one band
        oa.AddRange(ob);
        return oa.ToArray();
    }

    /// <summary>A vertical band whose spine drifts as a sine wave; the phase shifts it.</summary>
    static PointF[] Wisp(float xc, double phase)
    {
        List<PointF> l = new List<PointF>(), rr = new List<PointF>();
        // Spine samples at y = -4.4, -5.5 … -11.0 (seven points), moving upward.
        for (float y = -4.4f; y >= -11.2f; y -= 1.1f)
        {
            // The spine sways ±1.5 around xc; the band is 1.5 wide.
            float cx2 = xc + 1.5f * (float)Math.Sin(y * 0.95 + phase);
            l.Add(P(cx2 - 0.75f, y));
            rr.Add(P(cx2 + 0.75f, y));
        }
        // The left edge runs up and the reversed right edge runs back down, giving one closed
        // 14-point outline.
        rr.Reverse();
        l.AddRange(rr);
        return l.ToArray();
    }

}
