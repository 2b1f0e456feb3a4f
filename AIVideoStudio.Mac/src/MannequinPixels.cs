namespace AIVideoStudio.Mac;

/// <summary>A decoded mannequin image: width, height and premultiplied BGRA bytes, row by row.</summary>
internal sealed record MannequinPixels(int Width, int Height, byte[] Bgra)
{
    public byte Alpha(int x, int y) => Bgra[(y * Width + x) * 4 + 3];
}

/// <summary>
/// Where the figure stands in a mannequin image, as fractions of the image size: the rows of the
/// crown and the soles and the columns of the figure's outer edges, read from the opaque pixels.
/// </summary>
internal sealed record MannequinAnchors(bool Male, string View, double Top, double Bottom, double Left, double Right)
{
    public double CenterX => (Left + Right) / 2;

    public static MannequinAnchors Calibrate(MannequinPixels pixels, bool male, string view)
    {
        int top = -1, bottom = -1, left = pixels.Width, right = -1;
        for (var y = 0; y < pixels.Height; y++)
            for (var x = 0; x < pixels.Width; x++)
            {
                if (pixels.Alpha(x, y) < 128) continue;
                if (top < 0) top = y;
                bottom = y;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
            }
        if (top < 0) throw new InvalidDataException("Mannequin image has no figure");
        return new MannequinAnchors(male, view,
            (double)top / pixels.Height, (double)(bottom + 1) / pixels.Height,
            (double)left / pixels.Width, (double)(right + 1) / pixels.Width);
    }
}
