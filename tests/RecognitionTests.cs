/*
 * Tests Recognition on generated pages. Identify maps a page's title to a document type and
 * ReadTitle returns that title, DetectRotation gives the quarter turn that sets a page upright,
 * LooksBlank tells empty pages from text, and a missing data folder is refused.
 */
using System;
using System.IO;
using Xunit;

namespace TriPDF.Tests {
  public class RecognitionTests {
    [Fact]
    public void IdentifyAndReadTitleFollowTheLexicon() {
      string path = Scans.Write(Path.Combine(Scans.Folder(), "titles.pdf"),
        (Scans.Page("CERTIFICAT D'IMMATRICULATION", "Numero de serie 123456"), 0),
        (Scans.Page("FACTURE", "Total TTC 996,00 EUR"), 0),
        (Scans.Page(null, "Garage du Centre, 3 avenue de la Gare", "Total TTC 1452,00 EUR"), 0));
      using (var document = new PdfDocument(path))
      using (var recognition = new Recognition(Scans.Engine)) {
        // The third page has no title, so Identify finds no type and ReadTitle returns its first
        // line of text.
        var expected = new[] { ("Carte grise", "CERTIFICAT D'IMMATRICULATION"), ("Facture", "FACTURE"), ("", "Garage du Centre, 3 avenue de la Gare") };
        for (int i = 0; i < 3; i++) {
          var page = document.Render(i, 2300);
          // Both calls take the same buffer of one gray byte per pixel, together with the page's
          // width and height.
          byte[] gray = page.Gray();
          Assert.Equal(expected[i], (recognition.Identify(gray, page.Width, page.Height), recognition.ReadTitle(gray, page.Width, page.Height)));
        }
      }
      Assert.Equal("Carte grise", Recognition.Types[0]);
    }

    [Fact]
    public void DetectRotationGivesTheTurnThatSetsThePageUpright() {
      // Each page is given as content plus a stored rotation. The invoice is stored turned 90°, so
      // setting it upright takes 270.
      string path = Scans.Write(Path.Combine(Scans.Folder(), "turned.pdf"), (Scans.Page("FACTURE", "Garage du Centre, 3 avenue de la Gare", "Total TTC 1452,00 EUR"), 90), ("", 0));
      using (var document = new PdfDocument(path))
      using (var recognition = new Recognition(Scans.Engine)) {
        var page = document.Render(0, 2300);
        int rotation = recognition.DetectRotation(page.Gray(), page.Width, page.Height, out float confidence);
        Assert.Equal(270, rotation);
        Assert.True(confidence >= 2);
        // Quarter applies the detected turn to the buffer and returns the new width and height.
        byte[] upright = Straighten.Quarter(page.Gray(), page.Width, page.Height, rotation, out int width, out int height);
        Assert.Equal("Facture", recognition.Identify(upright, width, height));
        page = document.Render(1, 2300);
        // A page with nothing to read gives -1 and zero confidence rather than a guess.
        Assert.Equal(-1, recognition.DetectRotation(page.Gray(), page.Width, page.Height, out confidence));
        Assert.Equal(0, confidence);
      }
    }

    [Fact]
    public void LooksBlankIgnoresScannerEdges() {
      // The second page holds only a black strip 10 points wide down its left edge, as a scanner
      // border would leave, and it must still count as blank.
      string path = Scans.Write(Path.Combine(Scans.Folder(), "blank.pdf"), ("", 0), ("0 g 0 0 10 842 re f\n", 0), (Scans.Page(null, "Garage du Centre", "Total TTC 1452,00 EUR"), 0));
      using (var document = new PdfDocument(path)) {
        for (int i = 0; i < 3; i++) {
          var page = document.Render(i, 2300);
          Assert.Equal(i < 2, Recognition.LooksBlank(page.Gray(), page.Width, page.Height));
        }
      }
    }

    [Fact]
    public void MissingDataIsRefusedInFrench() {
      // An empty folder has no trained data, so the constructor throws at once.
      var error = Assert.Throws<InvalidOperationException>(() => new Recognition(Scans.Folder()));
      Assert.StartsWith("Impossible de charger la reconnaissance de texte", error.Message);
    }
  }
}
