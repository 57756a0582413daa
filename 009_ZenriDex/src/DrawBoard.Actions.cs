using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DPoint = System.Drawing.Point;

namespace ZenriDex {

// The drawing board. The screen itself is the paper, you draw on the live
// desktop and the drawing is painted over the zoomed image, or over a frozen
// page when there is no zoom.
sealed partial class DrawBoard : Form {

    public void Act(string name) {
        // Text being typed is committed first, so it is kept before the tool or board changes
        // under it.
        if (typing) FinishText();
        switch (name) {
            case "undo":     Undo(); break;
            case "redo":     Redo(); break;
            case "laser":    tool = tool == "laser" ? "pen" : "laser"; break;
            case "erase":    tool = tool == "erase" ? "pen" : "erase"; break;
            case "nextcolor":
                // Hopping through colours, each name along one colour away.
                int at = 0;
                for (int i = 0; i < Palette.Length; i++)
                    if (Palette[i].ToArgb() == col.ToArgb()) at = i;
                col = Palette[(at + 1) % Palette.Length];
                break;
            case "nexttool": {
                // A tool not listed in ToolIds counts as index 0, so the next tool is the second
                // entry.
                int ix = Math.Max(0, Array.IndexOf(ToolIds, tool));
                tool = ToolIds[(ix + 1) % ToolIds.Length]; break;
            }
            // From 29, the next step gives 30, not 31.
            case "widthup":  width = Math.Min(30, width + 2); break;
            case "widthdown":width = Math.Max(1, width - 2); break;
            case "fill":     fillOn = !fillOn; break;
            case "dash":     dashOn = !dashOn; break;
            case "pen": case "mark": case "line": case "arrow": case "box": case "oval": case "text":
            case "step": case "move": case "wipe":
                tool = name; break;
            // Clear also empties every undo and redo log, so it cannot be taken back.
            case "clear":    strokes.Clear(); redoOps.Clear(); eraseLog.Clear();
                             moveLog.Clear(); scaleOp = null; sel.Clear(); RebuildLayer(); break;
            case "board:white": SetBg("white"); break;
            case "board:black": SetBg("black"); break;
            // A pattern is only set over a white or black board. Any other background is turned
            // white first.
            case "paper:grid":  if (bg != "white" && bg != "black") SetBg("white"); pattern = "grid";  RebuildLayer(); break;
            case "paper:lines": if (bg != "white" && bg != "black") SetBg("white"); pattern = "lines"; RebuildLayer(); break;
            case "paper:plain": pattern = ""; RebuildLayer(); break;
            case "tool:erase":  tool = "erase"; break;
            // These return early, without reaching Present at the end.
            case "page:next":   GoPage(1); return;
            case "page:prev":   GoPage(-1); return;
            case "page:new":    NewPage(false); return;
            case "page:screen": NewPage(true); return;
            case "saveall":     SaveAllAndTell("voice", null); return;
            case "copy":
                Snap(false); return;
            case "done":     End(); return;
            case "overview": ToggleOverview(); return;
            case "paste":    PasteClipboard(); break;   // a picture or the words on it
            case "selectall": SelectAll(); break;       // every stroke on the board
            case "deletesel": DeleteSelection(); break; // what is selected, onto undo
            case "bigger":   ScaleStrokeAt(ptr, 1.25f); break; // the stroke under the pointer
            case "smaller":  ScaleStrokeAt(ptr, 0.8f);  break;
            default:
                if (name.StartsWith("col:")) {
                    string c = name.Substring(4);
                    for (int i = 0; i < PaletteNames.Length; i++)
                        if (PaletteNames[i] == c) col = Palette[i];
                }
                break;
        }
        Present();
    }

