using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Video analysis, segment look plan: each outfit block of the wardrobe pass, whether its garments
/// sit on the heading line or on unbulleted `Label: value` lines, is paired with its own photograph.
/// </summary>
public class SplitPromptLookPlanTests
{
    [Fact]
    public void EachOutfitBlockIsPairedWithItsOwnPhotograph()
    {
        var analysis = """
            Clothing Details:
            Outfit 1 (from @Image2): Black wool blazer over a white tee
            Outfit 2 (from @Image3):
            Top: Cream knit sweater
            Skirt: Brown pleated midi skirt
            Accessories and Items:
            Bag: Small black shoulder bag
            """;

        var plan = SplitPromptAnalysis.BuildLookPlan(analysis, [2, 3]);

        Assert.NotNull(plan);
        Assert.Contains("· SEGMENT 1 wears @Image2 = Black wool blazer over a white tee\n", plan);
        Assert.Contains("· SEGMENT 2 wears @Image3 = Top: Cream knit sweater; Skirt: Brown pleated midi skirt\n", plan);
    }
}
