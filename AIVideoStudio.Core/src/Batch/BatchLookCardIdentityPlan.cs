/*
 * Decides whether a client shoot batch should request locked look cards and, if so, which identity
 * images they cover. ShouldRequest gates the feature on six inputs. Keys resolves one identity
 * image per batch unit through IdentityPath, normalizes each one with Key, and returns the
 * distinct set. IdentityPath prefers the identity look file first. Next comes the specified
 * appearance or an identity found among the unit's outfit images, and last the fallback model
 * path.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Batch;

/// <summary>客户端拍摄批是否应为每个身份/着装生成锁定 Look Card。</summary>
public static class BatchLookCardIdentityPlan
{
    /// <summary>
    /// Every condition must hold: client shoot batch on, identity look off, lock requested, no
    /// style makeup path, more than one shot, and not headless. A single-shot batch therefore never
    /// requests.
    /// </summary>
    public static bool ShouldRequest(
        bool useClientShootBatch,
        bool identityLook,
        bool lockRequested,
        string? styleMakeupPath,
        int shotCount,
        bool headless) =>
        useClientShootBatch &&
        !identityLook &&
        lockRequested &&
        string.IsNullOrWhiteSpace(styleMakeupPath) &&
        shotCount > 1 &&
        !headless;

    public static IReadOnlyList<string> Keys(
        IReadOnlyList<PhotoBatchUnit> units,
        CatalogPhotoBatchSettings settings,
        bool identityLook,
        string? identityLookPath,
        string? fallbackModelPath,
        bool headless)
    {
        var keys = new List<string>();
        foreach (var unit in units)
        {
            var path = IdentityPath(
                unit,
                settings,
                identityLook,
                identityLookPath,
                fallbackModelPath,
                headless);
            // A unit with no resolvable identity adds no key; when headless, that is every unit.
            if (!string.IsNullOrWhiteSpace(path))
            {
                keys.Add(Key(path));
            }
        }

        // Duplicates are removed ignoring case after full-path normalization, keeping the order
        // and spelling of each first occurrence.
        return keys
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static string? IdentityPath(
        PhotoBatchUnit unit,
        CatalogPhotoBatchSettings settings,
        bool identityLook,
        string? identityLookPath,
        string? fallbackModelPath,
        bool headless)
    {
        if (headless)
        {
            return null;
        }

        // The identity look path wins only if it is set and the file exists on disk; otherwise
        // resolution falls through to the photo settings.
        if (identityLook && !string.IsNullOrWhiteSpace(identityLookPath) &&
            File.Exists(identityLookPath))
        {
            return identityLookPath;
        }

        // Photography is handled exactly like Outfit.
        var identitySource = settings.Photo.IdentitySource ==
                             ModelPhotoIdentitySource.Photography
            ? ModelPhotoIdentitySource.Outfit
            : settings.Photo.IdentitySource;
        if (identitySource == ModelPhotoIdentitySource.Specified)
        {
            return !string.IsNullOrWhiteSpace(settings.Photo.AppearancePath) &&
                   File.Exists(settings.Photo.AppearancePath)
                ? settings.Photo.AppearancePath
                : fallbackModelPath;
        }

        // Only the unit's first six images are searched. If none yields an identity, the fallback
        // model path is returned, and it may itself be null.
        return ModelPhotoBatchSettings.FindOutfitIdentity(unit.Paths.Take(6).ToArray()) ??
               fallbackModelPath;
    }

    public static string Key(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }

        // GetFullPath resolves relative paths against the current directory, so the same file
        // spelled differently maps to one key. If it throws on a malformed path, the trimmed
        // original is used instead.
        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            return path.Trim();
        }
    }
}
