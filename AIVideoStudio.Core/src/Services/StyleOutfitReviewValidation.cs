/*
 * Checks a visual review of an outfit session against what the session expects and returns a pass
 * flag with sorted failure and warning codes. It covers state checks for each shot and optionally
 * a "board" result, piece checks for every result and piece, scene checks per result, and
 * reference and performance checks when the session has a Context. Photography checks run when any
 * shot has Photography or the review sent any. Each check list must match its expected set exactly
 * once. A local helper shared by all sections turns statuses into codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class StyleOutfitReviewValidation
{
    /// <summary>
    /// When includeBoard is false the "board" result is left out of the expected sets, so a review
    /// that still sends board checks fails coverage because of the extra keys.
    /// </summary>
    public static StyleLookShotValidation Validate(StyleOutfitSession session, StyleOutfitVisualReview review, bool includeBoard = true)
    {
        // Sets store each code once even when many checks raise it, and Ordinal keeps the later
        // sort and lookups case-sensitive.
        var failures = new HashSet<string>(StringComparer.Ordinal);
        var warnings = new HashSet<string>(StringComparer.Ordinal);
        // Pairs each expected state with its result id; a shot "s1" with two states plus three
        // BaseStates on the board gives five entries.
        var expected = session.Shots
            .SelectMany(s => s.States.Select(t => (ResultId: s.Id, t)))
            .Concat(includeBoard ? session.BaseStates.Select(t => (ResultId: "board", t)) : Array.Empty<(string ResultId, StyleOutfitState t)>())
            .ToArray();
        var checks = review.StateChecks ?? Array.Empty<StyleOutfitStateCheck>();
        var scenes = review.SceneChecks ?? Array.Empty<StyleOutfitSceneCheck>();
        var expectedKeys = expected.Select(e => StateKey(e.ResultId, e.t.PieceId, e.t.Key)).ToHashSet(StringComparer.Ordinal);
        var reviewedKeys = checks.Select(s => StateKey(s.ResultId, s.PieceId, s.Key)).ToArray();
        // A distinct count below the list count catches duplicates, and SetEquals catches missing
        // or extra keys; with expected {a,b}, reviewed [a,a] fails on the count and [a,b,c] fails
        // on SetEquals.
        if (reviewedKeys.Distinct(StringComparer.Ordinal).Count() != checks.Count || !expectedKeys.SetEquals(reviewedKeys)) failures.Add("outfit_review_state_coverage_missing");
        foreach (var check in checks)
        {
            // The value must match as well as the key, so a check that altered ExpectedValue fails
            // even when its coverage is complete.
            if (!expected.Any(e => e.ResultId == check.ResultId && e.t.PieceId == check.PieceId && e.t.Key == check.Key && e.t.Value == check.ExpectedValue))
                failures.Add("outfit_review_expected_state_changed");
            if (string.IsNullOrWhiteSpace(check.Observed) || string.IsNullOrWhiteSpace(check.Evidence) || !Enum.IsDefined(check.Status))
                failures.Add("outfit_review_observation_invalid");
            AddUncertainty(check.Status, check.Uncertainty, "state");
        }
        var resultIds = session.Shots.Select(s => s.Id).Concat(includeBoard ? new[] { "board" } : Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
        var pieceChecks = review.PieceChecks ?? Array.Empty<StyleOutfitPieceCheck>();
        // Every piece is expected in every result, board included, so two shots plus board and
        // three pieces need nine piece checks; "piece" is a fixed third key segment.
        var expectedPieceKeys = resultIds.SelectMany(result => session.LookPlan.Pieces.Select(piece => StateKey(result, piece.Id, "piece"))).ToHashSet(StringComparer.Ordinal);
        var reviewedPieceKeys = pieceChecks.Select(p => StateKey(p.ResultId, p.PieceId, "piece")).ToArray();
        if (reviewedPieceKeys.Distinct(StringComparer.Ordinal).Count() != pieceChecks.Count || !expectedPieceKeys.SetEquals(reviewedPieceKeys))
            failures.Add("outfit_review_piece_coverage_missing");
        foreach (var piece in pieceChecks)
        {
            if (new[] { piece.ObservedShape, piece.ObservedColour, piece.ObservedDetails, piece.ObservedWearing, piece.Evidence }.Any(string.IsNullOrWhiteSpace))
                failures.Add("outfit_review_observation_invalid");
            // All four dimensions share one Uncertainty text, so a single blank value raises the
            // missing-uncertainty code once however many dimensions need it.
            foreach (var (status, dimension) in new[]
            {
                (piece.ShapeStatus, "piece_shape"), (piece.ColourStatus, "piece_colour"),
                (piece.DetailsStatus, "piece_details"), (piece.WearingStatus, "piece_wearing")
            })
            {
                if (!Enum.IsDefined(status)) failures.Add("outfit_review_observation_invalid");
                AddUncertainty(status, piece.Uncertainty, dimension);
            }
        }
        // Each result id, board included when enabled, needs exactly one scene check.
        if (scenes.Select(s => s.ResultId).Distinct(StringComparer.Ordinal).Count() != scenes.Count || !resultIds.SetEquals(scenes.Select(s => s.ResultId)))
            failures.Add("outfit_review_scene_coverage_missing");
        foreach (var scene in scenes)
        {
            if (new[] { scene.ObservedWall, scene.ObservedFloor, scene.ObservedLight, scene.Evidence }.Any(string.IsNullOrWhiteSpace) || !Enum.IsDefined(scene.ContinuityStatus))
                failures.Add("outfit_review_observation_invalid");
            AddUncertainty(scene.ContinuityStatus, scene.Uncertainty, "scene");
        }
        // Without a Context, reference and performance checks are not read at all, even when the
        // review supplies them.
        if (session.Context is not null)
        {
            var references = review.ReferenceChecks ?? Array.Empty<StyleOutfitReferenceCheck>();
            // References must cover the brief's cluster photo ids exactly, with no repeats.
            if (references.Select(r => r.PhotoId).Distinct(StringComparer.Ordinal).Count() != references.Count ||
                !session.Brief.ClusterPhotoIds.ToHashSet(StringComparer.Ordinal).SetEquals(references.Select(r => r.PhotoId)))
                failures.Add("outfit_review_reference_coverage_missing");
            foreach (var reference in references)
            {
                // A null MissingImportantElements list counts as an invalid observation, while an
                // empty list is accepted.
                if (new[] { reference.ObservedStyling, reference.ObservedActivity, reference.Evidence }.Any(string.IsNullOrWhiteSpace) ||
                    !Enum.IsDefined(reference.Status) || reference.MissingImportantElements is null)
                    failures.Add("outfit_review_observation_invalid");
                // Any listed missing element fails the review, whatever Status says.
                if (reference.MissingImportantElements is { Count: > 0 }) failures.Add("outfit_visual_reference_elements_missing");
                AddUncertainty(reference.Status, reference.Uncertainty, "reference_context");
            }
            var performanceChecks = review.PerformanceChecks ?? Array.Empty<StyleOutfitPerformanceCheck>();
            // Performance coverage is checked against shot ids only; the board never takes part.
            if (performanceChecks.Select(p => p.ResultId).Distinct(StringComparer.Ordinal).Count() != performanceChecks.Count ||
                !session.Shots.Select(s => s.Id).ToHashSet(StringComparer.Ordinal).SetEquals(performanceChecks.Select(p => p.ResultId)))
                failures.Add("outfit_review_performance_coverage_missing");
            foreach (var performance in performanceChecks)
            {
                if (new[] { performance.ObservedAction, performance.ObservedInteraction, performance.ObservedFraming, performance.Evidence }.Any(string.IsNullOrWhiteSpace))
                    failures.Add("outfit_review_observation_invalid");
                foreach (var (status, dimension) in new[]
                {
                    (performance.ActivityStatus, "activity"), (performance.StyleStatus, "performance_style"), (performance.FramingStatus, "framing")
                })
                {
                    if (!Enum.IsDefined(status)) failures.Add("outfit_review_observation_invalid");
                    AddUncertainty(status, performance.Uncertainty, dimension);
                }
            }
        }
        var photographyResultIds = session.Shots.Where(s => s.Photography is not null).Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        var photographyChecks = review.PhotographyChecks ?? Array.Empty<StyleOutfitPhotographyCheck>();
        // This section is skipped only when neither side has photography; checks sent for shots
        // without Photography fail coverage.
        if (photographyResultIds.Count > 0 || photographyChecks.Count > 0)
        {
            if (photographyChecks.Select(p => p.ResultId).Distinct(StringComparer.Ordinal).Count() != photographyChecks.Count ||
                !photographyResultIds.SetEquals(photographyChecks.Select(p => p.ResultId)))
                failures.Add("outfit_review_photography_coverage_missing");
            foreach (var camera in photographyChecks)
            {
                if (new[] { camera.ObservedFraming, camera.ObservedPerspective, camera.ObservedPlacement, camera.ObservedCameraIntent, camera.Evidence }
                    .Any(string.IsNullOrWhiteSpace)) failures.Add("outfit_review_observation_invalid");
                foreach (var (status, dimension) in new[]
                {
                    (camera.FramingStatus, "camera_framing"), (camera.PerspectiveStatus, "camera_perspective"),
                    (camera.PlacementStatus, "camera_placement"), (camera.CameraIntentStatus, "camera_intent")
                })
                {
                    if (!Enum.IsDefined(status)) failures.Add("outfit_review_observation_invalid");
                    // Here NotVisible is a failure, not only the warning that AddUncertainty also
                    // adds, because every camera dimension must be confirmed.
                    if (status == StyleOutfitObservationStatus.NotVisible) failures.Add($"outfit_visual_{dimension}_unverified");
                    AddUncertainty(status, camera.Uncertainty, dimension);
                }
            }
        }
        // Overall must be "pass" in any letter case; any other value, null included, fails.
        if (!string.Equals(review.Overall, "pass", StringComparison.OrdinalIgnoreCase)) failures.Add("outfit_review_not_passed");
        // Passes only when no failure code was collected; ordinal sorting keeps the output order
        // stable across runs.
        return new(failures.Count == 0,
            failures.OrderBy(s => s, StringComparer.Ordinal).ToArray(),
            warnings.OrderBy(s => s, StringComparer.Ordinal).ToArray());

        // Conflict and Uncertain each add a failure named after the dimension, while NotVisible
        // adds only a warning; Uncertain and NotVisible also need a non-blank uncertainty text.
        // Other statuses add nothing.
        void AddUncertainty(StyleOutfitObservationStatus status, string uncertainty, string dimension)
        {
            if (status == StyleOutfitObservationStatus.Conflict)
                failures.Add($"outfit_visual_{dimension}_conflict");
            if (status == StyleOutfitObservationStatus.Uncertain)
                failures.Add($"outfit_visual_{dimension}_uncertain");
            if (status is StyleOutfitObservationStatus.Uncertain or StyleOutfitObservationStatus.NotVisible)
            {
                if (string.IsNullOrWhiteSpace(uncertainty)) failures.Add("outfit_review_uncertainty_missing");
                if (status == StyleOutfitObservationStatus.NotVisible) warnings.Add($"outfit_review_{dimension}_not_visible");
            }
        }
    }

    /// <summary>
    /// Joins the three parts with '\0' separators so that ("ab","c") and ("a","bc") give different
    /// keys, for example StateKey("s1","coat","piece"); this holds only while no part contains
    /// '\0'.
    /// </summary>
    internal static string StateKey(string result, string piece, string state) => result + '\0' + piece + '\0' + state;
}
