/*
 * Holds the fixed lookup tables and plain data classes of the cursor code: role names and their
 * alias words, window sizes, style, theme and busy-animation names, per-role X cursor names, and
 * holders for images, pointers, looks, shapes and rotations. The arrays are static readonly, which
 * fixes only the references, so their elements can still be changed at run time.
 */
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;

static partial class SlyCursor {
  /// <summary>
  /// Seventeen role names, in the same order as the rows of RoleWords and, for the first fifteen
  /// roles, the rows of XNames.
  /// </summary>
  public static readonly string[] Roles = {
    "Arrow","Help","AppStarting","Wait","Crosshair","IBeam","NWPen","No",
    "SizeNS","SizeWE","SizeNWSE","SizeNESW","SizeAll","UpArrow","Hand","Pin","Person"
  };
  /// <summary>
  /// Five sizes in ascending order, each a multiple of 16.
  /// </summary>
  public static readonly int[] WinSizes = { 32, 48, 64, 96, 128 };
  /// <summary>
  /// Each row starts with the exact role name from Roles at the same index, followed by lowercase
  /// alternative words for that role.
  /// </summary>
  static readonly string[][] RoleWords = {
    new[]{"Arrow","arrow","pointer","normal","normalselect","default","leftptr","select","cursor"},
    new[]{"Help","help","helpsel","helpselect","question","questionarrow"},
    new[]{"AppStarting","appstarting","working","work","background","workinginbackground","progress","starting","halfbusy"},
    new[]{"Wait","wait","busy","loading","watch"},
    new[]{"Crosshair","crosshair","cross","precision","precisionselect","precisionhair"},
    new[]{"IBeam","ibeam","text","beam","textselect","xterm"},
    new[]{"NWPen","nwpen","pen","handwriting"},
    new[]{"No","no","unavailable","unavail","notallowed","forbidden","noentry"},
    new[]{"SizeNS","sizens","vert","vertical","ns","verticalresize","nsresize","sizever"},
    new[]{"SizeWE","sizewe","horz","horizontal","ew","we","horizontalresize","ewresize","sizehor"},
    new[]{"SizeNWSE","sizenwse","dgn1","diagonal1","nwse","diagonalresize1","nwseresize","sizefdiag"},
    new[]{"SizeNESW","sizenesw","dgn2","diagonal2","nesw","diagonalresize2","neswresize","sizebdiag"},
    new[]{"SizeAll","sizeall","move","all","fleur","allscroll"},
    new[]{"UpArrow","uparrow","up","alternate","alternateselect","alt","centerptr"},
    new[]{"Hand","hand","link","linkselect","pointinghand","hand2"},
    new[]{"Pin","pin","location","locationselect"},
    new[]{"Person","person","personselect"}
  };
  /// <summary>
  /// Sixteen style names; the first, "classic", is also the default of Look.Style.
  /// </summary>
  public static readonly string[] Styles = {
    "classic","rounded","contrast","neon","sticker","aurora","glass","pixel","chrome","pop","facet","paper","holo","blueprint","puffy","halftone"
  };
  /// <summary>
  /// Each row holds five strings: the theme name first, then four short entries of one to three
  /// characters.
  /// </summary>
  public static readonly string[][] Themes = {
    new[]{"pumpkin","P","o","P","G"},
    new[]{"bat","B","o","B","G"},
    new[]{"ghost","G","o","G","B"},
    new[]{"skull","S","o","S","G"},
    new[]{"sugarskull","C","o","C","F"},
    new[]{"flower","F","s","F","C"},
    new[]{"papel","X","s","X","F"},
    new[]{"flame","L","f","L","C"},
    new[]{"winter","N","s","T","Z"},
    new[]{"space","OMZ","o","R","U"},
    new[]{"paws","W","o","W","Y"},
    new[]{"ocean","I","o","E","Q"},
    new[]{"garden","V","o","V","A"},
    new[]{"clover","K","s","K","D"},
    new[]{"hearts","H","p","H","H"},
    new[]{"arcade","D","c","Z","H"},
    new[]{"weather","abc","o","b","d"},
    new[]{"coffee","e","f","e","f"},
    new[]{"music","g","s","h","h"},
    new[]{"focus","j","f","k","j"},
    new[]{"travel","m","f","l","m"},
    new[]{"fruit","non","o","n","o"}
  };
  /// <summary>
  /// The first kind, "ring", is also the default of Look.Busy.
  /// </summary>
  public static readonly string[] BusyKinds = { "ring","dots","orbit","pulse","bars" };
  /// <summary>
  /// Each row starts with a role name, followed by X cursor names for it. There are fifteen rows,
  /// Arrow through Hand, and no row for Pin or Person, so XNames indices match Roles only for those
  /// first fifteen roles.
  /// </summary>
  public static readonly string[][] XNames = {
    new[]{"Arrow","default","left_ptr","arrow","top_left_arrow"},
    new[]{"Help","help","question_arrow","whats_this","left_ptr_help","5c6cd98b3f3ebcb1f9c7f1c204630408","d9ce0ab605698f320427677b458ad60b"},
    new[]{"AppStarting","progress","left_ptr_watch","half-busy","3ecb610c1bf2410f44200f48c40d3599","00000000000000020006000e7e9ffc3f"},
    new[]{"Wait","wait","watch"},
    new[]{"Crosshair","crosshair","cross","tcross","cross_reverse","diamond_cross"},
    new[]{"IBeam","text","xterm","ibeam"},
    new[]{"NWPen","pencil","draft"},
    new[]{"No","not-allowed","no-drop","forbidden","crossed_circle","circle","03b6e0fcb3499374a867c041f52298f0"},
    new[]{"SizeNS","ns-resize","size_ver","sb_v_double_arrow","v_double_arrow","row-resize","00008160000006810000408080010102"},
    new[]{"SizeWE","ew-resize","size_hor","sb_h_double_arrow","h_double_arrow","col-resize","028006030e0e7ebffc7f7070c0600140"},
    new[]{"SizeNWSE","nwse-resize","size_fdiag","bd_double_arrow","c7088f0f3e6c8088236ef8e1e3e70000"},
    new[]{"SizeNESW","nesw-resize","size_bdiag","fd_double_arrow","fcf1c3c7cd4491d801f1e1c78f100000"},
    new[]{"SizeAll","move","fleur","all-scroll","size_all","4498f0e0c1937ffe01fd06f973665830"},
    new[]{"UpArrow","up-arrow","center_ptr","sb_up_arrow","up_arrow"},
    new[]{"Hand","pointer","hand2","pointing_hand","hand1","hand","e29285e634086352946a0e7090d73106","9d800788f1b08800ae810202380a0822"}
  };
  /// <summary>
  /// Width, height, hotspot and pixel values of one image; nothing here ties the length of Px to W
  /// and H.
  /// </summary>
  public class Img {
    public int W, H, HotX, HotY;
    public int[] Px;
  }
  /// <summary>
  /// Frames starts as an empty list rather than null, while Rate and Seq stay null until assigned;
  /// Jif starts at 6.
  /// </summary>
  public class Ptr {
    public List<List<Img>> Frames = new List<List<Img>>();
    public int Jif = 6;
    public int[] Rate, Seq;
    public bool Ani;
    public string Title, Artist;
  }
  class Item {
    public string Path, Leaf; public string Ext; public byte[] Data;
  }
  /// <summary>
  /// The defaults give a white fill, black outline and key, a blue accent and a shadow on, offset
  /// 0.9 by 1.1 in a black of alpha 46.
  /// </summary>
  public class Look {
    public string Style = "classic";
    public Color Fill = Color.White, Fill2 = Color.White, Line = Color.Black, Key = Color.Black, Accent = Color.FromArgb(0,120,212), ShadowCol = Color.FromArgb(46,0,0,0);
    public float Pen = 2f, ShadowX = 0.9f, ShadowY = 1.1f;
    public bool Shadow = true, Glow;
    public bool Sticker, Gradient, Gloss, Pixel, Mirror, Paper, Holo, Blue, Puffy, Halftone;
    public float Round;
    public Color Under = Color.Gray;
    public string Theme="", Busy="ring";
  }
  /// <summary>
  /// A null Tint means the shape carries no tint of its own.
  /// </summary>
  class Shape {
    public GraphicsPath Path;
    public bool Accent, Hollow, Warn, Over, Feature;
    public float Width, Pen;
    public Color? Tint;
  }
  sealed class Rotation {
    public int Turns;
    /// <summary>
    /// Each turn passes (-Y, X) of the current point to P, and the result is shifted by 16 on both
    /// axes. With Turns at zero or below the loop does not run, so p is only shifted, for example
    /// (2, 5) becomes P(18, 21).
    /// </summary>
    public PointF Apply(PointF p) {
      PointF a = p;
      for (int i = 0; i < Turns; i++) a = P(-a.Y, a.X);
      return P(16f + a.X, 16f + a.Y);
    }
  }
}
