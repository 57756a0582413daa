/*
 * Renders the overlay's annotation strokes and lays out and paints its floating toolbar.
 * DrawStroke picks a drawing routine from each stroke's tool string. Those routines cover lines
 * and shapes, images, numbered discs, text, pressure-weighted pen paths, and a wipe that repaints
 * the background through a clip. For the toolbar, ToolbarGroups lists the button groups, and
 * LayoutToolbar sizes them with BtnWidth, packs them into one or two balanced rows, and clamps the
 * bar to the monitor. LayoutToolbar fills btns, dividers and bar, which PaintToolbar, ButtonRect
 * and GripRect read afterwards, so it must run again whenever folding, position, scale or page
 * count changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Windows.Forms;

namespace ZenriDex {
    sealed partial class DrawBoard : Form {
        // ----------------------------------------------------------- strokes and pages

        static void Arrow(Graphics gg, Pen p, PointF a, PointF b, float w) {
            // The shaft is drawn first, then a filled head whose tip sits on b. Head length h is
            // at least 16 px, otherwise 4.5 times the width, so width 5 gives 22.5. The two base
            // corners lie h back from b, turned 0.5 radians to either side of the line's
            // direction.
            gg.DrawLine(p, a, b);
            double ang = Math.Atan2(b.Y - a.Y, b.X - a.X);
            float h = Math.Max(16f, w * 4.5f);
            var tri = new[] {
                b,
                new PointF((float)(b.X - h * Math.Cos(ang - 0.5)), (float)(b.Y - h * Math.Sin(ang - 0.5))),
                new PointF((float)(b.X - h * Math.Cos(ang + 0.5)), (float)(b.Y - h * Math.Sin(ang + 0.5)))
            };
            // The head is filled in the pen's own colour, so a translucent pen gives a translucent
            // head.
            using (var fb = new SolidBrush(p.Color)) gg.FillPolygon(fb, tri);
        }
        /// <summary>
        /// Turns two corners given in any order into a rectangle with non-negative size. For
        /// example, (10,40) and (30,20) give X 10, Y 20, width 20, height 20.
        /// </summary>
        static RectangleF Norm(PointF a, PointF b) { return new RectangleF(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y)); }
        /// <summary>
        /// The live flag only matters for the text caret. bgp lets the caller supply the background
        /// painter a wipe redraws, and PaintBackground is used when it is null.
        /// </summary>
        void DrawStroke(Graphics gg, Stroke s, bool live, Action<Graphics> bgp = null) {
            // An empty stroke draws nothing, and this check also keeps the Pts[0] and last-point
            // reads below in range.
            if (s.Pts.Count == 0) return;
            // The marker is the stroke colour at alpha 105, drawn four times wider than the chosen
            // width.
            Color c = s.Tool == "mark" ? Color.FromArgb(105, s.Col) : s.Col;
            float w = s.Tool == "mark" ? s.Width * 4f : s.Width;
            using (Pen p = new Pen(c, w)) {
                p.StartCap = p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                if (s.Tool == "mark") {
                    // translucent highlighter: square ends so overlapping doesn't over-darken
                    p.StartCap = p.EndCap = LineCap.Flat;
                }
                // Dashing is skipped for text, numbered discs and the marker, because those either
                // don't use this pen or would look broken dashed.
                if (s.Dash && s.Tool != "text" && s.Tool != "step" && s.Tool != "mark") { p.DashStyle = DashStyle.Dash; p.DashCap = DashCap.Round; }
                PointF a = s.Pts[0], b = s.Pts[s.Pts.Count - 1];
                switch (s.Tool) {
                    case "wipe": {
                        // Clear the marking (annotation only) inside the wiped region, but redraw the
                        // underlying background so nothing shows through from beneath. The region is
                        // the freehand path widened to a fat pen, or a circle for a single click/dot.
                        float wipeW = Math.Max(14f, s.Width * 3.5f);
                        // The wipe width is at least 14 px, otherwise 3.5 times the stroke width,
                        // so width 6 wipes a 21 px band.
                        using (var wr = new GraphicsPath()) {
                            // A single point, or at most two points less than half a pixel apart
                            // on both axes, counts as a click and wipes a circle of diameter
                            // wipeW.
                            bool dot = s.Pts.Count == 1 || (Math.Abs(a.X - b.X) < 0.5f && Math.Abs(a.Y - b.Y) < 0.5f && s.Pts.Count <= 2);
                            if (dot) {
                                wr.AddEllipse(a.X - wipeW / 2f, a.Y - wipeW / 2f, wipeW, wipeW);
                            } else {
                                wr.AddLines(s.Pts.ToArray());
                                using (var wpn = new Pen(Color.Black, wipeW) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                                    wr.Widen(wpn);
                            }
                            // The clip limits the background repaint to the wiped area, and
                            // resetting it afterwards lets later strokes draw anywhere again.
                            gg.SetClip(wr);
                            if (bgp != null) bgp(gg); else PaintBackground(gg);
                            gg.ResetClip();
                        }
                        break;
                    }
                    case "image":
                        // An image needs both corners, and it is stretched to fill the normalised
                        // rectangle between them.
                        if (s.Img != null && s.Pts.Count >= 2) {
                            var ir = Norm(a, b);
                            // The interpolation mode is saved and put back so that only the image
                            // uses bicubic scaling.
                            var oldMode = gg.InterpolationMode;
                            gg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            gg.PixelOffsetMode = PixelOffsetMode.Half;
                            gg.DrawImage(s.Img, ir);
                            gg.InterpolationMode = oldMode;
                        }
                        break;
                    case "line": gg.DrawLine(p, a, b); break;
                    case "arrow": Arrow(gg, p, a, b, s.Width); break;
                    // A box draws when either side is non-zero, so a flat drag still shows as a
                    // line, while an oval needs both sides non-zero. Fill uses the stroke colour
                    // at alpha 70 under the outline.
                    case "box": { var r = Norm(a, b); if (r.Width > 0 || r.Height > 0) { if (s.Fill) using (var fb = new SolidBrush(Color.FromArgb(70, s.Col))) gg.FillRectangle(fb, r.X, r.Y, r.Width, r.Height); gg.DrawRectangle(p, r.X, r.Y, r.Width, r.Height); } break; }
                    case "oval": { var r = Norm(a, b); if (r.Width > 0 && r.Height > 0) { if (s.Fill) using (var fb = new SolidBrush(Color.FromArgb(70, s.Col))) gg.FillEllipse(fb, r); gg.DrawEllipse(p, r); } break; }
                    case "step": {
                        // A number disc: a filled circle with the step index in a contrasting colour.
                        float sr = StepRadius(s.Width);
                        // The disc is centred on the first point, with a near-white rim at least 2
                        // px thick or 13% of the radius.
                        using (var fb = new SolidBrush(s.Col)) gg.FillEllipse(fb, a.X - sr, a.Y - sr, 2 * sr, 2 * sr);
                        using (var wpen = new Pen(Color.FromArgb(235, 255, 255, 255), Math.Max(2f, sr * 0.13f)))
                            gg.DrawEllipse(wpen, a.X - sr, a.Y - sr, 2 * sr, 2 * sr);
                        // Perceived brightness uses weights 299, 587 and 114 per thousand, and
                        // discs brighter than 150 get black digits. Yellow (255,255,0) scores 225,
                        // so it gets black, while navy (0,0,128) scores 14, so it gets white.
                        bool dark = (s.Col.R * 299 + s.Col.G * 587 + s.Col.B * 114) / 1000 > 150;
                        // The font is 1.2 times the radius for one character and 0.95 times for
                        // longer labels, so two digits still fit. The text box is nudged down by
                        // 4% of the radius.
                        using (var f = new Font("Segoe UI", sr * (s.Text.Length > 1 ? 0.95f : 1.2f), FontStyle.Bold, GraphicsUnit.Pixel))
                        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                            gg.DrawString(s.Text, f, dark ? Brushes.Black : Brushes.White,
                                new RectangleF(a.X - sr, a.Y - sr + sr * 0.04f, 2 * sr, 2 * sr), sf);
                        break; }
                    case "text": {
                        // The pixel font size is width × 5 + 10, with a floor of 12, so width 3
                        // gives 25 px text.
                        using (var f = new Font("Segoe UI", Math.Max(12, s.Width * 5 + 10f), FontStyle.Bold, GraphicsUnit.Pixel))
                        using (var sb = new SolidBrush(s.Col))
                            gg.DrawString(s.Text + ((live && typing && caretOn && s == typed) ? "|" : ""), f, sb, a);
                        break; }
                    default:
                        // With one pressure value per point, each segment is drawn on its own at w
                        // × (0.2 + 1.2 × average pressure). For w 4 and pressures 0.5 and 0.7,
                        // that is 4 × 0.92 = 3.68. If the counts differ, the stroke falls through
                        // to uniform width.
                        if (s.Tool == "pen" && s.Pr.Count == s.Pts.Count && s.Pts.Count >= 2) {
                            for (int i = 0; i + 1 < s.Pts.Count; i++) {
                                float pr = (s.Pr[i] + s.Pr[i + 1]) / 2f;
                                float pw = w * (0.2f + 1.2f * pr);
                                using (var sp = new Pen(c, pw)) { sp.StartCap = sp.EndCap = LineCap.Round; gg.DrawLine(sp, s.Pts[i], s.Pts[i + 1]); }
                            }
                            break;
                        }
                        // One point becomes a filled dot of diameter w, two points a single line,
                        // and more points a joined polyline with round joins.
                        if (s.Pts.Count == 1) { using (var br = new SolidBrush(c)) gg.FillEllipse(br, a.X - w / 2f, a.Y - w / 2f, w, w); }
                        else if (s.Pts.Count == 2) gg.DrawLine(p, a, b); else gg.DrawLines(p, s.Pts.ToArray());
                        break;
                }
            }
        }

        // ----------------------------------------------------------- toolbar

        // Toolbar scale, tied to the screen scale.
        float Tb { get { return scale * 0.8f; } }

        // Button groups: the grip/fold group always, the rest only while the bar is unfolded.
        string[][][] ToolbarGroups() {
            // While folded, only the grip/fold group is returned, so the rest of the buttons
            // vanish from layout and hit testing.
            var move = new[] { "move", "Move" }; var erase = new[] { "erase", "Erase" }; var wipe = new[] { "wipe", "Wipe" }; var text = new[] { "text", "Text" };
            var fixedRows = new[] {
                new[] { new[] { "grip", "" }, new[] { "fold", "" } }
            };
            if (folded) return new[] { fixedRows[0] };
            // The groups are listed left to right in the order layout packs them, with pages,
            // copy, edit and done last.
            var end = new[] { PagesGroup(), new[] { new[] { "shot", "Copy" }, new[] { "edit", "Edit" }, new[] { "close", "Done" } } };
            return new[] {
                fixedRows[0],
                new[] {
                    new[] { "pen", "Pen" }, new[] { "mark", "Marker" }, new[] { "line", "Line" }, new[] { "arrow", "Arrow" },
                    new[] { "box", "Box" }, new[] { "oval", "Oval" }, text, new[] { "step", "Number" }, move, erase, wipe,
                    new[] { "laser", "Laser" }
                },
                new[] { new[] { "c0", "" }, new[] { "c1", "" }, new[] { "c2", "" }, new[] { "c3", "" }, new[] { "c4", "" }, new[] { "c5", "" }, new[] { "c6", "" }, new[] { "c7", "" } },
                new[] { new[] { "w-", "" }, new[] { "wv", "" }, new[] { "w+", "" }, new[] { "fill", "Fill" }, new[] { "dash", "Dash" } },
                new[] { new[] { "undo", "Undo" }, new[] { "redo", "Redo" }, new[] { "clear", "Clear" } },
                new[] { new[] { "white", "White" }, new[] { "black", "Black" }, new[] { "paper", "Paper" } },
                end[0],
                end[1]
            };
        }

        string[][] PagesGroup() {
            // Save all appears only when there is more than one page, so the pages group gets
            // wider as pages are added.
            var pg = new List<string[]> { new[] { "prev", "Prev" }, new[] { "pg", "" }, new[] { "next", "Next" }, new[] { "newp", "New" }, new[] { "scr", "Screen" }, new[] { "ov", "Pages" } };
            if (pages.Count > 1) pg.Add(new[] { "saveall", "Save all" });
            return pg.ToArray();
        }

        /// <summary>
        /// Widths are design sizes multiplied by Tb. At Tb 1, the page counter is 54, the grip 22,
        /// the fold 34, and ordinary buttons 46. The two-character test matches c0 to c7, w-, wv
        /// and w+, giving them 36.
        /// </summary>
        int BtnWidth(string id) {
            float tb = Tb;
            if (id == "pg") return (int)(54 * tb);
            if (id == "grip") return (int)(22 * tb);
            if (id == "fold") return (int)(34 * tb);
            if (id.Length == 2 && (id[0] == 'c' || id[0] == 'w')) return (int)(36 * tb);
            if (id == "wv") return (int)(50 * tb);
            return (int)(46 * tb);
        }

        void LayoutToolbar() {
            btns.Clear();
            dividers.Clear();
            float tb = Tb;
            // All spacing is in units of Tb: button height h, gap between buttons, gg between
            // groups, pad inside the bar, and sidePad from the screen edge.
            int h = (int)(52 * tb), gap = (int)(3 * tb), gg = (int)(14 * tb), pad = (int)(8 * tb), sidePad = (int)(16 * tb);
            string[][][] groups = ToolbarGroups();

            // Widest a row may grow: the monitor width less padding, but never under three buttons.
            int barMax = Math.Max(h * 3, mon.Width - 2 * pad - 2 * sidePad);

            // A group's width is its button widths plus one gap between neighbours. At Tb 1, three
            // 46 px buttons take 138 + 6 = 144.
            var gw = new int[groups.Length];
            for (int c = 0; c < groups.Length; c++) {
                int w = 0;
                for (int j = 0; j < groups[c].Length; j++) w += BtnWidth(groups[c][j][0]) + (j > 0 ? gap : 0);
                gw[c] = w;
            }

            // If everything fits on one row use it; otherwise pack greedily into rows.
            var rowsIdx = new List<List<int>>(); var rowW = new List<int>();
            var cur = new List<int>(); int curW = 0;
            // Groups are never split. A new row starts when the next group, plus its group gap,
            // would pass barMax. A single group wider than barMax still gets a row of its own.
            for (int c = 0; c < groups.Length; c++) {
                int add = gw[c] + (cur.Count > 0 ? gg : 0);
                if (cur.Count > 0 && curW + add > barMax) {
                    rowsIdx.Add(cur); rowW.Add(curW); cur = new List<int>(); curW = 0; add = gw[c];
                }
                cur.Add(c); curW += add;
            }
            if (cur.Count > 0) { rowsIdx.Add(cur); rowW.Add(curW); }

            // Two rows: rebalance the groups between them.
            if (rowsIdx.Count == 2) {
                // Split point: as balanced as possible, but every group stays whole and both
                // rows fit within barMax. Prefer the most balanced split that both fit.
                int best = rowsIdx[0].Count; int bestPeak = int.MaxValue;
                // Every cut point s is tried, and the one that fits both rows and has the
                // narrowest wider row is kept. With widths 300, 200 and 250, gg 14 and barMax 600,
                // s=1 gives 300/464 and s=2 gives 514/250, so s=1 wins. If no cut fits, the greedy
                // split stays.
                for (int s = 1; s < groups.Length; s++) {
                    int w1 = 0, w2 = 0;
                    for (int c = 0; c < s; c++) w1 += gw[c] + (c > 0 ? gg : 0);
                    for (int c = s; c < groups.Length; c++) w2 += gw[c] + (c > s ? gg : 0);
                    if (w1 <= barMax && w2 <= barMax) {
                        int peak = Math.Max(w1, w2);
                        if (peak < bestPeak) { bestPeak = peak; best = s; }
                    }
                }
                var a = new List<int>(); var b = new List<int>();
                int wa = 0, wb = 0;
                for (int c = 0; c < groups.Length; c++) {
                    if (c < best) { wa += gw[c] + (a.Count > 0 ? gg : 0); a.Add(c); }
                    else { wb += gw[c] + (b.Count > 0 ? gg : 0); b.Add(c); }
                }
                rowsIdx.Clear(); rowW.Clear();
                rowsIdx.Add(a); rowW.Add(wa); rowsIdx.Add(b); rowW.Add(wb);
            }

            int maxW = 0;
            foreach (var w in rowW) maxW = Math.Max(maxW, w);
            // The bar is the widest row plus side padding, and rows are stacked with one gap
            // between them. Two rows at Tb 1 give a height of 2×52 + 3 + 16 = 123.
            int barW = maxW + 2 * pad, barH = rowsIdx.Count * h + (rowsIdx.Count - 1) * gap + 2 * pad;
            // Without a saved position the bar is centred and 10 × scale from the top. Clamping
            // then keeps the whole bar on the monitor wherever it fits.
            int bx = barPos != null ? barPos.Value.X : (mon.Width - barW) / 2;
            int by = barPos != null ? barPos.Value.Y : (int)(10 * scale);
            bx = Math.Max(0, Math.Min(bx, mon.Width - barW));
            by = Math.Max(0, Math.Min(by, mon.Height - barH));
            bar = new Rectangle(bx, by, barW, barH);

            for (int r = 0; r < rowsIdx.Count; r++) {
                // Each row is centred inside the bar, so the shorter row sits in the middle.
                int rx = bar.X + (bar.Width - rowW[r]) / 2, ry = bar.Y + pad + r * (h + gap);
                foreach (int c in rowsIdx[r]) {
                    // Every group except the first in a row gets a 1 px divider, centred in the
                    // group gap and inset 7 × Tb at top and bottom.
                    if (c != rowsIdx[r][0]) dividers.Add(new Rectangle(rx - gg / 2, ry + (int)(7 * tb), 1, h - (int)(14 * tb)));
                    foreach (var tool in groups[c]) {
                        var b = new DrawBtn { Id = tool[0], Label = tool[1] };
                        int w = BtnWidth(b.Id);
                        b.R = new Rectangle(rx, ry, w, h);
                        // The digit after "c" indexes Palette, so c3 takes Palette[3].
                        if (b.Id.Length == 2 && b.Id[0] == 'c') b.Swatch = Palette[b.Id[1] - '0'];
                        btns.Add(b);
                        rx += w + gap;
                    }
                    // rx already includes a trailing gap after the group's last button, so adding
                    // gg − gap leaves exactly gg between groups.
                    rx += gg - gap;
                }
            }
        }

        void MoveBar(Point to) {
            // The new position is the drag's start position plus the pointer's movement. After
            // layout clamps it, barPos is read back from bar so the stored position matches the
            // screen.
            barPos = new Point(barDragStart.X + (to.X - barDragFrom.X), barDragStart.Y + (to.Y - barDragFrom.Y));
            LayoutToolbar();
            barPos = new Point(bar.X, bar.Y);
        }

        // Restore the bar where the user left it (it is otherwise recreated in the middle).
        public void SetBarState(string pos, int fold) {
            // Falling back to the current bar keeps it where it is when pos is empty. A negative
            // fold leaves folding alone, 1 folds, and any other value unfolds. pos must be "x,y"
            // in invariant integers, and other shapes are ignored.
            if (barPos == null) barPos = new Point(bar.X, bar.Y);
            if (fold >= 0) folded = (fold == 1);
            if (pos != "") {
                var p = pos.Split(',');
                if (p.Length == 2) barPos = new Point(int.Parse(p[0], CultureInfo.InvariantCulture), int.Parse(p[1], CultureInfo.InvariantCulture));
            }
            LayoutToolbar();
            barPos = new Point(bar.X, bar.Y);
            Present();
        }
        /// <summary>
        /// Text form "x,y,width,height" of the bar's current layout rectangle.
        /// </summary>
        public string BarRect { get { return bar.X + "," + bar.Y + "," + bar.Width + "," + bar.Height; } }
        public bool Folded { get { return folded; } }
        public string ButtonRect(string id) {
            // Returns the first button with this id, or "0,0,0,0" when no such button is laid out,
            // as happens for most ids while folded.
            foreach (var b in btns) if (b.Id == id) return b.R.X + "," + b.R.Y + "," + b.R.Width + "," + b.R.Height;
            return "0,0,0,0";
        }
        public string GripRect {
            get {
                foreach (var b in btns) if (b.Id == "grip") return b.R.X + "," + b.R.Y + "," + b.R.Width + "," + b.R.Height;
                return "0,0,0,0";
            }
        }

        /// <summary>
        /// Draws from the bar, dividers and btns computed by the latest LayoutToolbar, on a
        /// near-opaque dark rounded panel.
        /// </summary>
        void PaintToolbar(Graphics gg) {
            float tb = Tb;
            gg.SmoothingMode = SmoothingMode.AntiAlias;
            gg.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using (var p = Round(bar, (int)(12 * tb)))
            using (var fill = new SolidBrush(Color.FromArgb(240, 26, 26, 30))) { gg.FillPath(fill, p); using (var pen = new Pen(Color.FromArgb(70, 255, 255, 255), 1)) gg.DrawPath(pen, p); }
            using (var sep = new Pen(Color.FromArgb(55, 255, 255, 255), 1))
                foreach (var d in dividers) gg.DrawLine(sep, d.X, d.Y, d.X, d.Bottom);

            using (var f = new Font("Segoe UI", 10.5f * tb, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                foreach (var b in btns) {
                    // A button lights up for the current tool, the fill and dash toggles, and a
                    // swatch whose ARGB equals col. Paper lights while any pattern is set, white
                    // or black while that background is on, and text while typing.
                    bool active = b.Id == tool ||
                        (b.Id == "fill" && fillOn) || (b.Id == "dash" && dashOn) ||
                        (b.Swatch != Color.Empty && b.Swatch.ToArgb() == col.ToArgb()) ||
                        (b.Id == "white" && bg == "white") || (b.Id == "black" && bg == "black") || (b.Id == "paper" && pattern != "") ||
                        (b.Id == "text" && typing);
                    bool close = b.Id == "close";
                    // "wv"/"grip"/"pg" are custom-drawn and get no button background.
                    bool custom = b.Id == "wv" || b.Id == "grip" || b.Id == "pg";
                    if (!custom) {
                        // Active buttons are purple, Done is green, and the rest are grey. The
                        // pressed button is lightened by 40 per channel, capped at 255.
                        Color c = active ? Color.FromArgb(125, 92, 255) : (close ? Color.FromArgb(38, 150, 96) : Color.FromArgb(58, 58, 66));
                        if (b == pressed) c = Color.FromArgb(Math.Min(255, c.R + 40), Math.Min(255, c.G + 40), Math.Min(255, c.B + 40));
                        using (var p = Round(b.R, (int)(8 * tb))) using (var br = new SolidBrush(c)) gg.FillPath(br, p);
                    }
                    // Labelled buttons put the icon 19.5 × Tb from the top, leaving the bottom 18
                    // × Tb for the label. Unlabelled ones centre it.
                    float cx = b.R.X + b.R.Width / 2f, cy = b.R.Y + (b.Label != "" ? 19.5f * tb : b.R.Height / 2f);
                    if (b.Swatch != Color.Empty) {
                        float d = 22 * tb;
                        using (var br = new SolidBrush(b.Swatch)) gg.FillEllipse(br, cx - d / 2, b.R.Y + (b.R.Height - d) / 2, d, d);
                        using (var ring = new Pen(Color.FromArgb(110, 255, 255, 255), 1.2f * tb)) gg.DrawEllipse(ring, cx - d / 2, b.R.Y + (b.R.Height - d) / 2, d, d);
                        // The active swatch gets an extra white ring 3 × Tb outside its disc.
                        if (active) using (var ring = new Pen(Color.White, 2.2f * tb)) gg.DrawEllipse(ring, cx - d / 2 - 3 * tb, b.R.Y + (b.R.Height - d) / 2 - 3 * tb, d + 6 * tb, d + 6 * tb);
                    } else if (b.Id == "pg") {
                        // The counter is one-based, so pageIx 0 of 3 pages reads "1 / 3".
                        using (var f2 = new Font("Segoe UI", 15 * tb, FontStyle.Bold, GraphicsUnit.Pixel)) gg.DrawString((pageIx + 1) + " / " + pages.Count, f2, Brushes.White, new RectangleF(b.R.X, b.R.Y, b.R.Width, b.R.Height * 0.62f), sf);
                        gg.DrawString("page", f, Brushes.Gainsboro, new RectangleF(b.R.X, b.R.Bottom - 18 * tb, b.R.Width, 15 * tb), sf);
                    } else if (b.Id == "wv") {
                        // The width preview dot is width × 1.3 × Tb across, kept between 6 and 28
                        // × Tb. At Tb 1, width 10 shows 13 px and width 30 is capped at 28.
                        float vis = Math.Max(6 * tb, Math.Min(width * tb * 1.3f, 28 * tb));
                        using (var br = new SolidBrush(col)) gg.FillEllipse(br, cx - vis / 2, b.R.Y + b.R.Height * 0.38f - vis / 2, vis, vis);
                        using (var ring = new Pen(Color.FromArgb(110, 255, 255, 255))) gg.DrawEllipse(ring, cx - vis / 2, b.R.Y + b.R.Height * 0.38f - vis / 2, vis, vis);
                        // The caption shows the width truncated to a whole number.
                        gg.DrawString(((int)width).ToString(CultureInfo.InvariantCulture) + " px", f, Brushes.Gainsboro, new RectangleF(b.R.X, b.R.Bottom - 18 * tb, b.R.Width, 15 * tb), sf);
                    } else {
                        // Icon glyph with the label beneath it.
                        DrawIcon(gg, b.Id, cx, cy, tb, folded);
                        if (b.Label != "") gg.DrawString(b.Label, f, Brushes.White, new RectangleF(b.R.X, b.R.Bottom - 18 * tb, b.R.Width, 15 * tb), sf);
                    }
                }
            }

            // Badge "Drawn with …" above the toolbar (below it if there's no room above).
            if (AgentName != "")
                using (var f = new Font("Segoe UI Semibold", 13 * tb, FontStyle.Regular, GraphicsUnit.Pixel))
                {
                    // The badge is sized from the measured text plus 18 × Tb across and 6 × Tb
                    // down.
                    string badge = "Drawn with " + AgentName;
                    var sz = gg.MeasureString(badge, f);
                    float w2 = sz.Width + 18 * tb, h2 = sz.Height + 6 * tb;
                    float bx = bar.X;
                    float by2 = bar.Y - h2 - 6 * tb;
                    // The badge sits above the bar's left edge. When that would put it less than 4
                    // px from the top, it moves to 6 × Tb below the bar.
                    if (by2 < 4) by2 = bar.Bottom + 6 * tb;   // toolbar near the top: badge below it
                    var br = new RectangleF(bx, by2, w2, h2);
                    using (var bg2 = Round(Rectangle.Round(br), (int)(8 * tb)))
                    using (var fill = new SolidBrush(Color.FromArgb(235, 70, 54, 160)))
                    { gg.FillPath(fill, bg2); using (var pen = new Pen(Color.FromArgb(90, 255, 255, 255))) gg.DrawPath(pen, bg2); }
                    gg.DrawString(badge, f, Brushes.White, br.X + 9 * tb, br.Y + 3 * tb);
                }
        }
    }
}
