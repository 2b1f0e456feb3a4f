namespace AIVideoStudio.Core.Services;

/// <summary>
/// One guided tour: Destination is the page tag it opens on; Version starts at 1 and a raise resets
/// saved progress (GuidedTourSession.Normalize).
/// </summary>
public sealed record GuidedTourDefinition(string Id, string Title, string Summary, string Destination, IReadOnlyList<GuidedTourStep> Steps)
{
    public int Version { get; init; } = 1;
    public bool SkipWhenSatisfied { get; init; }
}

/// <summary>
/// One step: Target names the control to highlight; a null CompletionKey is never gated; a null
/// Destination stays on the tour's page.
/// </summary>
public sealed record GuidedTourStep
{
    public GuidedTourStep(string id, string title, string body, string target, string? completionKey, string? destination = null)
    {
        Id = id;
        Title = title;
        Body = body;
        Target = target;
        CompletionKey = completionKey;
        Destination = destination;
    }

    public string Id { get; }
    public string Title { get; }
    public string Body { get; }
    public string Target { get; }
    public string? CompletionKey { get; }
    public string? Destination { get; }
}
