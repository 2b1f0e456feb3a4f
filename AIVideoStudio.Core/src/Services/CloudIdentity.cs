/*
 * Keeps the signed-in cloud identity in AppSettings as plain fields and derives display and state
 * answers from them. Signed-in means the subaccount token is not blank; main-account use
 * additionally needs a null subaccount id. The apply methods write a complete identity at once so
 * these two checks stay consistent, Clear removes tokens while keeping the last login email, and
 * the display helpers pick between main and subaccount fields by the same rule.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 本机保存的云端身份：主账号或子账号。登录后 CloudSubaccountToken 总是当前身份的令牌
/// （主账号登录时与 CloudAccountToken 相同）；CloudSubaccountId 为空即主账号。
/// 这里只读写设置，不做任何授权判断——令牌的真伪由云端每次请求校验。
/// </summary>
public static class CloudIdentity
{
    /// <summary>
    /// Only the subaccount token is checked; the account token alone does not count as signed in.
    /// </summary>
    public static bool IsSignedIn(AppSettings settings) =>
        !string.IsNullOrWhiteSpace(settings.CloudSubaccountToken);

    /// <summary>当前身份（主账号或子账号）的令牌，云端按它识别调用者。</summary>
    public static string? UserApiKey(AppSettings settings) => settings.CloudSubaccountToken;

    public static bool IsUsingMainAccount(AppSettings settings) =>
        IsSignedIn(settings) && settings.CloudSubaccountId is null;

    /// <summary>
    /// Sets both tokens to the same value and clears every subaccount field, so IsUsingMainAccount
    /// becomes true.
    /// </summary>
    public static void ApplyMainAccount(AppSettings settings, string token, string? email)
    {
        settings.CloudAccountToken = token;
        settings.CloudSubaccountToken = token;
        settings.CloudAccountEmail = email;
        settings.LastLoginEmail = email;
        settings.CloudSubaccountId = null;
        settings.CloudSubaccountName = null;
        settings.CloudSubaccountEmail = null;
    }

    /// <summary>
    /// The main account token is stored too, even though requests go out with the subaccount token.
    /// </summary>
    public static void ApplySubaccount(AppSettings settings, string accountToken, string? accountEmail,
        int subaccountId, string? subaccountName, string subaccountToken, string? subaccountEmail)
    {
        settings.CloudAccountToken = accountToken;
        settings.CloudAccountEmail = accountEmail;
        settings.CloudSubaccountId = subaccountId;
        settings.CloudSubaccountName = subaccountName;
        settings.CloudSubaccountToken = subaccountToken;
        settings.CloudSubaccountEmail = subaccountEmail;
        // The remembered login email prefers the subaccount's email and falls back to the main
        // account's when it is blank.
        settings.LastLoginEmail = string.IsNullOrWhiteSpace(subaccountEmail) ? accountEmail : subaccountEmail;
    }

    /// <summary>退出登录：清掉令牌与子账号信息，保留上次登录邮箱用于预填。</summary>
    public static void Clear(AppSettings settings)
    {
        // The protected token copies and the main account id are cleared as well; LastLoginEmail
        // is left untouched.
        settings.CloudAccountToken = null;
        settings.ProtectedCloudAccountToken = null;
        settings.CloudSubaccountToken = null;
        settings.ProtectedCloudSubaccountToken = null;
        settings.CloudAccountEmail = null;
        settings.CloudSubaccountId = null;
        settings.CloudSubaccountName = null;
        settings.CloudSubaccountEmail = null;
        settings.CloudMainAccountId = null;
    }

    /// <summary>
    /// The first non-null of last login, subaccount email and account email is used, else "".
    /// </summary>
    public static string LoginEmailPrefill(AppSettings settings) =>
        settings.LastLoginEmail ?? settings.CloudSubaccountEmail ?? settings.CloudAccountEmail ?? string.Empty;

    public static string SignedInEmail(AppSettings settings) =>
        (IsUsingMainAccount(settings) ? settings.CloudAccountEmail : settings.CloudSubaccountEmail) ?? string.Empty;

    public static string SignedInDisplay(AppSettings settings)
    {
        // Subaccounts show their name when it is not blank, otherwise their email.
        if (!IsSignedIn(settings)) return "未登录";
        if (IsUsingMainAccount(settings)) return settings.CloudAccountEmail ?? string.Empty;
        return string.IsNullOrWhiteSpace(settings.CloudSubaccountName)
            ? settings.CloudSubaccountEmail ?? string.Empty
            : settings.CloudSubaccountName!;
    }
}
