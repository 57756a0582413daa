// Stand-in for Windows.Media.Ocr (WinRT), the members SlyShot's text reader calls. Windows' own
// recognizer is not here: the work is handed on to Debian's tesseract-ocr (`tesseract <image>
// stdout tsv`), whose words, each with its box, are grouped into lines as Windows groups them. A
// language counts as installed when tesseract lists its data; without tesseract there is none.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Windows.Foundation;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr
{
    public sealed class OcrWord
    {
        public string Text { get; internal set; }
        public Rect BoundingRect { get; internal set; }
    }

    public sealed class OcrLine
    {
        public IReadOnlyList<OcrWord> Words { get; internal set; }
    }

    public sealed class OcrResult
    {
        public IReadOnlyList<OcrLine> Lines { get; internal set; }
    }

    public sealed class OcrEngine
    {
        readonly string lang;   // tesseract's name for the language: eng, deu …
        OcrEngine(string lang) { this.lang = lang; }

        public static uint MaxImageDimension { get { return 10000; } }

        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            return TryCreateFromLanguage(new Windows.Globalization.Language(CultureInfo.CurrentUICulture.Name));
        }

        // Null when no data for the language is installed.
        public static OcrEngine TryCreateFromLanguage(Windows.Globalization.Language language)
        {
            string code;
            try { code = new CultureInfo(language.Tag).ThreeLetterISOLanguageName; } catch (CultureNotFoundException) { return null; }
            string langs;
            try { if (Tesseract("--list-langs", null, out langs) != 0) return null; }
            catch (System.ComponentModel.Win32Exception) { return null; }   // tesseract is not installed
            return langs.Split('\n').Skip(1).Any(l => l.Trim() == code) ? new OcrEngine(code) : null;
        }

        // The bitmap goes to tesseract as a binary PPM on its input; its TSV rows of level 5 are the
        // words, and block, paragraph and line numbers say which line each is in.
        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            if (bitmap.BitmapPixelFormat != BitmapPixelFormat.Bgra8) return new Done<OcrResult>(new NotSupportedException("only Bgra8 bitmaps are read here"));
            int w = bitmap.PixelWidth, h = bitmap.PixelHeight;
            byte[] head = Encoding.ASCII.GetBytes("P6\n" + w + " " + h + "\n255\n");
            byte[] ppm = new byte[head.Length + w * h * 3];
            head.CopyTo(ppm, 0);
            for (int i = 0, o = head.Length; i < w * h; i++, o += 3)
            {
                ppm[o] = bitmap.Pixels[i * 4 + 2]; ppm[o + 1] = bitmap.Pixels[i * 4 + 1]; ppm[o + 2] = bitmap.Pixels[i * 4];
            }
            string tsv;
            if (Tesseract("stdin stdout -l " + lang + " tsv", ppm, out tsv) != 0)
                return new Done<OcrResult>(new InvalidOperationException("tesseract failed: " + tsv.Trim()));
            var lines = new List<OcrLine>();
            string at = null;
            List<OcrWord> words = null;
            foreach (string row in tsv.Split('\n'))
            {
                // level page block par line word left top width height conf text
                string[] c = row.TrimEnd('\r').Split('\t');
                if (c.Length < 12 || c[0] != "5" || c[11].Trim() == "") continue;
                string line = c[2] + "." + c[3] + "." + c[4];
                if (line != at) { at = line; words = new List<OcrWord>(); lines.Add(new OcrLine { Words = words }); }
                words.Add(new OcrWord { Text = c[11], BoundingRect = new Rect(double.Parse(c[6]), double.Parse(c[7]), double.Parse(c[8]), double.Parse(c[9])) });
            }
            return new Done<OcrResult>(new OcrResult { Lines = lines });
        }

        // Runs tesseract to its end: its exit code, and its output (its errors when it failed).
        static int Tesseract(string args, byte[] input, out string output)
        {
            var psi = new ProcessStartInfo("tesseract", args)
            {
                UseShellExecute = false, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // One OpenMP thread: with one a core, a picture took a minute on a busy machine.
            psi.EnvironmentVariables["OMP_THREAD_LIMIT"] = "1";
            using (Process p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                var outp = p.StandardOutput.ReadToEndAsync();
                if (input != null) p.StandardInput.BaseStream.Write(input, 0, input.Length);
                p.StandardInput.Close();
                p.WaitForExit();
                output = p.ExitCode == 0 ? outp.Result : err.Result;
                return p.ExitCode;
            }
        }
    }
}
