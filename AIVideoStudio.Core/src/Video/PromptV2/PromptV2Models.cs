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

    HeldReferenceItem,

    /// <summary>Name the classifier uses for HeldCopyOfSupplied.</summary>
    SuppliedItem = HeldCopyOfSupplied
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
    None,
    /// <summary>Names the plan builder uses for the same states.</summary>
    PlacedObject = Placed,
    Opening = Opened,
    StoreInside = Stored,
    Presenting = Presented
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
    Other,
    Accessory
}

public enum ViewKind
{
    Front,
    Back,
    Side,

    Detail,

    Unknown,

    /// <summary>Name the view binder uses for the front (main) view.</summary>
    Main = Front
}

public enum ViewAppliesTo
{
    WornBody,
    HeldCopy,
    PlacedInstance,
    Both,
    /// <summary>Names the view binder uses for the same scopes.</summary>
    WornOnly = WornBody,
    HeldOnly = HeldCopy,
    PlacedOnly = PlacedInstance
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
