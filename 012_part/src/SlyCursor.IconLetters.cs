/*
 * Builds the vector shapes for one small icon chosen by a single character, and appends them to a
 * shared shape list. AddItem branches on that character. Each case composes ellipses, rounded
 * rectangles, polygons and GraphicsPaths in a local frame centred on the origin, with y growing
 * downward, and passes every piece to Put together with the target centre, scale, rotation and a
 * colour. The cases for 'L', 'e', 'j' and 'm' read the frame counter to animate one part. After
 * the switch, every shape appended during the call gets one pen width derived from the Look and
 * the scale, so the list count is recorded before anything is added.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

internal static partial class SlyCursor {

    /// <summary>
    /// s is the list that receives the new shapes, and only the entries this call appends are
    /// touched afterwards. A character with no case adds nothing. Only 'H' and 'D' forward xs to
    /// Put; every other case passes 1, so xs affects those two characters alone.
    /// </summary>
    private static void AddItem(List<Shape> s, char it, float cx, float cy, float r, float rot, int frame, Look k, float xs = 1f) {
        // Index of the first shape this call will append. The closing loop starts here, so shapes
        // already in s keep their own pen widths.
        int start = s.Count;
        Color ol = Rgb(0x2B2B3A);
        // Scales k.Pen by r/9, clamped to [0.45, 1]. For example, r = 9 or more gives the full
        // k.Pen, and r = 4.5 gives half. r = 3 would give a third but is raised to 0.45, so the
        // width stops shrinking once r falls below 4.05.
        float pw = k.Pen * Math.Max(0.45f, Math.Min(1f, r / 9f));
        // These named colours serve the cases from 'P' through 'L'; ol also outlines details in
        // later cases, while most later cases build their colours inline with Rgb.
        Color py = Rgb(0xFF7A1A), dp = Rgb(0x3F9B3A), lb = Rgb(0xF4F4FF), pl = Rgb(0xB9A3E8);
        Color lf = Rgb(0xF2EBD9), br = Rgb(0xFBF6EE), or = Rgb(0xFFA800), rd = Rgb(0xFF6A00);
        Color lw = Rgb(0xFFD23F), ck = Rgb(0xE8338F), tl = Rgb(0x14B8A6), gd = Rgb(0x7A3B00);
        switch (it) {
        case 'P':
            Put(s, Ell(-9, -7.5f, 18, 16), cx, cy, r, rot, py, false, 1);
            Put(s, RRect(-1.4f, -11, 2.8f, 4.6f, 1f), cx, cy, r, rot, dp, false, 1);
            Put(s, Poly(0, P(-5.8f, -1.8f), P(-2.0f, -1.8f), P(-3.9f, -5.4f)), cx, cy, r, rot, null, true, 1);
            Put(s, Poly(0, P(2.0f, -1.8f), P(5.8f, -1.8f), P(3.9f, -5.4f)), cx, cy, r, rot, null, true, 1);
            Put(s, Poly(0, P(-5, 1.6f), P(-2.4f, 3), P(0, 1.6f), P(2.4f, 3), P(5, 1.6f), P(3.6f, 6.2f), P(-3.6f, 6.2f)), cx, cy, r, rot, null, true, 1);
            break;
        case 'G': {
            GraphicsPath g = new GraphicsPath();
            // The arc lies on a circle of radius 8 centred at (0,-2) and sweeps from the left
            // point over the top to the right, since GDI+ angles run clockwise with y downward.
            // The lines then drop to y = 9 and zigzag left through three upward notches, and
            // CloseFigure joins (-8,9) back to the arc start at (-8,-2).
            g.AddArc(-8, -10, 16, 16, 180, 180); g.AddLine(8, -2, 8, 9); g.AddLine(8, 9, 5.3f, 6.4f);
            g.AddLine(5.3f, 6.4f, 2.7f, 9); g.AddLine(2.7f, 9, 0, 6.4f); g.AddLine(0, 6.4f, -2.7f, 9);
            g.AddLine(-2.7f, 9, -5.3f, 6.4f); g.AddLine(-5.3f, 6.4f, -8, 9); g.CloseFigure();
            Put(s, g, cx, cy, r, rot, lb, false, 1);
            Put(s, Ell(-4.8f, -5.4f, 3.2f, 4.2f), cx, cy, r, rot, ol, false, 1);
            Put(s, Ell(1.6f, -5.4f, 3.2f, 4.2f), cx, cy, r, rot, ol, false, 1);
            Put(s, Ell(-1.6f, 0.6f, 3.2f, 3.6f), cx, cy, r, rot, ol, false, 1);
            break; }
        case 'B':
            // The two wing polygons are mirror images: every x is negated and every y kept.
            Put(s, Poly(0, P(-2, -1.5f), P(-6, -6.5f), P(-10, -4.5f), P(-8.6f, -1), P(-7, 0.6f), P(-5.4f, -0.4f), P(-4.2f, 3.4f), P(-2, 2.4f)), cx, cy, r, rot, pl, false, 1);
            Put(s, Poly(0, P(2, -1.5f), P(6, -6.5f), P(10, -4.5f), P(8.6f, -1), P(7, 0.6f), P(5.4f, -0.4f), P(4.2f, 3.4f), P(2, 2.4f)), cx, cy, r, rot, pl, false, 1);
            Put(s, Ell(-2.6f, -3.6f, 5.2f, 9.6f), cx, cy, r, rot, pl, false, 1);
            Put(s, Poly(0, P(-2.4f, -2.6f), P(-1.8f, -7.4f), P(0, -4), P(1.8f, -7.4f), P(2.4f, -2.6f)), cx, cy, r, rot, pl, false, 1);
            Put(s, Ell(-1.8f, -2.2f, 1.4f, 1.4f), cx, cy, r, rot, null, true, 1);
            Put(s, Ell(0.4f, -2.2f, 1.4f, 1.4f), cx, cy, r, rot, null, true, 1);
            break;
        case 'S':
            Put(s, Ell(-7.6f, -9.6f, 15.2f, 13.6f), cx, cy, r, rot, lf, false, 1);
            Put(s, RRect(-4.6f, 2, 9.2f, 6.8f, 1.6f), cx, cy, r, rot, lf, false, 1);
            Put(s, Ell(-5.4f, -4.8f, 4.4f, 5), cx, cy, r, rot, ol, false, 1);
            Put(s, Ell(1, -4.8f, 4.4f, 5), cx, cy, r, rot, ol, false, 1);
            Put(s, Poly(0, P(-1.1f, 1.6f), P(1.1f, 1.6f), P(0, -0.8f)), cx, cy, r, rot, ol, false, 1);
            Put(s, RRect(-2.2f, 4.8f, 1, 3.2f, 0.4f), cx, cy, r, rot, ol, false, 1);
            Put(s, RRect(1.2f, 4.8f, 1, 3.2f, 0.4f), cx, cy, r, rot, ol, false, 1);
            break;
        case 'C':
            // Uses the same head ellipse and jaw rectangle as 'S', only in a different colour; the
            // remaining pieces differ.
            Put(s, Ell(-7.6f, -9.6f, 15.2f, 13.6f), cx, cy, r, rot, br, false, 1);
            Put(s, RRect(-4.6f, 2, 9.2f, 6.8f, 1.6f), cx, cy, r, rot, br, false, 1);
            Put(s, Ell(-6.6f, -6, 6.2f, 6.8f), cx, cy, r, rot, ck, false, 1);
            Put(s, Ell(0.4f, -6, 6.2f, 6.8f), cx, cy, r, rot, ck, false, 1);
            Put(s, Ell(-4.6f, -4, 2.6f, 3), cx, cy, r, rot, ol, false, 1);
            Put(s, Ell(2, -4, 2.6f, 3), cx, cy, r, rot, ol, false, 1);
            Put(s, Ell(-1, -8.6f, 2, 2), cx, cy, r, rot, tl, false, 1);
            Put(s, Ell(-6.9f, 0.4f, 2.2f, 2.2f), cx, cy, r, rot, tl, false, 1);
            Put(s, Ell(4.7f, 0.4f, 2.2f, 2.2f), cx, cy, r, rot, tl, false, 1);
            Put(s, Poly(0, P(-1.1f, 1.8f), P(1.1f, 1.8f), P(0, -0.4f)), cx, cy, r, rot, ol, false, 1);
            Put(s, RRect(-4.2f, 5.2f, 8.4f, 1, 0.5f), cx, cy, r, rot, ol, false, 1);
            break;
        case 'F':
            // Eight outer petals turned in 45° steps. The inner ring below is offset by 22.5°, so
            // each inner petal lies between two outer ones, and the centre disk is added last.
            for (int t = 0; t < 8; t++)
                Put(s, Turned(Ell(-2.8f, -10, 5.6f, 8.8f), t * 45f), cx, cy, r, rot, or, false, 1);
            for (int t = 0; t < 8; t++)
                Put(s, Turned(Ell(-2.1f, -7.2f, 4.2f, 5.6f), t * 45 + 22.5f), cx, cy, r, rot, rd, false, 1);
            Put(s, Ell(-2.6f, -2.6f, 5.2f, 5.2f), cx, cy, r, rot, gd, false, 1);
            break;
        case 'L': {
            // Horizontal sway of the flame tip, sin(frame·30°)·2.6, repeating every 12 frames.
            // Frame 0 gives 0, frame 3 gives 2.6 and frame 9 gives -2.6. The inner flame moves its
            // tip by 0.7 of this, at most 1.82.
            float fl = (float)Math.Sin(frame * 30.0 * Math.PI / 180) * 2.6f;
            GraphicsPath g = new GraphicsPath();
            // Two cubic Béziers with mirrored control points meet at the base (0,10) and at the
            // swaying tip, forming one closed teardrop outline.
            g.AddBezier(P(0, 10), P(-9.4f, 8), P(-6, -1), P(fl, -10.5f)); g.AddBezier(P(fl, -10.5f), P(6, -1), P(9.4f, 8), P(0, 10)); g.CloseFigure();
            // Passes 0 instead of rot, so the flame stays upright whatever rotation the caller
            // gives; the inner path does the same.
            Put(s, g, cx, cy, r, 0, rd, false, 1);
            g = new GraphicsPath();
            g.AddBezier(P(0, 9), P(-5.4f, 7.4f), P(-3.4f, 1.6f), P(fl * 0.7f, -4.6f)); g.AddBezier(P(fl * 0.7f, -4.6f), P(3.4f, 1.6f), P(5.4f, 7.4f), P(0, 9)); g.CloseFigure();
            Put(s, g, cx, cy, r, 0, lw, false, 1);
            break; }
        case 'X': {
            // Samples 96 points at 3.75° steps with radius 8.5 + 1.5·cos(8a). This gives eight
            // lobes between radius 7 and 10; for example, i = 0 gives radius 10, and i = 6 (a =
            // π/8) gives 7.
            PointF[] star = new PointF[96];
            for (int i = 0; i < 96; i++) {
                double a = i * Math.PI / 48;
                float rr = 8.5f + 1.5f * (float)Math.Cos(8 * a);
                star[i] = P(rr * (float)Math.Cos(a), rr * (float)Math.Sin(a));
            }
            Put(s, Poly(0, star), cx, cy, r, rot, null, false, 1);
            // Eight dots at radius 6.3 along the lobe directions, the multiples of 45°.
            // Subtracting 1.1 centres each 2.2-wide ellipse on its point.
            for (int i = 0; i < 8; i++) {
                double a = i * Math.PI / 4;
                Put(s, Ell(6.3f * (float)Math.Cos(a) - 1.1f, 6.3f * (float)Math.Sin(a) - 1.1f, 2.2f, 2.2f), cx, cy, r, rot, null, true, 1);
            }
            // Eight smaller dots at radius 3.4, turned half a step (22.5°) so they fall between
            // the outer dots.
            for (int i = 0; i < 8; i++) {
                double a = (i + 0.5) * Math.PI / 4;
                Put(s, Ell(3.4f * (float)Math.Cos(a) - 0.7f, 3.4f * (float)Math.Sin(a) - 0.7f, 1.4f, 1.4f), cx, cy, r, rot, null, true, 1);
            }
            Put(s, Ell(-1.2f, -1.2f, 2.4f, 2.4f), cx, cy, r, rot, null, true, 1);
            break; }
        case 'N': {
            // Half-profile of one arm as (x, y) pairs, where x is the distance from the arm's
            // axis. It runs from near the centre at (0.9,1.7) out to the tip at (0,10).
            float[][] pr = { new[] {0.9f, 1.7f}, new[] {0.9f, 4.6f}, new[] {3.5f, 6.9f}, new[] {2.6f, 7.7f}, new[] {0.9f, 6.2f}, new[] {0.9f, 8.6f}, new[] {0, 10f} };
            List<PointF> arm = new List<PointF>();
            // Six arms at 60° steps. Each profile point is turned by angle a with the standard 2-D
            // rotation (x·cos − y·sin, x·sin + y·cos).
            for (int j = 0; j < 6; j++) {
                double a = j * Math.PI / 3;
                float ca = (float)Math.Cos(a), sa = (float)Math.Sin(a);
                foreach (float[] p in pr) arm.Add(P(p[0] * ca - p[1] * sa, p[0] * sa + p[1] * ca));
                // Adds the mirrored side with x negated, walking backward from the second-to-last
                // entry so the tip (0,10) appears once. Each arm therefore contributes 13 points,
                // and the single outline has 78. Consecutive arms join by a straight edge between
                // their inner points.
                for (int q = pr.Length - 2; q >= 0; q--) arm.Add(P(-pr[q][0] * ca - pr[q][1] * sa, -pr[q][0] * sa + pr[q][1] * ca));
            }
            Put(s, Poly(0, arm.ToArray()), cx, cy, r, rot, Rgb(0xE6F5FF), false, 1);
            break; }
        case 'T':
            // Pieces are added bottom-up: trunk, then three tiers narrowing toward the top, then a
            // star whose centre matches the top tier's apex at y = -10, then ornaments.
            Put(s, RRect(-1.5f, 6.4f, 3, 3.6f, 0.6f), cx, cy, r, rot, Rgb(0x8A5A2B), false, 1);
            Put(s, Poly(0, P(0, -2.8f), P(-8.6f, 6.6f), P(8.6f, 6.6f)), cx, cy, r, rot, Rgb(0x2F9E44), false, 1);
            Put(s, Poly(0, P(0, -6.4f), P(-6.8f, 1.6f), P(6.8f, 1.6f)), cx, cy, r, rot, Rgb(0x3AB152), false, 1);
            Put(s, Poly(0, P(0, -9.6f), P(-4.6f, -3), P(4.6f, -3)), cx, cy, r, rot, Rgb(0x4CC764), false, 1);
            Put(s, Poly(0, StarPts(0, -10, 2.6f, 1.1f, 5)), cx, cy, r, rot, Rgb(0xFFD23F), false, 1);
            Put(s, Ell(-3.2f, 2.2f, 2.2f, 2.2f), cx, cy, r, rot, Rgb(0xE5233C), false, 1);
            Put(s, Ell(1.4f, 3.6f, 2.2f, 2.2f), cx, cy, r, rot, Rgb(0xFFD23F), false, 1);
            Put(s, Ell(-0.8f, -3.2f, 1.8f, 1.8f), cx, cy, r, rot, Rgb(0xE5233C), false, 1);
            break;
        case 'Z':
            Put(s, Poly(0, StarPts(0, 0.4f, 10, 4.4f, 5)), cx, cy, r, rot, Rgb(0xFFD23F), false, 1);
            break;
        case 'H':
            Put(s, Poly(0, HeartPts(1)), cx, cy, r, rot, Rgb(0xE5233C), false, xs);
            Put(s, Ell(-6.2f, -6.2f, 3.2f, 2.2f), cx, cy, r, rot, Rgb(0xFF9AAB), false, xs);
            break;
        case 'O': {
            Put(s, Ell(-6.2f, -6.2f, 12.4f, 12.4f), cx, cy, r, rot, Rgb(0xFF9F43), false, 1);
            // With FillMode.Alternate, the area inside both ellipses is crossed twice and stays
            // unfilled. This leaves a band between the 20.8×6.8 and 15.2×3.6 ellipses, which is
            // then turned -22° and added after the disk.
            GraphicsPath g = new GraphicsPath(FillMode.Alternate);
            g.AddEllipse(-10.4f, -3.4f, 20.8f, 6.8f); g.AddEllipse(-7.6f, -1.8f, 15.2f, 3.6f);
            Put(s, Turned(g, -22), cx, cy, r, rot, Rgb(0xFFE0A6), false, 1);
            break; }
        case 'M':
            Put(s, Poly(0, CrescentPts()), cx, cy, r, rot, Rgb(0xFFF1B8), false, 1);
            break;
        case 'R':
            Put(s, Poly(0, P(-2, 6.4f), P(0, 11), P(2, 6.4f)), cx, cy, r, rot, Rgb(0xFF9F43), false, 1);
            Put(s, Poly(0, P(-3.4f, 0.6f), P(-7.4f, 6.8f), P(-3.4f, 5.6f)), cx, cy, r, rot, Rgb(0xE5233C), false, 1);
            Put(s, Poly(0, P(3.4f, 0.6f), P(7.4f, 6.8f), P(3.4f, 5.6f)), cx, cy, r, rot, Rgb(0xE5233C), false, 1);
            Put(s, Ell(-3.8f, -8.6f, 7.6f, 16), cx, cy, r, rot, Rgb(0xF4F4FF), false, 1);
            Put(s, Poly(0, P(-3.8f, -3.6f), P(0, -11), P(3.8f, -3.6f)), cx, cy, r, rot, Rgb(0xE5233C), false, 1);
            Put(s, Ell(-1.9f, -2.8f, 3.8f, 3.8f), cx, cy, r, rot, Rgb(0x4FA3FF), false, 1);
            break;
        case 'U':
            Put(s, Ell(-3.8f, -8, 7.6f, 8), cx, cy, r, rot, Rgb(0xA8E6FF), false, 1);
            Put(s, Ell(-10, -3, 20, 7), cx, cy, r, rot, Rgb(0xC8CED6), false, 1);
            Put(s, Ell(-6.8f, -0.2f, 2, 2), cx, cy, r, rot, Rgb(0xFFD23F), false, 1);
            Put(s, Ell(-1, 0.2f, 2, 2), cx, cy, r, rot, Rgb(0xFFD23F), false, 1);
            Put(s, Ell(4.8f, -0.2f, 2, 2), cx, cy, r, rot, Rgb(0xFFD23F), false, 1);
            break;
        case 'W':
            Put(s, RRect(-4.8f, 0, 9.6f, 8.6f, 4.2f), cx, cy, r, rot, null, false, 1);
            Put(s, Ell(-9, -2.4f, 3.8f, 5.4f), cx, cy, r, rot, null, false, 1);
            Put(s, Ell(-5, -7.2f, 3.8f, 5.8f), cx, cy, r, rot, null, false, 1);
            Put(s, Ell(1.2f, -7.2f, 3.8f, 5.8f), cx, cy, r, rot, null, false, 1);
            Put(s, Ell(5.2f, -2.4f, 3.8f, 5.4f), cx, cy, r, rot, null, false, 1);
            break;
        case 'Y':
            // Every piece of this item receives rot − 35, so the bar and its four end circles tilt
            // together and keep their alignment. The circles span x −9.4..−5.2 and 5.2..9.4,
            // overlapping the bar's ends at ±6.4.
            Put(s, RRect(-6.4f, -1.7f, 12.8f, 3.4f, 1.2f), cx, cy, r, rot - 35, Rgb(0xF2EBD9), false, 1);
            foreach (float[] c in new float[][] { new[] {-9.4f, -3.9f}, new[] {-9.4f, -0.3f}, new[] {5.2f, -3.9f}, new[] {5.2f, -0.3f} })
                Put(s, Turned(Ell(c[0], c[1], 4.2f, 4.2f), 0), cx, cy, r, rot - 35, Rgb(0xF2EBD9), false, 1);
            break;
        case 'I':
            Put(s, Poly(0,  P(5, 0), P(10.4f, -5), P(10.4f, 5)), cx, cy, r, rot, Rgb(0xFF8A3D), false, 1);
            Put(s, Poly(0,  P(-1.6f, -4), P(1.4f, -7.4f), P(3.4f, -3.8f)), cx, cy, r, rot, Rgb(0xFF8A3D), false, 1);
            Put(s, Ell(-8.4f, -4.6f, 14.4f, 9.2f), cx, cy, r, rot, Rgb(0xFFA55C), false, 1);
            Put(s, Ell(-6.2f, -1.9f, 2.4f, 2.4f), cx, cy, r, rot, null, true, 1);
            break;
        case 'E': {
            List<PointF> cap = new List<PointF> { P(0, 8) };
            // A fan from (0,8) along an arc of radius 13.5 about (0,8), from −160° to −20° in 10°
            // steps, which gives 15 arc points. The negative angles place the arc above the base;
            // at −90° the point is (0,−5.5).
            for (int a = -160; a <= -20; a += 10) cap.Add(P(13.5f * (float)Math.Cos(a * Math.PI / 180), 8 + 13.5f * (float)Math.Sin(a * Math.PI / 180)));
            Put(s, Poly(0, cap.ToArray()), cx, cy, r, rot, Rgb(0xF7B7C5), false, 1);
            // Three thin wedges from (0,7) out to radius 11, centred at −125°, −90° and −55°, each
            // 5.2° wide.
            foreach (int a in new[] { -125, -90, -55 }) {
                double a1 = (a - 2.6) * Math.PI / 180, a2 = (a + 2.6) * Math.PI / 180;
                Put(s, Poly(0, P(0, 7), P(11 * (float)Math.Cos(a1), 8 + 11 * (float)Math.Sin(a1)), P(11 * (float)Math.Cos(a2), 8 + 11 * (float)Math.Sin(a2))), cx, cy, r, rot, Rgb(0xD98BA0), false, 1);
            }
            Put(s, RRect(-2.8f, 6.6f, 5.6f, 3.6f, 1.2f), cx, cy, r, rot, Rgb(0xE8A0B2), false, 1);
            break; }
        case 'Q':
            Put(s, Poly(0, StarPts(0, 0.4f, 10.4f, 4.6f, 5)), cx, cy, r, rot, Rgb(0xF28C28), false, 1);
            // Dot angles are a·72 − 90 degrees, so the first dot points straight up and the rest
            // follow at 72° steps. They sit on radius 5.6 around (0,0.4), and subtracting 0.8
            // centres each 1.6-wide dot.
            for (int a = 0; a < 5; a++) {
                double ang = (a * 72 - 90) * Math.PI / 180;
                Put(s, Ell(5.6f * (float)Math.Cos(ang) - 0.8f, 0.4f + 5.6f * (float)Math.Sin(ang) - 0.8f, 1.6f, 1.6f), cx, cy, r, rot, Rgb(0xFFD7A8), false, 1);
            }
            break;
        case 'V':
            Put(s, Ell(-9.8f, -8.8f, 9.6f, 10.6f), cx, cy, r, rot, null, false, 1);
            Put(s, Ell(0.2f, -8.8f, 9.6f, 10.6f), cx, cy, r, rot, null, false, 1);
            Put(s, Ell(-7.6f, 0.4f, 7.2f, 8.2f), cx, cy, r, rot, null, false, 1);
            Put(s, Ell(0.4f, 0.4f, 7.2f, 8.2f), cx, cy, r, rot, null, false, 1);
            Put(s, Ell(-6.8f, -5.2f, 3, 3), cx, cy, r, rot, Rgb(0xFFF1B8), false, 1);
            Put(s, Ell(3.8f, -5.2f, 3, 3), cx, cy, r, rot, Rgb(0xFFF1B8), false, 1);
            Put(s, RRect(-1, -6.6f, 2, 14, 1), cx, cy, r, rot, ol, false, 1);
            break;
        case 'A':
            Put(s, Ell(-3.6f, -10, 5.2f, 7.2f), cx, cy, r, rot, Rgb(0xE6F4FF), false, 1);
            Put(s, Ell(0.6f, -10, 5.2f, 7.2f), cx, cy, r, rot, Rgb(0xE6F4FF), false, 1);
            Put(s, Poly(0, P(7, -1), P(10.6f, 0), P(7, 1)), cx, cy, r, rot, ol, false, 1);
            Put(s, Ell(-7.4f, -4.6f, 14.8f, 9.6f), cx, cy, r, rot, Rgb(0xFFC400), false, 1);
            Put(s, RRect(-2.8f, -4.4f, 2.2f, 9.2f, 0.4f), cx, cy, r, rot, null, true, 1);
            Put(s, RRect(1.6f, -4.2f, 2.2f, 8.8f, 0.4f), cx, cy, r, rot, null, true, 1);
            Put(s, Ell(-10.4f, -3.2f, 5.2f, 6.2f), cx, cy, r, rot, ol, false, 1);
            break;
        case 'K':
            for (int i = 0; i < 4; i++) {
                // Each pass fetches heart points at scale 0.62 and shifts them up by 4.4. Turning
                // by i·90 then sets the four offset hearts around the origin.
                PointF[] hp = HeartPts(0.62f);
                for (int k2 = 0; k2 < hp.Length; k2++) hp[k2] = P(hp[k2].X, hp[k2].Y - 4.4f);
                Put(s, Turned(Poly(0, hp), i * 90), cx, cy, r, rot, Rgb(0x3FB950), false, 1);
            }
            Put(s, Ell(-1.2f, -1.2f, 2.4f, 2.4f), cx, cy, r, rot, Rgb(0x7BE08A), false, 1);
            break;
        case 'D':
            Put(s, Ell(-9.2f, -9.2f, 18.4f, 18.4f), cx, cy, r, rot, Rgb(0xFFC83D), false, xs);
            {
                // The same Alternate-fill ring technique, here a band between diameters 13.6 and
                // 10.8, added after the 18.4 disk.
                GraphicsPath gp = new GraphicsPath(FillMode.Alternate);
                gp.AddEllipse(-6.8f, -6.8f, 13.6f, 13.6f); gp.AddEllipse(-5.4f, -5.4f, 10.8f, 10.8f);
                Put(s, gp, cx, cy, r, rot, Rgb(0xE0A100), false, xs);
            }
            Put(s, Poly(0, StarPts(0, 0.2f, 3.8f, 1.6f, 5)), cx, cy, r, rot, Rgb(0xE0A100), false, xs);
            break;
        case 'a':
            // Twelve triangular rays at 30° steps. Each base spans ±0.2 rad at radius 6.2 and each
            // tip reaches radius 10.4; the disk of radius 5.8 is added after them.
            for (int i = 0; i < 12; i++) {
                double a = i * Math.PI / 6, da = 0.2;
                Put(s, Poly(0, P(6.2f * (float)Math.Cos(a - da), 6.2f * (float)Math.Sin(a - da)), P(10.4f * (float)Math.Cos(a), 10.4f * (float)Math.Sin(a)), P(6.2f * (float)Math.Cos(a + da), 6.2f * (float)Math.Sin(a + da))), cx, cy, r, rot, Rgb(0xFFB000), false, 1);
            }
            Put(s, Ell(-5.8f, -5.8f, 11.6f, 11.6f), cx, cy, r, rot, Rgb(0xFFD23F), false, 1);
            break;
        case 'b':
            Put(s, RRect(-9.6f, 1.4f, 19.2f, 6.6f, 3.3f), cx, cy, r, rot, Rgb(0xF4F8FF), false, 1);
            Put(s, Ell(-7.6f, -3.4f, 8.2f, 8.2f), cx, cy, r, rot, Rgb(0xF4F8FF), false, 1);
            Put(s, Ell(-2.8f, -7.4f, 10, 10), cx, cy, r, rot, Rgb(0xF4F8FF), false, 1);
            Put(s, Ell(3.2f, -3, 7.2f, 7.2f), cx, cy, r, rot, Rgb(0xF4F8FF), false, 1);
            break;
        case 'c': {
            List<PointF> drop = new List<PointF> { P(0, -10) };
            // The tip (0,−10) comes first, then an arc of radius 6.6 about (0,3.2) from −30° to
            // 210° in 12° steps, 21 points. The arc passes the bottom at 90°, where y = 9.8.
            // Closing the polygon draws the edge from the 210° point back to the tip.
            for (int a = -30; a <= 210; a += 12) drop.Add(P(6.6f * (float)Math.Cos(a * Math.PI / 180), 3.2f + 6.6f * (float)Math.Sin(a * Math.PI / 180)));
            Put(s, Poly(0, drop.ToArray()), cx, cy, r, rot, Rgb(0x4DA6FF), false, 1);
            Put(s, Ell(-4.2f, 0.4f, 2.2f, 3.6f), cx, cy, r, rot, Rgb(0xB5DBFF), false, 1);
            break; }
        case 'd': {
            List<PointF> cup = new List<PointF>();
            // Canopy arc from 180° to 360° in 12° steps, 16 points, with x = 10·cos and y = 1 +
            // 9·sin. Because sin ≤ 0 over this range, the arc rises from y = 1 at the sides to y =
            // −8 at the top.
            for (int a = 180; a <= 360; a += 12) cup.Add(P(10f * (float)Math.Cos(a * Math.PI / 180), 1 + 9f * (float)Math.Sin(a * Math.PI / 180)));
            // The lower edge zigzags from x = 6.7 back to −6.7 between y = 3 and y = 1, and the
            // polygon closes to the first arc point (−10,1).
            cup.Add(P(6.7f, 3)); cup.Add(P(3.3f, 1)); cup.Add(P(0, 3)); cup.Add(P(-3.3f, 1)); cup.Add(P(-6.7f, 3));
            // The shaft and hook pieces are appended before the canopy, and the top tip after it.
            Put(s, RRect(-0.7f, 1, 1.4f, 8.4f, 0.6f), cx, cy, r, rot, Rgb(0x5A5A6A), false, 1);
            Put(s, RRect(-3.6f, 8.4f, 3.6f, 1.4f, 0.6f), cx, cy, r, rot, Rgb(0x5A5A6A), false, 1);
            Put(s, Poly(0, cup.ToArray()), cx, cy, r, rot, Rgb(0xE5233C), false, 1);
            Put(s, RRect(-0.5f, -11, 1, 2.4f, 0.4f), cx, cy, r, rot, Rgb(0x5A5A6A), false, 1);
            break; }
        case 'e': {
            // Phase in radians, advancing 30° per frame. The second wisp gets a phase 1.9 radians
            // ahead of the first.
            double wg = frame * 30.0 * Math.PI / 180;
            Put(s, Poly(0, Wisp(-2.2f, wg)), cx, cy, r, rot, Rgb(0xDDE6F0), false, 1);
            Put(s, Poly(0, Wisp(2.4f, wg + 1.9)), cx, cy, r, rot, Rgb(0xDDE6F0), false, 1);
            Put(s, Ell(-9.4f, 6.4f, 18.8f, 3.6f), cx, cy, r, rot, Rgb(0xF4F4FF), false, 1);
            GraphicsPath gh = new GraphicsPath(FillMode.Alternate);
            // The handle is another Alternate-fill ring, the band between a 6×7 ellipse and a
            // 3×3.6 ellipse, appended before the cup body.
            gh.AddEllipse(4.6f, -1, 6, 7); gh.AddEllipse(6.1f, 0.7f, 3, 3.6f);
            Put(s, gh, cx, cy, r, rot, Rgb(0xF4F4FF), false, 1);
            Put(s, RRect(-6.8f, -3, 13.6f, 10.4f, 3.4f), cx, cy, r, rot, Rgb(0xF4F4FF), false, 1);
            Put(s, Ell(-6.4f, -4, 12.8f, 3.8f), cx, cy, r, rot, Rgb(0x6F4E37), false, 1);
            break; }
        case 'f': {
            Put(s, Turned(Ell(-6.4f, -8.6f, 12.8f, 17.2f), 28), cx, cy, r, rot, Rgb(0x8B5E3C), false, 1);
            List<PointF> mb = new List<PointF>(), mb2 = new List<PointF>();
            // Steps t from −7 to 7 by 1.4. The value w = 1.1·sin(t·0.5) bends the strip sideways:
            // mb collects the left edge at w − 0.5 and mb2 the right edge at w + 0.5.
            for (float t = -7; t <= 7; t += 1.4f) { float w = 1.1f * (float)Math.Sin(t * 0.5); mb.Add(P(w - 0.5f, t)); mb2.Add(P(w + 0.5f, t)); }
            // Reversing the right edge before appending it makes one outline that goes down one
            // side and back up the other. Without the reversal, the closing edges would cross the
            // strip. The result is turned 28° to match the ellipse.
            mb2.Reverse(); mb.AddRange(mb2);
            Put(s, Turned(Poly(0, mb.ToArray()), 28), cx, cy, r, rot, ol, false, 1);
            break; }
        case 'g':
            Put(s, Ell(-10, -10, 20, 20), cx, cy, r, rot, Rgb(0x2A2A38), false, 1);
            // Two annular sectors 180° apart, starting at 200° and 20°, each 40° wide. The outer
            // arc at radius 8.8 runs forward in 8° steps (6 points) and the inner arc at radius
            // 4.8 runs back, closing a band.
            foreach (int a1 in new[] { 200, 20 }) {
                List<PointF> gd2 = new List<PointF>();
                for (int a = a1; a <= a1 + 40; a += 8) gd2.Add(P(8.8f * (float)Math.Cos(a * Math.PI / 180), 8.8f * (float)Math.Sin(a * Math.PI / 180)));
                for (int a = a1 + 40; a >= a1; a -= 8) gd2.Add(P(4.8f * (float)Math.Cos(a * Math.PI / 180), 4.8f * (float)Math.Sin(a * Math.PI / 180)));
                Put(s, Poly(0, gd2.ToArray()), cx, cy, r, rot, Rgb(0x585874), false, 1);
            }
            Put(s, Ell(-3.6f, -3.6f, 7.2f, 7.2f), cx, cy, r, rot, null, false, 1);
            Put(s, Ell(-0.9f, -0.9f, 1.8f, 1.8f), cx, cy, r, rot, null, true, 1);
            break;
        case 'h':
            Put(s, Poly(0, P(-2.9f, -8.2f), P(7.5f, -10.6f), P(7.5f, -7), P(-2.9f, -4.6f)), cx, cy, r, rot, null, false, 1);
            Put(s, RRect(-2.9f, -8.2f, 1.7f, 12.6f, 0.5f), cx, cy, r, rot, null, false, 1);
            Put(s, RRect(5.8f, -10.6f, 1.7f, 12.6f, 0.5f), cx, cy, r, rot, null, false, 1);
            Put(s, Turned(Ell(-8.6f, 2.2f, 6.6f, 5), -20), cx, cy, r, rot, null, false, 1);
            Put(s, Turned(Ell(0.4f, -0.2f, 6.6f, 5), -20), cx, cy, r, rot, null, false, 1);
            break;
        case 'j':
            Put(s, Ell(-9.4f, -9.4f, 18.8f, 18.8f), cx, cy, r, rot, Rgb(0xF4F4FF), false, 1);
            Put(s, RRect(-0.6f, -8.0f, 1.2f, 2.2f, 0.4f), cx, cy, r, rot, ol, false, 1);
            Put(s, RRect(-0.6f, 5.8f, 1.2f, 2.2f, 0.4f), cx, cy, r, rot, ol, false, 1);
            Put(s, RRect(5.8f, -0.6f, 2.2f, 1.2f, 0.4f), cx, cy, r, rot, ol, false, 1);
            Put(s, RRect(-8.0f, -0.6f, 2.2f, 1.2f, 0.4f), cx, cy, r, rot, ol, false, 1);
            // The short hand is fixed at 110°. The long red hand below turns frame·30°, one full
            // turn every 12 frames; for example, frame 3 gives 90°.
            Put(s, Turned(RRect(-0.9f, -4.6f, 1.8f, 5, 0.6f), 110), cx, cy, r, rot, ol, false, 1);
            Put(s, Turned(RRect(-0.6f, -7.2f, 1.2f, 8.0f, 0.5f), frame * 30f), cx, cy, r, rot, Rgb(0xE5233C), false, 1);
            Put(s, Ell(-1.3f, -1.3f, 2.6f, 2.6f), cx, cy, r, rot, ol, false, 1);
            break;
        case 'k':
            Put(s, Ell(-9.6f, -9.6f, 19.2f, 19.2f), cx, cy, r, rot, Rgb(0x3FB950), false, 1);
            Put(s, Poly(0, P(-5.8f, 0.4f), P(-3.8f, -1.6f), P(-1.2f, 1), P(4.6f, -5.2f), P(6.6f, -3.2f), P(-1.2f, 4.8f)), cx, cy, r, rot, Rgb(0xF4FFF4), false, 1);
            break;
        case 'l':
            // Every piece receives rot + 45, so the whole item is tilted as one unit.
            Put(s, Poly(0, P(-1.6f, 6.4f), P(-4.8f, 9.4f), P(-4.8f, 10.6f), P(-1.6f, 8.8f), P(1.6f, 8.8f), P(4.8f, 10.6f), P(4.8f, 9.4f), P(1.6f, 6.4f)), cx, cy, r, rot + 45, Rgb(0xF4F4FF), false, 1);
            Put(s, Poly(0, P(-1.6f, -1.6f), P(-9.8f, 4.4f), P(-9.8f, 6.4f), P(-1.6f, 3.2f), P(1.6f, 3.2f), P(9.8f, 6.4f), P(9.8f, 4.4f), P(1.6f, -1.6f)), cx, cy, r, rot + 45, Rgb(0xE6EDF7), false, 1);
            Put(s, RRect(-1.7f, -10.4f, 3.4f, 20.2f, 1.7f), cx, cy, r, rot + 45, Rgb(0xF4F4FF), false, 1);
            Put(s, Ell(-0.9f, -7.4f, 1.8f, 2.4f), cx, cy, r, rot + 45, Rgb(0x4FA3FF), false, 1);
            break;
        case 'm':
            Put(s, Ell(-9.8f, -9.8f, 19.6f, 19.6f), cx, cy, r, rot, Rgb(0xC9A227), false, 1);
            Put(s, Ell(-7.4f, -7.4f, 14.8f, 14.8f), cx, cy, r, rot, Rgb(0xF4F4FF), false, 1);
            {
                // Swing angle 38·sin(frame·30°), ranging over ±38° with a 12-frame period; frame 3
                // gives 38 and frame 9 gives −38. Both needle halves use the same angle, so they
                // stay in one straight line.
                float wb = 38f * (float)Math.Sin(frame * 30.0 * Math.PI / 180);
                Put(s, Turned(Poly(0, P(0, -6.6f), P(1.9f, 0), P(-1.9f, 0)), wb), cx, cy, r, rot, Rgb(0xE5233C), false, 1);
                Put(s, Turned(Poly(0, P(0, 6.6f), P(1.9f, 0), P(-1.9f, 0)), wb), cx, cy, r, rot, Rgb(0x5A5A6A), false, 1);
            }
            Put(s, Ell(-1, -1, 2, 2), cx, cy, r, rot, Rgb(0xC9A227), false, 1);
            break;
        case 'n':
            Put(s, Poly(3, P(-7.6f, -5.2f), P(7.6f, -5.2f), P(5, 3.8f), P(0, 10), P(-5, 3.8f)), cx, cy, r, rot, Rgb(0xE5233C), false, 1);
            // Each seed ellipse is 1.4×1.8 and is centred on its listed point by subtracting half
            // of each size.
            foreach (float[] d in new[] { new[] {-3.6f, -1.6f}, new[] {0.4f, -2.6f}, new[] {3.8f, -1.2f}, new[] {-1.6f, 2.6f}, new[] {2.0f, 3.2f}, new[] {0, 6.4f} })
                Put(s, Ell(d[0] - 0.7f, d[1] - 0.9f, 1.4f, 1.8f), cx, cy, r, rot, Rgb(0xFFE08A), false, 1);
            Put(s, Poly(0, StarPts(0, -5.4f, 5.2f, 1.9f, 5)), cx, cy, r, rot, Rgb(0x3FB950), false, 1);
            Put(s, RRect(-0.6f, -10.6f, 1.2f, 3.6f, 0.5f), cx, cy, r, rot, Rgb(0x3FB950), false, 1);
            break;
        case 'o':
            Put(s, Ell(-9.6f, -9.6f, 19.2f, 19.2f), cx, cy, r, rot, Rgb(0xFF9F1C), false, 1);
            Put(s, Ell(-7.8f, -7.8f, 15.6f, 15.6f), cx, cy, r, rot, Rgb(0xFFE0A3), false, 1);
            // Eight wedges at 45° steps. Each apex sits at radius 0.9 near the centre, and the
            // outer corners lie at radius 6.8, ±0.33 rad from the wedge direction.
            for (int i = 0; i < 8; i++) {
                double a = i * Math.PI / 4, da = 0.33;
                Put(s, Poly(0, P(0.9f * (float)Math.Cos(a), 0.9f * (float)Math.Sin(a)), P(6.8f * (float)Math.Cos(a - da), 6.8f * (float)Math.Sin(a - da)), P(6.8f * (float)Math.Cos(a + da), 6.8f * (float)Math.Sin(a + da))), cx, cy, r, rot, Rgb(0xFFB347), false, 1);
            }
            break;
        }
        // Assigns pw to every shape appended since start, including those produced inside the
        // loops. For an unrecognised character start equals s.Count, and the loop does nothing.
        for (int i = start; i < s.Count; i++) s[i].Pen = pw;
    }
}
