/*
 * Renders an annotated screenshot document. Marks are drawn onto the original image, with their
 * pixel effects fetched through a per-mark cache. Spotlight marks then dim everything outside
 * their rectangles. Export composes this onto a new premultiplied bitmap, crops it to the
 * document's crop clamped to the image, and can frame the result with padding, an aspect shape, a
 * background, a shadow and rounded corners. The cache owns every bitmap it stores and disposes it
 * when the key changes, on Keep, or on Dispose, so callers must not dispose what Get returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace SlyShot
{
    // Each computed pixel effect is cached per (mark, live version) so
    // re-rendering the base previews return the same Bitmap, and per-frame
    // renders cost one draw per mark.
    internal sealed class EffectCache : IDisposable
    {
        /// <summary>
        /// Holds, for each mark, the key its bitmap was built under and that bitmap; the bitmap is
        /// null when MakeEffect threw.
        /// </summary>
        private readonly Dictionary<Mark, System.Collections.Generic.KeyValuePair<string, Bitmap>> map =
            new Dictionary<Mark, System.Collections.Generic.KeyValuePair<string, Bitmap>>();
        /// <summary>
        /// Passed to MakeEffect; for blur marks it also changes the key, so toggling it rebuilds
        /// only blur effects.
        /// </summary>
        public bool Preview;

        public Bitmap Get(Mark m, Bitmap original)
        {
            // For example, a blur mark with EffectKey "k" in preview mode gets the key "k|p", so
            // preview and full results never share an entry.
            string key = m.EffectKey + (Preview && m is BlurMark ? "|p" : "");
            System.Collections.Generic.KeyValuePair<string, Bitmap> e;
            // A cached entry is reused only when its key still matches; a stale entry falls
            // through to be rebuilt.
            if (map.TryGetValue(m, out e) && e.Key == key) return e.Value;
            // On a miss, e is either the default pair, whose Value is null, or the stale entry,
            // whose bitmap is released before it is replaced.
            if (e.Value != null) e.Value.Dispose();
            // A throwing MakeEffect is cached as null under the current key, so it is not retried
            // until the mark's key changes.
            Bitmap b = null; try { b = m.MakeEffect(original, Preview); } catch { }
            map[m] = new System.Collections.Generic.KeyValuePair<string, Bitmap>(key, b); return b;
        }
        public void Keep(IEnumerable<Mark> marks)
        {
            var keep = new HashSet<Mark>(marks);
            // Keys to drop are copied into a list first, because removing from the dictionary
            // while enumerating its keys would throw.
            foreach (var k in new List<Mark>(System.Linq.Enumerable.Where(map.Keys, delegate(Mark k) { return !keep.Contains(k); })))
            { if (map[k].Value != null) map[k].Value.Dispose(); map.Remove(k); }
        }
        public void Dispose()
        {
            foreach (var e in map.Values) if (e.Value != null) e.Value.Dispose();
            map.Clear();
        }
    }

    // Shared drawing of marks (screen + export), beautify framing.
    internal static class Renderer
    {
        /// <summary>
        /// Colour pairs for "gradient:N" backgrounds, indexed from 1; the fourth pair is also the
        /// fallback when no wallpaper can be drawn.
        /// </summary>
        public static readonly string[][] Gradients = new[] {
            new[] { "#4F7CFF", "#A855F7" }, new[] { "#FF8A00", "#E52E71" }, new[] { "#11998E", "#38EF7D" },
            new[] { "#232526", "#414345" }, new[] { "#F7971E", "#FFD200" }, new[] { "#2193B0", "#6DD5ED" } };

        // All marks but spotlights, then the spotlight dim.
        public static void DrawMarks(Graphics g, ShotDoc doc, Bitmap original, EffectCache cache, Mark skip = null)
        {
            // Effects are looked up through the cache against this original, so repeated draws
            // reuse the built bitmaps.
            var ctx = new RenderCtx { Original = original, Effect = delegate(Mark m) { return cache.Get(m, original); } };
            foreach (var m in doc.Marks)
            {
                // Spotlights are deferred to the dimming pass below, and skip leaves one given
                // mark out; an exception in one mark's Draw is swallowed so the rest still render.
                if (m is SpotlightMark || m == skip) continue;
                try { m.Draw(g, ctx); } catch { }
            }
            // Spotlights smaller than 1 pixel in either dimension are ignored.
            var spots = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<SpotlightMark>(doc.Marks), delegate(SpotlightMark s) { return s.R.Width >= 1 && s.R.Height >= 1; }));
            if (spots.Count > 0)
            {
                // One region is the whole image minus every spotlight rectangle, filled once, so
                // overlapping spotlights never dim twice and only the first spotlight's colour is
                // used.
                using (var r = new Region(new RectangleF(0, 0, original.Width, original.Height)))
                {
                    foreach (var s in spots) r.Exclude(s.R);
                    using (var b = new SolidBrush(spots[0].C)) g.FillRegion(b, r);
                }
            }
        }

        // Original + marks + crop + beautify, as a new bitmap.
        public static Bitmap Export(ShotDoc doc, Bitmap original)
        {
            using (var cache = new EffectCache())
            {
            var full = Pic.New(original.Width, original.Height, PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(full))
            {
                // SourceCopy writes the original's pixels, alpha included, without blending;
                // SourceOver is then restored so marks blend over them.
                g.CompositingMode = CompositingMode.SourceCopy; Pic.Blit(g, original, 0, 0);
                g.CompositingMode = CompositingMode.SourceOver; Pic.Quality(g);
                DrawMarks(g, doc, original, cache, null);
            }
            Bitmap result = full;
            if (doc.Crop.HasValue)
            {
                // The crop is clamped to the image; e.g. a crop at (-10,0) sized 50x50 on a 40x40
                // image becomes (0,0,40,40).
                Rectangle c = doc.Crop.Value; c.Intersect(new Rectangle(0, 0, full.Width, full.Height));
                // An empty clamp or one covering the whole image keeps the uncropped bitmap; the
                // 40x40 example above equals the full size, so nothing is copied.
                if (c.Width >= 1 && c.Height >= 1 && c.Size != full.Size)
                {
                    result = Pic.New(c.Width, c.Height, PixelFormat.Format32bppPArgb);
                    using (var g = Graphics.FromImage(result)) { g.CompositingMode = CompositingMode.SourceCopy; g.DrawImage(full, new Rectangle(0, 0, c.Width, c.Height), c, GraphicsUnit.Pixel); }
                    full.Dispose();
                }
            }
            // ApplyBeautify returns a new bitmap, so the intermediate is disposed here.
            if (doc.Beautify.On) { var fr = ApplyBeautify(result, doc.Beautify); result.Dispose(); return fr; }
            return result;
            }
        }

        /// <summary>
        /// Adds Pad on each side, then widens or heightens to the shape's ratio. Example: 200x100
        /// content with Pad 20 gives 240x140; for "16:9", 240/140 ≈ 1.71 &lt; 1.78, so w =
        /// ceil(140·16/9) = 249, giving 249x140. Other shapes keep the padded size.
        /// </summary>
        public static Size BeautifySize(Size content, Beautify b)
        {
            int w = content.Width + b.Pad * 2, h = content.Height + b.Pad * 2;
            double ar = b.Shape == "16:9" ? 16.0 / 9 : b.Shape == "4:3" ? 4.0 / 3 : b.Shape == "1:1" ? 1.0 : 0;
            if (ar > 0) { if ((double)w / h < ar) w = (int)Math.Ceiling(h * ar); else h = (int)Math.Ceiling(w / ar); }
            return new Size(w, h);
        }

        public static Bitmap ApplyBeautify(Bitmap img, Beautify b)
        {
            Size size = BeautifySize(img.Size, b);
            var outBmp = Pic.New(size.Width, size.Height, PixelFormat.Format32bppPArgb);
            // Content is centred with integer division; in the 249x140 example x = 49/2 = 24 and y
            // = 20.
            int x = (size.Width - img.Width) / 2, y = (size.Height - img.Height) / 2;
            Rectangle imgR = new Rectangle(x, y, img.Width, img.Height);
            using (Graphics g = Graphics.FromImage(outBmp))
            {
                Pic.Quality(g);
                g.Clear(Color.Transparent);
                DrawBackground(g, size, b.Bg);
                // The shadow bitmap is pad larger on each side, so it is shifted back by pad and
                // lowered by a third of Shadow to sit below the shot.
                if (b.Shadow > 0)
                {
                    int pad;
                    using (Bitmap sh = Shadow(img.Size, b, out pad))
                        if (sh != null) Pic.Blit(g, sh, x - pad, y - pad + b.Shadow / 3);
                }
                // The image is painted through a clamped texture brush filling a rounded
                // rectangle; translating the brush to (x,y) aligns the image's origin with the
                // rectangle's corner.
                using (var clip = Mark.RoundRect(new RectangleF(x, y, imgR.Width, imgR.Height), b.Radius))
                using (var tex = new TextureBrush(img, WrapMode.Clamp))
                {
                    tex.TranslateTransform(x, y);
                    g.FillPath(tex, clip);
                }
            }
            return outBmp;
        }

        // Blurred rounded-rect shadow behind the shot.
        public static Bitmap Shadow(Size content, Beautify b, out int pad)
        {
            // A margin of twice the shadow size gives the blur room to spread; pad is handed back
            // so the caller can offset by it. Blur radius is at least 2.
            pad = b.Shadow * 2;
            using (Bitmap sil = Pic.New(content.Width + pad * 2, content.Height + pad * 2, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(sil))
                using (var path = Mark.RoundRect(new RectangleF(pad, pad, content.Width, content.Height), b.Radius))
                using (var br = new SolidBrush(Color.FromArgb(115, 0, 0, 0)))
                { g.SmoothingMode = SmoothingMode.AntiAlias; g.FillPath(br, path); }
                return Effects.Blur(sil, new Rectangle(0, 0, sil.Width, sil.Height), Math.Max(2, b.Shadow));
            }
        }

        public static void DrawBackground(Graphics g, Size size, string bg)
        {
            var r = new Rectangle(0, 0, size.Width, size.Height);
            // Null, empty or "none" leaves the cleared transparent background.
            if (string.IsNullOrEmpty(bg) || bg == "none") return;
            if (bg.StartsWith("#"))
                using (var br = new SolidBrush(D.ParseColor(bg, Color.White))) g.FillRectangle(br, r);
            else if (bg.StartsWith("gradient:"))
            {
                // A failed parse leaves idx at 0; the clamp to 1..Length makes "gradient:0" or
                // "gradient:x" the first pair and "gradient:99" the last.
                int idx; int.TryParse(bg.Substring(9), out idx);
                var p = Gradients[Math.Max(1, Math.Min(Gradients.Length, idx)) - 1];
                using (var br = new LinearGradientBrush(r, D.ParseColor(p[0], Color.Blue), D.ParseColor(p[1], Color.Purple), 45f)) g.FillRectangle(br, r);
            }
            else if (bg == "wallpaper")
            {
                string path = Wallpaper();
                if (path != null)
                {
                    try
                    {
                        using (Bitmap src = Pic.Load(path))
                        {
                            // Cover scaling: taking the larger ratio makes the centred source crop
                            // fill the whole output. Example: 1000x500 output from a 2000x2000
                            // source gives s = 0.5, cw = 2000, ch = 1000, from =
                            // (0,500,2000,1000).
                            double s = Math.Max((double)size.Width / src.Width, (double)size.Height / src.Height);
                            int cw = (int)(size.Width / s), ch = (int)(size.Height / s);
                            Rectangle from = new Rectangle((src.Width - cw) / 2, (src.Height - ch) / 2, cw, ch);
                            using (Bitmap bb = Pic.New(size.Width, size.Height, PixelFormat.Format32bppArgb))
                            {
                                using (Graphics gg = Graphics.FromImage(bb)) { gg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear; gg.DrawImage(src, r, from, GraphicsUnit.Pixel); }
                                // Blur radius is at least 24 and grows with width/40.
                                using (Bitmap bl = Effects.Blur(bb, r, Math.Max(24, size.Width / 40))) if (bl != null) Pic.Blit(g, bl, 0, 0);
                            }
                            // Returning skips the gradient fallback; any exception while loading
                            // or drawing falls through to it.
                            return;
                        }
                    }
                    catch { }
                }
                using (var br = new LinearGradientBrush(r, D.ParseColor(Gradients[3][0], Color.Gray), D.ParseColor(Gradients[3][1], Color.DimGray), 45f)) g.FillRectangle(br, r);
            }
        }

        private static string Wallpaper()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
                {
                    // Reads the current user's desktop wallpaper path from the registry; a missing
                    // key, empty value, absent file or registry error all yield null.
                    string path = k != null ? k.GetValue("WallPaper") as string : null;
                    return !string.IsNullOrEmpty(path) && System.IO.File.Exists(path) ? path : null;
                }
            }
            catch { return null; }
        }
    }
}
