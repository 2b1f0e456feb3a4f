/*
 * Builds the English image-generation prompt for one shot of a model photo shoot from the spec,
 * the role assignment and the shot plan. Render first validates the plan and the shot. It then
 * maps absolute source indices to per-shot "@imageN" tags from each source's position in the
 * shot's SourceIndices, rewriting any "@sourceN" tokens found in prose. With single-pass director
 * version 1 and a creative plan, it returns early with an editing premise plus director execution
 * text. Otherwise it appends labeled sections to a StringBuilder, gated by the contract, styling
 * and validation flags, and checks the finished text before returning it.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class PhotoCreativePromptRenderer
{
    public static string Render(ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles, PhotoCreativeShot shot)
    {
        // The whole creative plan is validated only from contract version 3 onward and only when a
        // plan exists; the shot itself is validated on every call.
        if (spec.CreativeOutputContractVersion >= 3 && spec.CreativePlan is not null) PhotoCreativeValidator.Validate(spec.CreativePlan, spec, roles);
        PhotoCreativeValidator.ValidateShot(shot, spec, roles);
        // The scene is read later as JSON, through its "background" and "lighting" properties, and
        // only on the non-director path.
        var scene = PhotoCreativeReferenceSelector.Scene(spec, shot.SceneSource);
        // Tags are numbered by position in this shot's source list, not by absolute index: with
        // SourceIndices [4, 1, 7], source 1 becomes "@image2".
        string Ref(int source) => "@image" + (shot.SourceIndices.IndexOf(source) + 1);
        var isolateReferenceGender = spec.CreativeOutputContractVersion >= 2;
        string Prose(string prose)
        {
            // "@sourceN" is 1-based and absolute, so "@source2" means index 1. With SourceIndices
            // [4, 1, 7] it renders as "@image2". A number that fails to parse, or an index outside
            // this shot's sources, throws instead of rendering.
            return Regex.Replace(prose, "@source([0-9]+)", match =>
            {
                if (!int.TryParse(match.Groups[1].Value, out var absolute) || !shot.SourceIndices.Contains(absolute - 1))
                    throw PhotoCreativeValidator.Invalid("Source prose references an unauthorized image.");
                return Ref(absolute - 1);
            });
        }
        // Gender-neutral rewriting of reference prose applies only from contract version 2 onward.
        string Neutral(string prose) => isolateReferenceGender ? PhotoGenderIsolation.NeutralizeReferenceProse(prose) : prose;
        string? fixedReference = null;
        // A fixed-action reference is produced only when the spec assigns one to this shot and
        // that image is among the shot's sources.
        if (spec.FixedActionIndex(shot.Index) is { } refIndex && shot.SourceIndices.Contains(refIndex)) fixedReference = Ref(refIndex);
        if (spec.DirectorSinglePassVersion == 1 && spec.CreativePlan is not null)
        {
            // The plan keeps its member name "CreativePlan" as its property name, while the other
            // properties get explicit camelCase names. PhotographyScenesJson is parsed here, so it
            // must hold valid JSON.
            var conceptNode = System.Text.Json.JsonSerializer.SerializeToNode(new
            {
                spec.CreativePlan,
                clothingLock = spec.ClothingLock,
                identityContracts = spec.IdentityContracts,
                photographyScenes = System.Text.Json.Nodes.JsonNode.Parse(spec.PhotographyScenesJson)
            })!.AsObject();
            // Unlike the general path, this path accepts a missing identity contract and passes
            // null lock text onward.
            var identityContract = spec.IdentityContracts.TryGetValue(shot.IdentitySource, out var shotIdentity) ? shotIdentity : null;
            // A repair is built only from conflict-fix version 1. It carries whether the identity
            // is absent, the ordinal set of detail-role tags, the styling execution line when a
            // present identity meets the styling policy, and the accessory source.
            var repair = spec.PhotoPromptConflictFixVersion >= 1 ? new DirectorModeSinglePass.PromptFix(
                    identityContract?.Presence == "absent",
                    shot.SourceIndices.Where(i => i < spec.Assets.Count && spec.Assets[i].Role == "detail").Select(Ref).ToHashSet(StringComparer.Ordinal),
                    identityContract is not null && identityContract.Presence != "absent" && PhotoShootStylingPolicy.Applies(spec)
                        ? PhotoShootStylingPolicy.IdentityExecution(Ref(shot.IdentitySource)) : null,
                    spec.AccessorySource) : null;
            // The garment list keeps only sources inside the asset list whose role is garment,
            // outfit or detail. From conflict-fix version 1, the accessory rule comes from the
            // whole spec and the identity lock is sanitized first. The footwear conflict note is
            // appended only when a repair exists. This return also skips the length, "@source" and
            // English checks at the end of the method.
            return DirectorModeSinglePass.EditingPremise(
                       shot.Index, spec.Count,
                       Ref(shot.SceneSource),
                       shot.SourceIndices.Where(i => i < spec.Assets.Count && (spec.Assets[i].Role == "garment" || spec.Assets[i].Role == "outfit" || spec.Assets[i].Role == "detail")).Select(Ref),
                       Ref(shot.IdentitySource),
                       null,
                       DirectorIdentityFallback.NeedsImageCondition(spec, roles) ? Ref(shot.SceneSource) : null,
                       spec.HeadIndex(shot.IdentitySource) is { } directorHeadIndex && shot.SourceIndices.Contains(directorHeadIndex) ? Ref(directorHeadIndex) : null,
                       spec.WatermarkOutputPolicyVersion > 0,
                       spec.PhotoPromptConflictFixVersion >= 1
                           ? PhotoEnglish.AccessoryRule(spec)
                           : PhotoEnglish.AccessoryRule(spec.AccessorySource),
                       Prose(spec.ClothingLock),
                       identityContract is not null
                           ? Prose(spec.PhotoPromptConflictFixVersion >= 1 ? PhotoEnglish.SanitizeIdentityLock(identityContract.Lock) : identityContract.Lock) : null,
                       repair,
                       fixedReference,
                       spec.FixedActionRefs.FirstOrDefault(r => r.Shot == shot.Index) is { } fixedAction
                           ? PhotoFixedActionCatalog.OrientationText(fixedAction.Id) : null)
                   + DirectorResponseContent.Execution(
                       conceptNode, shot.Index, shot.IdentitySource, (_, prose) => Prose(prose), shot.SceneSource,
                       spec.AccessorySource == ModelPhotoAccessorySource.Restyle)
                 + (repair is null ? "" : "\n[Conflict resolution] If a full-body or feet-visible framing conflicts with the missing-footwear rule above, the missing-footwear rule wins: crop above the ankle or use an upper-body framing. Do not invent shoes.");
        }
        // Reached when the single-pass director version is not 1 or there is no creative plan.
        var sb = new StringBuilder();
        // This premise passes no repair, uses the accessory rule for the accessory source only,
        // and uses the unsanitized identity lock.
        if (spec.DirectorSinglePassVersion == 1)
            sb.Append(DirectorModeSinglePass.EditingPremise(
                shot.Index, spec.Count,
                Ref(shot.SceneSource),
                shot.SourceIndices.Where(i => i < spec.Assets.Count && (spec.Assets[i].Role == "garment" || spec.Assets[i].Role == "outfit" || spec.Assets[i].Role == "detail")).Select(Ref),
                Ref(shot.IdentitySource),
                spec.CreativePlan is { } series ? Prose(Neutral(series.Brief.Lighting)) : null,
                DirectorIdentityFallback.NeedsImageCondition(spec, roles) ? Ref(shot.SceneSource) : null,
                spec.HeadIndex(shot.IdentitySource) is { } phase2HeadIndex && shot.SourceIndices.Contains(phase2HeadIndex) ? Ref(phase2HeadIndex) : null,
                spec.WatermarkOutputPolicyVersion > 0,
                PhotoEnglish.AccessoryRule(spec.AccessorySource),
                Prose(spec.ClothingLock),
                spec.IdentityContracts.TryGetValue(shot.IdentitySource, out var phase2Identity) ? Prose(phase2Identity.Lock) : null,
                null,
                fixedReference,
                spec.FixedActionRefs.FirstOrDefault(r => r.Shot == shot.Index) is { } phase2FixedAction
                    ? PhotoFixedActionCatalog.OrientationText(phase2FixedAction.Id) : null));
        sb.Append("Output one continuous, realistic commercial photograph.\n");
        // Scene motivation joins the narrative uses of anchors tied to this shot's scene source;
        // with no matching anchor the section is empty.
        if (spec.CreativeOutputContractVersion >= 2 && spec.CreativePlan is { } concept)
            sb.AppendLine("[Director concept] " + Neutral(concept.Brief.Director.Theme) + ". " + Neutral(concept.Brief.Director.Concept) + " " + Neutral(concept.Brief.Director.SceneRelationship) +
                "\n[Scene motivation] " + string.Join(" ", concept.Brief.Director.SceneAnchors.Where(
                    a => a.Source == shot.SceneSource).Select(a => Neutral(a.NarrativeUse))) +
                "\n[Story beat] " + Neutral(shot.NarrativeBeat));
        if (spec.CreativePlan is { } brief) sb.AppendLine("[Whole-series direction] " + Neutral(brief.Brief.Aesthetic));
        // The capture profile is emitted whenever the inferred style has one, regardless of any
        // version flag.
        if (spec.InferredReferenceStyle?.CaptureProfile is { } cameraProfile)
            sb.AppendLine("[Capture profile] Medium: " + cameraProfile.Medium + "; Lens behavior: " + cameraProfile.LensClass +
                "; Support and motion: " + cameraProfile.SupportAndMotion + "; Light signature: " + cameraProfile.LightSignature +
                "; Processing signature: " + cameraProfile.ProcessingSignature + "; Confidence: " + cameraProfile.Confidence +
                "; Visible evidence: " + cameraProfile.Evidence + "; Execution: " + cameraProfile.Execution);
        // Neutral runs before Prose, so "@sourceN" tokens in these briefs still resolve to shot
        // tags.
        if (spec.CreativeOutputContractVersion >= 6 && spec.CreativePlan is { } mwcBrief)
        {
            sb.AppendLine("[Photographer] " + Prose(Neutral(mwcBrief.Brief.Photographer)));
            sb.AppendLine("[Wardrobe direction] " + Prose(Neutral(mwcBrief.Brief.Wardrobe)));
            sb.AppendLine("[Model stylist] " + Prose(Neutral(mwcBrief.Brief.Stylist)));
        }
        sb.AppendLine("Photographic reference " + Ref(shot.SceneSource) + "; selected identity " + Ref(shot.IdentitySource) + ".");
        sb.AppendLine("[Product design] " + Prose(spec.ClothingLock));
        sb.AppendLine("Preserve all supplied clothing layers, design, color, cut, hardware, texture, prints and genuine trademarks. Other references never replace the product.");
        // This path requires identity facts for the selected source and throws when they are
        // missing.
        if (!spec.IdentityContracts.TryGetValue(shot.IdentitySource, out var identity)) throw PhotoCreativeValidator.Invalid("Missing selected identity facts.");
        sb.AppendLine("[Identity] " + Prose(identity.Lock));
        // The gender-authority instruction needs contract version 2 or later and is left out in
        // single-pass director mode.
        if (isolateReferenceGender && spec.DirectorSinglePassVersion != 1) sb.AppendLine(PhotoGenderIsolation.AuthorityInstruction(identity));
        // An absent identity falls back to the shared persona; any other presence value locks the
        // original face and hair.
        sb.AppendLine(identity.Presence == "absent"
            ? "Use the one shared persona defined above, never borrow a reference person's face."
            : "Keep the selected original face, facial proportions and full hairstyle. Do not redesign or blend faces. Expression and head direction may change.");
        if (spec.DirectorSinglePassVersion != 1 && PhotoShootStylingPolicy.Applies(spec) && identity.Presence != "absent")
            sb.AppendLine(PhotoShootStylingPolicy.IdentityExecution(Ref(shot.IdentitySource)));
        // The head supplement is mentioned only when it is among this shot's sources.
        if (spec.DirectorSinglePassVersion != 1 && spec.HeadIndex(shot.IdentitySource) is { } headIndex && shot.SourceIndices.Contains(headIndex))
            sb.AppendLine("Identity detail supplement " + Ref(headIndex) + " belongs to the same selected original person; it is not another identity or a source of clothes.");
        if (spec.DirectorSinglePassVersion != 1) sb.AppendLine("[Wearing] Preserve every original wearing state except the explicitly listed supported decisions below. Do not add or remove supplied layers or invent concealed surfaces.");
        // Only evidence from this shot's sources is listed, matched to a decision by both source
        // and part. Example: evidence for source 2, part "jacket", with no decision prints
        // "@imageK jacket: <original>." In single-pass director mode that entry is skipped
        // entirely.
        foreach (var evidence in spec.WearingEvidence.Where(e => shot.SourceIndices.Contains(e.Source)))
        {
            var decision = shot.Wearing.FirstOrDefault(d => d.Source == evidence.Source && d.Part == evidence.Part);
            if (spec.DirectorSinglePassVersion == 1 && decision is null) continue;
            sb.AppendLine(Ref(evidence.Source) + " " + evidence.Part + ": " + (decision?.State ?? evidence.Original) + ".");
        }
        sb.AppendLine("[Display purpose] " + shot.Purpose);
        // Wearing notes are written verbatim, one per line; null notes are treated as an empty
        // list.
        if (PhotoDirectorBasicValidation.Applies(spec)) foreach (var id in shot.WearingNotes ?? []) sb.AppendLine(id);
        if (PhotoShootStylingPolicy.Applies(spec)) sb.AppendLine("[This shot's wearing plan] " + shot.WearingPlan.Decision + " [Style rationale] " + shot.WearingPlan.Reason);
        // The shot wardrobe line is dropped when the styling policy applies, because the
        // wearing-plan line above already carries that decision.
        if (spec.StyleExecutionVersion == 1 && shot.StyleApplication is { } style)
        {
            sb.AppendLine("[Shot photographer] " + style.Photographer.Decision + " " + style.Photographer.Reason);
            if (!PhotoShootStylingPolicy.Applies(spec))
                sb.AppendLine("[Shot wardrobe] " + style.Wardrobe.Decision + " " + style.Wardrobe.Reason);
            sb.AppendLine("[Shot performance direction] " + style.Performance.Decision + " " + style.Performance.Reason);
        }
        sb.AppendLine("[Performance] " + shot.Pose + " Gaze: " + shot.Gaze + " Expression: " + shot.Expression);
        sb.AppendLine("[Camera] " + shot.Framing + "; " + shot.Camera + "; " + shot.Composition);
        // In single-pass director mode, only the shot's own lighting is added, and only when
        // non-blank. Otherwise the set line depends on SetChange, where Preserve quotes the
        // scene's background.
        if (spec.DirectorSinglePassVersion == 1)
        {
            if (!string.IsNullOrWhiteSpace(shot.Lighting))
                sb.AppendLine("[This shot lighting] " + shot.Lighting);
        }
        else if (shot.SetChange == PhotoSetMode.Preserve) sb.AppendLine("[Set] Retain the original place, background colors, materials and spatial character: " + scene.GetProperty("background").GetString() + ". Camera changes may naturally alter perspective; invent no extra environment.");
        else if (shot.SetChange == PhotoSetMode.Rearrange) sb.AppendLine("[Set] Retain this location and background materials. Rearrange only the listed existing movable elements: " + string.Join(", ", shot.ExistingElements) + ". " + shot.SetDescription);
        else sb.AppendLine("[Set] Authorized redesigned environment: " + shot.SetDescription + ". Authorized new props: " + string.Join(", ", shot.NewProps) + ". Never redesign the merchandise or identity.");
        if (spec.DirectorSinglePassVersion != 1)
        {
            // Without relighting, the prompt quotes the scene's observed lighting instead of the
            // shot's lighting.
            if (shot.Relight) sb.AppendLine("[Lighting] Authorized new lighting: " + shot.Lighting + ". Preserve product colors and material appearance; keep illumination, reflection and contact shadows physically coherent.");
            else sb.AppendLine("[Lighting] Do not relight the original scene. " + scene.GetProperty("lighting").GetString() + ". Match face, clothing and shadows to the observed light as the subject turns. Do not import illumination from the garment or identity source.");
        }
        // The general accessory rule prefix is left out in single-pass director mode.
        sb.AppendLine("[Accessories] " + (spec.DirectorSinglePassVersion == 1 ? "" : PhotoEnglish.AccessoryRule(spec) + " ") + shot.AccessoryAction + " " + shot.AccessoryPlan);
        // Style sources are rendered with the same per-shot tags, so each must be among the shot's
        // sources.
        if (shot.StyleSources.Count > 0) sb.AppendLine("Auxiliary aesthetic references only: " + string.Join(", ", shot.StyleSources.Select(Ref)) + ". They never supply a different person, product or main scene.");
        if (spec.DirectorSinglePassVersion != 1)
        {
            sb.AppendLine("Never invent garment pockets, hidden linings, unseen rear designs or missing clothing. If a full-length view lacks lower-garment evidence, use a supported upper-body framing. Keep actions compatible with the actual garment and listed supports.");
            sb.AppendLine("[Final image: remove scene overlays]\nRemove every visible text, caption, title, logo, account label, timestamp, platform badge, QR code, decorative typography and similar overlay that is not physically part of the supplied customer product design, including any such item listed in a scene analysis or visible scene elements. Add none. Preserve genuine prints, embroidery and trademarks only where physically part of the supplied product; never treat a reference image's background logo or overlay as product design.");
        }
        var result = sb.ToString();
        // Under basic validation, the whole text goes through Prose, resolving tokens in fields
        // such as Purpose or Pose that were not rewritten earlier.
        if (PhotoDirectorBasicValidation.Applies(spec)) result = Prose(result);
        // The 10000-character cap applies only without basic validation. Any "@source" left over,
        // in any letter case, always throws.
        if ((!PhotoDirectorBasicValidation.Applies(spec) && result.Length > 10000) || result.Contains("@source", StringComparison.OrdinalIgnoreCase))
            throw PhotoCreativeValidator.Invalid("Invalid rendered image prompt.");
        if (!PhotoDirectorBasicValidation.Applies(spec)) PhotoEnglish.Validate(result);
        return result;
    }
}
