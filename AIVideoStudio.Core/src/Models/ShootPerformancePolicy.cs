/*
 * Holds a shoot's performance settings: mood, default expression and gaze, allowed variation,
 * consistency flags and rules.
 */
namespace AIVideoStudio.Core.Models;

public sealed record ShootPerformancePolicy(
    bool Enabled,
    string Mood,
    string DefaultExpression,
    string DefaultGaze,
    ShootExpressionVariation AllowedVariation,
    string Source,
    bool IdentityStable,
    bool GroomingConsistent,
    IReadOnlyList<string> Rules);
