using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;

// ---------------------------------------------------------------- QR code

internal static class Qr
{
    // Byte-mode QR codes, versions 1 to 10, error correction level M, mask 0.

    private static readonly int[] EccPerBlock = { -1, 10, 16, 26, 18, 24, 16, 18, 22, 22, 26 };
    private static readonly int[] NumBlocks   = { -1,  1,  1,  1,  2,  2,  4,  4,  4,  5,  5 };

    private static int RawModules(int ver)
    {
        // Version 1 gives 208 modules, which is 26 codewords and 16 data codewords. Version 2
        // gives 384 - 25 = 359 modules, which is 44 codewords. Leftover modules (359 % 8 = 7)
        // receive no data bit.
        int r = (16 * ver + 128) * ver + 64;
        if (ver >= 2) { int na = ver / 7 + 2; r -= (25 * na - 10) * na - 55; if (ver >= 7) r -= 36; }
        return r;
    }
    private static int DataCodewords(int ver) { return RawModules(ver) / 8 - EccPerBlock[ver] * NumBlocks[ver]; }
    private static bool Bit(int x, int i) { return ((x >> i) & 1) != 0; }

    public static bool[,] Encode(string text)
    {
        byte[] utf8 = Encoding.UTF8.GetBytes(text);
        int ver = 0;
        for (int v = 1; v <= 10; v++)
        {
            int capBits = DataCodewords(v) * 8;
            // Byte mode has a 4-bit mode field and an 8-bit count, or a 16-bit count at version
            // 10. Version 1 therefore holds 4 + 8 + 8n <= 128, which is 14 bytes.
            if (4 + (v < 10 ? 8 : 16) + utf8.Length * 8 <= capBits) { ver = v; break; }
        }
        // Null once the UTF-8 form is longer than version 10's 213 bytes. The limit counts bytes,
        // not characters.
        if (ver == 0) return null;

        var bits = new List<bool>();
        Append(bits, 4, 4);
        Append(bits, utf8.Length, ver < 10 ? 8 : 16);
        foreach (byte b in utf8) Append(bits, b, 8);
        int dataCap = DataCodewords(ver) * 8;
        for (int i = 0; i < 4 && bits.Count < dataCap; i++) bits.Add(false);
        while (bits.Count % 8 != 0) bits.Add(false);
        // XOR with 0xEC ^ 0x11 swaps the pad byte between 0xEC and 0x11. dataCap is a multiple of
        // 8, so this ends exactly at capacity.
        for (int pad = 0xEC; bits.Count < dataCap; pad ^= 0xEC ^ 0x11) Append(bits, pad, 8);

        byte[] data = new byte[bits.Count / 8];
        for (int i = 0; i < bits.Count; i++) if (bits[i]) data[i >> 3] |= (byte)(1 << (7 - (i & 7)));

        byte[] cw = AddEcc(data, ver);
        int size = ver * 4 + 17;
        var mod = new bool[size, size];
        var fn = new bool[size, size];
        DrawFunctionPatterns(mod, fn, ver, size);
        DrawCodewords(mod, fn, cw, size);   // the data scatter skips exactly the cells DrawFormat owns
        ApplyMask0(mod, fn, size);
        DrawFormat(mod, fn, size, 0);       // last, and data-independent: nothing overwrites the reads
        return mod;
    }

    private static void Append(List<bool> bits, int val, int len)
    {
        for (int i = len - 1; i >= 0; i--) bits.Add(Bit(val, i));
    }

    private static int Mul(int x, int y)
    {
        int z = 0;
        // This is GF(256) multiplication reduced by 0x11D. For example, Mul(2, 0x80) overflows to
        // 0x100 and reduces to 0x1D.
        for (int i = 7; i >= 0; i--) { z = (z << 1) ^ ((z >> 7) * 0x11D); z ^= ((y >> i) & 1) * x; }
        return z;
    }

    private static byte[] Divisor(int degree)
    {
        // These are the generator coefficients, highest degree first, with the leading 1 left out.
        // The roots are 2^0 through 2^(degree-1).
        var r = new byte[degree]; r[degree - 1] = 1; int root = 1;
        for (int i = 0; i < degree; i++)
        {
            for (int j = 0; j < degree; j++)
            {
                r[j] = (byte)Mul(r[j], root);
                if (j + 1 < degree) r[j] ^= r[j + 1];
            }
            root = Mul(root, 2);
        }
        return r;
    }