    // A picture onto the board, held as a stroke so Undo, Erase and Move all
    // take hold of it like any other. Shrunk to fit three fifths of the
    // screen if it is larger, and centred a little below the middle.
    public bool AddImage(Bitmap src) {
        if (src == null || src.Width < 1 || src.Height < 1) return false;
        if (typing) FinishText();
        if (ZoomActive && !locked) LockView();   // keep it where it was put
        // The picture is copied into a bitmap the stroke owns, so the caller may dispose src
        // afterwards, as PasteImage does.
        Bitmap copy = new Bitmap(src.Width, src.Height,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (Graphics gr = Graphics.FromImage(copy)) {
            gr.DrawImage(src, 0, 0, src.Width, src.Height);
        }
        // Only shrinks, never enlarges. On a 1920 by 1080 screen, a 2000 by 500 picture gives k =
        // min(1, 0.576, 1.296) = 0.576, so it is drawn at 1152 by 288.
        float k = Math.Min(1f, Math.Min(mon.Width * 0.6f / copy.Width,
                                        mon.Height * 0.6f / copy.Height));
        float w = copy.Width * k, h = copy.Height * k;
        float x1 = (mon.Width - w) / 2f;
        float y1 = (mon.Height - h) / 2f + 40 * scale;
        Stroke s = new Stroke();
        s.Tool = "image";
        s.Img = copy;
        s.Pts.Add(new PointF(x1, y1));
        s.Pts.Add(new PointF(x1 + w, y1 + h));
        // Redo history is dropped after the add, because a new stroke starts a new branch.
        AddStroke(s);
        redoOps.Clear();
        tool = "move";      // ready to carry it away or drop it anywhere
        RebuildLayer(); Present();
        return true;
    }

    // Whatever is on the clipboard, picture or words, onto the board.
    public bool PasteClipboard() {
        // A picture on the clipboard takes priority over text.
        if (PasteImage()) return true;
        string t = null;
        try { if (Clipboard.ContainsText()) t = Clipboard.GetText(); }
        catch (Exception) { }
        if (string.IsNullOrWhiteSpace(t)) return false;
        // Line breaks are reduced to '\n', the only separator StrokeBox and the text layout split
        // on. Pasted text is capped at 2000 characters.
        t = t.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
        if (t.Length > 2000) t = t.Substring(0, 2000);
        if (typing) FinishText();
        if (ZoomActive && !locked) LockView();   // keep it where it was put
        Stroke s = new Stroke();
        s.Tool = "text";
        s.Col = col; s.Width = width;
        s.Text = t;
        s.Pts.Add(new PointF(mon.Width * 0.12f, mon.Height * 0.22f));
        AddStroke(s);
        redoOps.Clear();
        tool = "move";
        RebuildLayer(); Present();
        return true;
    }

    public bool PasteImage() {
        Bitmap src = null;
        try {
            if (Clipboard.ContainsImage())
                using (Image im = Clipboard.GetImage())
                    if (im != null) src = new Bitmap(im);
        } catch (Exception e) { HLog.Line("draw: the clipboard could not be read: " + e.GetType().Name); }
        if (src == null) {
            HLog.Line("draw: there is no picture on the clipboard");
            return false;
        }
        try { return AddImage(src); }
        finally { src.Dispose(); }
    }

    // Diagnostic: put a line of text on the board, so the drawing of a text
    // stroke can be judged.
    public void TestText(string spec) {
        // Split into at most three parts, so the text itself may contain commas.
        string[] f = spec.Split(new char[] { ',' }, 3);
        if (f.Length < 3) return;
        Stroke s = new Stroke();
        s.Tool = "text";
        s.Col = col; s.Width = width;
        s.Text = f[2].Replace("\\n", "\n");
        // The invariant culture makes '.' the decimal mark whatever the system locale is.
        s.Pts.Add(new PointF(float.Parse(f[0], System.Globalization.CultureInfo.InvariantCulture),
                             float.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture)));
        AddStroke(s);
        RebuildLayer(); Present();
    }

    // Diagnostic: move the current selection by a small amount, as a finished
    // drag of a group would.
    public void TestGroupMove(string spec) {
        string[] f = spec.Split(new char[] { ',' });
        if (f.Length < 2 || sel.Count == 0) return;
        groupDx = float.Parse(f[0], System.Globalization.CultureInfo.InvariantCulture);
        groupDy = float.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture);
        // The points are moved first, then EndGroupMove logs groupDx and groupDy. That order
        // matters, because it zeroes them afterwards.
        foreach (Stroke s in sel) Shift(s, groupDx, groupDy);
        EndGroupMove();
        RebuildLayer(); Present();
    }

