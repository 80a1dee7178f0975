/*
 * Holds a Width×Height image at 4 bytes per pixel, filled by the PDF renderer.
 */
namespace TriPDF;

sealed class Raster
{
    public readonly int Width, Height;
    public readonly byte[] Pixels;

    public Raster(int width, int height)
    {
        Width = width;
        Height = height;
        // An overflowing size throws instead of wrapping.
        Pixels = new byte[checked(width * height * 4)];
    }

    public byte[] Gray()
    {
        var gray = new byte[Width * Height];
        for (int i = 0, p = 0; i < gray.Length; i++, p += 4)
            gray[i] = (byte)(29 * Pixels[p] + 150 * Pixels[p + 1] + 77 * Pixels[p + 2] >> 8);
        return gray;
    }
}
