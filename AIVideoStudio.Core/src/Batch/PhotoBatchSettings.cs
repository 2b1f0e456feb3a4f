/*
 * Holds the shared settings for a catalog or ModelStudio photo batch and copies them onto each job
 * record. Capture normalizes raw input into a settings record, and Apply later writes those values
 * onto a JobRecord. The static helpers choose an identity image from uploaded files.
 * IdentityFingerprint turns those files into a string that changes whenever the files or the face
 * detector's availability change.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Batch;

/// <summary>Shared photo settings for one catalog model operation.</summary>
public sealed record CatalogPhotoBatchSettings(
    ModelPhotoBatchSettings Photo,
    int AspectIndex,
    PhotoCaptureMode CaptureMode,
    PhotoStyleReference Style)
{
    /// <summary>
    /// Every item gets its own array copy of the same reference list; errors and notes pass through
    /// unchanged.
    /// </summary>
    public BatchPlan UseReferences(BatchPlan plan, IReadOnlyList<string> references)
        => new(plan.Items.Select(item => item with { ReferencePaths = references.ToArray() }).ToArray(),
            plan.Errors, plan.Notes);

    public void Apply(JobRecord record)
    {
        record.PhotoCaptureMode = CaptureMode;
        record.PhotoStyleReference = Style;
    }
}

/// <summary>Shared settings for one ModelStudio photo batch.</summary>
public sealed record ModelPhotoBatchSettings(
    int Count,
    bool Replicate,
    ModelPhotoIdentitySource IdentitySource,
    string? AppearancePath,
    IReadOnlyList<string> ProductPaths,
    string Resolution,
    string? AspectRatio,
    ModelPhotoAccessorySource AccessorySource = ModelPhotoAccessorySource.Legacy,
    PhotoFinishSettings? PhotoFinish = null,
    int PhotoCreativeVersion = 0,
    PhotoCreativeOptions? CreativeOptions = null,
    IReadOnlyList<string>? FixedActions = null)
{
    public static ModelPhotoBatchSettings Capture(
        int count,
        bool replicate,
        ModelPhotoIdentitySource source,
        string? appearance,
        IEnumerable<string> products,
        string resolution,
        string? aspectRatio = null,
        ModelPhotoAccessorySource accessorySource = ModelPhotoAccessorySource.Legacy,
        PhotoFinishSettings? photoFinish = null,
        int photoCreativeVersion = 0,
        PhotoCreativeOptions? creativeOptions = null,
        IReadOnlyList<string>? fixedActions = null)
    {
        // Count is clamped, so 0 becomes 1 and 45 becomes 30; the appearance path survives only
        // for the Specified source and is dropped to null otherwise.
        return new(Math.Clamp(count, 1, 30), replicate, source, source == ModelPhotoIdentitySource.Specified
            ? appearance : null,
            Array.AsReadOnly(products.ToArray()), QualityTiers.NormalizeImage(resolution), aspectRatio,
            accessorySource, photoFinish?.Snapshot(), photoCreativeVersion, creativeOptions?.Snapshot(),
            FixedActionSlots(fixedActions));
    }

    /// <summary>New ModelStudio rows are always photography jobs.</summary>
    public void Apply(JobRecord record, int outfitIdentityIndex)
    {
        record.TaskKind = JobTaskKind.Image;
        record.PhotoCreativeVersion = PhotoCreativeVersion;
        record.PhotoCreativeOptions = CreativeOptions?.Snapshot();
        record.ImageFixedActions = FixedActions?.ToList() ?? [];
        // A null finish leaves whatever finish the record already had instead of clearing it.
        if (PhotoFinish is not null) record.PhotoFinish = PhotoFinish.Snapshot();
        record.ImageGenerationContractVersion = 2;
        record.ImageIdentitySource = IdentitySource;
        record.ImageOutfitIdentityIndex = outfitIdentityIndex;
        record.ImageReplicatePose = Replicate;
        record.ImageAccessorySource = AccessorySource;
        // The reference portrait is preserved only when identity comes from the Photography
        // source.
        record.ImagePreserveReferencePortrait = IdentitySource == ModelPhotoIdentitySource.Photography;
        record.ImageGenerationCount = Count;
        record.ImageResolution = Resolution;
        record.AspectRatioOverride = AspectRatio;
    }

    /// <summary>
    /// The result always has exactly three slots: entries past the third are dropped and missing
    /// ones become empty strings.
    /// </summary>
    private static string[] FixedActionSlots(IReadOnlyList<string>? actions)
    {
        var slots = new string[3];
        for (int i = 0; i < slots.Length; i++)
            slots[i] = i < (actions?.Count ?? 0) ? actions![i]?.Trim() ?? "" : "";
        return slots;
    }

    /// <summary>Picks an identity source among loose model uploads: the first one
    /// with a detectable face, otherwise the first existing file.</summary>
    public static string? SelectOutfitIdentity(IReadOnlyList<string> paths)
    {
        // Falls back to the first existing file when no face is found or no detector is available;
        // returns null if none of the files exist.
        return FindOutfitIdentity(paths) ?? paths.FirstOrDefault(File.Exists);
    }

    public static string? FindOutfitIdentity(IReadOnlyList<string> paths)
    {
        var faces = HeadCrop.Faces;
        // Without a detector, no face can be confirmed, so the caller's fallback decides.
        if (faces is null) return null;
        foreach (var path in paths)
        {
            if (!File.Exists(path)) continue;
            try
            {
                // An exception from Locate counts as no face, and the search moves on to the next
                // file.
                if (faces.Locate(path).Count > 0) return path;
            }
            catch { }
        }
        return null;
    }

    /// <summary>Stale image checkpoints must lose when identity files change.</summary>
    public static string IdentityFingerprint(IReadOnlyList<string> paths)
    {
        var files = paths.Select(path =>
        {
            var info = new FileInfo(path);
            if (!info.Exists) return path + "|missing";
            // Length and last-write ticks make the entry change when a file is replaced at the
            // same path.
            return $"{path}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        });
        // Detector availability is appended, so a checkpoint made without face detection differs
        // from one made with it.
        return string.Join("\n", files) + $"|detector={HeadCrop.Faces != null}";
    }
}
