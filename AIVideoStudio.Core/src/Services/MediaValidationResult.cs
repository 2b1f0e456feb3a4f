namespace AIVideoStudio.Core.Services;

/// <summary>
/// The outcome of <see cref="MediaProbe.ValidateAgainstLimits"/>: blocking problems make the file
/// unusable, advisories are shown but let it through. The texts join the lines one per row, empty
/// when there are none.
/// </summary>
public sealed record MediaValidationResult(
    bool IsValid,
    IReadOnlyList<string> Blocking,
    IReadOnlyList<string> Advisories)
{
    public string ErrorText => string.Join(Environment.NewLine, Blocking);

    public string WarningText => string.Join(Environment.NewLine, Advisories);
}
