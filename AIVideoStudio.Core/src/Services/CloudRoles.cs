/*
 * Role strings carried in cloud tokens; owner and admin, compared case-sensitively, count as
 * administrative.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>后台角色。角色是<b>证据型</b>：每次进后台都到网关现取，不缓存——见守卫规约。</summary>
public static class CloudRoles
{
    public const string Owner = "owner";
    public const string Admin = "admin";
    public const string User = "user";
    public const string Vip = "vip";

    /// <summary>
    /// Null, vip, user or any differently cased value returns false.
    /// </summary>
    public static bool IsAdmin(string role) =>
        string.Equals(role, Admin, StringComparison.Ordinal)
        || string.Equals(role, Owner, StringComparison.Ordinal);
}
