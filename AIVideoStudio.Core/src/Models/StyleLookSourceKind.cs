namespace AIVideoStudio.Core.Models;

/// <summary>Which catalog a style look comes from.</summary>
public enum StyleLookSourceKind
{
    LibraryV1,
    TemporaryV5,
}