    // Diagnostic: AddImage needs a Bitmap, this loads one from a file.
    public void TestImage(string path) {
        try {
            using (Bitmap b = new Bitmap(path)) AddImage(b);
        } catch (Exception e) { HLog.Line("draw: test image failed: " + e.Message); }
    }

    static float Dist(PointF a, PointF b) {
        float dx = a.X - b.X, dy = a.Y - b.Y;
        return (float)Math.Sqrt(dx * dx + dy * dy);
    }

    // Whether a hand-drawn stroke can be recognised as a straight line, or as
    // a rectangle or ellipse that has been drawn as one. Returns the shape and
    // the two points that take its place, or null if the stroke is none of
    // those. Loosely for a freehand line, since a pen at the mouse is not
    // steady, and decisively about a closed shape, because calling most of a
    // scribble closed would tidy it into something else.
    public static string Recognize(List<PointF> pts, out PointF ra, out PointF rb) {
        ra = PointF.Empty; rb = PointF.Empty;
        int n = pts.Count;
        // Fewer than six points are never recognised. SnapTick asks for eight before it calls
        // this.
        if (n < 6) return null;
        float minx = float.MaxValue, miny = float.MaxValue, maxx = float.MinValue, maxy = float.MinValue;
        float len = 0;
        for (int i = 0; i < n; i++) {
            minx = Math.Min(minx, pts[i].X); miny = Math.Min(miny, pts[i].Y);
            maxx = Math.Max(maxx, pts[i].X); maxy = Math.Max(maxy, pts[i].Y);
            if (i > 0) len += Dist(pts[i - 1], pts[i]);
        }
        float w = maxx - minx, h = maxy - miny;
        float diag = Math.Max(w, h), small = Math.Min(w, h);
        PointF a = pts[0], z = pts[n - 1];
        float gap = Dist(a, z);

        // A straight line: every point stays within a few pixels of the chord
        // between the two ends, and the chord is most of the stroke's length.
        if (gap >= 40f && gap >= 0.8f * len) {
            float worst = 0;
            for (int i = 0; i < n; i++) {
                float dx = z.X - a.X, dy = z.Y - a.Y;
                // Cross product divided by the chord length gives each point's distance from the
                // chord line. The tolerance grows with length: a 200 px chord allows 14 px, and
                // anything under about 86 px allows 6 px.
                float off = Math.Abs((pts[i].X - a.X) * dy - (pts[i].Y - a.Y) * dx) / gap;
                worst = Math.Max(worst, off);
            }
            if (worst <= Math.Max(6f, 0.07f * gap)) { ra = a; rb = z; return "line"; }
            return null;
        }

        // Closed: the ends nearly meet, and the path is longer than the two
        // sides of its box can account for. A straight line travelling one way
        // and back would otherwise pass for one, which is what the second test
        // is there to refuse.
        bool closed = gap <= 0.3f * diag + 10f && len >= 2.3f * diag && small >= 30f;
        if (!closed) return null;

        // An ellipse. The distance from the box's own centre, measured in its
        // half sides, must come out about one for every point, and by roughly
        // the same amount, which an ellipse does at any point on it and a
        // rectangle does at the middles of its sides and not in its corners.
        float cx = minx + w / 2, cy = miny + h / 2, rx = w / 2, ry = h / 2;
        float mean = 0, sq = 0;
        for (int i = 0; i < n; i++) {
            float u = (float)Math.Sqrt((pts[i].X - cx) / rx * ((pts[i].X - cx) / rx)
                                     + (pts[i].Y - cy) / ry * ((pts[i].Y - cy) / ry));
            mean += u; sq += u * u;
        }
        mean /= n;
        // This is the standard deviation of u. The Max(0, ...) keeps float rounding from making
        // the variance slightly negative before the square root.
        float spread = (float)Math.Sqrt(Math.Max(0, sq / n - mean * mean));
        if (Math.Abs(mean - 1f) <= 0.12f && spread <= 0.1f) {
            ra = new PointF(minx, miny); rb = new PointF(maxx, maxy);
            return "oval";
        }

        // Corners: nearly every point sits on the one box the outer ends fix,
        // on one of its four sides. Counted points rather than an average
        // distance, because the long sides of a wide rectangle are empty in
        // their middles.
        int onSide = 0;
        for (int i = 0; i < n; i++) {
            float d = Math.Min(Math.Min(Math.Abs(pts[i].X - minx), Math.Abs(pts[i].X - maxx)),
                               Math.Min(Math.Abs(pts[i].Y - miny), Math.Abs(pts[i].Y - maxy)));
            // With small at 100, a point counts when it lies within 12 px of any side. At least
            // nine points in ten must count.
            if (d <= 0.12f * small) onSide++;
        }
        if (onSide >= 0.9f * n) { ra = new PointF(minx, miny); rb = new PointF(maxx, maxy); return "box"; }
        return null;
    }

