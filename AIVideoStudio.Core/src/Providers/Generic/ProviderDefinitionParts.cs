namespace AIVideoStudio.Core.Providers.Generic;

/// <summary>
/// How the access key is attached to requests.
/// </summary>
public sealed class AuthDefinition
{
    /// <summary>
    /// The kind is a free string, not an enum.
    /// </summary>
    public string Kind { get; set; } = "bearer";

    /// <summary>Placeholder name that carries the access key.</summary>
    public string Placeholder { get; set; } = "apiKey";

    public string HeaderName { get; set; } = "X-Api-Key";
    public string QueryName { get; set; } = "api_key";
    public string BasicUser { get; set; } = string.Empty;

    /// <summary>Extra headers the provider requires.</summary>
    public Dictionary<string, string> Headers { get; set; } = new();
}

/// <summary>
/// The reference image and reference video, each with its own <see cref="AssetDefinitionItem.Provision"/>.
/// </summary>
public sealed class AssetDefinition
{
    public AssetDefinitionItem Image { get; set; } = new();
    public AssetDefinitionItem Video { get; set; } = new();

    /// <summary>
    /// These derive from MaxImages and MaxVideos, so set the Max values; a value of 0 or less also
    /// reads as single.
    /// </summary>
    public bool SupportsMultipleImages => MaxImages > 1;
    public bool SupportsMultipleVideos => MaxVideos > 1;

    public int MaxImages { get; set; } = 1;
    public int MaxVideos { get; set; } = 1;
    public bool AllowManualOverride { get; set; } = true;
}

public sealed class AssetDefinitionItem
{
    public AssetProvisionKind Provision { get; set; }

    // -- multipartUpload ----------------------------------------------------
    public string? Url { get; set; }
    public string Method { get; set; } = "POST";
    public string FileField { get; set; } = "file";
    public Dictionary<string, string> Fields { get; set; } = new();
    public UploadResponseDefinition Response { get; set; } = new();
    public bool RequiresPublicUrl { get; set; }

    // -- policyUpload -------------------------------------------------------
    public string? PolicyPath { get; set; }
    public Dictionary<string, string> PolicyQuery { get; set; } = new();
    public Dictionary<string, string> PolicyFields { get; set; } = new();
    public string PolicyUploadDirField { get; set; } = "upload_dir";
    public string PolicyUploadHostField { get; set; } = "upload_host";

    /// <summary>
    /// Template for the value placed in the submit body after a policy upload.
    /// </summary>
    public string ResultUrlTemplate { get; set; } = "oss://{{key}}";

    /// <summary>
    /// Headers that go along with the value when it is later fetched. Empty when the value is a plain
    /// unauthenticated URL.
    /// </summary>
    public Dictionary<string, string> ResolveHeaders { get; set; } = new();
}

public sealed class UploadResponseDefinition
{
    public bool PlainText { get; set; }

    /// <summary>
    /// Dotted paths to the uploaded URL, tried in order.
    /// </summary>
    public List<string> Paths { get; set; } = new();
}
