/*
 * Immutable record tying an observation text to a photo ID and region.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Models;

public sealed record StyleOutfitEvidence(
    string PhotoId,
    string Region,
    string Observation);