    // Whether the line under the hand has settled, and if so the stroke is
    // replaced by the shape it was recognised as, given by its two points.
    // Only while snapping is on, and only once per stroke, so a stroke is not
    // re-examined every frame it is held.
    void SnapTick() {
        if (!SnapOn || snapped || !down || cur == null) return;
        if ((cur.Tool != "pen" && cur.Tool != "mark") || cur.Pts.Count < 8) return;
        // The pen must have been still for 650 ms. Subtracting int ticks stays correct when
        // Environment.TickCount wraps.
        if (Environment.TickCount - lastMoveT < 650) return;
        PointF ra, rb;
        string s = Recognize(cur.Pts, out ra, out rb);
        if (s == null || (cur.Tool == "mark" && s != "line")) return;
        // A mark keeps its own tool and only has its points replaced, so it stays a highlighter
        // line.
        if (cur.Tool == "pen") cur.Tool = s;   // a highlighter only ever becomes a line
        cur.Pts = new List<PointF>(new PointF[] { ra, rb });
        cur.Pr.Clear();
        snapped = true; LastSnap = s;
        HLog.Line("draw: the stroke was tidied into a " + s);
        Present();
    }

    // Diagnostic: run the recogniser on a stroke written as x,y pairs. Only so
    // it can be checked against shapes actually drawn with the mouse.
    public void TestSnap(string spec) {
        Stroke s = new Stroke();
        s.Tool = "pen"; s.Col = col; s.Width = width;
        foreach (string pr in spec.Split(new char[] { ';' })) {
            string[] f = pr.Split(new char[] { ',' });
            if (f.Length == 2) s.Pts.Add(new PointF(
                float.Parse(f[0], System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture)));
        }
        PointF ra, rb;
        string t = Recognize(s.Pts, out ra, out rb);
        LastSnap = t == null ? "none" : t;
        if (t != null) { s.Tool = t; s.Pts = new List<PointF>(new PointF[] { ra, rb }); }
        if (s.Pts.Count > 0) AddStroke(s);
        RebuildLayer(); Present();
    }

    // The bounding box of one stroke, including how far it overhangs its own
    // points (the pen width, a highlighter's wider tip).
    RectangleF StrokeBox(Stroke s) {
        if (s.Pts.Count == 0) return RectangleF.Empty;
        PointF o = s.Pts[0];
        // A step is a circle about one point, its box is the circle.
        if (s.Tool == "step") {
            float sr = StepRadius(s.Width);
            return new RectangleF(o.X - sr, o.Y - sr, sr * 2, sr * 2);
        }
        if (s.Tool == "text") {
            // A text stroke has one point and a word drawn from there to the
            // right, so its size is the widest of its lines by its line count.
            string[] ln = (s.Text ?? "").Split('\n');
            int wl = 1;
            foreach (var t in ln) wl = Math.Max(wl, t.Length);
            // Worked example: width 4 gives a 30 px font height. "hello" is then 5 × 30 × 0.6 = 90
            // px wide and 39 px tall. Empty text still counts as one character by one line.
            float fh = Math.Max(12, s.Width * 5f + 10);
            return new RectangleF(o.X, o.Y, wl * fh * 0.6f, fh * 1.3f * ln.Length);
        }
        float x1 = float.MaxValue, y1 = float.MaxValue, x2 = float.MinValue, y2 = float.MinValue;
        foreach (var p in s.Pts) {
            x1 = Math.Min(x1, p.X); y1 = Math.Min(y1, p.Y);
            x2 = Math.Max(x2, p.X); y2 = Math.Max(y2, p.Y);
        }
        // A mark of width 4 overhangs by 10 px, and a pen of width 4 overhangs by 4 px.
        float o2 = (s.Tool == "mark" ? s.Width * 2f : s.Width / 2f) + 2;
        return new RectangleF(x1 - o2, y1 - o2, x2 - x1 + 2 * o2, y2 - y1 + 2 * o2);
    }

