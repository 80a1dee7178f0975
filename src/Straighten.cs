using System;
using System.Collections.Generic;
using System.Drawing;

namespace TriPDF {
  // Géométrie des pages en niveaux de gris : un octet par pixel, 0 noir, 255 blanc.
  static class Straighten {
    /// <summary>
    /// Widest inclination looked for, in degrees either way.
    /// </summary>
    private const double SkewRange = 5;

    // Quarts de tour dans le sens horaire, comme le rendu de PdfDocument.
    public static byte[] Quarter(byte[] gray, int w, int h, int degrees, out int width, out int height) {
      int quarters = ((degrees % 360) + 360) % 360 / 90;
      width = quarters % 2 == 1 ? h : w;
      height = quarters % 2 == 1 ? w : h;
      if (quarters == 0) return gray;
      byte[] turned = new byte[gray.Length];
      for (int y = 0; y < h; y++) {
        for (int x = 0; x < w; x++) {
          int target;
          if (quarters == 1) target = x * h + (h - 1 - y);
          else if (quarters == 2) target = (h - 1 - y) * w + (w - 1 - x);
          else target = (w - 1 - x) * h + y;
          turned[target] = gray[y * w + x];
        }
      }
      return turned;
    }

    // Inclinaison des lignes de texte : l'angle que Deskew doit prendre pour les mettre à plat.
    // The best angle gives the sharpest profile of dark pixels along the levelled rows.
    public static double EstimateSkew(byte[] gray, int w, int h) {
      // Pages are read at about a third of their size, a block dark when any of its pixels is.
      int step = Math.Max(1, Math.Min(w, h) / 600);
      List<int> xs = new List<int>(), ys = new List<int>();
      for (int by = 0; by + step <= h; by += step) {
        for (int bx = 0; bx + step <= w; bx += step) {
          bool dark = false;
          for (int y = by; y < by + step && !dark; y++)
            for (int x = bx; x < bx + step && !dark; x++) dark = gray[y * w + x] < 128;
          if (dark) { xs.Add(bx / step - w / step / 2); ys.Add(by / step - h / step / 2); }
        }
      }
      if (xs.Count < 50) return 0;
      // No point lies further than this from the centre along either axis.
      int extent = Math.Max(w, h) / step / 2 + 1;
      double best = 0, bestScore = Sharpness(xs, ys, extent, 0);
      // A coarse sweep, then a finer one around its best angle.
      foreach ((double stride, double span) in new[] { (0.5, SkewRange), (0.05, 0.5) }) {
        double centre = best;
        for (double angle = centre - span; angle <= centre + span + 1e-9; angle += stride) {
          double score = Sharpness(xs, ys, extent, angle);
          if (score > bestScore) { bestScore = score; best = Math.Round(angle, 2); }
        }
      }
      return best;
    }

    // Sum of squared differences between neighbouring rows once turned by degrees.
    private static double Sharpness(List<int> xs, List<int> ys, int extent, double degrees) {
      double radians = degrees * Math.PI / 180, sin = Math.Sin(radians), cos = Math.Cos(radians);
      int[] rows = new int[4 * extent + 3];
      for (int i = 0; i < xs.Count; i++) rows[(int)Math.Round(-xs[i] * sin + ys[i] * cos) + 2 * extent + 1]++;
      double score = 0;
      for (int i = 1; i < rows.Length; i++) score += (double)(rows[i] - rows[i - 1]) * (rows[i] - rows[i - 1]);
      return score;
    }

    // Tourne la page autour de son centre, dans le sens anti-horaire pour un angle positif,
    // comme PdfDocument.Export ; les coins découverts restent blancs.
    public static byte[] Deskew(byte[] gray, int w, int h, double degrees) {
      if (degrees == 0) return gray;
      double radians = degrees * Math.PI / 180, sin = Math.Sin(radians), cos = Math.Cos(radians);
      double cx = (w - 1) / 2.0, cy = (h - 1) / 2.0;
      byte[] turned = new byte[gray.Length];
      for (int y = 0; y < h; y++) {
        for (int x = 0; x < w; x++) {
          // Each target pixel samples the source turned back the other way.
          double dx = x - cx, dy = y - cy;
          double sx = cx + dx * cos - dy * sin, sy = cy + dx * sin + dy * cos;
          int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
          double fx = sx - x0, fy = sy - y0;
          double top = Pixel(gray, w, h, x0, y0) * (1 - fx) + Pixel(gray, w, h, x0 + 1, y0) * fx;
          double bottom = Pixel(gray, w, h, x0, y0 + 1) * (1 - fx) + Pixel(gray, w, h, x0 + 1, y0 + 1) * fx;
          turned[y * w + x] = (byte)Math.Round(top * (1 - fy) + bottom * fy);
        }
      }
      return turned;
    }

    private static int Pixel(byte[] gray, int w, int h, int x, int y) {
      return x < 0 || y < 0 || x >= w || y >= h ? 255 : gray[y * w + x];
    }

    // Même rotation pour une image ; l'image reçue est libérée quand une autre est rendue.
    public static Bitmap Deskew(Bitmap source, double degrees) {
      if (degrees == 0) return source;
      Bitmap turned = new Bitmap(source.Width, source.Height);
      using (Graphics graphics = Graphics.FromImage(turned)) {
        graphics.Clear(Color.White);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        // GDI+ turns clockwise for a positive angle, so the angle is negated.
        graphics.TranslateTransform(source.Width / 2f, source.Height / 2f);
        graphics.RotateTransform((float)-degrees);
        graphics.DrawImage(source, -source.Width / 2f, -source.Height / 2f, source.Width, source.Height);
      }
      source.Dispose();
      return turned;
    }

    // Retourne la page de gauche à droite.
    public static byte[] Mirror(byte[] gray, int w, int h) {
      byte[] mirrored = new byte[gray.Length];
      for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) mirrored[y * w + x] = gray[y * w + w - 1 - x];
      return mirrored;
    }
  }
}
