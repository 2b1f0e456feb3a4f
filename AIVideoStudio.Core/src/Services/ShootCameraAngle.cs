namespace AIVideoStudio.Core.Services;

/// <summary>
/// A requested camera position for one shot. Orbit is the lower-case key of the side the camera
/// sees ("front", "three_quarter_left", "side_right", ...), matched by prefix; Prompt is the
/// English camera-position sentence the prompt renderer writes as is.
/// </summary>
public sealed record ShootCameraAngle(string Orbit, string Prompt);
