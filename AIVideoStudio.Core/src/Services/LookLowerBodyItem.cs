/*
 * Immutable record giving a lower-body item's image index, name and waistband text.
 */
namespace AIVideoStudio.Core.Services;

public sealed record LookLowerBodyItem(int ImageIndex, string Name, string Waistband);
