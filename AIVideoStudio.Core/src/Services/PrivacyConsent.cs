/*
 * Records when the user accepted the first-launch privacy consent and reads that time back; the
 * constants supply the policy links and the consent text.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 首次启动的隐私/安全同意：首启明示收集与使用，
/// 并链接隐私政策、用户协议与权限说明。
/// </summary>
public static class PrivacyConsent
{
    public const string PrivacyPolicyUrl = "https://www.app-site.example/privacy.html";
    public const string TermsUrl = "https://www.app-site.example/terms.html";
    public const string PermissionsUrl = "https://www.app-site.example/permissions.html";

    public const string Summary =
        "为了给你出片，我们需要处理这些信息：账号邮箱与密码（登录）、你选择的素材（模特图/形象图/产品图/参考视频）、生成结果、充值订单。素材会上传到我们的服务器并转交生成模型服务用于出图出片；我们不做广告、不做用户画像，也不把你的素材给别人做别的事。\n\n同意后才会开始联网与申请通知权限；在此之前 App 不收集任何信息。你可以随时在「账号」页查看政策、注销账号。";

    public static void Accept(AppSettings settings, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Stored in UTC using the round-trip "O" format, which AcceptedAt parses back with its
        // offset.
        settings.PrivacyAcceptedAt = now.ToUniversalTime().ToString("O");
    }

    /// <summary>
    /// A null or unparseable stored value gives null, which callers can treat as consent not yet
    /// given.
    /// </summary>
    public static DateTimeOffset? AcceptedAt(AppSettings settings) =>
        DateTimeOffset.TryParse(settings.PrivacyAcceptedAt, out var at) ? at : null;
}
