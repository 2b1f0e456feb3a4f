namespace AIVideoStudio.Core.Services;

/// <summary>
/// One reference photo's shoot recipe: shot, pose, light, camera, scene
/// and color, keyed by the photo id.
/// </summary>
public sealed record StyleOverviewRecipe(
    string PhotoId,
    string Shot,
    string Pose,
    string Light,
    string Camera,
    string Scene,
    string Color);
