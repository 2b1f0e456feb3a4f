namespace AIVideoStudio.Core.Providers.Generic;

/// <summary>
/// Builds the first request.
/// </summary>
public sealed class SubmitDefinition
{
    public string Method { get; set; } = "POST";

    /// <summary>
    /// May be absolute or relative to <see cref="BaseUrl"/>.
    /// </summary>
    public string Url { get; set; } = string.Empty;
    public string? BaseUrl { get; set; }

    public Dictionary<string, string> Headers { get; set; } = new();
    public Dictionary<string, string> Query { get; set; } = new();

    /// <summary>
    /// Resolution values keyed by mode.
    /// </summary>
    public Dictionary<string, string> ModeResolutions { get; set; } = new();

    /// <summary>
    /// A JSON body template. String values may contain <c>{{placeholder}}</c>s that are filled per task.
    /// </summary>
    public Dictionary<string, object?>? Body { get; set; }

    /// <summary>
    /// Must stay empty when Body is set; Validate reports having both.
    /// </summary>
    public List<FormFieldDefinition> Form { get; set; } = new();
}

public sealed class FormFieldDefinition
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The default "literal" source makes Value the field's text.
    /// </summary>
    public string Source { get; set; } = "literal";
    public string? Value { get; set; }
}
