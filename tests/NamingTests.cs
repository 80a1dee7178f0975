/*
 * Covers Naming. It checks the vehicle name taken from a scan's file name, the numbering of
 * repeated document types, the first free name among existing ones, and the validation of the name
 * that prefixes every output file.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TriPDF.Tests {
  public class NamingTests {
    [Fact]
    public void VehicleNameComesFromTheFileName() {
      // The name is upper-cased, the word TRACTEUR is dropped and the plate is hyphenated.
      // Underscores count as spaces and a lowercase plate is still recognised.
      Assert.Equal("12 VOLVO FH AB-123-CD", Naming.Vehicle(Path.Combine("Scans", "12 Volvo FH TRACTEUR AB123CD.pdf")));
      Assert.Equal("7 RENAULT T AB-123-CD", Naming.Vehicle("7_Renault_T_ab_123_cd.pdf"));
      // Without a plate or a fleet number the name stays as it is.
      Assert.Equal("Volvo FH AB123CD", Naming.Vehicle("Volvo FH AB123CD.pdf"));
      Assert.Equal("scan du 12", Naming.Vehicle("scan du 12.pdf"));
    }

    [Fact]
    public void RepeatedTypesAreNumberedButCarteGriseIsNot() {
      var seen = new Dictionary<string, int>();
      // The shared dictionary counts each type. Carte grise and the empty type are never numbered.
      Assert.Equal("Facture", Naming.Numbered("Facture", seen));
      Assert.Equal("Facture (2)", Naming.Numbered("Facture", seen));
      Assert.Equal("Carte grise", Naming.Numbered("Carte grise", seen));
      Assert.Equal("Carte grise", Naming.Numbered("Carte grise", seen));
      Assert.Equal("", Naming.Numbered("", seen));
    }

    [Fact]
    public void NextTakesTheFirstFreeNumber() {
      Assert.Equal("Facture", Naming.Next("Facture", new[] { "Carte grise" }));
      // The comparison ignores case, so "facture" takes the bare name, and with (3) taken, (2) is
      // the first free number.
      Assert.Equal("Facture (2)", Naming.Next("Facture", new[] { "facture", "Facture (3)" }));
      Assert.Equal("Carte grise", Naming.Next("Carte grise", new[] { "Carte grise" }));
    }

    [Fact]
    public void ValidRefusesEmptyLongOrForbiddenNames() {
      Assert.True(Naming.Valid(" 12 VOLVO FH AB-123-CD "));
      Assert.False(Naming.Valid("  "));
      // A 141-character name and a path separator are both refused, and FileName trims the vehicle
      // name before joining it to the type.
      Assert.False(Naming.Valid(new string('A', 141)));
      Assert.False(Naming.Valid("12/VOLVO"));
      Assert.Equal("12 VOLVO - Facture.pdf", Naming.FileName(" 12 VOLVO ", "Facture"));
    }
  }
}
