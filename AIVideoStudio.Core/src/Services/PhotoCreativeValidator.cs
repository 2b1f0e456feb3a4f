/*
 * Checks a photoshoot creative plan against its generation spec and reference roles before
 * generation is submitted, and throws the exception built by Invalid when a check fails.
 * ValidateOptions checks the spec's version fields, task shape and creative permissions. Validate
 * runs ValidateOptions first, then checks the style binding, fingerprint, brief and director
 * story, then hands every shot to ValidateShot. When PhotoDirectorBasicValidation applies,
 * Validate and ValidateShot both hand off to it and return early. Higher
 * CreativeOutputContractVersion values switch on more checks, and Text is the shared gate for
 * every descriptive string.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text.Json; using System.Text.RegularExpressions; using AIVideoStudio.Core.Models;
namespace AIVideoStudio.Core.Services;
public static class PhotoCreativeValidator {
/// <summary>
/// Builds the exception that callers throw: a fixed localized prefix joined to the English detail,
/// with the error code "PhotoCreativeInvalid".
/// </summary>
internal static VideoStudioException Invalid(string detail) => new("专业拍摄方案未通过程序校验，尚未提交生成。" + detail, "PhotoCreativeInvalid");
public static void ValidateOptions(ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles) {
 var o=spec.CreativeOptions;
 // Allowed versions: creative 1; inference, director-single-pass and style execution 0 or 1;
 // contract 0 to 7. Director single pass 1 also needs basic director validation and inference 1.
 // Contract 7 forbids style execution and a ReferenceStyle. Props are compared ordinally, so "Hat"
 // and "hat" are distinct entries.
 if(spec.PhotoCreativeVersion!=1 || spec.ReferenceStyleInferenceVersion<0 || spec.ReferenceStyleInferenceVersion>1 || spec.CreativeOutputContractVersion<0 || spec.CreativeOutputContractVersion>7 || spec.DirectorSinglePassVersion<0 || spec.DirectorSinglePassVersion>1 || (spec.DirectorSinglePassVersion==1 && (!PhotoDirectorBasicValidation.Applies(spec) || spec.ReferenceStyleInferenceVersion!=1)) || spec.StyleExecutionVersion<0 || spec.StyleExecutionVersion>1 || (spec.CreativeOutputContractVersion==7 && (spec.StyleExecutionVersion!=0 || spec.ReferenceStyle!=null)) || (spec.ReferenceStyleInferenceVersion==1 && spec.StyleExecutionVersion==0 && spec.ReferenceStyle!=null) || spec.Replicate || spec.CaptureMode!=PhotoCaptureMode.Photoshoot || o==null || !roles.IsValid || roles.CaptureMode!=spec.CaptureMode || roles.IdentitySource!=spec.IdentitySource || spec.Assets.Count!=roles.Total || spec.Count<1 || spec.Count>20 || !Enum.IsDefined(o.Wearing) || !Enum.IsDefined(o.Lighting) || !Enum.IsDefined(o.Set) || !Enum.IsDefined(o.Reference) || string.IsNullOrWhiteSpace(o.Goal) || o.Goal.Length>2000 || o.AllowedNewProps==null || o.AllowedNewProps.Count>12 || o.AllowedNewProps.Any(p=>string.IsNullOrWhiteSpace(p)||p.Length>100) || o.AllowedNewProps.Distinct(StringComparer.Ordinal).Count()!=o.AllowedNewProps.Count) throw Invalid("Invalid options, roles or task shape.");
 // At least three manual slots exist even for short series: Count=2 gives 3 slots, while Count=8
 // gives 8.
 int maxFixedActionShot=Math.Max(3,spec.Count);
 // Each fixed action needs its own shot between 1 and the slot limit, and a nonblank id, asset
 // path and hash. With Count=2, a binding to shot 3 passes here even though only two shots are
 // generated.
 if(spec.FixedActionRefs.Count>maxFixedActionShot || spec.FixedActionRefs.Any(action=>action.Shot<1 || action.Shot>maxFixedActionShot || string.IsNullOrWhiteSpace(action.Id) || action.Asset==null || string.IsNullOrWhiteSpace(action.Asset.Path) || string.IsNullOrWhiteSpace(action.Asset.Hash)) || spec.FixedActionRefs.Select(action=>action.Shot).Distinct().Count()!=spec.FixedActionRefs.Count) throw Invalid("Fixed actions require unique shot bindings within the manual slots and generated shot count, with valid action-reference assets.");
 // Assets are laid out as body photos first and then style photos, so the fixed scene must index
 // the style block: with BodyCount=2 and StyleCount=3, only 2, 3 or 4 pass. A null source fails
 // the pattern.
 if(o.Reference==PhotoReferenceMode.FixedScene && !(o.FixedSceneSource is int start && start>=roles.BodyCount && start<roles.BodyCount+roles.StyleCount))
  throw Invalid("Fixed scene must refer to a supplied photograph.");
 // The style library check runs only after the basic shape has been accepted.
 PhotoStyleExecution.ValidateLibrary(spec);
}
public static void Validate(PhotoCreativePlan plan, ModelPhotoGenerationSpec spec, ImagePromptMaster.Roles roles) {
 // Options are checked again here, so a plan is never accepted for a spec that fails them.
 ValidateOptions(spec, roles);
 if(spec.ReferenceStyleInferenceVersion==1) {
  // Under inference version 1, the plan must be tied to the stored extracted style through its
  // input fingerprint.
  var style=spec.InferredReferenceStyle ?? throw Invalid("Reference-only shots require prior style extraction.");
  PhotoReferenceStyleAnalysis.Validate(style,spec);
  if(plan.ReferenceStyleFingerprint!=style.InputFingerprint) throw Invalid("Shot plan must bind the extracted reference style.");
 }
 // The fingerprint is recomputed from spec and roles. Options are compared as serialized JSON, so
 // any field difference fails, including a different order of AllowedNewProps.
 if(spec.PhotoCreativeVersion!=1 || spec.Replicate || spec.CaptureMode!=PhotoCaptureMode.Photoshoot || spec.CreativeOptions==null || plan.Version!=1 || plan.InputFingerprint!=PhotoCreativePlanner.Fingerprint(spec,roles) || JsonSerializer.Serialize(plan.Options)!=JsonSerializer.Serialize(spec.CreativeOptions)) throw Invalid("Version, input fingerprint or permission mismatch.");
 var o=spec.CreativeOptions; if(!Enum.IsDefined(o.Wearing)||!Enum.IsDefined(o.Lighting)||!Enum.IsDefined(o.Set)||!Enum.IsDefined(o.Reference)||o.AllowedNewProps==null||o.AllowedNewProps.Count>12||o.AllowedNewProps.Any(string.IsNullOrWhiteSpace)) throw Invalid("Unknown permissions.");
 // The plan must hold exactly spec.Count shots.
 if(plan.Brief==null || plan.Shots==null || plan.Shots.Count!=spec.Count || spec.Count<1 || spec.Count>20) throw Invalid("Brief and exact shot count required.");
 // Basic director validation replaces every remaining check, including the per-shot loop and the
 // size cap.
 if(PhotoDirectorBasicValidation.Applies(spec)) { PhotoDirectorBasicValidation.Validate(plan,spec,roles); return; }
 foreach(string value in new[]{plan.Brief.Goal,plan.Brief.Aesthetic,plan.Brief.Photographer,plan.Brief.Wardrobe,plan.Brief.Stylist,plan.Brief.Lighting,plan.Brief.SetDesigner}) Text(value);
 // Between one and twenty adaptation decisions are required, and each must pass Text.
 if(plan.Brief.Adaptations==null || plan.Brief.Adaptations.Count==0 || plan.Brief.Adaptations.Count>20) throw Invalid("Adaptation decisions required.");
 foreach(string value in plan.Brief.Adaptations) Text(value);
 // From contract 4 the discarded-notes list must exist, but it may be empty.
 if(spec.CreativeOutputContractVersion>=4) { if(plan.Brief.DiscardedStyleNotes==null || plan.Brief.DiscardedStyleNotes.Count>20) throw Invalid("Invalid discarded style evidence list."); foreach(string value in plan.Brief.DiscardedStyleNotes) Text(value); }
 if(spec.CreativeOutputContractVersion>=2) {
  var d=plan.Brief.Director;
  if(d==null || d.Sequence==null || d.Sequence.Count!=spec.Count) throw Invalid("Director concept and exact narrative sequence required.");
  // The final argument is true only below contract 5, so older contracts get the stricter
  // assignment check.
  if(!PhotoCreativeOutputContract.ValidAssignments(d.ShotAssignments,spec.Count,spec.CreativeOutputContractVersion<5)) throw Invalid("Director must assign supported and varied action families and framing scales in shot order.");
  foreach(string value in new[]{d.Theme,d.Concept,d.SceneRelationship}.Concat(d.Sequence)) Text(value);
  // Below contract 5, beats must be distinct ignoring case, so "Walk in" and "walk in" collide.
  if(spec.CreativeOutputContractVersion<5 && d.Sequence.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=spec.Count) throw Invalid("Director sequence must progress rather than repeat one beat.");
  var selected=plan.Shots.Select(s=>s.SceneSource).ToHashSet();
  // Anchor sources must equal the set of scenes the shots use. Below contract 5 the anchor count
  // must match as well; from contract 5 a source may be anchored more than once.
  if(d.SceneAnchors==null || spec.CreativeOutputContractVersion<5 && d.SceneAnchors.Count!=selected.Count || !selected.SetEquals(d.SceneAnchors.Select(a=>a.Source))) throw Invalid("Director must ground the story in every selected actual scene.");
  foreach(var anchor in d.SceneAnchors) {
   var scene=PhotoCreativeReferenceSelector.Scene(spec,anchor.Source);
   // Element IDs come from the scene JSON's "elements" array, and each entry must have an "id".
   var ids=scene.GetProperty("elements").EnumerateArray().Select(e=>e.GetProperty("id").GetString()).ToHashSet();
   // Below contract 5, an anchor must name at least one element when the scene has any. IDs must
   // be unique and observed in that scene.
   if(anchor.ElementIds==null || spec.CreativeOutputContractVersion<5 && anchor.ElementIds.Count==0 && ids.Count>0 || anchor.ElementIds.Distinct().Count()!=anchor.ElementIds.Count || anchor.ElementIds.Any(id=>!ids.Contains(id))) throw Invalid("Director scene anchors must retain actual scene bindings and use only observed element IDs.");
   Text(anchor.NarrativeUse);
   // Each anchor's prose is checked against its own scene's lighting and background, with the last
   // flag false.
   PhotoCreativeSceneSafety.CheckProse(anchor.NarrativeUse,scene.GetProperty("lighting").GetString(),scene.GetProperty("background").GetString(),spec.CreativeOptions.Lighting==PhotoLightingMode.Relight,spec.CreativeOptions.Set,false);
  }
  // The joined story prose is checked against the lighting and background of all selected scenes
  // together. The final flag becomes true from contract 5.
  var selectedScenes=selected.Select(source=>PhotoCreativeReferenceSelector.Scene(spec,source)).ToArray();
  // v5 story prose may mention incompatible source scenes because every
  // executed shot is checked against its own actual lighting/background.
  PhotoCreativeSceneSafety.CheckProse(string.Join(". ",new[]{d.Theme,d.Concept,d.SceneRelationship,plan.Brief.Aesthetic}.Concat(d.Sequence)),string.Join(" ",selectedScenes.Select(s=>s.GetProperty("lighting").GetString())),string.Join(" ",selectedScenes.Select(s=>s.GetProperty("background").GetString())),spec.CreativeOptions.Lighting==PhotoLightingMode.Relight,spec.CreativeOptions.Set,spec.CreativeOutputContractVersion>=5);
  // Under Keep modes, the brief's lighting and set-designer text must equal the fixed scene's
  // strings exactly, character for character.
  if(spec.CreativeOptions.Reference==PhotoReferenceMode.FixedScene) { var fixedScene=PhotoCreativeReferenceSelector.Scene(spec,spec.CreativeOptions.FixedSceneSource!.Value);var flat=fixedScene.GetProperty("lighting").GetString();var b=fixedScene.GetProperty("background").GetString(); if(spec.CreativeOptions.Lighting==PhotoLightingMode.Keep && plan.Brief.Lighting!=flat || spec.CreativeOptions.Set==PhotoSetMode.Keep && plan.Brief.SetDesigner!=b) throw Invalid("Brief must retain the fixed scene lighting and background contracts."); }
 }
 // Contract 1 uses a fixed rotation by position: i=3 (shot 4) expects "static" and "wide". Later
 // contracts take family and framing from the director's assignments. Below contract 5, the
 // framing prose itself must also start with the scale.
 for(int i=0;i<plan.Shots.Count;i++){ if(plan.Shots[i]==null || plan.Shots[i].Index!=i+1) throw Invalid("Ordered unique shot indices required."); ValidateShot(plan.Shots[i],spec,roles); if(spec.CreativeOutputContractVersion>=2 && plan.Shots[i].NarrativeBeat!=plan.Brief.Director!.Sequence[i]) throw Invalid("Shot narrative beat must match the director sequence."); if(spec.CreativeOutputContractVersion>=1) { var shot=plan.Shots[i];var expectedFamily=spec.CreativeOutputContractVersion==1?new[]{"static","walk","gesture"}[i%3]:plan.Brief.Director!.ShotAssignments[i].ActionFamily;var expectedFraming=spec.CreativeOutputContractVersion==1?new[]{"wide","medium","close"}[i%3]:plan.Brief.Director!.ShotAssignments[i].FramingScale;if(shot.ActionFamily!=expectedFamily || shot.FramingScale!=expectedFraming || spec.CreativeOutputContractVersion<5 && !MatchesFramingScale(shot.Framing,expectedFraming,spec.CreativeOutputContractVersion)) throw Invalid("Shot action family and framing must match the diverse series slots and explicit crop."); } }
 // Between contracts 1 and 4, poses must differ after trimming, ignoring case.
 if(spec.CreativeOutputContractVersion>=1 && spec.CreativeOutputContractVersion<5 && plan.Shots.Select(s=>s.Pose.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=plan.Shots.Count) throw Invalid("Repeated pose descriptions cannot satisfy series variation.");
 if(spec.CreativeOutputContractVersion>=3) PhotoCreativeConsistency.Validate(plan,spec);
 if(spec.CreativeOutputContractVersion>=4) PhotoCreativeExecutionAuthority.Validate(plan,spec);
 // The serialized size cap is applied last, after all content checks pass.
 if(JsonSerializer.Serialize(plan).Length>100000) throw Invalid("Plan too long.");
}
/// <summary>
/// Appends the shot's fixed action source after the binding's sources; otherwise returns the
/// binding's own list. Order matters because callers compare with SequenceEqual.
/// </summary>
internal static List<int> ExpectedSources(ModelPhotoGenerationSpec spec,int shot,PhotoCreativeBinding binding)=>spec.FixedActionIndex(shot) is {} f?binding.SourceIndices.Append(f).ToList():binding.SourceIndices;
public static void ValidateShot(PhotoCreativeShot shot,ModelPhotoGenerationSpec spec,ImagePromptMaster.Roles roles) {
 if(PhotoDirectorBasicValidation.Applies(spec)) { PhotoDirectorBasicValidation.ValidateShot(shot,spec,roles); return; }
 // The program chooses the reference binding from spec, roles and shot index, and the shot must
 // reproduce it.
 var binding=PhotoCreativeReferenceSelector.Select(spec,roles,shot.Index);
 // Style application must name the program-chosen scene source, its photo ID and its asset hash.
 // The photographer, wardrobe and performance decisions each need an observation, decision and
 // reason.
 if(spec.StyleExecutionVersion==1) { var style=shot.StyleApplication ?? throw Invalid("Each style application must bind the program-selected reference ID/hash."); if(style.MainSource!=binding.SceneSource || style.PhotoId!=PhotoStyleExecution.Photo(spec,binding.SceneSource).PhotoId || style.PhotoHash!=spec.Assets[binding.SceneSource].Hash) throw Invalid("Each style application must bind the program-selected reference ID/hash."); foreach(var decision in new[]{style.Photographer,style.Wardrobe,style.Performance}) { if(decision==null) throw Invalid("Missing style role evidence and adaptation."); Text(decision.Observation);Text(decision.Decision);Text(decision.Reason); } }
 var options=spec.CreativeOptions!;
 // Source lists are compared in order, not as sets.
 if(shot.SceneSource!=binding.SceneSource || shot.IdentitySource!=binding.IdentitySource || shot.SourceIndices==null || !shot.SourceIndices.SequenceEqual(ExpectedSources(spec,shot.Index,binding)) || shot.StyleSources==null || !shot.StyleSources.SequenceEqual(binding.StyleSources)) throw Invalid("Shot sources differ from the fixed binding.");
 foreach(string value in new[]{shot.Purpose,shot.Pose,shot.Gaze,shot.Expression,shot.Framing,shot.Camera,shot.Composition,shot.Lighting,shot.SetDescription,shot.AccessoryAction}) Text(value);
 if(shot.Wearing==null || shot.ContactSupports==null || shot.ExistingElements==null || shot.NewProps==null || shot.AccessoryPlan==null) throw Invalid("Null shot decisions.");
 var changed=new HashSet<string>(StringComparer.Ordinal);
 // Each source:part may appear once. SingleOrDefault throws if evidence has duplicates. The state
 // must be an allowed one, and Follow mode allows only the original state.
 foreach(var decision in shot.Wearing) { if(decision==null || !changed.Add(decision.Source+":"+decision.Part)) throw Invalid("Duplicate wearing part."); var evidence=spec.WearingEvidence.SingleOrDefault(e=>e.Part==decision.Part && e.Source==decision.Source); if(evidence==null || !shot.SourceIndices.Contains(decision.Source) || !evidence.AllowedStates.Contains(decision.State,StringComparer.Ordinal) || options.Wearing==PhotoWearingMode.Follow && evidence.Original!=decision.State) throw Invalid("Wearing change is unauthorized or unsupported."); }
 if(shot.Relight && options.Lighting!=PhotoLightingMode.Relight) throw Invalid("Relighting is unauthorized.");
 // SetChange is compared by enum order, so the option is a ceiling: any mode up to the permitted
 // one passes.
 if(!Enum.IsDefined(shot.SetChange) || shot.SetChange>options.Set) throw Invalid("Set change is unauthorized.");
 // Any new prop requires the Redesign set change, and every prop must be in the allowlist,
 // ordinally.
 if(shot.NewProps.Count>12 || shot.NewProps.Distinct(StringComparer.Ordinal).Count()!=shot.NewProps.Count || shot.NewProps.Any(p=>!options.AllowedNewProps.Contains(p,StringComparer.Ordinal)) || shot.NewProps.Count>0 && shot.SetChange!=PhotoSetMode.Redesign) throw Invalid("New props require explicit redesign permission and an allowlist.");
 var scene=PhotoCreativeReferenceSelector.Scene(spec,shot.SceneSource);
 var elements=scene.GetProperty("elements").EnumerateArray().Select(e=>e.GetProperty("id").GetString()).ToHashSet(StringComparer.Ordinal);
 var supports=scene.GetProperty("available_supports").EnumerateArray().Select(e=>e.GetString()).ToHashSet(StringComparer.Ordinal);
 if(shot.ExistingElements.Distinct(StringComparer.Ordinal).Count()!=shot.ExistingElements.Count || shot.ExistingElements.Any(e=>!elements.Contains(e))) throw Invalid("Unknown existing scene element.");
 // Authorize only stable IDs actually observed in this shot's reference.
 // Never turn a safe decoration into a permitted support merely because it
 // appears in an aspirational action or contact list.
 bool ActualSupport(string value)=>spec.CreativeOutputContractVersion>=6 && elements.Contains(value) && supports.Any(kind=>value.StartsWith(kind+"_",StringComparison.Ordinal)||value.StartsWith(kind+"-",StringComparison.Ordinal));
 // A contact passes if it is a listed support kind, a new prop, or (from contract 6) an observed
 // element prefixed by a kind: supports {"chair"} accept "chair_2" but not "armchair_1".
 if(shot.ContactSupports.Any(s=>!supports.Contains(s)&&!ActualSupport(s)&&!shot.NewProps.Contains(s,StringComparer.Ordinal))) throw Invalid("Physical contact lacks an observed or authorized support.");
 if(PhotoShootStylingPolicy.Applies(spec)) {
  var plan=shot.WearingPlan ?? throw Invalid("A concrete per-shot wearing plan and style rationale are required.");
  // StyleApplication is non-null here because the style-execution branch above already required
  // it.
  Text(plan.Observation);Text(plan.Decision);Text(plan.Reason); if(spec.StyleExecutionVersion==1 && plan!=shot.StyleApplication!.Wardrobe) throw Invalid("Wearing execution must retain the model-authored style application verbatim.");
  PhotoCreativeSceneSafety.ValidateWearingProse(shot,spec,plan.Decision+". "+plan.Reason);
 }
 // A StyleSelected accessory needs the styling policy and a nonblank plan.
 if(shot.AccessoryInteraction==PhotoCreativeAccessoryInteraction.StyleSelected && (!PhotoShootStylingPolicy.Applies(spec) || string.IsNullOrWhiteSpace(shot.AccessoryPlan))) throw Invalid("Selected accessory styling needs current shoot authority and an explicit plan.");
 // Outside Restyle, a nonblank accessory plan needs both the policy and StyleSelected, and the
 // message depends on whether the policy applies.
 if(spec.AccessorySource!=ModelPhotoAccessorySource.Restyle && !string.IsNullOrWhiteSpace(shot.AccessoryPlan) && (!PhotoShootStylingPolicy.Applies(spec) || shot.AccessoryInteraction!=PhotoCreativeAccessoryInteraction.StyleSelected)) throw Invalid(PhotoShootStylingPolicy.Applies(spec)?$"Shot {shot.Index}: nonempty AccessoryPlan requires AccessoryInteraction=4 (StyleSelected) under the selected-accessory authority; current AccessoryInteraction={(int)shot.AccessoryInteraction}. Interactions 1/2/3 require an empty AccessoryPlan.":"Accessory restyling is unauthorized.");
 if(!string.IsNullOrWhiteSpace(shot.AccessoryPlan)) Text(shot.AccessoryPlan);
 foreach(string value in shot.NewProps) Text(value);
 // When the spec already holds a plan, the beat is compared with its sequence, so a single shot
 // can be validated alone.
 if(spec.CreativeOutputContractVersion>=2) { Text(shot.NarrativeBeat); if(spec.CreativePlan is {} directedPlan && (shot.Index<1 || shot.Index>directedPlan.Brief.Director!.Sequence.Count || shot.NarrativeBeat!=directedPlan.Brief.Director.Sequence[shot.Index-1])) throw Invalid("Shot narrative beat must match the director sequence."); PhotoCreativeSceneSafety.Validate(shot,spec); if(spec.CreativeOutputContractVersion>=3) PhotoCreativeConsistency.ValidateShot(shot,spec); if(spec.CreativeOutputContractVersion>=4) PhotoCreativeExecutionAuthority.ValidateShot(shot,spec); }
}
/// <summary>
/// For contract 2 and above, "close" also accepts "close-up: ...", "close up ..." or "close ...".
/// Other cases need the scale plus a space, such as "medium shot".
/// </summary>
static bool MatchesFramingScale(string framing,string scale,int contractVersion)=>contractVersion>=2 && scale=="close"?Regex.IsMatch(framing,@"^close(?:[-\u2010\u2011 ]?up)?(?:\s+|:\s*)\S",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant):framing.StartsWith(scale+" ",StringComparison.OrdinalIgnoreCase);
static void Text(string value) { if(string.IsNullOrWhiteSpace(value) || value.Length>1600 || Regex.IsMatch(value,@"@(?:source|image)",RegexOptions.IgnoreCase) || value.Contains("{{",StringComparison.Ordinal) || value.Contains("__AUTHOR__",StringComparison.Ordinal)) throw Invalid("Empty, oversized, unfilled or unbound descriptive text."); try { PhotoEnglish.Validate(value); } catch(FormatException) { throw Invalid("Descriptions must be authored in English."); } }
}
