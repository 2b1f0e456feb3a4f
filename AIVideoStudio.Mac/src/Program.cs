/*
 * Starts the macOS desktop app: Main runs a preparation step that may end the process early with
 * an exit code or return two open file streams, then runs the Avalonia lifetime and disposes those
 * streams afterwards. MacApplication applies a dark Fluent theme plus an app stylesheet, then
 * shows a loading window whose Opened event starts initialization. Initialization checks the
 * keychain key for protected settings, configures shared services off the UI thread and swaps in
 * the main window. On failure it offers a retry and, only for a lost keychain key, a reset that
 * first moves the settings file aside.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Markup.Xaml.Styling;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;

namespace AIVideoStudio.Mac;

static class Program
{
    /// <summary>
    /// Prepare opens these streams, and Main keeps them open for the whole run, releasing them only
    /// after the desktop lifetime returns.
    /// </summary>
    static FileStream? bootstrapSessionLease;
    static FileStream? instanceLock;

    [STAThread]
    public static int Main(string[] args)
    {
        var startupPrepared = MacStartupPreparation.Prepare(out bootstrapSessionLease, out instanceLock);
        // A non-null result from Prepare means startup must stop, and that value becomes the
        // process exit code without any UI starting.
        if (startupPrepared is int startupCode) return startupCode;
        try
        {
            return AppBuilder.Configure<MacApplication>()
                .UsePlatformDetect()
                .LogToTrace()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // The nested finally still disposes the session lease even if disposing the instance
            // lock throws.
            try
            {
                instanceLock?.Dispose();
            }
            finally
            {
                bootstrapSessionLease?.Dispose();
            }
        }
    }
}

public sealed class MacApplication : Application
{
    public override void Initialize()
    {
        Name = "冒泡AI";
        RequestedThemeVariant = ThemeVariant.Dark;

        // Only the dark palette gets the custom accent, which matches the dark variant requested
        // above.
        var theme = new FluentTheme();
        theme.Palettes[ThemeVariant.Dark] = new ColorPaletteResources
        {
            Accent = Color.Parse("#9F8EF6")
        };
        Styles.Add(theme);
        Styles.Add(new StyleInclude(new Uri("avares://AIVideoStudio.Mac/"))
        {
            Source = new Uri("avares://AIVideoStudio.Mac/Styles.axaml")
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var message = new TextBlock
            {
                Text = "正在打开冒泡AI…\n如 macOS 请求访问钥匙串，请在系统提示中确认。",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.White
            };
            var retry = new Button { Content = "重试", IsVisible = false };
            var reset = new Button { Content = "重建登录状态并继续", IsVisible = false };
            var initialization = new StackPanel
            {
                Margin = new Thickness(28),
                Spacing = 18,
                Children = { message, retry, reset }
            };
            var loading = new Window
            {
                Title = "冒泡AI",
                Width = 500,
                Height = 240,
                Background = Brush.Parse("#14171B"),
                Content = initialization
            };
            desktop.MainWindow = loading;
            retry.Click += async (_, _) => await InitializeAsync();
            // Reset never deletes settings: it renames the file to a backup named with the local
            // time and the first 8 hex characters of a new GUID, so two resets in the same second
            // still get distinct names. If the move fails, the file stays where it was and
            // initialization is not retried.
            reset.Click += async (_, _) =>
            {
                try
                {
                    if (File.Exists(AppPaths.SettingsFile))
                    {
                        // Preserve everything exactly as is; never overwrite the only copy of
                        // the user's account/model configuration.
                        var backup = AppPaths.SettingsFile + ".lost-key-" +
                            DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" +
                            Guid.NewGuid().ToString("N")[..8] + ".bak";
                        File.Move(AppPaths.SettingsFile, backup);
                    }
                }
                catch (Exception ex)
                {
                    message.Text = "无法备份原设置，未做任何修改：\n" + ex.Message;
                    return;
                }
                await InitializeAsync();
            };
            loading.Opened += async (_, _) => await InitializeAsync();
            async Task InitializeAsync()
            {
                // Both buttons are hidden at the start of every attempt, so they only ever reflect
                // the latest failure.
                retry.IsVisible = false;
                reset.IsVisible = false;
                try
                {
                    var keyProtector = new MacKeychainSecretProtector("cn.dalvilix.aivideo.mac.settings");
                    // A settings file containing the "mac1:" marker holds values protected with
                    // the keychain master key. If that key is missing, initialization stops here
                    // rather than continuing and risking replacement of the settings.
                    if (File.Exists(AppPaths.SettingsFile) &&
                        File.ReadAllText(AppPaths.SettingsFile).Contains("mac1:", StringComparison.Ordinal))
                    {
                        if (!keyProtector.MasterKeyExists())
                            throw new MacKeychainKeyLostException(
                                "登录钥匙串中的主密钥已丢失。为避免覆盖原设置，" +
                                "客户端没有自动重建；可先备份设置后点“重建登录状态并继续”，再重新登录。");
                        keyProtector.EnsureAvailable();
                    }
                    SettingsStore.Protector = keyProtector;
                    // Service setup, crash diagnostics, the media runtime and the User-Agent
                    // header all run on a thread-pool thread, which keeps the loading window
                    // responsive.
                    await Task.Run(() =>
                    {
                        App.Services.Configure(new MacVideoFrames(), new MacFaceLocator());
                        CrashDiagnostics.Install(App.Services.Logger.Write);
                        MacMediaRuntime.Initialize();
                        App.Services.HttpClient.DefaultRequestHeaders.UserAgent.Clear();
                        App.Services.HttpClient.DefaultRequestHeaders.UserAgent.ParseAdd(
                            "AIVIDEO/" + UpdateService.CurrentVersion + " (macOS; Avalonia)");
                    });
                    // If the loading window was closed while setup was running, the main window is
                    // not opened.
                    if (!loading.IsVisible) return;
                    // The main window becomes MainWindow and is shown before the loading window
                    // closes, so a window stays open throughout the switch.
                    var window = new MainWindow();
                    desktop.MainWindow = window;
                    window.Show();
                    loading.Close();
                    window.StartOrdinaryStartup();
                }
                catch (Exception ex)
                {
                    var keyLoss = ex is MacKeychainKeyLostException;
                    message.Text = keyLoss
                        ? "无法读取已保存的登录状态。\n" + ex.Message
                        : "暂时无法打开客户端。原有设置未被替换。\n" + ex.Message;
                    retry.IsVisible = true;
                    // The reset button appears only for a lost keychain key; any other failure
                    // offers just a retry.
                    reset.IsVisible = keyLoss;
                }
            }
        }
        base.OnFrameworkInitializationCompleted();
    }
}
