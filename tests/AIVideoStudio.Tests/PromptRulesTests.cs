using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Prompt text rules: the grooming contract's hair/makeup split and the per-shot image numbering.
/// </summary>
public class PromptRulesTests
{
    [Fact]
    public void GroomingThatDescribesMakeupFirstKeepsBothClauses()
    {
        var text = GroomingPolicy.Normalize("Brows softly filled, rose lips; long straight hair in a low bun.");

        Assert.Equal(
            "Hair: long straight hair in a low bun. Makeup: Brows softly filled, rose lips; "
            + "eye makeup: soft neutral taupe eyeshadow with thin brown liner and natural lashes; "
            + "soft neutral rose-beige blush on the cheekbones; natural matte skin finish.",
            text);
    }

    [Fact]
    public void ShotWithoutIdentityImageNamesNoIdentityImage()
    {
        // Two model images, one scene, no identity image, one product: @image4 is the product.
        var roles = new ImagePromptMaster.Roles(2, 1, 0, 1);

        var prompt = ImagePromptMaster.BuildForShot(roles, new ImagePose("站立"), 1, 1);

        Assert.DoesNotContain("本次请求里的身份图", prompt);
    }
}
