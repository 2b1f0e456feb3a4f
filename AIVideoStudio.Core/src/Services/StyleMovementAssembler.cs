using System.Linq;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Produces a strict action set and complete target body from a movement.
/// Selection is deterministic because the movement list is the review surface.
/// </summary>
public static class StyleMovementAssembler
{
    /// <remarks>
    /// <para>The caller sets whether this story-resolved content keeps its
    /// schema's local grooming (paragraph-21 authored wardrobe) or adopts the
    /// cartridge register. The distinction lives on the call, never on the
    /// cartridge strings: identical text must stay possible in both outcomes
    /// when the story schema authors it itself.</para>
    /// <para>Expression is replaced from an authored cartridge field when the
    /// movement provides one.</para>
    /// <para><paramref name="energyLevel"/> is the render scene's own stated
    /// vigor; it selects whose gesture amplitude a quiet render receives, so
    /// the cartridge's pass-4 rule binds at render time rather than only as
    /// an authoring note.</para>
    /// </remarks>
    public static ShootEnglishContent Apply(
        ShootEnglishContent target,
        StyleMovement movement,
        string targetScope,
        string role,
        bool headless,
        int count,
        string energyLevel = "",
        bool preserveTargetGrooming = false)
    {
        // Arc shaping runs after selection, so it sees the final count, including any varied
        // repeats.
        var actions = ExpressionArcPolicy.Apply(
            SelectActions(movement.ActionFamily, targetScope, role, count),
            movement.ExpressionArc,
            energyLevel);
        // Accessories materialise only where their own authored role,
        // target, body region and geometry can be true, and the closed
        // vocabulary can be satisfied honestly.
        var companions = CompanionSilhouettePolicy.Filter(
            movement.CompanionSilhouettes, role, targetScope);
        // Blank movement fields keep the target's value. Capture and ActionEvidenceMode are always
        // taken from the movement. "auto" framing and "reference" scale also defer to the target.
        return target with
        {
            Summary = string.IsNullOrWhiteSpace(movement.Summary)
                ? target.Summary
                : movement.Summary,
            Photography = string.IsNullOrWhiteSpace(movement.Photography)
                ? target.Photography
                : movement.Photography,
            Background = string.IsNullOrWhiteSpace(movement.Background)
                ? target.Background
                : movement.Background,
            Capture = movement.Capture,
            ColorRelationships = movement.ColorRelationships.Count > 0
                ? movement.ColorRelationships
                : target.ColorRelationships,
            HairMakeup = headless ? "" : preserveTargetGrooming
                ? target.HairMakeup
                : movement.HairMakeup,
            ActionFamily = actions,
            ActionEvidenceMode = movement.ActionEvidenceMode,
            FramingProfile = movement.FramingProfile != "auto"
                ? movement.FramingProfile
                : target.FramingProfile,
            SubjectScale = movement.SubjectScale != "reference"
                ? movement.SubjectScale
                : target.SubjectScale,
            ExpressionTone = string.IsNullOrWhiteSpace(movement.ExpressionTone)
                ? target.ExpressionTone
                : movement.ExpressionTone,
            ExpressionArc = movement.ExpressionArc is { Count: > 0 }
                ? movement.ExpressionArc
                : target.ExpressionArc,
            CompanionSilhouettes = companions.Count > 0
                ? companions
                : target.CompanionSilhouettes
        };
    }

    /// <summary>
    /// Picks exactly count actions (clamped to 1..30) in pool order, so the same inputs always give
    /// the same list. Actions that fail the scope check are skipped unless that would leave
    /// nothing.
    /// </summary>
    public static IReadOnlyList<ActionDirection> SelectActions(
        IReadOnlyList<ActionDirection> pool,
        string targetScope,
        string role,
        int count)
    {
        var amount = Math.Clamp(count, 1, 30);
        var fitted = pool.Where(action => FitsScope(action, targetScope, role)).ToArray();
        // When no action fits, the unfiltered pool is used rather than returning fewer poses.
        var candidates = fitted.Length == 0 ? pool.ToArray() : fitted;
        if (candidates.Length == 0)
        {
            // An empty pool still yields actions, so the output is never empty.
            candidates = ActionFamilyFallback.Create().ToArray();
        }

        var selected = new List<ActionDirection>();
        for (var index = 0; index < amount; index++)
        {
            // Cycles through the candidates. With 3 candidates and count 7, indexes 0-2 are used
            // as-is, 3-5 are variation 1 and index 6 is variation 2 of the first candidate.
            var template = candidates[index % candidates.Length];
            selected.Add(index < candidates.Length
                ? template
                : ActionVariation.Vary(template, index / candidates.Length));
        }
        return selected;
    }

    private static bool FitsScope(ActionDirection action, string targetScope, string role)
    {
        // Cues are matched as lowercase ordinal substrings across all body fields joined by
        // spaces.
        var joined = string.Join(" ", new[]
        {
            action.StanceWeight,
            action.HandsArms,
            action.LegLine,
            action.Torso,
            action.HeadGaze,
            action.Expression
        }).ToLowerInvariant();
        // Lower-garment shots drop seated, crouching or floor poses, which hide the legs and hem.
        if (targetScope == "LOWER" || role == "LOWER")
        {
            if (ContainsAny(joined, "sitting", "seated", "squat", "crouch", "kneel", "lying", "on the floor"))
            {
                return false;
            }
        }
        // Top and outerwear shots drop poses where the arms cover the chest.
        if ((targetScope == "UPPER" || role is "TOP" or "OUTERWEAR") && ContainsAny(
                joined,
                "arms crossed",
                "crossed over chest",
                "crossed over the chest",
                "hands clasped over chest",
                "hands on chest",
                "arms folded"))
        {
            return false;
        }
        return true;
    }

    private static bool ContainsAny(string text, params string[] cues)
        => cues.Any(cue => text.Contains(cue, StringComparison.Ordinal));
}
