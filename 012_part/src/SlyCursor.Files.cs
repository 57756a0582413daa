using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

// The pointer files themselves: .cur and .ico, .ani and PNG read and written, the sizes a
// pointer is given, the limits a pack is held to, and the command line.
internal static partial class SlyCursor
{
    public const int MaxFrames = 120;       // frames of one animation
    public const int MaxDim = 1024;         // pixels on a side of one picture
    public const int MaxFiles = 2000;       // files kept from one pack
    public const long MaxCur = 4L << 20;    // one .cur
    public const long MaxAni = 16L << 20;   // one .ani, or the file a pointer is built from
    public const long MaxXcur = 16L << 20;  // one Xcursor file
    public const long MaxOther = 4L << 20;  // a picture, .inf, .ini or text
    public const long MaxTotal = 150L << 20;// all a pack keeps

    // The failed checks of SelfTest, which Expect adds to.
    static List<string> fails = new List<string>();

    // One word a job, then its flags; prints the job's JSON.
    static int Main(string[] a)
    {
        string job = a.Length > 0 ? a[0].ToLowerInvariant() : "", first = a.Length > 1 ? a[1] : null;
        Func<string, string> arg = name => SlySound.Arg(a, name);
        bool mirror = SlySound.HasFlag(a, "--mirror");
        switch (job)
        {
            case "import": return SlySound.Answer(() => Extract(first, arg("--dir"), arg("--variant")));
            case "pointer": return SlySound.Answer(() => One(arg("--build") ?? arg("--import"), arg("--dir"), arg("--role"), arg("--hot"), arg("--spin"), arg("--name")));
            case "make": return SlySound.Answer(() => Make(arg("--style"), arg("--color"), arg("--name"), arg("--dir"), arg("--theme"), mirror, arg("--busy")));
            case "look": return SlySound.Answer(() => LookJson(arg("--style"), arg("--color"), arg("--theme"), mirror, arg("--busy"), arg("--png"), arg("--roles"), LookSize(arg("--px"))));
            case "preview": return SlySound.Answer(() => PreviewJson(arg("--dir")));
            case "pack": return SlySound.Answer(() => Build(arg("--dir"), arg("--dest")));
            case "test": return SlySound.Answer(SelfTest);
        }
        Console.Out.WriteLine("SlyCursor.exe import <pack> --dir <folder> [--variant <v>] | pointer --build <picture|.cfg> | --import <.cur|.ani> --dir <folder> --role <role> [--hot tl|bl|center|top|x,y] [--spin <n>] [--name <n>]"
            + " | make --dir <folder> [--style <s>] [--color <c>] [--name <n>] [--theme <t>] [--busy <b>] [--mirror] | look --png <file> [--style --color --theme --busy --mirror --roles <a,b> --px <n>]"
            + " | preview --dir <folder> | pack --dir <folder> --dest <zip> | test");
        return 2;
    }

    static string Q(string s) { return SlySound.Q(s); }

    // A pointer file that breaks a rule is refused with the rule it broke.
    static void Need(bool ok, string what) { if (!ok) throw new InvalidDataException(what); }

    static int I32(byte[] b, int at)
    {
        Need(at >= 0 && (long)at + 4 <= b.Length, "cut short");
        return BitConverter.ToInt32(b, at);
    }

