namespace AIVideoStudio.Core.Models;

/// <summary>State of a style look's plan section.</summary>
public enum StyleLookPlanState
{
    Disabled,
    Missing,
    Invalid,
    Ready,
}
