namespace AIVideoStudio.Core.Services;

/// <summary>
/// No check enforces Min &lt;= Max.
/// </summary>
public sealed record BodyProfileRange(double Min, double Max);

/// <summary>
/// One body-profile field with explicit provenance. Value is a structural proportion in
/// the body-centric (shoulder-width head units) measurement spine; Confidence is a
/// calibration-backed probability (0..1) that the true value lies inside ImageValue ± ε,
/// or — for a PRIOR-dominated field — that it lies within PriorRange.
/// </summary>
public sealed record BodyProfileField(
    double? Value,
    BodyProfileSource Source,
    double Confidence,
    double? ImageValue = null,
    double? PriorValue = null,
    BodyProfileRange? PriorRange = null,
    string? Notes = null)
{
    /// <summary>
    /// True only for a resolved Value; ImageValue or PriorValue alone do not count.
    /// </summary>
    public bool HasValue => Value is not null;
}
