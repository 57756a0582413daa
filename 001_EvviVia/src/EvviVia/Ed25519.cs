// Ed25519 in plain C# on System.Numerics.BigInteger:
//   field prime p = 2^255 - 19; group order L = 2^252 + 27742317777372353535851937790883648493
//   extended coordinates (X, Y, Z, T) for edwards25519 with a = -1;
//   point addition via precomputed 2 * d, scalar multiplication by double-and-add from the lowest bit.

using System;
using System.Numerics;
using System.Security.Cryptography;

namespace EvviVia
{
    /// <summary>
    /// Verify decodes R and A, hashes R, A and the message to a scalar mod L, and accepts when s·B
    /// equals R + h·A. Sign derives its scalar and nonce from SHA-512 of the seed.
    /// </summary>
    public static class Ed25519
    {
        static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
        static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        /// <summary>
        /// The curve constant d = -121665/121666 mod P, computed when the type loads. D2 is what
        /// Add uses.
        /// </summary>
        static readonly BigInteger D = Mod((BigInteger)(-121665) * Inv((BigInteger)121666));
        static readonly BigInteger D2 = Mod((BigInteger)2 * D);
        /// <summary>
        /// 2^((P-1)/4) mod P is a square root of -1 mod P. RecoverX uses it when the first root
        /// candidate is off by that factor.
        /// </summary>
        static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);
        static readonly Pt Base;

        struct Pt { public BigInteger X, Y, Z, T; }

        /// <summary>
        /// The neutral point (0, 1) in extended coordinates. T = X·Y/Z holds here as 0.
        /// </summary>
        static readonly Pt Zero = new Pt { X = 0, Y = 1, Z = 1, T = 0 };

        /// <summary>
        /// Static field initializers run in textual order before this constructor, so P, D and
        /// SqrtM1 are already set when RecoverX runs here.
        /// </summary>
        static Ed25519()
        {
            // base point: y = 4/5, x = recovered with the positive root (sign bit 0)
            var y = Mod((BigInteger)4 * Inv((BigInteger)5));
            BigInteger x;
            if (!RecoverX(y, 0, out x)) throw new InvalidOperationException("Ed25519 base point");
            Base = new Pt { X = x, Y = y, Z = 1, T = Mod(x * y) };
        }

        static BigInteger Mod(BigInteger a) { var r = a % P; return r.Sign < 0 ? r + P : r; }
        static BigInteger ModL(BigInteger a) { var r = a % L; return r.Sign < 0 ? r + L : r; }
        static BigInteger Inv(BigInteger a) { return BigInteger.ModPow(Mod(a), P - 2, P); }

        /// <summary>
        /// Solves x² = (y²-1)/(d·y²+1) mod P. The first candidate is x = u^((P+3)/8); if x² ≠ u,
        /// x·sqrt(-1) is tried, and if that also fails, y is not on the curve. When x's low bit
        /// differs from the requested sign, x becomes P - x. u = 0 gives x = 0, which has no other
        /// sign, so sign 1 is rejected.
        /// </summary>
        static bool RecoverX(BigInteger y, int sign, out BigInteger x)
        {
            x = 0;
            if (y >= P) return false;
            var y2 = Mod(y * y);
            var u = Mod((y2 - 1) * Inv(D * y2 + 1));
            if (u.IsZero) { if (sign != 0) return false; return true; }
            x = BigInteger.ModPow(u, (P + 3) / 8, P);
            if (Mod(x * x - u) != 0) { x = Mod(x * SqrtM1); if (Mod(x * x - u) != 0) return false; }
            if ((int)(x & 1) != sign) x = P - x;
            return true;
        }

