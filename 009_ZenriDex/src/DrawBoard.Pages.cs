/*
 * Keeps a list of drawing pages with one current page, and handles moving between, adding,
 * reordering and deleting pages. It also saves every page to a resume folder as a text file plus
 * image files, and can read that folder back. A full-screen overview shows the pages as a grid of
 * thumbnails, and mouse input there opens, reorders or deletes pages. The shared state is `pages`
 * and `pageIx`, and `LoadPage` copies the chosen page's data into the form's working fields.
 * Before switching pages, callers finish any text being typed, then call `FreezeIfLive` and
 * `SavePageState`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ZenriDex
{
    sealed partial class DrawBoard : Form
    {
        /// <summary>
        /// Moves by `delta` pages. A target outside the list is ignored, so at the first page
        /// `delta` -1 gives n = -1 and nothing happens, but pending text is still finished.
        /// </summary>
        public void GoPage(int delta)
        {
            if (typing) FinishText();
            int n = pageIx + delta;
            if (n < 0 || n >= pages.Count) return;
            // Both calls run before `LoadPage`, because `LoadPage` replaces the form's fields with
            // the target page's values.
            FreezeIfLive();
            SavePageState();
            LoadPage(n);
        }
        /// <summary>
        /// Adds a page right after the current one, not at the end, and makes it current. Nothing
        /// happens if `MaxPages` is reached.
        /// </summary>
        public void NewPage(bool fromScreen)
        {
            if (typing) FinishText();
            if (pages.Count >= MaxPages)
            { HLog.Line("draw: the page limit (" + MaxPages + ") is reached"); return; }
            FreezeIfLive();
            SavePageState();
            Page np = new Page();
            np.ZoomPage = false;
            if (fromScreen)
            {
                // A screen grab becomes the page's background as a JPEG at quality 92, with no
                // plain background colour.
                using (Bitmap shot = GrabScreenHidden())
                    np.Jpeg = EncodeJpeg(shot, 92);
                np.Bg = "none";
            }
            else
            {
                // Only "black" carries over, and any other background becomes "white". The pattern
                // is kept only on those two, so a current background of "none" gives a white page
                // with pattern "".
                np.Bg = bg == "black" ? "black" : "white";
                np.Pattern = bg == "white" || bg == "black" ? pattern : "";
            }
            // With 3 pages and `pageIx` 0, the new page goes to index 1, and the old pages 1 and 2
            // move to 2 and 3.
            pages.Insert(pageIx + 1, np);
            LoadPage(pageIx + 1);
        }
        void LoadPage(int i)
        {
            pageIx = i;
            Page p = pages[i];
            // The collection fields now point at the page's own collections, so later edits
            // through `strokes` and the others change the page directly. The values below are
            // copied.
            strokes = p.Strokes;
            redoOps = p.Redo;
            eraseLog = p.Erase;
            moveLog = p.Moves;
            opSeq = p.OpSeq;
            bg = p.Bg;
            pattern = p.Pattern;
            locked = p.Locked;
            lockedView = p.LockedView;
            zoomPage = p.ZoomPage;
            // The old decoded screen image is disposed before being replaced. A page with no JPEG
            // has no `pageShot`.
            if (pageShot != null) { pageShot.Dispose(); pageShot = null; }
            if (p.Jpeg != null) pageShot = DecodeBitmap(p.Jpeg);
            // Every in-progress gesture (stroke, erase, move, toolbar drag, typing, selection,
            // marquee) is reset, so nothing half-done carries over to this page.
            cur = null;
            down = false;
            erasing = false;
            curErase = null;
            moveDrag = false;
            moving = null;
            barDrag = false;
            typing = false;
            typed = null;
            pressed = null;
            sel.Clear();
            marquee = false;
            groupDrag = false;
            RebuildLayer();
            LayoutToolbar();
            Present();
            HLog.Line("draw: page " + (pageIx + 1) + " of " + pages.Count);
        }
        /// <summary>
        /// Removes the resume folder and all its contents. An empty `ResumeDir` means resuming is
        /// turned off, and errors are ignored.
        /// </summary>
        public void DeleteResume()
        {
            try
            {
                if (ResumeDir != "" && Directory.Exists(ResumeDir))
                    Directory.Delete(ResumeDir, true);
            }
            catch { }
        }
        /// <summary>
        /// Writes every page into `ResumeDir` + ".new" first, then deletes the old folder and
        /// renames the new one into its place. A failure while writing leaves the previous folder
        /// in place.
        /// </summary>
        public void SaveResume()
        {
            if (ResumeDir == "") return;
            try
            {
                SavePageState();
                int count = 0;
                foreach (Page q in pages) count += q.Strokes.Count;
                // The stroke count covers all pages. If it is zero, the kept folder is deleted,
                // even when pages have screen-grab backgrounds.
                if (count == 0) { DeleteResume(); return; } // nothing worth keeping
                // A leftover temp folder from a failed earlier save is cleared first.
                string tmp = ResumeDir + ".new";
                try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); }
                catch { }
                Directory.CreateDirectory(tmp);
                CultureInfo ci = CultureInfo.InvariantCulture;
                var sb = new StringBuilder();
                // Header lines: format tag, monitor width and height, current page index. After
                // them come one "page" line per page, each followed by its "s" stroke lines.
                sb.Append("SLYBOARD 1\n");
                sb.Append("size ").Append(mon.Width).Append(" ").Append(mon.Height).Append("\n");
                sb.Append("cur ").Append(pageIx).Append("\n");
                int img = 0;
                for (int i = 0; i < pages.Count; i++)
                {
                    Page p = pages[i];
                    byte[] jpg = p.Jpeg;
                    // A zoom page with no stored image is rendered now while zoom mode is on and
                    // kept as a JPEG at quality 90.
                    if (jpg == null && p.ZoomPage && zoomMode)
                    {
                        // zoomed over the desktop too: redraw it
                        using (Bitmap b = RenderPage(i, false))
                            jpg = EncodeJpeg(b, 90);
                    }
                    string jf = "";
                    if (jpg != null)
                    {
                        // The name comes from the page index, so page index 2 writes "p2.jpg".
                        jf = "p" + i + ".jpg";
                        File.WriteAllBytes(Path.Combine(tmp, jf), jpg);
                    }
                    sb.Append("page\t").Append(p.Bg).Append("\t").Append(p.Pattern).Append("\t").Append(jf).Append("\n");
                    foreach (Stroke s in p.Strokes)
                    {
                        string imf = "";
                        if (s.Img != null)
                        {
                            // The counter runs across all pages, so the first image stroke
                            // anywhere is "i1.png".
                            imf = "i" + (++img) + ".png";
                            s.Img.Save(Path.Combine(tmp, imf), ImageFormat.Png);
                        }
                        var pts = new StringBuilder();
                        var pr = new StringBuilder();
                        for (int k = 0; k < s.Pts.Count; k++)
                        {
                            if (k > 0) pts.Append(";");
                            // Round-trip format with invariant culture keeps full precision and a
                            // dot decimal point. Points (10.5, 20) and (11, 21) become
                            // "10.5:20;11:21".
                            pts.Append(s.Pts[k].X.ToString("R", ci)).Append(":").Append(s.Pts[k].Y.ToString("R", ci));
                        }
                        for (int k = 0; k < s.Pr.Count; k++)
                        {
                            if (k > 0) pr.Append(";");
                            pr.Append(s.Pr[k].ToString("R", ci));
                        }
                        // Nine tab-separated fields: "s", tool, R,G,B (alpha is not kept), width,
                        // two flag characters for fill and dash such as "10", Base64 of the UTF-8
                        // text, points, pressures, image file name. Base64 keeps tabs and newlines
                        // in text from breaking the line format.
                        sb.Append("s\t").Append(s.Tool).Append("\t")
                          .Append(s.Col.R).Append(",").Append(s.Col.G).Append(",").Append(s.Col.B).Append("\t")
                          .Append(s.Width.ToString("R", ci)).Append("\t")
                          .Append(s.Fill ? "1" : "0").Append(s.Dash ? "1" : "0").Append("\t")
                          .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(s.Text ?? ""))).Append("\t")
                          .Append(pts).Append("\t").Append(pr).Append("\t").Append(imf).Append("\n");
                    }
                }
                // The text file is written in UTF-8 without a byte order mark.
                File.WriteAllText(Path.Combine(tmp, "board.txt"), sb.ToString(), new UTF8Encoding(false));
                try { if (Directory.Exists(ResumeDir)) Directory.Delete(ResumeDir, true); }
                catch { }
                // The swap happens only after the whole temp folder is written.
                Directory.Move(tmp, ResumeDir);
                HLog.Line("draw: the drawing is kept for resuming (" + pages.Count + " pages, " + count + " strokes)");
            }
            catch (Exception ex)
            { HLog.Line("draw: the drawing could not be kept: " + ex.GetType().Name + ": " + ex.Message); }
        }
        /// <summary>
        /// Replaces all pages from the resume folder and returns true. It returns false on a
        /// missing file, wrong header, a different monitor size, no page lines, or any exception.
        /// </summary>
        bool TryResume()
        {
            try
            {
                string file = Path.Combine(ResumeDir, "board.txt");
                if (ResumeDir == "" || !File.Exists(file)) return false;
                string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                CultureInfo ci = CultureInfo.InvariantCulture;
                // The header, size and current-page lines must all be present.
                if (lines.Length < 3 || lines[0] != "SLYBOARD 1") return false;
                string[] sz = lines[1].Split(' ');
                // The saved width and height must equal the current monitor's exactly. A size line
                // that is not numeric throws and is caught below.
                if (sz.Length != 3 || int.Parse(sz[1]) != mon.Width || int.Parse(sz[2]) != mon.Height)
                { HLog.Line("draw: the kept drawing was made on a monitor of another size"); return false; }
                int cur = int.Parse(lines[2].Split(' ')[1]);
                var loaded = new List<Page>();
                Page w = null;
                // Unknown lines and short lines are skipped. Stroke lines before the first "page"
                // line are skipped too, because `w` is still null.
                for (int i = 3; i < lines.Length; i++)
                {
                    string[] f = lines[i].Split('\t');
                    if (f[0] == "page" && f.Length >= 4)
                    {
                        w = new Page();
                        w.Bg = f[1];
                        w.Pattern = f[2];
                        // If the JPEG file is missing, the page loads without a background image
                        // instead of failing.
                        if (f[3] != "" && File.Exists(Path.Combine(ResumeDir, f[3])))
                            w.Jpeg = File.ReadAllBytes(Path.Combine(ResumeDir, f[3]));
                        loaded.Add(w);
                    }
                    else if (f[0] == "s" && w != null && f.Length >= 9)
                    {
                        Stroke s = new Stroke();
                        s.Tool = f[1];
                        string[] col = f[2].Split(',');
                        // Only RGB is stored, so restored colours are fully opaque.
                        s.Col = Color.FromArgb(int.Parse(col[0]), int.Parse(col[1]), int.Parse(col[2]));
                        s.Width = float.Parse(f[3], ci);
                        // A flags field of "01" gives `Fill` false and `Dash` true. A short field
                        // leaves the missing flags false.
                        s.Fill = f[4].Length > 0 && f[4][0] == '1';
                        s.Dash = f[4].Length > 1 && f[4][1] == '1';
                        s.Text = f[5] == "" ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(f[5]));
                        if (f[6] != "")
                            foreach (string xy in f[6].Split(';'))
                            {
                                string[] p = xy.Split(':');
                                s.Pts.Add(new PointF(float.Parse(p[0], ci), float.Parse(p[1], ci)));
                            }
                        if (f[7] != "")
                            foreach (string pr in f[7].Split(';'))
                                s.Pr.Add(float.Parse(pr, ci));
                        if (f[8] != "" && File.Exists(Path.Combine(ResumeDir, f[8])))
                        {
                            // The PNG is copied into a new premultiplied 32-bit bitmap. The bitmap
                            // loaded from file is disposed, so the file is not kept open.
                            using (Bitmap b = new Bitmap(Path.Combine(ResumeDir, f[8])))
                            {
                                s.Img = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppPArgb);
                                using (Graphics ig = Graphics.FromImage(s.Img))
                                    ig.DrawImage(b, 0, 0, b.Width, b.Height);
                            }
                        }
                        // Sequence numbers are given out again as 1, 2, 3… in file order. Each
                        // page's `OpSeq` ends equal to its stroke count.
                        s.Seq = ++w.OpSeq;
                        w.Strokes.Add(s);
                    }
                }
                if (loaded.Count == 0) return false;
                // The current pages are replaced only after the whole file has parsed, so a parse
                // error leaves them untouched.
                pages.Clear();
                pages.AddRange(loaded);
                // The saved current index is clamped, so a saved 5 with 3 pages loads index 2.
                LoadPage(Math.Max(0, Math.Min(cur, pages.Count - 1)));
                HLog.Line("draw: the kept drawing is back (" + pages.Count + " pages)");
                return true;
            }
            catch (Exception ex)
            { HLog.Line("draw: the kept drawing could not be read: " + ex.GetType().Name + ": " + ex.Message); return false; }
        }
        /// <summary>
        /// Builds a cheap change signature from counts, `OpSeq`, background and pattern, JPEG
        /// length, the last stroke's `Seq` and the last move's `K`. A thumbnail is redrawn only
        /// when this string differs.
        /// </summary>
        static string PageSig(Page p)
        {
            return p.Strokes.Count + "|" + p.Erase.Count + "|" + p.Moves.Count + "|" + p.OpSeq + "|" + p.Bg + p.Pattern + "|"
                + (p.Jpeg != null ? p.Jpeg.Length : 0) + "|"
                + (p.Strokes.Count > 0 ? p.Strokes[p.Strokes.Count - 1].Seq : 0) + "|"
                + (p.Moves.Count > 0 ? p.Moves[p.Moves.Count - 1].K : 0f).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }
        void EnsureThumb(int i, int w, int h)
        {
            Page p = pages[i];
            // The size is part of the signature, so a new overview layout forces a redraw even
            // when the page is unchanged.
            string sig = PageSig(p) + "|" + w + "x" + h;
            if (p.Thumb != null && p.ThumbSig == sig) return;
            Bitmap thumb = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            // The full page is rendered and scaled down with bicubic sampling. The old thumbnail
            // is disposed only after the new one is ready.
            using (Bitmap page = RenderPage(i, true))
            using (Graphics tg = Graphics.FromImage(thumb))
            {
                tg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                tg.DrawImage(page, 0, 0, w, h);
            }
            if (p.Thumb != null) p.Thumb.Dispose();
            p.Thumb = thumb;
            p.ThumbSig = sig;
        }
        /// <summary>
        /// Finds the thumbnail size and grid that make tiles largest, then places the page tiles
        /// and the plus tile. The plus tile exists only below `MaxPages`.
        /// </summary>
        void LayoutOverview()
        {
            int n = pages.Count;
            int slots = n + (n < MaxPages ? 1 : 0);
            // Sizes grow with monitors taller than 1080 px and never shrink below the 1080 base.
            float scale = Math.Max(1f, mon.Height / 1080f);
            float gap = 22f * scale;
            float top = 96f * scale;
            float areaW = mon.Width * 0.9f;
            float areaH = mon.Height - top - 48f * scale;
            float ar = (float)mon.Width / mon.Height;
            int best = 1;
            float bestW = 0;
            // Each column count is tried: tiles fill the width, then shrink if the rows overflow
            // the height, and are capped at 45% of monitor width. On 1920×1080 with 4 slots, 2
            // columns give about 812 px, which beats 3 columns at 561 and 1 column at 387.
            for (int cols = 1; cols <= slots; cols++)
            {
                int rows = (slots + cols - 1) / cols;
                float w = (areaW - gap * (cols - 1)) / cols;
                float h = w / ar;
                if (rows * h + (rows - 1) * gap > areaH)
                {
                    h = (areaH - (rows - 1) * gap) / rows;
                    w = h * ar;
                }
                w = Math.Min(w, mon.Width * 0.45f);
                // Strict ">" keeps the fewest columns on a tie.
                if (w > bestW) { bestW = w; best = cols; }
            }
            // Tiles are at least 40 px each way.
            int tw = Math.Max(40, (int)bestW);
            int th = Math.Max(40, (int)(bestW / ar));
            int cols2 = best;
            int rows2 = (slots + cols2 - 1) / cols2;
            float gridW = cols2 * tw + (cols2 - 1) * gap;
            float gridH = rows2 * th + (rows2 - 1) * gap;
            // The grid is centred horizontally, and vertically within the area below the heading
            // when it fits.
            float x0 = (mon.Width - gridW) / 2f;
            float y0 = top + Math.Max(0f, (areaH - gridH) / 2f);
            ovTiles.Clear();
            // Tiles are placed row by row: page i goes in column i % cols2, row i / cols2.
            for (int i = 0; i < n; i++)
                ovTiles.Add(new Rectangle((int)(x0 + (i % cols2) * (tw + gap)),
                    (int)(y0 + (i / cols2) * (th + gap)), tw, th));
            // The plus tile takes the slot after the last page, and is empty at the page limit.
            ovPlus = n < MaxPages
                ? new Rectangle((int)(x0 + (n % cols2) * (tw + gap)),
                   (int)(y0 + (n / cols2) * (th + gap)), tw, th)
                : Rectangle.Empty;
            for (int i = 0; i < n; i++) EnsureThumb(i, tw, th);
        }
        /// <summary>
        /// Delete button: a square of 34 px × scale, inset 8 px from the tile's top-right corner.
        /// </summary>
        Rectangle OvX(Rectangle r)
        {
            int d = (int)(34f * Math.Max(1f, mon.Height / 1080f));
            return new Rectangle(r.Right - d - 8, r.Top + 8, d, d);
        }
        /// <summary>
        /// Returns a page index, `ovTiles.Count` for the plus tile, or -1 for empty space. Callers
        /// rely on this exact coding.
        /// </summary>
        int OvHit(Point p)
        {
            for (int i = 0; i < ovTiles.Count; i++)
                if (ovTiles[i].Contains(p)) return i;
            if (!ovPlus.IsEmpty && ovPlus.Contains(p)) return ovTiles.Count; // the plus tile
            return -1;
        }
        // the overview - the pages as a view, with the current one marked
        public void OpenOverview()
        {
            // Opening twice does nothing. The current page is saved first so its thumbnail is up
            // to date.
            if (overview) return;
            if (typing) FinishText();
            FreezeIfLive();
            SavePageState();
            overview = true;
            ovHover = -1;
            ovDown = -1;
            ovConfirm = -1;
            ovDrag = false;
            LayoutOverview();
            Present();
        }
        void CloseOverview()
        {
            // Hover is left as it is. No page is loaded here, so the current page stays current.
            if (!overview) return;
            overview = false;
            ovDown = -1;
            ovDrag = false;
            ovConfirm = -1;
            Present();
        }
        public void ToggleOverview()
        {
            if (overview) CloseOverview(); else OpenOverview();
        }
        /// <summary>
        /// Draws a nearly opaque dark backdrop, the heading and help line, every tile with its
        /// border, number badge and delete button, the plus tile, and finally the dragged ghost on
        /// top.
        /// </summary>
        void PaintOverview(Graphics gg)
        {
            gg.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            gg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            float scale = Math.Max(1f, mon.Height / 1080f);
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(240, 16, 16, 20)))
                gg.FillRectangle(bg, 0, 0, mon.Width, mon.Height);
            using (Font head = new Font("Segoe UI Semibold", 24f * scale, FontStyle.Regular, GraphicsUnit.Pixel))
            using (Font small = new Font("Segoe UI", 15f * scale, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                gg.DrawString("Pages (" + pages.Count + ")", head, Brushes.White, mon.Width * 0.05f, 22f * scale);
                using (SolidBrush sub = new SolidBrush(Color.FromArgb(170, 255, 255, 255)))
                    gg.DrawString("Click a page to open it, drag it to another place, X twice deletes it, Esc or right click closes.",
                        small, sub, mon.Width * 0.05f, 60f * scale);
                // A hover target is computed only while dragging, so a green border means a drop
                // target.
                int hover = ovDrag ? OvHit(ovPt) : -1;
                using (Font num = new Font("Segoe UI", 15f * scale, FontStyle.Bold, GraphicsUnit.Pixel))
                using (StringFormat ctr = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    for (int i = 0; i < ovTiles.Count; i++)
                    {
                        Rectangle r = ovTiles[i];
                        // The tile being dragged stays in its slot at 35% opacity.
                        bool dragging = ovDrag && i == ovDown;
                        if (pages[i].Thumb != null)
                        {
                            if (dragging)
                                using (ImageAttributes ia = Faded(0.35f))
                                    gg.DrawImage(pages[i].Thumb, r, 0, 0, pages[i].Thumb.Width, pages[i].Thumb.Height, GraphicsUnit.Pixel, ia);
                            else
                                gg.DrawImage(pages[i].Thumb, r);
                        }
                        // Border priority: drop target in green (but not the dragged tile itself),
                        // then the current page in purple, then faint white. Current and target
                        // borders are thicker.
                        Color edge = i == hover && i != ovDown ? Color.FromArgb(255, 70, 210, 120)
                            : i == pageIx ? Color.FromArgb(255, 125, 100, 255) : Color.FromArgb(120, 255, 255, 255);
                        using (Pen ep = new Pen(edge, i == pageIx || i == hover ? 4f * scale : 1.5f)) gg.DrawRectangle(ep, r);
                        Rectangle num_r = new Rectangle(r.Left + 8, r.Bottom - (int)(34f * scale) - 8, (int)(34f * scale), (int)(34f * scale));
                        using (SolidBrush nb = new SolidBrush(Color.FromArgb(220, 26, 26, 30)))
                            gg.FillEllipse(nb, num_r);
                        gg.DrawString((i + 1).ToString(), num, Brushes.White, num_r, ctr);
                        Rectangle xr = OvX(r);
                        // The delete button appears on the hovered tile. After one press it stays
                        // red with a prompt until pressed again or the pointer leaves.
                        bool showX = i == ovHover || i == ovConfirm;
                        if (showX)
                        {
                            using (SolidBrush xb = new SolidBrush(i == ovConfirm ? Color.FromArgb(240, 214, 60, 60) : Color.FromArgb(220, 26, 26, 30)))
                                gg.FillEllipse(xb, xr);
                            using (Pen xp = new Pen(Color.White, 2.2f * scale) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                            {
                                float m = xr.Width * 0.28f;
                                gg.DrawLine(xp, xr.Left + m, xr.Top + m, xr.Right - m, xr.Bottom - m);
                                gg.DrawLine(xp, xr.Right - m, xr.Top + m, xr.Left + m, xr.Bottom - m);
                            }
                            if (i == ovConfirm)
                                gg.DrawString("Delete this page?", num, Brushes.White,
                                    new Rectangle(r.Left, r.Top + r.Height / 2 - (int)(20f * scale), r.Width, (int)(40f * scale)), ctr);
                        }
                    }
                    if (!ovPlus.IsEmpty)
                    {
                        using (Pen pp = new Pen(Color.FromArgb(120, 255, 255, 255), 2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                            gg.DrawRectangle(pp, ovPlus);
                        gg.DrawString("+  New page", num, Brushes.White, ovPlus, ctr);
                    }
                    // The ghost is centred on the pointer at 80% opacity, with the dragged tile's
                    // size.
                    if (ovDrag && ovDown >= 0 && ovDown < pages.Count && pages[ovDown].Thumb != null)
                    {
                        Rectangle ghost = ovTiles[ovDown];
                        Rectangle gr = new Rectangle(ovPt.X - ghost.Width / 2, ovPt.Y - ghost.Height / 2, ghost.Width, ghost.Height);
                        using (ImageAttributes ia = Faded(0.8f))
                            gg.DrawImage(pages[ovDown].Thumb, gr, 0, 0, pages[ovDown].Thumb.Width, pages[ovDown].Thumb.Height, GraphicsUnit.Pixel, ia);
                        using (Pen gp = new Pen(Color.FromArgb(255, 125, 100, 255), 3f)) gg.DrawRectangle(gp, gr);
                    }
                }
            }
        }
        /// <summary>
        /// An identity colour matrix with alpha scaled by `a`, so 0.35 draws at 35% opacity. The
        /// caller disposes the result.
        /// </summary>
        static ImageAttributes Faded(float a)
        {
            ImageAttributes ia = new ImageAttributes();
            System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix();
            cm.Matrix33 = a;
            ia.SetColorMatrix(cm);
            return ia;
        }

        // moving a page keeps the current one the current one
        public void PageMove(int from, int to)
        {
            // Indices are 0-based. Invalid or equal indices do nothing. `to` is the position after
            // removal, so moving 0 to 2 in [A,B,C,D] gives [B,C,A,D].
            if (from < 0 || to < 0 || from >= pages.Count || to >= pages.Count || from == to) return;
            SavePageState();
            Page cur = pages[pageIx];
            Page mv = pages[from];
            pages.RemoveAt(from);
            pages.Insert(to, mv);
            // The current page is found again by reference. No reload is needed, because the
            // form's fields still point at the same page.
            pageIx = pages.IndexOf(cur);
            if (overview) LayoutOverview();
            Present();
            HLog.Line("draw: page " + (from + 1) + " moved to " + (to + 1));
        }
        /// <summary>
        /// Deletes page i, but the only page is emptied instead. Deleting the current page loads
        /// the one that takes its index, or the new last page.
        /// </summary>
        public void PageDelete(int i)
        {
            if (i < 0 || i >= pages.Count) return;
            if (pages.Count == 1) // the last page is cleared, not deleted
            {
                // These collections are the current page's own, so clearing them empties the page.
                strokes.Clear();
                redoOps.Clear();
                eraseLog.Clear();
                moveLog.Clear();
                scaleOp = null;
                RebuildLayer();
                if (overview) LayoutOverview();
                Present();
                return;
            }
            SavePageState();
            bool current = i == pageIx;
            Page gone = pages[i];
            pages.RemoveAt(i);
            if (gone.Thumb != null) gone.Thumb.Dispose();
            if (current)
                LoadPage(Math.Min(i, pages.Count - 1));
            else if (i < pageIx)
                pageIx--;
            if (overview) LayoutOverview();
            Present();
            HLog.Line("draw: page " + (i + 1) + " deleted");
        }
        /// <summary>
        /// Right click or a click on empty space closes the overview. The plus tile adds a page
        /// after the current one, makes it current and closes. The delete button needs two presses.
        /// Any other press on a tile starts a click-or-drag.
        /// </summary>
        void OvMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right) { CloseOverview(); return; }
            if (e.Button != MouseButtons.Left) return;
            int i = OvHit(e.Location);
            if (i < 0) { CloseOverview(); return; } // outside - back to the page
            if (i == ovTiles.Count) { NewPage(false); CloseOverview(); return; } // the plus tile
            if (OvX(ovTiles[i]).Contains(e.Location))
            {
                // The second press on the same tile deletes it. The first only arms the
                // confirmation.
                if (ovConfirm == i) { ovConfirm = -1; PageDelete(i); }
                else { ovConfirm = i; }
                Present();
                return;
            }
            ovConfirm = -1;
            ovDown = i;
            ovDownAt = e.Location;
            ovPt = e.Location;
            ovDrag = false;
            // Mouse capture keeps mouse-up events coming even when the button is released outside
            // the form.
            Capture = true;
            Present();
        }
        void OvMouseMove(MouseEventArgs e)
        {
            ovPt = e.Location;
            int h = OvHit(e.Location);
            ovHover = (h >= 0 && h < ovTiles.Count) ? h : -1;
            // Moving off the armed tile cancels the pending delete.
            if (ovConfirm >= 0 && ovConfirm != ovHover) ovConfirm = -1;
            // A drag starts past 14 px of summed horizontal and vertical travel, so 10 right and 5
            // down (15) starts it.
            if (ovDown >= 0 && !ovDrag && (Math.Abs(e.X - ovDownAt.X) + Math.Abs(e.Y - ovDownAt.Y) > 14))
                ovDrag = true;
            Present();
        }
        /// <summary>
        /// Dropping on another page tile moves the page there. Dropping on the plus tile, on empty
        /// space or on its own tile only repaints. A plain click opens that page and closes the
        /// overview.
        /// </summary>
        void OvMouseUp(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || ovDown < 0) return;
            int from = ovDown;
            bool wasDrag = ovDrag;
            ovDown = -1;
            ovDrag = false;
            Capture = false;
            if (wasDrag)
            {
                int to = OvHit(e.Location);
                if (to >= 0 && to < pages.Count && to != from) PageMove(from, to);
                else Present();
                return;
            }
            // The 1-based number goes through `PageCommand`, which finishes text and saves before
            // loading. Clicking the current page just closes.
            if (from != pageIx) PageCommand((from + 1).ToString());
            CloseOverview();
        }
        /// <summary>
        /// Text commands for pages. Page numbers in "move:a:b", "del:n" and plain numbers are
        /// 1-based, so "move:1:3" calls `PageMove(0, 2)`. Malformed or unknown text is ignored.
        /// </summary>
        public void PageCommand(string c)
        {
            if (c == "overview") { ToggleOverview(); return; }
            if (c.StartsWith("move:"))
            {
                string[] f = c.Split(':');
                int from, to;
                if (f.Length == 3 && int.TryParse(f[1], out from) && int.TryParse(f[2], out to))
                    PageMove(from - 1, to - 1);
                return;
            }
            if (c.StartsWith("del:"))
            {
                int n;
                if (int.TryParse(c.Substring(4), out n)) PageDelete(n - 1);
                return;
            }
            switch (c)
            {
                case "next": GoPage(1); return;
                case "prev": GoPage(-1); return;
                case "new": NewPage(false); return;
                case "screen": NewPage(true); return;
            }
            int wanted;
            // A bare number jumps to that page, unless it is out of range or already current.
            if (int.TryParse(c, out wanted) && wanted >= 1 && wanted <= pages.Count && wanted - 1 != pageIx)
            {
                if (typing) FinishText();
                FreezeIfLive();
                SavePageState();
                LoadPage(wanted - 1);
            }
        }
    }
}
