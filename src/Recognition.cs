using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace TriPDF {
  // Lit les pages avec le moteur Tesseract : sens de la page et titre du document.
  sealed class Recognition : IDisposable {
    private const string Lib = "tesseract";

    [DllImport(Lib)]
    private static extern IntPtr TessBaseAPICreate();

    [DllImport(Lib)]
    private static extern int TessBaseAPIInit3(IntPtr handle, string datapath, string language);

    [DllImport(Lib)]
    private static extern void TessBaseAPISetPageSegMode(IntPtr handle, int mode);

    [DllImport(Lib)]
    private static extern void TessBaseAPISetImage(IntPtr handle, byte[] imagedata, int width, int height, int bytesPerPixel, int bytesPerLine);

    [DllImport(Lib)]
    private static extern int TessBaseAPIDetectOrientationScript(IntPtr handle, out int orientDeg, out float orientConf, out IntPtr scriptName, out float scriptConf);

    [DllImport(Lib)]
    private static extern IntPtr TessBaseAPIGetUTF8Text(IntPtr handle);

    [DllImport(Lib)]
    private static extern void TessDeleteText(IntPtr text);

    [DllImport(Lib)]
    private static extern void TessBaseAPIEnd(IntPtr handle);

    [DllImport(Lib)]
    private static extern void TessBaseAPIDelete(IntPtr handle);

    // Lexique : type de document → mots de titre, dans l'ordre où ils sont essayés.
    private static readonly KeyValuePair<string, string[]>[] Lexicon = {
      new KeyValuePair<string, string[]>("Carte grise", new[] { "CERTIFICAT D'IMMATRICULATION", "CARTE GRISE" }),
      new KeyValuePair<string, string[]>("Contrôle technique", new[] { "CONTROLE TECHNIQUE" }),
      new KeyValuePair<string, string[]>("Facture", new[] { "FACTURE" }),
      new KeyValuePair<string, string[]>("Attestation d'assurance", new[] { "ATTESTATION D'ASSURANCE", "CARTE VERTE" }),
      new KeyValuePair<string, string[]>("Chronotachygraphe", new[] { "TACHYGRAPHE" })
    };
    public static readonly string[] Types = Lexicon.Select(entry => entry.Key).ToArray();

    /// <summary>
    /// The title is looked for in this upper share of the page.
    /// </summary>
    private const double TitleShare = 0.4;

    // Un moteur seul pour le sens de la page, l'autre pour la lecture en français.
    private IntPtr orientation, reader;

    public Recognition(string dataFolder) {
      try {
        orientation = Start(dataFolder, "osd");
        reader = Start(dataFolder, "fra");
        // One column of text of varying sizes: a single block drops a title much larger than the
        // lines under it, and the automatic layout also reads sideways text.
        TessBaseAPISetPageSegMode(reader, 4);
      } catch {
        Dispose();
        throw;
      }
    }

    private static IntPtr Start(string dataFolder, string language) {
      IntPtr engine = TessBaseAPICreate();
      if (engine != IntPtr.Zero && TessBaseAPIInit3(engine, dataFolder, language) == 0) return engine;
      if (engine != IntPtr.Zero) TessBaseAPIDelete(engine);
      throw new InvalidOperationException("Impossible de charger la reconnaissance de texte (" + language + ").");
    }

    // Presque aucune encre, hors d'une petite marge où traînent les bords du scanner.
    public static bool LooksBlank(byte[] gray, int w, int h) {
      int mx = w / 25, my = h / 25, dark = 0;
      for (int y = my; y < h - my; y++)
        for (int x = mx; x < w - mx; x++) if (gray[y * w + x] < 128) dark++;
      return dark < 0.002 * (w - 2 * mx) * (h - 2 * my);
    }

    // Quart de tour horaire qui remet la page à l'endroit, ou -1 sans orientation trouvée.
    public int DetectRotation(byte[] gray, int w, int h, out float confidence) {
      TessBaseAPISetImage(orientation, gray, w, h, 1, w);
      if (TessBaseAPIDetectOrientationScript(orientation, out int degrees, out confidence, out IntPtr script, out float scriptConfidence) == 0) {
        confidence = 0;
        return -1;
      }
      // The engine gives the page's own turn, clockwise; undoing it turns the other way.
      return (360 - degrees) % 360;
    }

    // Premier type du lexique dont un mot se lit dans le haut de la page ; "" sinon.
    public string Identify(byte[] gray, int w, int h) {
      string text = Plain(Read(gray, w, h));
      foreach (KeyValuePair<string, string[]> entry in Lexicon)
        if (entry.Value.Any(word => text.Contains(Plain(word)))) return entry.Key;
      return "";
    }

    // Première ligne lue dans le haut de la page.
    public string ReadTitle(byte[] gray, int w, int h) {
      return Read(gray, w, h).Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0) ?? "";
    }

    private string Read(byte[] gray, int w, int h) {
      // Rows are stored top first, so the upper part is the start of the buffer.
      TessBaseAPISetImage(reader, gray, w, Math.Max(1, (int)(h * TitleShare)), 1, w);
      IntPtr text = TessBaseAPIGetUTF8Text(reader);
      if (text == IntPtr.Zero) return "";
      try {
        int length = 0;
        while (Marshal.ReadByte(text, length) != 0) length++;
        byte[] bytes = new byte[length];
        Marshal.Copy(text, bytes, 0, length);
        return Encoding.UTF8.GetString(bytes);
      } finally { TessDeleteText(text); }
    }

    // Lettres et chiffres seuls, en majuscules sans accents : apostrophes et espaces lus
    // au hasard ne comptent pas.
    private static string Plain(string text) {
      StringBuilder plain = new StringBuilder();
      foreach (char c in text.Normalize(NormalizationForm.FormD))
        if (char.IsLetterOrDigit(c)) plain.Append(char.ToUpperInvariant(c));
      return plain.ToString();
    }

    public void Dispose() {
      foreach (IntPtr engine in new[] { orientation, reader }) {
        if (engine == IntPtr.Zero) continue;
        TessBaseAPIEnd(engine);
        TessBaseAPIDelete(engine);
      }
      orientation = reader = IntPtr.Zero;
    }
  }
}
