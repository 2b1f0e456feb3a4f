// Stands in for the cloud backend's media handling (content types and image previews of what was uploaded).
using SkiaSharp;

namespace CloudStandIn;

public static class Media
{
    /// <summary>The content type from the bytes' signature, else the declared one.</summary>
    public static string Sniff(byte[] data, string? declared)
    {
        if (data.Length >= 8 && data[0] == 137 && data[1] == 80 && data[2] == 78 && data[3] == 71) return "image/png";
        if (data.Length >= 3 && data[0] == 0xff && data[1] == 0xd8 && data[2] == 0xff) return "image/jpeg";
        if (data.Length >= 12 && data[0] == (byte)'R' && data[1] == (byte)'I' && data[8] == (byte)'W' && data[9] == (byte)'E') return "image/webp";
        if (data.Length >= 12 && data[4] == (byte)'f' && data[5] == (byte)'t' && data[6] == (byte)'y' && data[7] == (byte)'p') return "video/mp4";
        if (data.Length >= 4 && data[0] == (byte)'P' && data[1] == (byte)'K' && data[2] == 3 && data[3] == 4) return "application/zip";
        if (data.Length >= 12 && data[0] == (byte)'R' && data[8] == (byte)'W' && data[9] == (byte)'A') return "audio/wav";
        return string.IsNullOrWhiteSpace(declared) ? "application/octet-stream" : declared.Split(';')[0].Trim();
    }
}

public static class Thumbnails
{
    /// <summary>The long edge asked for (?w= or ?max=), 512 when none.</summary>
    public static int Edge(Call c)
        => int.TryParse(c.Q("w") ?? c.Q("max"), out var edge) ? Math.Clamp(edge, 64, 1024) : 512;

    /// <summary>A JPEG whose long edge is at most <paramref name="edge"/>; null when the bytes are no image.</summary>
    public static byte[]? Scale(byte[] data, int edge)
    {
        using var bitmap = SKBitmap.Decode(data);
        if (bitmap is null) return null;
        var factor = Math.Min(1.0, (double)edge / Math.Max(bitmap.Width, bitmap.Height));
        var info = new SKImageInfo(Math.Max(1, (int)(bitmap.Width * factor)), Math.Max(1, (int)(bitmap.Height * factor)));
        using var scaled = bitmap.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        using var image = SKImage.FromBitmap(scaled);
        using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, 85);
        return encoded.ToArray();
    }
}
