/*
 * Holds the fixed tool catalogue and maps between keyboard keys, tool names, display titles and
 * tool instances. Each row of All holds a name, a key and a label. NameOfKey and Title search All
 * row by row, and Create switches on the same sixteen names.
 */
using System.Windows.Forms;

namespace SlyShot
{
  // The catalogue of tools, their keys and their names.
  internal static class ToolList
  {
    /// <summary>
    /// In this catalogue each key letter and each name appears in only one row.
    /// </summary>
    public static readonly string[][] All = new[]
    {
      new[] { "select", "V", "Select and move" },   new[] { "arrow", "A", "Arrow" },
      new[] { "line", "L", "Line" },                 new[] { "rect", "R", "Rectangle" },
      new[] { "ellipse", "E", "Ellipse" },           new[] { "pen", "P", "Pen" },
      new[] { "highlight", "H", "Highlighter (Shift: freehand)" },
      new[] { "text", "T", "Text" },                 new[] { "callout", "C", "Callout" },
      new[] { "step", "N", "Numbered step" },
      new[] { "blur", "B", "Blur" },                 new[] { "pixelate", "X", "Pixelate" },
      new[] { "redact", "D", "Redact (solid box)" }, new[] { "spotlight", "S", "Spotlight" },
      new[] { "magnify", "M", "Magnifier" },         new[] { "crop", "K", "Crop" },
    };

    // The tool bound to a key, or null.
    public static string NameOfKey(Keys k)
    {
      // Matching uses the enum's name, so Keys.A gives "A" and returns "arrow". A key combined
      // with modifiers has a combined name and matches no row.
      string code = k.ToString();
      foreach (var t in All) if (t[1] == code) return t[0];
      return null;
    }

    // Name plus its key.
    public static string Title(string name)
    {
      // For example, "arrow" gives "Arrow (A)", and an unknown name comes back unchanged.
      foreach (var t in All) if (t[0] == name) return t[2] + " (" + t[1] + ")";
      return name;
    }

    // A new tool for the name, or null for an unknown one.
    public static Tool Create(string name, Canvas cv)
    {
      switch (name)
      {
        case "select":    return new SelectTool(cv);
        case "arrow":     return new LineTool(cv, "arrow");
        case "line":      return new LineTool(cv, "line");
        case "pen":       return new PenTool(cv);
        case "text":      return new TextTool(cv);
        case "step":      return new StepTool(cv);
        case "crop":      return new CropTool(cv);
        case "highlight": return new HighlightTool(cv);
        // Eight box-shaped tools share BoxTool, which receives the name to tell them apart.
        case "redact": case "rect": case "blur": case "spotlight":
        case "ellipse": case "callout": case "magnify": case "pixelate":
          return new BoxTool(cv, name);
        default: return null;
      }
    }
  }
}