    private static byte[] Remainder(byte[] data, int dataLen, byte[] div)
    {
        var rem = new byte[div.Length];
        for (int i = 0; i < dataLen; i++)
        {
            int factor = data[i] ^ rem[0];
            Array.Copy(rem, 1, rem, 0, rem.Length - 1);
            rem[rem.Length - 1] = 0;
            for (int j = 0; j < rem.Length; j++) rem[j] ^= (byte)Mul(div[j], factor);
        }
        return rem;
    }

    private static byte[] AddEcc(byte[] data, int ver)
    {
        int nb = NumBlocks[ver], bsize = EccPerBlock[ver];
        // Short blocks come first, and long blocks hold one more data byte. For version 9: 292
        // codewords in 5 blocks gives shortLen 58 and 3 short blocks, holding 36 data bytes each,
        // while the 2 long ones hold 37 (3*36 + 2*37 = 182 data bytes).
        int rawCw = RawModules(ver) / 8, shortLen = rawCw / nb, shortBlocks = nb - rawCw % nb;
        byte[] div = Divisor(bsize);
        var blocks = new List<byte[]>();
        for (int b = 0, k = 0; b < nb; b++)
        {
            int len = shortLen - bsize + (b >= shortBlocks ? 1 : 0);
            var d = new byte[len]; Array.Copy(data, k, d, 0, len); k += len;
            byte[] e = Remainder(d, len, div);
            // Every block is stored at the long length with its ECC right-aligned, so short blocks
            // have an unused slot at index shortLen - bsize.
            var block = new byte[shortLen + 1];
            Array.Copy(d, 0, block, 0, len);
            Array.Copy(e, 0, block, shortLen + 1 - bsize, bsize);
            blocks.Add(block);
        }
        var res = new List<byte>();
        for (int i = 0; i < shortLen + 1; i++)
            for (int b = 0; b < blocks.Count; b++)
                if (i != shortLen - bsize || b >= shortBlocks) res.Add(blocks[b][i]);
        return res.ToArray();
    }

    private static void SetFn(bool[,] mod, bool[,] fn, int x, int y, bool dark, int size)
    {
        // Clipping lets the separator ring of each finder run off the symbol edge without bounds
        // checks.
        if (x < 0 || y < 0 || x >= size || y >= size) return;
        mod[y, x] = dark; fn[y, x] = true;
    }

    private static void DrawFunctionPatterns(bool[,] mod, bool[,] fn, int ver, int size)
    {
        for (int i = 0; i < size; i++)
        {
            SetFn(mod, fn, 6, i, i % 2 == 0, size);
            SetFn(mod, fn, i, 6, i % 2 == 0, size);
        }
        DrawFinder(mod, fn, 3, 3, size);
        DrawFinder(mod, fn, size - 4, 3, size);
        DrawFinder(mod, fn, 3, size - 4, size);
        var al = AlignPositions(ver, size);
        int na = al.Count;
        for (int i = 0; i < na; i++)
            for (int j = 0; j < na; j++)
            {
                // These three centres would land on finder patterns.
                if (i == 0 && j == 0) continue;
                if (i == 0 && j == na - 1) continue;
                if (i == na - 1 && j == 0) continue;
                for (int dy = -2; dy <= 2; dy++)
                    for (int dx = -2; dx <= 2; dx++)
                        SetFn(mod, fn, al[i] + dx, al[j] + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1, size);
            }
        // This call only marks the format cells in fn so that DrawCodewords skips them. Encode
        // draws them again at the end.
        DrawFormat(mod, fn, size, 0);
        if (ver >= 7)
        {
            int rem = ver;
            for (int i = 0; i < 12; i++) rem = (rem << 1) ^ ((rem >> 11) * 0x1F25);
            int bits = (ver << 12) | rem;
            for (int i = 0; i < 18; i++)
            {
                bool b = Bit(bits, i);
                int a = size - 11 + i % 3, c = i / 3;
                SetFn(mod, fn, a, c, b, size);
                SetFn(mod, fn, c, a, b, size);
            }
        }
    }

    private static void DrawFinder(bool[,] mod, bool[,] fn, int cx, int cy, int size)
    {
        for (int dy = -4; dy <= 4; dy++)
            for (int dx = -4; dx <= 4; dx++)
            {
                int d = Math.Max(Math.Abs(dx), Math.Abs(dy));
                // Rings 0, 1 and 3 are dark. Ring 2 is light, and ring 4 is the light separator.
                SetFn(mod, fn, cx + dx, cy + dy, d != 2 && d != 4, size);
            }
    }

