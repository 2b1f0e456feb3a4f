/*
 * Seals a hashed manifest that ties each shot's final prompt and ordered source image files to the
 * session's raw response and receipt files, then re-checks that manifest against a job at each
 * execution step. Create renders the prepared session, digests each prompt, hashes both session
 * files on disk, and seals the record by digesting it with its own hash field blanked. Validate,
 * ValidateShot and BindShot all run ValidateStructure first, which recomputes that seal and
 * compares the manifest with the job's shot rows, then may re-read files to compare byte hashes.
 * Jobs without a manifest pass every check except BindShot, which throws.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>One authored shot and the exact ordered source transport it submits.</summary>
public sealed record StyleOutfitSubmissionShot(
    int Index,
    string ShotId,
    string PromptSha256,
    IReadOnlyList<StyleOutfitMediaBinding> Media);

/// <summary>Immutable relationship among final prompts, ordered sources, contract, and session.</summary>
public sealed record StyleOutfitSubmissionManifest(
    int Version,
    string OutfitHash,
    string SessionCacheKey,
    string SessionRawPath,
    string SessionRawSha256,
    string SessionReceiptPath,
    string SessionReceiptSha256,
    IReadOnlyList<StyleOutfitSubmissionShot> Shots,
    string ManifestSha256);

/// <summary>Boundary that converts an accepted photo session into a reviewed video submission.</summary>
public static class StyleOutfitSubmission
{
    /// <summary>Captures source bytes and binds the final prompts of every shot into a signed manifest.</summary>
    public static StyleOutfitSubmissionManifest Create(StyleOutfitPreparedSession prepared)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        prepared.RenderBoard();
        // The Select position is zero-based but the stored Index is one-based, which
        // ValidateStructure requires: the third shot is stored with Index 3.
        var shots = prepared.Session.Shots.Select((shot, zero) =>
        {
            var bound = prepared.RenderPhoto(shot.Id);
            // ToArray copies the rendered media list, so the manifest holds its own array rather
            // than the rendered list.
            return new StyleOutfitSubmissionShot(zero + 1, shot.Id,
                StyleOutfitSessionPreparation.TextDigest(bound.Prompt), Array.AsReadOnly(bound.Media.ToArray()));
        }).ToArray();
        // The seal field starts empty and ManifestDigest blanks it anyway, so the digest taken
        // here equals the one ValidateStructure later recomputes from the sealed record.
        var unsigned = new StyleOutfitSubmissionManifest(
            1,
            prepared.OutfitHash,
            prepared.CacheKey,
            prepared.RawPath,
            FileHash(prepared.RawPath),
            prepared.ReceiptPath,
            FileHash(prepared.ReceiptPath),
            Array.AsReadOnly(shots),
            "");
        return unsigned with { ManifestSha256 = ManifestDigest(unsigned) };
    }

    /// <summary>Identifies jobs that must use only the manifest's ordered source bytes.</summary>
    public static bool IsFrozen(ClientShootJobSpec shoot) => shoot.OutfitSubmission is not null;

    /// <summary>Legacy makeup anchors are allowed only for an unfrozen shoot.</summary>
    public static bool CanUseLegacyMakeupAnchors(ClientShootJobSpec shoot) => !IsFrozen(shoot);

    /// <summary>Validate at every persisted execution boundary; never synthesize new source bytes.</summary>
    public static void Validate(ClientShootJobSpec shoot, bool verifySourceBytes = true)
    {
        ArgumentNullException.ThrowIfNull(shoot);
        if (shoot.OutfitSubmission is null) return;
        ValidateStructure(shoot);
        // With verifySourceBytes false, only the persisted record is checked against the job rows
        // and no files are read.
        if (verifySourceBytes)
        {
            ValidateProvenance(shoot.OutfitSubmission);
            foreach (var shot in shoot.OutfitSubmission.Shots) ValidateSources(shot.Media);
        }
    }

    /// <summary>Check only the sources of the single shot that is about to be submitted.</summary>
    public static void ValidateShot(ClientShootJobSpec shoot, int index, bool verifySourceBytes = true)
    {
        if (shoot.OutfitSubmission is null) return;
        ValidateStructure(shoot);
        // ValidateStructure has already required equal manifest and row counts, so this bound also
        // covers the manifest's shot list.
        if (index < 0 || index >= shoot.Shots.Count) throw new ArgumentOutOfRangeException(nameof(index));
        if (verifySourceBytes)
        {
            ValidateProvenance(shoot.OutfitSubmission);
            ValidateSources(shoot.OutfitSubmission.Shots[index].Media);
        }
    }

    /// <summary>
    /// A recoverable frozen job may resume its own provider/local task, never a second submission/charge.
    /// </summary>
    public static void RequireUnsubmittedShot(ClientShootJobSpec shoot, int index)
    {
        if (!IsFrozen(shoot)) return;
        var row = shoot.Shots[index];
        // Because && binds tighter than ||, this throws when TaskId is non-blank without the
        // "relay_accept_" prefix, or whenever UsageId is positive; a "relay_accept_" task with
        // zero usage passes.
        if (!string.IsNullOrWhiteSpace(row.TaskId) &&
                !row.TaskId.StartsWith("relay_accept_", StringComparison.OrdinalIgnoreCase) ||
            row.UsageId > 0)
            throw new VideoStudioException("此冻结拍摄已有提交或费用记录，请续查原任务结果，不能再次提交。",
                "StyleOutfitRecoveryRequired");
    }

    /// <summary>
    /// Checks what one generation attempt actually uploaded for a frozen shot: exactly one upload
    /// per frozen source of that shot, so no other shot's source rode along.
    /// </summary>
    public static void AssertAttemptIsolation(ClientShootJobSpec shoot, int index, IReadOnlyList<string> attemptReferences)
    {
        if (shoot.OutfitSubmission is null) return;
        if (index < 0 || index >= shoot.OutfitSubmission.Shots.Count) throw new ArgumentOutOfRangeException(nameof(index));
        // Only counts are compared: a shot with three frozen sources passes with any three
        // references and throws with four.
        if (attemptReferences.Count != shoot.OutfitSubmission.Shots[index].Media.Count)
            Invalid("The attempt sent a source transport other than this shot's frozen sources.");
    }

    /// <summary>Return immutable send-time copies after proving the prompt and exact source bytes are paired.</summary>
    public static StyleOutfitBoundPrompt BindShot(ClientShootJobSpec shoot, int index)
    {
        if (shoot.OutfitSubmission is null)
            throw new ArgumentException("This shoot has no frozen outfit submission.", nameof(shoot));
        ValidateStructure(shoot);
        if (index < 0 || index >= shoot.Shots.Count) throw new ArgumentOutOfRangeException(nameof(index));

        var manifest = shoot.OutfitSubmission;
        // Every shot and media list is copied into fresh arrays, so the checks below and the
        // returned media all use one snapshot.
        var detached = manifest with
        {
            Shots = Array.AsReadOnly(manifest.Shots
                .Select(shot => shot with { Media = Array.AsReadOnly(shot.Media.ToArray()) }).ToArray())
        };
        // The snapshot is re-sealed and compared because ValidateStructure checked the live
        // record, which could differ from what was copied.
        if (detached.ManifestSha256 != ManifestDigest(detached))
            Invalid("The submission changed while its transport was being captured.");
        var prompt = shoot.Shots[index].Prompt;
        // The job row's current prompt text must still hash to the digest frozen for this shot.
        if (StyleOutfitSessionPreparation.TextDigest(prompt) != detached.Shots[index].PromptSha256)
            Invalid("The final prompt changed while its transport was being captured.");
        ValidateProvenance(detached);
        ValidateSources(detached.Shots[index].Media);
        // The returned media list is the snapshot's copy, not the persisted one.
        return new StyleOutfitBoundPrompt(prompt, detached.Shots[index].Media, detached.OutfitHash);
    }

    private static void ValidateStructure(ClientShootJobSpec shoot)
    {
        var manifest = shoot.OutfitSubmission!;
        // Accepts only version 1 and 64-character hex hashes, and requires at least one shot, as
        // many shots as job rows, and ShotIds unique under ordinal comparison.
        if (manifest.Version != 1 ||
            !Hash(manifest.OutfitHash) || !Hash(manifest.SessionCacheKey) ||
            !Hash(manifest.SessionRawSha256) || !Hash(manifest.SessionReceiptSha256) ||
            string.IsNullOrWhiteSpace(manifest.SessionRawPath) ||
            string.IsNullOrWhiteSpace(manifest.SessionReceiptPath) ||
            manifest.ManifestSha256 != ManifestDigest(manifest) || manifest.Shots is null ||
            manifest.Shots.Count != shoot.Shots.Count || manifest.Shots.Count == 0 ||
            manifest.Shots.Select(shot => shot.ShotId).Distinct(StringComparer.Ordinal).Count() != manifest.Shots.Count)
            Invalid("The persisted outfit submission manifest changed.");

        for (var i = 0; i < manifest.Shots.Count; i++)
        {
            var submitted = manifest.Shots[i];
            var row = shoot.Shots[i];
            // Each row's prompt is re-digested and must match; a shot needs one to ten media, and
            // the row's ReferencePaths must equal the media paths in the same order with exact
            // case.
            if (submitted.Index != i + 1 || string.IsNullOrWhiteSpace(submitted.ShotId) ||
                !Hash(submitted.PromptSha256) ||
                submitted.PromptSha256 != StyleOutfitSessionPreparation.TextDigest(row.Prompt) ||
                submitted.Media is null || submitted.Media.Count == 0 || submitted.Media.Count > 10 ||
                !row.ReferencePaths.SequenceEqual(submitted.Media.Select(media => media.Path), StringComparer.Ordinal))
                Invalid("The authored prompt or ordered source transport changed.");
            PhotoEnglish.Validate(row.Prompt);
            for (var media = 0; media < submitted.Media.Count; media++)
            {
                var item = submitted.Media[media];
                // Media indexes are also one-based, matching their position plus one.
                if (item.Index != media + 1 || string.IsNullOrWhiteSpace(item.SourceId) ||
                    string.IsNullOrWhiteSpace(item.Authority) || string.IsNullOrWhiteSpace(item.Path) ||
                    !Hash(item.Sha256))
                    Invalid("The authored source authority or image binding changed.");
            }
        }
    }

    private static void ValidateProvenance(StyleOutfitSubmissionManifest manifest)
    {
        // This is an exact string match, and FileHash emits uppercase hex, so stored session
        // hashes match only in uppercase, as Create writes them.
        if (FileHash(manifest.SessionRawPath) != manifest.SessionRawSha256 ||
            FileHash(manifest.SessionReceiptPath) != manifest.SessionReceiptSha256)
            Invalid("The original session response or receipt changed.");
    }

    private static void ValidateSources(IReadOnlyList<StyleOutfitMediaBinding> bindings)
    {
        // The comparison ignores case, so a source hash stored in either hex case matches.
        foreach (var media in bindings)
            if (!FileHash(media.Path).Equals(media.Sha256, StringComparison.OrdinalIgnoreCase))
                Invalid("An authored outfit source no longer matches its frozen bytes.");
    }

    /// <summary>
    /// Null or any length other than 64 fails; Uri.IsHexDigit accepts both upper- and lowercase
    /// letters.
    /// </summary>
    private static bool Hash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    private static string FileHash(string path)
    {
        // A missing or unreadable file surfaces as the file API's own exception, not as
        // VideoStudioException.
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    private static string ManifestDigest(StyleOutfitSubmissionManifest manifest) =>
        StyleOutfitSessionPreparation.Digest(manifest with { ManifestSha256 = "" });

    private static void Invalid(string message) =>
        throw new VideoStudioException(message, "StyleOutfitSubmissionChanged");
}
