/*
 * Splits a recording into pieces by choosing cut points at quiet moments, working from loudness
 * levels taken ten times a second, and checks whether a piece is quiet enough to count as silence.
 * Plan walks forward from the start and ends each piece at the quietest spot between the shortest
 * and longest allowed length, nudged toward the target length. IsSilent then judges one piece
 * against the same level array. Mf holds Media Foundation identifiers, constants and native
 * functions for creating media types and source readers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EvviVia.Transcribe
{
    //	FINDS PAUSES IN AUDIO LEVELS.  PURE, SO IT IS TESTABLE.
    internal static class Chunker
    {
        public const int BlocksPerSecond = 10;

        public struct Piece
        {
            /// <summary>
            /// To is exclusive, and each piece's To is the next piece's From, so the pieces cover
            /// the array with no gap and no overlap.
            /// </summary>
            public int From, To;   // WINDOW-BLOCK NUMBERS
        }

        //	WORKS OUT WHERE THE TAPE IS TO BE CUT, FROM THE LEVELS OF SOUND AT
        //	ONE-TENTH OF A SECOND INTERVALS.
        public static List<Piece> Plan(double[] rms, int minSec = 18, int targetSec = 25, int maxSec = 30)
        {
            var pieces = new List<Piece>();
            int n = rms.Length, start = 0;
            int maxB = maxSec * BlocksPerSecond;
            int minB = minSec * BlocksPerSecond;
            int targetB = targetSec * BlocksPerSecond;
            // An empty array gives an empty list. Whatever remains once it fits in maxB blocks
            // (300 by default) becomes the last piece, so no piece is longer than maxB.
            while (start < n)
            {
                // THIS ONE HITS THE END OF THE TAPE
                if (n - start <= maxB) { pieces.Add(new Piece { From = start, To = n }); break; }
                int cut = start + targetB;          // FALLBACK
                double best = double.MaxValue;
                int hi = Math.Min(start + maxB, n - 2);
                for (int i = start + minB; i <= hi; i++)
                {
                    // The mean of three neighbouring levels, plus 0.2 for each block away from the
                    // target. From start 0, a level of 5 at block 200 scores 5 + 10 = 15, so a
                    // level of 12 right at block 250 wins.
                    double score = (Get(rms, i - 1) + Get(rms, i) + Get(rms, i + 1)) / 3.0
                                   + 2.0 * Math.Abs(i - (start + targetB)) / 10.0;
                    if (score < best) { best = score; cut = i; }
                }
                pieces.Add(new Piece { From = start, To = cut });
                start = cut;
            }
            return pieces;
        }

        static double Get(double[] a, int i) => i < 0 ? a[0] : (i >= a.Length ? a[a.Length - 1] : a[i]);

        public static bool IsSilent(double[] rms, Piece p, double rmsLimit = 30, double peakLimit = 90)
        {
            // The count is at least 1, so an empty piece has mean 0 and peak 0 and counts as
            // silent.
            double sum = 0, peak = 0; int count = Math.Max(1, p.To - p.From);
            for (int i = p.From; i < p.To; i++) { sum += rms[i]; if (rms[i] > peak) peak = rms[i]; }
            // Both the mean level and the loudest block must be under their limits, so a piece
            // averaging 20 with one block at 95 is not silent.
            return sum / count < rmsLimit && peak < peakLimit;
        }
    }

    internal static class Mf
    {
        public static readonly Guid MF_MT_MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        public static readonly Guid MF_MT_SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        public static readonly Guid MFMediaType_Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
        public static readonly Guid MFAudioFormat_PCM = new Guid("00000001-0000-0010-8000-00AA00389B71");
        public static readonly Guid MF_MT_AUDIO_NUM_CHANNELS = new Guid("37e48bf5-645e-4c5b-89de-ada9e29b696a");
        public static readonly Guid MF_MT_AUDIO_SAMPLES_PER_SECOND = new Guid("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
        public static readonly Guid MF_MT_AUDIO_BITS_PER_SAMPLE = new Guid("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
        public static readonly Guid MF_MT_AUDIO_BLOCK_ALIGNMENT = new Guid("322de230-9eeb-43bd-ab7a-ff412251541d");
        public static readonly Guid MF_MT_AUDIO_AVG_BYTES_PER_SECOND = new Guid("1aab75c8-cfef-451c-ab95-ac034b8e1731");

        public const uint MF_VERSION = 0x00020070, MFSTARTUP_FULL = 0;
        public const uint FIRST_AUDIO_STREAM = 0xFFFFFFFD;
        public const uint ALL_STREAMS = 0xFFFFFFFE;
        public const uint ENDOFSTREAM = 0x00000002;

        /// <summary>
        /// With PreserveSig = false, a failing HRESULT comes back as a thrown exception, not as a
        /// return value.
        /// </summary>
        [DllImport("mfplat.dll", PreserveSig = false)]
        public static extern void MFStartup(uint version, uint flags);

        [DllImport("mfplat.dll", PreserveSig = false)]
        public static extern void MFShutdown();

        [DllImport("mfplat.dll", PreserveSig = false)]
        public static extern void MFCreateMediaType(out IMFMediaType mt);

        [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        public static extern void MFCreateSourceReaderFromURL(string url, IntPtr attributes, out IMFSourceReader reader);
    }
}
