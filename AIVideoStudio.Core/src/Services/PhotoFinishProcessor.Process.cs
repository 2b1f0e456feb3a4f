/*
 * Finishes a photo by decoding it, converting it to 8-bit RGBA and splitting it into three float
 * channel arrays in the 0 to 1 range, which every stage then rewrites in place. Per-pixel tone
 * steps run first, then neighbourhood steps that compare each pixel with a blurred copy made by
 * Blurred, then colour, endpoints and grain. Blurred goes through an 8-bit bitmap, so whatever it
 * receives is clamped and quantised. Only the RGB bytes are rewritten before encoding; the alpha
 * bytes of the decoded photo pass through unchanged.
 */
namespace AIVideoStudio.Core.Services;

using AIVideoStudio.Core.Models;
using SkiaSharp;

public sealed partial class PhotoFinishProcessor
{
    /// <summary>
    /// Applies the finish to one photo and writes it to <paramref name="destination"/> (PNG, JPEG or
    /// WebP by extension, PNG otherwise). In order: auto tone, exposure, warmth, contrast,
    /// highlights and shadows, shadow lift, detail and local-contrast reduction, soft glow,
    /// saturation, the black and white endpoints, then film grain from the settings' seed, so the
    /// same photo and settings always give the same result.
    /// </summary>
    public void Process(string source, string destination, PhotoFinishSettings settings, CancellationToken token = default)
    {
        using SKBitmap decoded = SKBitmap.Decode(source) ?? throw new IOException("照片无法解码。");
        using SKBitmap bitmap = decoded.Copy(SKColorType.Rgba8888) ?? throw new IOException("照片无法解码。");
        int width = bitmap.Width, height = bitmap.Height, count = width * height;
        byte[] pixels = Bytes(bitmap);
        var r = new float[count]; var g = new float[count]; var b = new float[count];
        // Each pixel takes four bytes in RGBA order; the alpha byte at i * 4 + 3 is not read and
        // stays in pixels.
        for (int i = 0; i < count; i++) { r[i] = pixels[i * 4] / 255f; g[i] = pixels[i * 4 + 1] / 255f; b[i] = pixels[i * 4 + 2] / 255f; }
        // Cancellation is checked only between stages, and nothing is written to destination until
        // every stage is done.
        token.ThrowIfCancellationRequested();

        if (settings.AutoTone)
        {
            // Stretches the 0.5th to 99.5th luminance percentiles to the full range.
            var lum = new float[count];
            for (int i = 0; i < count; i++) lum[i] = Luma(r[i], g[i], b[i]);
            Array.Sort(lum);
            // With 1000 pixels, low is lum[5] and high is lum[995]; with one pixel both indexes
            // are 0.
            float low = lum[(int)(count * 0.005)], high = lum[Math.Min(count - 1, (int)(count * 0.995))];
            // Near-flat images with a luminance spread under 0.05 are left alone; stretched values
            // may leave 0 to 1 until the clamp in the tone loop.
            if (high - low > 0.05f)
                for (int i = 0; i < count; i++) { r[i] = (r[i] - low) / (high - low); g[i] = (g[i] - low) / (high - low); b[i] = (b[i] - low) / (high - low); }
        }

        // Exposure is in stops: 1 doubles each channel and -1 halves it.
        float exposure = (float)Math.Pow(2, settings.Exposure);
        // Warmth 50 adds 0.1 to red and takes 0.1 from blue.
        float warmth = (float)settings.Warmth * 0.002f;
        // Contrast 20 scales distance from 0.5 by 1.2, and -100 flattens every channel to 0.5.
        float contrast = 1 + (float)settings.Contrast / 100f;
        float highlights = (float)settings.Highlights / 100f, shadows = (float)settings.Shadows / 100f;
        // The 0.01 floor keeps l / threshold from dividing by zero.
        float shadowLift = (float)settings.ShadowLift, threshold = (float)Math.Max(0.01, settings.ShadowThreshold);
        for (int i = 0; i < count; i++)
        {
            float cr = r[i] * exposure + warmth, cg = g[i] * exposure, cb = b[i] * exposure - warmth;
            cr = (cr - 0.5f) * contrast + 0.5f; cg = (cg - 0.5f) * contrast + 0.5f; cb = (cb - 0.5f) * contrast + 0.5f;
            float l = Math.Clamp(Luma(cr, cg, cb), 0, 1);
            // Highlights act above mid-grey and shadows below it, each fading to zero at the middle.
            float delta = highlights * 0.25f * Math.Max(0, l - 0.5f) * 2 + shadows * 0.25f * Math.Max(0, 0.5f - l) * 2;
            // Example: threshold 0.2, l 0.05 and lift 0.1 add 0.1 * (1 - 0.25) = 0.075, fading to
            // nothing at the threshold.
            if (l < threshold) delta += shadowLift * (1 - l / threshold);
            // The same delta goes into all three channels, so it brightens or darkens without
            // changing the channel differences.
            r[i] = Math.Clamp(cr + delta, 0, 1); g[i] = Math.Clamp(cg + delta, 0, 1); b[i] = Math.Clamp(cb + delta, 0, 1);
        }
        token.ThrowIfCancellationRequested();

        // Detail and local contrast: pull each pixel toward its blurred surroundings.
        Reduce(r, g, b, width, height, (float)settings.DetailRadius, (float)settings.DetailReduction);
        token.ThrowIfCancellationRequested();
        // Local reduction works on the output of detail reduction, so the two are applied in this
        // order.
        Reduce(r, g, b, width, height, (float)settings.LocalRadius, (float)settings.LocalReduction);
        token.ThrowIfCancellationRequested();
        // Soft glow: blend in a blurred copy.
        if (settings.SoftMix > 0 && settings.SoftRadius > 0)
        {
            // The glow source is quantised to 8 bits.
            var (sr, sg, sb) = Blurred(r, g, b, width, height, (float)settings.SoftRadius);
            float mix = (float)settings.SoftMix;
            for (int i = 0; i < count; i++) { r[i] += (sr[i] - r[i]) * mix; g[i] += (sg[i] - g[i]) * mix; b[i] += (sb[i] - b[i]) * mix; }
        }
        token.ThrowIfCancellationRequested();

        // Saturation 0 gives grey at the pixel's luma, and 1 leaves colour as it is.
        float saturation = (float)settings.Saturation, black = (float)settings.BlackLift, white = (float)settings.WhiteEndpoint;
        for (int i = 0; i < count; i++)
        {
            float l = Luma(r[i], g[i], b[i]);
            // The clamp comes before the remap; with black 0.05 and white 0.95, 0 becomes 0.05 and
            // 1 becomes 0.95.
            r[i] = black + Math.Clamp(l + (r[i] - l) * saturation, 0, 1) * (white - black);
            g[i] = black + Math.Clamp(l + (g[i] - l) * saturation, 0, 1) * (white - black);
            b[i] = black + Math.Clamp(l + (b[i] - l) * saturation, 0, 1) * (white - black);
        }

        // Grain comes after the endpoints, so it can move pixels past them, up to the 0 to 1 clamp
        // in AddGrain.
        if (settings.GrainStd > 0) AddGrain(r, g, b, width, height, settings);
        token.ThrowIfCancellationRequested();

        for (int i = 0; i < count; i++)
        {
            pixels[i * 4] = ToByte(r[i]); pixels[i * 4 + 1] = ToByte(g[i]); pixels[i * 4 + 2] = ToByte(b[i]);
        }
        using SKBitmap output = FromBytes(bitmap.Info, pixels);
        string extension = Path.GetExtension(destination).ToLowerInvariant();
        // Any other extension, or none, is encoded as PNG under the given name.
        var format = extension is ".jpg" or ".jpeg" ? SKEncodedImageFormat.Jpeg : extension == ".webp" ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Png;
        // GetFullPath gives a bare file name a parent folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        using SKData data = output.Encode(format, 95) ?? throw new IOException("照片无法编码。");
        using FileStream file = File.Create(destination);
        data.SaveTo(file);
    }

