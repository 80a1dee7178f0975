/*
 * Turns each corrected page into one hand-escaped JSON object and appends these objects as lines
 * to a JSON Lines file in a folder under the local application data. The file can be counted,
 * exported as a single JSON array or deleted, and blank lines are ignored when counting and
 * exporting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TriPDF {
  // Les corrections apportées à la main sont mémorisées localement, une ligne JSON par
  // correction. Elles ne contiennent jamais l'image de la page.
  static class Corrections {
    public static string Folder = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TriCamion");

    private static string File { get { return Path.Combine(Folder, "corrections.jsonl"); } }

    public static string Json(string value) {
      StringBuilder b = new StringBuilder("\"");
      foreach (char c in value ?? "") {
        switch (c) {
          case '"': b.Append("\\\""); break;
          case '\\': b.Append("\\\\"); break;
          case '\n': b.Append("\\n"); break;
          case '\r': break;
          case '\t': b.Append("\\t"); break;
          default:
            if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
            break;
        }
      }
      return b.Append('"').ToString();
    }

    /// <summary>
    /// The page number is Index + 1, so the first page is 1. The corrected type is written empty
    /// for an excluded page, while the detected type is written as found.
    /// </summary>
    public static string Line(string source, string version, PageItem page, string title) {
      return "{\"date\":" + Json(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)) +
        ",\"app\":" + Json("TriPDF " + version) +
        ",\"systeme\":\"Windows\"" +
        ",\"fichier\":" + Json(source) +
        ",\"page\":" + (page.Index + 1) +
        ",\"detecte\":{\"type\":" + Json(page.DetectedType) + ",\"rotation\":" + page.DetectedRotation +
        ",\"ecartee\":" + (page.DetectedExcluded ? "true" : "false") + "}" +
        ",\"corrige\":{\"type\":" + Json(page.Excluded ? "" : page.Type) + ",\"rotation\":" + page.Rotation +
        ",\"ecartee\":" + (page.Excluded ? "true" : "false") + "}" +
        ",\"titre\":" + Json(title) + "}";
    }

    public static void Append(IEnumerable<string> lines) {
      List<string> list = lines.ToList();
      // An empty batch returns before the folder is created.
      if (list.Count == 0) return;
      Directory.CreateDirectory(Folder);
      // UTF-8 without a byte-order mark keeps every appended line plain JSON.
      System.IO.File.AppendAllLines(File, list, new UTF8Encoding(false));
    }

    public static int Count() {
      if (!System.IO.File.Exists(File)) return 0;
      return System.IO.File.ReadLines(File).Count(l => l.Trim().Length > 0);
    }

    public static void Export(string destination) {
      List<string> lines = System.IO.File.Exists(File)
        ? System.IO.File.ReadLines(File).Where(l => l.Trim().Length > 0).ToList()
        : new List<string>();
      // Two stored lines a and b give "[\n  a,\n  b\n]\n". With no lines, the brackets still form
      // an empty array.
      System.IO.File.WriteAllText(destination, "[\n  " + string.Join(",\n  ", lines) + "\n]\n", new UTF8Encoding(false));
    }

    public static void Clear() {
      if (System.IO.File.Exists(File)) System.IO.File.Delete(File);
    }
  }
}
