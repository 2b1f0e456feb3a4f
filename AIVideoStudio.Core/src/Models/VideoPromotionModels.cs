namespace AIVideoStudio.Core.Models;

/// <summary>
/// A flags enum: members are powers of two so parts can be combined, for example Upper | Lower is
/// 6. Auto is zero and means no part was chosen, so test it with equality, not HasFlag.
/// </summary>
[Flags]
public enum VideoReplacementScope
{
    Auto = 0,
    FullLook = 1,
    Upper = 2,
    Lower = 4,
    Inner = 8,
    Footwear = 16,
    Bag = 32,
    Accessories = 64,
    Other = 128,
    SelectedItemsOnly = 256,
    MatchingCategory = 512,
    CoverageFirstOutfitShot = 1024,
    /// <summary>Names the callers use for Auto and for the full look.</summary>
    Default = Auto,
    WholeLook = FullLook,
    EntireOutfit = FullLook,
    WholeFigure = FullLook,
    /// <summary>Names the composer uses for the same scopes.</summary>
    None = Auto,
    NotSpecified = Auto,
    TimelineOnly = Auto,
    ReplacementAll = FullLook,
    VisibleBody = FullLook,
    Top = Upper,
    Bottom = Lower,
    Accessory = Accessories,
    VideoOtherTag = Other
}

/// <summary>
/// Bag also exists in VideoReplacementScope with a different value (32 there, 5 here); do not cast
/// between the two enums.
/// </summary>
public enum VideoAccessory
{
    Hat = 0,
    Glasses = 1,
    Earrings = 2,
    Necklace = 3,
    Scarf = 4,
    Bag = 5
}
