/*
 * Reads the middle, base64url-encoded JSON segment of a three-part dotted token into a
 * CloudTokenClaim, with no signature check. CloudAdmin passes a token chosen from AppSettings to
 * that reader and turns kind, role and canDownload into feature gates; an unreadable token yields
 * null and therefore false.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 令牌载荷（中段）的读取器：只读 kind / role / canDownload / sub，<b>不校验签名</b>。
/// 它只决定「要不要显示管理入口」——伪造它顶多看见空壳，云端的 401 还在原处。
/// </summary>
public sealed record CloudTokenClaim(string Kind, string Role, bool? CanDownload, string Subject = "");

/// <summary>解令牌载荷。</summary>
public static class CloudTokenClaims
{
    public static CloudTokenClaim? Read(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        // Exactly three dot-separated segments are required; a token with two or four parts
        // returns null before any decoding.
        var parts = token.Split('.');
        if (parts.Length != 3) return null;
        var raw = DecodeBase64Url(parts[1]);
        if (raw is null) return null;

        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // Missing or non-string kind and role become empty strings, while sub keeps its raw
            // JSON text for any value kind, so a numeric 42 becomes "42".
            return new CloudTokenClaim(
                StringField(doc.RootElement, "kind"),
                StringField(doc.RootElement, "role"),
                BoolField(doc.RootElement, "canDownload"),
                doc.RootElement.TryGetProperty("sub", out var sub) ? sub.ToString() : string.Empty);
        }
        catch (JsonException) { return null; }
    }

    private static string StringField(JsonElement root, string name)
        => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Null when the field is absent or not a JSON boolean, so the string "true" counts as missing.
    /// </summary>
    private static bool? BoolField(JsonElement root, string name)
        => root.TryGetProperty(name, out var v)
           && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : null;

    private static byte[]? DecodeBase64Url(string text)
    {
        if (text.Length == 0) return null;
        var s = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding base64url strips: a length of 6 (6 % 4 = 2) gets "==", 7 gets "=",
        // and a remainder of 1 can never be valid base64, so it returns null.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
            case 1: return null;
        }

        try { return Convert.FromBase64String(s); }
        catch (FormatException) { return null; }
    }
}

/// <summary>
/// 默认拒绝。记录来自本机设置文件，改记录只能造出假的页面——云端每次 401。
/// </summary>
public static class CloudAdmin
{
    public static bool CanUsePrintCenter(Models.AppSettings settings)
    {
        if (!CloudIdentity.IsSignedIn(settings)) return false;
        var claim = CloudTokenClaims.Read(CloudIdentity.IsUsingMainAccount(settings)
            ? settings.CloudAccountToken : settings.CloudSubaccountToken);
        // An unreadable token or any kind other than account or subaccount denies access; vip and
        // the two admin roles grant it.
        if (claim is null or { Kind: not ("account" or "subaccount") }) return false;
        return claim.Role == CloudRoles.Vip || CloudRoles.IsAdmin(claim.Role);
    }

    /// <summary>仅主账号、kind 为 account 且 role 为 owner 时成立。</summary>
    public static bool IsSignedInAsOwner(Models.AppSettings settings)
    {
        if (!CloudIdentity.IsUsingMainAccount(settings)) return false;
        var claim = CloudTokenClaims.Read(PickToken(settings));
        return claim is not null && claim.Kind == "account" && claim.Role == CloudRoles.Owner;
    }

    /// <summary>kind 为 account 且 role 为 admin 或 owner 时成立；子账号一律不成立。</summary>
    public static bool IsSignedInAsAdmin(Models.AppSettings settings)
    {
        if (!CloudIdentity.IsUsingMainAccount(settings)) return false;
        var claim = CloudTokenClaims.Read(PickToken(settings));
        return claim is not null && claim.Kind == "account" && CloudRoles.IsAdmin(claim.Role);
    }

    /// <summary>
    /// 以 canDownload 为准；令牌未带该字段时，回退为「admin 或 owner 才开」。
    /// </summary>
    public static bool CanUseVideoDownload(Models.AppSettings settings)
    {
        var claim = CloudTokenClaims.Read(PickToken(settings));
        if (claim is null) return false;
        // An explicit canDownload, true or false, overrides the role, so an admin token carrying
        // canDownload false yields false.
        return claim.CanDownload ?? CloudRoles.IsAdmin(claim.Role);
    }

    /// <summary>用公共风格的隐藏素材拍出的结果：素材不对本机开放，不能在本机补生成缺失的图片。</summary>
    public const string RestrictedShootNotice = "这个拍摄使用了公共风格的隐藏素材，不能在本机补生成缺失的图片。";

    public static bool IsRestrictedShootResult(Models.ClientShootJobSpec shoot) => shoot.HidePrivateStyleInputs;

    /// <summary>
    /// The account token wins whenever it is non-blank; otherwise the subaccount token is used, and
    /// if that is empty too, Read returns null.
    /// </summary>
    private static string PickToken(Models.AppSettings settings)
        => string.IsNullOrWhiteSpace(settings.CloudAccountToken)
            ? settings.CloudSubaccountToken : settings.CloudAccountToken;
}
