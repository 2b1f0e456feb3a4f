/*
 * Enumerations for style-shoot options such as identity source, target scope, season and the role
 * of each reference image.
 */
namespace AIVideoStudio.Core.Services.StyleShootV2;

public enum StyleShootV2ActionMode
{
    Replicate = 1,

    /// <summary>
    /// Design holds 0, so it is the default when no action mode is set.
    /// </summary>
    Design = 0
}

public enum StyleShootV2CompanionSource
{
    User = 0,

    Style = 1,

    Public = 2
}

public enum StyleShootV2IdentityMode
{
    OutfitPerson,
    SpecifiedModel,
    PhotographyPerson,
    Random
}

public enum StyleShootV2Season
{
    Unknown,
    Winter,
    Summer
}

public enum StyleShootV2TargetMode
{
    SingleProduct,
    CompleteOutfit,
    LookBoard,
    WhiteBoard
}

public enum StyleShootV2ReferenceRole
{
    Identity,
    Target,
    TargetView,
    Outfit,
    Action,
    Background,
    Detail,
    Look,
    Grooming
}
