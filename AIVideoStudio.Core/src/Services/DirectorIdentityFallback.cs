/*
 * Decides when a shot's identity comes from the scene source because the outfit identity is
 * recorded as absent, and recovers the last identity observation from raw director answers.
 * Applies gates Resolve, NeedsImageCondition and ConflictingAbsence; Resolve returns null whenever
 * the caller should use the configured source.
 */
using System.Globalization;
using System.Text.Json;
using static AIVideoStudio.Core.Services.ImagePromptMaster;
using AIVideoStudio.Core.Models;
using System.Text.Json.Nodes;

namespace AIVideoStudio.Core.Services;

/// <summary>Owns the conservative contract when the person image is the current scene environment.</summary>
internal static class DirectorIdentityFallback
{
    /// <summary>
    /// Requires single-pass version 1, fallback version 1 to CurrentVersion, no identity source on
    /// spec or roles, zero identity count and no "identity" asset.
    /// </summary>
    internal static bool Applies(ModelPhotoGenerationSpec spec, Roles roles) =>
        spec.DirectorSinglePassVersion == 1 && spec.DirectorIdentityFallbackVersion is >= 1 and <= DirectorIdentityAuthority.CurrentVersion
        && spec.IdentitySource == ModelPhotoIdentitySource.None && roles.IdentitySource == ModelPhotoIdentitySource.None
        && roles.IdentityCount == 0 && !spec.Assets.Any(a => a.Role == "identity");

    /// <summary>
    /// Under Applies this holds only for fallback versions 1 and 2.
    /// </summary>
    internal static bool NeedsImageCondition(ModelPhotoGenerationSpec spec, Roles roles) =>
        Applies(spec, roles) && spec.DirectorIdentityFallbackVersion < DirectorIdentityAuthority.CurrentVersion;

    internal static int? Resolve(ModelPhotoGenerationSpec spec, Roles roles, int shot,
                                 string? presence = null, string? gender = null)
    {
        if (!Applies(spec, roles)) return null;
        var contract = spec.IdentityContracts.GetValueOrDefault(roles.OutfitIdentityIndex);
        // Explicit arguments win; the contract fills only values passed as null.
        presence ??= contract?.Presence; gender ??= contract?.Gender;
        if (ConflictingAbsence(spec, roles, presence, gender)) return null;
        // Presence must equal "absent" exactly; any other value or a conflicting absence gives
        // null.
        return presence == "absent" ? PhotoCreativeReferenceSelector.SceneSource(spec, roles, shot) : null;
    }

    internal static bool ConflictingAbsence(ModelPhotoGenerationSpec spec, Roles roles,
                                            string? presence = null, string? gender = null)
    {
        var contract = spec.IdentityContracts.GetValueOrDefault(roles.OutfitIdentityIndex);
        // From fallback version 2, absent with a male or female gender is contradictory; gender is
        // trimmed and lowercased, so " Male " counts, but presence is compared exactly.
        return Applies(spec, roles) && spec.DirectorIdentityFallbackVersion >= 2
            && (presence ?? contract?.Presence) == "absent"
            && ((gender ?? contract?.Gender)?.Trim().ToLowerInvariant() is "male" or "female");
    }

    internal static PhotoIdentityContract? RecordedObservation(IEnumerable<string> answers, int source)
    {
        // Scanning from last to first makes the latest answer with a valid entry for source win.
        foreach (var raw in answers.Reverse())
        {
            try
            {
                using var doc = JsonDocument.Parse(DirectorResponseContent.Read(raw).ToJsonString());
                // A non-string Lock becomes "" and a non-string Gender becomes null.
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("IdentityContracts", out var identity)
                    && identity.ValueKind == JsonValueKind.Object
                    && identity.TryGetProperty(source.ToString(CultureInfo.InvariantCulture), out var entry)
                    && entry.ValueKind == JsonValueKind.Object
                    && entry.TryGetProperty("Presence", out var presence)
                    && presence.ValueKind == JsonValueKind.String
                    && presence.GetString() is "present" or "uncertain" or "absent")
                    return new PhotoIdentityContract(presence.GetString()!,
                        entry.TryGetProperty("Lock", out var lockNode) && lockNode.ValueKind == JsonValueKind.String ? lockNode.GetString() ?? "" : "")
                    { Gender = entry.TryGetProperty("Gender", out var gender) && gender.ValueKind == JsonValueKind.String ? gender.GetString() : null };
            }
            catch (JsonException)
            {
                // An unparsable answer is skipped rather than ending the search.
                continue;
            }
        }
        return null;
    }
}
