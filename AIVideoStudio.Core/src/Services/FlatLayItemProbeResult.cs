/*
 * Immutable record carrying image kinds, items, a product family, two reference-garment lists and
 * a confidence score, compared by value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// ReferenceGarments and ReferenceItems share a type, so swapped positional arguments still
/// compile.
/// </summary>
public sealed record FlatLayItemProbeResult(
    IReadOnlyList<string> ImageKinds,
    IReadOnlyList<FlatLayItem> Items,
    string ProductFamily,
    IReadOnlyList<FlatLayReferenceGarment> ReferenceGarments,
    IReadOnlyList<FlatLayReferenceGarment> ReferenceItems,
    double Confidence);
