/*
 * Bundles a look plan, outfit relations, base states and a shared English prompt, plus optional
 * extras, into one immutable record.
 */
namespace AIVideoStudio.Core.Models;

/// <summary>
/// Optional lists default to null, not empty, so callers must null-check them; record equality
/// compares lists by reference, not by contents.
/// </summary>
public sealed record StyleOutfitFrozenLook(
    StyleLookPlan LookPlan,
    IReadOnlyList<StyleOutfitRelation> Relations,
    IReadOnlyList<StyleOutfitState> BaseStates,
    string SharedPromptEnglish,
    IReadOnlyList<StyleOutfitStateInstruction>? BoardStateInstructions = null,
    bool GeneratedIdentity = false,
    string GeneratedIdentityEnglish = "",
    StyleOutfitBrief? Brief = null,
    IReadOnlyList<StyleCompanionRecolorDecision>? RecolorDecisions = null,
    IReadOnlyList<StyleOutfitCandidateAssessment>? CandidateAssessments = null,
    StyleOutfitContext? Context = null);