    private static List<int> AlignPositions(int ver, int size)
    {
        var p = new List<int>();
        if (ver == 1) return p;
        int na = ver / 7 + 2;
        // The step is rounded down to an even number. For version 7: na 3, step 16 and size 45
        // give centres 6, 22 and 38.
        int step = (ver * 8 + na * 3 + 5) / (na * 4 - 4) * 2;
        p.Add(6);
        var rest = new List<int>();
        for (int pos = size - 7; rest.Count < na - 1; pos -= step) rest.Insert(0, pos);
        p.AddRange(rest);
        return p;
    }

    private static void DrawFormat(bool[,] mod, bool[,] fn, int size, int mask)
    {
        int data = (0 << 3) | mask;
        int rem = data;
        for (int i = 0; i < 10; i++) rem = (rem << 1) ^ ((rem >> 9) * 0x537);
        int bits = ((data << 10) | rem) ^ 0x5412;
        for (int i = 0; i <= 5; i++) SetFn(mod, fn, 8, i, Bit(bits, i), size);
        SetFn(mod, fn, 8, 7, Bit(bits, 6), size);
        SetFn(mod, fn, 8, 8, Bit(bits, 7), size);
        SetFn(mod, fn, 7, 8, Bit(bits, 8), size);
        for (int i = 9; i < 15; i++) SetFn(mod, fn, 14 - i, 8, Bit(bits, i), size);
        for (int i = 0; i < 8; i++) SetFn(mod, fn, size - 1 - i, 8, Bit(bits, i), size);
        for (int i = 8; i < 15; i++) SetFn(mod, fn, 8, size - 15 + i, Bit(bits, i), size);
        SetFn(mod, fn, 8, size - 8, true, size);
    }

    private static void DrawCodewords(bool[,] mod, bool[,] fn, byte[] data, int size)
    {
        int i = 0;
        for (int right = size - 1; right >= 1; right -= 2)
        {
            // Column 6 is the timing pattern, so the pair beside it shifts one column left.
            if (right == 6) right = 5;
            for (int vert = 0; vert < size; vert++)
                for (int j = 0; j < 2; j++)
                {
                    int x = right - j;
                    // Pairs alternate direction, and the rightmost pair runs upward.
                    bool upward = ((right + 1) & 2) == 0;
                    int y = upward ? size - 1 - vert : vert;
                    if (!fn[y, x] && i < data.Length * 8)
                    {
                        mod[y, x] = ((data[i >> 3] >> (7 - (i & 7))) & 1) != 0;
                        i++;
                    }
                }
        }
    }

    private static void ApplyMask0(bool[,] mod, bool[,] fn, int size)
    {
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (!fn[y, x] && (x + y) % 2 == 0) mod[y, x] = !mod[y, x];
    }

    public static Bitmap ToBitmap(bool[,] m, int scale)
    {
        // A 4-module quiet zone is added on every side. Version 1 at scale 4 gives a 116-pixel
        // square.
        int n = m.GetLength(0), border = 4;
        var bmp = new Bitmap((n + border * 2) * scale, (n + border * 2) * scale);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    if (m[y, x]) g.FillRectangle(Brushes.Black, (x + border) * scale, (y + border) * scale, scale, scale);
        }
        return bmp;
    }

    public static string SelfTest()
    {
        for (int v = 1; v <= 10; v++)
        {
            int cap = DataCodewords(v);
            var data = new byte[cap];
            for (int i = 0; i < cap; i++) data[i] = (byte)(i * 37 + 11);
            byte[] cw = AddEcc(data, v);
            if (cw.Length != RawModules(v) / 8) return "FAIL version " + v + ": " + cw.Length + " codewords instead of " + (RawModules(v) / 8);
            int bsize = EccPerBlock[v], nb = NumBlocks[v], total = cw.Length;
            int shortBlocks = nb - total % nb, shortLen = total / nb;
            byte[] div = Divisor(bsize);
            for (int b = 0; b < nb; b++)
            {
                var block = new List<byte>(); int k = 0;
                for (int i = 0; i < shortLen + 1; i++)
                    for (int b2 = 0; b2 < nb; b2++)
                        if (i != shortLen - bsize || b2 >= shortBlocks) { if (b2 == b) block.Add(cw[k]); k++; }
                var arr = block.ToArray();
                byte[] rem = Remainder(arr, arr.Length, div);
                foreach (byte r in rem) if (r != 0) return "FAIL version " + v + " block " + b + ": remainder not zero";
            }
        }
        var m = Encode("https://192.168.1.20:47110/#k=AAAAAAAAAAAAAAAAAAAAAA");
        return m == null ? "FAIL: encode returned nothing" : "RS ok, size " + m.GetLength(0);
    }
}
