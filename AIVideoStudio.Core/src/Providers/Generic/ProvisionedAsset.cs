/*
 * Holds the outcome of preparing one asset: a URL or file id, whether the backup route was used,
 * and the local source path.
 */
namespace AIVideoStudio.Core.Providers.Generic;

/// <summary>
/// 素材准备阶段的产物。
/// </summary>
public sealed record ProvisionedAsset(string? Url, string? FileId)
{
    /// <summary>本次准备实际走了兜底通道（上传失败时）。</summary>
    public bool UsedBackup { get; init; }

    /// <summary>来源是本机文件时的原路径，供日志与调试。</summary>
    public string? LocalPath { get; init; }

    public override string ToString() => Url ?? FileId ?? "(空)";
}
