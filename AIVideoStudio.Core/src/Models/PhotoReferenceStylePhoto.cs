namespace AIVideoStudio.Core.Models;

/// <summary>
/// A scene photo bound to the person reference as a background or outfit
/// guide.
/// </summary>
public sealed record PhotoReferenceStylePhoto(int Source, string Observation, string Difference);
