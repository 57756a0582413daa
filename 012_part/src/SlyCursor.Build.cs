/*
 * Turns a picture or a .cfg list into a .cur or .ani pointer file, and renders PNG preview strips
 * of a pointer folder, of its busy animation and of a recoloured look. One parses the input, lays
 * the hotspot while the picture is still at its own size, may spin a single frame into an
 * animation, caps sizes at 128, writes the file and answers with a JSON string. ParseCfg builds a
 * Ptr whose Frames holds one row per animation step, with one picture per size in each row.
 * Preview draws each role twice, on a light band and a dark band, then calls BusyStrip. LookJson
 * draws the same two-band strip from DrawRole, and GradBrush, Lerp and FromHsl build the fills a
 * look's style asks for.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

// Builds Windows pointer files (.cur, .ani) from pictures and .cfg lists, and draws the
// preview strips of a pointer set and of a look.
internal static partial class SlyCursor
{
    /// <summary>
    /// Gives the last segment of the folder part of a '/'-separated path: "a/b/c.inf" gives "b",
    /// "b/c.inf" gives "b", and a bare "c.inf" gives "".
    /// </summary>
    static string VariantName(string infPath)
    {
        // The folder part is everything before the final '/'; a path with no '/' has none, so the
        // result is empty.
        string f = infPath.Contains("/") ? infPath.Substring(0, infPath.LastIndexOf('/')) : "";
        return f.Contains("/") ? f.Substring(f.LastIndexOf('/') + 1) : f;
    }

    /// <summary>
    /// Joins the Q form of each item with commas inside square brackets; an empty list gives "[]".
    /// </summary>
    static string Arr(List<string> l)
    {
        var b = new StringBuilder("[");
        // The separator goes before every item but the first, so no trailing comma is left to
        // trim.
        for (int i = 0; i < l.Count; i++) b.Append(i > 0 ? "," : "").Append(Q(l[i]));
        return b.Append("]").ToString();
    }

    // Builds one pointer from a picture or .cfg and writes it into the folder. Shared by --build and --import.
    static string One(string file, string dir, string role, string hot, string spin = null, string outName = null)
    {
        // Every failure comes back as an {"ok":false,...} string rather than an exception, so
        // callers can pass the answer on unchanged.
        if (string.IsNullOrEmpty(dir) || !File.Exists(file)) return "{\"ok\":false,\"error\":\"no such file\"}";
        // RoleOf returning "" is how an unknown role is recognised; from here on role holds the
        // value RoleOf gave back.
        role = RoleOf(role); if (role == "") return "{\"ok\":false,\"error\":\"no such role\"}";
        if (new FileInfo(file).Length > MaxAni) return "{\"ok\":false,\"error\":\"the file is too large\"}";
        Ptr c;
        // A .cfg whose picture is missing, oversized, badly compressed or not a PNG at all would
        // otherwise come back as an unexplained error; name what was wrong with it instead.
        try { c = file.ToLowerInvariant().EndsWith(".cfg") ? ParseCfg(file) : ParseAny(File.ReadAllBytes(file), Path.GetFileName(file)); }
        catch (Exception e) { return "{\"ok\":false,\"error\":" + Q("not a pointer SlyPilot can read: " + e.Message) + "}"; }

        // The spot is laid in when the picture is still a picture. Rescaling first would smear it.
        if (!string.IsNullOrEmpty(hot) && (file.ToLowerInvariant().EndsWith(".png") || file.ToLowerInvariant().EndsWith(".cfg")))
        {
            // pixels is true only for exactly two comma-separated integers, as in "5,3". Anything
            // else, such as "tl" or "center", is treated as an anchor name and handed to Anchor.
            var hp = hot.Split(','); int hx, hy; bool pixels = hp.Length == 2 && int.TryParse(hp[0], out hx) && int.TryParse(hp[1], out hy);
            // The parsed spot is clamped per picture below, so "5,40" on a 32x32 picture gives
            // HotX 5 and HotY 31, while a 48x48 picture in the same pointer keeps 5,40.
            int sx = int.TryParse(hp[0], out hx) ? hx : 0; int sy = hp.Length > 1 && int.TryParse(hp[1], out hy) ? hy : 0;
            foreach (var row in c.Frames) foreach (var i in row)
            {
                // Each frame and each size gets its own clamp or anchor, because sizes differ and
                // an anchor follows that picture's own art.
                if (pixels) { i.HotX = Math.Max(0, Math.Min(i.W - 1, sx)); i.HotY = Math.Max(0, Math.Min(i.H - 1, sy)); }
                else Anchor(i, hot);
            }
        }

        // A single frame can be turned into a spin.
        if (!string.IsNullOrEmpty(spin) && int.TryParse(spin, out int n) && n >= 2 && n <= 36 && c.Frames.Count == 1)
        {
            // The last picture in the only frame's row is the source; after ParseCfg sorts sizes
            // ascending, that is the largest one.
            var src = c.Frames[0][c.Frames[0].Count - 1];
            c.Frames.Clear();
            for (int s = 0; s < n; s++)
            {
                c.Frames.Add(new List<Img> { Rotate(src, 360.0 * s / n) });
            }
            // The spin lasts about 48 jiffies (60ths of a second) in total: n = 12 gives 4 per
            // step, and n = 36 would give 1 but is raised to 2.
            c.Ani = true; c.Jif = Math.Max(2, 48 / n);
        }
        // No size above 128: larger pictures are scaled down to it.
        foreach (var row in c.Frames)
            for (int s = 0; s < row.Count; s++)
                if (row[s].W > 128) row[s] = Scale(row[s], 128);
        // AddSizes runs after the 128 cap, and the number it returns is reported to the caller as
        // "added".
        int added = AddSizes(c);
        Directory.CreateDirectory(dir);
        // More than one frame row means an animation, so the extension and the writer both follow
        // Frames.Count.
        string ext = c.Frames.Count > 1 ? ".ani" : ".cur";
        // A missing name, or one not made of 1 to 40 letters, digits, '_' or '-', falls back to
        // the role plus the time as HHmmss, such as "Arrow_142305".
        string name = string.IsNullOrEmpty(outName) || !Regex.IsMatch(outName, "^[A-Za-z0-9_-]{1,40}$")
            ? role + "_" + DateTime.Now.ToString("HHmmss") : outName;
        string outName2 = name + ext;
        File.WriteAllBytes(Path.Combine(dir, outName2), c.Frames.Count > 1 ? WriteAni(c) : WriteCur(c.Frames[0]));
        return "{\"ok\":true,\"role\":" + Q(role) + ",\"file\":" + Q(outName2) + ",\"frames\":" + c.Frames.Count + ",\"added\":" + added + "}";
    }

    // Lay the hotspot on the picture's art: its top-left ("tl") or bottom-left ("bl") tip,
    // its centre ("center"), or the middle of its top edge ("top").
    public static void Anchor(Img i, string how)
    {
        // left/top start past the far edge and right/bottom at -1, so the first art pixel sets all
        // four; best starts at int.MaxValue so the first candidate always wins.
        int left = i.W, top = i.H, right = -1, bottom = -1, best = int.MaxValue, x = 0, y = 0;
        for (int dy = 0; dy < i.H; dy++) for (int dx = 0; dx < i.W; dx++)
        {
            // A pixel counts as art only at alpha 128 or more. The shift keeps the sign, so a high
            // alpha gives a negative int, which the uint cast turns into a value well above 128.
            if ((uint)(i.Px[dy * i.W + dx] >> 24) < 128) continue;
            left = Math.Min(left, dx); top = Math.Min(top, dy); right = Math.Max(right, dx); bottom = Math.Max(bottom, dy);
            // For "bl" the distance is measured to the bottom-left corner: on a 32x32 picture the
            // pixel (2,30) scores 2 + 1 = 3. For "tl" it is dx + dy, and on a tie the pixel found
            // first in row order is kept.
            int d = how == "bl" ? dx + (i.H - 1 - dy) : dx + dy;    // how far towards the named corner
            if (how == "tl" || how == "bl") { if (d < best) { best = d; x = dx; y = dy; } }
        }
        // A fully transparent picture leaves its hotspot as it was. For any name other than the
        // four listed, x and y stay 0.
        if (right < 0) return;
        if (how == "center") { x = (left + right) / 2; y = (top + bottom) / 2; }
        else if (how == "top")
        {
            // The middle of the first unbroken run of art in the top row.
            int b0 = -1, b1 = -1;
            for (int dx = 0; dx < i.W; dx++)
            {
                // Only the topmost art row is scanned. With art at columns 10 to 14 and again at
                // 20, the scan stops at 15, so b0 = 10 and b1 = 14, and x = 12.
                bool hit = (uint)(i.Px[top * i.W + dx] >> 24) >= 128;
                if (hit && b0 < 0) b0 = dx;
                if (hit) b1 = dx; else if (b0 >= 0) break;
            }
            x = (b0 + b1) / 2; y = top;     // top of the silhouette
        }
        i.HotX = x; i.HotY = y;
    }

    /// <summary>
    /// Each line reads "size hotX hotY picture.png [delayMs]"; blank lines and lines starting with
    /// '#' are skipped. Pictures are grouped by their size field, each group becomes one column of
    /// the frame rows, and a missing delay counts as 0.
    /// </summary>
    public static Ptr ParseCfg(string cfg)
    {
        // Picture names are taken as relative to the .cfg's own folder, whatever the working
        // directory is.
        string dir = Path.GetDirectoryName(Path.GetFullPath(cfg));
        // per size, its pictures, each with its own delay in milliseconds
        var by = new List<KeyValuePair<int, List<KeyValuePair<Img, int>>>>();
        int lines = 0;
        foreach (var raw in File.ReadAllLines(cfg))
        {
            string ln = raw.Trim();
            if (ln == "" || ln.StartsWith("#")) continue;
            Need(++lines <= 200, "too many lines");                       // bound the loop; the file can list many
            // Fields split on any run of whitespace; anything past the fifth field is ignored.
            var fld = Regex.Split(ln, @"\s+");
            int size = 0, hx = 0, hy = 0, dly = 0;
            // The delay is parsed only when a fifth field exists, so a four-field line passes with
            // dly left at 0.
            Need(fld.Length >= 4 && int.TryParse(fld[0], out size) && int.TryParse(fld[1], out hx) && int.TryParse(fld[2], out hy)
                 && (fld.Length < 5 || int.TryParse(fld[4], out dly)), "a line SlyPilot cannot read: " + ln);
            // The name must equal its own file name, so anything with a folder part, such as
            // "../x.png", is refused before it is joined to dir.
            Need(fld[3] == Path.GetFileName(fld[3]) && fld[3].ToLowerInvariant().EndsWith(".png"), "a picture outside its folder: " + fld[3]);
            string png = Path.Combine(dir, fld[3]);
            Need(File.Exists(png) && new FileInfo(png).Length <= MaxOther, "missing or too large: " + fld[3]);
            byte[] b = File.ReadAllBytes(png);
            var im = DecodePng(b, 0, b.Length);
            if (im.W != im.H)   // a pointer is square: pad a wider or taller picture out
            {
                // The picture is copied row by row into the top-left of a square of the larger
                // side; the new int array starts at zero, so the padding is fully transparent.
                int s = Math.Max(im.W, im.H); var sq = new Img { W = s, H = s, Px = new int[s * s] };
                for (int r = 0; r < im.H; r++) Array.Copy(im.Px, r * im.W, sq.Px, r * s, im.W);
                im = sq;
            }
            // The hotspot is clamped to the padded square, so a value past the edge lands on the
            // last row or column.
            im.HotX = Math.Max(0, Math.Min(im.W - 1, hx)); im.HotY = Math.Max(0, Math.Min(im.H - 1, hy));
            // Lines are grouped by the size number they declare, not by the picture's measured
            // size; a size seen again adds a frame to its existing group.
            int gi = by.FindIndex(x => x.Key == size);
            if (gi < 0) { by.Add(new KeyValuePair<int, List<KeyValuePair<Img, int>>>(size, new List<KeyValuePair<Img, int>>())); gi = by.Count - 1; }
            by[gi].Value.Add(new KeyValuePair<Img, int>(im, dly));
        }
        Need(by.Count > 0, "no pictures");
        by.Sort((a, b) => a.Key.CompareTo(b.Key));
        // The frame count is the longest group's count. A shorter group repeats its last picture
        // for the remaining frames, through the Math.Min in the row loop.
        int n = 0; foreach (var g in by) n = Math.Max(n, g.Value.Count);
        Need(n <= MaxFrames, "too many frames");   // each frame is copied into every size it has
        var p = new Ptr();
        var rates = new List<int>();
        for (int j = 0; j < n; j++)
        {
            var row = new List<Img>();
            // Groups are sorted ascending by size, so every row lists its pictures from smallest
            // to largest.
            foreach (var g in by) row.Add(g.Value[Math.Min(j, g.Value.Count - 1)].Key);
            p.Frames.Add(row);
            // Timing comes only from the largest size's group, so delays written on the smaller
            // sizes' lines are not used.
            var largest = by[by.Count - 1]; int dly = largest.Value[Math.Min(j, largest.Value.Count - 1)].Value;
            // 100 ms gives (6000 + 500) / 1000 = 6 jiffies. A delay of 0 rounds to 0 and is raised
            // to 1; the ceiling is 600 jiffies, which is 10 seconds.
            rates.Add(Math.Max(1, Math.Min(600, (dly * 60 + 500) / 1000)));   // milliseconds -> the file's 1/60 s rate, rounded
        }
        // A single frame stays a static pointer with no rates, which One writes out as a .cur.
        if (n > 1) { p.Ani = true; p.Rate = rates.ToArray(); p.Jif = p.Rate[0]; }
        return p;
    }

    /// <summary>
    /// Turns the picture about its centre on a canvas of the same size, so corners that swing out
    /// are cut off; the hotspot is copied over unchanged.
    /// </summary>
    static Img Rotate(Img src, double deg)
    {
        using (var o = ToBitmap(src))
        using (var bmp = new Bitmap(src.W, src.H, PixelFormat.Format32bppArgb))
        {
            using (var g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = PixelOffsetMode.HighQuality; g.SmoothingMode = SmoothingMode.AntiAlias;
                // Move the origin to the centre, rotate, then move back, so the turn happens about
                // the middle rather than the top-left corner.
                g.TranslateTransform(src.W / 2f, src.H / 2f); g.RotateTransform((float)deg); g.TranslateTransform(-src.W / 2f, -src.H / 2f);
                g.DrawImage(o, 0, 0, src.W, src.H);
            }
            Img im = FromBitmap(bmp); im.HotX = src.HotX; im.HotY = src.HotY; return im;
        }
    }

    /// <summary>
    /// Returns the written preview.png path, or "" when no role in the folder has a pointer that
    /// could be read.
    /// </summary>
    public static string Preview(string dir)
    {
        var thumbs = new List<Img>();
        foreach (var r in Roles) {
            // A role's .cur wins over its .ani when both exist.
            string p = File.Exists(Path.Combine(dir, r + ".cur")) ? Path.Combine(dir, r + ".cur")
                : File.Exists(Path.Combine(dir, r + ".ani")) ? Path.Combine(dir, r + ".ani") : null;
            if (p == null) continue;
            try { var pp = ParseAny(File.ReadAllBytes(p), p); Img one = null;
                // From the first frame, the size closest to 48 is chosen; on a tie the earlier one
                // in the row is kept. Only a picture that is not already 48 is scaled.
                foreach (var i in pp.Frames[0]) if (one == null || Math.Abs(i.W - 48) < Math.Abs(one.W - 48)) one = i;
                thumbs.Add(one.W == 48 ? one : Scale(one, 48)); }
            catch { }
        }
        if (thumbs.Count == 0) return "";
        // Each role gets a 60-pixel cell with 8 pixels of slack in all; 5 pointers make a strip
        // 308 wide and 120 high, light on top and dark below.
        int cell = 60, w = cell * thumbs.Count + 8, bh = 2 * cell;
        string pathOut = Path.Combine(dir, "preview.png");
        using (var bmp = new Bitmap(w, bh, PixelFormat.Format32bppArgb))
        {
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(242, 242, 242));                         // light strip
                using (var dark = new SolidBrush(Color.FromArgb(32, 32, 34))) g.FillRectangle(dark, 0, cell, w, cell);   // dark strip
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Each thumbnail is centred in its cell and drawn once on each band, so it can be
                // judged against both backgrounds.
                for (int i = 0; i < thumbs.Count; i++)
                using (var b = ToBitmap(thumbs[i]))
                for (int row = 0; row < 2; row++)
                    g.DrawImage(b, 4 + i * cell + (cell - b.Width) / 2, row * cell + (cell - b.Height) / 2, b.Width, b.Height);
            }
            bmp.Save(pathOut, ImageFormat.Png);
        }
        // The busy strip is extra: if it fails, the main preview path is still returned.
        try { BusyStrip(dir); } catch { }   // and the busy animation beside it
        return pathOut;
    }

    // `busy-<millisec>.png`: the frames of the busy pointer side by side, each on paper and on dark;
    // <millisec> is how long each frame shows.
    static void BusyStrip(string dir)
    {
        // Old strips are removed first because the delay is part of the file name, and a new delay
        // would otherwise sit beside the old file.
        foreach (var old in Directory.GetFiles(dir, "busy-*.png")) { try { File.Delete(old); } catch { } }   // keep only the newest
        // Wait.ani is preferred, with AppStarting.ani used only when Wait.ani is missing; a .cur
        // busy pointer yields no strip.
        string src = File.Exists(Path.Combine(dir, "Wait.ani")) ? Path.Combine(dir, "Wait.ani")
            : File.Exists(Path.Combine(dir, "AppStarting.ani")) ? Path.Combine(dir, "AppStarting.ani") : null;
        if (src == null) return;
        Ptr p = ParseAny(File.ReadAllBytes(src), src);
        // The play order (Seq) decides the number of steps when present; otherwise the frames play
        // once each. Fewer than 2 steps is not an animation, so no strip is made.
        int nseq = p.Seq != null && p.Seq.Length > 0 ? p.Seq.Length : p.Frames.Count;
        if (nseq < 2) return;
        int[] dur = new int[nseq]; long total = 0;
        // Per-step rates are reused cyclically if shorter than the sequence, and otherwise Jif
        // applies. Jiffies become milliseconds: 6 jiffies give 100 ms.
        for (int i = 0; i < nseq; i++) { int j = p.Rate != null && p.Rate.Length > 0 ? p.Rate[i % p.Rate.Length] : p.Jif; dur[i] = Math.Max(1, j) * 1000 / 60; total += dur[i]; }
        // 10 steps of 100 ms total 1000 ms, and (1000 + 41) / 83 = 12, capped at 10 steps, so 10
        // pictures. With only 2 steps the floor of 4 applies and pictures repeat.
        int n = (int)Math.Max(4, Math.Min(24, Math.Min(nseq, (total + 41) / 83)));   // about one picture per 83 ms, 4 to 24 of them
        // The shown delay spreads the whole loop over the pictures drawn, kept between 40 and 400
        // ms.
        int ms = (int)Math.Max(40, Math.Min(400, total / n));
        using (var sheet = new Bitmap(120 * n, 60, PixelFormat.Format32bppArgb))
        {
            using (var g = Graphics.FromImage(sheet))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                for (int s = 0; s < n; s++)
                {
                    // Picture s samples step s*nseq/n of the sequence, and the sequence maps that
                    // step to a frame index.
                    int want = s * nseq / n, fi = p.Seq != null && p.Seq.Length > want ? p.Seq[want] : want;
                    // A sequence entry that points outside Frames falls back to the step number,
                    // clamped into range.
                    if (fi < 0 || fi >= p.Frames.Count) fi = Math.Max(0, Math.Min(p.Frames.Count - 1, want));
                    Img one = null; foreach (var i in p.Frames[fi]) if (one == null || Math.Abs(i.W - 48) < Math.Abs(one.W - 48)) one = i;
                    Img thumb = one.W == 48 ? one : Scale(one, 48);
                    using (var paper = new SolidBrush(Color.FromArgb(242, 242, 242))) g.FillRectangle(paper, s * 120, 0, 60, 60);
                    using (var dark = new SolidBrush(Color.FromArgb(32, 32, 34))) g.FillRectangle(dark, s * 120 + 60, 0, 60, 60);
                    // Each picture takes 120 pixels: the left 60 on paper and the right 60 on
                    // dark, drawn once on each.
                    using (var b = ToBitmap(thumb)) for (int rowp = 0; rowp < 2; rowp++) g.DrawImage(b, s * 120 + rowp * 60 + (60 - b.Width) / 2, (60 - b.Height) / 2, b.Width, b.Height);
                }
            }
            // The delay in the name is the one worked out above, so a reader can replay the strip
            // at that rate.
            sheet.Save(Path.Combine(dir, "busy-" + ms + ".png"), ImageFormat.Png);
        }
    }

    // ---------- the finish: recolour an existing pointer set, keep every shape -----------------

    static int LookSize(string s) { int n; return int.TryParse(s, out n) ? n : 48; }

    /// <summary>
    /// Draws the chosen roles in a look to a PNG at png and answers with its size as JSON. An
    /// unknown theme or busy kind is ignored and leaves MakeLook's value in place.
    /// </summary>
    static string LookJson(string style, string color, string theme, bool mirror, string busy, string png, string rolesArg = null, int px = 48)
    {
        if (string.IsNullOrEmpty(png)) return "{\"ok\":false,\"error\":\"no --png\"}";
        var lk = MakeLook(style, color); lk.Mirror = mirror;
        // The match ignores case, but the theme's own spelling from Themes is stored.
        foreach (var t in Themes) if (string.Equals(t[0], theme, StringComparison.OrdinalIgnoreCase)) lk.Theme = t[0];
        // Busy kinds are checked and stored in lower case, so "Ring" and "ring" give the same
        // look.
        if (!string.IsNullOrEmpty(busy) && Array.IndexOf(BusyKinds, busy.ToLowerInvariant()) >= 0) lk.Busy = busy.ToLowerInvariant();
        // The roles shown, unless rolesArg names known ones.
        string[] strip = new[] { "Arrow", "Help", "Wait", "IBeam", "No", "Hand", "SizeAll", "Pin" };
        if (!string.IsNullOrEmpty(rolesArg))
        {
            var chosen = new List<string>();
            foreach (var rr in rolesArg.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (Array.IndexOf(Roles, rr.Trim()) >= 0) chosen.Add(rr.Trim());
            // Role names must match Roles exactly after trimming; if none do, the default eight
            // stay.
            if (chosen.Count > 0) strip = chosen.ToArray();
        }
        // The requested size is kept between 32 and 128 whatever is asked.
        px = Math.Max(32, Math.Min(128, px));
        // px 48 gives cell 60, and eight roles give a strip of 60*8 + 8 = 488 by 120.
        int cell = px + 12, w = cell * strip.Length + 8, bh = 2 * cell;   // a bit of margin around so a big shape is not clipped
        string pathOut = png;   // written beside it first, so no reader sees a half-written one
        using (var bmp = new Bitmap(w, bh, PixelFormat.Format32bppArgb))
        {
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(242, 242, 242));
                using (var dark = new SolidBrush(Color.FromArgb(32, 32, 34))) g.FillRectangle(dark, 0, cell, w, cell);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                for (int i = 0; i < strip.Length; i++)
                using (var b = ToBitmap(DrawRole(strip[i], lk, px, 0)))
                for (int rowp = 0; rowp < 2; rowp++)
                    g.DrawImage(b, 4 + i * cell + (cell - b.Width) / 2, rowp * cell + (cell - b.Height) / 2, b.Width, b.Height);
            }
            // The image goes to a ".part" file and then replaces the target in one rename.
            string part = pathOut + ".part";
            bmp.Save(part, ImageFormat.Png);
            // The old file is deleted first because File.Move refuses to replace an existing file.
            if (File.Exists(pathOut)) File.Delete(pathOut);
            File.Move(part, pathOut);   // one rename, after it is whole
        }
        return "{\"ok\":true,\"png\":" + Q(pathOut) + ",\"w\":" + w + ",\"h\":" + bh + "}";
    }

    static string PreviewJson(string dir)
    {
        // A missing folder and a folder with nothing readable give the same error.
        string p = Directory.Exists(dir) ? Preview(dir) : "";
        return p != "" ? "{\"ok\":true,\"preview\":" + Q(p) + "}" : "{\"ok\":false,\"error\":\"no pointers in the folder\"}";
    }

    // Blend two colours; t runs from 0 (a) to 1 (b).
    static Color Lerp(Color a, Color b, double t) { return Color.FromArgb((int)Math.Round(a.R + (b.R - a.R) * t), (int)Math.Round(a.G + (b.G - a.G) * t), (int)Math.Round(a.B + (b.B - a.B) * t)); }

    // HSL (hue in degrees, saturation and lightness 0-1) -> sRGB.
    static Color FromHsl(double h, double s, double l)
    {
        // The hue is wrapped into 0-1 first, so -30 and 330 give the same colour; q and p are the
        // upper and lower channel levels that the lightness and saturation give.
        h = ((h % 360) + 360) % 360 / 360; double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
        // Each channel rises from p to q, holds at q, then falls back to p as its shifted hue goes
        // round; tt is wrapped into 0-1 first.
        Func<double, double> f = tt => { if (tt < 0) tt += 1; if (tt > 1) tt -= 1; return tt < 1.0 / 6 ? p + (q - p) * 6 * tt : tt < 1.0 / 2 ? q : tt < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - tt) * 6 : p; };
        // Red, green and blue read the hue shifted by +1/3, 0 and -1/3. Hue 0 with s = 1 and l =
        // 0.5 gives q = 1 and p = 0, which is pure red (255, 0, 0).
        return Color.FromArgb((int)Math.Round(f(h + 1.0 / 3) * 255), (int)Math.Round(f(h) * 255), (int)Math.Round(f(h - 1.0 / 3) * 255));
    }

    // The fill for a look's style; `b` is the shape's bounds and `path` the shape itself.
    static Brush GradBrush(Look k, RectangleF b, GraphicsPath path = null)
    {
        // The returned brush is new on every path, so the caller must dispose of it.
        if (k.Style == "holo")
        {
            // The look's fill sets only the starting hue; the six stops go round the colour wheel
            // from it in steps of about 55 to 65 degrees.
            double hue = k.Fill.GetHue();
            var cb = new ColorBlend(6);
            cb.Colors = new[] { FromHsl(hue, 0.85, 0.74), FromHsl(hue + 55, 0.85, 0.72), FromHsl(hue + 115, 0.8, 0.74),
                                FromHsl(hue + 180, 0.85, 0.72), FromHsl(hue + 245, 0.85, 0.75), FromHsl(hue + 310, 0.85, 0.76) };
            cb.Positions = new[] { 0f, 0.2f, 0.4f, 0.6f, 0.8f, 1f };
            // This gradient is laid over a fixed 32x32 square at 38 degrees and ignores the
            // shape's bounds, so the bands repeat across a larger drawing.
            return new LinearGradientBrush(new RectangleF(0, 0, 32, 32), Color.White, Color.Black, 38f) { InterpolationColors = cb };
        }
        // The highlight sits up and to the left of centre and the rim is darkened; a shape under
        // 1.5 pixels on a side is not given this shading.
        if (k.Style == "puffy" && path != null && b.Width >= 1.5f && b.Height >= 1.5f)
        {
            try
            {
                return new PathGradientBrush(path)
                {
                    CenterPoint = new PointF(b.X + b.Width * 0.38f, b.Y + b.Height * 0.32f),
                    CenterColor = Lerp(k.Fill, Color.White, 0.6),
                    SurroundColors = new[] { Lerp(k.Fill, Color.Black, 0.2) }
                };
            }
            catch { }   // a path GDI+ cannot shade gets one of the fills below
        }
        // If the puffy shading fails or is skipped, no branch below matches "puffy", so it ends on
        // the plain two-colour fill.
        if (k.Style == "glass")
            return new LinearGradientBrush(new RectangleF(0, 1, 32, 28), Lerp(k.Fill, Color.White, 0.5), Lerp(k.Fill, Color.Black, 0.18), 90f);
        if (k.Style == "chrome")
        {
            var cb = new ColorBlend(5);
            cb.Colors = new[] { Lerp(k.Fill, Color.White, 0.85), Lerp(k.Fill, Color.Black, 0.2), Lerp(k.Fill, Color.Black, 0.6),
                                Lerp(k.Fill, Color.White, 0.4), Lerp(k.Fill, Color.White, 0.08) };
            // The dark band is squeezed between 0.46 and 0.54, which gives the sharp mirrored
            // horizon of polished metal.
            cb.Positions = new[] { 0f, 0.46f, 0.5f, 0.54f, 1f };
            return new LinearGradientBrush(new RectangleF(0, 1, 32, 29), Color.White, Color.Black, 90f) { InterpolationColors = cb };
        }
        if (k.Style == "facet")
        {
            // a gradient needs a rectangle with some size to it
            var r = b.Width < 1f || b.Height < 1f ? new RectangleF(b.X - 1, b.Y - 1, b.Width + 2, b.Height + 2) : b;
            // Repeating each colour on both sides of 0.5 makes a hard edge instead of a blend, one
            // lit half and one shaded half.
            var cb = new ColorBlend(4);
            Color lit = Lerp(k.Fill, Color.White, 0.4), shade = Lerp(k.Fill, Color.Black, 0.36);
            cb.Colors = new[] { lit, lit, shade, shade };
            cb.Positions = new[] { 0f, 0.5f, 0.5f, 1f };
            return new LinearGradientBrush(r, Color.White, Color.Black, 45f) { InterpolationColors = cb };
        }
        // Any other style, and a failed puffy, get a diagonal blend from Fill to Fill2 over a
        // 32x32 square.
        return new LinearGradientBrush(new RectangleF(0, 0, 32, 32), k.Fill, k.Fill2, 45f);
    }
}
