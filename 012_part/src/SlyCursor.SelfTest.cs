/*
 * Runs a self-check of the partial class: round trips through the .cur, .ani, .inf, .cfg and
 * xcursor readers and writers, then size filling, animation trimming, hotspot placement and every
 * drawing style, and finally a whole theme written to disk. Each check passes a condition and a
 * description to Expect, and the method reports from the shared fails list, so that list must be
 * reset before the first check. Some checks reuse earlier results: back feeds AddSizes, and riff
 * is enlarged by AddSizes before FitAni sees it. Temporary folders are deleted in finally blocks,
 * with any error ignored. MonoCur builds the hand-made 1-bit file for one check.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

static partial class SlyCursor {
  // -------------------------------------------------------------- round trips: test only

  static string SelfTest() {
    // Reset first so failures from an earlier run are not reported again; every Expect below
    // depends on this list existing.
    fails = new List<string>();

    // Two sizes with different hotspots, so the check can tell whether entries come back in order;
    // the second colour has alpha 0x80, which shows whether partial transparency survives the
    // round trip.
    var src = new List<Img>();
    src.Add(Solid(32, 32, unchecked((int)0xFF3366CC), 5, 7));
    src.Add(Solid(64, 64, unchecked((int)0x80FF0000), 10, 14));
    byte[] cur = WriteCur(src);
    // The file is parsed whole, from offset 0 over its full length.
    var back = ParseIco(cur, 0, cur.Length, 0, 0);
    Expect(back.Count == 2 && back[0].W == 32 && back[0].HotX == 5 && back[0].HotY == 7 && back[1].HotX == 10,
           "cur round trip: sizes and hotspots");
    // The check expects pixel 0 of the test image to come back clear and pixel 1 to carry the
    // solid colour, alpha included.
    Expect(back[0].Px[1] == unchecked((int)0xFF3366CC) && back[0].Px[0] == 0
           && back[1].Px[1] == unchecked((int)0x80FF0000),
           "cur round trip: pixels and alpha");

    // A stored picture gets the missing sizes, scaled from the nearest larger one.
    var theme = new Ptr();
    theme.Frames.Add(back);
    // The frame starts with 32 and 64; adding 48, 96 and 128 makes 5 sizes, and AddSizes is
    // expected to return the count it added, 3.
    Expect(AddSizes(theme) == 3 && theme.Frames[0].Count == 5, "the missing sizes 48, 96, 128 are made");
    var made = theme.Frames[0].Find(delegate(Img x) { return x.W == 96; });
    // No stored image is larger than 96, so the 64 image is scaled: hotspot (10, 14) times 96/64
    // gives (15, 21).
    Expect(made != null && made.HotX == 15 && made.HotY == 21,
           "a made size scales the hotspot of the nearest larger image");

    // 256 px does not fit in a .cur: it is stored as PNG.
    var big = new List<Img>();
    big.Add(Solid(256, 256, unchecked((int)0xFF00AA00), 100, 50));
    byte[] big2 = WriteCur(big);
    var b2 = ParseIco(big2, 0, big2.Length, 0, 0);
    // The hotspot and pixels must survive the PNG path as they do the bitmap path.
    Expect(b2.Count == 1 && b2[0].W == 256 && b2[0].HotX == 100 && b2[0].Px[1] == unchecked((int)0xFF00AA00),
           "256 px as PNG");

    var an = new Ptr();
    // Jif is the default step length, Rate gives one length per step, and Seq plays frames 0, 1,
    // 0, so three steps use two frames.
    an.Ani = true; an.Jif = 4; an.Rate = new int[] { 4, 8, 4 };
    an.Seq = new int[] { 0, 1, 0 };
    an.Frames.Add(new List<Img> { Solid(32, 32, unchecked((int)0xFF000000), 16, 16) });
    an.Frames.Add(new List<Img> { Solid(32, 32, unchecked((int)0xFFFFFFFF), 16, 16) });
    var riff = ParseAni(WriteAni(an));
    Expect(riff.Frames.Count == 2 && riff.Jif == 4 && riff.Seq != null && riff.Seq.Length == 3
           && riff.Rate[1] == 8 && riff.Frames[1][0].Px[1] == unchecked((int)0xFFFFFFFF)
           && riff.Frames[0][0].HotX == 16, "ani round trip");

    // Windows refuses an animated cursor with more than 4 sizes and then shows
    // nothing at all, so a frame that already has 4 is not given a fifth.
    // A small animated pointer gets no extra sizes either.
    var anBig = new Ptr();
    anBig.Ani = true;
    anBig.Frames.Add(new List<Img> { Solid(128, 128, unchecked((int)0xFFFFFFFF), 64, 64) });
    anBig.Frames.Add(new List<Img> { Solid(128, 128, unchecked((int)0xFFFFFFFF), 64, 64) });
    AddSizes(anBig);
    // riff is changed in place here and is reused by the FitAni check further down.
    AddSizes(riff);
    Expect(anBig.Frames[0].Count == 4 && anBig.Frames[0][0].W == 32 && anBig.Frames[0][3].W == 128
           && riff.Frames[0].Count == 1,
           "an animated frame keeps 4 sizes (Windows refuses 5); a small animated pointer is not enlarged");

    // A 1-bit pointer: a two-entry palette and a mask. Bit set is the screen's.
    byte[] mono = MonoCur();
    var mp = ParseIco(mono, 0, mono.Length, 0, 0);
    // Px is read top row first: Px[0] is the top-left pixel whose colour bit picks white, and
    // Px[992] = 31 × 32 is the bottom-left pixel, whose mask bit makes it clear.
    Expect(mp.Count == 1 && mp[0].W == 32 && mp[0].Px[0] == unchecked((int)0xFFFFFFFF) && mp[0].Px[992] == 0,
           "1-bit pointer: palette and mask");

    // Cut files are refused with an error, never with a crash.
    byte[] whole = WriteAni(an);
    // One cut inside the headers, one early in the chunks and one just short of the end.
    int[] cuts = { 20, 60, whole.Length - 9 };
    foreach (int n in cuts) {
      bool ok = false;
      // Both catch clauses set ok, so any exception counts as a refusal; the check only fails when
      // ParseAni returns normally on a cut file.
      try { byte[] part = new byte[n]; Array.Copy(whole, part, n); ParseAni(part); }
      catch (InvalidDataException) { ok = true; }
      catch (Exception) { ok = true; }
      Expect(ok, "a cut .ani (" + n + " bytes) is refused");
    }
    byte[] few = (byte[])whole.Clone();
    // Offset 24 is the frame count of the anih header when it follows the RIFF header: 12 bytes of
    // RIFF header, 8 of chunk header and 4 of header size.
    BitConverter.GetBytes(10000).CopyTo(few, 24);
    bool thrown = false;
    try { ParseAni(few); } catch (InvalidDataException) { thrown = true; }
    Expect(thrown, "10,000 frames are refused");
    byte[] huge = WriteCur(src);
    // Offset 42 is the width in the first image's bitmap header: 6 bytes of file header, 2 × 16 of
    // directory entries, then 4 bytes of header size.
    BitConverter.GetBytes(4000).CopyTo(huge, 42);
    bool raised = false;
    try { ParseIco(huge, 0, huge.Length, 0, 0); } catch (InvalidDataException) { raised = true; }
    Expect(raised, "a 4000 px image is refused");
    byte[] past = WriteCur(src);
    // Offset 14 is the byte count of the first directory entry (6 + 8), so the image claims to run
    // far past the end of the file.
    BitConverter.GetBytes(999999).CopyTo(past, 14);
    bool reached = false;
    try { ParseIco(past, 0, past.Length, 0, 0); } catch (InvalidDataException) { reached = true; }
    Expect(reached, "an image past the end is refused");

    // Who each file is for.
    Expect(GuessRole("Bibata_pointer.cur") == "Arrow"
           && GuessRole("08. Text Select.cur") == "IBeam"
           && GuessRole("busy.ani") == "Wait"
           && GuessRole("working.ani") == "AppStarting"
           && GuessRole("Diagonal Resize 2.cur") == "SizeNESW"
           && GuessRole("link_32.cur") == "Hand"
           && GuessRole("readme.cur") == "",
           "file names to roles");

    // clickgen's .inf: named lines, and only the lines for roles.
    var infA = ParseInf(
      "[Wreg]\r\n" +
      "HKCU,\"Control Panel\\Cursors\",Arrow,0x00020000,\"%10%\\%CUR_DIR%\\%pointer%\"\r\n" +
      "HKCU,\"Control Panel\\Cursors\",Zoom-in,0x00020000,\"%10%\\%CUR_DIR%\\%zoom%\"\r\n" +
      "HKCU,\"Control Panel\\Cursors\",Hand,0x00020000,\"%10%\\%CUR_DIR%\\%link%\"\r\n" +
      "[Strings]\r\n" +
      "CUR_DIR = \"Cursors\\Night\"\r\nSCHEME_NAME = \"Night\"\r\n" +
      "pointer = \"Pointer.cur\"\r\nlink = \"Link.cur\"\r\nzoom = \"zoom.cur\"\r\n",
      out string scheme);
    // Arrow and Hand come out through the %pointer% and %link% names in [Strings]; Zoom-in is not
    // a role and is dropped, even though its name resolves.
    Expect(infA.Count == 2 && infA["Arrow"] == "Pointer.cur" && infA["Hand"] == "Link.cur"
           && scheme == "Night",
           "clickgen .inf: named lines, unknown roles left out");

    // Classic's .inf: the scheme line follows the role order.
    var infB = ParseInf(
      "[Scheme.Reg]\r\n" +
      "HKCU,\"Control Panel\\Cursors\\Schemes\",\"%SCHEME_NAME%\",,\"%10%\\%CUR_DIR%\\%a%,%10%\\%CUR_DIR%\\%h%,,%10%\\%CUR_DIR%\\%w%\"\r\n" +
      "[Strings]\r\nCUR_DIR=\"Cursors\\Old\"\r\nSCHEME_NAME=\"Old Days\"\r\n" +
      "a=\"normal.cur\"\r\nh=\"help.cur\"\r\nw=\"busy.ani\"\r\n", out string schemeB);
    // The scheme line maps by position: first Arrow, second Help, third AppStarting, fourth Wait.
    // The third entry is empty, so AppStarting is left out instead of being mapped to an empty
    // name.
    Expect(infB.Count == 3 && infB["Arrow"] == "normal.cur" && infB["Help"] == "help.cur"
           && infB["Wait"] == "busy.ani" && !infB.ContainsKey("AppStarting") && schemeB == "Old Days",
           "classic .inf: the scheme line by position");

    // A long animation is trimmed to the budget a busy pointer can be given.
    var heavy = new Ptr();
    // 60 frames at 2 jiffies each is 120 jiffies, or 2 seconds at 60 jiffies a second.
    heavy.Ani = true; heavy.Jif = 2;
    for (int i = 0; i < 60; i++) heavy.Frames.Add(new List<Img> {
        Solid(32, 32, unchecked((int)0xFFFFFFFF), 16, 16), Solid(64, 64, unchecked((int)0xFFFFFFFF), 32, 32),
        Solid(96, 96, unchecked((int)0xFFFFFFFF), 48, 48), Solid(128, 128, unchecked((int)0xFFFFFFFF), 64, 64) });
    // FitAni returns a non-empty description when it changed the animation and the empty string
    // when it left it alone.
    string fitted = FitAni(heavy);
    int total = 0; foreach (int d in heavy.Rate) total += d;
    // Halving the frames keeps the same length only if the rates are rescaled, so the check sums
    // Rate and expects MaxFrames; one of the four sizes is also expected to go.
    Expect(fitted != "" && heavy.Frames.Count == 30 && total == MaxFrames && heavy.Frames[0].Count == 3,
           "a 60-frame animation of 4 sizes fits the budget: half the frames, the same 2 seconds (" + fitted + ")");
    Expect(FitAni(riff) == "", "a light animation is left alone");

    // The hotspot is made from the shape, never placed on a clear spot.
    Img shape = new Img();
    // The shape fills rows 4 to 15, and row y runs from x = 6 up to x = 17 − (y − 4)/2. Row 4 ends
    // at 17 and row 15 at 12, so the box is x 6..17 and y 4..15.
    shape.W = 20; shape.H = 20; shape.Px = new int[20 * 20];
    for (int y = 4; y < 16; y++)
      for (int x = 6; x < 18 - (y - 4) / 2; x++) shape.Px[y * 20 + x] = unchecked((int)0xFFFFFFFF);
    Anchor(shape, "tl");
    bool tl = (shape.HotX == 6 && shape.HotY == 4);
    Anchor(shape, "center");
    // The centre of that box is ((6 + 17)/2, (4 + 15)/2) = (11, 9) in integer division; "top"
    // keeps that x and takes the top row.
    bool center = (shape.HotX == 11 && shape.HotY == 9);
    Anchor(shape, "bl");
    bool bl = (shape.HotX == 6 && shape.HotY == 15);
    Anchor(shape, "top");
    bool top = (shape.HotX == 11 && shape.HotY == 4);
    Expect(tl && center && bl && top, "hotspots from the shape: tl, center, bl, top");

    // A square with its hotspot in the middle keeps the same width and the same hotspot under a
    // quarter turn.
    Img turned = Rotate(Solid(32, 32, unchecked((int)0xFFFFFFFF), 16, 16), 90);
    Expect(turned.W == 32 && turned.HotX == 16, "a picture turned keeps its size and hotspot");

    // A pixel counts as solid when its alpha is above 200 of 255; the shift is done on uint so the
    // sign bit of the ARGB value does not spread.
    Predicate<int> solid = delegate(int c) { return ((int)((uint)c >> 24)) > 200; };

    // Every style draws a pointer: a fill, an outline, a hotspot, over the list.
    foreach (string name in new string[] {
      "neon", "sticker", "aurora", "glass", "pixel", "chrome", "pop", "facet" }) {
      // The colour argument is null here, so each style's own default colour is used; the last
      // argument is the animation step, which is 0 for still pictures.
      Img arrow = DrawRole("Arrow", MakeLook(name, null), 128, 0);
      int n = 0;
      foreach (int c in arrow.Px) if (solid(c)) n++;
      Expect(n > 1500 && arrow.HotX <= 8 && arrow.HotY <= 8,
             name + ": a 128 px arrow is drawn with its hotspot at the tip (" + n + " solid pixels)");
    }
    // Neon keeps the body dark, whatever colour is picked.
    Img neon = DrawRole("Arrow", MakeLook("neon", "#00E5FF"), 128, 0);
    // Row 40, column 20 of the 128 px arrow is expected to lie inside the body, not on the glow.
    int body = neon.Px[40 * 128 + 20];
    Expect(((body >> 16) & 255) < 60 && ((body >> 8) & 255) < 60 && (body & 255) < 80, "neon: the body is dark");
    // A gradient has two stops: the colour changes across the pointer.
    Img gr = DrawRole("Arrow", MakeLook("aurora", "#FF2BD6,#2D7DFF"), 128, 0);
    // Both samples sit in column 14, in rows 24 and 76, so they differ only by height along the
    // gradient.
    int upper = gr.Px[24 * 128 + 14];
    int lower = gr.Px[76 * 128 + 14];
    Expect(Math.Abs(((upper >> 16) & 255) - ((lower >> 16) & 255)) + Math.Abs((upper & 255) - (lower & 255)) > 30,
           "aurora: the colour changes across the pointer");
    // Glass: lighter at the top than at the bottom.
    Img gl = DrawRole("Arrow", MakeLook("glass", "#2D7DFF"), 128, 0);
    int glTop = gl.Px[28 * 128 + 14], glBot = gl.Px[76 * 128 + 14];
    Expect(((glTop >> 16) & 255) + ((glTop >> 8) & 255) > ((glBot >> 16) & 255) + ((glBot >> 8) & 255) + 30,
           "glass: lighter above than below");
    // Aurora makes its second colour from one; a sticker gets a white border.
    bool keptSecond = MakeLook("aurora", "#FF2BD6").Fill2.ToArgb() != MakeLook("aurora", "#FF2BD6").Fill.ToArgb();
    // The colour is given here without '#', so MakeLook is expected to accept both forms.
    bool added = keptSecond && MakeLook("sticker", "FF8C00").Line.ToArgb() == Color.White.ToArgb();
    Expect(added, "styles: aurora makes its second colour, a sticker has a white border");

    // Left-handed: the arrow is mirrored and its click point follows it; the
    // resize pointers are left as they are.
    Look rh = MakeLook("classic", "FFFFFF"), lh = MakeLook("classic", "FFFFFF");
    lh.Mirror = true;
    Img a1 = DrawRole("Arrow", rh, 64, 0), a2 = DrawRole("Arrow", lh, 64, 0);
    // Mirroring maps x to 63 − x on a 64 px picture: the hotspot x is reflected, and pixel (10,
    // 20) of the right-handed arrow appears at (63 − 10, 20) = (53, 20).
    bool flipped = a2.HotX == 63 - a1.HotX && a2.HotY == a1.HotY && a2.Px[20 * 64 + 53] == a1.Px[20 * 64 + 10];
    Expect(flipped, "left-handed: the arrow is mirrored with its click point");
    // One pixel of the vertical resize pointer is compared with and without Mirror.
    bool restIgnored = DrawRole("SizeNS", lh, 64, 0).Px[32 * 64 + 20] == DrawRole("SizeNS", rh, 64, 0).Px[32 * 64 + 20];
    Expect(restIgnored, "left-handed: the resize pointers are left alone");

    // The free styles: one per listed role, not the classic pointer, and the
    // busy pointer turns.
    foreach (string name in new string[] { "paper", "holo", "blueprint", "puffy", "halftone" }) {
      Look lk = MakeLook(name, null), rh2 = MakeLook("classic", "FFFFFF");
      // The style name must survive MakeLook and be listed in Styles.
      Expect(lk.Style == name && Array.IndexOf(Styles, name) >= 0, "style " + name + ": known");
      foreach (string role in new string[] { "Arrow", "Hand", "IBeam", "No", "Wait" }) {
        Img d1 = DrawRole(role, lk, 64, 0), d2 = DrawRole(role, rh2, 64, 0);
        int solid2 = 0, diff = 0;
        for (int i = 0; i < d1.Px.Length; i++) {
          if (((uint)d1.Px[i] >> 24) > 200) solid2++;
          if (d1.Px[i] != d2.Px[i]) diff++;
        }
        // A style passes only if it has enough solid pixels and differs from the classic drawing
        // in more than 150 of the 4096 pixels.
        Expect(solid2 > MaxFrames && diff > 150,
          "style " + name + " " + role + ": drawn and not the classic one (" + solid2 + " solid, " + diff + " differ)");
      }
      // The last argument is the animation step; steps 0 and 4 of the busy pointer must differ in
      // more than 40 pixels.
      Img busy1 = DrawRole("Wait", lk, 64, 0), busy2 = DrawRole("Wait", lk, 64, 4);
      int movedB = 0;
      for (int i = 0; i < busy1.Px.Length; i++) if (busy1.Px[i] != busy2.Px[i]) movedB++;
      Expect(movedB > 40, "style " + name + ": the busy pointer turns (" + movedB + ")");
    }
    // Every busy kind is drawn and moves, and each one other than the ring differs from it.
    foreach (string kind in BusyKinds) foreach (string style in new string[] { "classic", "neon", "pixel" }) {
      Look lk = MakeLook(style, "00B7C3"); lk.Busy = kind;
      Img w1 = DrawRole("Wait", lk, 64, 0), w4 = DrawRole("Wait", lk, 64, 3), w7 = DrawRole("Wait", lk, 64, 6);
      // AppStarting is checked as well: its busy part, in the corner, must move between steps 0
      // and 3.
      Img s1 = DrawRole("AppStarting", lk, 64, 0), s4 = DrawRole("AppStarting", lk, 64, 3);
      int d36 = 0, d69 = 0, dia = 0, solid3 = 0;
      for (int i = 0; i < w1.Px.Length; i++) {
        if (w1.Px[i] != w4.Px[i]) d36++;
        if (w1.Px[i] != w7.Px[i]) d69++;
        if (s1.Px[i] != s4.Px[i]) dia++;
        if (((uint)w1.Px[i] >> 24) > 200) solid3++;
      }
      Expect(solid3 > 200 && d36 > 30 && d69 > 30 && dia > 6,
        "busy " + kind + " (" + style + "): drawn and moving (" + solid3 + " solid, " + d36 + " / " + d69 + " differ, corner " + dia + ")");
      if (kind != "ring") {
        // This Look has no Busy set, so the check treats it as drawing the ring.
        Img ring = DrawRole("Wait", MakeLook(style, "00B7C3"), 64, 0);
        int diffR = 0;
        for (int i = 0; i < w1.Px.Length; i++) if (w1.Px[i] != ring.Px[i]) diffR++;
        Expect(diffR > 200, "busy " + kind + " (" + style + "): not the ring (" + diffR + " pixels differ)");
      }
    }
    // A theme's busy pointer and picture roles.
    foreach (string[] th in Themes) {
      Look lk = MakeLook("sticker", "FF7A00");
      lk.Theme = th[0];
      Img w1 = DrawRole("Wait", lk, 64, 0), w2 = DrawRole("Wait", lk, 64, 3);
      int diff = 0, solid4 = 0;
      for (int i = 0; i < w1.Px.Length; i++) {
        if (w1.Px[i] != w2.Px[i]) diff++;
        if (((uint)w1.Px[i] >> 24) > 200) solid4++;
      }
      Expect(solid4 > 300 && diff > 40,
        "theme " + th[0] + ": the busy pointer is drawn and moves (" + solid4 + " solid, " + diff + " differ)");
      // Pin is drawn with and without the theme, so a themed Pin must really replace the style's
      // own picture.
      Img p1 = DrawRole("Pin", lk, 64, 0), p2 = DrawRole("Pin", MakeLook("sticker", "FF7A00"), 64, 0);
      int dp = 0;
      for (int i = 0; i < p1.Px.Length; i++) if (p1.Px[i] != p2.Px[i]) dp++;
      Expect(dp > 150, "theme " + th[0] + ": Pin is the theme's picture (" + dp + " pixels differ)");
    }
    // Pixel art stays blocky: no smoothing, made at every size.
    Img px = DrawRole("Arrow", MakeLook("pixel", "FFFFFF"), 128, 0);
    var tones = new List<int>();
    // Counting distinct alpha values shows whether edges were smoothed; hard edges give only a few
    // values.
    foreach (int c in px.Px) { int a = (int)((uint)c >> 24); if (!tones.Contains(a)) tones.Add(a); }
    // (24, 32) and (25, 33) fall in the same 8 px block, columns 24..31 and rows 32..39, so they
    // must be equal.
    Expect(px.Px[33 * 128 + 25] == px.Px[32 * 128 + 24] && tones.Count <= 3,
           "pixel: blocks of 8 with no smoothing (" + tones.Count + " alpha values)");
    // 48 is not a multiple of 8, yet the style must still give a picture of exactly that size.
    Expect(DrawRole("Arrow", MakeLook("pixel", "FFFFFF"), 48, 0).W == 48, "pixel: every Windows size is made");
    // Chrome is lighter at the top.
    Img ch = DrawRole("Arrow", MakeLook("chrome", "#C8CED6"), 128, 0);
    int chTop = ch.Px[24 * 128 + 14], chMid = ch.Px[62 * 128 + 14];
    Expect(((chTop >> 16) & 255) + ((chTop >> 8) & 255) > ((chMid >> 16) & 255) + ((chMid >> 8) & 255) + 60,
           "chrome: a bright top and a darker middle");
    // Pop: the second colour is the shadow, pushed to the lower right.
    Look pop = MakeLook("pop", "#FFD60A,#FF2BD6");
    // #FF2BD6 has red 0xFF = 255 and green 0x2B = 43, so the shadow colour is taken from the
    // second colour as given.
    Expect(pop.ShadowCol.R == 255 && pop.ShadowCol.G == 43 && pop.ShadowX > 2f, "pop: the second colour is the shadow");
    // Facet: a lit half and a shaded half across the pointer.
    Img fac = DrawRole("Arrow", MakeLook("facet", "#2D7DFF"), 128, 0);
    int lit = fac.Px[40 * 128 + 14], shad = fac.Px[68 * 128 + 32];
    Expect(Math.Abs((lit & 255) - (shad & 255)) + Math.Abs(((lit >> 8) & 255) - ((shad >> 8) & 255)) > 40,
           "facet: a lit and a shaded half");

    // An xcursorgen configuration file (.cfg), including the frame a size can have.
    string dir = Path.Combine(Path.GetTempPath(), "slycur_cfg_" + Guid.NewGuid().ToString("N").Substring(0, 6));
    Directory.CreateDirectory(dir);
    try {
      foreach (int sz in new int[] { 32, 64 }) {
        // Each PNG is saved and the Bitmap is disposed in finally, so no file stays locked before
        // the folder is deleted.
        Bitmap bm = ToBitmap(Solid(sz, sz, unchecked((int)0xFFFFFFFF), 0, 0));
        try {
          bm.Save(Path.Combine(dir, "a-" + sz + ".png"), ImageFormat.Png);
          bm.Save(Path.Combine(dir, "b-" + sz + ".png"), ImageFormat.Png);
        } finally { if (bm != null) bm.Dispose(); }
      }
      // Each line gives the nominal size, hotspot x and y, picture and delay in ms. The two 48
      // lines make two frames, and their delays of 100 and 50 ms become 6 and 3 jiffies.
      File.WriteAllText(Path.Combine(dir, "w.cfg"),
        "# test\n24 3 4 a-32.png 100\n48 6 8 a-64.png 100\n48 7 9 b-64.png 50\n");
      var cfg = ParseCfg(Path.Combine(dir, "w.cfg"));
      // Frames[0][1].W is 64, the pixel width of the picture, not the nominal 48. The second frame
      // is expected to hold two sizes, though only its 48 line is given.
      Expect(cfg.Frames.Count == 2 && cfg.Frames[0].Count == 2 && cfg.Frames[0][1].W == 64
             && cfg.Frames[0][1].HotX == 6 && cfg.Frames[1][1].HotY == 9 && cfg.Ani && cfg.Rate[0] == 6 && cfg.Rate[1] == 3,
             "an xcursorgen .cfg: sizes, frames, hotspots, delays");
      // A picture path that climbs out of the .cfg's folder with .. must raise
      // InvalidDataException, not be read.
      File.WriteAllText(Path.Combine(dir, "bad.cfg"), "24 3 4 ..\\a-32.png\n");
      bool escaped = false;
      try { ParseCfg(Path.Combine(dir, "bad.cfg")); }
      catch (InvalidDataException) { escaped = true; }
      Expect(escaped, "a .cfg naming a picture outside its folder is refused");
    } finally { try { Directory.Delete(dir, true); } catch { } }

    // An xcursor file: 3 frames of 2 sizes, 50 ms each, the colour premultiplied by alpha.
    Ptr xc = ParseXcursor(TestXcur(new int[] { 24, 48 }, 3, 0x80402010u, 50));
    // 50 ms at 60 jiffies a second is 3 jiffies, and with every delay equal the check expects no
    // per-step Rate array.
    Expect(xc.Frames.Count == 3 && xc.Frames[0].Count == 2 && xc.Frames[0][1].W == 48
           && xc.Frames[0][1].HotX == 12 && xc.Frames[0][1].HotY == 24 && xc.Jif == 3 && xc.Rate == null,
           "xcursor: 3 frames of 2 sizes, hotspot, 50 ms = 3 jiffies");
    Expect((xc.Frames[0][0].Px[0] >> 16 & 255) == 128 && (xc.Frames[0][0].Px[0] >> 24 & 255) == 128,
           "xcursor: the premultiplied colour is taken back");
    Expect(XRole("left_ptr") == "Arrow" && XRole("xterm") == "IBeam" && XRole("watch") == "Wait"
           && XRole("left_ptr_watch") == "AppStarting" && XRole("bd_double_arrow") == "SizeNWSE"
           && XRole("fd_double_arrow") == "SizeNESW" && XRole("hand2") == "Hand" && XRole("zoom-in") == "",
           "xcursor: names to roles");
    // A path counts only if it sits in a cursors folder, has no extension and names a known role;
    // zoom-in fails because XRole gives it no role.
    Expect(IsXcurPath("Theme/cursors/left_ptr") && !IsXcurPath("Theme/cursors/zoom-in")
           && !IsXcurPath("Theme/left_ptr") && !IsXcurPath("Theme/cursors/left_ptr.png"),
           "xcursor: paths");
    byte[] xcs = TestXcur(new int[] { 32 }, 1, 0xFF000000u, 0);
    // Offset 44 is the width of the only image: 16 bytes of file header, 12 of one table entry,
    // then 16 of chunk header, size, type, nominal size and version.
    BitConverter.GetBytes(4000).CopyTo(xcs, 44);
    bool refused = false;
    try { ParseXcursor(xcs); } catch (InvalidDataException) { refused = true; }
    Expect(refused, "xcursor: a 4000 px image is refused");

    // A whole theme made into a folder, ready to load.
    string outDir = Path.Combine(Path.GetTempPath(), "slycursor_test_" + Guid.NewGuid().ToString("N").Substring(0, 8));
    try {
      // Make returns a JSON string, so success is read from its prefix, not from an exception.
      string res = Make("contrast", "yellow", "Test", outDir, null, false, null);
      Expect(res.StartsWith("{\"ok\":true") && Directory.GetFiles(outDir, "*.cur").Length == 15
             && Directory.GetFiles(outDir, "*.ani").Length == 2 && File.Exists(Path.Combine(outDir, "preview.png")),
             "make: 15 .cur, 2 .ani and a preview");
      byte[] busyAni = File.ReadAllBytes(Path.Combine(outDir, "Wait.ani"));
      Ptr an2 = ParseAni(busyAni);
      // The busy pointer written by Make must read back as 12 frames, each with 4 sizes, which
      // stays within the 4-size limit noted above.
      Expect(an2.Frames.Count == 12 && an2.Frames[0].Count == 4,
             "make: the busy pointer turns in 12 frames of 4 sizes");
      List<Img> arrow = ParseIco(File.ReadAllBytes(Path.Combine(outDir, "Arrow.cur")), 0,
        (int)new FileInfo(Path.Combine(outDir, "Arrow.cur")).Length, 0, 0);
      Img a64 = arrow.Find(delegate(Img x) { return x.W == 64; });
      Expect(arrow.Count == 5 && a64 != null && a64.HotX <= 4 && a64.HotY <= 4, "make: the arrow in 5 sizes, its hotspot at the tip");
      // Contrast: an outline that goes with the colour, so it still shows.
      Look cl = MakeLook("classic", "black"), cw = MakeLook("classic", "white"), cr = MakeLook("rounded", "#2D7DFF");
      // A black fill needs a light outline and a white one a dark outline; the rounded check
      // confirms that #2D7DFF keeps blue at 0xFF = 255.
      Expect(cl.Line.R > 200 && cw.Line.R < 50 && cr.Fill.B == 255,
             "make: the outline is the opposite tone");
    } finally { try { Directory.Delete(outDir, true); } catch { } }

    // Success is decided only by whether any failure was recorded; the failure descriptions are
    // turned into a JSON array by Arr.
    if (fails.Count > 0) return "{\"ok\":false,\"failed\":" + Arr(fails) + "}";
    return "{\"ok\":true,\"checks\":\"all\"}";
  }

  // A 32x32 single size file, monochrome, with an AND mask.
  static byte[] MonoCur() {
    int w = 32, h = 32;
    int xorRow = w / 8, andRow = w / 8;            // one byte per 8 pixels
    // The image is a 40-byte bitmap header, two 4-byte palette entries and 32 rows of colour bits
    // plus 32 rows of mask bits: 40 + 8 + 32 × 8 = 304 bytes.
    int size = 40 + 8 + h * (xorRow + andRow);
    var m = new MemoryStream();
    var wr = new BinaryWriter(m);
    // The file header has reserved 0, type 2 (cursor) and one entry.
    wr.Write((ushort)0); wr.Write((ushort)2); wr.Write((ushort)1);
    // A width and height of 32 and two palette colours.
    wr.Write((byte)32); wr.Write((byte)32); wr.Write((byte)2); wr.Write((byte)0);
    // Hotspot (0, 0), then the image size and its offset, 22 = 6 header bytes + one 16-byte entry.
    wr.Write((ushort)0); wr.Write((ushort)0); wr.Write(size); wr.Write(22);
    // The height is 64 because a cursor bitmap counts the colour rows and the mask rows together;
    // 1 plane, 1 bit per pixel.
    wr.Write(40); wr.Write(32); wr.Write(64); wr.Write((ushort)1); wr.Write((ushort)1);
    // No compression, and the remaining header fields are left at 0.
    wr.Write(0); wr.Write(0); wr.Write(0); wr.Write(0); wr.Write(0); wr.Write(0);
    wr.Write(0); wr.Write(0x00FFFFFF);             // palette: black, then white
    byte[] xor = new byte[xorRow * h];
    xor[(h - 1) * xorRow] = 0x80;                  // rows run bottom up: the top left pixel is white
    wr.Write(xor);
    byte[] and = new byte[andRow * h];
    for (int i = 0; i < andRow; i++) and[i] = 0xFF;   // the bottom row shows the screen
    // Flush before ToArray so everything the BinaryWriter wrote is in the stream.
    wr.Write(and); wr.Flush();
    return m.ToArray();
  }
}
