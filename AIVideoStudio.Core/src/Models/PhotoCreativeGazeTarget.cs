namespace AIVideoStudio.Core.Models;

/// <summary>Where the model looks in a creative shot.</summary>
public enum PhotoCreativeGazeTarget
{
    Unspecified,
    Camera,
    Direct,
    OffCamera,
    SceneElement,
}
