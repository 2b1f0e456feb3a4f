/*
 * Bit flags for file input categories; the power-of-two values let callers combine several.
 */
using Avalonia.Platform.Storage;

namespace AIVideoStudio.Mac;

[Flags]
internal enum FileInputKind
{
    Image = 1,
    Video = 2,
    Audio = 4,
    Folder = 8,
    Zip = 16
}
