using System;
using System.Collections.Generic;
using System.Drawing;

namespace SlyShot {

static class Smooth {
  // A gentle three point average, keeping the ends
  public static List<PointF> Average(List<PointF> p) {
    // Fewer than three points come back as a copy. Otherwise the count is kept: (0,0),(3,3),(6,0)
    // gives (0,0),(3,1),(6,0).
    if (p.Count < 3) return new List<PointF>(p);
    var r = new List<PointF>(p.Count);
    r.Add(p[0]);
    for (int i = 1; i < p.Count - 1; i++)
      r.Add(new PointF((p[i - 1].X + p[i].X + p[i + 1].X) / 3, (p[i - 1].Y + p[i].Y + p[i + 1].Y) / 3));
    r.Add(p[p.Count - 1]);
    return r;
  }

  // Douglas-Peucker on a stroke, keeping any place where the pressure changes
  // by more than a little, so a pressure taper is not cut away with the corners
  public static List<PointF> Simplify(List<PointF> p, List<float> pr, float eps, out List<float> prOut) {
    // Expects at least one point. The explicit stack keeps a long stroke from setting the call
    // depth.
    var keep = new bool[p.Count];
    keep[0] = keep[p.Count - 1] = true;
    var gap = new Stack<KeyValuePair<int, int>>();
    gap.Push(new KeyValuePair<int, int>(0, p.Count - 1));
    while (gap.Count > 0) {
      // Key comes from Peek and Value from Pop of the same pair.
      int a = gap.Peek().Key, b = gap.Pop().Value;
      int far = -1; float fard = eps;
      for (int i = a + 1; i < b; i++) {
        float d = Mark.DistToSegment(p[i], p[a], p[b]);
        // pr may be shorter than p; the pressure test applies only when all three indices have
        // one.
        if (pr != null && i < pr.Count && a < pr.Count && b < pr.Count) {
          float t = (float)(i - a) / (b - a);
          float ideal = pr[a] + (pr[b] - pr[a]) * t;
          // Example: pr[a] 0.2, pr[b] 0.6, halfway, ideal 0.4. A pressure of 0.5 is off by 0.1, so
          // the point counts as just over eps.
          if (Math.Abs(pr[i] - ideal) > 0.08f) d = Math.Max(d, eps * 1.01f);
        }
        if (d > fard) { fard = d; far = i; }
      }
      // far stays -1 when no point exceeds eps, and the span is done.
      if (far > 0) { keep[far] = true; gap.Push(new KeyValuePair<int, int>(a, far)); gap.Push(new KeyValuePair<int, int>(far, b)); }
    }
    var r = new List<PointF>(); prOut = pr != null ? new List<float>() : null;
    for (int i = 0; i < p.Count; i++)
      if (keep[i]) { r.Add(p[i]); if (prOut != null) prOut.Add(i < pr.Count ? pr[i] : 0.5f); }
    return r;
  }
}

// An undo of up to 500 steps, kept as a stack of whole documents.
internal sealed class Undo {
  const int Max = 500;
  readonly List<string> undo = new List<string>();
  readonly List<string> redo = new List<string>();

  // Record the document as it was before an edit, after which a new edit
  // clears anything that was to be redone.
  public void Push(string before) {
    // Past 500 entries the oldest snapshot is dropped.
    undo.Add(before); if (undo.Count > Max) undo.RemoveAt(0);
    redo.Clear();
  }
  public string Back(string current) {
    // Null means nothing to undo; the current state moves onto redo.
    if (undo.Count == 0) return null;
    string b = undo[undo.Count - 1]; undo.RemoveAt(undo.Count - 1);
    redo.Add(current); return b;
  }
  public string Forward(string current) {
    if (redo.Count == 0) return null;
    string b = redo[redo.Count - 1]; redo.RemoveAt(redo.Count - 1);
    undo.Add(current); return b;
  }
  public int UndoCount { get { return undo.Count; } }
  public int RedoCount { get { return redo.Count; } }
}
}
