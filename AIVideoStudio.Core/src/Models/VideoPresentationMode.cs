/*
 * Enumerates the presentation style of a generated video, where several alias names share the
 * values of SingleOutfit, OutfitCompilation and Group.
 */
namespace AIVideoStudio.Core.Models;

public enum VideoPresentationMode
{
    SingleOutfit = 0,
    OutfitCompilation = 1,
    Group = 2,
    ProductVideo = 3,
    LiveVideo = 4,
    Talking = 5,
    Individual = 6,
    ByImage = 7,
    RealPerson = 8,
    Generic = 9,
    MainLookOnly = 10,
    Object = 11,
    Outfit = 12,
    Person = 13,
    ThemeRecreation = 14,
    Unknown = 15,
    Substitute = 16,
    /// <summary>Names the callers use for the default single-outfit presentation.</summary>
    Default = SingleOutfit,
    Single = SingleOutfit,
    Standard = SingleOutfit,
    SameModelVideoMultiProduct = OutfitCompilation,
    /// <summary>
    /// Product equals Group (2), not ProductVideo (3).
    /// </summary>
    Product = Group
}