    // Any pointer file, told by its first bytes: .ani, Xcursor, PNG, else .cur or .ico.
    public static Ptr ParseAny(byte[] b, string name)
    {
        if (b.Length >= 4 && Encoding.ASCII.GetString(b, 0, 4) == "RIFF") return ParseAni(b);
        if (b.Length >= 4 && Encoding.ASCII.GetString(b, 0, 4) == "Xcur") return ParseXcursor(b);
        var p = new Ptr();
        if (b.Length >= 4 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') p.Frames.Add(new List<Img> { DecodePng(b, 0, b.Length) });
        else p.Frames.Add(ParseIco(b, 0, b.Length, 0, 0));
        return p;
    }

    /// <summary>
    /// The pictures of the .cur or .ico in b[off, off + len), smallest first, one per width (the one
    /// with the most colours). An .ico has no hotspot of its own: hx, hy stand in for it.
    /// </summary>
    public static List<Img> ParseIco(byte[] b, int off, int len, int hx, int hy)
    {
        Need(off >= 0 && len >= 6 && (long)off + len <= b.Length, "not a .cur or .ico file");
        int type = BitConverter.ToUInt16(b, off + 2), count = BitConverter.ToUInt16(b, off + 4);
        Need(BitConverter.ToUInt16(b, off) == 0 && (type == 1 || type == 2) && count >= 1 && 6 + 16 * count <= len, "not a .cur or .ico file");
        var found = new List<Img>();
        var bits = new Dictionary<int, int>();
        for (int n = 0; n < count; n++)
        {
            int d = off + 6 + 16 * n, size = I32(b, d + 8), at = I32(b, d + 12), bpp = 32;
            Need(size > 0 && at >= 0 && (long)at + size <= len, "an image past the end");
            int p = off + at;
            Img img = size >= 8 && b[p] == 0x89 && b[p + 1] == 'P' ? DecodePng(b, p, size) : ReadDib(b, p, size, out bpp);
            // A cursor's directory entry holds its hotspot where an icon's holds planes and bits.
            img.HotX = Math.Max(0, Math.Min(img.W - 1, type == 2 ? BitConverter.ToUInt16(b, d + 4) : hx));
            img.HotY = Math.Max(0, Math.Min(img.H - 1, type == 2 ? BitConverter.ToUInt16(b, d + 6) : hy));
            int k = found.FindIndex(x => x.W == img.W);
            if (k < 0) found.Add(img);
            else if (bpp > bits[img.W]) found[k] = img;
            else continue;
            bits[img.W] = bpp;
        }
        found.Sort((x, y) => x.W.CompareTo(y.W));
        return found;
    }

    // One picture of a .cur or .ico as a bitmap: 1, 4 or 8 bits with a palette, 24 or 32 bits,
    // rows bottom up, then the AND mask (a set bit shows the screen).
    static Img ReadDib(byte[] b, int p, int size, out int bpp)
    {
        Need(size >= 40, "a cut picture");
        int hs = I32(b, p), w = I32(b, p + 4), h = I32(b, p + 8) / 2, comp = I32(b, p + 16), used = I32(b, p + 32);
        bpp = BitConverter.ToUInt16(b, p + 14);
        // The height counts the colour rows and the mask rows together.
        Need(w >= 1 && h >= 1 && w <= MaxDim && h <= MaxDim, "image too large");
        Need(hs >= 40 && comp == 0 && (bpp == 1 || bpp == 4 || bpp == 8 || bpp == 24 || bpp == 32), "a picture format SlyPilot cannot read");
        int colors = bpp > 8 ? 0 : used > 0 && used < 1 << bpp ? used : 1 << bpp;
        long pal = (long)p + hs, xor = pal + 4 * colors, stride = (w * bpp + 31) / 32 * 4, mstride = (w + 31) / 32 * 4, and = xor + stride * h;
        bool mask = and + mstride * h <= p + size;
        Need(and <= p + size && (mask || bpp == 32), "an image past the end");
        var img = new Img { W = w, H = h, Px = new int[w * h] };
        bool alpha = false;
        for (int y = 0; y < h; y++)
        {
            int row = (int)(xor + (h - 1 - y) * stride);
            for (int x = 0; x < w; x++)
            {
                int c;
                if (bpp == 32) c = I32(b, row + 4 * x);
                else if (bpp == 24) c = unchecked((int)0xFF000000) | b[row + 3 * x] | b[row + 3 * x + 1] << 8 | b[row + 3 * x + 2] << 16;
                else
                {
                    int i = b[row + x * bpp / 8] >> (8 - bpp - x * bpp % 8) & ((1 << bpp) - 1);
                    c = i < colors ? I32(b, (int)pal + 4 * i) | unchecked((int)0xFF000000) : 0;
                }
                img.Px[y * w + x] = c;
                alpha |= bpp == 32 && (uint)c >> 24 != 0;
            }
        }
        // Only a picture with no alpha of its own takes its clear pixels from the mask.
        if (!alpha)
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    img.Px[y * w + x] |= unchecked((int)0xFF000000);
                    if (mask && (b[and + (h - 1 - y) * mstride + x / 8] >> (7 - x % 8) & 1) == 1) img.Px[y * w + x] = 0;
                }
        return img;
    }

