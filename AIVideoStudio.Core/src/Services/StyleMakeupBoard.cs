using System.Text.Json;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>Path of a rendered grooming colour board and the hex colour chosen per field.</summary>
public sealed record StyleMakeupBoardResult(string Path, IReadOnlyDictionary<string, string> Colors);

/// <summary>Draws a colour board for the grooming fields from a style's own reference crop.</summary>
/// <remarks>
/// The board holds labelled rounded swatches with their hex values, so that the
/// compose model can read the colours directly instead of guessing them from text.
/// </remarks>
public static class StyleMakeupBoard
{
    /// <summary>A sample region, in NORMALISED coordinates, and how to score it.</summary>
    /// <param name="Label">Which grooming field the sample is evidence for.</param>
    /// <param name="Mode">How to reduce the region to one colour (see the switch below).</param>
    private sealed record Region(string Label, float Left, float Top, float Right, float Bottom, string Mode);

    /// <summary>Sample boxes relative to the face crop. All boxes of one field are
    /// pooled before the median is taken.</summary>
    private static readonly Region[] Regions =
    {
        // Hair in the top corners.
        new("hair", 0.02f, 0.02f, 0.22f, 0.24f, "dark"),
        new("hair", 0.78f, 0.02f, 0.98f, 0.24f, "dark"),

        // A band across the brows.
        new("brows", 0.24f, 0.12f, 0.76f, 0.24f, "dark"),

        // A band across both eyes.
        new("eyes", 0.22f, 0.28f, 0.78f, 0.44f, "dark"),

        // Cheeks below the eyes, where blush sits.
        new("blush", 0.10f, 0.50f, 0.36f, 0.70f, "red"),
        new("blush", 0.64f, 0.50f, 0.90f, 0.70f, "red"),

        // The most saturated pixels around the mouth.
        new("lips", 0.34f, 0.64f, 0.66f, 0.84f, "saturated"),

        // A central patch between the eyes and the lips.
        new("skin", 0.42f, 0.40f, 0.58f, 0.56f, "median"),
    };

    public static StyleMakeupBoardResult? Render(string cropPath, string outputPath, Action<string>? log = null, string? hairSourcePath = null, string? description = null)
    {
        using var crop = SKBitmap.Decode(cropPath);
        // SKBitmap.Decode returns null for a missing or unreadable file. Nothing is written in
        // that case.
        if (crop is null || crop.Width <= 0 || crop.Height <= 0)
        {
            log?.Invoke("妆容色板：无法读取脸部裁图。");
            return null;
        }

        // An optional hair-source image replaces the crop for the hair samples.
        using var hairSource = !string.IsNullOrWhiteSpace(hairSourcePath) && File.Exists(hairSourcePath)
            ? SKBitmap.Decode(hairSourcePath)
            : null;

        var colors = new Dictionary<string, SKColor>(StringComparer.Ordinal);
        var pixelsByLabel = new Dictionary<string, List<SKColor>>(StringComparer.Ordinal);

        foreach (var region in Regions)
        {
            // With a hair-source image, each of the two "hair" entries calls SampleHair, so its
            // pixel list enters the bucket twice. Doubling every value leaves the per-channel
            // median unchanged.
            var pixels = region.Label == "hair" && hairSource is not null
                ? SampleHair(hairSource)
                : Sample(crop, region);
            if (pixels.Count == 0 && region.Label == "hair" && hairSource is not null)
            {
                // A hair-source image without usable pixels falls back to the
                // crop's own hair boxes, so the field is never left empty.
                pixels = Sample(crop, region);
            }
            // A field with no opaque pixels gets no bucket. It is drawn as grey and left out of
            // the returned colours.
            if (pixels.Count == 0) continue;
            if (!pixelsByLabel.TryGetValue(region.Label, out var bucket))
            {
                pixelsByLabel[region.Label] = bucket = new List<SKColor>();
            }

            bucket.AddRange(pixels);
        }

        foreach (var entry in pixelsByLabel)
        {
            colors[entry.Key] = Median(entry.Value);
        }

        // A hair colour named in the grooming description wins over the sampled one.
        var descriptionHair = HairColorFromDescription(description);
        // This applies even when no hair pixels were sampled, so the hair field can come from text
        // alone.
        if (descriptionHair is not null)
        {
            colors["hair"] = descriptionHair.Value;
        }

        // The directory part is empty for a bare file name, and the file then goes to the working
        // directory.
        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Annotated swatches, not bare chips: the hex has to be legible as well
        // as the colour.
        using var surface = SKSurface.Create(new SKImageInfo(900, 440));
        var canvas = surface.Canvas;
        canvas.Clear(new SKColor(18, 18, 20));

        using var heading = new SKPaint { Color = new SKColor(245, 245, 248), TextSize = 24, IsAntialias = true };
        using var caption = new SKPaint { Color = new SKColor(160, 164, 176), TextSize = 14, IsAntialias = true };
        using var label = new SKPaint { Color = new SKColor(200, 204, 214), TextSize = 15, IsAntialias = true };
        using var hex = new SKPaint { Color = new SKColor(150, 154, 166), TextSize = 12, IsAntialias = true };

        canvas.DrawText("STYLE GROOMING COLOUR BOARD", 30, 42, heading);
        canvas.DrawText("Colour reference only: no face, identity, age, skin tone, hair shape, background or lighting.", 30, 68, caption);
        canvas.DrawText("Hair colour is approximate; the saved grooming description is authoritative.", 30, 90, caption);
        canvas.DrawText("Apply these colours to Reference 1's face with the authored placement.", 30, 112, caption);

        var fields = new[] { "hair", "brows", "eyes", "blush", "lips", "skin" };
        for (var i = 0; i < fields.Length; i++)
        {
            var field = fields[i];
            // The grey shown here is never added to colors, so the result's Colors holds only
            // fields that were sampled or named in the description.
            var colour = colors.TryGetValue(field, out var sample)
                ? sample
                : new SKColor(0x80, 0x80, 0x80);

            // Swatches sit 146 px apart and are 120 px wide. The sixth spans 754–874, inside the
            // 900 px canvas.
            var left = 24 + i * 146;
            using var fill = new SKPaint { Color = colour, IsAntialias = true };
            canvas.DrawRoundRect(new SKRect(left, 130, left + 120, 300), 12, 12, fill);
            canvas.DrawText(field.ToUpperInvariant(), left, 332, label);
            // Same hex form as the returned Colors, so the printed label and the dictionary value
            // agree.
            canvas.DrawText($"#{colour.Red:X2}{colour.Green:X2}{colour.Blue:X2}", left, 354, hex);
        }

        canvas.DrawText("Generated from the saved style reference; do not reconstruct the source face.", 30, 410, caption);

        using var image = surface.Snapshot();
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        if (encoded is null)
        {
            log?.Invoke("妆容色板：编码失败。");
            return null;
        }

        // File.Create replaces any existing board at this path.
        using (var stream = File.Create(outputPath))
        {
            encoded.SaveTo(stream);
        }

        return new StyleMakeupBoardResult(
            outputPath,
            colors.ToDictionary(pair => pair.Key, pair => $"#{pair.Value.Red:X2}{pair.Value.Green:X2}{pair.Value.Blue:X2}", StringComparer.Ordinal));
    }

