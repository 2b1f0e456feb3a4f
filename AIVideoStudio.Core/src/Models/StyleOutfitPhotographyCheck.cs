namespace AIVideoStudio.Core.Models;

/// <summary>
/// A specific reading of camera choices beyond who and where the person is.
/// </summary>
/// <param name="ObservedFraming">Shot size, coverage, angle, distance, or camera scale.</param>
/// <param name="ObservedPerspective">Viewing altitude such as camera-height level or down-angle.</param>
/// <param name="ObservedPlacement">Framed space such as person crop, seat, or personal work position.</param>
/// <param name="ObservedCameraIntent">Clear camera effect or purpose that the footage conveys.</param>
public sealed record StyleOutfitPhotographyCheck(
    string ResultId,
    string? ObservedFraming,
    StyleOutfitObservationStatus FramingStatus,
    string? ObservedPerspective,
    StyleOutfitObservationStatus PerspectiveStatus,
    string? ObservedPlacement,
    StyleOutfitObservationStatus PlacementStatus,
    string? ObservedCameraIntent,
    StyleOutfitObservationStatus CameraIntentStatus,
    string? Evidence,
    string? Uncertainty);
