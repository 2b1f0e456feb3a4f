/*
 * Pins a group-style action to the login identity and cancellation token captured when the pane
 * opened, refusing to act once that token is cancelled or the caller reports a different identity.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>Prevents a stale group-style pane from acting in a different login context.</summary>
public sealed class GroupStyleActionGuard
{
    private readonly string _identity;
    private readonly CancellationToken _token;

    public GroupStyleActionGuard(string originalIdentity, CancellationToken originalToken)
    {
        _identity = originalIdentity;
        _token = originalToken;
    }

    public void Check(string currentIdentity)
    {
        // Cancellation is checked before identity, so a cancelled pane reports cancellation even
        // if the identity also changed.
        _token.ThrowIfCancellationRequested();
        if (!string.Equals(_identity, currentIdentity, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("登录身份已变化，请关闭原分组操作并刷新。");
        }
    }

    public Task<T> DispatchAsync<T>(
        string currentIdentity,
        Func<CancellationToken, Task<T>> dispatch)
    {
        Check(currentIdentity);
        // The captured token is passed on, so cancelling the original context also reaches the
        // dispatched work.
        return dispatch(_token);
    }
}