    /// <summary>Hair colour from the saved grooming text.</summary>
    /// <remarks>
    /// Mapped COARSELY on purpose: the first matching tone wins. Platinum is
    /// checked before the generic blonde, and the specific browns before plain
    /// brown.
    /// </remarks>
    public static SKColor? HairColorFromDescription(string? description)
    {
        if (string.IsNullOrWhiteSpace(description)) return null;

        var text = description.ToLowerInvariant();
        // Hair only — the clause ends where makeup begins.
        var hair = text.IndexOf("hair:", StringComparison.Ordinal);
        // Without a "hair:" marker the whole lowercased description is searched, makeup text
        // included.
        if (hair >= 0)
        {
            text = text[(hair + "hair:".Length)..];
            var end = text.IndexOf("makeup:", StringComparison.Ordinal);
            // Only a "makeup:" after the hair marker ends the clause. Without one, the rest of the
            // text is kept.
            if (end >= 0) text = text[..end];
        }

        if (text.Contains("platinum")) return new SKColor(0xD9, 0xC4, 0x9B);
        if (text.Contains("blonde") || text.Contains("blond")) return new SKColor(0xC9, 0xA9, 0x6A);
        // Black is tested before the browns. "black," catches a list form such as "black, wavy"
        // that lacks the word "hair".
        if (text.Contains("black hair") || text.Contains("black,")) return new SKColor(0x1A, 0x15, 0x12);
        if (text.Contains("dark brown")) return new SKColor(0x3A, 0x24, 0x18);
        if (text.Contains("medium brown")) return new SKColor(0x6B, 0x4A, 0x32);
        if (text.Contains("light brown")) return new SKColor(0x8A, 0x64, 0x48);
        if (text.Contains("chestnut")) return new SKColor(0x5A, 0x34, 0x24);
        if (text.Contains("auburn") || text.Contains("red hair") || text.Contains("copper hair")) return new SKColor(0x7A, 0x3A, 0x24);
        if (text.Contains("silver hair") || text.Contains("grey hair") || text.Contains("gray hair")) return new SKColor(0x8A, 0x8A, 0x8A);
        // Bare "brown" must stay last, or it would shadow the dark, medium and light browns and
        // chestnut above it.
        if (text.Contains("brown")) return new SKColor(0x5A, 0x3A, 0x28);

        return null;
    }

