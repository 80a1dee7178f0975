using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TriPDF.Tests {
  // Écrit les PDF de test : du texte en Helvetica gras sur des pages A4, sans image.
  static class Scans {
    // The engine folder, extracted from the embedded native.zip as Program does at start.
    public static readonly string Engine;

    static Scans() {
      PdfDocument.FPDF_InitLibrary();
      Engine = Install();
    }

    // Program.InstallResources, as the start calls it.
    public static string Install() {
      return (string)typeof(Program).GetMethod("InstallResources", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }

    public static string Text(double x, double y, double size, string text, double grey = 0, bool mirror = false) {
      return FormattableString.Invariant($"BT {grey} g /F1 {size} Tf {(mirror ? -1 : 1)} 0 0 1 {x} {y} Tm ({text}) Tj ET\n");
    }

    public static string Page(string title, params string[] lines) {
      return (title == null ? "" : Text(72, 760, 26, title)) + string.Concat(lines.Select((line, i) => Text(72, 720 - 22 * i, 13, line)));
    }

    // Each page is its content stream and its /Rotate.
    public static string Write(string path, params (string content, int rotate)[] pages) {
      var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>" };
      var kids = new List<string>();
      foreach (var (content, rotate) in pages) {
        objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");
        objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Rotate " + rotate + " /Resources << /Font << /F1 3 0 R >> >> /Contents " + objects.Count + " 0 R >>");
        kids.Add(objects.Count + " 0 R");
      }
      objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";
      var pdf = new StringBuilder("%PDF-1.4\n");
      var offsets = new List<int>();
      for (int i = 0; i < objects.Count; i++) { offsets.Add(pdf.Length); pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n"); }
      int xref = pdf.Length;
      pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
      foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
      pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
      File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
      return path;
    }

    public static string Folder() {
      var folder = Path.Combine(Path.GetTempPath(), "TriPDF.Tests", Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      return folder;
    }

    // The six pages of a lorry's scan: carte grise front and back, a blank page, two invoices (the
    // second turned a quarter) and the show-through of the first invoice.
    public static string Lorry() {
      return Write(Path.Combine(Folder(), "12 Volvo FH TRACTEUR AB123CD.pdf"),
        (Page("CERTIFICAT D'IMMATRICULATION", "Numero de serie 123456", "Date de mise en circulation 12/03/2019", "Genre national TRR", "Puissance fiscale 40 CV"), 0),
        (Page(null, "Titulaire SARL TRANSPORTS DUPONT", "Adresse 12 rue des Lilas 69000 Lyon", "Masse en charge maximale 44000 kg", "Categorie N3"), 0),
        ("", 0),
        (Page("FACTURE", "Garage du Centre, 3 avenue de la Gare", "Vidange et filtres 450,00 EUR", "Total TTC 1452,00 EUR"), 0),
        (Page("FACTURE", "Atelier Poids Lourds, zone industrielle", "Frein de parc 620,00 EUR", "Total TTC 996,00 EUR"), 90),
        (Text(523, 760, 26, "FACTURE", 0.4, true) + Text(523, 720, 13, "Garage du Centre, total 1452,00 EUR", 0.4, true), 0));
    }

    // Reads one page of a PDF as the scan does, at its size and upright as stored.
    public static string Read(string path, int index) {
      using (var document = new PdfDocument(path))
      using (var recognition = new Recognition(Engine)) {
        var raster = document.Render(index, 2300);
        return recognition.Identify(raster.Gray(), raster.Width, raster.Height);
      }
    }
  }
}
