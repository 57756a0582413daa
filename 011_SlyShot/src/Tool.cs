/*
 * Turns pointer input on the canvas into new marks and into edits of existing marks. The abstract
 * base supplies no-op input handlers and a shared handle-drag sequence. HandleDown opens an undo
 * step with cv.Begin and turns on Cache.Preview, HandleDrag reshapes the grabbed mark, and
 * HandleUp turns Preview off and calls cv.Commit. SelectTool uses this sequence for resizing and
 * adds clicking, moving and band selection. DrawTool lays down one new mark between Down and Up,
 * and subclasses such as LineTool supply Create and Update.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SlyShot
{
  // One drawing tool: turns pointer input into marks.
  internal abstract class Tool
  {
    protected readonly Canvas cv;
    protected Mark hm;        // the mark a handle is being dragged on
    /// <summary>
    /// -1 means no handle drag is in progress. DrawTool tests handle &gt;= 0 to route Drag and Up
    /// to the handle helpers.
    /// </summary>
    protected int handle = -1;

    protected Tool(Canvas cv) { this.cv = cv; }

    public abstract string Name { get; }
    public virtual Cursor Cursor { get { return Cursors.Cross; } }
    /// <summary>
    /// Returns null when no handle is under the pointer, which lets an override choose its own
    /// cursor. Otherwise Handles.CursorOf picks one for that mark and handle index.
    /// </summary>
    public virtual Cursor HoverCursor(Pt p)
    {
      Mark m; int i = cv.HandleAt(p.S, out m);
      return i < 0 ? null : Handles.CursorOf(m, i);
    }
    public virtual string Hint { get { return ""; } }

    public virtual void Down(Pt p) { }
    public virtual void Drag(Pt p) { }
    public virtual void Up(Pt p) { }

    // Called when input is taken away halfway through a stroke.
    public virtual void Cancel() { handle = -1; hm = null; }
    public virtual void Leave() { }
    public virtual void DrawOverlay(Graphics g) { }
    /// <summary>
    /// The base handles no keys and returns false.
    /// </summary>
    public virtual bool Key(Keys k) { return false; }

    // A handle of the selected mark under the pointer, if any.
    protected bool HandleDown(Pt p)
    {
      Mark m; int i = cv.HandleAt(p.S, out m);
      // A negative index from cv.HandleAt means nothing was grabbed, and no undo step is started.
      if (i < 0) return false;
      // Begin runs before any change so that the whole resize forms one step, which HandleUp
      // closes with Commit.
      cv.Begin();
      handle = i; hm = m;
      cv.Cache.Preview = true;
      return true;
    }

    protected void HandleDrag(Pt p)
    {
      // HandleDown must have set hm and handle before this is called. Shift is passed through to
      // Handles.Drag.
      cv.Inv(hm);
      Handles.Drag(hm, handle, p.P, p.Shift);
      cv.Inv(hm);
    }

    protected void HandleUp()
    {
      // Preview is switched off before Commit ends the step opened in HandleDown. hm and handle
      // are cleared so the tool is idle afterwards.
      cv.Cache.Preview = false;
      cv.Inv(hm);
      handle = -1; hm = null;
      cv.Commit();
    }

    protected Color Col { get { return cv.Style.ColorFor(Name); } }

    protected static float Dist(PointF a, PointF b) { return Handles.Dist(a, b); }

    /// <summary>
    /// Builds the box spanned by a drag from a to b. With square, both sides take the larger
    /// magnitude with their own sign, and a zero difference counts as positive: a = (0, 0) and b =
    /// (10, -4) give dw = 10 and dh = -10. With centre, a is the middle, so the same drag spans
    /// (-10, 10) to (10, -10) before D.Norm.
    /// </summary>
    protected static RectangleF DragRect(PointF a, PointF b, bool square, bool centre)
    {
      float dw = b.X - a.X, dh = b.Y - a.Y;
      if (square)
      {
        float side = Math.Max(Math.Abs(dw), Math.Abs(dh));
        dw = side * Math.Sign(dw == 0 ? 1 : dw);
        dh = side * Math.Sign(dh == 0 ? 1 : dh);
      }
      return centre
        ? D.Norm(RectangleF.FromLTRB(a.X - dw, a.Y - dh, a.X + dw, a.Y + dh))
        : D.Norm(RectangleF.FromLTRB(a.X, a.Y, a.X + dw, a.Y + dh));
    }
  }

  // Selecting, moving and resizing, and typing into a text box.
  internal sealed class SelectTool : Tool
  {
    public override string Name { get { return "select"; } }
    public override Cursor Cursor { get { return Cursors.Default; } }
    public override string Hint { get { return "Click a mark to select it, drag to move it, drag a handle to resize. Ctrl+click adds, Alt+click picks the one below."; } }

    private enum Mode { None, Move, Marquee, Handle }
    private Mode mode = Mode.None;
    private PointF start, applied;     // drag start in image space; how far the current move is
    private PointF mstart;             // drag start in screen space
    /// <summary>
    /// True when a move shifts only a MagnifyMark's Src rectangle.
    /// </summary>
    private bool moveSrc;

    public SelectTool(Canvas cv) : base(cv) { }

    public override Cursor HoverCursor(Pt p)
    {
      Cursor c = base.HoverCursor(p);
      if (c != null) return c;
      if (cv.HitTest(p.P, null) == null) return Cursors.Default;
      return Cursors.SizeAll;
    }

    public override void Down(Pt p)
    {
      mode = Mode.None;
      // Grabbing a handle of the selection takes priority over every other action.
      if (HandleDown(p)) { mode = Mode.Handle; return; }

      // Alt passes the selected mark to HitTest as below only when exactly one mark is selected.
      Mark below = p.Alt && cv.Sel.Count == 1 ? cv.Sel[0] : null;
      Mark m = cv.HitTest(p.P, below);

      // A double click on a text or callout mark selects it and starts text editing instead of a
      // move.
      if (p.Clicks >= 2 && (m is TextMark || m is CalloutMark))
      {
        cv.Select(new[] { m });
        cv.StartText(m, false);
        return;
      }
      if (m == null)
      {
        // Clicking empty space clears the selection unless Ctrl is held, then starts a band
        // select. The band corners use p.S, and Up compares the band with mark bounds passed
        // through cv.ToScreen.
        if (!p.Ctrl) cv.Select(new Mark[0]);
        mode = Mode.Marquee;
        mstart = p.S;
        return;
      }
      if (p.Ctrl)
      {
        var list = new System.Collections.Generic.List<Mark>(cv.Sel);
        // Ctrl+click toggles the mark in the selection and starts no drag.
        if (list.Contains(m)) list.Remove(m); else list.Add(m);
        cv.Select(list.ToArray());
        return;
      }
      // A mark already in a multiple selection keeps that selection, so the drag moves all of the
      // selected marks. An Alt pick always narrows the selection to the picked mark.
      if (!cv.Sel.Contains(m) || below != null) cv.Select(new[] { m });

      // dragging inside a magnifier's source, outside its lens, moves only the source
      var mag = m as MagnifyMark;
      moveSrc = mag != null && mag.Src.Contains(p.P) && !mag.Dst.Contains(p.P);

      mode = Mode.Move;
      start = p.P;
      // applied records the offset already given to the marks, because each Drag applies only the
      // difference.
      applied = PointF.Empty;
      cv.Begin();                       // one undo step for the whole drag
      cv.Cache.Preview = true;
    }

    public override void Drag(Pt p)
    {
      switch (mode)
      {
        case Mode.Handle:
          HandleDrag(p);
          break;

        case Mode.Move:
        {
          float dx = p.P.X - start.X, dy = p.P.Y - start.Y;
          // Shift keeps only the larger axis of the total offset and zeroes the other.
          if (p.Shift) { if (Math.Abs(dx) > Math.Abs(dy)) dy = 0; else dx = 0; }
          // Worked example: start (10, 10) and pointer (25, 14) with Shift give (15, 0). If (12,
          // 0) was applied before, the marks move by (3, 0).
          float ix = dx - applied.X, iy = dy - applied.Y;
          if (ix == 0 && iy == 0) break;
          foreach (Mark m in cv.Sel)
          {
            cv.Inv(m);
            var mag = m as MagnifyMark;
            // With moveSrc set, a magnifier moves only its Src rectangle, while other selected
            // marks still move whole.
            if (mag != null && moveSrc) mag.Src.Offset(ix, iy);
            else m.Move(ix, iy);
            cv.Inv(m);
          }
          applied = new PointF(dx, dy);
          break;
        }

        case Mode.Marquee:
          // The old band, inflated by 3 pixels, is invalidated before the new one is stored, so
          // both the old and the new area are invalidated.
          if (cv.Marquee != null) cv.Invalidate(Rectangle.Inflate(Rectangle.Round(cv.Marquee.Value), 3, 3));
          cv.Marquee = D.Norm(RectangleF.FromLTRB(mstart.X, mstart.Y, p.S.X, p.S.Y));
          cv.Invalidate(Rectangle.Inflate(Rectangle.Round(cv.Marquee.Value), 3, 3));
          break;
      }
    }

    public override void Up(Pt p)
    {
      // mode is reset before acting so the tool is idle even when a case below breaks early.
      Mode was = mode;
      mode = Mode.None;
      switch (was)
      {
        case Mode.Handle:
          HandleUp();
          break;

        case Mode.Move:
          cv.Cache.Preview = false;
          cv.InvSel();
          cv.Commit();
          break;

        case Mode.Marquee:
          if (cv.Marquee == null) break;
          RectangleF band = cv.Marquee.Value;
          cv.Invalidate(Rectangle.Inflate(Rectangle.Round(band), 3, 3));
          cv.Marquee = null;
          // A band under 3 pixels in both width and height counts as a click and changes nothing,
          // so the selection made in Down stays.
          if (band.Width < 3 && band.Height < 3) break;
          var hits = new System.Collections.Generic.List<Mark>();
          foreach (Mark m in cv.Doc.Marks)
            if (!(m is RawMark) && band.Contains(cv.ToScreen(m.Bounds))) hits.Add(m);
          // With Ctrl the old selection is kept, and Distinct drops marks that were both hit and
          // already selected.
          if (p.Ctrl) hits.AddRange(cv.Sel);
          cv.Select(System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Distinct(hits)));
          break;
      }
    }

    public override void Cancel()
    {
      base.Cancel();
      mode = Mode.None;
    }
  }

  // A tool that lays one mark down by dragging.
  internal abstract class DrawTool : Tool
  {
    protected Mark mark;                 // the mark being made, while the drag lasts
    protected PointF start, startS;      // where the drag began, in image and screen space

    protected DrawTool(Canvas cv) : base(cv) { }

    protected abstract Mark Create(Pt p);
    protected abstract void Update(Pt p);

    // Whether the finished mark gets selected.
    protected virtual bool SelectAfter(Mark m) { return true; }
    /// <summary>
    /// The click threshold is measured between screen-space points and scales with cv.K.
    /// </summary>
    protected virtual bool TooSmall(Pt p)      { return Dist(startS, p.S) < 4 * cv.K; }
    protected virtual void Finish(Pt p) { }

    public override void Down(Pt p)
    {
      // A handle grab leaves mark null, so Drag and Up take the handle path instead.
      if (HandleDown(p)) return;
      cv.Begin();
      start = p.P;
      startS = p.S;
      mark = Create(p);
      cv.Cache.Preview = true;
      // The selection is cleared and the new mark is added inside the undo step opened by Begin.
      cv.Select(new Mark[0]);
      cv.Add(mark);
    }

    public override void Drag(Pt p)
    {
      if (handle >= 0) { HandleDrag(p); return; }
      if (mark == null) return;
      cv.Inv(mark);
      Update(p);
      cv.Inv(mark);
    }

    public override void Up(Pt p)
    {
      if (handle >= 0) { HandleUp(); return; }
      if (mark == null) return;

      Mark m = mark;
      cv.Cache.Preview = false;
      if (TooSmall(p))                   // an absent-minded click leaves nothing behind
      {
        mark = null;
        cv.Inv(m);
        // The mark is removed but the step is still committed. Whatever lies under the pointer is
        // then selected, so a plain click with a draw tool acts as a select.
        cv.Doc.Marks.Remove(m);
        cv.Commit();
        Mark under = cv.HitTest(p.P, null);
        cv.Select(new[] { under });
        return;
      }
      Finish(p);
      mark = null;
      cv.Inv(m);
      if (SelectAfter(m)) cv.Select(new[] { m });
      if (!(m is CalloutMark)) cv.Commit();
    }

    public override void Cancel()
    {
      base.Cancel();
      mark = null;
    }
  }

  // Straight line and arrow. Shift holds angles to 15 degrees.
  internal sealed class LineTool : DrawTool
  {
    private readonly string name;
    public LineTool(Canvas cv, string name) : base(cv) { this.name = name; }
    public override string Name { get { return name; } }
    public override string Hint { get { return "Drag from start to end. Shift: steps of 15 degrees. The middle handle bends it."; } }

    protected override Mark Create(Pt p)
    {
      LineMark m = name == "arrow" ? new ArrowMark() : new LineMark();
      m.C = Col;
      m.W = cv.Style.Width(cv);
      // Both ends start at the pointer, so the line has zero length until the first Drag.
      m.A = m.B = p.P;
      return m;
    }

    protected override void Update(Pt p)
    {
      var m = (LineMark)mark;
      // Only B follows the pointer, and A stays at the press point.
      m.B = p.Shift ? Handles.Snap15(m.A, p.P) : p.P;
    }
  }
}
