/*
 * Checks a styling session's outfit context against its inputs, brief, look plan and shots, and
 * returns string error codes instead of throwing. Validate runs its checks in order: the context
 * must exist, must match any frozen look, must hold a reference inventory with valid piece
 * bindings and per-piece instructions, and each shot must have a performance. Codes are collected
 * in an ordinal set, so each code appears once however many items fail. A coded exception type is
 * declared alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class StyleOutfitContextValidation
{
    public static IReadOnlyList<string> Validate(
        StyleOutfitInputs inputs,
        StyleOutfitSession session)
    {
        // A set rather than a list, so a code raised by many elements or shots is reported once.
        var errors = new HashSet<string>(System.StringComparer.Ordinal);
        var context = session.Context;
        if (context == null)
        {
            // With no context, the result is empty unless a plan is required or the frozen look
            // carries its own context; then it holds only the missing code.
            Require(!inputs.RequireContextPlan && inputs.FrozenLook?.Context == null, "outfit_context_missing", ref errors);
            return errors.ToArray();
        }

        if (inputs.FrozenLook != null)
        {
            // Contexts are compared by their JSON text, so any difference in serialized values
            // counts as a change.
            Require(System.Text.Json.JsonSerializer.Serialize(inputs.FrozenLook.Context) ==
                    System.Text.Json.JsonSerializer.Serialize(context), "outfit_frozen_context_changed", ref errors);
        }
        Require(NotBlank(context.Environment, context.ActivityIntent), "outfit_context_incomplete", ref errors);
        var validClusterPhotoIds = session.Brief.ClusterPhotoIds.ToHashSet(System.StringComparer.Ordinal);
        var planPieceIds = session.LookPlan.Pieces.Select(p => p.Id)
            .ToHashSet(System.StringComparer.Ordinal);
        var elements = context.Elements ?? Array.Empty<StyleOutfitReferenceElement>();
        // SetEquals ignores repeats: with cluster photos {a, b}, elements on photos a, a, b pass,
        // while elements on only a fail.
        Require(elements.Count > 0 &&
                elements.Select(e => e.Id).Distinct(System.StringComparer.Ordinal).Count() == elements.Count &&
                validClusterPhotoIds.SetEquals(elements.Select(e => e.PhotoId)),
            "outfit_reference_inventory_incomplete", ref errors);
        foreach (var element in elements)
        {
            Require(NotBlank(element.Id, element.Region, element.ObservedItem,
                    element.StyleFunction, element.Reason) &&
                    validClusterPhotoIds.Contains(element.PhotoId) &&
                    Enum.IsDefined(element.Decision), "outfit_reference_decision_invalid", ref errors);
            var ids = element.PieceIds ?? Array.Empty<string>();
            // An Omit decision must bind no pieces and any other decision at least one, and every
            // bound id must be unique and in the look plan.
            Require(ids.Distinct(System.StringComparer.Ordinal).Count() == ids.Count &&
                    ids.All(planPieceIds.Contains) &&
                    (element.Decision == StyleOutfitElementDecision.Omit ? ids.Count == 0 : ids.Count > 0),
                "outfit_reference_piece_binding_invalid", ref errors);
        }
        var pieceInstructions = context.PieceInstructions ?? Array.Empty<StyleOutfitPieceInstruction>();
        // Equal counts, equal sets and distinct ids together demand exactly one instruction per
        // plan piece.
        Require(pieceInstructions.Count == planPieceIds.Count &&
                planPieceIds.SetEquals(pieceInstructions.Select(i => i.PieceId)) &&
                pieceInstructions.Select(i => i.PieceId).Distinct(System.StringComparer.Ordinal).Count() == pieceInstructions.Count,
            "outfit_piece_instruction_coverage_missing", ref errors);
        // Each instruction must pass the English check and appear verbatim, with case counting, in
        // the board prompt.
        foreach (var instruction in pieceInstructions)
            Require(English(instruction.InstructionEnglish) &&
                    session.BoardPromptEnglish.Contains(instruction.InstructionEnglish, StringComparison.Ordinal),
                "outfit_piece_instruction_omitted", ref errors);

        foreach (var shot in session.Shots)
        {
            var performance = shot.Performance;
            if (performance == null)
            {
                errors.Add("outfit_performance_missing");
                // Without a performance, the shot's remaining checks are skipped.
                continue;
            }
            Require(NotBlank(performance.Moment, performance.BodyMechanics, performance.HandUse,
                    performance.GazeAndExpression, performance.CameraIntent), "outfit_performance_incomplete", ref errors);
            var interactions = performance.InteractionPieceIds ?? Array.Empty<string>();
            Require(interactions.Distinct(System.StringComparer.Ordinal).Count() == interactions.Count &&
                    interactions.All(planPieceIds.Contains), "outfit_performance_interaction_invalid", ref errors);
            var visibility = performance.Visibility ?? Array.Empty<StyleOutfitPieceVisibility>();
            // As with instructions, every plan piece needs exactly one visibility entry with a
            // defined value and a reason.
            Require(visibility.Count == planPieceIds.Count &&
                    planPieceIds.SetEquals(visibility.Select(v => v.PieceId)) &&
                    visibility.Select(v => v.PieceId).Distinct(System.StringComparer.Ordinal).Count() == visibility.Count &&
                    visibility.All(v => Enum.IsDefined(v.Visibility) && NotBlank(v.Reason)),
                "outfit_visibility_incomplete", ref errors);
            // Compact prompts skip the check that the instruction is embedded in the shot prompt.
            Require(session.CompactPrompt || (English(performance.InstructionEnglish) &&
                    shot.PromptEnglish.Contains(performance.InstructionEnglish, StringComparison.Ordinal)),
                "outfit_performance_instruction_omitted", ref errors);
        }
        // Ordinal sorting gives callers a stable order, independent of the order in which the
        // checks ran.
        return errors.OrderBy(e => e, System.StringComparer.Ordinal).ToArray();
    }

    private static void Require(bool condition, string code, ref HashSet<string> errors)
    {
        if (!condition) errors.Add(code);
    }
    /// <summary>
    /// True when called with no values, since All holds on an empty sequence.
    /// </summary>
    internal static bool NotBlank(params string[] values) => values.All(v => !string.IsNullOrWhiteSpace(v));
    /// <summary>
    /// False for whitespace-only text or when PhotoEnglish.Validate throws one of the three caught
    /// exception types; other exceptions propagate.
    /// </summary>
    internal static bool English(string value)
    {
        try
        {
            PhotoEnglish.Validate(value);
            return !string.IsNullOrWhiteSpace(value);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException)
        {
            return false;
        }
    }
}

/// <summary>
/// Carries a code next to the message, and handlers that catch InvalidOperationException also catch
/// it.
/// </summary>
public sealed class StyleOutfitFastPlanException : InvalidOperationException
{
    public StyleOutfitFastPlanException(string code, string message, Exception? inner = null)
        : base(message, inner)
    {
        Code = code;
    }
    public string Code { get; }
}
