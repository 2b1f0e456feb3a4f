namespace AIVideoStudio.Core.Models;

/// <summary>
/// 镜头共演校验结果
/// </summary>
public sealed record ShootValidation(
    bool CanRender,
    bool TargetVisibleRequired,
    bool SilhouetteCompleteRequired,
    bool IdentityGroomingRequired,
    bool NoAdditionalUpperBody,
    bool SameGroomingInBatch,
    IReadOnlyList<string> Failures,
    IReadOnlyList<string> Warnings);
