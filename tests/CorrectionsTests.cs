/*
 * Checks the correction log. A dossier reports each manual change only once, Corrections stores
 * the lines in its folder, exports them as a JSON array and clears them, and its Json helper
 * escapes text so that one entry stays on one line.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TriPDF.Tests {
  public class CorrectionsTests {
    [Fact]
    public void ManualCorrectionsAreLoggedOnceThenExportedAndCleared() {
      string folder = Corrections.Folder;
      // Corrections.Folder is static and shared, so the test points it at a fresh folder and
      // restores it in the finally block.
      Corrections.Folder = Scans.Folder();
      try {
        using (var dossier = Dossier.Scan(Scans.Lorry(), Scans.Engine, (i, n) => { })) {
          dossier.Pages[3].Type = "Facture garage";
          dossier.Pages[1].Excluded = true;
          dossier.SetRotation(dossier.Pages[0], 180);
          // Three manual changes give three lines: the type of page 4, the exclusion of page 2 and
          // the rotation of page 1. Asking again yields none because they were already reported.
          var lines = dossier.NewCorrections("scan.pdf", "1.0");
          Assert.Equal(3, lines.Count);
          Assert.Empty(dossier.NewCorrections("scan.pdf", "1.0"));
          Corrections.Append(lines);
        }
        Assert.Equal(3, Corrections.Count());
        string export = Path.Combine(Corrections.Folder, "export.json");
        Corrections.Export(export);
        var logged = JArray.Parse(File.ReadAllText(export));
        // Pages are logged one-based and in page order, whatever the order in which the changes
        // were made.
        Assert.Equal(new[] { 1, 2, 4 }, logged.Select(l => (int)l["page"]));
        Assert.Equal(180, (int)logged[0]["corrige"]["rotation"]);
        // Titles are read on the page as it will be exported: upside down, nothing reads.
        Assert.Equal("", (string)logged[0]["titre"]);
        Assert.Equal("Titulaire SARL TRANSPORTS DUPONT", (string)logged[1]["titre"]);
        Assert.True((bool)logged[1]["corrige"]["ecartee"]);
        Assert.Equal("Carte grise", (string)logged[1]["detecte"]["type"]);
        Assert.Equal("Facture garage", (string)logged[2]["corrige"]["type"]);
        Assert.Equal("FACTURE", (string)logged[2]["titre"]);
        Corrections.Clear();
        Assert.Equal(0, Corrections.Count());
      } finally { Corrections.Folder = folder; }
    }

    [Fact]
    public void JsonEscapesWhatWouldBreakALine() {
      Assert.Equal("\"a\\\"b\\\\c\\nd\\te\\u0001\"", Corrections.Json("a\"b\\c\r\nd\te\u0001"));
      Assert.Equal("\"\"", Corrections.Json(null));
    }
  }
}
