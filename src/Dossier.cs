/*
 * Reads a PDF, renders every page to grayscale and classifies it through Recognition as blank, as
 * a blank verso showing the other face through, or as a document type, adding one PageItem with a
 * thumbnail per page. The values found at scan time are kept beside the editable ones, so
 * NewCorrections reports only the pages the user changed, each change once. Generate groups the
 * kept pages by type and exports each group to its own PDF, rectos first. Every Recognition call
 * runs under one lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace TriPDF {
  // Lit un PDF original, sans jamais le modifier.
  sealed class Dossier : IDisposable {
    /// <summary>
    /// Confidence at or above this value makes the detected orientation the only one tried.
    /// </summary>
    private const float OrientationConfidence = 2f;
    /// <summary>
    /// Scanning, Identify and correction titles all render at this size, so recognition sees pages
    /// at one scale.
    /// </summary>
    private const int ScanEdge = 2300;

    private readonly PdfDocument document;
    public readonly List<PageItem> Pages = new List<PageItem>();
    private Recognition recognition;
    private readonly object reading = new object();
    // Corrections déjà consignées, pour ne pas les enregistrer deux fois.
    private readonly HashSet<string> logged = new HashSet<string>();

    private Dossier(PdfDocument doc) { document = doc; }

    /// <summary>
    /// Progress receives the 1-based page number and the page count before each page is rendered.
    /// If any step throws, the partly built dossier is disposed and the exception is rethrown.
    /// </summary>
    public static Dossier Scan(string path, string dataFolder, Action<int, int> progress) {
      Dossier dossier = new Dossier(new PdfDocument(path));
      try {
        dossier.recognition = new Recognition(dataFolder);
        Dictionary<string, int> numbering = new Dictionary<string, int>();
        for (int i = 0; i < dossier.document.Count; i++) {
          progress(i + 1, dossier.document.Count);
          Raster raster = dossier.document.Render(i, ScanEdge);
          byte[] gray = raster.Gray();

          bool blank = Recognition.LooksBlank(gray, raster.Width, raster.Height);
          int rotation = 0; double skew = 0; string type = "";
          PageItem previous = dossier.Pages.LastOrDefault();
          if (!blank) {
            dossier.Analyse(gray, raster.Width, raster.Height, out rotation, out skew, out type);
            // Page sans lecture, qui ne suit pas un recto : si son miroir se lit, c'est
            // un verso vierge traversé par l'impression de l'autre face.
            if (type.Length == 0 && !(previous != null && previous.Recto) && dossier.ShowThrough(gray, raster.Width, raster.Height)) {
              // Such a page is treated as blank, so it starts excluded with no rotation or skew.
              blank = true; rotation = 0; skew = 0;
            }
          }

          // Même feuille que sa jumelle carte grise.
          bool recto = type == "Carte grise";
          // An unread page right after a kept "Carte grise" recto inherits that type. Recto was
          // set before this step, so the inheriting page stays a verso, and a third unread page in
          // a row is not paired.
          if (!blank && type.Length == 0 && previous != null && previous.Recto && !previous.Excluded) {
            type = "Carte grise";
          }

          // The numbering dictionary persists across the whole loop, so each call sees the types
          // given to earlier pages.
          type = Naming.Numbered(type, numbering);
          Bitmap thumb;
          using (Bitmap full = ToBitmap(raster)) thumb = Thumbnail(full, rotation, skew);
          // The Detected fields freeze the scan result, and NewCorrections compares them with the
          // editable fields.
          dossier.Pages.Add(new PageItem {
            Index = i, Blank = blank, Excluded = blank, Recto = recto,
            Type = type, Rotation = rotation, Skew = skew, Thumb = thumb,
            DetectedType = type, DetectedRotation = rotation, DetectedExcluded = blank
          });
        }
        return dossier;
      } catch {
        dossier.Dispose();
        throw;
      }
    }

    // Oriente la feuille grâce au lexique du document, sous ses quatre orientations.
    // Une orientation détectée avec assurance suffit : les trois autres ne sont pas essayées.
    private void Analyse(byte[] gray, int w, int h, out int rotation, out double skew, out string type) {
      // Candidates start with the detected orientation, followed by the rest of 0, 180, 90 and
      // 270. With 90 detected at confidence 1.5 the order is 90, 0, 180, 270; at confidence 3 only
      // 90 is tried; with a negative result it is 0, 180, 90, 270. The first candidate whose
      // straightened image is identified wins. If none is identified, rotation and skew stay those
      // of the first candidate and the type stays empty.
      lock (reading) {
        float confidence;
        int first = recognition.DetectRotation(gray, w, h, out confidence);
        bool sure = first >= 0 && confidence >= OrientationConfidence;
        List<int> candidates = new List<int>();
        if (first >= 0) candidates.Add(first);
        foreach (int other in new[] { 0, 180, 90, 270 }) if (!candidates.Contains(other)) candidates.Add(other);
        if (sure) candidates.RemoveRange(1, candidates.Count - 1);
        rotation = candidates[0];
        skew = 0;
        type = "";
        bool firstCandidate = true;
        foreach (int candidate in candidates) {
          int width, height;
          byte[] upright = Straighten.Quarter(gray, w, h, candidate, out width, out height);
          double inclination = Straighten.EstimateSkew(upright, width, height);
          string identified = recognition.Identify(Straighten.Deskew(upright, width, height, inclination), width, height);
          if (firstCandidate) { skew = inclination; firstCandidate = false; }
          if (identified.Length > 0) { rotation = candidate; skew = inclination; type = identified; return; }
        }
      }
    }

    // Vrai si le miroir de la feuille, à l'endroit ou à l'envers, porte une lecture :
    // c'est alors un verso vierge traversé par l'impression de l'autre face.
    private bool ShowThrough(byte[] gray, int w, int h) {
      lock (reading) {
        // Only upright and upside-down are tried, and each is mirrored before identification.
        foreach (int candidate in new[] { 0, 180 }) {
          int width, height;
          byte[] upright = Straighten.Quarter(gray, w, h, candidate, out width, out height);
          string reading = recognition.Identify(Straighten.Mirror(upright, width, height), width, height);
          if (reading.Length > 0) return true;
        }
        return false;
      }
    }

    // Rejoue la lecture sur la page telle qu'elle sera exportée.
    public string Identify(PageItem page) {
      // Render applies the page's current rotation, and Deskew then applies the stored skew.
      Raster raster = document.Render(page.Index, ScanEdge, page.Rotation);
      byte[] gray = Straighten.Deskew(raster.Gray(), raster.Width, raster.Height, page.Skew);
      lock (reading) return recognition.Identify(gray, raster.Width, raster.Height);
    }

    // Lignes JSON des pages corrigées, non encore consignées.
    public List<string> NewCorrections(string source, string version) {
      List<string> lines = new List<string>();
      foreach (PageItem page in Pages) {
        string now = page.Excluded ? "" : page.Type;
        string found = page.DetectedExcluded ? "" : page.DetectedType;
        // An excluded page counts as an empty type on both sides, so a page edited back to its
        // detected state logs nothing.
        if (now == found && page.Rotation == page.DetectedRotation && page.Excluded == page.DetectedExcluded) continue;
        // For example, index 3 with type X, rotation 90 and kept gives 3|X|90|False. Asking again
        // skips it, while a different later correction on the same page gets its own key and line.
        string key = page.Index + "|" + now + "|" + page.Rotation + "|" + page.Excluded;
        if (!logged.Add(key)) continue;
        string title = "";
        if (!page.Blank) {
          Raster raster = document.Render(page.Index, ScanEdge, page.Rotation);
          byte[] gray = Straighten.Deskew(raster.Gray(), raster.Width, raster.Height, page.Skew);
          lock (reading) title = recognition.ReadTitle(gray, raster.Width, raster.Height);
        }
        lines.Add(Corrections.Line(source, version, page, title));
      }
      return lines;
    }

    // Change le sens d'une page, puis recalcule sa miniature.
    public void SetRotation(PageItem page, int rotation) {
      // Normalizes any angle into 0 to 359: -90 gives 270, and 450 gives 90.
      page.Rotation = ((rotation % 360) + 360) % 360;
      Image old = page.Thumb;
      // The render already carries the rotation, so the thumbnail gets rotation 0. The old image
      // is disposed only after it has been replaced.
      using (Bitmap full = ToBitmap(document.Render(page.Index, 400, page.Rotation))) page.Thumb = Thumbnail(full, 0, page.Skew);
      if (old != null) old.Dispose();
    }

    // Miniature orientée et redressée.
    private static Bitmap Thumbnail(Bitmap source, int rotation, double skew) {
      using (Bitmap oriented = (Bitmap)source.Clone()) {
        switch (rotation) {
          case 90: oriented.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
          case 180: oriented.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
          case 270: oriented.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
        }
        // Scales so the longer side is about 116 pixels: a 2300 by 1600 render gives roughly 116
        // by 80. Each side is at least 1 pixel.
        double ratio = 116.0 / Math.Max(oriented.Width, oriented.Height);
        Bitmap small = new Bitmap(Math.Max(1, (int)(oriented.Width * ratio)), Math.Max(1, (int)(oriented.Height * ratio)));
        using (Graphics graphics = Graphics.FromImage(small)) {
          graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
          graphics.DrawImage(oriented, 0, 0, small.Width, small.Height);
        }
        return Straighten.Deskew(small, skew);
      }
    }

    private static Bitmap ToBitmap(Raster raster) {
      // Format32bppRgb : aucun canal alpha.
      Bitmap bitmap = new Bitmap(raster.Width, raster.Height, PixelFormat.Format32bppRgb);
      // A 32-bit row has no padding, so a single copy of the pixel array fills the whole bitmap.
      BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
      try { Marshal.Copy(raster.Pixels, 0, data.Scan0, raster.Pixels.Length); }
      finally { bitmap.UnlockBits(data); }
      return bitmap;
    }

    // Rendu plein format pour l'aperçu, au sens de lecture et à l'inclinaison corrigés.
    public Bitmap Preview(int index, int size) {
      // An index with no page item is previewed unrotated and without skew correction.
      PageItem page = Pages.FirstOrDefault(p => p.Index == index);
      return Straighten.Deskew(ToBitmap(document.Render(index, size, page != null ? page.Rotation : 0)), page != null ? page.Skew : 0);
    }

    // Exporte chaque document reconnu dans un PDF distinct.
    public List<OutputPdf> Generate(string vehicle, string folder) {
      if (!Naming.Valid(vehicle)) throw new InvalidDataException("Vérifiez le nom du véhicule.");
      // At least one page must be kept, and every kept page must carry a type.
      List<PageItem> kept = Pages.Where(p => !p.Excluded).ToList();
      if (kept.Count == 0 || kept.Any(p => string.IsNullOrEmpty(p.Type)))
        throw new InvalidOperationException("Attribuez un document à chaque page conservée.");

      List<OutputPdf> outgoing = new List<OutputPdf>();
      // Types are grouped ignoring case, and the group key takes the spelling of its first page.
      foreach (IGrouping<string, PageItem> group in kept.GroupBy(p => p.Type, StringComparer.OrdinalIgnoreCase)) {
        PageItem[] ordered = Ordered(group).ToArray();
        int[] pages = ordered.Select(p => p.Index).ToArray();
        string path = Path.Combine(folder, Naming.FileName(vehicle, group.Key));
        document.Export(path, pages,
          ordered.Select(p => p.Rotation).ToArray(), ordered.Select(p => p.Skew).ToArray());
        // Page numbers are shown from 1: indexes 0 and 2 give "Pages 1, 3".
        outgoing.Add(new OutputPdf {
          Path = path,
          Pages = (pages.Length == 1 ? "Page " : "Pages ") + string.Join(", ", pages.Select(i => i + 1))
        });
      }
      return outgoing;
    }

    public static IEnumerable<PageItem> Ordered(IEnumerable<PageItem> group) {
      // Rectos come first, then page order: a recto at index 5 and a verso at index 2 export as 5,
      // 2.
      return group.OrderBy(p => p.Recto ? 0 : 1).ThenBy(p => p.Index);
    }

    public void Dispose() {
      foreach (PageItem page in Pages) if (page.Thumb != null) page.Thumb.Dispose();
      if (recognition != null) recognition.Dispose();
      recognition = null;
      document.Dispose();
    }
  }
}
