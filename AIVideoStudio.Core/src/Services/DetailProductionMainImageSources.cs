namespace AIVideoStudio.Core.Services;

/// <summary>
/// The product's own images that main images are composed from (colour and hero roles, and white
/// background shots), and the folder-relative form in which saved orders name them.
/// </summary>
public static class DetailProductionMainImageSources
{
    public static IReadOnlyList<string> Resolve(DetailProductionFolderInput input, DetailProductionFacts facts)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(facts);
        var roles = facts.ImageRoles.ToDictionary(role => role.ImageId, StringComparer.Ordinal);
        return input.Images
            .Where(image => roles.TryGetValue(image.ImageId, out var role) && role.Role is "color" or "hero" || image.IsWhiteBackground)
            .OrderBy(image => roles.TryGetValue(image.ImageId, out var role) ? role.Order : int.MaxValue)
            .Select(image => image.ForLayout())
            .ToArray();
    }

    /// <summary>A path under the product folder with forward slashes; other paths stay absolute.</summary>
    public static string Relative(DetailProductionFolderInput input, string path)
    {
        var full = Path.GetFullPath(path, input.Root);
        var relative = Path.GetRelativePath(input.Root, full);
        return relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)
            ? full
            : relative.Replace('\\', '/');
    }

    /// <summary>The absolute path of a saved source, or null when it is blank.</summary>
    public static string? Absolute(DetailProductionFolderInput input, string path) =>
        string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path.Replace('/', Path.DirectorySeparatorChar), input.Root);
}
