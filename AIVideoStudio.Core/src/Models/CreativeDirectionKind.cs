namespace AIVideoStudio.Core.Models;

/// <summary>Where a shoot's creative direction comes from.</summary>
public enum CreativeDirectionKind
{
    None,
    UserBrief,
    Catalog,
    TemporaryReference,
    TemporaryStyle,
    LocalStyle,
    BoundStyle,
    PublicStylePreview,
    Style,
    PhotoStyle,
    PlatformKnowledge,
    ExampleImages,
    AssetRecord,
}
