namespace AIVideoStudio.Core.Models;

/// <summary>A reviewer's verdict on one observed dimension. Conflict and Uncertain fail the check and NotVisible warns (StyleOutfitReviewValidation); Consistent is the passing verdict.</summary>
public enum StyleOutfitObservationStatus
{
    Consistent,
    NotVisible,
    Uncertain,
    Conflict,
}
