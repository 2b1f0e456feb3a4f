/*
 * Enumerations for timestamp repair, the user's repair choice and the stage where a video job
 * failed.
 */
namespace AIVideoStudio.Core.Models;

public enum VideoTimestampRepairMode
{
    Automatic = 0,
    Repair = 1,
    KeepOriginal = 2,
    NotRequired = 3,
    Prepared = 4,
    /// <summary>Names the callers use for the unset, automatic handling.</summary>
    None = Automatic,
    Auto = Automatic
}

/// <summary>
/// Repair and KeepOriginal hold 1 and 2 here, matching their values in the repair mode.
/// </summary>
public enum VideoTimestampRepairChoice
{
    Repair = 1,
    KeepOriginal = 2,
    Cancel = 3
}

public enum VideoFailureStage
{
    Unknown = 0,
    Upload = 1,
    Submit = 2,
    Generation = 3
}
