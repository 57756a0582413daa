using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace SlyShot.Guide
{
    /// <summary>
    /// A guide step's picture as the guide shows it: its hidden parts filled, the clicked
    /// element boxed and the click ringed (unless the step's marks are off), cut in around the
    /// click when the step zooms, and no wider than maxW (0: any width). The marks are the
    /// editor's own, drawn by its renderer, in the colour of the exported page's step numbers.
    /// </summary>
    internal static class GuideRender
    {
        private static readonly Color Ink = Color.FromArgb(0xE8, 0x50, 0x1F);

        /// <summary>Null when the step has no picture, or its file is gone.</summary>
        public static Bitmap Render(GuideDoc doc, GuideStep step, int maxW)
        {
            string path = doc.PicPath(step);
            if (path == "" || !File.Exists(path)) return null;
            using (Bitmap pic = Pic.Load(path))
            {
                var shot = new ShotDoc { Base = path };
                foreach (Rectangle r in step.Fill) shot.Marks.Add(new RedactMark { R = r });
                // Marks keep their look on a large screen: a 3200-pixel shot draws them twice as big.
                float k = Math.Max(1f, Math.Max(pic.Width, pic.Height) / 1600f);
                if (step.Mark)
                {
                    if (step.Box.Width > 0 && step.Box.Height > 0)
                        shot.Marks.Add(new RectMark { R = Mark.Inflate(step.Box, 4 * k), W = 3 * k, Radius = 6 * k, C = Ink });
                    if (step.HasClick)
                    {
                        float d = 36 * k;
                        shot.Marks.Add(new EllipseMark { R = new RectangleF(step.X - d / 2, step.Y - d / 2, d, d), W = 4 * k, C = Ink });
                    }
                }
                if (step.Zoom) shot.Crop = ZoomArea(step, pic.Size);
                return Fit(Renderer.Export(shot, pic), maxW);
            }
        }

        /// <summary>
        /// Around the clicked element (or the click): three times its size, and at least half the
        /// picture each way, kept inside the picture. Null when the step has neither.
        /// </summary>
        private static Rectangle? ZoomArea(GuideStep step, Size pic)
        {
            Rectangle focus = step.Box.Width > 0 && step.Box.Height > 0 ? step.Box
                : step.HasClick ? new Rectangle(step.X, step.Y, 0, 0) : Rectangle.Empty;
            if (focus == Rectangle.Empty) return null;
            int w = Math.Min(pic.Width, Math.Max(focus.Width * 3, pic.Width / 2));
            int h = Math.Min(pic.Height, Math.Max(focus.Height * 3, pic.Height / 2));
            int x = Math.Max(0, Math.Min(pic.Width - w, focus.X + focus.Width / 2 - w / 2));
            int y = Math.Max(0, Math.Min(pic.Height - h, focus.Y + focus.Height / 2 - h / 2));
            return new Rectangle(x, y, w, h);
        }

        /// <summary>b itself when it fits, else a smaller copy (and b is disposed).</summary>
        private static Bitmap Fit(Bitmap b, int maxW)
        {
            if (maxW <= 0 || b.Width <= maxW) return b;
            int h = Math.Max(1, (int)Math.Round(b.Height * (double)maxW / b.Width));
            var s = Pic.New(maxW, h);
            using (var g = Graphics.FromImage(s))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(b, new Rectangle(0, 0, maxW, h), 0, 0, b.Width, b.Height, GraphicsUnit.Pixel);
            }
            b.Dispose();
            return s;
        }
    }
}
