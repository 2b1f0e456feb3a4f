/*
 * Immutable record holding a cloud account's identity, role and enabled flags.
 */
namespace AIVideoStudio.Core.Services;

public sealed record CloudAccountAccess(
    int Id,
    string Email,
    string DisplayName,
    string Role,
    bool Enabled,
    bool Qianchuan);
