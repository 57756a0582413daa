/*
 * Exports a guide either as one self-contained HTML page or as a folder holding guide.md and an
 * images subfolder of PNGs. Both exporters build output names with SafeName and Unique, and render
 * each step through GuideRender.Render at MaxWidth. A step whose render returns null keeps its
 * caption but gets no image. Captions are escaped per format: CaptionHtml for HTML, CaptionMd for
 * Markdown, and Plain for alt text. Meta supplies the shared step-count line, and files are
 * written as UTF-8 without a byte order mark.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SlyShot.Guide
{
    // Write a finished guide as a single HTML page, or a Markdown file plus a PNG folder.
    internal static class GuideExport
    {
        // Width limit passed to the renderer for every exported step image.
        public const int MaxWidth = 1600;

        // "Keep the title readable anywhere a file name is needed."
        public static string SafeName(string title)
        {
            // Each character the platform forbids in file names becomes a space, whitespace runs
            // collapse, and trailing dots and spaces are trimmed, so "a/b." becomes "a b".
            string bad = new string(Path.GetInvalidFileNameChars());
            string clean = new string((title ?? "").Select(c => bad.IndexOf(c) >= 0 ? ' ' : c).ToArray());
            clean = Regex.Replace(clean, @"\s+", " ").Trim().TrimEnd('.', ' ');
            // The second trim handles a cut at 80 characters that lands on a dot or space; a null
            // or fully stripped title falls back to "Guide".
            if (clean.Length > 80) clean = clean.Substring(0, 80).TrimEnd('.', ' ');
            return clean == "" ? "Guide" : clean;
        }

        /// <summary>
        /// Returns the path unchanged when neither a file nor a folder exists there; otherwise it
        /// tries " (2)", " (3)" and so on before the extension, so "Guide.html" becomes "Guide
        /// (2).html". Folders are checked because Markdown export passes a folder path.
        /// </summary>
        public static string Unique(string path)
        {
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
            string folder = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            for (int i = 2; ; i++)
            {
                string next = Path.Combine(folder, name + " (" + i + ")" + ext);
                if (!File.Exists(next) && !Directory.Exists(next)) return next;
            }
        }

        // **bold** becomes <strong>; everything else is HTML-encoded.
        public static string CaptionHtml(string caption)
        {
            // Encoding first leaves the inserted strong tags as the only live markup; asterisks
            // survive encoding. The lazy match pairs nearest markers, so "**a** and **b**" gives
            // two spans, and an unpaired "**" stays literal.
            string encoded = WebUtility.HtmlEncode(caption ?? "");
            return Regex.Replace(encoded, @"\*\*(.+?)\*\*", "<strong>$1</strong>");
        }

        private static string Plain(string caption) => (caption ?? "").Replace("**", "");

        /// <summary>
        /// Encodes the bitmap as PNG in memory and returns Base64 for a data URI.
        /// </summary>
        private static string Png64(Bitmap b)
        {
            using (MemoryStream s = new MemoryStream())
            {
                b.Save(s, ImageFormat.Png);
                return Convert.ToBase64String(s.ToArray());
            }
        }

        /// <summary>
        /// Gives "1 step" or "3 steps", plus " · " and Made only when Made is not empty.
        /// </summary>
        private static string Meta(GuideDoc doc) =>
            doc.Steps.Count + " step" + (doc.Steps.Count == 1 ? "" : "s")
            + (doc.Made != "" ? " · " + doc.Made : "");

        // --- HTML -------------------------------------------------------------

        public static string Html(GuideDoc doc, string target)
        {
            // A folder target gets a file named after the title; any other target is used as the
            // file path. Either way Unique prevents overwriting.
            string file = Directory.Exists(target)
                ? Path.Combine(target, SafeName(doc.ShownTitle) + ".html") : target;
            file = Unique(file);
            string title = WebUtility.HtmlEncode(doc.ShownTitle);
            StringBuilder sb = new StringBuilder();
            // The stylesheet is embedded so the page needs no other files, with dark-scheme and
            // print overrides.
            sb.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n")
              .Append("<meta charset=\"utf-8\">\n")
              .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
              .Append("<meta name=\"generator\" content=\"SlyPilot\">\n")
              .Append("<title>").Append(title).Append("</title>\n<style>\n")
              .Append(":root{--bg:#ffffff;--fg:#1f2328;--muted:#59636e;--line:#d1d9e0;--badge:#e8501f}\n")
              .Append("@media (prefers-color-scheme: dark){:root{--bg:#0d1117;--fg:#e6edf3;--muted:#9198a1;--line:#3d444d}}\n")
              .Append("body{margin:0;background:var(--bg);color:var(--fg);font:16px/1.5 \"Segoe UI\",system-ui,-apple-system,sans-serif}\n")
              .Append("main{max-width:960px;margin:0 auto;padding:32px 16px 48px}\n")
              .Append("h1{font-size:28px;line-height:1.25;margin:0 0 4px}\n")
              .Append(".meta{color:var(--muted);font-size:14px;margin:0 0 32px}\n")
              .Append("ol{list-style:none;padding:0;margin:0}\n")
              .Append("li{margin:0 0 40px;break-inside:avoid;page-break-inside:avoid}\n")
              .Append(".cap{display:flex;gap:12px;align-items:flex-start;font-size:18px;margin:0 0 12px}\n")
              .Append(".n{flex:none;width:30px;height:30px;border-radius:50%;background:var(--badge);color:#fff;font-weight:600;font-size:15px;line-height:30px;text-align:center}\n")
              .Append(".cap div{padding-top:2px}\n")
              .Append("img{display:block;max-width:100%;height:auto;border:1px solid var(--line);border-radius:8px}\n")
              .Append("footer{color:var(--muted);font-size:13px;border-top:1px solid var(--line);padding-top:12px}\n")
              .Append("@media print{:root{--bg:#fff;--fg:#000;--muted:#444;--line:#bbb}main{padding:0}li{margin-bottom:24px}img{max-height:8.5in;width:auto}}\n")
              .Append("</style>\n</head>\n<body>\n<main>\n")
              .Append("<h1>").Append(title).Append("</h1>\n")
              .Append("<p class=\"meta\">").Append(WebUtility.HtmlEncode(Meta(doc))).Append("</p>\n")
              .Append("<ol>\n");
            for (int i = 0; i < doc.Steps.Count; i++)
            {
                GuideStep step = doc.Steps[i];
                // Step numbers and ids are 1-based, so the first step is "step-1".
                sb.Append("<li id=\"step-").Append(i + 1).Append("\">\n")
                  .Append("<div class=\"cap\"><span class=\"n\">").Append(i + 1).Append("</span>")
                  .Append("<div>").Append(CaptionHtml(step.Caption)).Append("</div></div>\n");
                // Each bitmap is disposed once its PNG is encoded, so only one rendered image is
                // held at a time.
                using (Bitmap b = GuideRender.Render(doc, step, MaxWidth))
                {
                    if (b != null)
                    {
                        // The alt text uses the caption without bold markers, HTML-encoded for the
                        // attribute.
                        sb.Append("<img src=\"data:image/png;base64,").Append(Png64(b)).Append("\" ")
                          .Append("width=\"").Append(b.Width).Append("\" height=\"").Append(b.Height).Append("\" ")
                          .Append("alt=\"Step ").Append(i + 1).Append(": ")
                          .Append(WebUtility.HtmlEncode(Plain(step.Caption))).Append("\">\n");
                    }
                }
                sb.Append("</li>\n");
            }
            sb.Append("</ol>\n<footer>Made with SlyPilot</footer>\n</main>\n</body>\n</html>\n");
            // Returns the path actually written, which Unique may have changed from target.
            File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
            return file;
        }

        // --- Markdown ---------------------------------------------------------

        // The title and captions are backslash-escaped so they show as visible text,
        // not live Markdown syntax.
        private static string CaptionMd(string caption)
        {
            // Puts a backslash before each backslash, backtick, underscore, bracket, angle
            // bracket, hash and pipe, so "a_b#1" becomes "a\_b\#1". Asterisks are left alone, so
            // "**" bold still renders.
            return Regex.Replace(caption ?? "", @"[\\`_\[\]<>#|]", m => "\\" + m.Value);
        }

        public static string Markdown(GuideDoc doc, string parent)
        {
            // CreateDirectory on the images path also creates the uniquely named guide folder.
            string folder = Unique(Path.Combine(parent, SafeName(doc.ShownTitle)));
            string images = Path.Combine(folder, "images");
            Directory.CreateDirectory(images);
            StringBuilder sb = new StringBuilder();
            sb.Append("# ").Append(CaptionMd(doc.ShownTitle)).Append("\n\n")
              .Append(Meta(doc)).Append(", made with SlyPilot.\n\n");
            for (int i = 0; i < doc.Steps.Count; i++)
            {
                GuideStep step = doc.Steps[i];
                // The image line below is indented three spaces so it stays inside this numbered
                // item.
                sb.Append(i + 1).Append(". ").Append(CaptionMd(step.Caption)).Append("\n\n");
                using (Bitmap b = GuideRender.Render(doc, step, MaxWidth))
                {
                    if (b != null)
                    {
                        // "00" padding makes step 7 "step-07.png", so names sort in order up to
                        // step 99.
                        string name = "step-" + (i + 1).ToString("00") + ".png";
                        b.Save(Path.Combine(images, name), ImageFormat.Png);
                        sb.Append("   ![Step ").Append(i + 1).Append("](images/").Append(name).Append(")\n\n");
                    }
                }
            }
            // The Markdown file sits beside images, so the relative "images/" links resolve.
            string file = Path.Combine(folder, "guide.md");
            File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
            return file;
        }
    }
}
