/*
 * Validates a versioned style-execution photo task and records reviews of its outputs, throwing
 * the exception built by PhotoCreativeValidator.Invalid whenever a binding fails. Library
 * snapshots, identity crops and saved requests are checked against the current asset hashes.
 * RequestHash fingerprints each request, RecordOutput turns the request and output bindings into a
 * review key, and Review re-checks every binding before it appends an assessment and rewrites the
 * audit file. RecordOutput, Review and SaveAudit lock on the spec instance, so review changes and
 * audit writes for one spec do not interleave.
 */
namespace AIVideoStudio.Core.Services;

using AIVideoStudio.Core.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

public static class PhotoStyleExecution
{
    private const RegexOptions MatchOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Review must receive exactly these six keys, and SaveAudit writes them out as Checks.
    /// </summary>
    public static IReadOnlyList<string> ReviewChecks { get; } = Array.AsReadOnly([
        "identity", "hairstyle", "product", "composition", "wearing", "performance"
    ]);

	    /// <summary>
	    /// Rejects lighting text that tells the model to keep or copy clothing. A match is allowed
	    /// when the text between the verb and the garment names a light quality. Example: "Shadows
	    /// keep the volume of the jacket" passes only through the volume case, because the target "
	    /// the volume of the " starts with volume and the clause " Shadows " names light.
	    /// </summary>
	    public static void ValidateLighting(string value)
	    {
	        // Only the text left after RemoveProhibitions is scanned.
	        var text = PhotoCreativeSceneSafety.RemoveProhibitions(value);
	        foreach (Match match in Regex.Matches(text,
	            @"\b(?:preserv\w*|retain\w*|keep|maintain\w*|reproduc\w*|copy)\b(?<target>[^.!?;]{0,110}?)\b(?:clothing|clothes|garments?|jackets?|cardigans?|hoodies?|fleece|knitwear|trousers|jeans|pants|shirts?|coats?)\b",
	            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) {
	            var target = match.Groups["target"].Value;
	            // Clause is the text from the last sentence or clause terminator before the match
	            // up to the verb.
	            var clause = Regex.Split(text[..match.Index], @"[.!?;]").Last();
	            var lightObject = Regex.IsMatch(target, @"^\s+(?:the\s+)?volume\b",
	                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
	                && Regex.IsMatch(clause, @"\b(?:light|lighting|illumination|shadows?)\b",
	                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	            if (!lightObject && !Regex.IsMatch(target,
	                @"\b(?:light|lighting|illumination|shadows?|contrast|exposure|highlights?)\b",
	                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) {
	                throw PhotoCreativeValidator.Invalid("Lighting evidence contains a wardrobe-preservation command. Re-observe that field; it is not a product contract.");
	            }
	        }
	    }

    /// <summary>
    /// Prose that names a back or rear design detail within 30 characters (for example "rear
    /// seams") passes only if ClothingLock names one too. Both texts first go through
    /// RemoveProhibitions.
    /// </summary>
    public static void ValidateRearEvidence(string prose, ModelPhotoGenerationSpec spec)
    {
        if (Regex.IsMatch(PhotoCreativeSceneSafety.RemoveProhibitions(prose), @"\b(?:back|rear)\b[^.!?;]{0,30}\b(?:design|panels?|seams?|prints?|details?|graphics?|construction)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) && !Regex.IsMatch(PhotoCreativeSceneSafety.RemoveProhibitions(spec.ClothingLock),
            @"\b(?:back|rear)\b[^.!?;]{0,30}\b(?:design|panels?|seams?|prints?|details?|graphics?|construction)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            throw PhotoCreativeValidator.Invalid("Rear garment design requires visible product evidence.");
    }

    /// <summary>
    /// A style is eligible only if it is not deleted, has at least one photo and an object-valued
    /// analysis, and every photo succeeded with a non-blank summary.
    /// </summary>
    public static bool IsEligible(StyleLibraryStyle style)
        => style.DeletedAt == 0 && style.Photos.Count > 0 && style.Analysis.ValueKind == System.Text.Json.JsonValueKind.Object &&
            style.Photos.All(p => p.AnalysisStatus == "SUCCEEDED" && !string.IsNullOrWhiteSpace(p.Summary));

    /// <summary>
    /// Source is an asset index. It must point to a photography asset, and exactly one snapshot
    /// photo may share that asset's hash, compared without regard to case. A null ReferenceStyle
    /// yields null matches, which fails the same pattern as zero or duplicate matches.
    /// </summary>
    public static PhotoStylePhotoSnapshot Photo(ModelPhotoGenerationSpec spec, int source)
    {
        if (source < 0 || source >= spec.Assets.Count || spec.Assets[source].Role != "photography")
            throw PhotoCreativeValidator.Invalid("Style evidence must bind a photography original.");
        var matches = (spec.ReferenceStyle?.Photos)?.Where(p => string.Equals(p.Sha256, spec.Assets[source].Hash, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches is not { Length: 1 })
            throw PhotoCreativeValidator.Invalid("Missing or ambiguous style photo ID/hash. Reselect this style from the library.");
        return matches[0];
    }

	    public static void ValidateLibrary(ModelPhotoGenerationSpec spec)
	    {
	        // Version 0 skips every library check. Any other version must be exactly 1 to pass.
	        if (spec.StyleExecutionVersion == 0)
	            return;
        // The snapshot must hold 1 to 20 succeeded photos, each with an ID, a 64-character hex
        // hash, a summary and traits. IDs and hashes must be unique, so Photo's single-match
        // lookup cannot be ambiguous.
        if (spec.StyleExecutionVersion != 1 || spec.PhotoCreativeVersion != 1 || spec.CreativeOutputContractVersion < 6 ||
            spec.ReferenceStyleInferenceVersion != 1 || spec.ReferenceStyle?.Photos is not { Count: > 0 and <= 20 } photos ||
            photos.Any(p => p.AnalysisStatus != "SUCCEEDED" || string.IsNullOrWhiteSpace(p.PhotoId) || p.Sha256.Length != 64 ||
                p.Sha256.Any(c => !Uri.IsHexDigit(c)) || string.IsNullOrWhiteSpace(p.Summary) || p.Traits.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) ||
            photos.Select(p => p.PhotoId).Distinct(StringComparer.Ordinal).Count() != photos.Count ||
            photos.Select(p => p.Sha256).Distinct(StringComparer.OrdinalIgnoreCase).Count() != photos.Count)
            throw PhotoCreativeValidator.Invalid("A completed, ID/hash-bound library snapshot is required. Reselect this style from the library.");
	        // Every photography asset must resolve to a snapshot photo. Under the V4 projection,
	        // that photo's reference scope must also permit photography.
	        foreach (var (_, source) in spec.Assets.Select((asset, index) => (asset, index)).Where(x => x.asset.Role == "photography"))
	        {
	            var evidence = Photo(spec, source);
	            if (StyleAnalysisV4Projection.Applies(spec.ReferenceStyle) && !StyleAnalysisV4Projection.AllowsPhotography(evidence.ReferenceScope))
	                throw PhotoCreativeValidator.Invalid("V4 photography input lacks explicit mood permission. Reselect an authorized style photograph.");
	        }
	    }

    public static void ValidateIdentityInputs(ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles, bool requirePresence)
    {
        // Tasks whose identity is specified need no crop evidence.
        if (spec.StyleExecutionVersion != 1 || spec.IdentitySource == ModelPhotoIdentitySource.Specified) return;
        // Shots 1..Count may share an identity source, so Distinct checks each source once.
        foreach (var source in Enumerable.Range(1, spec.Count).Select(i => PhotoCreativeReferenceSelector.IdentitySource(spec, roles, i)).Distinct())
        {
            // Exactly one crop record per source is required, and its SourceHash must still equal
            // the asset's current hash.
            var evidence = spec.IdentityCropEvidence?.Where(e => e.SourceIndex == source).ToArray() is { Length: 1 } matches ? matches[0] : null;
            if (evidence is null || evidence.SourceHash != spec.Assets[source].Hash)
                throw PhotoCreativeValidator.Invalid("人物特写来源记录缺失或已变化，请重新准备新任务。");
            spec.IdentityContracts.TryGetValue(source, out var contract);
            if (contract?.Presence == "absent") continue;
            // A no-face result is tolerated only when there is no contract and presence is not
            // required.
            if (evidence.Status == "no-face" && contract is null && !requirePresence) continue;
            var head = spec.IdentityHeads.Where(h => h.SourceIndex == source).ToArray();
            // Otherwise the crop must be prepared with one face of at least 128×128, exactly one
            // approved head whose asset is that crop, and a crop file whose hash still matches.
            // When requirePresence is set, a contract must also exist.
            if (evidence.Status == "prepared" && evidence.FaceCount == 1 && evidence.Face is { Width: >= 128, Height: >= 128 } && evidence.Crop is not null && head is [{ } approved] &&
                approved.Asset == evidence.Crop && File.Exists(evidence.Crop.Path) && ModelPhotoSpecFactory.HashFile(evidence.Crop.Path) == evidence.Crop.Hash && (!requirePresence || contract is not null))
                continue;
            // The status is appended so the message shows which detection state failed.
            throw PhotoCreativeValidator.Invalid("人物特写未可靠准备或文件已变化，已停止提交；请检查人脸检测器或重新选择清晰人物图。" + evidence.Status);
        }
    }

    /// <summary>
    /// The hash covers the prompt, size, quality and model, plus the source hashes in request
    /// order, so reordering sources changes it. SHA-256 hex is 64 uppercase characters, which is
    /// the length Review requires.
    /// </summary>
    public static string RequestHash(ModelPhotoGenerationSpec spec, ModelPhotoShotSpec request)
    {
        var sources=string.Join("\n",request.SourceIndices.Select(i=>spec.SourceAsset(i).Hash));
        var text = request.Prompt + "\n" + request.Size + "\n" + request.Quality + "\n" + request.Model + "\n" + sources;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    public static void ValidateFrozenRequests(ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles)
    {
        // With no saved shots there is nothing frozen to compare.
        if (spec.StyleExecutionVersion != 1 || spec.Shots.IsEmpty) return;
        var plan=spec.CreativePlan??throw PhotoCreativeValidator.Invalid("Saved requests require their frozen creative plan.");
        foreach (var (index, request) in spec.Shots)
        {
            // Shot keys are 1-based positions in plan.Shots. Each saved request must match the
            // plan's source order and the derived roles, re-render to the same prompt and re-hash
            // to its stored value. A source file or render input that changes after saving
            // therefore fails here.
            if(index<1||index>plan.Shots.Count||!request.SourceIndices.SequenceEqual(plan.Shots[index-1].SourceIndices)||!request.Roles.SequenceEqual(request.SourceIndices.Select(spec.GenerationRole))||request.Prompt!=PhotoCreativePromptRenderer.Render(spec,roles,plan.Shots[index-1])||request.RequestHash!=RequestHash(spec,request))
                throw PhotoCreativeValidator.Invalid("Saved prompt, image subset/order or request hash differs from the approved source binding.");
        }
    }

    public static string RecordOutput(ModelPhotoGenerationSpec spec, int index, string path)
    {
        if (spec.StyleExecutionVersion != 1)
            throw PhotoCreativeValidator.Invalid("Visual review requires a versioned style task.");
        lock (spec)
        {
            // A missing request still records a review, with empty sources and an empty request
            // hash. Review later rejects it because the hash is not 64 characters.
            spec.Shots.TryGetValue(index, out var request);
            var sources = request?.SourceIndices.ToList() ?? [];
            var hashes = sources.Select(i => spec.SourceAsset(i).Hash).ToList();
            var review = new PhotoVisualReview(index, request?.RequestHash ?? "", spec.CreativePlan?.InputFingerprint ?? "", spec.InferredReferenceStyle?.InputFingerprint ?? "",
                sources, hashes, path, ModelPhotoSpecFactory.HashFile(path), "pending", []);
            // The key hashes only the binding fields, leaving out path, status and assessments.
            // The same request, sources, fingerprints and output bytes therefore always give the
            // same key.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
            {
                review.Index,
                review.RequestHash,
                review.InputFingerprint,
                review.StyleFingerprint,
                review.SourceIndices,
                review.SourceHashes,
                review.OutputHash
            }))));
            (spec.VisualReviews ??= []).TryAdd(key, review);
            // TryAdd above keeps an existing record and its assessments, so recording the same
            // output again returns the same key without resetting it.
            return key;
        }
    }

    public static void Review(ImageShotPlan task, string key, string expectedRequestHash, string expectedOutputHash, string reviewer, string notes, IReadOnlyDictionary<string, string> checks)
    {
        var spec = task.GenerationSpec ?? throw PhotoCreativeValidator.Invalid("Review requires the saved task specification.");
        var roles = task.Roles;
        lock (spec)
        {
            // Saved requests are re-verified under the same lock before the review is trusted.
            ValidateFrozenRequests(spec, roles);
            // The review must still bind the current request hash, both fingerprints, the source
            // order and hashes, and an output file whose rehash matches. Every generation asset
            // file must also still match its hash.
            if (spec.StyleExecutionVersion != 1 || spec.VisualReviews is null || !spec.VisualReviews.TryGetValue(key, out var review) || review.RequestHash.Length != 64 ||
                review.RequestHash != expectedRequestHash || review.OutputHash != expectedOutputHash || !spec.Shots.TryGetValue(review.Index, out var current) || current.RequestHash != expectedRequestHash ||
                review.InputFingerprint != PhotoCreativePlanner.Fingerprint(spec, roles) || review.StyleFingerprint != spec.InferredReferenceStyle?.InputFingerprint || !review.SourceIndices.SequenceEqual(current.SourceIndices) ||
                !review.SourceHashes.SequenceEqual(current.SourceIndices.Select(i => spec.SourceAsset(i).Hash)) || !File.Exists(review.OutputPath) || ModelPhotoSpecFactory.HashFile(review.OutputPath) != expectedOutputHash ||
                spec.GenerationAssets.Any(a => !File.Exists(a.Path) || ModelPhotoSpecFactory.HashFile(a.Path) != a.Hash))
                throw PhotoCreativeValidator.Invalid("Review does not bind the current sources, frozen request and delivered output.");
            // Key comparison is ordinal, so the check names must match in case. Each value must be
            // passed, failed or uncertain.
            if (string.IsNullOrWhiteSpace(reviewer) || reviewer.Length > 200 || string.IsNullOrWhiteSpace(notes) || notes.Length > 4000 ||
                !new HashSet<string>(ReviewChecks, StringComparer.Ordinal).SetEquals(checks.Keys) || checks.Values.Any(v => v is not ("passed" or "failed" or "uncertain")))
                throw PhotoCreativeValidator.Invalid("A named reviewer, evidence notes and all six visual checks are required.");
            var assessment = new PhotoVisualAssessment(reviewer, notes, checks.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal), DateTimeOffset.UtcNow);
            // Any failed check makes the review failed, all passed makes it passed, and any other
            // mix stays pending. For example, five passed and one uncertain stays pending. Earlier
            // assessments are kept and the new one is appended.
            spec.VisualReviews[key] = review with
            {
                Status = checks.Values.Contains("failed") ? "failed" : checks.Values.All(v => v == "passed") ? "passed" : "pending",
                Assessments = [.. review.Assessments, assessment]
            };
            // The audit is saved and the callback is invoked while the lock is still held, so both
            // see the updated review.
            SaveAudit(spec, task.OutputDirectory);
            task.OnSpecChanged?.Invoke();
        }
    }

    public static void SaveAudit(ModelPhotoGenerationSpec spec, string outputDirectory)
    {
        if (spec.StyleExecutionVersion != 1) return;
        lock (spec)
        {
        var directory = Path.Combine(outputDirectory, "photo-creative");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "style-execution-audit.json");
        // The JSON is written to a uniquely named temp file and then moved over the target. The
        // audit file is therefore replaced in one step rather than left half-written.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Requests are ordered by shot index so the audit layout is stable.
            File.WriteAllText(temp, JsonSerializer.Serialize(new
            {
                spec.StyleExecutionVersion,
                spec.TaskId,
                spec.ReferenceStyle,
                spec.InferredReferenceStyle,
                Assets = spec.GenerationAssets.ToArray(),
                spec.IdentityCropEvidence,
                spec.CreativePlan,
                Requests = spec.Shots.OrderBy(p => p.Key).ToArray(),
                Checks = ReviewChecks,
                spec.VisualReviews
            }, new JsonSerializerOptions { WriteIndented = true }));
            // After a successful move the temp file no longer exists, so the finally block deletes
            // it only if the write or move failed.
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
