namespace AIVideoStudio.Core.Video;

public enum VideoIdentityAuthority
{
    /// <summary>The person depicted in the single uploaded portrait. Wins for
    /// face and hair even when that portrait also shows a garment or pose.</summary>
    SelectedPortrait,

    /// <summary>The subject recognised in a normally supplied source photo.</summary>
    SourceFace,

    /// <summary>When no valid photo identity is supplied, the original video
    /// supplies the person's identity.</summary>
    ReferenceVideoPerson,

    /// <summary>
    /// Unlike its neighbours this member has no documented rule, and identity is left to the
    /// author.
    /// </summary>
    AuthorDecided,

    None,
    GeneratedIdentity,
    InferredOutfitModel,
    PersonLikenessLock,

    /// <summary>Names the composer uses for the same authorities.</summary>
    PortraitImage = SelectedPortrait,
    Selected = SelectedPortrait,
    ReferenceImage = SourceFace
}

public enum VideoItemMode
{
    ReplaceSameRole,
    Add,
    Preserve,
    Remove,
    /// <summary>Name the composer uses for ReplaceSameRole.</summary>
    Replace = ReplaceSameRole
}

public enum VideoProductFamily
{
    Auto,
    Apparel,
    Goods,
    Mixed
}
