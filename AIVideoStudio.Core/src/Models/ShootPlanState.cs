namespace AIVideoStudio.Core.Models;

/// <summary>State of a shoot contract's look-plan section.</summary>
public enum ShootPlanState
{
    Disabled,
    Missing,
    Ready,
}
