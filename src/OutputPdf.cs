/*
 * Pairs a generated PDF's path with its page list, and shows only its file name.
 */
namespace TriPDF;

sealed class OutputPdf
{
    public string Path;
    public string Pages;

    public override string ToString() => System.IO.Path.GetFileName(Path);
}