    // The union of everything selected, which is what a click or a wheel is
    // aimed at while more than one stroke is chosen.
    RectangleF SelBounds() {
        // With nothing selected this returns RectangleF.Empty.
        RectangleF r = RectangleF.Empty; bool first = true;
        foreach (Stroke s in sel) {
            RectangleF b = StrokeBox(s);
            if (first) { r = b; first = false; } else r = RectangleF.Union(r, b);
        }
        return r;
    }

    // How many strokes are selected.
    public int SelCount { get { return sel.Count; } }

    // Everything in a rectangle comes into the selection, so a drag across
    // the screen picks up whatever it reaches. The eraser is never picked up,
    // carrying it about would make no sense.
    public void SelectIn(RectangleF r) {
        // The old selection is replaced, not added to.
        sel.Clear();
        foreach (Stroke s in strokes) {
            if (s.Tool == "wipe") continue;
            if (r.IntersectsWith(StrokeBox(s))) sel.Add(s);
        }
        tool = "move";
        Present();
    }

    // Every stroke that can be picked up. The eraser is not picked up, it is
    // not a drawing of anything.
    public void SelectAll() {
        sel.Clear();
        foreach (Stroke s in strokes) if (s.Tool != "wipe") sel.Add(s);
        tool = "move"; Present();
    }

    // Remove what is selected from the board. It lands on the Erase log, so
    // Undo brings it all back at once, the same way a rub does.
    public void DeleteSelection() {
        if (sel.Count == 0) return;
        EraseOp op = new EraseOp();
        // Gathered in board order, so Undo can put the strokes back in their original order.
        foreach (Stroke s in strokes) if (sel.Contains(s)) op.Items.Add(s);
        foreach (Stroke s in op.Items) strokes.Remove(s);
        op.Seq = ++opSeq;
        eraseLog.Add(op);
        redoOps.Clear();
        sel.Clear(); scaleOp = null;
        RebuildLayer(); Present();
    }

    void EndGroupMove() {
        groupDrag = false;
        // A drag that ends where it began logs nothing, and leaves redo history alone.
        if (sel.Count > 0 && (groupDx != 0 || groupDy != 0)) {
            moveLog.Add(new MoveOp {
                Seq = ++opSeq, Group = new List<Stroke>(sel), Dx = groupDx, Dy = groupDy
            });
            redoOps.Clear();                   // a new thing means the taken-back steps cannot be walked on
        }
        groupDx = 0; groupDy = 0;
    }

    void EndMarquee() {
        marquee = false;
        RectangleF r = Norm(new PointF(marqFrom.X, marqFrom.Y), new PointF(marqTo.X, marqTo.Y));
        // Both sides must be under 6 px, so a thin 2 by 200 drag still selects.
        if (r.Width < 6 && r.Height < 6) { sel.Clear(); return; }   // just a click, not a box
        SelectIn(r);
    }

