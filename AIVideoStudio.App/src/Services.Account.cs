using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App;

/// <summary>
/// The hub's sign-in, registration and free trial. The cloud decides every identity, balance and
/// role; the hub only saves the token it answers with, through the settings' secret protector.
/// </summary>
public static partial class Services
{
    private static CloudAccountClient AccountClient() => new(HttpClient, Logger.Write);

    /// <summary>
    /// Signs in with email and password. <paramref name="handoff"/> receives the progress lines
    /// for the panel that asked.
    /// </summary>
    public static async Task<AuthResult> LoginAsync(Action<string>? handoff, string email, string password)
    {
        var login = email.Trim();
        // Sign-in only checks that both fields are filled; length and format rules apply to
        // registration alone.
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(password))
            return new AuthResult(false, "请填写邮箱和密码。");
        try
        {
            handoff?.Invoke("正在登录…");
            var result = await AccountClient().LoginAsync(Settings.CloudBaseUrl, login, password);
            var settings = CloneCurrentSettings();
            // Sign-in uses the sub-account identity only when the result is a sub-account and
            // carries its details.
            if (result.Kind == CloudPrincipalKind.Subaccount && result.Subaccount is { } sub)
                CloudIdentity.ApplySubaccount(settings, result.Token, result.Account?.Email, sub.Id, sub.Name, result.Token, sub.Email);
            else
                CloudIdentity.ApplyMainAccount(settings, result.Token, result.Account?.Email);
            settings.CloudMainAccountId = result.Account?.Id;
            SaveSettings(settings);
            return new AuthResult(true, result.Kind == CloudPrincipalKind.Subaccount && result.Subaccount is { } signedSub
                ? $"已以子账号「{signedSub.Name}」登录。"
                : $"已以主账号 {result.Account?.Email} 登录。");
        }
        catch (Exception ex)
        {
            Logger.Write("登录失败：" + ex.Message);
            return new AuthResult(false, "登录失败：" + ex.Message);
        }
    }

    /// <summary>Registers a main account with the invite code an administrator gave out, and signs it in.</summary>
    public static async Task<AuthResult> RegisterAsync(AuthRegistrationRequest request)
    {
        var login = request.Email.Trim();
        // This is only a shape check: one '@' that is neither first nor last passes.
        if (!login.Contains('@') || login.StartsWith('@') || login.EndsWith('@')) return new AuthResult(false, "邮箱格式不正确。");
        if (request.Password.Length < 8) return new AuthResult(false, "密码至少需要 8 位。");
        if (string.IsNullOrWhiteSpace(request.InviteCode)) return new AuthResult(false, "请填写管理员提供的邀请码。");
        try
        {
            var result = await AccountClient().RegisterAsync(Settings.CloudBaseUrl, login, request.Password,
                request.InviteCode.Trim(), request.Name?.Trim() ?? "");
            var settings = CloneCurrentSettings();
            // A new registration always becomes the main account.
            CloudIdentity.ApplyMainAccount(settings, result.Token, result.Account?.Email);
            settings.CloudMainAccountId = result.Account?.Id;
            SaveSettings(settings);
            return new AuthResult(true, $"注册成功，已以主账号 {result.Account?.Email} 登录。初始余额 0 元，充值后即可生成。");
        }
        catch (Exception ex)
        {
            Logger.Write("注册失败：" + ex.Message);
            return new AuthResult(false, "注册失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Asks the cloud for a free-trial account and signs it in. What the trial grants is the
    /// cloud's answer alone; the hub only saves the identity it returns.
    /// </summary>
    public static async Task<AuthResult> ProvisionFreeTrialAsync()
    {
        try
        {
            var result = await AccountClient().ProvisionFreeTrialAsync(Settings.CloudBaseUrl);
            var settings = CloneCurrentSettings();
            CloudIdentity.ApplyMainAccount(settings, result.Token, result.Account?.Email);
            settings.CloudMainAccountId = result.Account?.Id;
            SaveSettings(settings);
            return new AuthResult(true, $"已以试用账号 {result.Account?.Email} 登录。");
        }
        catch (Exception ex)
        {
            Logger.Write("开通试用失败：" + ex.Message);
            return new AuthResult(false, "开通试用失败：" + ex.Message);
        }
    }
}
