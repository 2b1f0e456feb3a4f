namespace AIVideoStudio.Core.Models;

/// <summary>Where a model photo's accessories come from. Outfit, Photography and Restyle follow the pickers' three choices in order (搭配来源模特照 / 保持参考图搭配 / 同风格重新搭配); Legacy adds no accessory rule.</summary>
public enum ModelPhotoAccessorySource
{
    Legacy,
    Outfit,
    Photography,
    Restyle,
    /// <summary>Names the callers use for the same sources.</summary>
    None = Legacy,
    DoNotCopyAdvice = Legacy,
    CurrentReturnsOutfit = Outfit,
    OutfitSet = Outfit,
    Reference = Photography,
    PhotographyReference = Photography,
    KeepReference = Photography,
    ProductImages = Restyle,
    FreshStyle = Restyle,
}