    /// <summary>
    /// Rec. 709 luma weights, summing to 1.
    /// </summary>
    static float Luma(float r, float g, float b) => 0.2126f * r + 0.7152f * g + 0.0722f * b;

    /// <summary>
    /// Math.Round rounds halves to even: 0.5 gives 127.5, which becomes 128.
    /// </summary>
    static byte ToByte(float value) => (byte)Math.Clamp((int)Math.Round(value * 255f), 0, 255);

    static SKBitmap FromBytes(SKImageInfo info, byte[] pixels)
    {
        var bitmap = new SKBitmap(info);
        // Math.Min keeps the copy within the bitmap's buffer.
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), Math.Min(pixels.Length, bitmap.ByteCount));
        return bitmap;
    }

    static (float[] R, float[] G, float[] B) Blurred(float[] r, float[] g, float[] b, int width, int height, float radius)
    {
        var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        var pixels = new byte[width * height * 4];
        // Alpha is set to 255 so every pixel counts as opaque; channels outside 0 to 1 are clamped
        // before blurring.
        for (int i = 0; i < r.Length; i++) { pixels[i * 4] = ToByte(r[i]); pixels[i * 4 + 1] = ToByte(g[i]); pixels[i * 4 + 2] = ToByte(b[i]); pixels[i * 4 + 3] = 255; }
        using SKBitmap bitmap = FromBytes(info, pixels);
        byte[] blurred = Blur(bitmap, radius);
        var br = new float[r.Length]; var bg = new float[r.Length]; var bb = new float[r.Length];
        for (int i = 0; i < r.Length; i++) { br[i] = blurred[i * 4] / 255f; bg[i] = blurred[i * 4 + 1] / 255f; bb[i] = blurred[i * 4 + 2] / 255f; }
        return (br, bg, bb);
    }

    static void Reduce(float[] r, float[] g, float[] b, int width, int height, float radius, float amount)
    {
        // A zero or negative radius or amount leaves the channels unchanged.
        if (radius <= 0 || amount <= 0) return;
        var (br, bg, bb) = Blurred(r, g, b, width, height, radius);
        for (int i = 0; i < r.Length; i++)
        {
            // Amount 1 replaces each pixel with its blur, and 0.5 halves its difference from it.
            r[i] -= (r[i] - br[i]) * amount; g[i] -= (g[i] - bg[i]) * amount; b[i] -= (b[i] - bb[i]) * amount;
        }
    }

    /// <summary>
    /// Gaussian film grain with deviation GrainStd. A grain size above 1 blurs the noise field into
    /// larger clumps (renormalised to unit deviation); GrainCorrelatedMix sets how much of the grain
    /// is shared by the three channels rather than drawn per channel.
    /// </summary>
    static void AddGrain(float[] r, float[] g, float[] b, int width, int height, PhotoFinishSettings settings)
    {
        // Every field draws from this one seeded generator in the order shared, red, green, blue,
        // so reordering the Field calls changes the grain.
        var rng = new Random(settings.Seed);
        float[] Field()
        {
            var values = new float[width * height];
            for (int i = 0; i < values.Length; i++) values[i] = Normal(rng);
            if (settings.GrainSize > 1)
            {
                // The noise is rescaled to 0 to 1 first because Blurred would clamp away negative
                // values.
                float min = values.Min(), max = values.Max(), span = Math.Max(1e-6f, max - min);
                var scaled = values.Select(v => (v - min) / span).ToArray();
                // The same array goes in as all three channels and only the first result is kept;
                // grain size 2 blurs with radius 1.
                var (blurred, _, _) = Blurred(scaled, scaled, scaled, width, height, (float)(settings.GrainSize - 1));
                values = blurred;
            }
            Normalize(values);
            return values;
        }
        // Mix 1 makes the grain identical in every channel, and 0 makes the three channels
        // independent.
        float std = (float)settings.GrainStd, mix = (float)Math.Clamp(settings.GrainCorrelatedMix, 0, 1);
        float[] shared = Field(), nr = Field(), ng = Field(), nb = Field();
        for (int i = 0; i < r.Length; i++)
        {
            // With std 0.04 and mix 0.5, shared and per-channel noise each make up half of the
            // offset.
            r[i] = Math.Clamp(r[i] + std * (mix * shared[i] + (1 - mix) * nr[i]), 0, 1);
            g[i] = Math.Clamp(g[i] + std * (mix * shared[i] + (1 - mix) * ng[i]), 0, 1);
            b[i] = Math.Clamp(b[i] + std * (mix * shared[i] + (1 - mix) * nb[i]), 0, 1);
        }
    }
}
