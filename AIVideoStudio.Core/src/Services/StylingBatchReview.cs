/*
 * Quote prices are in cents, and checked multiplication throws OverflowException instead of
 * wrapping.
 */
namespace AIVideoStudio.Core.Services;

public sealed record StylingBatchQuote(
    int Total,
    int Samples,
    int SampleCostCent,
    int RemainingCostCent,
    int PlanningPriceCent = 0,
    int ImagePriceCent = 50)
{
    public int SamplePlanningCostCent => checked(Samples * PlanningPriceCent);
    public int SampleImageCostCent => checked(Samples * ImagePriceCent);
    /// <summary>
    /// With Total 10, Samples 2 and the default ImagePriceCent 50, RemainingImageCostCent is 400.
    /// </summary>
    public int RemainingPlanningCostCent => checked((Total - Samples) * PlanningPriceCent);
    public int RemainingImageCostCent => checked((Total - Samples) * ImagePriceCent);
}
