namespace AIVideoStudio.App;

/// <summary>
/// What the prompt analyses of one batch cost: cents charged, cents refunded for failed attempts
/// and how many voids the cloud did not confirm. Analyses may run side by side, so every count
/// is updated atomically.
/// </summary>
public sealed class PromptCostLedger
{
    private int _chargedCent;
    private int _refundedCent;
    private int _failedVoids;

    public int ChargedCent => Volatile.Read(ref _chargedCent);

    public int RefundedCent => Volatile.Read(ref _refundedCent);

    public int FailedVoids => Volatile.Read(ref _failedVoids);

    public void Charge(int cent) => Interlocked.Add(ref _chargedCent, cent);

    public void Refund(int cent) => Interlocked.Add(ref _refundedCent, cent);

    public void NoteFailedVoid() => Interlocked.Increment(ref _failedVoids);
}
