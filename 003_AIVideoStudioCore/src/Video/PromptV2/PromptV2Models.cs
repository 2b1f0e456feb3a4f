namespace AIVideoStudio.Core.Video.PromptV2;

public enum VideoPromptPipelineVersion
{
    V1,
    V2
}

public enum EditMode
{
    Replace,

    Add,

    Preserve,

    Remove,

    Skip
}

public enum HeldItemKind
{
    HeldCopyOfSupplied,

    HeldReferenceItem
}

public enum ItemStateKind
{
    Worn,
    Held,
    PutOn,
    TakeOff,
    Off,
    Placed,
    Opened,
    Stored,
    Presented,
    None
}

public enum PositionRole
{
    Head,
    UpperBodyInner,
    UpperBodyOuter,
    LowerBody,
    Feet,
    Hands,
    Shoulder,
    FullBody,
    Product,
    Packaging,
    SceneProp,
    Other
}

public enum ViewKind
{
    Front,
    Back,
    Side,

    Detail,

    Unknown
}

public enum ViewAppliesTo
{
    WornBody,
    HeldCopy,
    PlacedInstance,
    Both
}

public enum AnchorKind
{
    ClipStart,
    ClipEnd,
    HeldBeatStart,
    HeldBeatEnd,
    Turn,
    Cut,
    Contact,
    Placement,
    Unknown
}
