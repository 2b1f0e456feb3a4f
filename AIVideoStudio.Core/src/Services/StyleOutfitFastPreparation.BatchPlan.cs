/*
 * Builds one batch unit's shot plan. The ledger of action keys, actions, camera signatures and
 * sequences used by earlier units is written into the shared request data. The author delegate is
 * then asked for a plan, and its per-shot text is copied onto a deep copy of the shared scene.
 * Camera, view and, where available, gaze come from the assigned camera plan rather than from the
 * author. Structural problems return a null scene with one message. Content problems return the
 * merged scene together with the de-duplicated failure messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static partial class StyleOutfitFastPreparation
{
    private sealed partial class StyleOutfitFastBatchShotCallbacks
    {
        public async Task<(JsonObject? Scene, string[] Failures)> AuthorBatchPlanAsync(
            string instructions,
            int authorAttempt)
        {
            (string[] usedActionKeys, string[] usedActions, string[] usedSignatures, string[] usedSequences) =
                batch.Ledger.Snapshot();
            // The ledger snapshot is written into `data` itself, so each call replaces the lists
            // from any previous attempt before serialising, and the author sees the ledger as it
            // stands for this attempt.
            data["UsedActionKeys"] = new JsonArray(
                usedActionKeys.Select<string, JsonNode?>(key => JsonValue.Create(key)).ToArray());
            data["UsedActions"] = new JsonArray(
                usedActions.Select<string, JsonNode?>(action => JsonValue.Create(action)).ToArray());
            data["UsedShotSignatures"] = new JsonArray(
                usedSignatures.Select<string, JsonNode?>(signature => JsonValue.Create(signature)).ToArray());
            data["UsedSequences"] = new JsonArray(
                usedSequences.Select<string, JsonNode?>(sequence => JsonValue.Create(sequence)).ToArray());

            string json = data.ToJsonString(StyleOutfitAuthoring.JsonOptions);
            StyleOutfitAuthorResponse response = await author(
                    new StyleOutfitAuthorRequest(instructions, json, media),
                    authorAttempt,
                    ct)
                .ConfigureAwait(false);

            JsonObject plan;
            try
            {
                // A parse failure becomes the only failure message instead of propagating the
                // exception.
                plan = Parse(response.Raw, "batch shot plan");
            }
            catch (StyleOutfitFastPlanException ex)
            {
                return (null, new[] { ex.Message });
            }

            JsonArray? plannedShots = plan["Shots"] as JsonArray;
            // The plan must hold exactly one entry per frame. A missing Shots array reports 0, and
            // 3 entries for 4 frames also fails here.
            if (plannedShots is null || plannedShots.Count != frames.Length)
            {
                return (null, new[]
                {
                    $"The batch shot plan returned {plannedShots?.Count ?? 0} shots; expected {frames.Length}."
                });
            }

            // Work on a deep clone so the shared scene stays unchanged for later attempts and
            // units.
            JsonObject merged = scene.DeepClone().AsObject();
            // OfType drops non-object entries, so a scene with any non-object shot also fails the
            // length check below.
            JsonObject[]? shots = (merged["Shots"] as JsonArray)?.OfType<JsonObject>().ToArray();
            if (shots is null || shots.Length != frames.Length)
                return (null, new[] { "The shared scene lost its shots while applying the batch plan." });

            for (int i = 0; i < frames.Length; i++)
            {
                if (plannedShots[i] is not JsonObject planned)
                    return (null, new[] { $"Shot {i + 1} is missing from the batch shot plan." });

                // Each of these five fields must be a non-blank string in the plan. The first
                // blank one aborts the whole plan, naming the one-based shot number.
                foreach (string field in new[] { "Body", "Hands", "Gaze", "Action", "ActionKey" })
                {
                    string? value = Optional(planned[field]);
                    if (string.IsNullOrWhiteSpace(value))
                        return (null, new[] { $"Shot {i + 1} has an empty {field}." });
                    shots[i][field] = value;
                }

                // Camera and View are overwritten from the assigned camera plan, whatever the
                // author wrote for them.
                shots[i]["Camera"] = StyleOutfitBatchShotPlans.CameraTextForShot(
                    cameraPlan[i], frames[i], inputs.Headless, bodyVisible);
                shots[i]["View"] = StyleOutfitBatchShotPlans.ViewForCameraPlan(cameraPlan[i]);
                if (!inputs.Headless)
                {
                    // A gaze derived from the camera plan replaces the author's Gaze. When it
                    // yields null, the author's value copied above stays.
                    string? gaze = StyleOutfitBatchShotPlans.GazeForCameraPlan(cameraPlan[i], selfie);
                    if (gaze is not null)
                        shots[i]["Gaze"] = gaze;
                }
            }

            // From here failures accumulate rather than returning early, so one attempt reports
            // every content problem at once.
            var failures = new List<string>(validate(merged));
            if (!PhotoEnglish.AllowChinese)
                failures.AddRange(SceneLanguageFailures(merged));
            if (selfie)
                failures.AddRange(SelfieShotFailures(shots));

            var unitActionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var signatures = new List<string>();
            foreach ((JsonObject shot, int index) in shots.Select((shot, index) => (shot, index)))
            {
                string actionKey = Optional(shot["ActionKey"]) ?? "";
                string action = Optional(shot["Action"]) ?? "";
                string camera = Optional(shot["Camera"]) ?? "";
                // HashSet.Add returns false on a repeat, case-insensitively. With keys A, B, a
                // only shot 3 is reported.
                if (!unitActionKeys.Add(actionKey))
                    failures.Add($"Shot {index + 1} repeats ActionKey '{actionKey}' inside this unit.");
                if (usedActionKeys.Contains(actionKey, StringComparer.OrdinalIgnoreCase))
                    failures.Add($"Shot {index + 1} reuses ActionKey '{actionKey}' from another batch unit.");
                if (usedActions.Contains(action, StringComparer.OrdinalIgnoreCase))
                    failures.Add($"Shot {index + 1} repeats an action already used by another batch unit.");

                // Comparing the signature of the written camera text with that of the assigned
                // plan entry catches camera text that doesn't reduce to the assigned angle and
                // height.
                string signature = StyleOutfitBatchShotContext.ShotSignature(frames[index], camera);
                string assigned = StyleOutfitBatchShotContext.ShotSignature(frames[index], cameraPlan[index]);
                if (!string.Equals(signature, assigned, StringComparison.OrdinalIgnoreCase))
                {
                    failures.Add(
                        $"Shot {index + 1} Camera must use the assigned angle/height '{cameraPlan[index]}'.");
                }
                signatures.Add(signature);
            }

            // With 1 frame, Math.Min gives 1, so a single shot passes. With 4 frames, at least 2
            // distinct signatures are required.
            if (signatures.Distinct(StringComparer.OrdinalIgnoreCase).Count() < Math.Min(2, frames.Length))
                failures.Add("The unit repeats one camera/framing signature; vary camera angle and height across shots.");

            // Up to 12 frames, every signature must be unique. Above 12 frames, only the
            // two-distinct rule above applies, and the sequence check below is skipped too.
            if (frames.Length <= 12 &&
                signatures.GroupBy(signature => signature, StringComparer.OrdinalIgnoreCase)
                    .Any(group => group.Count() > 1))
            {
                failures.Add(
                    "The unit repeats the same camera/framing signature in more than one shot; frames=" +
                    string.Join(",", frames) +
                    " signatures=" +
                    string.Join(",", signatures));
            }

            // The pipe-joined signatures in shot order identify the unit's whole camera sequence,
            // compared against sequences recorded by earlier units.
            string sequence = string.Join("|", signatures);
            if (frames.Length <= 12 && usedSequences.Contains(sequence, StringComparer.OrdinalIgnoreCase))
                failures.Add("This unit's whole camera/framing sequence is identical to an earlier batch unit.");

            // Identical messages are collapsed. The merged scene is returned even when failures
            // exist, unlike the structural failures above.
            return (merged, failures.Distinct(StringComparer.Ordinal).ToArray());
        }
    }
}