    /// <summary>
    /// A .cur of the given pictures, each with its hotspot: 32-bit straight alpha with an AND mask,
    /// and a picture of 256 px or more as PNG, which is the only form that size has.
    /// </summary>
    public static byte[] WriteCur(List<Img> imgs)
    {
        var pics = new List<byte[]>();
        foreach (Img i in imgs)
            using (var ms = new MemoryStream())
            {
                if (i.W >= 256 || i.H >= 256)
                    using (Bitmap bmp = ToBitmap(i)) bmp.Save(ms, ImageFormat.Png);
                else
                {
                    var w = new BinaryWriter(ms);
                    int mstride = (i.W + 31) / 32 * 4;
                    w.Write(40); w.Write(i.W); w.Write(2 * i.H); w.Write((ushort)1); w.Write((ushort)32);
                    w.Write(0); w.Write(i.W * i.H * 4 + mstride * i.H); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                    var mask = new byte[mstride * i.H];
                    for (int y = i.H - 1; y >= 0; y--)
                        for (int x = 0; x < i.W; x++)
                        {
                            w.Write(i.Px[y * i.W + x]);
                            if ((uint)i.Px[y * i.W + x] >> 24 == 0) mask[(i.H - 1 - y) * mstride + x / 8] |= (byte)(0x80 >> x % 8);
                        }
                    w.Write(mask);
                    w.Flush();
                }
                pics.Add(ms.ToArray());
            }
        using (var ms = new MemoryStream())
        {
            var w = new BinaryWriter(ms);
            w.Write((ushort)0); w.Write((ushort)2); w.Write((ushort)imgs.Count);
            int at = 6 + 16 * imgs.Count;
            for (int n = 0; n < imgs.Count; n++)
            {
                Img i = imgs[n];
                // A width or height of 256 is written as 0.
                w.Write((byte)(i.W >= 256 ? 0 : i.W)); w.Write((byte)(i.H >= 256 ? 0 : i.H)); w.Write((byte)0); w.Write((byte)0);
                w.Write((ushort)i.HotX); w.Write((ushort)i.HotY); w.Write(pics[n].Length); w.Write(at);
                at += pics[n].Length;
            }
            foreach (byte[] pic in pics) w.Write(pic);
            w.Flush();
            return ms.ToArray();
        }
    }

