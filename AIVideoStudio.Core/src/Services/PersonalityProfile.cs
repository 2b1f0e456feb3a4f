namespace AIVideoStudio.Core.Services;

/// <summary>Male/female perceived presentation from which the body
/// proportions and attire were drawn. A fixed build profile, so one person
/// keeps a consistent figure across angles.</summary>
public enum BodyProfileGender
{
    /// <summary>
    /// Unknown is first, so a default value means no presentation was determined.
    /// </summary>
    Unknown,

    Female,

    Male
}

/// <summary>
/// Unknown is first, so a default value means the source was never set.
/// </summary>
public enum BodyProfileSource
{
    Unknown,
    Image,
    ImageAndPrior,
    Prior,
    Fallback,
    PriorFemale,
    PriorMale,
    BuiltIn
}
