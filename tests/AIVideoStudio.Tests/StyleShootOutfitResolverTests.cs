using AIVideoStudio.Core.Services.StyleShootV2;
using SkiaSharp;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Style shoot V2 outfit: an accessory target gets its companions from the user's closet, and
/// the bag, already an optional role, is picked once, not twice.
/// </summary>
public class StyleShootOutfitResolverTests
{
    [Fact]
    public void AccessoryTargetTakesTheBagOnce()
    {
        StyleShootV2Companion Piece(string id, string category, SKColor color) =>
            new(id, id, category, TestCloud.Garment(color), StyleShootV2CompanionSource.User);
        var closet = new[]
        {
            Piece("top", "upper", SKColors.SteelBlue),
            Piece("trousers", "lower", SKColors.DimGray),
            Piece("sneakers", "footwear", SKColors.White),
            Piece("tote", "bag", SKColors.SaddleBrown),
        };

        var outfit = StyleShootV2OutfitResolver.Resolve("ACCESSORY", false, closet, [], [],
            Path.Combine(Path.GetTempPath(), "outfit-" + Guid.NewGuid().ToString("N") + ".png"));

        Assert.Single(outfit.Selected, piece => piece.ItemId == "tote");
    }
}
