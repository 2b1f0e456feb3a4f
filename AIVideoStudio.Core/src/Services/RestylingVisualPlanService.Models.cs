/*
 * Immutable records describing per-shot pose variants and restyled items with their visible
 * changes.
 */
using System.Collections.Generic;

namespace AIVideoStudio.Core.Services;

public sealed record RestylingPoseVariant(int Shot, string Hands, string Legs);

/// <summary>
/// Record equality compares VisibleChanges by list reference, not element by element.
/// </summary>
public sealed record RestylingItem(
    string Role,
    string Item,
    string Detail,
    bool IsProduct,
    string ReferenceItem,
    IReadOnlyList<string> VisibleChanges);
