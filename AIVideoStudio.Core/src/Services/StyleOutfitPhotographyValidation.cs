/*
 * Checks an outfit plan for renderability and reports failures as sorted, de-duplicated string
 * codes instead of throwing. One path checks only a requested framing schedule against the shot
 * count. The other walks candidate silhouette assessments and then each shot's photography,
 * recording a code through a local helper whenever a rule fails. Evidence must point at photo ids
 * in the brief's cluster, descriptive text fields must be non-blank, and a given framing schedule
 * must be honoured shot by shot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>Validates the visible photography decisions that govern each shot.</summary>
public static class StyleOutfitPhotographyValidation
{
    /// <summary>Validates the exact user-selected schedule. Paths may omit this input.</summary>
    public static IReadOnlyList<string> ValidateInputs(StyleOutfitInputs inputs)
    {
        IReadOnlyList<PhotoFraming> schedule = inputs.FramingPlan;
        // A null schedule has nothing to check. Otherwise it needs one entry per shot and only
        // declared PhotoFraming values, so 5 entries for 4 shots yields the single invalid code.
        if (schedule is null)
            return Array.Empty<string>();
        return schedule.Count != inputs.ShotCount ||
               !schedule.All(f => Enum.IsDefined(f))
            ? ["outfit_framing_schedule_invalid"]
            : Array.Empty<string>();
    }

    /// <summary>Returns stable validation identifiers; an empty array means the plan is renderable.</summary>
    public static IReadOnlyList<string> Validate(
        StyleOutfitInputs inputs,
        StyleOutfitSession session)
    {
        // A set, so a rule failing for several assessments or shots contributes its code once.
        var errors = new HashSet<string>(StringComparer.Ordinal);
        void Require(bool condition, string code)
        {
            if (!condition)
                errors.Add(code);
        }

        var clusterIds = session.Brief.ClusterPhotoIds.ToHashSet(StringComparer.Ordinal);
        foreach (StyleOutfitCandidateAssessment assessment in
                     session.CandidateAssessments ?? Array.Empty<StyleOutfitCandidateAssessment>())
        {
            StyleOutfitSilhouetteComparison? comparison = assessment.Silhouette;
            // A missing comparison is an error only when the inputs demand silhouette assessments.
            // Either way, the remaining checks for this assessment are skipped.
            if (comparison is null)
            {
                Require(
                    !inputs.RequireSilhouetteAssessment,
                    "outfit_silhouette_comparison_missing");
                continue;
            }

            IReadOnlyList<string> references =
                comparison.ReferencePhotoIds ?? Array.Empty<string>();
            // References must be non-empty, free of duplicates and all drawn from the cluster
            // photo ids.
            Require(
                references.Count > 0 &&
                    references.Distinct(StringComparer.Ordinal).Count() == references.Count &&
                    references.All(clusterIds.Contains),
                "outfit_silhouette_evidence_invalid");
            Require(
                IsComplete(
                    comparison.ReferenceRegion,
                    comparison.ReferenceRequirement,
                    comparison.CandidateObservation,
                    comparison.Volume,
                    comparison.Length,
                    comparison.Ease,
                    comparison.Drape,
                    comparison.Layering,
                    comparison.SupportInteraction,
                    comparison.Reason),
                "outfit_silhouette_comparison_incomplete");
            // Differences must be a non-null list of non-blank entries, and a comparison claiming
            // the style can be preserved must list none.
            Require(
                comparison.CriticalDifferences is not null &&
                    comparison.CriticalDifferences.All(
                        difference => IsComplete(difference)) &&
                    (!comparison.CanPreserveStyle || comparison.CriticalDifferences.Count == 0),
                "outfit_silhouette_differences_conflict");
            // If the style can't be preserved, the assessment may not also be marked both
            // shape-compatible and wearing-compatible.
            Require(
                comparison.CanPreserveStyle ||
                    !(assessment.ShapeCompatible && assessment.WearingCompatible),
                "outfit_silhouette_compatibility_conflict");
        }

        for (int i = 0; i < session.Shots.Count; i++)
        {
            StyleOutfitShot shot = session.Shots[i];
            StyleOutfitPhotography? photography = shot.Photography;
            if (photography is null)
            {
                // Photography may be absent only when a plan isn't required and no framing
                // schedule was given.
                Require(
                    !inputs.RequirePhotographyPlan && inputs.FramingPlan is null,
                    "outfit_photography_missing");
                continue;
            }

            Require(
                Enum.IsDefined(photography.Framing) && photography.Framing != PhotoFraming.Unset,
                "outfit_framing_unresolved");
            IReadOnlyList<PhotoFraming>? schedule = inputs.FramingPlan;
            // Schedule entries past the end of the list or set to Unset leave this shot's framing
            // free.
            if (schedule is not null && i < schedule.Count &&
                schedule[i] != PhotoFraming.Unset)
            {
                Require(
                    photography.Framing == schedule[i],
                    "outfit_framing_choice_changed");
            }
            Require(
                clusterIds.Contains(photography.ReferencePhotoId) &&
                    IsComplete(photography.ReferenceRegion),
                "outfit_camera_evidence_invalid");
            Require(
                IsComplete(
                    photography.CameraHeight,
                    photography.CameraTilt,
                    photography.Distance,
                    photography.FocalLengthFeel,
                    photography.Perspective,
                    photography.FrameBoundary,
                    photography.SubjectPlacement,
                    photography.StyleAdaptation),
                "outfit_photography_incomplete");
            // The instruction counts as English only when it is non-blank and
            // PhotoEnglish.Validate doesn't throw FormatException. Other exception types propagate
            // to the caller.
            bool instructionEnglish = IsComplete(photography.InstructionEnglish);
            try
            {
                PhotoEnglish.Validate(photography.InstructionEnglish);
            }
            catch (FormatException)
            {
                instructionEnglish = false;
            }
            // Unless the session uses a compact prompt, the English instruction must appear
            // verbatim, by ordinal match, inside the shot's English prompt.
            Require(
                session.CompactPrompt ||
                    (instructionEnglish && shot.PromptEnglish.Contains(
                        photography.InstructionEnglish,
                        StringComparison.Ordinal)),
                "outfit_photography_instruction_omitted");
        }

        // Ordinal sorting makes the output order independent of the order in which rules were
        // evaluated.
        return errors.OrderBy(e => e, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Null, empty or whitespace values fail. Called with no values it returns true, because All
    /// over an empty array is true.
    /// </summary>
    internal static bool IsComplete(params string?[] values) =>
        values.All(v => !string.IsNullOrWhiteSpace(v));
}
