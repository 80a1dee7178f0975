/*
 * Runs Dossier end to end on the six-page sample scan. Scan types, orients and excludes pages
 * while reporting progress. Generate groups the kept pages by type into one PDF per document and
 * refuses bad input before touching the disk. SetRotation, Identify, Preview and Ordered each work
 * on single pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TriPDF.Tests {
  public class DossierTests {
    [Fact]
    public void ScanSortsTheLorrysPages() {
      var progress = new List<string>();
      // Progress is reported once per page, as a one-based index over the page count.
      using (var dossier = Dossier.Scan(Scans.Lorry(), Scans.Engine, (i, n) => progress.Add(i + "/" + n))) {
        Assert.Equal(new[] { "1/6", "2/6", "3/6", "4/6", "5/6", "6/6" }, progress);
        var pages = dossier.Pages;
        // The front and back of the carte grise share one type without a number, and the second
        // invoice is numbered (2). The untyped pages are the blank ones, which are also excluded;
        // only the first page counts as a front, and the fifth was found turned and gets 270.
        Assert.Equal(new[] { "Carte grise", "Carte grise", "", "Facture", "Facture (2)", "" }, pages.Select(p => p.Type));
        Assert.Equal(new[] { true, false, false, false, false, false }, pages.Select(p => p.Recto));
        Assert.Equal(new[] { false, false, true, false, false, true }, pages.Select(p => p.Blank && p.Excluded));
        Assert.Equal(new[] { 0, 0, 0, 0, 270, 0 }, pages.Select(p => p.Rotation));
        Assert.Equal(0, pages[0].Skew);
      }
    }

    [Fact]
    public void GenerateWritesOnePdfPerDocument() {
      string folder = Scans.Folder();
      using (var dossier = Dossier.Scan(Scans.Lorry(), Scans.Engine, (i, n) => { })) {
        var outputs = dossier.Generate("12 VOLVO FH AB-123-CD", folder);
        Assert.Equal(new[] { "12 VOLVO FH AB-123-CD - Carte grise.pdf", "12 VOLVO FH AB-123-CD - Facture.pdf", "12 VOLVO FH AB-123-CD - Facture (2).pdf" }, outputs.Select(o => o.ToString()));
        // Page lists are one-based and use the singular form for a single page.
        Assert.Equal(new[] { "Pages 1, 2", "Page 4", "Page 5" }, outputs.Select(o => o.Pages));
        using (var cards = new PdfDocument(outputs[0].Path)) Assert.Equal(2, cards.Count);
        Assert.Equal("Carte grise", Scans.Read(outputs[0].Path, 0));
        // The turned invoice comes out upright.
        Assert.Equal("Facture", Scans.Read(outputs[2].Path, 0));
        // A second run into the same folder never overwrites a file.
        Assert.Throws<IOException>(() => dossier.Generate("12 VOLVO FH AB-123-CD", folder));
      }
    }

    [Fact]
    public void GenerateRefusesBeforeWritingAnything() {
      string folder = Scans.Folder();
      using (var dossier = Dossier.Scan(Scans.Lorry(), Scans.Engine, (i, n) => { })) {
        // A blank vehicle name is refused with InvalidDataException. A kept page without a type,
        // or having no kept page at all, gives InvalidOperationException.
        Assert.Equal("Vérifiez le nom du véhicule.", Assert.Throws<InvalidDataException>(() => dossier.Generate(" ", folder)).Message);
        dossier.Pages[3].Type = "";
        Assert.Equal("Attribuez un document à chaque page conservée.", Assert.Throws<InvalidOperationException>(() => dossier.Generate("12 VOLVO FH AB-123-CD", folder)).Message);
        foreach (var page in dossier.Pages) page.Excluded = true;
        Assert.Throws<InvalidOperationException>(() => dossier.Generate("12 VOLVO FH AB-123-CD", folder));
        // Every refusal comes before any file is written, so the folder stays empty.
        Assert.Empty(Directory.GetFiles(folder));
      }
    }

    [Fact]
    public void SetAsideRenamedAndMergedPagesShapeTheFiles() {
      using (var dossier = Dossier.Scan(Scans.Lorry(), Scans.Engine, (i, n) => { })) {
        // Set aside: the back leaves the carte grise. A name differing only by case joins its file.
        dossier.Pages[1].Excluded = true;
        // The merged file takes the lowercase spelling set on page 4, which comes before page 5.
        dossier.Pages[3].Type = "facture (2)";
        var outputs = dossier.Generate("12 VOLVO FH AB-123-CD", Scans.Folder());
        // With page 2 set aside, the carte grise holds page 1 only.
        Assert.Equal(new[] { "Page 1", "Pages 4, 5" }, outputs.Select(o => o.Pages));
        Assert.EndsWith(" - facture (2).pdf", outputs[1].Path);
      }
    }

    [Fact]
    public void RotatedPageReadsOnceUpright() {
      using (var dossier = Dossier.Scan(Scans.Lorry(), Scans.Engine, (i, n) => { })) {
        var page = dossier.Pages[4];
        var thumb = page.Thumb;
        // Angles are brought into 0 to 359, so 450 becomes 90 and -90 becomes 270. Each change
        // redraws the thumbnail, which turns portrait here.
        dossier.SetRotation(page, 450);
        Assert.Equal(90, page.Rotation);
        Assert.NotSame(thumb, page.Thumb);
        Assert.True(page.Thumb.Width < page.Thumb.Height);
        // At 90 the invoice is upside down and no type is found; at 270 it is upright and reads as
        // Facture.
        Assert.Equal("", dossier.Identify(page));
        dossier.SetRotation(page, -90);
        Assert.Equal(270, page.Rotation);
        Assert.Equal("Facture", dossier.Identify(page));
      }
    }

    [Fact]
    public void PreviewShowsThePageUpright() {
      using (var dossier = Dossier.Scan(Scans.Lorry(), Scans.Engine, (i, n) => { }))
      using (var preview = dossier.Preview(4, 1050)) {
        Assert.Equal(1050, preview.Height);
        Assert.True(preview.Width < preview.Height);
      }
    }

    [Fact]
    public void FrontsComeFirstThenScanOrder() {
      var pages = new[] { new PageItem { Index = 2 }, new PageItem { Index = 4, Recto = true }, new PageItem { Index = 1 } };
      // Pages with Recto set come first, then the rest in Index order, giving 4, then 1 and 2.
      Assert.Equal(new[] { 4, 1, 2 }, Dossier.Ordered(pages).Select(p => p.Index));
    }
  }
}
