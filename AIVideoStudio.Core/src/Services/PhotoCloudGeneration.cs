/*
 * Turns user-supplied photo inputs into labelled prompt text and analysis images.
 * PhotoAuxiliaryBindings checks each auxiliary input against its normalized media entry and emits
 * an @Image label, with lock wording for background and grooming roles. PhotoClothingDetails
 * supplies fixed evidence wording and labels full clothing inputs. It also cuts a clothing photo
 * into PNG crops, each passed through the analysis compressor and returned with a label stating
 * its region and its limits as evidence.
 */
using AIVideoStudio.Core.Models;
namespace AIVideoStudio.Core.Services;
public static class PhotoAuxiliaryBindings
{
    public static string Serialize(StyleOutfitInputs inputs, StyleOutfitAuthorRequest request, IReadOnlyCollection<string>? includeIds = null)
    {
        // The background count covers every auxiliary, including ones skipped by includeIds. So
        // the multi-plate wording is chosen even when only one plate ends up serialized.
        var clauses = new List<string>(); int backgrounds = (inputs.Auxiliary ?? Array.Empty<StyleOutfitAuthority>()).Count(a => a.Role.Contains("background", StringComparison.OrdinalIgnoreCase));
        foreach (var auxiliary in inputs.Auxiliary ?? Array.Empty<StyleOutfitAuthority>())
        {
            if (includeIds != null && !includeIds.Contains(auxiliary.Id)) continue;
            var authority = "explicit " + auxiliary.Role + " authority only; not identity, product or photographic style evidence"; var normalized = request.Media.SingleOrDefault(x => x.SourceId == auxiliary.Id);
            // SingleOrDefault throws if two media share the source id. A missing entry, an index
            // outside 1..Media.Count, or differing authority text, path or case-insensitive hash
            // fails the whole call instead of labelling the wrong image.
            if (normalized == null || normalized.Index < 1 || normalized.Index > request.Media.Count || normalized.Authority != authority || normalized.Path != auxiliary.Image.Path || !normalized.Sha256.Equals(auxiliary.Image.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Explicit photo authority changed: " + auxiliary.Id);
            var label = $"@Image{normalized.Index} [{normalized.Authority}]"; if (auxiliary.Role.Contains("background", StringComparison.OrdinalIgnoreCase)) label += backgrounds > 1 ? " BACKGROUND CONTENT LOCK — this is one of the supplied background plates. Only the plate named in this shot's BACKGROUND PLATE FOR THIS SHOT clause may appear in this shot; ignore every other supplied plate, never blend two plates in one frame and never let another plate supply the wall, floor, light direction or props. Reproduce only the surfaces, objects, architecture and light actually visible in the named plate; do not add, complete or extend it into a room, wall, corner, doorway, window, floor, horizon, furniture or props that the plate does not show. If the named plate is plain white or seamless, keep exactly one uninterrupted white surface with no wall/floor seam, corner, baseboard, horizon or gradient; only a soft contact shadow at the feet is allowed." : " BACKGROUND CONTENT LOCK — this plate is the sole environment for the batch. Reproduce only the surfaces, objects, architecture and light actually visible in it; do not add, complete or extend it into a room, wall, corner, doorway, window, floor, horizon, furniture or props that the plate does not show. If the plate is plain white or seamless, keep exactly one uninterrupted white surface with no wall/floor seam, corner, baseboard, horizon or gradient; only a soft contact shadow at the feet is allowed.";
            // A role containing both words receives both lock texts, background first.
            if (auxiliary.Role.Contains("grooming", StringComparison.OrdinalIgnoreCase)) label += " GROOMING AUTHORITY — this board supplies the hairstyle and makeup design for the batch only: apply its hair length, parting, texture, styling and makeup design to the identity face, and keep one identical hairstyle and makeup in every shot. It is never a face, skin tone, identity or body source, and nothing may be copied from it as a person.";
            PhotoEnglish.Validate(label); clauses.Add(label);
        }
        // Returns an empty string when no auxiliary is included.
        return string.Join(" ", clauses);
    }
}
internal static class PhotoClothingDetails
{
    public const string EvidenceInstructions = "[Clothing evidence boundaries] Full-input views retain each supplied image's complete frame; a user-supplied detail may itself show only part of the garment. Automatic crops are optional observations of their parent @source, never additional garments or complete designs. Their artificial boundaries may truncate logos, prints, embroidery, lettering, seams and texture.\r\nLocate each detail in the complete garment view before describing its position, size, continuity or extent. A user detail can confirm local appearance but cannot establish whole-garment coverage. Do not reconstruct a complete logo, motif, word, repeat pattern or garment structure from a fragment; do not treat a crop edge as a design edge, or infer missing/absent decoration from a crop. Do not turn a guessed graphic subject or brand into a redraw instruction in clothing_lock. Omit uncertain specifics and require preservation from the original images; a recognized main garment remains usable when optional details are unclear. If observations conflict, retain only facts supported by the complete source context rather than merging incompatible details.";
    /// <summary>
    /// The detail role is labelled as local evidence of unknown extent. Any other role is labelled
    /// as the complete frame that automatic crops refer back to.
    /// </summary>
    public static string OriginalLabel(int source, string role) => $"@source{source} role={role} view=full-input; " + (role == "detail" ? "user-supplied detail, complete supplied frame; local evidence only, whole-garment extent unknown" : "complete supplied frame; context for paired automatic crops");
    /// <summary>
    /// This is an iterator, so decoding starts only when enumeration begins and the bitmap is
    /// disposed when it ends. Each crop file is written only as its item is reached, so a partly
    /// enumerated result leaves later files unwritten.
    /// </summary>
    public static IEnumerable<AnalysisMedia> Prepare(string original, string directory, int source, bool focused = false)
    {
        using var bitmap = SkiaSharp.SKBitmap.Decode(original) ?? throw new IOException("服装原图无法读取");
        (double Top, double Height)[] regions = [(0, .5)];
        for (int i = 0; i < regions.Length; i++)
        {
            var (top, height) = regions[i];
            // SKRectI takes left, top, right, bottom, so the second tuple value acts as the bottom
            // edge fraction. For a 1000-pixel-high image the region is rows 0 to 500. Math.Max
            // keeps a one-pixel-high image from producing an empty rectangle.
            var rect = new SkiaSharp.SKRectI(0, (int)(bitmap.Height * top), bitmap.Width, Math.Max(1, (int)(bitmap.Height * height)));
            using var crop = new SkiaSharp.SKBitmap();
            // A failed extraction of this main crop ends enumeration with an error, whereas the
            // focused crops below are just skipped.
            if (!bitmap.ExtractSubset(crop, rect)) throw new IOException("服装细节补充读取失败");
            var path = System.IO.Path.Combine(directory, $"source-{source}-clothing-detail-{i + 1}.png");
            using var image = SkiaSharp.SKImage.FromBitmap(crop);
            using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            // File.Create replaces any earlier crop with the same source and index.
            using (var output = File.Create(path)) data.SaveTo(output);
            var analysis = AnalysisPath(path);
            // A crop whose analysis copy is too large is dropped without error. Invariant
            // formatting keeps a decimal point in the coordinates regardless of culture.
            if (analysis is not null) yield return AnalysisMedia.Image(analysis, FormattableString.Invariant($"@source{source} role=clothing-detail same original; x=0..1 y={top:0.00}..{height:0.00}; analysis supplement only; crop_boundary=artificial; may truncate logos, prints, embroidery and lettering; confirm extent in full-input @source{source}; duplicated structures are not additional items"));
        }
        if (!focused) yield break;
        (double Left, double Right, int Index)[] focusedRegions = [(0, .6, 1), (.4, 1, 2)];
        foreach (var (left, right, index) in focusedRegions)
        {
            var rect = new SkiaSharp.SKRectI((int)(bitmap.Width * left), 0, (int)(bitmap.Width * right), (int)(bitmap.Height * .65));
            using var crop = new SkiaSharp.SKBitmap();
            if (!bitmap.ExtractSubset(crop, rect)) continue;
            var path = System.IO.Path.Combine(directory, $"source-{source}-clothing-local-detail-{index}.png");
            using var image = SkiaSharp.SKImage.FromBitmap(crop);
            using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            using (var output = File.Create(path)) data.SaveTo(output);
            var analysis = AnalysisPath(path);
            if (analysis is not null) yield return AnalysisMedia.Image(analysis, FormattableString.Invariant($"@source{source} role=clothing-local-detail same original; x={left:0.00}..{right:0.00} y=0..0.65; analysis supplement only; crop_boundary=artificial; may truncate logos, prints, embroidery and lettering; locate each detail and confirm extent in full-input @source{source}, not an additional item or different wearing state"));
        }
    }
    private static string? AnalysisPath(string path)
    {
        var analysis = ImageCompressor.PrepareForAnalysis(path, System.IO.Path.ChangeExtension(path, null) + "-analysis", maximumLongEdge: 1280);
        // The copy is scaled to at most 1280 pixels on the long edge. A result over 8388608 bytes
        // (8 MiB) returns null, and the caller leaves that crop out.
        return new FileInfo(analysis).Length <= 8388608 ? analysis : null;
    }
}
