using System.Collections.Generic;
using System.Drawing;

namespace ZenriDex
{
    // One page of the drawing board: its strokes and the logs Undo and Redo walk, its background,
    // and the frozen screen it was drawn over (as JPEG), with the overview's thumbnail.
    internal sealed class Page
    {
        public List<Stroke> Strokes = new List<Stroke>();
        public List<object> Redo = new List<object>();
        public List<EraseOp> Erase = new List<EraseOp>();
        public List<MoveOp> Moves = new List<MoveOp>();
        public int OpSeq;
        public string Bg = "none";
        public string Pattern = "";
        public bool Locked, ZoomPage;
        public RectangleF LockedView;
        public byte[] Jpeg;
        public Bitmap Thumb;
        public string ThumbSig = "";
    }

    // Strokes taken off the board at once (a rub of the eraser, a deleted selection). Undo puts them
    // back where they stood.
    internal sealed class EraseOp
    {
        public int Seq;
        public List<Stroke> Items = new List<Stroke>();
    }

    // A move or a resize, of one stroke (S) or of a group. A plain move keeps its offset (Dx, Dy); a
    // resize keeps the points and widths before (A) and after (B), and its total factor K about Centre.
    internal sealed class MoveOp
    {
        public int Seq;
        public Stroke S;
        public float Dx, Dy;
        public List<PointF> PtsA, PtsB;
        public float WA, WB;
        public float K = 1f;
        public PointF Centre;
        public List<Stroke> Group;
        public List<List<PointF>> GA, GB;
        public List<float> WAs, WBs;
    }
}