    // Make the group bigger or smaller about its own box, because a selection
    // is the only way to resize several lines at once. A wheel turn is a run
    // of calls, so the whole run folds into one operation the same way a
    // single stroke's does, and Undo steps it back as a run. Returns false
    // when the group is not one, so a single stroke keeps its own scaling.
    public bool ScaleGroup(float k) {
        if (sel.Count < 2) return false;
        int now = Environment.TickCount;
        // Tested strictly, every stroke one of this run's, because the run can
        // be taken back and the selection then changed by hand, and the
        // scaling must never carry on from a run it no longer belongs to.
        bool cont = scaleOp != null && scaleOp.Group != null && scaleOp.GA != null
            && scaleOp.Group.Count == sel.Count && now - scaleT <= 800;
        if (cont) for (int i = 0; i < sel.Count; i++)
            if (!ReferenceEquals(scaleOp.Group[i], sel[i])) cont = false;
        if (!cont) {
            RectangleF bb = SelBounds();
            // The centre is fixed once, at the start of the run, so every tick scales about the
            // same point.
            scaleOp = new MoveOp {
                Seq = ++opSeq, Group = new List<Stroke>(sel),
                GA = new List<List<PointF>>(), WAs = new List<float>(),
                GB = new List<List<PointF>>(), WBs = new List<float>(),
                K = 1f,
                Centre = new PointF(bb.X + bb.Width / 2, bb.Y + bb.Height / 2)
            };
            foreach (Stroke s in sel) {
                scaleOp.GA.Add(new List<PointF>(s.Pts)); scaleOp.WAs.Add(s.Width);
                scaleOp.GB.Add(new List<PointF>(s.Pts)); scaleOp.WBs.Add(s.Width);
            }
            // Logged once when the run starts and updated in place on later ticks. GB and WBs hold
            // the latest after-state for Redo.
            moveLog.Add(scaleOp);
            redoOps.Clear();
        }
        // K is the total factor since the run began, clamped to [0.15, 10]. Points are always
        // rebuilt from the GA snapshot, never from the current points, so rounding does not build
        // up. Four ticks of 1.25 give K = 2.44, and the clamp stops a long turn from collapsing or
        // exploding the group.
        float nk = Math.Max(0.15f, Math.Min(10f, scaleOp.K * k));
        scaleOp.K = nk; scaleT = now;
        for (int i = 0; i < sel.Count; i++) {
            Stroke s = sel[i];
            s.Pts = Scaled(scaleOp.GA[i], scaleOp.Centre, nk);
            // Drawn lines keep their thickness, resizing a stroke should not
            // also thicken it. Words and steps are sized by width, so those
            // take the resize, within [1,120].
            if (s.Tool == "text" || s.Tool == "step")
                s.Width = Math.Max(1f, Math.Min(120f, scaleOp.WAs[i] * nk));
            scaleOp.GB[i] = new List<PointF>(s.Pts);
            scaleOp.WBs[i] = s.Width;
        }
        RebuildLayer(); Present();
        return true;
    }

