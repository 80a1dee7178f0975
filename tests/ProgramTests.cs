/*
 * Checks start-up. The recognition engine is unpacked under TriCamion/Moteur into a folder named
 * with 24 upper-case hex digits, a damaged file is restored by installing again, and unreadable or
 * empty PDFs fail with their own French messages.
 */
using System.IO;
using Xunit;

namespace TriPDF.Tests {
  public class ProgramTests {
    [Fact]
    public void StartExtractsTheEngineAndRepairsIt() {
      string folder = Scans.Engine, data = Path.Combine(folder, "fra.traineddata");
      Assert.Matches("^[0-9A-F]{24}$", Path.GetFileName(folder));
      Assert.Equal(Path.Combine("TriCamion", "Moteur"), Path.Combine(Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(folder))), Path.GetFileName(Path.GetDirectoryName(folder))));
      Assert.True(File.Exists(Path.Combine(folder, "osd.traineddata")) && File.Exists(Path.Combine(folder, "libpdfium.so")));
      long size = new FileInfo(data).Length;
      // After one data file is corrupted, Install must return the same folder with that file back
      // at its original size.
      File.WriteAllText(data, "abîmé");
      Assert.Equal(folder, Scans.Install());
      Assert.Equal(size, new FileInfo(data).Length);
    }

    [Fact]
    public void UnreadableOrEmptyPdfsGiveTheirMessage() {
      string folder = Scans.Folder(), broken = Path.Combine(folder, "broken.pdf");
      File.WriteAllText(broken, "pas un PDF");
      Assert.Equal("Impossible de lire ce PDF. Vérifiez que le fichier est complet.", Assert.Throws<InvalidDataException>(() => Dossier.Scan(broken, Scans.Engine, (i, n) => { })).Message);
      // A PDF written with no pages opens as a file but is refused by PdfDocument's constructor
      // itself.
      string empty = Scans.Write(Path.Combine(folder, "empty.pdf"));
      Assert.Equal("Le PDF ne contient aucune page.", Assert.Throws<InvalidDataException>(() => new PdfDocument(empty)).Message);
    }
  }
}
