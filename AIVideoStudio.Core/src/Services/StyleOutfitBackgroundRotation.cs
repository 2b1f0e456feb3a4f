/*
 * Rewrites a style-outfit prompt and its media binding so that, when several background plates are
 * bound, each shot keeps one plate, picked in rotation by shot index plus an optional start
 * offset. RenderPrompt pairs background authorities with their bound media and picks one plate. It
 * drops the other plates from the binding, strips their clauses through RemoveBackgroundClauses,
 * then renumbers every @Image reference to the compacted 1-based binding. Clause removal works on
 * the original numbering, so it has to run before the renumbering. Board renders use shot index 0.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class StyleOutfitBackgroundRotation
{
    private static readonly Regex ImageReference = new(@"@Image(?<index>\d+)", RegexOptions.Compiled);
    private static readonly Regex BackgroundClause = new(@"@Image(?<index>\d+)\s+\[explicit background authority only;[^\]]*\]\s+BACKGROUND CONTENT LOCK — .*?(?:never blends two plates in the same frame\.|only a soft contact shadow at the feet is allowed\.)",
        RegexOptions.Compiled | RegexOptions.Singleline);

    public static StyleOutfitBoundPrompt Render(
        StyleOutfitInputs inputs, StyleOutfitAuthorRequest request, StyleOutfitShot shot, int shotIndex, string outfitHash)
        => RenderPrompt(inputs, request, shot.PromptEnglish, shotIndex, outfitHash);

    public static StyleOutfitBoundPrompt RenderBoard(
        StyleOutfitInputs inputs, StyleOutfitAuthorRequest request, string prompt, string outfitHash)
        => RenderPrompt(inputs, request, prompt, 0, outfitHash);

    private static StyleOutfitBoundPrompt RenderPrompt(
        StyleOutfitInputs inputs, StyleOutfitAuthorRequest request, string prompt, int shotIndex, string outfitHash)
    {
        var fullBinding = request.GenerationMedia;
        var fullBoundPrompt = new StyleOutfitBoundPrompt(prompt, Array.AsReadOnly(fullBinding.ToArray()), outfitHash);
        // Replicate requests with no background authority keep prompt and binding untouched;
        // without Replicate the same case ends at the pair-count check below.
        if (inputs.Replicate && (inputs.Auxiliary ?? []).All(a => !IsBackground(a))) return fullBoundPrompt;
        var pairs = (inputs.Auxiliary ?? [])
            .Where(IsBackground)
            .Select(a => (Authority: a, Binding: fullBinding.FirstOrDefault(m => string.Equals(m.SourceId, a.Id, StringComparison.Ordinal))))
            .Where(p => p.Binding != null)
            .ToArray();
        // Authorities with no matching binding were filtered out, so zero or one bound plate
        // leaves nothing to rotate.
        if (pairs.Length <= 1) return fullBoundPrompt;

        var offset = 0;
        if (inputs.CaptureConstraints is not null &&
            inputs.CaptureConstraints.TryGetValue("BackgroundStartIndex", out var rawOffset) &&
            int.TryParse(rawOffset, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedOffset))
            offset = parsedOffset;
        // Double modulo keeps the slot in range for negative offsets: offset -5, shot 0, three
        // plates gives (-2 + 3) % 3 = 1.
        var selectedIndex = ((offset + shotIndex) % pairs.Length + pairs.Length) % pairs.Length;
        var selected = pairs[selectedIndex];
        var removed = pairs.Where(p => !string.Equals(p.Authority.Id, selected.Authority.Id, StringComparison.Ordinal)).ToArray();
        // Empty only when every paired authority shares the selected Id.
        if (removed.Length == 0) return fullBoundPrompt;
        var removedIds = removed.Select(p => p.Authority.Id).ToHashSet(StringComparer.Ordinal);
        var remaining = fullBinding.Where(binding => !removedIds.Contains(binding.SourceId)).ToArray();
        var mapping = new Dictionary<int, int>();
        // Example: bindings 1 model, 2 plate A, 3 plate B, 4 outfit with B selected keep 1, 3, 4
        // and map 1→1, 3→2, 4→3.
        for (int i = 0; i < remaining.Length; i++) mapping[remaining[i].Index] = i + 1;
        var selectedReference = mapping[selected.Binding!.Index];
        // Removed plates point at the selected plate's new number, so in the example above @Image2
        // still resolves to a plate, now B.
        foreach (var removedPlate in removed) mapping[removedPlate.Binding!.Index] = selectedReference;

        // Must run before renumbering, because the clause blocks and BackgroundClause indices use
        // the original numbering.
        prompt = RemoveBackgroundClauses(inputs, request, prompt, removed.Select(p => p.Authority).ToArray());
        prompt = prompt.Replace(
            "this is one of the supplied background plates. Only the plate named in this shot's BACKGROUND PLATE FOR THIS SHOT clause may appear in this shot; ignore every other supplied plate, never blend two plates in one frame",
            "this plate is the sole environment for this frame; ignore every other supplied plate and never blend two plates in one frame",
            StringComparison.Ordinal);
        // Indices missing from the mapping are left as written.
        prompt = ImageReference.Replace(prompt, match =>
            mapping.TryGetValue(int.Parse(match.Groups["index"].Value), out var mapped) ? "@Image" + mapped.ToString() : match.Value);
        PhotoEnglish.Validate(prompt);
        // Reindexes the kept entries 1..n, the same numbering the mapping applied to the prompt.
        var binding = remaining.Select((entry, index) => entry with { Index = index + 1 }).ToArray();
        return new StyleOutfitBoundPrompt(prompt, Array.AsReadOnly(binding), outfitHash);
    }

    private static bool IsBackground(StyleOutfitAuthority authority) =>
        authority.Role.Contains("background", StringComparison.OrdinalIgnoreCase);

    private static string RemoveBackgroundClauses(
        StyleOutfitInputs inputs, StyleOutfitAuthorRequest request, string prompt, IReadOnlyList<StyleOutfitAuthority> removed)
    {
        var removedIds = removed.Select(authority => authority.Id).ToHashSet(StringComparer.Ordinal);
        // Non-background auxiliaries stay in this list too, since only removed ids are excluded.
        var selectedBackgroundIds = (inputs.Auxiliary ?? [])
            .Where(authority => !removedIds.Contains(authority.Id))
            .Select(authority => authority.Id)
            .ToArray();
        var originalBackgrounds = PhotoAuxiliaryBindings.Serialize(inputs, request, null);
        var selectedBackground = PhotoAuxiliaryBindings.Serialize(inputs, request, selectedBackgroundIds);
        if (prompt.Contains(originalBackgrounds, StringComparison.Ordinal))
            return prompt.Replace(originalBackgrounds, selectedBackground, StringComparison.Ordinal);

        var updated = prompt;
        foreach (var item in removed)
        {
            var block = PhotoAuxiliaryBindings.Serialize(inputs, request, [item.Id]);
            if (updated.Contains(block, StringComparison.Ordinal)) updated = updated.Replace(block, "", StringComparison.Ordinal);
        }
        // Indices come from request.Media, which carries the pre-renumbering numbers that
        // BackgroundClause captures.
        var removedIndices = removed
            .Select(authority => request.Media.FirstOrDefault(media => media.SourceId == authority.Id)?.Index)
            .Where(index => index.HasValue)
            .Select(index => index!.Value)
            .ToHashSet();
        return BackgroundClause.Replace(updated, match =>
            removedIndices.Contains(int.Parse(match.Groups["index"].Value)) ? "" : match.Value);
    }
}
