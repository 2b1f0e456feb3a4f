/*
 * Turns a result value into an absolute http or https URI, resolving protocol-relative and
 * relative forms against the endpoint; any other input yields null.
 */
namespace AIVideoStudio.Core.Services;

public static class VideoWorkflowResultUri
{
    public static Uri Resolve(string value, string endpoint)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (Uri.TryCreate(value.Trim(), UriKind.Absolute, out var absolute) && absolute.Scheme is "http" or "https")
            return absolute;
        if (!Uri.TryCreate(endpoint.TrimEnd('/') + "/", UriKind.Absolute, out var origin)
            || origin.Scheme is not ("http" or "https")) return null;
        // "//cdn/x" takes the endpoint's scheme.
        if (value.StartsWith("//", StringComparison.Ordinal))
            return Uri.TryCreate(origin.Scheme + ":" + value.Trim(), UriKind.Absolute, out var protocolRelative)
                && protocolRelative.Scheme is "http" or "https" ? protocolRelative : null;
        return Uri.TryCreate(origin, value.Trim(), out var relative) && relative.Scheme is "http" or "https"
            ? relative : null;
    }
}
