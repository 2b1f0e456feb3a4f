namespace AIVideoStudio.Core.Models;

/// <summary>
/// One specific action identified by the primary performance stage.
/// </summary>
/// <param name="ObservedAction">Written activity being done; may differ from a key action.</param>
/// <param name="ObservedInteraction">Written equipment, object, person, or property relationship.</param>
/// <param name="ObservedFraming">Camera view, speed, posture, composition, or sync reading.</param>
public sealed record StyleOutfitPerformanceCheck(
    string ResultId,
    string? ObservedAction,
    string? ObservedInteraction,
    string? ObservedFraming,
    StyleOutfitObservationStatus ActivityStatus,
    StyleOutfitObservationStatus StyleStatus,
    StyleOutfitObservationStatus FramingStatus,
    string? Evidence,
    string? Uncertainty);
