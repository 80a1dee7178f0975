/*
 * Holds one source page's sorting state (zero-based index, type, exclusion, corrections,
 * thumbnail) next to the values detected for it.
 */
namespace TriPDF;

using System.Drawing;

sealed class PageItem
{
    public int Index;
    public string Type;
    public bool Excluded, Blank;
    public int Rotation;
    public double Skew;
    public Image Thumb;
    // Détection de l'aperçu : face (Recto), rotation à appliquer, page blanche.
    public bool Recto;
    public int DetectedRotation;
    public bool DetectedExcluded;
    public string DetectedType = "";

    /// <summary>
    /// Shows a one-based page number; excluded wins over type, and an empty type reads "À classer".
    /// </summary>
    public override string ToString() => "Page " + (Index + 1) + " — " + (Excluded ? "Écartée" : Type == "" ? "À classer" : Type);
}