    // The selection as the user sees it, one box around everything chosen,
    // and the marquee while a drag is still being made.
    void DrawSelection(Graphics gg) {
        if (tool != "move") return;
        if (sel.Count > 0) {
            RectangleF b = SelBounds();
            b.Inflate(6 * scale, 6 * scale);
            using (var p = new Pen(Color.FromArgb(235, 125, 100, 255), 2.2f) {
                DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                gg.DrawRectangle(p, b.X, b.Y, b.Width, b.Height);
            // Each stroke's own box underneath, faintly, so what is actually
            // taken is seen rather than guessed, when the group overlaps
            // something that is not in it.
            if (sel.Count > 1)
            using (var p = new Pen(Color.FromArgb(150, 125, 100, 255), 1.2f)) {
                foreach (Stroke s in sel) {
                    RectangleF sb = StrokeBox(s);
                    gg.DrawRectangle(p, sb.X, sb.Y, sb.Width, sb.Height);
                }
            }
        }
        if (marquee) {
            RectangleF m = Norm(new PointF(marqFrom.X, marqFrom.Y), new PointF(marqTo.X, marqTo.Y));
            using (var sb = new SolidBrush(Color.FromArgb(40, 125, 100, 255)))
                gg.FillRectangle(sb, m.X, m.Y, m.Width, m.Height);
            using (var p = new Pen(Color.FromArgb(220, 125, 100, 255), 1.6f))
                gg.DrawRectangle(p, m.X, m.Y, m.Width, m.Height);
        }
    }

    static PointF Middle(Stroke s) {
        // A step stays where it was placed, and words grow from their one
        // point, so scaling them about their own middle would walk them away.
        if (s.Tool == "text" || s.Tool == "step" || s.Pts.Count == 1) return s.Pts[0];
        float x1 = float.MaxValue, y1 = float.MaxValue, x2 = float.MinValue, y2 = float.MinValue;
        foreach (var p in s.Pts) {
            x1 = Math.Min(x1, p.X); y1 = Math.Min(y1, p.Y);
            x2 = Math.Max(x2, p.X); y2 = Math.Max(y2, p.Y);
        }
        return new PointF((x1 + x2) / 2, (y1 + y2) / 2);
    }

    static List<PointF> Scaled(List<PointF> src, PointF c, float k) {
        List<PointF> o = new List<PointF>(src.Count);
        // Worked example: c = (100,100), p = (120,90) and k = 2 give (140,80).
        foreach (var p in src) o.Add(new PointF(c.X + (p.X - c.X) * k, c.Y + (p.Y - c.Y) * k));
        return o;
    }

    // Resize the stroke under the pointer, about its own middle, so it does
    // not move. A wheel turn is a run of small steps, so the whole run folds
    // into one log entry rather than one per tick. Returns false when there
    // is no stroke under the pointer to resize.
    public bool ScaleStrokeAt(PointF at, float k) {
        if (sel.Count > 1 && SelBounds().Contains(at)) return ScaleGroup(k);
        // Normally the stroke whose hand is on it, when there is one, falling
        // back to a hit test for the wheel turned without a press.
        Stroke s = moving != null ? moving : HitStroke(at);
        if (s == null) return false;
        int now = Environment.TickCount;
        // A group run has S null, so it never continues as a single-stroke run, and the reverse
        // holds as well.
        if (scaleOp == null || scaleOp.S != s || now - scaleT > 800) {
            scaleOp = new MoveOp {
                Seq = ++opSeq, S = s, PtsA = new List<PointF>(s.Pts), WA = s.Width,
                K = 1f, Centre = Middle(s)
            };
            scaleOp.PtsB = new List<PointF>(s.Pts);
            scaleOp.WB = s.Width;
            moveLog.Add(scaleOp);
            redoOps.Clear();
        }
        float nk = Math.Max(0.15f, Math.Min(10f, scaleOp.K * k));
        scaleOp.K = nk; scaleT = now;
        // Rebuilt from PtsA using the total K, the same as for a group, so undoing a run restores
        // the exact original points.
        s.Pts = Scaled(scaleOp.PtsA, scaleOp.Centre, nk);
        // Drawn lines keep their thickness, resizing a stroke should not also
        // thicken it. Words and steps are sized by width, so those take the
        // resize, within [1,120].
        if (s.Tool == "text" || s.Tool == "step")
            s.Width = Math.Max(1f, Math.Min(120f, scaleOp.WA * nk));
        scaleOp.PtsB = new List<PointF>(s.Pts); scaleOp.WB = s.Width;
        RebuildLayer(); Present(); return true;
    }

    // Diagnostic: resize the stroke under a point, as the wheel would.
    public void TestScale(string spec) {
        string[] f = spec.Split(new char[] { ',' });
        if (f.Length < 3) return;
        ScaleStrokeAt(new PointF(
            float.Parse(f[0], System.Globalization.CultureInfo.InvariantCulture),
            float.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture)),
            float.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture));
        // Cleared so the next call can never continue this one.
        scaleOp = null;   // one test call is its own run, never to be continued
    }

