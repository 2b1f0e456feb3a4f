namespace AIVideoStudio.Mac.Updates;

/// <summary>Prevents a deferred notification from replacing the app after a new task starts.</summary>
internal sealed class MacUpdateSafety
{
    /// <summary>
    /// Set when the native side reports an install is ready; a final install then needs explicit
    /// confirmation while idle.
    /// </summary>
    private bool confirmationRequired;

    public bool MayInstall(bool busy) => !busy && !confirmationRequired;
    public void Postpone() => confirmationRequired = true;
    public void Cancel() => confirmationRequired = false;

    public bool ConfirmResume(bool busy)
    {
        // A busy state leaves the confirmation flag set, so installing stays blocked.
        if (busy) return false;
        confirmationRequired = false;
        return true;
    }
}
