/*
 * Produces a cover poster in two paid image-provider calls, with all output kept inside this
 * account's workspace. The first call renders an evolved full look from the identity and style
 * references. The second composites the poster from identity, that look, optional grooming, and
 * either the style reference or a background plate. GenerateAsync serializes work per normalized
 * output path, and GenerateCoreAsync fingerprints every input into a signature kept in a JSON
 * receipt beside the output. The receipt is saved before any provider call and again after each
 * phase, so a retry with unchanged inputs reuses finished work instead of paying twice.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

// Cover poster = hero first-frame composited with the current direction's performance/outfit/styling.
// Reuses the first-frame provider and reaches only this account's workspace path.
public sealed class CoverPosterGenerator
{
    /// <summary>
    /// One semaphore per normalized output path, shared by every instance in the process; entries
    /// are added but never removed here.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);
    /// <summary>
    /// Signature pins the inputs; the Look and Poster pairs are filled in as each paid phase
    /// finishes, and their SHA values let Existing detect a later change.
    /// </summary>
    private sealed record Receipt(string Signature, string? LookPath = null, string? LookSha = null,
                           string? PosterPath = null, string? PosterSha = null);

    private readonly HttpClient _http;
    private readonly CloudBillingClient _billing;
    private readonly string _workspace;
    /// <summary>
    /// Invoked through Check between steps; any exception it throws stops generation at that point.
    /// </summary>
    private readonly Action _ownership;
    private readonly Action<string> _log;

    public CoverPosterGenerator(HttpClient http, CloudBillingClient billing, string workspace,
        Action ownership, Action<string> log)
    {
        _http = http; _billing = billing; _workspace = workspace; _ownership = ownership; _log = log;
    }

    public async Task<string> GenerateAsync(StyleLibraryStyle style, LibraryModel? model, string identityPath, string styleReferencePath,
        string outputPath, CancellationToken cancellationToken, string? backgroundPlatePath = null,
        StyleMakeupAsset? styleGrooming = null)
    {
        var normalizedOutput = Path.GetFullPath(outputPath);
        // Appending the separator makes a sibling folder such as "workspace-other" fail the prefix
        // test, and so does the workspace root itself.
        if (!normalizedOutput.StartsWith(Path.GetFullPath(_workspace) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException("封面输出必须保存在当前账号工作区。");
        // Two requests for the same output queue here; if WaitAsync is canceled it throws before
        // acquiring, so the finally never releases an unheld gate.
        var gate = Gates.GetOrAdd(normalizedOutput, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try { return await GenerateCoreAsync(style, model, identityPath, styleReferencePath, normalizedOutput, cancellationToken, backgroundPlatePath, styleGrooming); }
        finally { gate.Release(); }
    }

    // The provider upload boundary accepts at most 20 MiB of image data. Generate one cached
    // compressed copy for larger poster PNGs; keep the original poster in the workspace.
    public string PrepareUpload(string generated, CancellationToken token)
    {
        Check(token);
        var full = Path.GetFullPath(generated);
        if (!full.StartsWith(Path.GetFullPath(_workspace) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException("封面必须来自当前账号工作区。");
        // 20971520 is 20 × 1024 × 1024; at or under that size the path is returned exactly as
        // passed, not the normalized form.
        if (new FileInfo(generated).Length <= 20971520L) return generated;
        // The compressed copy sits beside the poster with "-upload" added to the base name, so
        // cover.png yields a cover-upload file and the original stays untouched.
        var result = ImageCompressor.CompressIfNeeded(generated, Path.Combine(Path.GetDirectoryName(generated)!, Path.GetFileNameWithoutExtension(generated) + "-upload"), _log);
        Check(token);
        if (result.ResultBytes > 20971520L)
            throw new IOException("封面压缩后仍超过上传上限，原图已保留。");
        return result.Path;
    }

    /// <summary>
    /// Shared guard: cancellation first, then the ownership callback.
    /// </summary>
    private void Check(CancellationToken token) { token.ThrowIfCancellationRequested(); _ownership(); }

    private static string Hash(string path) => FileFingerprint.Sha256(path);
    /// <summary>
    /// Returns null when no path was recorded yet; a recorded file that is missing or whose hash
    /// differs throws, blocking a paid re-run.
    /// </summary>
    private static string? Existing(string? path, string? sha)
    {
        if (path is null) return null;
        if (!File.Exists(path) || !string.Equals(Hash(path), sha, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("已生成封面素材缺失或发生变化，不能重交付费任务；请先恢复原文件。");
        return path;
    }
    private async Task Save(string file, Receipt value, CancellationToken token)
    {
        Check(token);
        // Replace the whole receipt atomically; do not let two receipts for the same output race.
        var temporary = file + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(value), token);
        Check(token);
        File.Move(temporary, file, overwrite: true);
    }

    private async Task<string> GenerateCoreAsync(StyleLibraryStyle style, LibraryModel? model, string identityPath, string styleReferencePath,
        string outputPath, CancellationToken cancellationToken, string? backgroundPlatePath, StyleMakeupAsset? styleGrooming)
    {
        Check(cancellationToken);
        if (!File.Exists(identityPath)) throw new InvalidOperationException("封面人物身份图不存在。");
        if (!File.Exists(styleReferencePath)) throw new InvalidOperationException("风格参考图不存在。");
        // A grooming asset whose file is gone is dropped silently; one with CJK text in its
        // description is dropped with a log entry, so the author's own hair and makeup apply.
        if (styleGrooming is not null && !File.Exists(styleGrooming.Path)) styleGrooming = null;
        if (styleGrooming is not null && StyleCompanionBinding.HasCjk(styleGrooming.Description))
        {
            _log("封面：固定妆发描述不是英文，未套用；继续使用 author 妆发。");
            styleGrooming = null;
        }
        // A missing plate is ignored; a present one may come back as a different path from
        // validation, and that returned path is what gets hashed and referenced.
        if (!string.IsNullOrWhiteSpace(backgroundPlatePath) && !File.Exists(backgroundPlatePath)) backgroundPlatePath = null;
        if (!string.IsNullOrWhiteSpace(backgroundPlatePath))
            backgroundPlatePath = StyleReferenceFaceBlur.ValidateBackgroundPlate(
                backgroundPlatePath, Path.Combine(_workspace, "background-face"), _log);
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        var directionText = DirectionText(style);
        // Files enter the payload by content hash, so editing a reference's bytes changes the
        // signature while a rename with identical bytes does not.
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            Id = directionText,
            Identity = Hash(identityPath),
            Style = Hash(styleReferencePath),
            Model = model?.ModelId ?? null,
            Gender = model?.Gender,
            Background = backgroundPlatePath is null ? null : Hash(backgroundPlatePath),
            Grooming = styleGrooming is null ? null : Hash(styleGrooming.Path),
            GroomingPrompt = styleGrooming?.Description
        });
        // Convert.ToHexString yields uppercase hex; it is compared ordinally against the stored
        // receipt.
        var signature = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload)));
        var stateFile = outputPath + ".receipt.json";
        Receipt receipt;
        // A receipt file holding JSON null throws instead of silently starting a fresh paid job.
        if (File.Exists(stateFile))
            receipt = System.Text.Json.JsonSerializer.Deserialize<Receipt>(await File.ReadAllTextAsync(stateFile, cancellationToken))
                ?? throw new InvalidOperationException("封面任务记录损坏，未重新提交。");
        else receipt = new(signature);
        // Once a receipt exists for this output, changed inputs can never regenerate at the same
        // path; the receipt must be removed or another output chosen.
        if (receipt.Signature != signature)
            throw new InvalidOperationException("封面任务素材已变化，不能用原任务号重新生成。");
        // A recorded and unchanged poster returns immediately, with no provider call.
        if (Existing(receipt.PosterPath, receipt.PosterSha) is { } saved) return saved;
        // First write the paid-request intent before the provider can finish. Retrying the same
        // output + unchanged inputs reuses exactly this cached call.
        var savedLook = Existing(receipt.LookPath, receipt.LookSha);
        await Save(stateFile, receipt, cancellationToken);
        // First 32 lowercase hex chars of the SHA-256 of the output path; the value depends only
        // on the path and is stable across retries for the same output.
        var jobKey = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(outputPath)))[..32].ToLowerInvariant();

        // Same workspace English-author cache as first-frame/video prompts: an unchanged
        // direction+references reuses this exact shooting language.
        var authorWorkspace = Path.Combine(_workspace, "english-author");
        var authorCacheKey = ShootEnglishAuthor.CacheKey(CreativeDirectionKind.Style, style.Name, directionText, "COVER",
            "No fixed target product. Evolve one complete new look from the supplied style/original outfit evidence: preserve its silhouette family, proportion, palette, material character, layering and accessory relationships; do not copy exact garments, prints, logos, text, face or background. This evolved look becomes the locked cover look.",
            System.Array.Empty<string>(), new[] { styleReferencePath }, 1, false, 1, false);
        var author = await ShootEnglishAuthor.AuthorCoverAsync(_http, _billing, authorWorkspace, authorCacheKey,
            style.Name, directionText, styleReferencePath, _log, cancellationToken);
        Check(cancellationToken);
        // Any non-empty description replaces HairMakeup; a whitespace-only one passes this test
        // and becomes empty after Trim.
        if (styleGrooming?.Description is { Length: >0 } stylistPrompt)
        {
            author = author with { HairMakeup = stylistPrompt.Trim() };
            _log($"封面：套用风格固定妆发 {Path.GetFileName(styleGrooming.Path)}，不采用 author 自编妆发。");
        }

        // Keep separate API traceability while using the same shared visual direction: first create the
        // complete evolved look, then composite from that approved look and the poster's rich author language.
        var generator = new FirstFrameGenerator(_http, _billing, _log) { Resolution = "4K", ProviderId = "aiimage-shot", ModelId = "image-2.5-sunburst" };
        var lookPrompt = CoverLookPromptRenderer.Build(author, model is not null, model?.Gender, 1, styleGrooming is not null);
        // Look references are ordered identity, style reference, then grooming when present.
        var lookReferences = new List<string> { identityPath, styleReferencePath };
        if (styleGrooming is not null) lookReferences.Add(styleGrooming.Path);
        var baseName = Path.GetFileNameWithoutExtension(outputPath);
        var outputDirectory = Path.GetDirectoryName(outputPath)!;
        var lookPromptPath = Path.Combine(outputDirectory, baseName + "-look.prompt.txt");
        var lookOutput = Path.Combine(outputDirectory, baseName + "-look.jpg");
        // The prompt file is rewritten on every run, even when a saved look is reused below.
        await File.WriteAllTextAsync(lookPromptPath, lookPrompt, cancellationToken);
        _log("封面：先生成从原始风格图演变的全套款式图…");
        // A verified look from an earlier attempt skips the first paid call entirely.
        var lookReferencePath = savedLook ?? await generator.GenerateAsync(lookPrompt, lookReferences, lookOutput, "9:16", "style-cover-look-" + jobKey, cancellationToken);
        Check(cancellationToken);
        if (string.IsNullOrWhiteSpace(lookReferencePath) || !File.Exists(lookReferencePath))
            throw new InvalidOperationException("演变款式图已生成但没有找到本地文件，封面未生成。");
        // Do not retry/pay for the style-look phase after the final poster phase begins.
        receipt = receipt with { LookPath = lookReferencePath, LookSha = Hash(lookReferencePath) };
        await Save(stateFile, receipt, cancellationToken);
        _log("封面：款式图已生成 " + Path.GetFileName(lookReferencePath) + "；继续生成封面海报…");

        // With the background plate the poster IS the background, so the original style reference is
        // withheld from the poster image list.
        var styleFilesForCover = string.IsNullOrWhiteSpace(backgroundPlatePath)
            ? new[] { styleReferencePath } : Array.Empty<string>();
        // Header, subtitle and caption come from the author's copy via the shared cover copy policy.
        var copy = CoverCopyPolicy.FromAuthor(
            StyleKeywords(style),
            author.CoverTitle, author.CoverSubtitle, author.CoverCaption,
            author.DirectionName, author.ColorRelationships);
        _log($"封面：英文排版 {copy.Title} / {copy.Subtitle} / {copy.Caption}");
        var prompt = CoverPosterPromptRenderer.Build(author, model is not null, model?.Gender, styleFilesForCover.Length, true, styleGrooming is not null, !string.IsNullOrWhiteSpace(backgroundPlatePath), copy);
        if (!string.IsNullOrWhiteSpace(backgroundPlatePath))
            _log($"封面：海报背景使用风格当前背景板 {Path.GetFileName(backgroundPlatePath)}");
        var promptPath = Path.ChangeExtension(outputPath, ".prompt.txt");
        await File.WriteAllTextAsync(promptPath, prompt, cancellationToken);
        // Poster references are ordered identity, look, grooming, style reference, then background
        // plate.
        var references = new List<string> { identityPath, lookReferencePath };
        if (styleGrooming is not null) references.Add(styleGrooming.Path);
        references.AddRange(styleFilesForCover);
        if (!string.IsNullOrWhiteSpace(backgroundPlatePath)) references.Add(backgroundPlatePath);
        var generated = await generator.GenerateAsync(prompt, references, outputPath, "9:16", "style-cover-" + jobKey, cancellationToken);
        Check(cancellationToken);
        if (string.IsNullOrWhiteSpace(generated) || !File.Exists(generated)) throw new InvalidOperationException("封面已生成但没有找到本地文件。");
        _log($"封面海报：已生成 {Path.GetFileName(generated)}；提示词 {Path.GetFileName(promptPath)}。");
        // Avoid starting another provider call for the same committed output on a retry.
        await Save(stateFile, receipt with { PosterPath = generated, PosterSha = Hash(generated) }, cancellationToken);
        return generated;
    }

    // Reference pack style keywords from the analysis blob, for the cover header. Empty when absent.
    private static IReadOnlyList<string> StyleKeywords(StyleLibraryStyle style)
    {
        // Lightweight analysis keywords win; otherwise the raw analysis object's "style_keywords"
        // array is used.
        var envelopeKeywords = StyleLightweightPresentation.Current(style)?.Analysis.StyleKeywords;
        if ((envelopeKeywords?.Count ?? 0) > 0) return envelopeKeywords!;
        if (style.Analysis.ValueKind == JsonValueKind.Object
            && style.Analysis.TryGetProperty("style_keywords", out var value) && value.ValueKind == JsonValueKind.Array)
            return value.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.String).Select(value => value.GetString() ?? "").Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        return Array.Empty<string>();
    }

    private static string DirectionText(StyleLibraryStyle style)
    {
        var current = StyleLightweightPresentation.Current(style);
        // Relaxed escaping keeps non-ASCII text literal; this text is both the signature's Id and
        // the author's direction, so any change to name, summary, analysis or photo ids
        // invalidates the existing receipt.
        return JsonSerializer.Serialize(new
        {
            style.Name,
            style.Summary,
            lightweight_fields = current?.Analysis,
            style.HeroPhotoId,
            PhotoIds = StyleHeroPhoto.Ids(style),
        }, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }
}
