/*
 * Chooses which image stands for the person's identity in one shot of the fast replicate flow. It
 * uses a face-detector crop when a face is found, and otherwise a vision-model verdict on whether
 * a head is visible. ResolveAsync runs face detection on the identity reference and then on the
 * photography reference. Only when neither yields a face does it call AuthorAsync, which hashes
 * the file bytes and either returns a verdict from a process-wide cache or sends Instructions
 * through the supplied author delegate and parses the reply with Parse. A visible head is then cut
 * out by CropHead into the work directory, with the whole reference as an optional fallback.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Per-image head judgement for the fast replicate flow. One vision read
/// (memoised by file hash) decides whether the photography reference carries a
/// visible head and hands over the head box, so the caller can decide whether
/// the shoot is genuinely headless.
/// </summary>
public static class PhotoHeadVisibility
{
    /// <summary>
    /// The author instruction for the head judgement: one short JSON object.
    /// </summary>
    public const string Instructions =
        """
        You inspect one photography reference for a clothing shoot. Return one JSON object only, with no markdown.
        {
          "headVisible": true or false,
          "headBox": {"left": number, "top": number, "width": number, "height": number} or null,
          "reason": "one short sentence"
        }
        headVisible is true whenever any real human head or face is visible, including when the face is covered by a phone, turned away, partly cropped, small in the frame, or seen in a mirror. A visible neck and shoulders alone is not a head.
        Do not count a printed, embroidered, illustrated or graphic face on clothing, a logo, a doll, a poster, a mannequin or any picture as a human head.
        headVisible is false only when the frame contains no real human head at all: a neck-down or lower-body crop, a flat product, a hanging garment, a headless mannequin, an empty scene, or a product-only still life.
        headBox is the visible head and hair bounding box in percentages of the image width and height (left/top/width/height, 0-100), including hair. Use null when headVisible is false.
        Do not identify the person and do not describe clothing, identity, pose or scene.
        """;

    /// <summary>
    /// Clause for a reference where face detection read no face but a head may
    /// still be visible. It tells the model to look for the head itself instead
    /// of presupposing one.
    /// </summary>
    public const string SceneInstruction =
        """
         IDENTITY VISIBILITY — automatic face detection could not read a face in the photography reference, but a head may still be visible: the face can be covered by a phone, turned away, small, partly cropped, or seen in a mirror. Inspect the reference yourself. If any real human head, face or hair is visible, keep the complete visible head including hair in every shot, never describe this shoot as headless, and never crop the head out; ignore printed, embroidered or illustrated faces on clothing. Only when the frame truly contains no real human head (neck-down or lower-body crop, flat product, headless mannequin or no person) may you author a headless body.
        """;

    /// <summary>
    /// Clause for a shot whose visible head was preserved from the reference.
    /// It keeps the head and forbids copying the phone, hand, mirror, pose or
    /// background.
    /// </summary>
    public const string PromptClause =
        """
         IDENTITY VISIBILITY — @Image1 is the visible head and hair authority for this shot. The face may be partly covered by a phone, turned away, small or seen in a mirror; preserve the visible head shape, hair, skin tone and any visible facial features, and never crop the head out or omit it. Do not copy the phone, hand, mirror, pose or background from @Image1.
        """;

    /// <summary>One model judgement of a photography reference's head.</summary>
    public sealed record HeadVisibility(bool HeadVisible, HeadBox? Box, string Reason);

    /// <summary>Head bounding box as percentages of the image size (0–100).</summary>
    public sealed record HeadBox(double Left, double Top, double Width, double Height);

    /// <summary>
    /// What one job should use as its identity: genuinely headless, a derived
    /// head crop, or — only when the reference demonstrably has a head — the
    /// shared reference itself as the conservative last resort.
    /// </summary>
    public sealed record ResolvedIdentity(bool Headless, string? IdentityPath, string? SourcePath, bool FaceMayBeCovered, string Decision);

    /// <summary>
    /// Per-scene identity selection for the fast replicate flow. A detected
    /// face yields a derived head crop. Otherwise a model read decides: no
    /// visible head or a failed read means headless; a visible head yields a
    /// crop of the head box, or the whole reference when the crop is unusable
    /// and the full-reference fallback is allowed.
    /// </summary>
    public static async Task<ResolvedIdentity> ResolveAsync(
        string referencePath,
        string identityReferencePath,
        string workDirectory,
        int index,
        Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>> author,
        Action<string>? log,
        CancellationToken cancellationToken,
        bool allowFullReferenceFallback = true)
    {
        // These guards run before any file or detector access, so blank paths or a null delegate
        // fail at once rather than partway through detection.
        ArgumentException.ThrowIfNullOrWhiteSpace(referencePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(identityReferencePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(workDirectory);
        ArgumentNullException.ThrowIfNull(author);
        // faceError is never reset between candidates, so the log at the end of the loop shows the
        // last failure message even if a later candidate simply found no face.
        IReadOnlyList<FaceBox> faces = [];
        var faceError = string.Empty;
        // The identity reference is tried first, so a face there wins over one in the photography
        // reference.
        foreach (var candidate in FaceCandidates(identityReferencePath, referencePath))
        {
            if (!File.Exists(candidate))
            {
                // Missing files are skipped; if referencePath is missing too, the file read in
                // AuthorAsync throws, and that failure lands in the general catch below as a
                // headless "visibility-unknown" result.
                continue;
            }
            // With no detector available, the message is recorded and the loop moves on, so the
            // model read still decides the shot.
            var detector = HeadCrop.Faces;
            if (detector is null)
            {
                faceError = "人脸检测不可用";
                continue;
            }
            try
            {
                // A detector that implements IFaceBoxLocatorStrict is called through
                // LocateRequired; any exception becomes an empty result, so detection failures
                // fall through to the model read instead of aborting.
                faces = detector is IFaceBoxLocatorStrict strict ? strict.LocateRequired(candidate) : detector.Locate(candidate);
            }
            catch (Exception exception)
            {
                faceError = exception.Message;
                faces = [];
            }
            if (faces.Count == 0)
            {
                continue;
            }
            // Each shot's derived face crop goes under its own shot-index folder.
            var fastRoot = Path.Combine(workDirectory, "fast-replicate-identity", "shot-" + index);
            var derived = candidate;
            try
            {
                // A null result or an exception leaves derived as the uncropped candidate, so a
                // detected face always yields a non-headless identity.
                derived = HeadCrop.DeriveFaceOnly(candidate, fastRoot, log, null) ?? candidate;
            }
            catch (Exception exception)
            {
                log?.Invoke($"复刻快路：第 {index} 张头像裁切失败，改用参考图本身：{exception.Message}");
            }
            // SourcePath is referencePath even when the face was found in the identity reference.
            return new ResolvedIdentity(false, derived, referencePath, false, "face");
        }
        // The detector error is wrapped in brackets only when there is one, so a plain "no face"
        // log carries no empty brackets.
        var detailError = string.IsNullOrWhiteSpace(faceError) ? "" : $"（{faceError}）";
        log?.Invoke($"复刻快路：第 {index} 张参考图没有检测到可用人脸{detailError}，正在确认参考图里是否仍有可见头部…");
        HeadVisibility verdict;
        try
        {
            verdict = await AuthorAsync(referencePath, author, log, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown here so the general catch below cannot turn it into a
            // headless result.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure, including a missing file, an author error or the
            // VideoStudioException that Parse throws on unreadable output, continues the shot as
            // headless.
            log?.Invoke($"复刻快路：第 {index} 张头部可见性判定失败，按无头复刻继续：{exception.Message}");
            return new ResolvedIdentity(true, null, null, false, "visibility-unknown");
        }
        if (!verdict.HeadVisible)
        {
            log?.Invoke($"复刻快路：第 {index} 张参考图确认没有可见头部，按无头复刻。{verdict.Reason}");
            return new ResolvedIdentity(true, null, null, false, "no-head");
        }
        // Head crops share one folder; CropHead puts the shot index and a content hash in the file
        // name, so shots do not overwrite each other.
        var faceOnlyRoot = Path.Combine(workDirectory, "fast-replicate-identity");
        // verdict.Box can be null even for a visible head, in which case CropHead falls back to
        // its default upper-centre region.
        var crop = CropHead(referencePath, faceOnlyRoot, verdict.Box, index);
        if (string.IsNullOrWhiteSpace(crop))
        {
            if (!allowFullReferenceFallback)
            {
                log?.Invoke($"复刻快路：第 {index} 张头部框不可用，V2 严格模式不使用整图兜底。");
                // This is the only headless result that still carries SourcePath, which lets the
                // caller tell "head seen but not cropped" apart from "no head".
                return new ResolvedIdentity(true, null, referencePath, false, "head-crop-unavailable");
            }
            crop = referencePath;
            log?.Invoke($"复刻快路：第 {index} 张头部框不可用，改用整张参考图作为身份。");
        }
        log?.Invoke($"复刻快路：第 {index} 张参考图仍有可见头部，保留头部并按参考图裁身份。{verdict.Reason}");
        // FaceMayBeCovered is true only on this path, where the model saw a head that the detector
        // could not read.
        return new ResolvedIdentity(false, crop, referencePath, true, "head-fallback");
    }

    /// <summary>
    /// The one memoised head read for a photography reference: same file,
    /// same question. Safe to share across every fast job in a run.
    /// </summary>
    public static async Task<HeadVisibility> AuthorAsync(
        string imagePath,
        Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>> author,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // The cache key is the content hash rather than the path, so copies of one image share a
        // verdict and a file edited in place gets a fresh read.
        var fullPath = Path.GetFullPath(imagePath);
        var bytes = await File.ReadAllBytesAsync(fullPath, cancellationToken).ConfigureAwait(false);
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        if (Cache.TryGetValue(hash, out var cached))
        {
            return cached;
        }
        // The request pairs the fixed Instructions with one media binding that carries the full
        // path and the same hash.
        var binding = new StyleOutfitMediaBinding(1, "head-visibility", "photography reference; decide only whether a human head is visible", fullPath, hash, null);
        var request = new StyleOutfitAuthorRequest(Instructions, "{\"purpose\":\"head-visibility\"}", [binding]);
        var response = await author(request, 1, cancellationToken).ConfigureAwait(false);
        var verdict = Parse(response.Raw);
        // When the cache reaches CacheLimit entries it is emptied completely rather than trimmed
        // by one, which bounds memory at the cost of re-reading images after a clear.
        if (Cache.Count >= CacheLimit)
        {
            Cache.Clear();
        }
        Cache[hash] = verdict;
        log?.Invoke($"复刻快路：头部可见性判定 headVisible={verdict.HeadVisible}（{verdict.Reason}）。");
        return verdict;
    }

    /// <summary>
    /// Turns raw model text into a verdict. For example, "```json\n{...}\n```" loses its first line
    /// and trailing fence, and any prose around the object is cut off at the first '{' and the last
    /// '}'.
    /// </summary>
    public static HeadVisibility Parse(string raw)
    {
        var jsonText = raw.Trim();
        if (jsonText.StartsWith("```", StringComparison.Ordinal))
        {
            var newline = jsonText.IndexOf('\n');
            if (newline >= 0)
            {
                jsonText = jsonText[(newline + 1)..];
            }
            if (jsonText.EndsWith("```", StringComparison.Ordinal))
            {
                jsonText = jsonText[..^3];
            }
        }
        var start = jsonText.IndexOf('{');
        var end = jsonText.LastIndexOf('}');
        if (start >= 0 && end > start)
        {
            // The slice is taken only when both braces exist in order; otherwise the text goes to
            // the parser unchanged and fails there.
            jsonText = jsonText[start..(end + 1)];
        }
        JsonObject root;
        try
        {
            root = JsonNode.Parse(jsonText) as JsonObject ?? throw new InvalidOperationException("not a JSON object");
        }
        catch (Exception exception)
        {
            // Both malformed JSON and a non-object root surface as one VideoStudioException with
            // code HeadVisibilityInvalid.
            throw new VideoStudioException("参考图头部判断失败，本次没有提交图片，请重试。", "HeadVisibilityInvalid", exception);
        }
        // A missing or unrecognised visibility value counts as false, so an ambiguous reply is
        // treated as headless.
        var visible = Bool(Prop(root, "headVisible", "head_visible", "hasHead", "has_head", "visible")) ?? false;
        // The box is read only for a visible head, so a box sent alongside false is ignored.
        var box = visible ? ReadBox(Prop(root, "headBox", "head_box", "box") as JsonObject) : null;
        var reason = Text(Prop(root, "reason", "note", "explanation")) ?? "";
        // The reason is capped at 160 characters because it is echoed into logs.
        if (reason.Length > 160)
        {
            reason = reason[..160];
        }
        return new HeadVisibility(visible, box, reason);
    }

    /// <summary>
    /// Crops the reference's visible head from its own pixels, with a margin
    /// so hair and chin ride along. Returns null when the box or image is
    /// unusable.
    /// </summary>
    public static string? CropHead(string sourcePath, string targetDirectory, HeadBox? box, int index)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return null;
        }
        using var decoded = HeadCrop.DecodeBitmap(sourcePath);
        // Images under 32 pixels on either side are rejected before any box arithmetic.
        if (decoded is null || decoded.Width < 32 || decoded.Height < 32)
        {
            return null;
        }
        double left, top, width, height;
        // A box must exceed 1 percent in both width and height; otherwise the default region spans
        // 20–80 percent across and the top 45 percent.
        if (box is { Width: > 1, Height: > 1 })
        {
            left = box.Left;
            top = box.Top;
            width = box.Width;
            height = box.Height;
        }
        else
        {
            // Model said a head is visible but gave no usable box: take the
            // conventional upper-centre slab rather than the whole frame.
            left = 20;
            top = 0;
            width = 60;
            height = 45;
        }
        // The box grows by 28 percent of its width on each side, 45 percent of its height above
        // for hair and 28 percent below for the chin. For example, left 40, top 10, width 20,
        // height 20 becomes roughly 34.4–65.6 across and 1–35.6 down, about 312×519 pixels on a
        // 1000×1500 image.
        var marginX = width * 0.28;
        var marginTop = height * 0.45;
        var marginBottom = height * 0.28;
        // Each edge is clamped into the frame, and right and bottom are kept at least 0.001 past
        // left and top, so the rectangle stays non-empty before conversion to pixels.
        var unitLeft = Math.Clamp((left - marginX) / 100.0, 0, 0.999);
        var unitTop = Math.Clamp((top - marginTop) / 100.0, 0, 0.999);
        var unitRight = Math.Clamp((left + width + marginX) / 100.0, unitLeft + 0.001, 1);
        var unitBottom = Math.Clamp((top + height + marginBottom) / 100.0, unitTop + 0.001, 1);
        var x = (int)Math.Floor(unitLeft * decoded.Width);
        var y = (int)Math.Floor(unitTop * decoded.Height);
        var right = (int)Math.Ceiling(unitRight * decoded.Width);
        var bottom = (int)Math.Ceiling(unitBottom * decoded.Height);
        // Capping at Width - x and Height - y keeps the source rectangle inside the bitmap after
        // Ceiling rounds the far edges up.
        var cropWidth = Math.Clamp(right - x, 1, decoded.Width - x);
        var cropHeight = Math.Clamp(bottom - y, 1, decoded.Height - y);
        // Crops under 32 pixels on a side return null, which ResolveAsync treats as an unusable
        // box.
        if (cropWidth < 32 || cropHeight < 32)
        {
            return null;
        }
        Directory.CreateDirectory(targetDirectory);
        // The file name combines the shot index with the first 12 hex characters of the content
        // hash, so a repeat request for the same image and shot returns the existing file without
        // re-encoding.
        var shortHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(sourcePath)))[..12];
        var destination = Path.Combine(targetDirectory, $"identity-head-{index}-{shortHash}.jpg");
        if (File.Exists(destination))
        {
            return destination;
        }
        using var cropped = new SKBitmap(cropWidth, cropHeight, isOpaque: false);
        using (var canvas = new SKCanvas(cropped))
        {
            // The source rectangle is scaled one-to-one into a bitmap of exactly the crop size.
            canvas.DrawBitmap(decoded, new SKRect(x, y, x + cropWidth, y + cropHeight), new SKRect(0, 0, cropWidth, cropHeight));
        }
        using var image = SKImage.FromBitmap(cropped);
        using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, 92);
        // The JPEG is written to a uniquely named temporary file and then moved over the
        // destination, so readers never see a half-written crop. The finally block removes any
        // leftover temporary file, and any write failure returns null.
        var temporary = $"{destination}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var input = File.Create(temporary))
            {
                encoded.SaveTo(input);
            }
            File.Move(temporary, destination, true);
            return destination;
        }
        catch
        {
            return null;
        }
        finally
        {
            try
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch
            {
                // Best effort cleanup only.
            }
        }
    }

    private static IEnumerable<string> FaceCandidates(string identityReferencePath, string referencePath)
    {
        yield return identityReferencePath;
        // The paths are compared after full-path resolution, case-insensitively only on Windows,
        // so the same file is never run through the detector twice.
        if (!string.Equals(Path.GetFullPath(identityReferencePath), Path.GetFullPath(referencePath), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            yield return referencePath;
        }
    }

    /// <summary>
    /// Exact names are tried in order first, skipping JSON nulls. A case-insensitive scan follows,
    /// so "HeadVisible" still matches "headVisible"; that second pass can return a null value.
    /// </summary>
    private static JsonNode? Prop(JsonObject root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetPropertyValue(name, out var node) && node is not null)
            {
                return node;
            }
        }
        foreach (var pair in root)
        {
            if (names.Any(name => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)))
            {
                return pair.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Accepts JSON booleans, "true"/"false" strings in any case, "1"/"yes"/"0"/"no", and numbers,
    /// where any nonzero value is true. Anything else yields null, which Parse treats as false.
    /// </summary>
    private static bool? Bool(JsonNode? node)
    {
        if (node is JsonValue value)
        {
            if (value.TryGetValue<bool>(out var boolean))
            {
                return boolean;
            }
            if (value.TryGetValue<string>(out var text))
            {
                if (bool.TryParse(text, out boolean))
                {
                    return boolean;
                }
                if (text is "1" or "yes" or "true")
                {
                    return true;
                }
                if (text is "0" or "no" or "false")
                {
                    return false;
                }
            }
            if (value.TryGetValue<double>(out var number))
            {
                return number != 0;
            }
        }
        return null;
    }

    private static string? Text(JsonNode? node)
    {
        // Only JSON strings count; a number or an object yields null, which Parse turns into an
        // empty reason.
        if (node is not JsonValue value || !value.TryGetValue<string>(out var text))
        {
            return null;
        }
        return text.Trim();
    }

    private static double? Number(JsonObject root, params string[] names)
    {
        if (Prop(root, names) is JsonValue value)
        {
            if (value.TryGetValue<double>(out var number))
            {
                return number;
            }
            // Numeric strings are parsed with the invariant culture, so "12.5" reads the same on
            // any machine locale.
            if (value.TryGetValue<string>(out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
        }
        return null;
    }

    private static HeadBox? ReadBox(JsonObject? box)
    {
        if (box is null)
        {
            return null;
        }
        // Each edge accepts a short alias, such as x for left or w for width.
        var boxLeft = Number(box, "left", "x");
        var boxTop = Number(box, "top", "y");
        var boxWidth = Number(box, "width", "w");
        var boxHeight = Number(box, "height", "h");
        var boxRight = Number(box, "right", "x2");
        var boxBottom = Number(box, "bottom", "y2");
        if (boxLeft is null || boxTop is null)
        {
            return null;
        }
        // A missing width or height is derived from right or bottom; for example, left 30 and
        // right 50 give width 20. If neither form is present, the box is dropped.
        boxWidth ??= boxRight - boxLeft;
        boxHeight ??= boxBottom - boxTop;
        if (boxWidth is null || boxHeight is null)
        {
            return null;
        }
        // Tolerate 0–1 unit coordinates as well as the 0–100 percentages the
        // prompt asks for.
        if (new[] { boxLeft.Value, boxTop.Value, boxWidth.Value, boxHeight.Value }.All(value => value is >= 0 and <= 1.5))
        {
            boxLeft *= 100;
            boxTop *= 100;
            boxWidth *= 100;
            boxHeight *= 100;
        }
        // Left and top are capped at 98 so at least 2 percent remains for the size. Width and
        // height are kept between 2 and the remaining extent; for example, left 95 with width 20
        // becomes width 5.
        var left = Math.Clamp(boxLeft.Value, 0, 98);
        var top = Math.Clamp(boxTop.Value, 0, 98);
        var width = Math.Clamp(boxWidth.Value, 2, 100 - left);
        var height = Math.Clamp(boxHeight.Value, 2, 100 - top);
        if (width < 2 || height < 2)
        {
            return null;
        }
        return new HeadBox(left, top, width, height);
    }

    /// <summary>
    /// The cache is keyed by the uppercase hex SHA-256 of the file bytes and is shared by every
    /// caller in the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HeadVisibility> Cache = new(StringComparer.Ordinal);
    private const int CacheLimit = 256;
}