    /// <summary>
    /// A RIFF ACON animated pointer: anih (frames, jiffies), rate, seq, the frames in LIST fram
    /// (each a .cur or .ico) and the title and artist in LIST INFO.
    /// </summary>
    public static Ptr ParseAni(byte[] b)
    {
        Need(b.Length >= 12 && Encoding.ASCII.GetString(b, 0, 4) == "RIFF" && Encoding.ASCII.GetString(b, 8, 4) == "ACON", "not an .ani file");
        var p = new Ptr { Ani = true };
        bool head = false;
        for (int pos = 12; pos + 8 <= b.Length;)
        {
            string id = Encoding.ASCII.GetString(b, pos, 4);
            int size = I32(b, pos + 4), at = pos + 8;
            Need(size >= 0 && (long)at + size <= b.Length, "a chunk past the end");
            if (id == "anih")
            {
                Need(size >= 36, "a cut header");
                Need(I32(b, at + 4) >= 1 && I32(b, at + 4) <= MaxFrames, "too many frames");
                p.Jif = I32(b, at + 28);
                head = true;
            }
            else if (id == "rate" || id == "seq ")
            {
                var v = new int[size / 4];
                for (int i = 0; i < v.Length; i++) v[i] = I32(b, at + 4 * i);
                if (id == "rate") p.Rate = v; else p.Seq = v;
            }
            else if (id == "LIST" && size >= 4)
            {
                string list = Encoding.ASCII.GetString(b, at, 4);
                for (int q = at + 4; q + 8 <= at + size;)
                {
                    string sid = Encoding.ASCII.GetString(b, q, 4);
                    int ssize = I32(b, q + 4), sat = q + 8;
                    Need(ssize >= 0 && (long)sat + ssize <= at + size, "a chunk past the end");
                    if (list == "fram" && sid == "icon")
                    {
                        Need(p.Frames.Count < MaxFrames, "too many frames");
                        p.Frames.Add(ParseIco(b, sat, ssize, 0, 0));
                    }
                    else if (list == "INFO" && (sid == "INAM" || sid == "IART"))
                    {
                        string s = Encoding.Default.GetString(b, sat, ssize).TrimEnd('\0').Trim();
                        if (s != "" && sid == "INAM") p.Title = s;
                        if (s != "" && sid == "IART") p.Artist = s;
                    }
                    q = sat + ssize + (ssize & 1);
                }
            }
            pos = at + size + (size & 1);
        }
        Need(head && p.Frames.Count > 0, "no frames");
        if (p.Seq != null) foreach (int step in p.Seq) Need(step >= 0 && step < p.Frames.Count, "a step outside the frames");
        return p;
    }

    // A PNG picture; its size is read from the header first, so a huge one is refused unread.
    public static Img DecodePng(byte[] b, int off, int len)
    {
        Need(len >= 24 && b[off] == 0x89 && b[off + 1] == 'P' && b[off + 2] == 'N' && b[off + 3] == 'G', "not a PNG picture");
        int w = b[off + 16] << 24 | b[off + 17] << 16 | b[off + 18] << 8 | b[off + 19];
        int h = b[off + 20] << 24 | b[off + 21] << 16 | b[off + 22] << 8 | b[off + 23];
        Need(w >= 1 && h >= 1 && w <= MaxDim && h <= MaxDim, "image too large");
        using (var ms = new MemoryStream(b, off, len, false))
        using (var bmp = new Bitmap(ms))
            return FromBitmap(bmp);
    }

