namespace AIVideoStudio.Core.Services;

/// <summary>How the photo should appear. The displayed portrait should
/// feel like one of these, rather than a freshly rendered dataset image.</summary>
public enum CaptureLook
{
    /// <summary>Professional camera, clean even light. The default —
    /// flattering, polished, and credible as a selected model portrait.</summary>
    CameraStudio,

    /// <summary>Fashion / brand campaign. Higher-end and more distinctive
    /// than commercial studio, while keeping natural skin and real lighting.</summary>
    CameraEditorial,

    /// <summary>
    /// Unlike its neighbours this look has no documented intent.
    /// </summary>
    CameraFilm,

    /// <summary>Front-camera mobile portrait with natural lighting.</summary>
    PhoneSelfie,

    /// <summary>Short-video creator amateur portrait with realistic lighting.</summary>
    PhoneInfluencer,

    /// <summary>Candid amateur phone snapshot under ordinary room light.</summary>
    PhoneSnapshot
}
