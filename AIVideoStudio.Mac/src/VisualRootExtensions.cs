using Avalonia.Controls;

namespace Avalonia.VisualTree;

/// <summary>
/// Stands in for the GetVisualRoot() extension that Avalonia 12 no longer has (Visual.VisualRoot
/// became protected): the visual's top level, or null while it is not attached.
/// </summary>
internal static class VisualRootExtensions
{
    public static TopLevel? GetVisualRoot(this Visual visual) => TopLevel.GetTopLevel(visual);
}
