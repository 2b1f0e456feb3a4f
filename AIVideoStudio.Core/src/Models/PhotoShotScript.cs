namespace AIVideoStudio.Core.Models;

/// <summary>A shot script the user picks; values follow PhotoShotScripts.All in order (stored as its index).</summary>
public enum PhotoShotScript
{
    Frontal,
    FrontThreeQuarter,
    ThreeQuarter,
    MultiAngle,
    Editorial,
}
