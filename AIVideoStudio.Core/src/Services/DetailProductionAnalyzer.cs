using SkiaSharp;

namespace AIVideoStudio.Core.Services;

public enum DetailProductionAnalysisPurpose
{
    DetailTemplate,
    ProductFacts
}

public enum AnalysisMediaKind
{
    Image,
    Video
}

/// <summary>
/// PerSecond pairs with the actualSeconds passed when a usage is settled.
/// </summary>
public enum BillingMode
{
    PerSecond,
    PerCall
}

/// <summary>
/// These strings may be stored or compared as text, so changing one breaks matching with existing
/// records.
/// </summary>
public static class DetailProductionFileStates
{
    public const string Read = "READ";
    public const string Unsupported = "UNSUPPORTED";
    public const string Failed = "FAILED";
    public const string TooLarge = "TOO_LARGE";
}

/// <summary>What a detail job is charged. Pricing is fixed; the detail page
/// is the only charged deliverable — the main image rides along to complete
/// the bundle but carries no cost of its own.</summary>
public static class DetailProductionPricing
{
    public const bool DetailPageCharged = true;
    public const int DetailPageCent = 100;
    public const int MainImageCent = 0;
    public const string DetailPageDisplay = "¥1.00/款";
    public const string MainImageDisplay = "免费";
}