        // add-2008-hwcd-3 with 2*d precomputed
        static Pt Add(Pt p, Pt q)
        {
            // Mul also calls this with both arguments the same point, so the same formula serves
            // for doubling.
            var a = Mod((p.Y - p.X) * (q.Y - q.X));
            var b = Mod((p.Y + p.X) * (q.Y + q.X));
            var c = Mod(p.T * D2 * q.T);
            var d = Mod(p.Z * 2 * q.Z);
            var e = b - a;
            var f = d - c;
            var g = d + c;
            var h = b + a;
            return new Pt { X = Mod(e * f), Y = Mod(g * h), Z = Mod(f * g), T = Mod(e * h) };
        }

        /// <summary>
        /// Right-to-left binary method: pp steps through p, 2p, 4p, ... and is added into q for
        /// each 1 bit of s. For s = 6 (binary 110), q = 2p + 4p. s = 0 returns the neutral point.
        /// </summary>
        static Pt Mul(Pt p, BigInteger s)
        {
            var q = Zero;
            var pp = p;
            while (s.Sign > 0)
            {
                if (!s.IsEven) q = Add(q, pp);
                pp = Add(pp, pp);
                s >>= 1;
            }
            return q;
        }

        /// <summary>
        /// Compares affine coordinates without inverting Z, since X1/Z1 = X2/Z2 exactly when X1·Z2
        /// = X2·Z1.
        /// </summary>
        static bool Same(Pt p, Pt q)
        {
            return Mod(p.X * q.Z - q.X * p.Z).IsZero && Mod(p.Y * q.Z - q.Y * p.Z).IsZero;
        }

        static bool Decode(byte[] b, int off, out Pt pt)
        {
            pt = Zero;
            var tmp = new byte[33];
            // The 33-byte buffer leaves its top byte 0, so BigInteger reads the 32 bytes as a
            // non-negative little-endian value.
            Array.Copy(b, off, tmp, 0, 32);
            // Bit 255 holds the low bit of x. Clearing it leaves the 255-bit y.
            int sign = (tmp[31] >> 7) & 1;
            tmp[31] &= 127;
            var y = new BigInteger(tmp); // 33 bytes → treated as unsigned by BCL since high byte is 0
            BigInteger x;
            if (!RecoverX(y, sign, out x)) return false;
            pt = new Pt { X = x, Y = y, Z = 1, T = Mod(x * y) };
            return true;
        }

        /// <summary>
        /// Converts to affine with one inversion and writes y little-endian with x's low bit in bit
        /// 255, which is the reverse of Decode.
        /// </summary>
        static byte[] Encode(Pt p)
        {
            var zi = Inv(p.Z);
            var x = Mod(p.X * zi);
            var b = Le(Mod(p.Y * zi), 32);
            if (!x.IsEven) b[31] |= 128;
            return b;
        }

        /// <summary>
        /// ToByteArray is little-endian. The values passed here are reduced mod P or L, so they fit
        /// in 32 bytes, and any unused high bytes stay zero.
        /// </summary>
        static byte[] Le(BigInteger v, int len)
        {
            var bytes = v.ToByteArray(); // at least 1 byte, minimal length
            var r = new byte[len];
            Array.Copy(bytes, r, Math.Min(len, bytes.Length));
            return r;
        }

        /// <summary>
        /// The extra zero byte at the end keeps the value unsigned.
        /// </summary>
        static BigInteger FromLe(byte[] b, int off, int len)
        {
            var tmp = new byte[len + 1];
            Array.Copy(b, off, tmp, 0, len);
            return new BigInteger(tmp);
        }

        /// <summary>
        /// Joins the parts in order, takes their SHA-512, and reads the 64-byte digest
        /// little-endian reduced mod L.
        /// </summary>
        static BigInteger HashL(params byte[][] parts)
        {
            using (var h = SHA512.Create())
            {
                int total = 0;
                foreach (var p in parts) total += p.Length;
                var msg = new byte[total];
                int o = 0;
                foreach (var p in parts) { Array.Copy(p, 0, msg, o, p.Length); o += p.Length; }
                var d = h.ComputeHash(msg);
                return ModL(FromLe(d, 0, 64));
            }
        }

