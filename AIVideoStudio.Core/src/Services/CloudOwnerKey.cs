/*
 * Compares owner keys by their account part, the text after the last '|', trimmed. Keys that
 * differ only before the pipe match, empty accounts never match, and a blank key matches any
 * owner.
 */
using System;

namespace AIVideoStudio.Core.Services;

public static class CloudOwnerKey
{
    public static string Account(string? key)
    {
        var trimmed = (key ?? string.Empty).Trim();
        var pipe = trimmed.LastIndexOf('|');
        // For example " a|b | u1 " gives "u1"; a key with no pipe yields the whole trimmed key.
        return (pipe >= 0 ? trimmed[(pipe + 1)..] : trimmed).Trim();
    }

    public static bool Same(string? left, string? right)
    {
        var leftAccount = Account(left);
        var rightAccount = Account(right);
        return leftAccount.Length > 0
            && rightAccount.Length > 0
            && string.Equals(leftAccount, rightAccount, StringComparison.Ordinal);
    }

    public static bool MatchesOrLegacy(string? key, string owner)
    {
        return string.IsNullOrWhiteSpace(key) || Same(key, owner);
    }
}
