/*
 * Immutable record of an account's id, email, display name, role and BalanceCent.
 */
namespace AIVideoStudio.Core.Services;

public sealed record CloudAccountInfo(int Id, string Email, string DisplayName, string Role, int BalanceCent);
