namespace AIVideoStudio.Core.Services.StyleShootV2;

/// <summary>
/// Guards the invariants that make multi-shot continuity possible: the same outfit and background
/// lock verbatim in every shot, sensible reference-slot counts, and identity slot policy.
/// </summary>
public static class StyleShootV2ConsistencyValidator
{
    /// <summary>
    /// Returns the problems found (empty when the set is consistent). "random" reasons apply
    /// when identities are random (no identity slot).
    /// </summary>
    public static IReadOnlyList<string> Validate(
        StyleShootV2ReferencePlan plan,
        StyleShootV2PromptSet prompts,
        bool requireIdentity = true)
    {
        // Every problem is collected rather than returned early, so one call reports all failing
        // shots and slot counts together.
        var issues = new List<string>();
        if (prompts.Prompts.Count == 0) issues.Add("no_prompts");
        var slotTags = plan.Slots.Select(slot => slot.ImageTag).ToArray();
        var outfitLocks = new HashSet<string>(StringComparer.Ordinal);
        var backgroundLocks = new HashSet<string>(StringComparer.Ordinal);
        var outfitPieceSets = new List<HashSet<string>>();
        foreach (var prompt in prompts.Prompts)
        {
            foreach (var tag in slotTags)
            {
                // A slot tag must appear verbatim in every prompt; one missing tag in shot "s2"
                // yields "s2_missing_" followed by that tag.
                if (!prompt.Text.Contains(tag, StringComparison.Ordinal))
                    issues.Add($"{prompt.ShotId}_missing_{tag}");
            }
            // Locks are compared through their own lines, not the whole prompt, so a value the
            // instruction happens to echo can never produce a false "differs between shots".
            var outfitLock = LineStartingWith(prompt.Text, "OUTFIT LOCK — ");
            if (outfitLock is null) issues.Add($"{prompt.ShotId}_missing_outfit_lock");
            else outfitLocks.Add(outfitLock);

            var backgroundLock = LineStartingWith(prompt.Text, "BACKGROUND LOCK — ");
            if (backgroundLock is null) issues.Add($"{prompt.ShotId}_missing_background_lock");
            else backgroundLocks.Add(backgroundLock);

            outfitPieceSets.Add(OutfitPiecesNamedInRoles(prompt.Text));
        }
        // Locks are compared by ordinal value, so a difference in case or spacing inside the line
        // counts as differing.
        if (outfitLocks.Count > 1) issues.Add("outfit_lock_differs_between_shots");
        // The set list is empty only when there are no prompts, and "no_prompts" is already
        // reported then.
        if (outfitPieceSets.Any())
        {
            // The richest shot's names become every shot's bar; every other shot's names must be
            // a subset of them.
            var complete = outfitPieceSets.OrderByDescending(set => set.Count).First();
            // A shot naming no pieces (an empty set) always passes this check, since the empty set
            // is a subset of any set.
            if (outfitPieceSets.Any(set => !set.IsSubsetOf(complete)))
                issues.Add("outfit_pieces_differ_between_shots");
        }
        if (backgroundLocks.Count > 1) issues.Add("background_lock_differs_between_shots");

        if (plan.Slots.Count(slot => slot.Role == StyleShootV2ReferenceRole.Target) != 1)
            issues.Add("target_slot_not_exactly_one");
        var identityCount = plan.Slots.Count(slot => slot.Role == StyleShootV2ReferenceRole.Identity);
        if (requireIdentity && identityCount != 1)
            issues.Add("identity_slot_not_exactly_one");
        if (!requireIdentity && identityCount != 0)
            issues.Add("identity_slot_must_be_absent_for_random");
        // This check passes vacuously when there are no prompts.
        if (!requireIdentity && prompts.Prompts.Any(prompt => !prompt.Text.Contains("RANDOM IDENTITY", StringComparison.Ordinal)))
            issues.Add("random_identity_profile_missing_in_prompt");

        var backgroundCount = plan.Slots.Count(slot => slot.Role == StyleShootV2ReferenceRole.Background);
        if (backgroundCount != 1) issues.Add("background_slot_not_exactly_one");
        return issues;
    }

    /// <summary>The first line starting with the prefix (trimmed), or null when absent.</summary>
    static string? LineStartingWith(string text, string prefix)
        => text.Split('\n', StringSplitOptions.TrimEntries)
               .FirstOrDefault(line => line.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// The names listed in the sentence "Every listed item is a real product: NAMES. Match their
    /// colours…", as a set; empty when the sentence is absent.
    /// </summary>
    static HashSet<string> OutfitPiecesNamedInRoles(string text)
    {
        const string anchor = "Every listed item is a real product: ";
        var start = text.IndexOf(anchor, StringComparison.Ordinal);
        if (start < 0) return new HashSet<string>(StringComparer.Ordinal);
        start += anchor.Length;
        // The end marker is searched only after the anchor, so an earlier ". Match their colours"
        // cannot cut the list short.
        var end = text.IndexOf(". Match their colours", start, StringComparison.Ordinal);
        if (end < 0) return new HashSet<string>(StringComparer.Ordinal);
        // Names are split on ", " alone, so a name that contains a comma followed by a space
        // becomes two entries.
        return text[start..end]
            .Split(", ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.Ordinal);
    }
}
