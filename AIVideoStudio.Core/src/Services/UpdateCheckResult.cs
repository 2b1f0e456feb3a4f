namespace AIVideoStudio.Core.Services;

/// <summary>客户端自动更新检查的结果。</summary>
/// <param name="Succeeded">控制面是否有正式响应（有更新或已是最新）。</param>
/// <param name="Release">有更新时返回的发行版；已是最新时为 null。</param>
/// <param name="Message">状态说明（失败原因等），便于界面展示。</param>
public sealed record UpdateCheckResult(bool Succeeded, ClientRelease? Release, string Message)
{
    /// <summary>是否存在可用更新。</summary>
    public bool HasUpdate => Release is not null;
}
