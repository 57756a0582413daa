/*
 * Draws every pointer role of a set from vector shapes and packs finished sets into zip files.
 * Make builds a Look from the style and colour, then asks DrawRole for each role at each size and
 * frame. DrawRole defers to DrawRoleCore, which stacks the enabled effect passes over the same
 * shape list in a fixed order. Make then writes .cur or .ani files and a JSON summary. Build zips
 * a pack folder, and XRole, IsXcurPath and XVariant map X cursor names and folders onto Windows
 * roles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.IO.Compression;

// Draws Windows pointer sets from scratch: a look, a colour, an optional theme, a busy
// animation and a left-hand variant, written out as .cur and .ani files.
internal static partial class SlyCursor
{
    // Busy shapes, drawn in place of the default ring.
    static List<Shape> BusyShapes(string kind, float cx, float cy, float sc, int frame)
    {
        // An unknown kind matches no case, so the caller gets an empty list and nothing busy is
        // drawn.
        var s = new List<Shape>();
        // t goes from 0 to 11/12 of a full turn, so frame 12 would equal frame 0 and the loop
        // shows no seam.
        double t = frame / 12.0 * 2 * Math.PI; // twelve frames make one loop
        switch (kind)
        {
            case "dots": // three dots hopping out of phase
                for (int k = 0; k < 3; k++)
                {
                    // Only the positive half of each sine lifts a dot, by up to 6.5 units, so each
                    // dot rests on the baseline for half its cycle; the 0.9 phase step staggers
                    // the three hops.
                    float d = (float)(6.5 * Math.Max(0, Math.Sin(t - k * 0.9)));
                    // The dots sit at -8.8, 0 and +8.8 units across the centre, and a hop moves a
                    // dot upward because y grows downward.
                    float px = cx + (k - 1) * 8.8f * sc, py = cy + 3.5f * sc - d * sc;
                    float r = 3.5f * sc;
                    s.Add(new Shape { Path = Ell(px - r, py - r, 2 * r, 2 * r), Accent = true });
                }
                break;
            case "orbit": // eight dots circling, shrinking along the tail
                for (int k = 0; k < 8; k++)
                {
                    // Subtracting pi/2 puts the leading dot (k = 0) straight above the centre on
                    // frame 0, and each later dot trails it by 0.62 radians.
                    double a = t - k * 0.62 - Math.PI / 2;
                    // Dot radius falls from 3.3 at k = 0 to 3.3 × 2/9 ≈ 0.73 at k = 7, which gives
                    // the tapering tail.
                    float rr = 3.3f * sc * (1f - k / 9f), orr = 9.8f * sc;
                    s.Add(new Shape { Path = Ell(cx + orr * (float)Math.Cos(a) - rr, cy + orr * (float)Math.Sin(a) - rr, 2 * rr, 2 * rr), Accent = true });
                }
                break;
            case "pulse": // a breathing dot inside a ring
                {
                    var ring = new GraphicsPath();
                    ring.AddEllipse(cx - 11 * sc, cy - 11 * sc, 22 * sc, 22 * sc);
                    // The ring is a stroke because Width is set; the floor of 1.2 keeps it visible
                    // at small scales.
                    s.Add(new Shape { Path = ring, Accent = true, Width = Math.Max(1.2f, 1.7f * sc) });
                    // The dot radius eases from 3.4 at frame 0 to 8.6 at frame 6 (t = pi) and
                    // back, scaled by sc.
                    float dr = (3.4f + 5.2f * (float)(0.5 - 0.5 * Math.Cos(t))) * sc;
                    s.Add(new Shape { Path = Ell(cx - dr, cy - dr, 2 * dr, 2 * dr), Accent = true });
                    break;
                }
            case "bars": // five bars like an equaliser
                for (int k = 0; k < 5; k++)
                {
                    // Bar heights swing between 5 and 16 units, with each bar 1.15 radians behind
                    // its neighbour; every bar is centred on cy, so it grows both up and down.
                    float h = (5f + 11f * (float)(0.5 + 0.5 * Math.Sin(t + k * 1.15))) * sc;
                    float bw = 3.4f * sc;
                    // The five bars are centred at -12, -6, 0, 6 and 12 units from cx.
                    s.Add(new Shape { Path = RRect(cx + (k - 2) * 6f * sc - bw / 2, cy - h / 2, bw, h, 1.4f * sc), Accent = true });
                }
                break;
        }
        return s;
    }

    // The default ring: a 300-degree arc turning 30 degrees a frame.
    static Shape Spinner(float cx, float cy, float r, float w, int frame)
    {
        var p = new GraphicsPath();
        // GDI+ measures angles clockwise from the positive x axis, so -90 starts the arc at the
        // top. At 30 degrees a frame, twelve frames make exactly one turn, which matches the
        // twelve busy frames in Make.
        p.AddArc(cx - r, cy - r, 2 * r, 2 * r, frame * 30 - 90, 300);
        return new Shape { Path = p, Accent = true, Width = w };
    }

    // The roles that are mirrored in a left-handed set.
    static bool LeftRole(string r)
    {
        // Seven roles are mirrored; all others, such as resize arrows, keep their drawing as is.
        return r == "Arrow" || r == "Help" || r == "AppStarting" || r == "NWPen" || r == "Hand" || r == "Pin" || r == "Person";
    }

    // A left-handed set reverses the pixels of each row of the mirrored roles; the
    // hot-spot moves to the other side.
    static Img DrawRole(string role, Look k, int size, int frame)
    {
        var img = DrawRoleCore(role, k, size, frame);
        if (k.Mirror && LeftRole(role))
        {
            // Each row is reversed in place within the flat pixel array, row y starting at y × W.
            for (int y = 0; y < img.H; y++) Array.Reverse(img.Px, y * img.W, img.W);
            // The hot-spot is reflected about the last column, e.g. width 32 and HotX 3 give 28.
            img.HotX = img.W - 1 - img.HotX;
        }
        return img;
    }

    /// <summary>
    /// Gets its result in two ways. A pixel look at any size but 16 is built by nearest-neighbour
    /// enlargement of the 16 px drawing. Every other case is drawn in a 32-unit design space scaled
    /// to size, with the effect passes painted in order so each later pass covers the earlier ones.
    /// </summary>
    static Img DrawRoleCore(string role, Look k, int size, int frame)
    {
        // A pixel set is drawn at 16 px and enlarged by whole steps.
        if (k.Pixel && size != 16)
        {
            // The recursion stops at once, because the call passes size 16.
            var sm = DrawRoleCore(role, k, 16, frame);
            // The factor is a whole number and rounds down, e.g. 40 gives 2; sizes under 32 give
            // 1.
            int f = Math.Max(1, size / 16);
            var big = new Img
            {
                W = size,
                H = size,
                HotX = Math.Min(size - 1, sm.HotX * f),
                HotY = Math.Min(size - 1, sm.HotY * f),
                Px = new int[size * size]
            };
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    big.Px[y * size + x] = sm.Px[Math.Min(15, y / f) * 16 + Math.Min(15, x / f)];
            return big;
        }
        float hx, hy;
        var shapes = Shapes(role, k, frame, out hx, out hy);
        using (var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb))
        {
            using (var g = Graphics.FromImage(bmp))
            {
                // Pixel looks turn off anti-aliasing and pixel offset so edges stay hard.
                g.SmoothingMode = k.Pixel ? SmoothingMode.None : SmoothingMode.AntiAlias;
                g.PixelOffsetMode = k.Pixel ? PixelOffsetMode.None : PixelOffsetMode.HighQuality;
                // Shapes and hot-spot are in 32-unit coordinates; this maps them onto the bitmap,
                // e.g. factor 2 at 64 px.
                g.ScaleTransform(size / 32f, size / 32f);
                // Extras: a drop shadow down-right, the lifted paper underside, a glow
                // and a sticker edge.
                if (k.Shadow)
                {
                    using (var sh = new SolidBrush(k.ShadowCol))
                    using (var co = new Pen(k.ShadowCol, k.Pen) { LineJoin = LineJoin.Round })
                    {
                        // The shadow is the same shape list drawn again at an offset; the inverse
                        // translation below restores the transform for later passes.
                        g.TranslateTransform(k.ShadowX, k.ShadowY);
                        foreach (var s in shapes)
                        {
                            // Strokes are widened by k.Pen, and the pen width is put back for the
                            // next shape. Filled shapes get both an outline and a fill, and hollow
                            // filled shapes cast no shadow.
                            if (s.Width > 0) { co.Width = s.Width + k.Pen; g.DrawPath(co, s.Path); co.Width = k.Pen; }
                            else if (!s.Hollow) { g.DrawPath(co, s.Path); g.FillPath(sh, s.Path); }
                        }
                        g.TranslateTransform(-k.ShadowX, -k.ShadowY);
                    }
                }
                if (k.Paper)
                {
                    using (var ltb = new SolidBrush(k.Under))
                    using (var ltp = new Pen(k.Under, k.Pen) { LineJoin = LineJoin.Round })
                    {
                        // The underside is offset 1.5 right and 1.7 down. Over shapes, hollow
                        // shapes and filled accents are skipped, so only the main body lifts.
                        g.TranslateTransform(1.5f, 1.7f);
                        foreach (var s in shapes)
                        {
                            if (s.Hollow || s.Over || (s.Accent && s.Width == 0)) continue;
                            if (s.Width > 0) { ltp.Width = s.Width; g.DrawPath(ltp, s.Path); ltp.Width = k.Pen; }
                            else { g.DrawPath(ltp, s.Path); g.FillPath(ltb, s.Path); }
                        }
                        g.TranslateTransform(-1.5f, -1.7f);
                    }
                }
                if (k.Glow)
                {
                    // Five translucent strokes are drawn widest first. The alpha-24 passes
                    // overlap, so the glow gets denser near the outline.
                    for (int t = 5; t >= 1; t--)
                    {
                        using (var gw = new Pen(Color.FromArgb(24, k.Line), k.Pen) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                        {
                            foreach (var s in shapes)
                            {
                                if (s.Hollow || s.Feature) continue;
                                // Filled shapes grow 1.1 units per step and strokes or warnings
                                // grow 0.45, e.g. pen 1.5 at t = 5 gives 7.0 for a fill.
                                gw.Width = (s.Width > 0 ? s.Width : 0) + k.Pen + t * (s.Width > 0 || s.Warn ? 0.45f : 1.1f);
                                g.DrawPath(gw, s.Path);
                            }
                        }
                    }
                }
                // Sticker strokes go first, so the fills sit inside the cut edge.
                if (k.Sticker)
                    using (var st = new Pen(k.Key, k.Pen) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                    foreach (var s in shapes)
                    {
                        if (s.Hollow || s.Feature) continue;
                        // 2.4 units wider than the outline, so a Key-coloured border of about 1.2
                        // units shows outside the line once the outline is drawn on top.
                        st.Width = (s.Width > 0 ? s.Width : 0) + k.Pen + 2.4f;
                        g.DrawPath(st, s.Path);
                    }
                // Rounded looks use round joins; others use mitres capped at 3 so sharp tips do
                // not spike.
                using (var line = new Pen(k.Line, k.Pen) { LineJoin = k.Round > 0 ? LineJoin.Round : LineJoin.Miter, MiterLimit = 3f })
                {
                    foreach (var s in shapes)
                    {
                        // Over shapes get their outline in the next loop, directly before their
                        // own fill, so they can cover shapes drawn earlier.
                        if (s.Hollow || s.Over) continue;
                        if (s.Width > 0)
                        {
                            // A stroke is outlined k.Pen wider than its later fill stroke, so
                            // about k.Pen/2 of line colour shows on each side.
                            using (var pen = new Pen(k.Line, s.Width + k.Pen) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                                g.DrawPath(pen, s.Path);
                        }
                        else g.DrawPath(line, s.Path);
                    }
                }
                // Shape by shape: its over-line, then its fill.
                using (var ln = new Pen(k.Line, k.Pen) { LineJoin = LineJoin.Round })
                    foreach (var s in shapes)
                    {
                        if (s.Over && !s.Hollow && !s.Feature)
                        {
                            // A shape's own Pen value takes precedence over the look's pen width
                            // when it is positive.
                            ln.Width = s.Pen > 0 ? s.Pen : k.Pen;
                            g.DrawPath(ln, s.Path);
                        }
                        // Hollow shapes are filled in line colour. Warning shapes get a fixed
                        // colour unless the style is contrast or neon, or accent and fill are the
                        // same colour. Otherwise accent shapes use the accent and the rest use the
                        // fill.
                        Color fill = s.Hollow ? k.Line
                            : s.Warn && k.Style != "contrast" && k.Style != "neon" && k.Accent.ToArgb() != k.Fill.ToArgb() ? Color.FromArgb(0xE8, 0x11, 0x23)
                            : s.Accent ? k.Accent : k.Fill;
                        // In neon, warnings and strokes fall back to the fill colour; a Tint set
                        // on the shape overrides both this and the rule above.
                        if (k.Style == "neon" && (s.Warn || s.Width > 0)) fill = k.Fill;
                        if (s.Tint.HasValue) fill = s.Tint.Value;
                        // Hollow and tinted shapes are never given the gradient; strokes pass a
                        // null path, so GradBrush works from the bounds alone.
                        using (Brush b = k.Gradient && !s.Hollow && !s.Tint.HasValue
                                ? GradBrush(k, s.Path.GetBounds(), s.Width > 0 ? null : s.Path) : new SolidBrush(fill))
                        if (s.Width > 0)
                        {
                            using (var pen = new Pen(b, s.Width) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                                g.DrawPath(pen, s.Path);
                        }
                        else g.FillPath(b, s.Path);
                    }
                // Hologram: a light edge and thin light stripes, clipped to the body.
                if (k.Holo)
                    foreach (var s in shapes)
                    {
                        // The holo, halftone and blueprint passes all skip strokes, hollow shapes
                        // and tinted shapes, and clip to the filled path so patterns stay inside
                        // it.
                        if (s.Hollow || s.Width > 0 || s.Tint.HasValue) continue;
                        var b = s.Path.GetBounds();
                        g.SetClip(s.Path);
                        using (var st = new Pen(Color.FromArgb(150, 255, 255, 255), 1.5f) { LineJoin = LineJoin.Round })
                            g.DrawPath(st, s.Path);
                        using (var pen = new Pen(Color.FromArgb(46, 255, 255, 255), 0.6f))
                            for (float y = (float)Math.Ceiling(b.Y / 3) * 3; y < b.Bottom; y += 3)
                                g.DrawLine(pen, b.X - 1, y, b.Right + 1, y);
                        g.ResetClip();
                    }
                // Halftone: the underside colour in a grid of dots, growing towards the base.
                if (k.Halftone)
                    foreach (var s in shapes)
                    {
                        if (s.Hollow || s.Width > 0 || s.Tint.HasValue) continue;
                        var b = s.Path.GetBounds();
                        g.SetClip(s.Path);
                        using (var dot = new SolidBrush(k.Under))
                        {
                            int row = 0;
                            // Rows are 2.4 units apart. Odd rows shift by half a step to make a
                            // staggered grid, and both loops run 1 unit past the bounds so edge
                            // dots are not lost.
                            for (float y = (float)Math.Ceiling(b.Y / 2.4f) * 2.4f; y < b.Bottom + 1; y += 2.4f, row++)
                            {
                                // Radius grows linearly from 0.25 at the top to 1.1 at the bottom,
                                // e.g. halfway down gives 0.675. Max(1, Height) guards against a
                                // zero-height shape.
                                float rr = 0.25f + 0.85f * Math.Max(0f, Math.Min(1f, (y - b.Y) / Math.Max(1f, b.Height)));
                                for (float x = (float)Math.Ceiling(b.X / 2.4f) * 2.4f + (row % 2 == 0 ? 0 : 1.2f); x < b.Right + 1; x += 2.4f)
                                    g.FillEllipse(dot, x - rr, y - rr, 2 * rr, 2 * rr);
                            }
                        }
                        g.ResetClip();
                    }
                // Blueprint: graph paper in the line colour, clipped to the body; strokes
                // and tinted shapes are left solid.
                if (k.Blue)
                    foreach (var s in shapes)
                    {
                        if (s.Hollow || s.Width > 0 || s.Tint.HasValue) continue;
                        var b = s.Path.GetBounds();
                        g.SetClip(s.Path);
                        using (var grid = new Pen(Color.FromArgb(70, k.Line), 0.5f))
                        {
                            for (float x = (float)Math.Ceiling(b.X / 3) * 3; x < b.Right; x += 3)
                                g.DrawLine(grid, x, b.Y - 1, x, b.Bottom + 1);
                            for (float y = (float)Math.Ceiling(b.Y / 3) * 3; y < b.Bottom; y += 3)
                                g.DrawLine(grid, b.X - 1, y, b.Right + 1, y);
                        }
                        g.ResetClip();
                    }
                // Gloss: a white wash over the top half of the body, fading downwards.
                if (k.Gloss)
                {
                    // The wash spans the union of all filled shapes, so one gradient runs across
                    // the whole body rather than restarting per part.
                    var body = RectangleF.Empty;
                    foreach (var s in shapes)
                        if (!s.Hollow && s.Width == 0) body = body.IsEmpty ? s.Path.GetBounds() : RectangleF.Union(body, s.Path.GetBounds());
                    // Bodies under 2 units in either direction get no gloss.
                    if (body.Width >= 2 && body.Height >= 2)
                    using (var sheen = new LinearGradientBrush(new RectangleF(body.X, body.Y, body.Width, body.Height * 0.5f + 0.01f),
                        Color.FromArgb(130, 255, 255, 255), Color.FromArgb(8, 255, 255, 255), 90f))
                        foreach (var s in shapes)
                        {
                            if (s.Hollow || s.Width > 0) continue;
                            g.SetClip(s.Path);
                            g.FillRectangle(sheen, body.X, body.Y, body.Width, body.Height * 0.5f);
                            g.ResetClip();
                        }
                }
            }
            Img img = FromBitmap(bmp);
            float fx = size / 32f;
            // The hot-spot is scaled from design units and clamped inside the image, e.g. hx 10.4
            // at 64 px rounds 20.8 to 21.
            img.HotX = Math.Max(0, Math.Min(size - 1, (int)Math.Round(hx * fx)));
            img.HotY = Math.Max(0, Math.Min(size - 1, (int)Math.Round(hy * fx)));
            return img;
        }
    }

    // Draws a full set into dir as .cur and .ani files and returns a JSON summary.
    static string Make(string style, string color, string name, string dir, string theme = null, bool mirror = false, string busy = null)
    {
        // Returns a failure JSON without drawing anything when no folder is given.
        if (string.IsNullOrEmpty(dir)) return "{\"ok\":false,\"error\":\"no --dir\"}";
        Look k = MakeLook(style, color);
        k.Mirror = mirror;
        // A busy kind is only applied when it appears in BusyKinds after lower-casing; otherwise
        // k.Busy keeps what MakeLook set.
        if (!string.IsNullOrEmpty(busy) && Array.IndexOf(BusyKinds, busy.ToLowerInvariant()) >= 0) k.Busy = busy.ToLowerInvariant();
        string chosenTheme = "";
        // The theme is matched ignoring case, and the listed spelling is stored. An unknown or
        // null theme leaves chosenTheme as "", which means no theme.
        foreach (var tn in Themes) if (string.Equals(tn[0], theme, StringComparison.OrdinalIgnoreCase)) { k.Theme = tn[0]; chosenTheme = tn[0]; }
        // Creates the folder if needed; existing files with the same names are overwritten below.
        Directory.CreateDirectory(dir);
        var made = new StringBuilder();
        int n = 0;
        foreach (string role in Roles)
        {
            bool ani = role == "Wait" || role == "AppStarting";
            // The busy roles (Wait, AppStarting) are animations of twelve frames;
            // every other role is one still frame per size.
            var ptr = new Ptr { Ani = ani, Jif = 4 };
            for (int frame = 0; frame < (ani ? 12 : 1); frame++)
            {
                var sizes = new List<Img>();
                // Animated roles use four sizes from 32 to 128; still roles use WinSizes.
                int[] set = ani ? new[] { 32, 64, 96, 128 } : WinSizes;
                foreach (int sz in set) sizes.Add(DrawRole(role, k, sz, frame));
                // Frames holds one list per frame, and each list holds one image per size in set
                // order.
                ptr.Frames.Add(sizes);
            }
            string ext = ani ? ".ani" : ".cur";
            // A still role writes only its single frame; an animated role writes all twelve.
            File.WriteAllBytes(Path.Combine(dir, role + ext), ani ? WriteAni(ptr) : WriteCur(ptr.Frames[0]));
            // The comma goes before every entry but the first, which keeps the roles array valid
            // JSON.
            made.Append(n++ > 0 ? "," : "").Append("{\"role\":").Append(Q(role)).Append(",\"file\":").Append(Q(role + ext))
                .Append(",\"from\":\"drawn\",\"frames\":").Append(ptr.Frames.Count)
                .Append(",\"sizes\":").Append(Q(ani ? "32 64 96 128" : "32 48 64 96 128"))
                .Append(",\"added\":0}");
        }
        // Called only after every role file exists in dir.
        Preview(dir);
        string sname = StyleName(k.Style);
        if (string.IsNullOrEmpty(name)) name = "BelvaRia " + sname;
        string about = sname + " pointers" + (mirror ? " for the left hand" : "") + " drawn by BelvaRia on this PC, in " + ColorWord(k.Fill)
            + (chosenTheme != "" ? ", with " + ThemeWords(chosenTheme) : "")
            + (chosenTheme == "" && k.Busy != "ring" ? "; the busy pointer is " + BusyWords(k.Busy) : "") + ". Free to use and share (CC0).";
        return "{\"ok\":true,\"kind\":\"made\",\"how\":\"drawn\",\"name\":" + Q(name) + ",\"author\":\"BelvaRia\",\"licence\":\"CC0-1.0\","
            + "\"about\":" + Q(about) + ",\"origin\":\"belvaria\",\"version\":\"1\",\"cover\":\"\",\"licencefile\":\"\",\"enlarged\":0,"
            + "\"variants\":[],\"variant\":\"\",\"roles\":[" + made + "],\"problems\":[]}";
    }

    /// <summary>
    /// Turns a theme key into words for the summary; an unknown key is returned unchanged.
    /// </summary>
    public static string ThemeWords(string t)
    {
        switch (t)
        {
            case "pumpkin": return "pumpkins";
            case "bat": return "bats";
            case "ghost": return "ghosts";
            case "skull": return "skulls";
            case "sugarskull": return "sugar skulls";
            case "flower": return "marigolds";
            case "papel": return "papel picado stars";
            case "flame": return "candle flames";
            case "winter": return "snowflakes and fir trees";
            case "space": return "planets, moons and rockets";
            case "paws": return "paw prints and bones";
            case "ocean": return "fish, shells and starfish";
            case "garden": return "butterflies and bees";
            case "hearts": return "hearts";
            case "arcade": return "spinning coins";
            case "weather": return "suns, clouds and raindrops";
            case "coffee": return "coffee cups and beans";
            case "music": return "vinyl records and notes";
            case "focus": return "clocks and check marks";
            case "travel": return "compasses and aeroplanes";
            case "fruit": return "strawberries and oranges";
            case "clover": return "four-leaf clovers";
            default: return t;
        }
    }
    /// <summary>
    /// Any kind not listed, including null and "ring", is described as a turning ring.
    /// </summary>
    public static string BusyWords(string b)
    {
        switch (b)
        {
            case "dots": return "three hopping dots";
            case "orbit": return "a comet of dots";
            case "pulse": return "a breathing dot in a ring";
            case "bars": return "five bars like an equaliser";
            default: return "a turning ring";
        }
    }
    /// <summary>
    /// Any unknown or null style name is shown as Classic.
    /// </summary>
    public static string StyleName(string s)
    {
        switch (s)
        {
            case "puffy": return "Puffy";
            case "halftone": return "Halftone";
            case "paper": return "Paper cut";
            case "holo": return "Hologram";
            case "blueprint": return "Blueprint";
            case "rounded": return "Rounded";
            case "contrast": return "High contrast";
            case "neon": return "Neon";
            case "sticker": return "Sticker";
            case "glass": return "Glass";
            case "aurora": return "Aurora";
            case "chrome": return "Chrome";
            case "pixel": return "Pixel";
            case "pop": return "Pop";
            case "facet": return "Facet";
            default: return "Classic";
        }
    }
    /// <summary>
    /// Alpha is dropped, e.g. an opaque colour (255, 128, 0) gives "#FF8000".
    /// </summary>
    static string ColorWord(Color c) { return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }

    // Zips a pack folder's .cur/.ani files, pack.ini, cover.png and LICENSE.txt into dest.
    static string Build(string dir, string dest)
    {
        // Fails when the destination is empty, the folder is missing, or it has no pack.ini.
        if (string.IsNullOrEmpty(dest) || !Directory.Exists(dir) || !File.Exists(Path.Combine(dir, "pack.ini")))
            return "{\"ok\":false,\"error\":\"no pack folder with a pack.ini\"}";
        // The zip is written under a .part name and only renamed to dest once it is complete, so a
        // failed build never leaves a half-written dest.
        string part = dest + ".part";
        // A stale .part from an earlier run is removed because Create mode needs a new file.
        if (File.Exists(part)) File.Delete(part);
        int files = 0;
        using (var zip = ZipFile.Open(part, ZipArchiveMode.Create))
        {
            // Only files directly in dir are read; subfolders are not searched.
            foreach (string f in Directory.GetFiles(dir))
            {
                string name = Path.GetFileName(f), ext = Path.GetExtension(f).ToLowerInvariant();
                // Pointer files are chosen by extension, and the other three by exact name,
                // ignoring case in both.
                if (ext != ".cur" && ext != ".ani" && !name.Equals("pack.ini", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("cover.png", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("LICENSE.txt", StringComparison.OrdinalIgnoreCase)) continue;
                zip.CreateEntryFromFile(f, name, CompressionLevel.Optimal); files++;
            }
        }
        // File.Move does not overwrite, so an existing dest is deleted first.
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(part, dest);
        return "{\"ok\":true,\"file\":" + Q(dest) + ",\"files\":" + files + "}";
    }

    // The Windows role an X cursor name stands for, or "" when none does.
    public static string XRole(string name)
    {
        // Each XNames entry holds the Windows role first and its X names after it, so index 0 is
        // skipped in the search; the first match wins.
        foreach (var n in XNames) for (int i = 1; i < n.Length; i++)
                if (string.Equals(n[i], name, StringComparison.OrdinalIgnoreCase)) return n[0];
        return "";
    }
    public static bool IsXcurPath(string full)
    {
        // Backslashes are converted, so Windows and Unix paths are checked the same way.
        full = full.Replace('\\', '/');
        int i = full.LastIndexOf('/');
        // The last slash must be at index 7 or more so that the text up to and including it can
        // end with "cursors/", e.g. "a/cursors/left_ptr" passes.
        if (i < 7 || !full.Substring(0, i + 1).EndsWith("cursors/", StringComparison.OrdinalIgnoreCase)) return false;
        string name = full.Substring(i + 1);
        // X cursor files have no extension, so any name with a dot is rejected, as is any name
        // XRole does not know.
        return name.IndexOf('.') < 0 && XRole(name) != "";
    }
    // The last folder name of a path.
    static string XVariant(string dir)
    {
        // Trailing slashes are removed first, so "themes/dark/" gives "dark"; a name without any
        // slash is returned whole.
        string d = dir.TrimEnd('/');
        return d.Contains("/") ? d.Substring(d.LastIndexOf('/') + 1) : d;
    }
}
