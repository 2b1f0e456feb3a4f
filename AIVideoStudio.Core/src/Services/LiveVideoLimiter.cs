namespace AIVideoStudio.Core.Services;

/// <summary>
/// 全进程共用的 LIVE 闸门：每条 LIVE 在提交云端流水线前领一个名额，做完（成功、失败或取消）就放。
/// 名额按条领，一条多图 LIVE 任务不会把整段并发上限占住，别的视频任务照常排得进来。
/// </summary>
public static class LiveVideoLimiter
{
    /// <summary>同时在云端跑的 LIVE 条数。</summary>
    public const int Slots = 2;

    private static readonly SemaphoreSlim Gate = new(Slots, Slots);

    /// <summary>
    /// 等到一个名额。<paramref name="audioPrompt"/> / <paramref name="motionPrompt"/> 是这条 LIVE
    /// 的声音与动作提示词（可为空）；所有 LIVE 共用同一个闸门，提示词不改变排队顺序。
    /// 每次成功等到都必须配一次 <see cref="Release"/>。
    /// </summary>
    public static Task WaitAsync(string? audioPrompt, string? motionPrompt, CancellationToken cancellationToken) =>
        Gate.WaitAsync(cancellationToken);

    /// <summary>放回一个名额。</summary>
    public static void Release() => Gate.Release();
}
