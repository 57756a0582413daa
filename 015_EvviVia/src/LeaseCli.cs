/*
 * Runs a small command-line tool that writes its result to a file and reports only an exit code: 0
 * when a subcommand finishes, 2 when there are too few arguments or the subcommand is unknown.
 * Four subcommands use the same Ed25519, Json, CanonicalJson and Lease helpers as the program
 * itself: one writes a self-test report, one derives a public key from a seed, one signs a payload
 * into a lease document, and one runs Lease.Check on a license file. Every output file is written
 * as UTF-8 without a byte order mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EvviVia
{
    // A test tool for whoever builds lease.php on the server: what the server
    // produces can be checked here with the same code this program uses.
    internal static class LeaseCli
    {
        /// <summary>
        /// The subcommand name is in a[1] and its arguments start at a[2]; a[0] is never read here.
        /// </summary>
        public static int Run(string[] a)
        {
            // Every subcommand needs at least an output path in a[2], so fewer than three
            // arguments returns 2 before the switch.
            if (a.Length < 3) return 2;
            StringBuilder sb = new StringBuilder();
            switch (a[1])
            {
                case "vectors":
                    Vectors(sb);
                    File.WriteAllText(a[2], sb.ToString(), new UTF8Encoding(false));
                    return 0;
                case "pub":
                    if (a.Length < 4) return 2;
                    // "pub SEED_HEX out.txt" writes only the hex public key, with no newline.
                    File.WriteAllText(a[3], Ed25519.ToHex(Ed25519.PublicKey(Ed25519.HexToBytes(a[2]))), new UTF8Encoding(false));
                    return 0;
                case "sign":
                {
                    // "sign SEED payload.json out.json": signs the canonical
                    // payload with the seed and writes the lease as the server would.
                    if (a.Length < 5) return 2;
                    byte[] seed = Ed25519.HexToBytes(a[2]);
                    Dictionary<string, object> payload = Json.Parse(File.ReadAllText(a[3], Encoding.UTF8));
                    // The signature covers the UTF-8 bytes of this canonical string, while the
                    // lease embeds the parsed payload object, so a verifier has to canonicalise
                    // the payload again before it checks the signature.
                    string canon = CanonicalJson.Serialize(payload);
                    byte[] sig = Ed25519.Sign(seed, Encoding.UTF8.GetBytes(canon));
                    Dictionary<string, object> lease = Json.Obj("alg", "Ed25519",
                        "publicKey", Ed25519.ToHex(Ed25519.PublicKey(seed)),
                        "payload", payload, "signature", Ed25519.ToHex(sig));
                    // Writes the lease wrapped as {"data":{"lease":{...}}}.
                    File.WriteAllText(a[4], Json.Write(Json.Obj("data", Json.Obj("lease", lease))), new UTF8Encoding(false));
                    return 0;
                }
                case "check":
                {
                    // "check LICENSE_JSON PUBLIC_HEX out.txt" - the real Lease.Check,
                    // so a test against the server exercises the real code.
                    if (a.Length < 5) return 2;
                    LicenseResult r = Lease.Check(File.ReadAllText(a[2], Encoding.UTF8), a[3]);
                    // Writes a single line such as "ok=1 covers=0 why=[...] key=[...]", with each
                    // flag printed as 1 or 0.
                    File.WriteAllText(a[4], "ok=" + (r.Ok ? 1 : 0) + " covers=" + (r.Covers ? 1 : 0) + " why=[" + r.Why + "] key=[" + r.Get("key") + "]", new UTF8Encoding(false));
                    return 0;
                }
            }
            return 2;
        }

        /// <summary>
        /// Appends one line per test vector, then one line per tamper test, then an average verify
        /// time. A correct implementation prints "same", "same" and verify=1 for each vector,
        /// own=1, and 0 for every tamper line.
        /// </summary>
        private static void Vectors(StringBuilder sb)
        {
            // RFC 8032 section 7.1, tests 1-3.
            string[][] v = {
                new[]{"9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60",
                      "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a",
                      "",
                      "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b"},
                new[]{"4ccd089b28ff96da9db6c346ec114e0f5b8a319f35aba624da8cf6ed4fb8a6fb",
                      "3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c",
                      "72",
                      "92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00"},
                new[]{"c5aa8df43f9f837bedb7442f31dcb7b166d38535076f094b85ce3a2e0b4458f7",
                      "fc51cd8e6218a1a38da47ed00230f0580816ed13ba3303ac5deb911548908025",
                      "af82",
                      "6291d657deec24024827e69c3abe01a30ce548a284743a445e3680d7db5ac3ac18ff9b538d16f290ae67f760984dc6594a7c15e9716ed28dc027beceea1ec40a"},
            };
            int n = 0;
            foreach (string[] td in v)
            {
                n++;
                // Each row holds the seed, the expected public key, the message and the expected
                // signature, all in hex.
                byte[] sk = Ed25519.HexToBytes(td[0]), msg = Ed25519.HexToBytes(td[2]);
                string pub = Ed25519.ToHex(Ed25519.PublicKey(sk));
                string sig = Ed25519.ToHex(Ed25519.Sign(sk, msg));
                bool ok = Ed25519.VerifyHex(td[3], msg, td[1]);
                // A mismatch prints the computed hex after "DIFFERENT", so it can be compared by
                // eye with the expected value.
                sb.Append("test").Append(n).Append(": pub=").Append(pub == td[1] ? "same" : "DIFFERENT " + pub)
                  .Append(" sig=").Append(sig == td[3] ? "same" : "DIFFERENT " + sig)
                  .Append(" verify=").Append(ok ? 1 : 0).Append('\n');
            }

            // Tamper tests on a lease shaped message, including S out of range.
            byte[] seed = Ed25519.HexToBytes(v[0][0]);
            byte[] msg2 = Encoding.UTF8.GetBytes("{\"key\":\"SLY-TEST\"}");
            byte[] pk = Ed25519.PublicKey(seed);
            byte[] good = Ed25519.Sign(seed, msg2);
            sb.Append("own=").Append(Ed25519.Verify(good, msg2, pk) ? 1 : 0).Append('\n');
            // Flips the lowest bit of byte 3 of the message, so the signature no longer matches
            // the bytes it is checked against.
            byte[] tamperMsg = (byte[])msg2.Clone(); tamperMsg[3] ^= 1;
            sb.Append("changed message=").Append(Ed25519.Verify(good, tamperMsg, pk) ? 1 : 0).Append('\n');
            // Byte 40 lies in the second 32 bytes, the S half of the 64-byte signature, so only S
            // changes and R stays the same.
            byte[] tamperSig = (byte[])good.Clone(); tamperSig[40] ^= 1;
            sb.Append("changed signature=").Append(Ed25519.Verify(tamperSig, msg2, pk) ? 1 : 0).Append('\n');
            byte[] otherSeed = Ed25519.HexToBytes(v[1][0]);
            sb.Append("other key=").Append(Ed25519.Verify(good, msg2, Ed25519.PublicKey(otherSeed)) ? 1 : 0).Append('\n');
            // S + L: a signature whose S is out of range.
            System.Numerics.BigInteger l = (System.Numerics.BigInteger.One << 252) + System.Numerics.BigInteger.Parse("27742317777372353535851937790883648493");
            // S is read from bytes 32 to 63 as a little-endian integer, and adding the Ed25519
            // group order L gives a value congruent to S that is still at least L.
            System.Numerics.BigInteger s2 = new System.Numerics.BigInteger(Sub(good, 32, 32, true)) + l;
            byte[] bad = (byte[])good.Clone();
            // ToByteArray is little-endian and may be shorter than 32 bytes; the cleared tail of S
            // stays zero, and Math.Min stops a possible extra sign byte from spilling past the
            // signature.
            byte[] enc = s2.ToByteArray();
            Array.Clear(bad, 32, 32);
            Array.Copy(enc, 0, bad, 32, Math.Min(32, enc.Length));
            sb.Append("S out of range=").Append(Ed25519.Verify(bad, msg2, pk) ? 1 : 0).Append('\n');
            // With every other byte zero, this encodes y = 2 in little-endian with the x sign bit
            // clear.
            byte[] notPoint = new byte[32]; notPoint[0] = 2;   // y=2 is not on the curve
            sb.Append("not a point=").Append(Ed25519.Verify(good, msg2, notPoint) ? 1 : 0).Append('\n');

            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < 5; i++) Ed25519.Verify(good, msg2, pk);
            // Integer division truncates the average: 23 ms over five runs prints 4.
            sb.Append("verify ms=").Append(sw.ElapsedMilliseconds / 5).Append('\n');
        }

        /// <summary>
        /// With signByte set, the copy gets one extra zero byte at the top, so BigInteger, which
        /// reads two's complement, always sees the value as non-negative whatever the top bit of
        /// the last copied byte.
        /// </summary>
        private static byte[] Sub(byte[] b, int off, int len, bool signByte)
        {
            byte[] o = new byte[len + (signByte ? 1 : 0)];
            Array.Copy(b, off, o, 0, len);
            return o;
        }
    }
}
