/*
 * Immutable record tying a role to an image index; the nullable OverLook keeps "not set" apart
 * from false.
 */
namespace AIVideoStudio.Core.Services;

public sealed record LookCoverageAddOn(
    string Role,
    int ImageIndex,
    bool ContainsPerson = false,
    bool Wearable = true,
    string ReferenceAction = "",
    bool? OverLook = null);
