/*
 * Checks that a director response's creative plan gives each shot the identity source the
 * configuration fixes, returning a message for the first mismatched shot or null. Conflict asks
 * DirectorIdentityFallback.Resolve for a scene source, passing presence and gender read from the
 * response, and otherwise takes the configured source from PhotoCreativeReferenceSelector.
 */
using System.Globalization;
using static AIVideoStudio.Core.Services.ImagePromptMaster;
using AIVideoStudio.Core.Models;
using System.Text.Json.Nodes;

namespace AIVideoStudio.Core.Services;

/// <summary>Verifies current director ownership against the configured identity capability.</summary>
internal static class DirectorIdentityAuthority
{
    internal const int CurrentVersion = 3;

    /// <summary>
    /// Accepts a JSON integer or an invariant-culture integer string, so 3 and "3" both give 3;
    /// value is 0 whenever false is returned.
    /// </summary>
    static bool Number(JsonNode? node, out int value)
    {
        value = 0;
        return node is JsonValue v && (v.TryGetValue(out value) || v.TryGetValue(out string? text)
            && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value));
    }

    static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? text) ? text : null;

    internal static string? Conflict(ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles, JsonObject response)
    {
        // Returns null without checking unless single-pass version is 1 and fallback version
        // reaches CurrentVersion, or when the response or its CreativePlan object is missing.
        if (spec.DirectorSinglePassVersion != 1 || spec.DirectorIdentityFallbackVersion < CurrentVersion
            || response?["CreativePlan"] is not JsonObject plan)
            return null;
        var identity = response["IdentityContracts"] as JsonObject;
        var entry = identity?[roles.OutfitIdentityIndex.ToString(CultureInfo.InvariantCulture)] as JsonObject;
        // These response values take precedence over the stored contract inside Resolve.
        string? presence = Text(entry?["Presence"]);
        string? gender = Text(entry?["Gender"]);
        for (int index = 1; index <= spec.Count; index++)
        {
            int expected = DirectorIdentityFallback.Resolve(spec, roles, index, presence, gender)
                ?? PhotoCreativeReferenceSelector.ConfiguredIdentitySource(spec, roles, index);
            // Shots are matched by Index, so a missing or duplicated shot, or a non-numeric
            // IdentitySource, counts as a conflict just like a wrong owner.
            JsonObject[] shots = (plan["Shots"] as JsonArray)?.OfType<JsonObject>()
                .Where(s => Number(s["Index"], out int value) && value == index).ToArray() ?? [];
            if (shots.Length != 1 || !Number(shots[0]["IdentitySource"], out int owner) || owner != expected)
                return $"Shot {index} director identity differs from the fixed source {expected}; retain the configured identity and omit the conflicting plan.";
        }
        return null;
    }
}