    public void Redo() {
        if (redoOps.Count == 0) return;
        object op = redoOps[redoOps.Count - 1];
        redoOps.RemoveAt(redoOps.Count - 1);
        if (op is Stroke) AddStroke((Stroke)op);
        else if (op is MoveOp && ((MoveOp)op).Group != null) {
            MoveOp m = (MoveOp)op;
            sel.Clear();
            for (int i = 0; i < m.Group.Count; i++) {
                if (m.GB != null) { m.Group[i].Pts = new List<PointF>(m.GB[i]); m.Group[i].Width = m.WBs[i]; }
                else Shift(m.Group[i], m.Dx, m.Dy);
            }
            // A fresh Seq ranks the redone op after everything already logged.
            m.Seq = ++opSeq;
            moveLog.Add(m);
            // Cleared so the next wheel tick starts a new run and does not fold into the redone
            // one.
            scaleOp = null;
        }
        else if (op is MoveOp) {
            MoveOp mo = (MoveOp)op;
            if (mo.PtsB != null) { mo.S.Pts = new List<PointF>(mo.PtsB); mo.S.Width = mo.WB; }
            else Shift(mo.S, mo.Dx, mo.Dy);
            mo.Seq = ++opSeq;
            moveLog.Add(mo);
            scaleOp = null;
        }
        else {
            EraseOp er = (EraseOp)op;
            foreach (Stroke s in er.Items) strokes.Remove(s);
            er.Seq = ++opSeq;
            eraseLog.Add(er);
        }
        RebuildLayer();
    }

    void LockView() {
        // The view is taken once. Later calls keep the first one.
        if (locked) return;
        lockedView = View();
        locked = true;
    }

    bool ZoomActive { get { return zoomMode && zoomPage; } }

    // A bitmap as JPEG at the given quality, falling back to the default
    // encoder settings when no JPEG codec is found.
    static byte[] EncodeJpeg(Bitmap b, long quality) {
        var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
        System.Drawing.Imaging.ImageCodecInfo jpeg = null;
        // If more than one encoder reports image/jpeg, the last one found is used.
        foreach (var c in codec) if (c.MimeType == "image/jpeg") jpeg = c;
        using (var m = new System.IO.MemoryStream()) {
            if (jpeg == null) { b.Save(m, System.Drawing.Imaging.ImageFormat.Jpeg); return m.ToArray(); }
            using (var ep = new System.Drawing.Imaging.EncoderParameters(1)) {
                ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                    System.Drawing.Imaging.Encoder.Quality, quality);
                b.Save(m, jpeg, ep);
            }
            return m.ToArray();
        }
    }

    static Bitmap DecodeBitmap(byte[] jpeg) {
        using (var m = new System.IO.MemoryStream(jpeg))
        using (Image im = Image.FromStream(m)) {
            Bitmap dst = new Bitmap(im.Width, im.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(dst)) g.DrawImage(im, 0, 0, im.Width, im.Height);
            return dst;
        }
    }

    // The live desktop with the drawing window left out of it.
    Bitmap GrabScreenHidden() {
        Bitmap shot = new Bitmap(mon.Width, mon.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(shot)) {
            SetWindowDisplayAffinity(this.Handle, 0x11);
            System.Threading.Thread.Sleep(90);
            // The finally restores the affinity even when Grab throws, so the window is not left
            // in its capture state.
            try { Grab(g, mon); } finally { SetWindowDisplayAffinity(this.Handle, 0); }
        }
        return shot;
    }

    // Without zoom and without a board colour, the live desktop is captured
    // once and kept frozen under the strokes.
    void FreezeIfLive() {
        // Only when there is no zoom, no board colour and no shot yet. A page's frozen shot is
        // never retaken.
        if (ZoomActive || bg != "none" || pageShot != null) return;
        pageShot = GrabScreenHidden();
    }

    void SavePageState() {
        Page pg = pages[pageIx];
        // These are the live lists themselves, not copies, so the page keeps following them until
        // the fields are pointed at new lists.
        pg.Strokes = strokes; pg.Redo = redoOps; pg.Erase = eraseLog; pg.Moves = moveLog;
        pg.OpSeq = opSeq; pg.Bg = bg; pg.Pattern = pattern;
        pg.Locked = locked; pg.LockedView = lockedView; pg.ZoomPage = zoomPage;
        // A page's screenshot is encoded once and never replaced.
        if (pageShot != null && pg.Jpeg == null) pg.Jpeg = EncodeJpeg(pageShot, 92);
    }
}
}
