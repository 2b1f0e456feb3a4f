namespace AIVideoStudio.Core.Models;

/// <summary>What may vary between a shoot's shots: nothing, only the gaze, or only the expression.</summary>
public enum ShootExpressionVariation
{
    None,
    Gaze,
    Expression,
}
