/*
 * Implements Ed25519 public-key derivation, signing and verification using BigInteger arithmetic
 * modulo P. Points are held in extended projective coordinates and combined by Add and Mul, while
 * Encode and Decode convert between points and 32-byte little-endian encodings that carry the sign
 * of x in the top bit. PublicKey and Sign hash a 32-byte seed with SHA-512 and clamp the first
 * half into the secret scalar. Verify decodes the key and R, hashes R, key and message with HashL,
 * and checks s·B against R + k·A. The hex helpers let VerifyHex take its inputs as strings.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace EvviVia
{
    // Ed25519 (RFC 8032) over BigInteger for the licence token: signature verification,
    // plus public-key derivation and signing from a 32-byte seed. Pure managed code, as
    // .NET Framework has no Ed25519. The public key for verification is supplied by the
    // caller, so no key file is needed.
    public static class Ed25519
    {
        // ---- point arithmetic via extended twisted Edwards coordinates ----
        // p = 2^255 - 19; base point B, curve d = -121665/121666 mod p.

        static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
        static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");

        /// <summary>
        /// C# % keeps the sign of the dividend, so a negative remainder gets P added; for example
        /// -3 maps to P - 3.
        /// </summary>
        static BigInteger Mod(BigInteger a) { BigInteger r = a % P; return r.Sign >= 0 ? r : r + P; }
        static BigInteger ModL(BigInteger a) { BigInteger r = a % L; return r.Sign >= 0 ? r : r + L; }
        /// <summary>
        /// Fermat inversion computes a^(P-2) mod P, which works because P is prime; an input of
        /// zero yields zero.
        /// </summary>
        static BigInteger Inv(BigInteger a) { return BigInteger.ModPow(Mod(a), P - 2, P); }

        static readonly BigInteger D = Mod(-121665 * Inv(121666));
        static readonly BigInteger D2 = Mod(2 * D);
        // sqrt(-1) mod p: 2^((p-1)/4).
        static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);

        /// <summary>
        /// The affine point is x = X/Z, y = Y/Z, and T holds X·Y/Z so Add needs no inversion.
        /// </summary>
        struct Pt { public BigInteger X, Y, Z, T; }

        static Pt MakeBase()
        {
            // B = (..., y = 4/5, sign = 0). x^2 = (y^2-1)/(d y^2+1).
            BigInteger y = Mod(4 * Inv(5));
            BigInteger x;
            if (!RecoverX(y, 0, out x)) { throw new InvalidOperationException("Ed25519 base point"); }
            return new Pt { X = x, Y = y, Z = 1, T = Mod(x * y) };
        }

        static readonly Pt Base = MakeBase();
        /// <summary>
        /// Zero is the neutral point (x 0, y 1), which Mul uses as its starting accumulator.
        /// </summary>
        static readonly Pt Zero = new Pt { X = 0, Y = 1, Z = 1, T = 0 };

        // Given y and the desired x sign (0 or 1), recover x. Returns false if none exists. (RFC 8032 §5.1.3)
        static bool RecoverX(BigInteger y, int sign, out BigInteger x)
        {
            x = 0;
            // A y at or above P is rejected, so each y has only one accepted encoding.
            if (y >= P) { return false; }
            BigInteger y2 = Mod(y * y);
            BigInteger xx = Mod((y2 - 1) * Inv(D * y2 + 1));
            if (xx.IsZero) { if (sign != 0) { return false; } return true; }
            // candidate root of xx via (p+3)/8
            x = BigInteger.ModPow(xx, (P + 3) / 8, P);
            if (Mod(x * x - xx) != 0)
            {
                x = Mod(x * SqrtM1);
                if (Mod(x * x - xx) != 0) { return false; }
            }
            // The parity of x is its sign bit; because P is odd, P - x flips the parity.
            if ((int)(x & 1) != sign) { x = P - x; }
            return true;
        }

        /// <summary>
        /// The same formula also works when p equals q, so Mul can use it for doubling.
        /// </summary>
        static Pt Add(Pt p, Pt q)
        {
            var A = Mod((p.Y - p.X) * (q.Y - q.X));
            var B = Mod((p.Y + p.X) * (q.Y + q.X));
            var C = Mod(p.T * D2 * q.T);
            var DD = Mod(p.Z * 2 * q.Z);
            var E = B - A;
            var F = DD - C;
            var G = DD + C;
            var H = B + A;
            return new Pt { X = Mod(E * F), Y = Mod(G * H), Z = Mod(F * G), T = Mod(E * H) };
        }

        /// <summary>
        /// Double-and-add from the lowest bit: for s = 5 (binary 101), r becomes B, then b goes
        /// through 2B and 4B, and r ends as B + 4B = 5B.
        /// </summary>
        static Pt Mul(Pt p, BigInteger s)
        {
            Pt r = Zero, b = p;
            while (s.Sign > 0)
            {
                if (!s.IsEven) { r = Add(r, b); }
                b = Add(b, b);
                s = s >> 1;
            }
            return r;
        }

        /// <summary>
        /// Cross-multiplying by the other point's Z compares the affine coordinates without any
        /// inversion.
        /// </summary>
        static bool Same(Pt p, Pt q)
        {
            // projective equality: X1*Z2 == X2*Z1 mod p and Y1*Z2 == Y2*Z1 mod p
            return Mod(p.X * q.Z - q.X * p.Z) == 0 && Mod(p.Y * q.Z - q.Y * p.Z) == 0;
        }

        /// <summary>
        /// The extra zero byte in the 33-byte buffer keeps BigInteger from reading the value as
        /// negative; bit 255 is taken as the x sign and then cleared to leave y.
        /// </summary>
        static bool Decode(byte[] b, int off, out Pt pt)
        {
            pt = Zero;
            byte[] enc = new byte[33];
            Array.Copy(b, off, enc, 0, 32);
            int sign = (enc[31] >> 7) & 1;
            enc[31] &= 0x7F;
            BigInteger y = new BigInteger(enc);
            BigInteger x;
            if (!RecoverX(y, sign, out x)) { return false; }
            pt = new Pt { X = x, Y = y, Z = 1, T = Mod(x * y) };
            return true;
        }

        /// <summary>
        /// One inversion of Z gives affine x and y; y is stored little-endian and the parity of x
        /// goes into the top bit.
        /// </summary>
        static byte[] Encode(Pt p)
        {
            BigInteger zi = Inv(p.Z);
            BigInteger x = Mod(p.X * zi);
            BigInteger y = Mod(p.Y * zi);
            byte[] yb = Le(y, 32);
            if (!x.IsEven) { yb[31] |= 0x80; }
            return yb;
        }

        /// <summary>
        /// ToByteArray is little-endian and may add a zero sign byte, for example 33 bytes when bit
        /// 255 is set; copying len bytes drops it, and shorter arrays are zero-padded.
        /// </summary>
        static byte[] Le(BigInteger v, int len)
        {
            byte[] b = v.ToByteArray();
            byte[] r = new byte[len];
            Array.Copy(b, r, Math.Min(len, b.Length));
            return r;
        }
        static BigInteger FromLe(byte[] b, int off, int len)
        {
            byte[] tmp = new byte[len + 1];
            Array.Copy(b, off, tmp, 0, len);
            return new BigInteger(tmp);
        }

        /// <summary>
        /// The parts are concatenated in argument order and hashed; the 64-byte digest is read as
        /// an unsigned little-endian number and reduced mod L.
        /// </summary>
        static BigInteger HashL(params byte[][] parts)
        {
            using (SHA512 sha = SHA512.Create())
            {
                int total = 0; foreach (byte[] p in parts) { total += p.Length; }
                byte[] buf = new byte[total];
                int o = 0; foreach (byte[] p in parts) { Array.Copy(p, 0, buf, o, p.Length); o += p.Length; }
                byte[] h = sha.ComputeHash(buf);
                return ModL(FromLe(h, 0, 64));
            }
        }

        // Verify (RFC 8032 §5.1.7)
        public static bool Verify(byte[] signature, byte[] message, byte[] publicKey)
        {
            // Wrong lengths return false before any arithmetic is done.
            if (signature == null || signature.Length != 64 || publicKey == null || publicKey.Length != 32) { return false; }
            // A null message is verified as the empty message.
            if (message == null) { message = new byte[0]; }
            try
            {
                Pt A, R;
                if (!Decode(publicKey, 0, out A)) { return false; }
                if (!Decode(signature, 0, out R)) { return false; }
                BigInteger s = FromLe(signature, 32, 32);
                // An s at or above L is rejected, so each signature has only one accepted s.
                if (s >= L) { return false; }
                byte[] rEnc = new byte[32]; Array.Copy(signature, 0, rEnc, 0, 32);
                BigInteger k = HashL(rEnc, publicKey, message);
                // The signature holds exactly when s·B equals R + k·A as points.
                return Same(Mul(Base, s), Add(R, Mul(A, k)));
            }
            catch { return false; }
        }

        public static bool VerifyHex(string sigHex, byte[] messageBytes, string pubKeyHex)
        {
            byte[] sig = HexToBytes(sigHex);
            byte[] pub = HexToBytes(pubKeyHex);
            // A malformed hex string turns into an empty array, which the length checks reject.
            return sig.Length == 64 && pub.Length == 32 && Verify(sig, messageBytes, pub);
        }

        public static byte[] HexToBytes(string hex)
        {
            hex = (hex ?? "").Trim();
            // Odd-length input such as "abc" yields an empty array, and so does any pair that
            // Convert.ToByte cannot read as base-16.
            if (hex.Length % 2 != 0) { return new byte[0]; }
            byte[] b = new byte[hex.Length / 2];
            try { for (int i = 0; i < hex.Length; i += 2) { b[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16); } }
            catch { return new byte[0]; }
            return b;
        }

        // ---- Ed25519 key derivation and signing (RFC 8032 §5.1.5, §5.1.6) ----

        static BigInteger Clamp(byte[] h)
        {
            byte[] a = new byte[33];
            Array.Copy(h, a, 32);
            // Clears the lowest three bits, clears bit 255 and sets bit 254 of the first 32 hash
            // bytes.
            a[0] &= 248; a[31] &= 127; a[31] |= 64;
            return new BigInteger(a);
        }

        // 32-byte Ed25519 public key from a 32-byte seed.
        public static byte[] PublicKey(byte[] seed)
        {
            byte[] h;
            using (SHA512 sha = SHA512.Create()) { h = sha.ComputeHash(seed); }
            BigInteger a = Clamp(h);
            return Encode(Mul(Base, a));
        }

        // 64-byte Ed25519 signature of message with a 32-byte seed (RFC 8032 §5.1.6).
        public static byte[] Sign(byte[] seed, byte[] message)
        {
            byte[] h;
            using (SHA512 sha = SHA512.Create()) { h = sha.ComputeHash(seed); }
            BigInteger a = Clamp(h);
            byte[] A = Encode(Mul(Base, a));           // public key (32 bytes)
            byte[] prefix = new byte[32];
            Array.Copy(h, 32, prefix, 0, 32);

            // r is derived from the hash prefix and the message, so signing is deterministic and
            // needs no random source.
            BigInteger r = HashL(prefix, message);     // r = SHA-512(h[32..64] || m) mod L
            byte[] rEnc = Encode(Mul(Base, r));        // R (32 bytes)

            BigInteger k = HashL(rEnc, A, message);    // k = SHA-512(R || A || m) mod L
            BigInteger s = ModL(r + k * a);            // s = r + k*a mod L
            // s is below L and therefore fits in 32 bytes.
            byte[] ss = Le(s, 32);

            byte[] sig = new byte[64];
            Array.Copy(rEnc, sig, 32);
            Array.Copy(ss, 0, sig, 32, 32);
            return sig;
        }

        public static string ToHex(byte[] b) { var sb = new StringBuilder(b.Length * 2); foreach (byte v in b) { sb.Append(v.ToString("x2")); } return sb.ToString(); }
    }
}
