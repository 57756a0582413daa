/*
 * Implements the drawing and editing tools of the canvas, each turning mouse presses, drags and
 * releases into marks or a crop on the document. The box, highlight and pen tools build on
 * DrawTool: Create makes the mark on the press, Update reshapes it while dragging, and Finish
 * tidies it on release. The text, step and crop tools handle the pointer themselves. Edits are
 * bracketed by cv.Begin and cv.Commit, and strokes are thinned with Smooth.Simplify when they end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace SlyShot {
/// <summary>
/// One tool serves several box-shaped marks; the name given to the constructor decides which mark
/// Create makes and which hint is shown.
/// </summary>
internal sealed class BoxTool : DrawTool {
  readonly string name;
  public BoxTool(Canvas cv, string name) : base(cv) { this.name = name; }
  public override string Name { get { return name; } }
  public override string Hint { get {
    switch (name) {
      case "blur": case "pixelate": return "Blur and pixelate can be guessed back: use Redact (D) for secrets.";
      case "redact": return "Drag a solid box over what must not be seen. A picture with redactions is saved without its original.";
      case "spotlight": return "Drag the part to keep bright; everything else is dimmed.";
      case "magnify": return "Drag the part to enlarge; the magnifier appears beside it. Shift: a square.";
      case "callout": return "Drag the box (or click), then type. Drag the round handle to point the tail.";
      default: return "Drag the box. Shift: square / circle. Alt: from the centre.";
    }
  } }
  /// <summary>
  /// Spotlight returns at once with a zero-size rectangle, so unlike the other marks it gets no
  /// colour or width here.
  /// </summary>
  protected override Mark Create(Pt p) {
    Mark m;
    switch (name) {
      case "rect": m = new RectMark { Fill = cv.Style.Fill }; break;
      case "ellipse": m = new EllipseMark { Fill = cv.Style.Fill }; break;
      case "callout": m = new CalloutMark { Size = cv.Style.TextSize(cv) }; break;
      case "blur": m = new BlurMark { K = cv.Style.Blur(cv) }; break;
      case "pixelate": m = new PixelateMark { K = cv.Style.Pixel(cv) }; break;
      case "redact": m = new RedactMark(); break;
      case "spotlight": return new SpotlightMark { R = new RectangleF(p.P, SizeF.Empty) };
      // Any other name makes a magnifier; holding Shift at the press gives a square loupe instead
      // of a circle.
      default: m = new MagnifyMark { Circle = !p.Shift }; break;
    }
    m.C = Col; m.W = cv.Style.Width(cv); Update(p);
    return m;
  }
  protected override void Update(Pt p) {
    var m = mark; if (m == null) return;
    // For the magnifier, Shift already chose its shape at the press, so it never forces a square
    // drag here.
    bool square = p.Shift && name != "magnify";
    var r = DragRect(start, p.P, square, p.Alt);
    {
      var rm = m as RectMark;
      if (rm != null) { rm.R = r; return; }
    }
    {
      var am = m as AreaMark;
      if (am != null) { am.R = r; return; }
    }
    {
      var cm = m as CalloutMark;
      if (cm != null) { cm.R = r; cm.Tail = TailFor(r); return; }
    }
    {
      var mm = m as MagnifyMark;
      if (mm != null) { mm.Src = r; mm.Dst = Place(r, mm.Circle); }
    }
  }
  /// <summary>
  /// A callout may be made with a plain click, so it is never rejected as too small; Finish then
  /// gives it a default size.
  /// </summary>
  protected override bool TooSmall(Pt p) { return name != "callout" && base.TooSmall(p); }
  protected override void Finish(Pt p) {
    var c = mark as CalloutMark; if (c == null) return;
    // A callout under 24 by 16 (scaled by cv.K) becomes a 200 by 64 box at the press point, with
    // its tail worked out again.
    if (c.R.Width < 24 * cv.K || c.R.Height < 16 * cv.K) {
      c.R = new RectangleF(start.X, start.Y, 200 * cv.K, 64 * cv.K); c.Tail = TailFor(c.R);
    }
  }
  public override void Up(Pt p) {
    // The mark is read before base.Up runs, and typing starts only if the callout is still in the
    // document.
    var m = mark; base.Up(p);
    var c = m as CalloutMark;
    if (c != null && cv.Doc.Marks.Contains(c)) cv.StartText(c, true);
  }
  /// <summary>
  /// The tail sits a third of the way along the box and below it: with K = 1 and a box 100 high, d
  /// = max(20, 40 + 12) = 52. If that would fall within 4 px of the picture's bottom edge, it goes
  /// the same distance above the box instead.
  /// </summary>
  PointF TailFor(RectangleF r) {
    float d = Math.Max(20 * cv.K, r.Height * 0.4f + 12 * cv.K);
    var t = new PointF(r.X + r.Width / 3f, r.Bottom + d);
    if (cv.Original != null && t.Y > cv.Original.Height - 4) t.Y = r.Top - d;
    return t;
  }
  // Put the loupe where there is room: beside the source, never off the picture.
  RectangleF Place(RectangleF src, bool circle) {
    // The loupe is 2.5 times the source; a circle takes the larger side for both, and neither side
    // drops below 8.
    float w = src.Width * 2.5f, h = src.Height * 2.5f;
    if (circle) w = h = Math.Max(w, h);
    w = Math.Max(w, 8); h = Math.Max(h, 8);
    float gap = 16 * cv.K;
    // With no picture loaded the bounds fall back to 10000 so the checks still work.
    float bw = cv.Original != null ? cv.Original.Width : 10000, bh = cv.Original != null ? cv.Original.Height : 10000;
    float mid = src.Y + src.Height / 2 - h / 2, cen = src.X + src.Width / 2 - w / 2;
    // Candidates are tried in order: right, left, below, above. For a 100 by 40 source at (50, 50)
    // with K = 1, the loupe is 250 by 100 and the first try is at (166, 20).
    var spots = new[] {
      new RectangleF(src.Right + gap, mid, w, h), new RectangleF(src.Left - gap - w, mid, w, h),
      new RectangleF(cen, src.Bottom + gap, w, h), new RectangleF(cen, src.Top - gap - h, w, h) };
    foreach (var r in spots) {
      if (r.Left < 0 || r.Right > bw) continue;
      var v = r; v.Y = Math.Max(0, Math.Min(bh - h, v.Y)); v.X = Math.Max(0, Math.Min(bw - w, v.X));
      // A spot that fits across is clamped to the picture's bounds before its vertical check.
      if (v.Top >= 0 && v.Bottom <= bh + 0.5f) return v;
    }
    // When no spot fits across, the right-hand spot is clamped into the picture, even if it then
    // covers the source.
    var f = spots[0]; f.X = Math.Max(0, Math.Min(bw - w, f.X)); f.Y = Math.Max(0, Math.Min(bh - h, f.Y));
    return f;
  }
}

internal sealed class HighlightTool : DrawTool {
  public HighlightTool(Canvas cv) : base(cv) { }
  public override string Name { get { return "highlight"; } }
  public override string Hint { get { return "Drag over text to highlight it. Shift: freehand strokes."; } }
  /// <summary>
  /// Only rectangle highlights are selected after drawing; freehand ones are not.
  /// </summary>
  protected override bool SelectAfter(Mark m) { return ((HighlightMark)m).Pts == null; }
  protected override Mark Create(Pt p) {
    var h = new HighlightMark { C = Col, W = cv.Style.Width(cv) * 3 };
    if (p.Shift) h.Pts = new List<PointF> { p.P }; else h.R = new RectangleF(p.P, SizeF.Empty);
    return h;
  }
  protected override void Update(Pt p) {
    var h = (HighlightMark)mark;
    // A point is added only after moving at least one screen pixel: the picture distance is scaled
    // by the zoom cv.Z.
    if (h.Pts != null) { if (Dist(h.Pts[h.Pts.Count - 1], p.P) * cv.Z >= 1f) h.Pts.Add(p.P); }
    else h.R = DragRect(start, p.P, false, false);
  }
  protected override void Finish(Pt p) {
    var h = (HighlightMark)mark;
    // Freehand strokes are thinned without pressure data, so the pressure output is discarded.
    if (h.Pts != null && h.Pts.Count > 2) { List<float> dummy; h.Pts = Smooth.Simplify(h.Pts, null, 0.6f, out dummy); }
  }
}

internal sealed class PenTool : DrawTool {
  public PenTool(Canvas cv) : base(cv) { }
  public override string Name { get { return "pen"; } }
  public override string Hint { get { return "Draw freehand. With a pen the line follows the pressure; the eraser end deletes what it touches."; } }
  protected override bool SelectAfter(Mark m) { return false; }
  protected override bool TooSmall(Pt p) { return false; }
  protected override Mark Create(Pt p) {
    return new PenMark { C = Col, W = cv.Style.Width(cv),
      Pts = { p.P }, Pr = { p.Pen ? p.Pressure : 0.5f } };
  }
  protected override void Update(Pt p) {
    var m = (PenMark)mark;
    // Points closer than 0.75 screen pixels are dropped. Input that is not from a pen gets a fixed
    // pressure of 0.5, which keeps Pr the same length as Pts.
    if (Dist(m.Pts[m.Pts.Count - 1], p.P) * cv.Z < 0.75f) return;
    m.Pts.Add(p.P); m.Pr.Add(p.Pen ? p.Pressure : 0.5f);
  }
  // While drawing, redraw only the area around the newest segment
  public override void Drag(Pt p) {
    if (handle >= 0 || mark == null) { base.Drag(p); return; }
    var m = (PenMark)mark;
    var last = m.Pts[m.Pts.Count - 1]; Update(p);
    var now = m.Pts[m.Pts.Count - 1];
    // The repaint box is padded by 1.6 times the width plus 2, which leaves room for a stroke
    // thickened by pressure.
    float w = m.W * 1.6f + 2;
    cv.InvPic(RectangleF.FromLTRB(Math.Min(last.X, now.X) - w, Math.Min(last.Y, now.Y) - w,
      Math.Max(last.X, now.X) + w, Math.Max(last.Y, now.Y) + w));
  }
  protected override void Finish(Pt p) {
    var m = (PenMark)mark;
    // Strokes of one or two points are kept as drawn.
    if (m.Pts.Count < 3) return;
    // The old outline is invalidated before the points change, so the area of the unsmoothed
    // stroke is repainted too.
    cv.Inv(m);
    List<float> outPr;
    m.Pts = Smooth.Simplify(Smooth.Average(m.Pts), m.Pr, 0.6f, out outPr);
    m.Pr = outPr;
  }
}

internal sealed class TextTool : Tool {
  public TextTool(Canvas cv) : base(cv) { }
  public override string Name { get { return "text"; } }
  public override Cursor Cursor { get { return Cursors.IBeam; } }
  public override string Hint { get { return "Click to type. Enter: done, Shift+Enter: a new line, Esc: cancel. Fill puts the text on a box."; } }
  public override void Down(Pt p) {
    if (HandleDown(p)) return;
    // A text edit in progress is closed first; clicking an existing text or callout then edits it
    // instead of making a new one.
    cv.EndText(true);
    var m = cv.HitTest(p.P, null);
    if (m is TextMark || m is CalloutMark) { cv.Select(m); cv.StartText(m, false); return; }
    cv.Begin();
    float size = cv.Style.TextSize(cv);
    // The text is placed 0.6 of its size above the click point.
    var t = new TextMark { Size = size, P = new PointF(p.P.X, p.P.Y - size * 0.6f) };
    var col = Col;
    // With Fill on, the chosen colour becomes the box and the text takes a contrasting colour.
    if (cv.Style.Fill) { t.Box = col; t.C = Mark.Contrast(col); } else t.C = col;
    cv.Select();
    cv.Add(t); cv.StartText(t, true);
  }
  public override void Drag(Pt p) { if (handle >= 0) HandleDrag(p); }
  public override void Up(Pt p) { if (handle >= 0) HandleUp(); }
}

internal sealed class StepTool : Tool {
  StepMark mark;
  public StepTool(Canvas cv) : base(cv) { }
  public override string Name { get { return "step"; } }
  public override string Hint { get { return "Click to place the next number. Deleting a step renumbers the ones after it."; } }
  public override void Down(Pt p) {
    if (HandleDown(p)) return;
    // The edit opened here stays open while the new step is dragged into place, and it is
    // committed on release.
    cv.Begin();
    mark = new StepMark { P = p.P, N = cv.Doc.NextStep(), Dia = cv.Style.StepDia(cv), C = Col };
    cv.Select();
    cv.Add(mark);
  }
  public override void Drag(Pt p) {
    if (handle >= 0) { HandleDrag(p); return; }
    if (mark == null) return;
    // Both the old and the new position are invalidated so that no trace remains.
    cv.Inv(mark); mark.P = p.P; cv.Inv(mark);
  }
  public override void Up(Pt p) {
    if (handle >= 0) { HandleUp(); return; }
    mark = null; cv.Commit();
  }
  public override void Cancel() { base.Cancel(); mark = null; }
}

internal sealed class CropTool : Tool {
  /// <summary>
  /// mode: 0 idle, 1 drawing a new crop, 2 dragging a handle, 3 moving the crop. before holds the
  /// crop at the press, or Empty if there was none.
  /// </summary>
  int mode; int hix;
  PointF start; Rectangle before;
  public CropTool(Canvas cv) : base(cv) { }
  public override string Name { get { return "crop"; } }
  public override string Hint { get { return "Drag the part to keep, or the handles of the crop. Enter or another tool keeps it, Esc removes it."; } }
  RectangleF PicRect { get { return new RectangleF(0, 0, cv.Original.Width, cv.Original.Height); } }
  // Handles are hit-tested in screen coordinates
  int CropHandleAt(PointF s) {
    if (!cv.Doc.Crop.HasValue) return -1;
    var c = cv.Doc.Crop.Value;
    var pts = Handles.BoxPoints(cv.ToScreen(new RectangleF(c.X, c.Y, c.Width, c.Height)));
    // The hit box is half-size 0.8 of a handle plus 3 screen pixels.
    float hf = cv.HandleSize * 0.8f + 3;
    for (int i = 0; i < pts.Length; i++)
      if (Math.Abs(pts[i].X - s.X) <= hf && Math.Abs(pts[i].Y - s.Y) <= hf) return i;
    return -1;
  }
  public override Cursor HoverCursor(Pt p) {
    int h = CropHandleAt(p.S);
    if (h >= 0) return Handles.CursorOf(new RectMark(), h);
    if (cv.Doc.Crop.HasValue && cv.Doc.Crop.Value.Contains(Point.Round(p.P))) return Cursors.SizeAll;
    return Cursors.Cross;
  }
  public override void Down(Pt p) {
    cv.Begin(); start = p.P;
    before = cv.Doc.Crop ?? Rectangle.Empty;
    hix = CropHandleAt(p.S);
    if (hix >= 0) { mode = 2; return; }
    if (cv.Doc.Crop.HasValue && cv.Doc.Crop.Value.Contains(Point.Round(p.P))) { mode = 3; return; }
    mode = 1;
  }
  public override void Drag(Pt p) {
    RectangleF r;
    switch (mode) {
      case 1: r = DragRect(start, p.P, p.Shift, p.Alt); break;
      case 2: r = Handles.Resize(before, hix, p.P, p.Shift); break;
      case 3:
        // A moved crop is clamped so that it stays wholly inside the picture.
        r = before; r.Offset(p.P.X - start.X, p.P.Y - start.Y);
        r.X = Math.Max(0, Math.Min(cv.Original.Width - r.Width, r.X));
        r.Y = Math.Max(0, Math.Min(cv.Original.Height - r.Height, r.Y)); break;
      default: return;
    }
    r.Intersect(PicRect);
    var c = Rectangle.Round(r);
    // A crop smaller than one pixel after rounding is ignored and the last valid one is kept.
    if (c.Width >= 1 && c.Height >= 1) cv.Doc.Crop = c;
    cv.Invalidate(); if (cv.ViewChanged != null) cv.ViewChanged();
  }
  public override void Up(Pt p) {
    if (mode == 0) return;
    // A click without a real drag (under 4 screen pixels, scaled by cv.K) restores the crop from
    // before the press instead of making a tiny one.
    if (mode == 1 && Dist(start, p.P) * cv.Z < 4 * cv.K) cv.Doc.Crop = before.IsEmpty ? (Rectangle?)null : before;
    mode = 0;
    var c = cv.Doc.Crop;
    // Because the crop is always clipped to the picture, one that matches the picture's size
    // covers all of it, so it is stored as no crop.
    if (c.HasValue && c.Value.Width == cv.Original.Width && c.Value.Height == cv.Original.Height) cv.Doc.Crop = null;
    cv.Invalidate(); cv.Commit();
  }
  public override bool Key(Keys k) {
    // Esc removes the crop as its own undoable edit, and only when there is a crop; otherwise the
    // key is passed on.
    if (k == Keys.Escape && cv.Doc.Crop.HasValue) { cv.Begin(); cv.Doc.Crop = null; cv.Invalidate(); cv.Commit(); return true; }
    return false;
  }
  public override void Cancel() { base.Cancel(); mode = 0; }
}
}
