namespace AIVideoStudio.Core.Models;

/// <summary>Shot framing of a photo. The first six follow ImageFramingChoices in order (the composer casts its index).</summary>
public enum PhotoFraming
{
    Auto,
    FullBody,
    ThreeQuarter,
    HalfBody,
    UpperBody,
    CloseUp,
    WaistUp,
    UpperBodyCloseUp,
    MediumCloseUp,
    HeadAndShoulders,
    Bust,
    Upper,
    Mid,
    HeadOnly,
    Pose,
    /// <summary>Names the callers use for the unset framing, Auto.</summary>
    Any = Auto,
    Default = Auto,
    Unset = Auto,
    Unspecified = Auto,
}
