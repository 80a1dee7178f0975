/*
 * Checks Straighten against the PDF renderer. Quarter must match a render at 90 or 270, and both
 * Deskew overloads must turn the same way as a skew applied by Export. EstimateSkew must return
 * the angle that levels tilted text, and 0 on an empty page.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace TriPDF.Tests {
  public class StraightenTests {
    /// <summary>
    /// Gives the mean absolute gray difference per pixel; Zip stops at the end of the shorter
    /// buffer.
    /// </summary>
    static double Difference(byte[] a, byte[] b) => a.Zip(b, (x, y) => Math.Abs(x - y)).Average();

    static string Invoice() => Scans.Write(Path.Combine(Scans.Folder(), "invoice.pdf"), (Scans.Page("FACTURE", "Garage du Centre, 3 avenue de la Gare", "Total TTC 1452,00 EUR"), 0));

    [Fact]
    public void QuarterMatchesTheRenderAtThatRotation() {
      using (var document = new PdfDocument(Invoice())) {
        var flat = document.Render(0, 600);
        foreach (int degrees in new[] { 90, 270 }) {
          var turned = document.Render(0, 600, degrees);
          var quarter = Straighten.Quarter(flat.Gray(), flat.Width, flat.Height, degrees, out int width, out int height);
          // Quarter must give the same dimensions as the render and differ from it by under one
          // gray level on average.
          Assert.Equal((turned.Width, turned.Height), (width, height));
          Assert.True(Difference(quarter, turned.Gray()) < 1);
        }
      }
    }

    [Fact]
    public void DeskewTurnsTheWayExportDoes() {
      string path = Invoice(), exported = Path.Combine(Path.GetDirectoryName(path), "skewed.pdf");
      using (var document = new PdfDocument(path)) {
        // Exports page 0 with a 3° skew to serve as the reference image.
        document.Export(exported, new[] { 0 }, new[] { 0 }, new[] { 3.0 });
        var flat = document.Render(0, 600);
        byte[] gray = flat.Gray(), expected;
        using (var skewed = new PdfDocument(exported)) expected = skewed.Render(0, 600).Gray();
        double same = Difference(Straighten.Deskew(gray, flat.Width, flat.Height, 3), expected);
        double opposite = Difference(Straighten.Deskew(gray, flat.Width, flat.Height, -3), expected);
        // Deskew by +3 must be at least three times closer to the export than Deskew by -3, which
        // tells the two directions apart.
        Assert.True(same * 3 < opposite, same + " / " + opposite);
        // The bitmap turns the same way.
        var bitmap = new Bitmap(flat.Width, flat.Height);
        // Pixel i sits at column i % width and row i / width, the same layout as the gray buffers.
        for (int i = 0; i < gray.Length; i++) bitmap.SetPixel(i % flat.Width, i / flat.Width, Color.FromArgb(gray[i], gray[i], gray[i]));
        using (var turned = Straighten.Deskew(bitmap, 3)) {
          var pixels = Enumerable.Range(0, gray.Length).Select(i => turned.GetPixel(i % flat.Width, i / flat.Width).R).ToArray();
          Assert.True(Difference(pixels, expected) * 3 < opposite);
        }
      }
    }

    [Fact]
    public void EstimateSkewFindsTheAngleThatLevelsTheLines() {
      // The text is turned 2° counter-clockwise, so levelling it takes -2°.
      string tilted = "q 0.99939 0.0349 -0.0349 0.99939 0 0 cm\n" + Scans.Page("FACTURE", "Garage du Centre, 3 avenue de la Gare", "Vidange et filtres 450,00 EUR", "Total TTC 1452,00 EUR") + "Q\n";
      using (var document = new PdfDocument(Scans.Write(Path.Combine(Scans.Folder(), "tilted.pdf"), (tilted, 0), ("", 0)))) {
        var page = document.Render(0, 2300);
        // The estimate must fall within half a degree of -2.
        Assert.InRange(Straighten.EstimateSkew(page.Gray(), page.Width, page.Height), -2.5, -1.5);
        page = document.Render(1, 2300);
        // With no text lines to measure, the estimate is exactly 0.
        Assert.Equal(0, Straighten.EstimateSkew(page.Gray(), page.Width, page.Height));
      }
    }
  }
}
