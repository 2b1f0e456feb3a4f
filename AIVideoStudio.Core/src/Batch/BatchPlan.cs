namespace AIVideoStudio.Core.Batch;

/// <summary>A validated, runnable batch returned by <see cref="BatchExpander"/>.</summary>
public sealed record BatchPlan(
    IReadOnlyList<BatchItem> Items,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Notes)
{
    public int Total => Items.Count;

    /// <summary>True only when no validation error fired and at least one item exists.</summary>
    public bool IsRunnable => Errors.Count == 0 && Items.Count > 0;

    /// <summary>
    /// Builds a plan with no items and no notes; with no errors passed, it is still not runnable.
    /// </summary>
    public static BatchPlan Fail(params string[] errors) => new([], errors, []);
}
