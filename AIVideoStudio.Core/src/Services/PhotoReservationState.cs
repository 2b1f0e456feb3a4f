namespace AIVideoStudio.Core.Services;

/// <summary>Outcome of reading a fulfilled IntentPhoto5 reservation's claim
/// from the cloud, which only the current holder may ask for, so the client
/// and secret stay server issued rather than living in `usage_log`.</summary>
public enum PhotoReservationState
{
    /// <summary>
    /// Unknown is the default value and must not be treated as Ready or Released.
    /// </summary>
    Unknown,

    /// <summary>Client and secret issued and the row is still active.</summary>
    Ready,

    /// <summary>A terminal outcome released the stored secret. The task may
    /// have completed in DashScope, so it must stay recoverable rather than
    /// be reported as releasable.</summary>
    Released
}
