/*
 * Wraps a PDF opened in pdfium from an in-memory copy of the file, which stays pinned for the
 * object's lifetime. Render draws one page into a Raster at a chosen size and quarter-turn. Export
 * copies chosen pages in order into a new document, applies rotation and skew corrections to the
 * copies only, and streams the result to a new file. FPDF_InitLibrary must be called before any
 * instance is created.
 */
namespace TriPDF;

using System;
using System.IO;
using System.Runtime.InteropServices;

sealed class PdfDocument : IDisposable
{
    private const string Lib = "pdfium";

    [DllImport(Lib)]
    internal static extern void FPDF_InitLibrary();

    [DllImport(Lib)]
    internal static extern void FPDF_DestroyLibrary();

    [DllImport(Lib)]
    private static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int length, IntPtr password);

    [DllImport(Lib)]
    private static extern uint FPDF_GetLastError();

    [DllImport(Lib)]
    private static extern int FPDF_GetPageCount(IntPtr doc);

    [DllImport(Lib)]
    private static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);

    [DllImport(Lib)]
    private static extern float FPDF_GetPageWidthF(IntPtr page);

    [DllImport(Lib)]
    private static extern float FPDF_GetPageHeightF(IntPtr page);

    [DllImport(Lib)]
    private static extern IntPtr FPDFBitmap_CreateEx(int w, int h, int format, IntPtr data, int stride);

    [DllImport(Lib)]
    private static extern void FPDFBitmap_FillRect(IntPtr bmp, int x, int y, int w, int h, uint color);

    [DllImport(Lib)]
    private static extern void FPDF_RenderPageBitmap(IntPtr bmp, IntPtr page, int x, int y, int w, int h, int rotate, int flags);

    [DllImport(Lib)]
    private static extern void FPDFBitmap_Destroy(IntPtr bmp);

    [DllImport(Lib)]
    private static extern void FPDF_ClosePage(IntPtr page);

    [DllImport(Lib)]
    private static extern void FPDF_CloseDocument(IntPtr doc);

    [DllImport(Lib)]
    private static extern IntPtr FPDF_CreateNewDocument();

    [DllImport(Lib)]
    private static extern int FPDF_ImportPagesByIndex(IntPtr dest, IntPtr src, int[] pages, uint length, int at);

    [StructLayout(LayoutKind.Sequential)]
    private struct FileWriter
    {
        public int Version;
        public WriteBlock Write;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int WriteBlock(IntPtr sender, IntPtr data, uint length);

    [DllImport(Lib)]
    private static extern int FPDF_SaveAsCopy(IntPtr doc, ref FileWriter writer, uint flags);

    [DllImport(Lib)]
    private static extern int FPDFPage_GetRotation(IntPtr page);

    [DllImport(Lib)]
    private static extern void FPDFPage_SetRotation(IntPtr page, int rotate);

    [DllImport(Lib)]
    private static extern int FPDFPage_CountObjects(IntPtr page);

    [DllImport(Lib)]
    private static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);

    [DllImport(Lib)]
    private static extern void FPDFPageObj_Transform(IntPtr obj, double a, double b, double c, double d, double e, double f);

    [DllImport(Lib)]
    private static extern int FPDFPage_GenerateContent(IntPtr page);

    [DllImport(Lib)]
    private static extern int FPDFPage_GetMediaBox(IntPtr page, out float left, out float bottom, out float right, out float top);

    /// <summary>
    /// pdfium reads from this array for as long as the document is open, so it is freed only after
    /// the document is closed.
    /// </summary>
    private GCHandle pinned;
    private IntPtr handle;
    public int Count { get; private set; }

    public PdfDocument(string path)
    {
        var data = File.ReadAllBytes(path);
        pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            handle = FPDF_LoadMemDocument(pinned.AddrOfPinnedObject(), data.Length, IntPtr.Zero);
            if (handle == IntPtr.Zero)
                throw new InvalidDataException(FPDF_GetLastError() == 4 ? "Ce PDF est protégé par un mot de passe." : "Impossible de lire ce PDF. Vérifiez que le fichier est complet.");
            Count = FPDF_GetPageCount(handle);
            if (Count < 1) throw new InvalidDataException("Le PDF ne contient aucune page.");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public Raster Render(int index, int longEdge) => Render(index, longEdge, 0);

    public Raster Render(int index, int longEdge, int rotation)
    {
        // Normalizes any angle to 0–3 quarter turns, for example -90 gives 270 and then 3, and 450
        // gives 1; angles that are not multiples of 90 are truncated.
        var quarters = ((rotation % 360) + 360) % 360 / 90;
        var page = FPDF_LoadPage(handle, index);
        if (page == IntPtr.Zero) throw new InvalidDataException("Impossible de lire la page " + (index + 1) + ".");
        try
        {
            double pw = FPDF_GetPageWidthF(page);
            double ph = FPDF_GetPageHeightF(page);
            if (!(pw > 0) || !(ph > 0)) throw new InvalidDataException("Dimensions de page invalides.");
            // For a quarter or three-quarter turn, the output's width and height swap.
            if (quarters % 2 == 1) (pw, ph) = (ph, pw);
            // The longer side is scaled to longEdge pixels. An A4 page of 595×842 points at 1000
            // gives a 707×1000 raster.
            var scale = longEdge / Math.Max(pw, ph);
            var raster = new Raster(Math.Max(1, (int)Math.Round(pw * scale)), Math.Max(1, (int)Math.Round(ph * scale)));
            // The managed pixel array is pinned so pdfium can paint into it directly, with 4 bytes
            // per pixel and a stride of Width×4.
            var buffer = GCHandle.Alloc(raster.Pixels, GCHandleType.Pinned);
            try
            {
                var bitmap = FPDFBitmap_CreateEx(raster.Width, raster.Height, 4, buffer.AddrOfPinnedObject(), raster.Width * 4);
                if (bitmap == IntPtr.Zero) throw new IOException("Impossible de préparer l’aperçu.");
                try
                {
                    // Fills the buffer with opaque white first, so areas the page leaves unpainted
                    // are not left as zero bytes.
                    FPDFBitmap_FillRect(bitmap, 0, 0, raster.Width, raster.Height, 0xFFFFFFFF);
                    FPDF_RenderPageBitmap(bitmap, page, 0, 0, raster.Width, raster.Height, quarters, 0x01);
                }
                finally { FPDFBitmap_Destroy(bitmap); }
            }
            finally { buffer.Free(); }
            // The pixels stay in the managed array after the pin is freed.
            return raster;
        }
        finally { FPDF_ClosePage(page); }
    }

    public void Export(string path, int[] pages) => Export(path, pages, null, null);

    // rotation (0/90/180/270) et skew sont des corrections appliquées aux
    // pages copiées ; la page source n'est jamais modifiée.
    public void Export(string path, int[] pages, int[] rotations, double[] skews)
    {
        var output = FPDF_CreateNewDocument();
        if (output == IntPtr.Zero) throw new IOException("Impossible de créer le PDF.");
        try
        {
            if (FPDF_ImportPagesByIndex(output, handle, pages, (uint)pages.Length, 0) == 0)
                throw new IOException("La copie des pages a échoué.");
            for (int i = 0; i < pages.Length; i++)
            {
                var degrees = rotations == null ? 0 : rotations[i];
                var skew = skews == null ? 0.0 : skews[i];
                // A rotation that is a multiple of 360 together with zero skew needs no page load.
                if (degrees % 360 == 0 && skew == 0.0) continue;
                var page = FPDF_LoadPage(output, i);
                if (page == IntPtr.Zero) throw new IOException("Impossible de redresser la page " + (pages[i] + 1) + ".");
                try
                {
                    if (skew != 0.0)
                    {
                        // Rotation autour du centre de la page.
                        var radians = skew * Math.PI / 180.0;
                        var cos = Math.Cos(radians);
                        var sin = Math.Sin(radians);
                        double cx, cy;
                        // La MediaBox peut être décentrée.
                        if (FPDFPage_GetMediaBox(page, out var l, out var b, out var r, out var t) != 0)
                        {
                            cx = (l + r) / 2.0;
                            cy = (b + t) / 2.0;
                        }
                        else
                        {
                            cx = FPDF_GetPageWidthF(page) / 2.0;
                            cy = FPDF_GetPageHeightF(page) / 2.0;
                            // pdfium reports rotation in quarter turns, so an odd value means the
                            // reported width and height are swapped relative to the page's own
                            // axes.
                            if (FPDFPage_GetRotation(page) % 2 == 1) (cx, cy) = (cy, cx);
                        }
                        int count = FPDFPage_CountObjects(page);
                        for (int o = 0; o < count; o++)
                            FPDFPageObj_Transform(FPDFPage_GetObject(page, o), cos, sin, -sin, cos, cx - cos * cx + sin * cy, cy - sin * cx - cos * cy);
                        // The transformed objects are written back into the page content;
                        // otherwise the change would not reach the saved file.
                        if (FPDFPage_GenerateContent(page) == 0)
                            throw new IOException("Impossible de redresser la page " + (pages[i] + 1) + ".");
                    }
                    // Adds the correction to the existing /Rotate value in quarter turns, so an
                    // existing 90° plus 270 gives (1+3)%4 = 0.
                    FPDFPage_SetRotation(page, (FPDFPage_GetRotation(page) + (((degrees % 360) + 360) % 360) / 90) % 4);
                }
                finally { FPDF_ClosePage(page); }
            }
            // CreateNew throws if the file exists, so an existing file is never overwritten.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            var buffer = new byte[65536];
            Exception error = null;
            // pdfium hands over blocks through this callback, which copies them in 64 KiB chunks.
            // Exceptions cannot cross back into native code, so the first one is stored and 0 is
            // returned to stop the save.
            var writer = new FileWriter { Version = 1, Write = (sender, data, length) =>
            {
                try
                {
                    while (length > 0)
                    {
                        var block = (int)Math.Min((uint)buffer.Length, length);
                        Marshal.Copy(data, buffer, 0, block);
                        stream.Write(buffer, 0, block);
                        data += block;
                        length -= (uint)block;
                    }
                    return 1;
                }
                catch (Exception ex) { error = ex; return 0; }
            } };
            int saved = FPDF_SaveAsCopy(output, ref writer, 0);
            // Keeps the delegate from being collected while native code could still call it.
            GC.KeepAlive(writer.Write);
            // Flushing surfaces buffered write errors before the save counts as successful.
            if (saved != 0 && error == null) try { stream.Flush(); } catch (IOException ex) { error = ex; }
            // A failed save leaves no partial file behind, so a retry can use the same path.
            if (saved == 0 || error != null) { try { stream.Dispose(); } catch (IOException) { } File.Delete(path); throw new IOException("Impossible d’enregistrer le PDF.", error); }
        }
        finally { FPDF_CloseDocument(output); }
    }

    /// <summary>
    /// Can be called more than once: the handle is zeroed, and the pin is freed only while
    /// allocated, after the document that reads it is closed.
    /// </summary>
    public void Dispose()
    {
        if (handle != IntPtr.Zero) { FPDF_CloseDocument(handle); handle = IntPtr.Zero; }
        if (pinned.IsAllocated) pinned.Free();
    }
}
