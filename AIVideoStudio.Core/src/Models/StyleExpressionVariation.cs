namespace AIVideoStudio.Core.Models;

/// <summary>What may vary between a style look's shots: nothing, only the gaze, or only the expression.</summary>
public enum StyleExpressionVariation
{
    None,
    Gaze,
    Expression,
}