    /// <summary>Collects hair pixels from the side masses of a hair-source image.</summary>
    private static List<SKColor> SampleHair(SKBitmap bitmap)
    {
        // Two upper side masses and two lower side masses.
        var hairMassRegions = new (float Left, float Top, float Right, float Bottom)[]
        {
            (0.02f, 0.18f, 0.18f, 0.64f),
            (0.82f, 0.18f, 0.98f, 0.64f),
            (0.06f, 0.55f, 0.26f, 0.86f),
            (0.74f, 0.55f, 0.94f, 0.86f),
        };

        var mass = new List<SKColor>();
        foreach (var (fl, ft, fr, fb) in hairMassRegions)
        {
            // Right and bottom are clamped to at least left and top, so each box covers one or
            // more pixels even on a tiny image. Sampling every second pixel quarters the work.
            var left = Math.Clamp((int)(bitmap.Width * fl), 0, bitmap.Width - 1);
            var right = Math.Clamp((int)(bitmap.Width * fr), left, bitmap.Width - 1);
            var top = Math.Clamp((int)(bitmap.Height * ft), 0, bitmap.Height - 1);
            var bottom = Math.Clamp((int)(bitmap.Height * fb), top, bitmap.Height - 1);

            for (var y = top; y <= bottom; y += 2)
            {
                for (var x = left; x <= right; x += 2)
                {
                    var pixel = bitmap.GetPixel(x, y);
                    if (pixel.Alpha < 96) continue;

                    var min = Math.Min(pixel.Red, Math.Min(pixel.Green, pixel.Blue));
                    var max = Math.Max(pixel.Red, Math.Max(pixel.Green, pixel.Blue));
                    var luma = pixel.Red * 0.299d + pixel.Green * 0.587d + pixel.Blue * 0.114d;
                    // Saturated, or anything short of near-white.
                    if (max - min >= 18 || luma <= 232d) mass.Add(pixel);
                }
            }
        }

        if (mass.Count == 0) return mass;
        // Drop the brightest tenth and the darkest tenth and keep what is left.
        var ordered = mass.OrderBy(pixel => pixel.Red * 0.299d + pixel.Green * 0.587d + pixel.Blue * 0.114d).ToList();
        // Trims a tenth from each end, at least one pixel. With 25 pixels, trim = 2 and 21 are
        // kept. With a single pixel, Skip(1) returns an empty list, and Render then falls back to
        // the crop's own hair boxes.
        var trim = Math.Max(1, ordered.Count / 10);
        return ordered.Skip(trim).Take(Math.Max(1, ordered.Count - trim * 2)).ToList();
    }

    private static List<SKColor> Sample(SKBitmap bitmap, Region region)
    {
        // Same clamping as SampleHair. A 1×1 crop yields a single pixel for every region.
        var left = Math.Clamp((int)(bitmap.Width * region.Left), 0, bitmap.Width - 1);
        var right = Math.Clamp((int)(bitmap.Width * region.Right), left, bitmap.Width - 1);
        var top = Math.Clamp((int)(bitmap.Height * region.Top), 0, bitmap.Height - 1);
        var bottom = Math.Clamp((int)(bitmap.Height * region.Bottom), top, bitmap.Height - 1);

        var all = new List<SKColor>();
        for (var y = top; y <= bottom; y += 2)
        {
            for (var x = left; x <= right; x += 2)
            {
                var pixel = bitmap.GetPixel(x, y);
                if (pixel.Alpha < 96) continue; // ignore transparency slivers
                all.Add(pixel);
            }
        }

        if (all.Count == 0) return all;

        // Pick the pixels that ARE the colour the region is named for, rather
        // than averaging the region — an average is how a brow becomes grey
        // and a lip box reads as skin. A third is kept (a quarter for blush).
        return region.Mode switch
        {
            "dark" => all.OrderBy(pixel => pixel.Red * 0.299d + pixel.Green * 0.587d + pixel.Blue * 0.114d)
                          .Take(Math.Max(1, all.Count / 3)).ToList(),
            "saturated" => all.OrderByDescending(pixel => Math.Max(pixel.Red, Math.Max(pixel.Green, pixel.Blue))
                                                          - Math.Min(pixel.Red, Math.Min(pixel.Green, pixel.Blue)))
                              .Take(Math.Max(1, all.Count / 3)).ToList(),
            "red" => all.OrderByDescending(pixel => pixel.Red - (pixel.Green + pixel.Blue) / 2d)
                        .Take(Math.Max(1, all.Count / 4)).ToList(),
            _ => all,
        };
    }

    private static SKColor Median(List<SKColor> pixels)
    {
        // Render only calls this with non-empty buckets, so the grey is a guard.
        if (pixels.Count == 0) return new SKColor(0x80, 0x80, 0x80);

        byte Med(IEnumerable<byte> values)
        {
            var sorted = values.OrderBy(value => value).ToArray();
            // For an even count this takes the upper of the two middle values. Each channel is
            // taken on its own, so the result may not match any sampled pixel.
            return sorted[sorted.Length / 2];
        }

        return new SKColor(
            Med(pixels.Select(pixel => pixel.Red)),
            Med(pixels.Select(pixel => pixel.Green)),
            Med(pixels.Select(pixel => pixel.Blue)));
    }
}
