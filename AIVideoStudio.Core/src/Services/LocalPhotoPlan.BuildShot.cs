/*
 * Turns one authored shot entry (a JSON node plus its zero-based index) into a StyleOutfitShot,
 * reading many fields the surrounding AuthorContext already computed, such as frames, pieces,
 * support objects, background bindings and the shot script plan. Body, hands, gaze and action text
 * is taken from the node with defaults, then overridden by headless, lower-half crop and back-view
 * rules. Camera text is built in layers: a base camera, subject layout, shot-script angle, height
 * locks, framing lock, crop-scale geometry and closing locks. Several passes run
 * PhotoEnglish.Validate on the text they append. The finished text feeds per-piece visibility and
 * views through a ShotScope and the final performance and photography records.
 */
using AIVideoStudio.Core.Models;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

public static partial class LocalPhotoPlan
{
    private sealed partial class AuthorContext
    {
        /// <summary>
        /// Fails fast with InvalidDataException when the authored entry breaks the full-body
        /// support rule or when the finished camera text holds two conflicting horizontal angles.
        /// Otherwise the result depends on both the node and the context state, so the same node
        /// built at a different index can yield different text.
        /// </summary>
        internal StyleOutfitShot BuildShot(JsonNode node, int i)
        {
            // Ordinal set of role names hidden in this shot; it is trimmed later for
            // lower-body-to-feet crops and handed to the ShotScope.
            var hidden = SS(node["HiddenRoles"]).ToHashSet(StringComparer.Ordinal);
            // Only names that have an entry in bound survive, so unknown Use entries are dropped
            // before the support check below.
            var used = SS(node["Use"]).Where(bound.ContainsKey).ToArray();
            // The support check runs on the raw Use names, before ResolveUse rewrites them. With
            // support required and no support objects, or with any support object missing from
            // Use, the full-body shot is rejected. Headless runs, other shots and target-only
            // styling skip the check.
            if (!inputs.Headless && i == fullBodyIndex && !targetOnlyStyling && ((requireSupport && support.Count == 0) ||
                !support.IsSubsetOf(used)))
            {
                throw new InvalidDataException("Full-body shot lost support objects");
            }

            // Duplicates can only appear after resolution, since two authored names may resolve to
            // the same value.
            used = used.Select(ResolveUse).Distinct().ToArray();

            // Default body text has three cases: headless with the body shown, headless
            // product-only, and a normal model shot.
            var headlessBody = inputs.Headless ? headlessBodyVisible
                ? "Headless body visible from the neck down."
                : "Product presentation."
                : "Standing still.";
            // Same three-way default as the body text, for the hands.
            var headlessHands = inputs.Headless ? headlessBodyVisible
                ? "Hands visible and relaxed."
                : "No hands or body are visible."
                : "Arms relaxed at the sides.";
            // Authored text wins over the defaults; both go through MatchVariableObjectText. A
            // missing gaze becomes an empty string unless the run is headless.
            var body = MatchVariableObjectText(OptionalS(node["Body"]) ?? headlessBody);
            var hands = MatchVariableObjectText(OptionalS(node["Hands"]) ?? headlessHands);
            var gaze = MatchVariableObjectText(OptionalS(node["Gaze"])
                ?? (inputs.Headless ? "Not applicable; no head is in frame." : ""));
            var action = MatchVariableObjectText(OptionalS(node["Action"]) ?? "Standing still.");
            var view = OptionalS(node["View"]) ?? "front";
            // The lower-half crop chosen for the batch applies only to half-body, three-quarter
            // and pose frames of a normal model shot; full-body, auto, headless and replicate
            // shots get None.
            var lowerHalfShotCrop = lowerHalfCrop != PhotoEnglish.LowerHalfCrop.None &&
                (frames[i] is PhotoFraming.HalfBody or PhotoFraming.ThreeQuarter or PhotoFraming.Pose) &&
                !inputs.Headless &&
                !inputs.Replicate
                ? lowerHalfCrop
                : PhotoEnglish.LowerHalfCrop.None;
            // These measured values feed only the half-body hero crop lock. Each may be null when
            // the constraint is absent.
            var headSharePercent = ConstraintNumber(inputs, "MeasuredHeadSharePercent");
            var headroomPercent = ConstraintNumber(inputs, "HalfBodyHeroHeadroomPercent");
            // The measured headroom fallback runs only when the hero value is present and not
            // positive; a null hero value matches no case of the pattern and stays null.
            if (headroomPercent is <= 0)
            {
                headroomPercent = ConstraintNumber(inputs, "MeasuredHeadroomPercent");
            }

            // Same fallback rule as headroom: a non-positive hero value is replaced by the
            // measured one, while null is kept.
            var measuredSubjectHeightPercent = ConstraintNumber(inputs, "HalfBodyHeroSubjectHeightPercent");
            if (measuredSubjectHeightPercent is <= 0)
            {
                measuredSubjectHeightPercent = ConstraintNumber(inputs, "MeasuredSubjectHeightPercent");
            }

            // Half-body hero crop matching needs a normal half-body shot without a lower-half
            // crop, both crop flags set, and a measured head share strictly between 10 and 40
            // percent. A null share, or a share of exactly 40, turns it off.
            var bodyCropLock = !inputs.Headless &&
                !inputs.Replicate &&
                frames[i] == PhotoFraming.HalfBody &&
                lowerHalfShotCrop == PhotoEnglish.LowerHalfCrop.None &&
                Flag(inputs, "HalfBodyHeroCrop") && Flag(inputs, "StyleReferenceCrop") &&
                headSharePercent is > 10 and < 40;

            // The lower-body-to-feet crop shows the shoes, so footwear roles may not stay hidden
            // in this frame.
            if (lowerHalfShotCrop == PhotoEnglish.LowerHalfCrop.LowerBodyToFeet)
            {
                hidden.RemoveWhere(role => role is "footwear" or "shoes");
            }

            // Lower-half crops contain no head, so gaze is replaced outright and head performance
            // is stripped from body and action text.
            if (lowerHalfShotCrop != PhotoEnglish.LowerHalfCrop.None)
            {
                gaze = "No head or face is in frame; no gaze or expression is visible.";
                body = StripHeadPerformance(body);
                action = StripHeadPerformance(action);
            }

            // Headless runs override whatever the node authored: with a visible body only the gaze
            // changes and the hand text is folded into the action; without one, every performance
            // field becomes product-only wording.
            if (inputs.Headless)
            {
                if (headlessBodyVisible)
                {
                    gaze = "No head or face is in frame; no gaze or expression is visible.";
                    // The hands text is appended only when the action does not already contain it,
                    // ignoring case, so it is never repeated.
                    if (!action.Contains(hands, StringComparison.OrdinalIgnoreCase))
                    {
                        action += " Hands: " + hands;
                    }
                }
                else
                {
                    body = "No person appears; the supplied product is presented on its own.";
                    hands = "No hands, arms, limbs or body are visible.";
                    gaze = "Not applicable; no person or face is in frame.";
                    action = "The product is arranged and shown from this angle; there is no human pose or gesture.";
                }
            }

            // The back-view shot replaces the view and the performance text regardless of what was
            // authored. This runs after the headless block, so it also overrides the headless
            // wording.
            if (i == backShotIndex && backViewPiece >= 0)
            {
                view = "back";
                body = "The subject stands with the back to the camera, weight even and shoulders relaxed; the back of the outfit is fully visible.";
                gaze = "The face is not visible from this angle; the subject looks away from the camera and does not turn the head back toward the lens.";
                action = "The subject stands with the back to the camera so the rear of the outfit is fully visible.";
            }

            // Counts every authority whose role starts with fixed_action; with more than one, each
            // shot gets an isolation note naming its own shot number.
            var fixedActionCount = (inputs.Auxiliary ?? []).Count(authority => authority.Role.StartsWith("fixed_action", StringComparison.Ordinal));
            // A fixed action belongs to the shot its role names ("fixed_action_shot_2" is shot 2).
            var fixedAction = (inputs.Auxiliary ?? []).FirstOrDefault(authority => authority.Role == "fixed_action_shot_" + (i + 1) &&
                authority.Image is not null);
            // fixedAction also decides later whether the four-part performance text is used, even
            // when no pose lock gets written.
            if (fixedAction is not null)
            {
                // The lock is written only when a media entry binds this same authority with the
                // same image bytes. Otherwise the shot gets no pose lock, even though fixedAction is set.
                var reference = request.Media.FirstOrDefault(media =>
                    media.SourceId == fixedAction.Id &&
                    media.Sha256.Equals(fixedAction.Image.Sha256, StringComparison.OrdinalIgnoreCase));
                if (reference is not null)
                {
                    var lock_ = $" FIXED ACTION LOCK — @Image{reference.Index} is the sole body-pose authority for this shot: copy its body orientation, stance and weight distribution, hands and arms, legs, torso and visible action; adapt only the body parts inside this shot's assigned framing and never pull back, widen or reframe to reveal a body part outside the crop.";
                    // Each pose lock sentence is checked before it joins the action text.
                    PhotoEnglish.Validate(lock_);
                    action += lock_;
                }
            }

            if (fixedActionCount > 1)
            {
                // The shot number is one-based here, matching the fixed_action_shot_N role names.
                action += " FIXED ACTION ISOLATION — only the fixed action authored for shot " + (i + 1) + " is body-pose evidence here; every other fixed_action authority in the references belongs to a different shot and must be ignored in this frame.";
            }

            // Used only in camera V2 mode; the older path reads Camera from cameraRow instead.
            var sourceCamera = OptionalS(node["Camera"]) ?? "Eye-level view of the subject.";

            // With the lens-lock flag, each full-body frame borrows the camera and layout of the
            // row at fullBodyIndex, so all full-body shots share one authored camera in the older
            // path.
            var lensLocked = Flag(inputs, "CameraLensLock") &&
                frames[i] == PhotoFraming.FullBody &&
                fullBodyIndex >= 0;

            var cameraRow = lensLocked ? shotRows[fullBodyIndex] : node;

            // Three camera sources in priority order: replicate wording (plus an extent clause
            // when a head box was measured), the node's own camera in V2, else cameraRow's camera
            // with a default.
            var camera = inputs.Replicate
                ? "REPLICATE FRAME — the photography reference is the sole framing authority. Match its exact subject size in the frame, subject placement, headroom, camera height, viewing direction and bottom crop. Do not zoom in or out, do not re-center, and do not expand a cropped reference into a full-body composition. Do not add any body part, floor, knee, calf, ankle or shoe that the reference crop does not show. If the output canvas is wider or narrower than the reference, adjust only the side margins; never change the subject's size or vertical crop to fill the canvas." +
                    (replicateHeadBox is { } headBox
                        ? ReplicateExtentClause(headBox, ConstraintNumber(inputs, "MeasuredSubjectHeightPercent"), ConstraintNumber(inputs, "MeasuredHeadCount"))
                        : "")
                : cameraV2 ? sourceCamera : OptionalS(cameraRow["Camera"]) ?? "Eye-level view of the subject.";

            // V2 cleanup: batch-scale phrases are always removed, and the horizontal angle is
            // removed when the shot script will supply one for a normal shot without batch angle
            // variation.
            if (cameraV2 && !inputs.Replicate)
            {
                camera = StripBatchScalePhrase(camera);
                if (shotScriptPlan is { Length: > 0 } && !inputs.Headless && !batchAngleVariation)
                {
                    camera = StripHorizontalAngle(camera);
                }

                // Auto and full-body frames may change subject scale between shots; tighter frames
                // are told to crop in to their framing name and not reveal body outside it.
                camera += frames[i] is PhotoFraming.Auto or PhotoFraming.FullBody
                    ? " Camera position, height, distance and subject scale may change naturally between shots like a real shoot; keep the same lens character and the same person."
                    : $" Crop in to the assigned {FramingName(frames[i])}; camera height, distance and subject scale may differ naturally; keep the same lens character and do not reveal body outside the crop.";
            }

            // Layout follows the same source as the camera: the node in V2, cameraRow otherwise.
            var layout = cameraV2 ? node["Layout"] : cameraRow["Layout"];
            // camera_ keeps a narrower copy that never gets placement, perspective, shadow,
            // framing or geometry text; it only gains the shot-script angle, height locks and the
            // eye-level lock. Lens and elevation are read from it later.
            var camera_ = camera;
            var placementText = "";
            // Normal half-body shots tied to any style or hero crop flag get the mid-thigh
            // placement and camera normalization below.
            var referenceHalfBody = !inputs.Headless &&
                !inputs.Replicate &&
                frames[i] == PhotoFraming.HalfBody &&
                (Flag(inputs, "StyleReference") || Flag(inputs, "StyleReferenceCrop") || Flag(inputs, "HalfBodyHeroCrop"));

            // Layout is ignored for headless and replicate shots and when Layout is not a JSON
            // object; placementText then stays empty.
            if (!inputs.Headless && !inputs.Replicate && layout is JsonObject l)
            {
                var placement = OptionalS(l["Placement"]) ?? "Subject centered in the frame.";
                var shadow = OptionalS(l["Shadow"]) ?? "";
                // The hero crop placement outranks the reference half-body placement; otherwise
                // the authored placement stays.
                if (bodyCropLock)
                {
                    placement = "Subject centered horizontally, matching the half-body hero's visible body range and bottom edge with the same head-to-visible-body scale.";
                }
                else if (referenceHalfBody)
                {
                    placement = "Subject centered horizontally, framed from the top of the head to mid-thigh with clear space above the hair and around the body.";
                }

                // Placement is recorded in placementText because later steps derive the crop,
                // framing and subject share from it.
                PhotoEnglish.Validate(placement);
                placementText = placement;
                camera += " Subject placement: " + placement;
                // With V2 and a background plate, perspective and shadow come from the plate, so
                // the authored ones are dropped.
                if (!cameraV2 || !hasBackgroundPlate)
                {
                    var perspective = OptionalS(l["Perspective"]) ?? "";
                    PhotoEnglish.Validate(perspective);
                    camera += " Perspective: " + perspective;
                }

                if (cameraV2 && hasBackgroundPlate)
                {
                    camera += " Shadow: follow the background plate's light direction and surfaces; do not copy a shadow described by the style reference.";
                }
                else
                {
                    PhotoEnglish.Validate(shadow);
                    camera += " Shadow: " + shadow;
                }
            }

            if (shotScriptPlan is { Length: > 0 } && !inputs.Headless && !inputs.Replicate)
            {
                // Shots beyond the plan reuse its last entry: with three entries, shot index 5
                // reads slot 2.
                var slot = Math.Min(i, shotScriptPlan.Length - 1);
                var (box, cue) = shotScriptPlan[slot];
                // The plan's cue may mention the face, so lower-half crops replace it with a
                // headless cue.
                if (lowerHalfShotCrop != PhotoEnglish.LowerHalfCrop.None)
                {
                    cue = "no head or face is in frame; the crop is the lower half of the body";
                }

                // The back shot always gets the behind-the-subject angle, even with batch angle
                // variation; other shots get the plan angle only without variation.
                if (i == backShotIndex && backViewPiece >= 0)
                {
                    camera += " Shot script camera angle: directly behind the subject, 180 degrees from the frontal axis; no face is visible.";
                    camera_ += " Shot script camera angle: directly behind the subject, 180 degrees from the frontal axis; no face is visible.";
                }
                else if (!batchAngleVariation)
                {
                    camera += $" Shot script camera angle: {box}; {cue}.";
                    camera_ += $" Shot script camera angle: {box}; {cue}.";
                }

                // The walking cue goes to the designated walk shot only, never the back shot, and
                // only when the action does not already read as walking.
                if (!batchAngleVariation && walkShotIndex == i && i != backShotIndex && !PhotoShotScripts.IsWalking(action))
                {
                    action += " Mid-stride walk toward the camera with a visible weight transfer and a changing ground contact.";
                }
            }

            if (heightLocks.TryGetValue(i, out var elevation))
            {
                // Half-body and three-quarter frames must keep their bottom edge; other frames may
                // show floor, but only the reference's own floor.
                var bottomKeep = frames[i] is PhotoFraming.HalfBody or PhotoFraming.ThreeQuarter
                    ? "Keep the assigned bottom edge (mid-thigh for a half body, above the knee for a three-quarter frame); a floor strip may appear only behind the subject if unavoidable, but it must never replace the crop or push the frame up to the hip or knee. "
                    : "A floor may enter the lower frame, but it is the same floor surface and the same wall/floor junction the reference shows — never a new backdrop, paper roll, stand, cloth or curved sweep. ";
                // Any elevation other than High gets the low-angle wording.
                var heightLock = elevation == PhotoEnglish.ShotElevation.High
                    ? " CAMERA HEIGHT LOCK — this frame is shot from a high angle: the camera is raised clearly above the subject's head and tilts down at the body, so the head and shoulders sit nearer the lens and the torso shortens. " + bottomKeep + "Override the shared lens viewpoint, the PoseCamera height and tilt, and any eye-level wording earlier in this prompt: keep the same background surfaces and objects, but re-project them from this higher camera instead of keeping the reference frame's horizon."
                    : " CAMERA HEIGHT LOCK — this frame is shot from a low angle: the camera is lowered clearly below the subject's waist and tilts up at the body, so the lower body sits nearer the lens, the torso lengthens and the head sits farther from the lens. Keep the same background surfaces and their junction with the floor — never introduce a new backdrop, paper roll, stand, cloth or curved sweep. Override the shared lens viewpoint, the PoseCamera height and tilt, and any eye-level wording earlier in this prompt: keep the same background surfaces and objects, but re-project them from this lower camera instead of keeping the reference frame's horizon.";
                // The height lock goes into both camera strings so the elevation later read from
                // camera_ matches it.
                PhotoEnglish.Validate(heightLock);
                camera += heightLock;
                camera_ += heightLock;
            }

            if (eyeLevelShoot)
            {
                camera += " CAMERA HEIGHT LOCK — this shoot is set to eye level: keep the camera at the subject's eye level with a level tilt; override any high-angle, low-angle, overhead or from-below wording earlier in this camera direction.";
                camera_ += " CAMERA HEIGHT LOCK — this shoot is set to eye level: keep the camera at the subject's eye level with a level tilt; override any high-angle, low-angle, overhead or from-below wording earlier in this camera direction.";
            }

            // The hero crop camera rewrite takes precedence over the half-body normalization; at
            // most one applies.
            if (bodyCropLock)
            {
                camera = PhotoEnglish.ReferenceCropCamera(camera);
            }
            else if (referenceHalfBody)
            {
                camera = PhotoEnglish.NormalizeHalfBodyCamera(camera);
            }

            // With a background plate the camera text passes through MirrorFreePerformanceText.
            if (hasBackgroundPlate)
            {
                camera = MirrorFreePerformanceText(camera);
            }

            // Snapshot taken before framing and geometry locks; it stands in for placementText
            // when measuring subject share.
            var fittedCamera = camera;
            // Crop priority: hero-matched crop, then mid-thigh for reference half-body shots, else
            // one derived from the placement text.
            var fittedCrop = bodyCropLock
                ? PhotoEnglish.HalfBodyCrop.ReferenceMatched
                : referenceHalfBody
                    ? PhotoEnglish.HalfBodyCrop.MidThigh
                    : PhotoEnglish.HalfBodyCropFromPlacement(placementText);

            // Lens is read from the narrower camera_ first; lensFeel is used only when that text
            // names no lens.
            var lens = PhotoEnglish.LensOf(camera_);
            if (lens == PhotoEnglish.ShotLens.Unknown)
            {
                lens = PhotoEnglish.LensOf(lensFeel);
            }

            // Replicate and auto-framed shots never get a framing lock.
            if (!inputs.Replicate && frames[i] != PhotoFraming.Auto)
            {
                var framingLock = "";
                if (inputs.Headless)
                {
                    // Headless product-only shots get no framing lock. lowerHalfShotCrop is always
                    // None for headless shots, so the batch-level lowerHalfCrop is checked
                    // directly here.
                    if (headlessBodyVisible)
                    {
                        var headlessLowerCrop = lowerHalfCrop != PhotoEnglish.LowerHalfCrop.None &&
                            frames[i] is PhotoFraming.HalfBody or PhotoFraming.ThreeQuarter or PhotoFraming.Pose;
                        framingLock = headlessLowerCrop
                            ? PhotoEnglish.FramingLockRule(frames[i], lowerHalfCrop, fittedCrop)
                            : PhotoEnglish.HeadlessFramingLockRule(frames[i], fittedCrop);
                    }
                }
                else if (bodyCropLock || lowerHalfShotCrop != PhotoEnglish.LowerHalfCrop.None || !CameraMatchesFraming(camera, frames[i]))
                {
                    // A normal shot gets a framing lock when a crop lock applies or when the
                    // camera text does not already match the assigned framing.
                    framingLock = PhotoEnglish.FramingLockRule(frames[i], lowerHalfShotCrop, fittedCrop);
                }

                if (framingLock.Length > 0)
                {
                    PhotoEnglish.Validate(framingLock);
                    camera += framingLock;
                }
            }

            if (!inputs.Headless &&
                !inputs.Replicate &&
                Flag(inputs, "CropScaleLock"))
            {
                // Elevation comes from camera_, so it reflects the shot-script angle and height
                // locks but not the framing text.
                var elevation_ = PhotoEnglish.ElevationOf(camera_);
                var headCount = Constraint(inputs, "BodyHeadCount");

                // BodyHeadCount takes priority; the measured count is read only when it is empty.
                if (headCount.Length == 0)
                {
                    headCount = Constraint(inputs, "MeasuredHeadCount");
                }

                // Only counts strictly between 5 and 12 are used: "7.5" gives 7.5, while "5", "12"
                // or unparseable text gives null.
                var headCount_ = double.TryParse(headCount, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var count) && count > 5 && count < 12
                    ? count
                    : (double?)null;

                var framingFromPlacement = PhotoEnglish.FramingFromPlacement(placementText);
                // Crop framing priority: hero crop and lower-half crops use half-body; synthesized
                // auto framing keeps the assigned frame; else the placement-derived framing when
                // it is half, three-quarter or full body; else the assigned frame.
                var cropFraming = bodyCropLock
                    ? PhotoFraming.HalfBody
                    : lowerHalfShotCrop != PhotoEnglish.LowerHalfCrop.None
                        ? PhotoFraming.HalfBody
                        : synthesizedAutoFraming
                            ? frames[i]
                            : framingFromPlacement is PhotoFraming.HalfBody or PhotoFraming.ThreeQuarter or PhotoFraming.FullBody
                                ? framingFromPlacement.Value
                                : frames[i];

                var framingGap = cropFraming;
                // Measured head share, headroom and subject height are passed only under the hero
                // crop lock; otherwise, and when a value is null, 0 is passed.
                var geometry = PhotoEnglish.CropScaleLockRule(
                    framingGap,
                    elevation_,
                    headCount_,
                    PhotoEnglish.SubjectSharePercent(placementText.Length > 0 ? placementText : fittedCamera),
                    lowerHalfShotCrop,
                    fittedCrop,
                    lens,
                    bodyCropLock ? headSharePercent ?? 0 : 0,
                    bodyCropLock ? headroomPercent ?? 0 : 0,
                    bodyCropLock ? measuredSubjectHeightPercent ?? 0 : 0);

                if (geometry.Length > 0)
                {
                    PhotoEnglish.Validate(geometry);
                    camera += geometry;
                    var bodyNote = PhotoEnglish.CropBodyNote(
                        framingGap,
                        lowerHalfShotCrop,
                        fittedCrop);

                    // The body note is added only with a geometry rule and a non-empty
                    // BodyProportionLock constraint.
                    if (bodyNote.Length > 0 && Constraint(inputs, "BodyProportionLock").Length > 0)
                    {
                        PhotoEnglish.Validate(bodyNote);
                        camera += bodyNote;
                    }
                }
            }

            // Runs after every angle-bearing append so the whole camera text is checked; the
            // back-view lock below is added afterwards and is not part of this check.
            if (cameraV2 && shotScriptPlan is { Length: > 0 } && HasConflictingHorizontalAngles(camera))
            {
                throw new InvalidDataException("Camera text contains two conflicting horizontal angles");
            }

            if (i == backShotIndex && backViewPiece >= 0)
            {
                // Appended to camera only, not camera_, after lens and elevation were read.
                camera += " BACK VIEW LOCK — this shot is photographed from directly behind the subject: the camera is behind the back at hip height and the back of the outfit fills the frame; keep the same location and light. Do not turn the subject around, do not show the front, and do not mirror the front view. Every worn layer stays on the body in this frame — including the outer layer and anything the style reference only shows from the front; show the back of each layer as it is worn, and never drop a garment because the reference does not show its back (2026-11-10 job 256edaae: the back view lost the black outer layer and kept only the tee).";
            }

            // Footwear and lower-body-to-feet crops have their own wording; None yields empty
            // strings; every other crop value falls to the last arm, which also keeps both feet in
            // frame.
            var (job, key) = lowerHalfShotCrop switch
            {
                PhotoEnglish.LowerHalfCrop.Footwear => (
                    "the lower legs and shoes from the knee or ankle down to the soles",
                    "Keep each shoe's or boot's upper, sole, laces or straps, stitching and hardware exactly as the supplied views show."),
                PhotoEnglish.LowerHalfCrop.LowerBodyToFeet => (
                    "the lower body worn on the person, the top edge cuts across the upper chest just below the shoulders, so the upper garment runs off the top edge — no head, hair, neck or shoulders inside the frame and no empty space above the body, down to the shoes, with the torso and upper garments visible",
                    "Keep the lower-body garment's waistband or waist edge, closure, pockets, seams and hem, and the footwear's upper, sole and hardware, exactly as the supplied views show."),
                PhotoEnglish.LowerHalfCrop.None => (string.Empty, string.Empty),
                _ =>
                    (
                        "the lower body worn on the person, the top edge cuts across the upper chest just below the shoulders, so the upper garment runs off the top edge — no head, hair, neck or shoulders inside the frame and no empty space above the body, down to the feet and past them, with the torso and upper garments visible",
                        "Keep the garment's waistband or waist edge, closure, pockets, seams and hem exactly as the supplied views show. The frame runs down to the feet: both feet and the shoes stay inside it, and the legs are never cut at the ankle.")
            };

            if (lowerHalfShotCrop != PhotoEnglish.LowerHalfCrop.None)
            {
                // Footwear frames exclude the whole upper body; the other lower-half crops keep
                // torso and arms with the top garment running off the edge.
                var lowerHalfPriorityKeep = lowerHalfShotCrop == PhotoEnglish.LowerHalfCrop.Footwear
                    ? "No head, face, neck, shoulders, chest or facial expression is in frame; "
                    : "No head, neck or empty space is in frame above the body — the torso, upper garments and arms stay visible as worn, with the upper garment running off the top edge; ";

                var lowerHalfIsolation = "the identity lock, the PoseCamera Eyes/expression direction, the performance-legibility expression rule and every gaze or facial-expression instruction apply to the other shots, not this frame. Do not render or turn a face into the crop, do not invent a gaze and do not add a hand near the face.";
                camera +=
                    $" LOWER-BODY FRAME LOCK — this shot frames only {job}. {lowerHalfPriorityKeep}{lowerHalfIsolation} {key}";
            }

            // The scope bundles this shot's state for the per-piece callbacks; camera here is the
            // finished camera text.
            var scope = new ShotScope
            {
                owner = this,
                i = i,
                hidden = hidden,
                used = used,
                view = view,
                fixedAction = fixedAction,
                camera = camera
            };
            var visibility = pieces.Select(scope.PieceVisibility).ToArray();
            // Visibility is stored on the scope before PieceView runs, so the view pass runs with
            // it already set.
            scope.visibility = visibility;
            var outfitViews = pieces.Select(scope.PieceView).ToArray();

            var backgroundNote = "";

            if (backgroundBindings.Length != 0)
            {
                // Plates rotate by shot, offset by backgroundStart: with start 1, shot index 2 and
                // two bindings, binding 1 is used.
                var (_, binding) = backgroundBindings[(backgroundStart + i) % backgroundBindings.Length];
                // TargetGeometryLock makes the plate the fixed environment; without it the plate
                // is only a batch reference the camera may move through.
                backgroundNote = " BACKGROUND PLATE FOR THIS SHOT — @Image" + binding.Index + (Flag(inputs, "TargetGeometryLock")
                    ? " is the sole environment and light authority for this shot. Keep its wall, floor, architecture, fixtures, materials and their arrangement; the analyzed lens character controls only how that same space is rendered in perspective and foreshortening. The camera may dolly in or out, change height, distance and crop, but must stay on the same side of the subject as the plate; do not orbit behind or around the subject into unseen space, and never add a doorway, corridor, garage, street, courtyard, room, building, fence, horizon or adjacent architecture. When the shot needs a side or back view, turn the subject's body and keep the plate's wall and floor as the visible background. BACKGROUND PLATE CONTENT — the plate is the whole scene. Reproduce only the surfaces, objects, openings, architecture and light actually visible in the plate; do not add, complete or extend it into a room, interior, door, window, wall opening, furniture, street, landscape, set dressing or props that the plate does not show. If the plate shows only a plain wall and floor, the output shows only that plain wall and floor. Do not turn a faint border, shadow or gradient into architecture."
                    : " is the environment and light reference for this batch, not a fixed backdrop. Keep its materials, architecture, objects and light direction; when this shot's camera height, distance or horizontal angle differs, continue the same space from the new viewpoint with correct perspective and parallax, revealing the adjacent parts of that space. Do not paste the plate's exact framing, do not keep the subject against the identical flat view, and ignore the background, wall, street, room or floor visible in any other reference.");
            }

            // The mirror reconciliation rule is added whenever a plate exists for a model shot,
            // even if no binding produced a plate note.
            if (hasBackgroundPlate && !inputs.Headless)
            {
                backgroundNote += BackgroundPlateMirrorReconciliationRule;
            }

            if (backgroundNote.Length > 0)
            {
                PhotoEnglish.Validate(backgroundNote);
            }

            // Only applies when a plate exists and geometry is locked; it is empty otherwise.
            var targetLock = hasBackgroundPlate && Flag(inputs, "TargetGeometryLock")
                ? " FINAL SHOT LOCK — camera controls only viewpoint, height, distance, orbit and perspective; do not change the location, background plate, wall, floor, light direction, identity or outfit. The assigned framing in this shot owns the crop; everything else stays as authored."
                : "";

            // Built only under the hero crop lock. Values print with at most one decimal, so 22.35
            // reads "22.4". Headroom is quoted only between 0 and 40 and subject height only
            // between 40 and 100, exclusive; outside those ranges the text refers to the hero's
            // own values.
            var halfBodyCropLock = !bodyCropLock ? ""
                : " FINAL HALF-BODY HERO CROP LOCK — the pinned half-body hero owns the frame scale, headroom and bottom edge. Keep the head at about " + headSharePercent?.ToString("0.#", CultureInfo.InvariantCulture) + "% of the frame height, " + (headroomPercent is > 0 and < 40 ? "keep about " + headroomPercent?.ToString("0.#", CultureInfo.InvariantCulture) + "% of the frame height clear above the top of the hair, " : "keep the hero's own headroom above the hair, ") + (measuredSubjectHeightPercent is > 40 and < 100 ? "and keep the visible body from the top of the head to the hero's bottom edge at about " + measuredSubjectHeightPercent?.ToString("0.#", CultureInfo.InvariantCulture) + "% of the frame height. " : "and keep the hero's visible body scale. ") + "This is the last word: it overrides every earlier sentence that lets camera distance, dolly, subject scale, crop, framing or the background plate change the subject size. Do not zoom in, do not fill the frame, and do not crop tighter than the hero.";

            // The four-part performance text is used only for non-replicate shots with no fixed
            // action authority under TargetGeometryLock; otherwise the action alone is used.
            var performance = !inputs.Replicate && fixedAction is null && Flag(inputs, "TargetGeometryLock")
                ? "Body mechanics: " + body + " Hand use: " + hands + " Gaze and expression: " + gaze + " Action: " + action
                : action;

            if (performance.Length > 0)
            {
                PhotoEnglish.Validate(performance);
            }

            // Lower-half crops swap the shared identity lock for a note that forbids a head.
            var finalIdentity = lowerHalfShotCrop != PhotoEnglish.LowerHalfCrop.None
                ? " [FINAL LOWER-BODY IDENTITY NOTE — no head is in this frame] The identity lock and the final identity lock apply to the other shots only: this frame has no head or face, so do not render one. Keep the person's body proportions and skin tone on the visible lower body; do not add a face, head, neck or facial expression."
                : finalIdentityLockText;

            // This build's plan pieces record no clasp state (StyleLookPlanPiece has none), so no
            // piece is bare and none states a clasp; the closure locks below stay off.
            var anyBare = false;
            var claspStatedPieces = Array.Empty<StyleLookPlanPiece>();

            var closureLock = anyBare
                ? " FINAL CLOSURE COUNT LOCK — the target product image is the only authority for closure hardware. Count its zipper sliders and pulls in this exact view and render exactly that count in the same positions. If it shows one zipper slider, the output has exactly one; the bottom hem has no second slider, no two-way zipper and no extra pull. Do not apply a puffer-jacket two-way zipper prior; never add hardware that is not visible on the target."
                :
                    claspStatedPieces.Length != 0
                    ? " FINAL CLOSURE COUNT LOCK — the target product image is the only authority for closures. " + string.Join("; ", claspStatedPieces.Select(piece => piece.WearingRole)) + " has zero closures: render the front as one continuous closed panel with no zipper, half-zip, buttons, snaps, placket or front opening. Do not borrow a closure, opening or front seam from the style reference, a companion, the pose or another garment; the style reference's own zip-up hoodie, jacket or cardigan is not evidence for this target. Keep the target's neckline, pocket and hem exactly as its reference shows."
                    : "";

            // Added only for anchor-edit runs.
            var actionDivergence = Flag(inputs, "AnchorEdit") ? AnchorActionDivergenceInstruction : "";

            // Shot ids are one-based ("T1" for index 0). The closing instruction string keeps a
            // fixed order: performance, target lock, background note, plate lock, identity, hero
            // crop lock, closure lock, action divergence. Photography receives the same camera
            // text in every camera slot, with framing resolved from the assigned frame, camera
            // text, index and shot count.
            return new StyleOutfitShot("T" + (i + 1), pieces.Select(piece => piece.Id).ToArray(),
                Array.Empty<StyleOutfitState>(), outfitViews, "", "", "", "", "", Array.Empty<StyleOutfitStateInstruction>(),
                new StyleOutfitPerformance(body, body, hands, gaze, camera, used, visibility,
                    performance + finalTargetLockText + backgroundNote + targetLock + finalIdentity + halfBodyCropLock + closureLock + actionDivergence, action), new StyleOutfitPhotography(
                    LocalPhotoPlan.ResolveReferenceFraming(
                        frames[i],
                        camera, i, frames.Count, overheadView), referenceId, "subject", camera, camera, camera, camera, camera, camera,
                    camera, camera, camera));
        }
    }
}
