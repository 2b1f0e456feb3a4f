/*
 * Two immutable records: one carries input image paths as strings, the other groups a reference
 * plan, shots, prompts, readiness and optional nested path lists.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services.StyleShootV2
{
    /// <summary>
    /// Only the first four paths are required; the others default to null, and BackgroundStartIndex
    /// to 0.
    /// </summary>
    public sealed record StyleShootV2Assets(
        string IdentityPath,
        string TargetPath,
        string OutfitSheetPath,
        string BackgroundPath,
        string? ActionPath = null,
        string? DetailPath = null,
        string? GroomingPath = null,
        IReadOnlyList<string>? AdditionalTargetPaths = null,
        IReadOnlyList<string>? BackgroundPaths = null,
        int BackgroundStartIndex = 0);

    /// <summary>
    /// ShotReferencePaths is null when omitted.
    /// </summary>
    public sealed record StyleShootV2Prepared(
        StyleShootV2ReferencePlan Plan,
        IReadOnlyList<StyleShootV2Shot> Shots,
        StyleShootV2PromptSet Prompts,
        StyleShootV2Readiness Readiness,
        IReadOnlyList<IReadOnlyList<string>>? ShotReferencePaths = null);
}