        public static bool Verify(byte[] signature, byte[] message, byte[] publicKey)
        {
            if (signature == null || signature.Length != 64) return false;
            if (publicKey == null || publicKey.Length != 32) return false;
            if (message == null) message = new byte[0];
            try
            {
                Pt a;
                if (!Decode(publicKey, 0, out a)) return false;
                Pt r;
                if (!Decode(signature, 0, out r)) return false;
                var s = FromLe(signature, 32, 32);
                if (s >= L) return false; // strict S range check
                var rBytes = new byte[32];
                Array.Copy(signature, 0, rBytes, 0, 32);
                // The hash uses the 32 bytes of R exactly as received, not a re-encoding of the
                // decoded point.
                var h = HashL(rBytes, publicKey, message);
                var sb = Mul(Base, s);
                var ra = Add(r, Mul(a, h));
                // Any exception thrown on malformed input is turned into false by the catch below.
                return Same(sb, ra);
            }
            catch { return false; }
        }

        /// <summary>
        /// Hex that fails to parse becomes an empty array, which the length check then rejects.
        /// </summary>
        public static bool VerifyHex(string sigHex, byte[] messageBytes, string pubKeyHex)
        {
            var sig = HexToBytes(sigHex);
            var pub = HexToBytes(pubKeyHex);
            if (sig.Length != 64 || pub.Length != 32) return false;
            return Verify(sig, messageBytes, pub);
        }

        /// <summary>
        /// Only the first 32 bytes of SHA-512(seed), after Clamp, form the secret scalar.
        /// </summary>
        public static byte[] PublicKey(byte[] seed)
        {
            byte[] h;
            using (var sha = SHA512.Create()) h = sha.ComputeHash(seed);
            return Encode(Mul(Base, Clamp(h)));
        }

        /// <summary>
        /// Deterministic signing: r = H(second half of SHA-512(seed) || message) mod L, R = r·B,
        /// and s = r + H(R || A || message)·a mod L. The signature is R followed by s.
        /// </summary>
        public static byte[] Sign(byte[] seed, byte[] message)
        {
            byte[] h;
            using (var sha = SHA512.Create()) h = sha.ComputeHash(seed);
            var a = Clamp(h);
            var A = Encode(Mul(Base, a));
            var prefix = new byte[32];
            Array.Copy(h, 32, prefix, 0, 32);
            var rInt = HashL(prefix, message);
            var rBytes = Encode(Mul(Base, rInt));
            var k = HashL(rBytes, A, message);
            var s = Le(ModL(rInt + k * a), 32);
            var sig = new byte[64];
            Array.Copy(rBytes, sig, 32);
            Array.Copy(s, 0, sig, 32, 32);
            return sig;
        }

        /// <summary>
        /// Clears the low 3 bits so the scalar is a multiple of 8, clears bit 255 and sets bit 254.
        /// The 33rd zero byte keeps the BigInteger positive.
        /// </summary>
        static BigInteger Clamp(byte[] h)
        {
            var a = new byte[33];
            Array.Copy(h, a, 32);
            a[0] &= 248;
            a[31] &= 127;
            a[31] |= 64;
            return new BigInteger(a);
        }

        /// <summary>
        /// Whitespace around the text is trimmed first. Null, an odd length or any pair that is not
        /// hex gives an empty array.
        /// </summary>
        public static byte[] HexToBytes(string hex)
        {
            hex = (hex ?? "").Trim();
            if (hex.Length % 2 != 0) return new byte[0];
            var b = new byte[hex.Length / 2];
            try
            {
                for (int i = 0; i < hex.Length; i += 2)
                    b[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            catch { return new byte[0]; }
            return b;
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte.
        /// </summary>
        public static string ToHex(byte[] b)
        {
            var sb = new System.Text.StringBuilder(b.Length * 2);
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
