/*
 * Declares two immutable positional records that carry outfit data: a session bundling every part
 * of an outfit setup, and a single check of an observed value against an expected one. Record
 * equality compares each member, but list members compare by reference.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Models;

/// <summary>
/// Members from Choices onward are optional. An omitted list or Context stays null rather than
/// empty, strings default to empty and flags to false.
/// </summary>
public sealed record StyleOutfitSession(
    int Version,
    string StyleId,
    string IdentitySha256,
    StyleOutfitBrief Brief,
    StyleLookPlan LookPlan,
    IReadOnlyList<StyleOutfitRelation> Relations,
    IReadOnlyList<StyleOutfitState> BaseStates,
    IReadOnlyList<StyleOutfitShot> Shots,
    string BoardPromptEnglish,
    IReadOnlyList<StyleOutfitChoice>? Choices = null,
    IReadOnlyList<StyleCompanionRecolorDecision>? RecolorDecisions = null,
    IReadOnlyList<StyleOutfitCandidateAssessment>? CandidateAssessments = null,
    string SharedPromptEnglish = "",
    IReadOnlyList<StyleOutfitStateInstruction>? BoardStateInstructions = null,
    bool GeneratedIdentity = false,
    string GeneratedIdentityEnglish = "",
    StyleOutfitContext? Context = null,
    string BoardLayoutEnglish = "",
    bool CompactPrompt = false,
    IReadOnlyList<OutfitReferenceItem>? ReferenceItems = null);

/// <summary>
/// Pairs the ExpectedValue for a Key on one piece of a result with what was Observed. The Status,
/// Evidence and Uncertainty text record the outcome, and every member must be supplied.
/// </summary>
public sealed record StyleOutfitStateCheck(
    string ResultId,
    string PieceId,
    string Key,
    string ExpectedValue,
    string Observed,
    StyleOutfitObservationStatus Status,
    string Evidence,
    string Uncertainty);
