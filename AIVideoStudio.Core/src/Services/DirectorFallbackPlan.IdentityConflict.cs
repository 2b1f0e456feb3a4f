using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static partial class DirectorFallbackPlan
{
    /// <summary>
    /// The same check RecordConflictIfAny logs: the director's identity contradicts the configured
    /// one. An unreadable response is no conflict.
    /// </summary>
    public static bool HasIdentityConflict(ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles, string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return false;
        try
        {
            return DirectorIdentityFallback.ConflictingAbsence(spec, roles)
                || DirectorIdentityAuthority.Conflict(spec, roles, DirectorResponseContent.Read(raw)) is not null;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps the identity locks a rejected director response did state (IdentityContracts keyed by
    /// source index), so the fallback does not replace them with the generic default.
    /// </summary>
    private static void SalvageIdentityContracts(ModelPhotoGenerationSpec spec, string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return;
        try
        {
            if (DirectorResponseContent.Read(raw)["IdentityContracts"] is not JsonObject contracts) return;
            foreach (var (key, value) in contracts)
            {
                if (!int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
                    || value is not JsonObject entry
                    || entry["Lock"] is not JsonValue lockValue || !lockValue.TryGetValue<string>(out var identityLock))
                    continue;
                identityLock = PhotoEnglish.SanitizeIdentityLock(identityLock.Trim());
                if (identityLock.Length == 0 || identityLock.Contains('{') || identityLock.Contains('}') || identityLock.Contains('\n')) continue;
                var presence = entry["Presence"] is JsonValue presenceValue && presenceValue.TryGetValue<string>(out var p) ? p : "present";
                var gender = entry["Gender"] is JsonValue genderValue && genderValue.TryGetValue<string>(out var g) ? g : null;
                spec.IdentityContracts[index] = new PhotoIdentityContract(presence, identityLock) { Gender = gender };
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
        }
    }
}