    // Img.Px is straight ARGB, row by row, as Format32bppArgb holds it.
    public static Bitmap ToBitmap(Img i)
    {
        var bmp = new Bitmap(i.W, i.H, PixelFormat.Format32bppArgb);
        BitmapData d = bmp.LockBits(new Rectangle(0, 0, i.W, i.H), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        for (int y = 0; y < i.H; y++) Marshal.Copy(i.Px, y * i.W, IntPtr.Add(d.Scan0, y * d.Stride), i.W);
        bmp.UnlockBits(d);
        return bmp;
    }

    public static Img FromBitmap(Bitmap bmp)
    {
        var i = new Img { W = bmp.Width, H = bmp.Height, Px = new int[bmp.Width * bmp.Height] };
        BitmapData d = bmp.LockBits(new Rectangle(0, 0, i.W, i.H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        for (int y = 0; y < i.H; y++) Marshal.Copy(IntPtr.Add(d.Scan0, y * d.Stride), i.Px, y * i.W, i.W);
        bmp.UnlockBits(d);
        return i;
    }

    // The picture at `size` px wide, its height and hotspot in proportion.
    static Img Scale(Img src, int size)
    {
        int h = Math.Max(1, src.H * size / src.W);
        using (var o = ToBitmap(src))
        using (var bmp = new Bitmap(size, h, PixelFormat.Format32bppArgb))
        {
            using (var g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(o, 0, 0, size, h);
            }
            Img im = FromBitmap(bmp);
            im.HotX = Math.Min(size - 1, src.HotX * size / src.W); im.HotY = Math.Min(h - 1, src.HotY * h / src.H);
            return im;
        }
    }

    /// <summary>
    /// Gives each frame the Windows sizes it lacks, each scaled from the nearest larger picture, or
    /// the largest there is. An animation gets only sizes below its largest and 4 sizes at most,
    /// since Windows shows nothing for an animated pointer of 5. Returns the sizes made per frame.
    /// </summary>
    static int AddSizes(Ptr p)
    {
        bool ani = p.Frames.Count > 1;
        int added = 0;
        foreach (List<Img> frame in p.Frames)
        {
            var have = new List<Img>(frame);
            int top = 0, made = 0;
            foreach (Img i in have) top = Math.Max(top, i.W);
            foreach (int size in ani ? new[] { 32, 64, 96, 128 } : WinSizes)
            {
                if (frame.Exists(i => i.W == size) || ani && (size >= top || frame.Count >= 4)) continue;
                Img from = null;
                foreach (Img i in have)
                    if (from == null || (i.W >= size ? from.W < size || i.W < from.W : from.W < size && i.W > from.W)) from = i;
                frame.Add(Scale(from, size));
                made++;
            }
            frame.Sort((x, y) => x.W.CompareTo(y.W));
            added = Math.Max(added, made);
        }
        return added;
    }

    /// <summary>
    /// Fits an animation to what a busy pointer can be given: 32 steps at most (every second step
    /// goes, its time added to the one before, so the animation keeps its length), then 2 MB of
    /// pixels over all frames (the largest size goes). Returns what was done, or "".
    /// </summary>
    static string FitAni(Ptr p)
    {
        if (p.Frames.Count < 2) return "";
        int frames0 = p.Frames.Count, sizes0 = p.Frames[0].Count;
        int[] seq = p.Seq, rate;
        if (seq == null) { seq = new int[p.Frames.Count]; for (int i = 0; i < seq.Length; i++) seq[i] = i; }
        rate = new int[seq.Length];
        for (int i = 0; i < seq.Length; i++) rate[i] = p.Rate != null && p.Rate.Length > 0 ? p.Rate[i % p.Rate.Length] : p.Jif;
        if (seq.Length > 32)
        {
            while (seq.Length > 32)
            {
                int[] s2 = new int[(seq.Length + 1) / 2], r2 = new int[s2.Length];
                for (int i = 0; i < seq.Length; i++) { if (i % 2 == 0) s2[i / 2] = seq[i]; r2[i / 2] += rate[i]; }
                seq = s2; rate = r2;
            }
            // Only the frames a step still shows are kept, numbered anew.
            var keep = new List<List<Img>>();
            var at = new Dictionary<int, int>();
            bool inOrder = true;
            for (int i = 0; i < seq.Length; i++)
            {
                if (!at.ContainsKey(seq[i])) { at[seq[i]] = keep.Count; keep.Add(p.Frames[seq[i]]); }
                seq[i] = at[seq[i]];
                inOrder &= seq[i] == i;
            }
            p.Frames = keep; p.Seq = inOrder ? null : seq; p.Rate = rate; p.Jif = rate[0];
        }
        while (p.Frames[0].Count > 1)
        {
            long bytes = 0;
            foreach (List<Img> frame in p.Frames) foreach (Img i in frame) bytes += 4L * i.W * i.H;
            if (bytes <= 2L << 20) break;
            foreach (List<Img> frame in p.Frames)
            {
                if (frame.Count < 2) continue;
                Img big = frame[0];
                foreach (Img i in frame) if (i.W > big.W) big = i;
                frame.Remove(big);
            }
        }
        if (p.Frames.Count == frames0 && p.Frames[0].Count == sizes0) return "";
        return "an animation of " + frames0 + " frames in " + sizes0 + " sizes is given " + p.Frames.Count + " frames in " + p.Frames[0].Count + " sizes, as much as a busy pointer can take";
    }
}
