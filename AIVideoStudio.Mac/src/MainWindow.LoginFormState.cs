/*
 * Holds three nested helper classes that MainWindow wires to controls as event-handler targets: a
 * login and registration form, a media thumbnail that loads only while shown, and a subaccount
 * list panel. Each keeps the controls it updates plus a reference back to the window or dialog
 * state. Handlers use that reference to read input, call services or the view model, and
 * re-render. The login form validates input, calls the cloud account client, then saves the
 * identity into a settings copy. Subaccount handlers route reloads through LoadPageAsync.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using AIVideoStudio.Mac.Platform;
using AIVideoStudio.Core.Services;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Backs the login dialog. Submit branches on this instance's modeIsRegistration, while
    /// ToggleMode flips dialogState.registration and asks RenderLoginForm to redraw.
    /// </summary>
    private sealed class LoginFormState
    {
        public TextBox email;

        public Button submit;

        public Button switchMode;

        public TextBlock status;

        public bool modeIsRegistration;

        public TextBox password;

        public TextBox confirm;

        public CheckBox agreement;

        public TextBox invite;

        public MainWindow.LoginDialogState dialogState;

        internal void ToggleMode(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Keeps the typed email as a trimmed draft so it survives the redraw after switching
            // mode.
            dialogState.emailDraft = email.Text?.Trim() ?? "";
            dialogState.registration = !dialogState.registration;
            dialogState.RenderLoginForm();
        }

        internal async void Submit(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Disabling both buttons blocks a second submit or a mode switch while the request is
            // awaited; finally re-enables them on success and failure alike.
            submit.IsEnabled = false; switchMode.IsEnabled = false;
            status.Foreground = Avalonia.Media.Brush.Parse("#AAB1C3");
            status.Text = modeIsRegistration ? "正在创建账号…" : "正在登录…";
            try
            {
                var login = email.Text?.Trim() ?? ""; var pass = password.Text ?? "";
                CloudLoginResult result;
                if (modeIsRegistration)
                {
                    // Only checks that an @ exists and is not at either end, so "a@b" passes while
                    // "@b" and "a@" fail. Each validation throws, and the catch below shows the
                    // message in the status line.
                    if (!login.Contains('@') || login.StartsWith('@') || login.EndsWith('@')) throw new InvalidOperationException("邮箱格式不正确。");
                    if (pass.Length < 8) throw new InvalidOperationException("密码至少需要 8 位。");
                    if (pass != confirm.Text) throw new InvalidOperationException("两次输入的密码不一致。");
                    // A missing checkbox or an unchecked or indeterminate state all fail, because
                    // only IsChecked == true passes.
                    if (agreement?.IsChecked != true) throw new InvalidOperationException("请先阅读并勾选同意《用户协议》。");
                    if (string.IsNullOrWhiteSpace(invite.Text))
                        throw new InvalidOperationException("请填写管理员提供的邀请码。");
                    AIVideoStudio.App.Services.Logger.Write($"注册：{login} 已勾选同意《用户协议》v1.0");
                    result = await new CloudAccountClient(AIVideoStudio.App.Services.HttpClient, AIVideoStudio.App.Services.Logger.Write).RegisterAsync(AIVideoStudio.App.Services.Settings.CloudBaseUrl, login, pass, invite.Text.Trim(), "", CancellationToken.None);
                }
                else
                {
                    // Login mode only requires a non-blank email and a non-empty password and does
                    // no format checks.
                    if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(pass)) throw new InvalidOperationException("请填写邮箱和密码。");
                    result = await new CloudAccountClient(AIVideoStudio.App.Services.HttpClient, AIVideoStudio.App.Services.Logger.Write).LoginAsync(AIVideoStudio.App.Services.Settings.CloudBaseUrl, login, pass, CancellationToken.None);
                }
                // Identity is written into a clone of the current settings, which is then saved
                // whole. Registration always applies the main account. Login applies the
                // subaccount only when the kind is Subaccount and Subaccount data is present.
                var settings = AIVideoStudio.App.Services.CloneCurrentSettings();
                if (modeIsRegistration) CloudIdentity.ApplyMainAccount(settings, result.Token, result.Account.Email);
                else if (result.Kind == CloudPrincipalKind.Subaccount && result.Subaccount is { } sub) CloudIdentity.ApplySubaccount(settings, result.Token, result.Account.Email, sub.Id, sub.Name, result.Token, sub.Email);
                else CloudIdentity.ApplyMainAccount(settings, result.Token, result.Account.Email);
                settings.CloudMainAccountId = result.Account.Id;
                // The password boxes are cleared only after a successful save, so after a failure
                // they keep their text for a retry.
                AIVideoStudio.App.Services.SaveSettings(settings); password.Text = "";confirm.Text = "";
                await dialogState.window.vm!.RefreshAccountDetailsAsync();
                dialogState.window.vm!.Settings.Load();
                // A failed config check is only logged. Without this inner catch, the outer
                // handler would report an otherwise successful login as a failure.
                try { await dialogState.window.vm!.Settings.CheckAnalysisConfigCommand.ExecuteAsync(null); } catch (Exception ex) { AIVideoStudio.App.Services.Logger.Write("登录后的配置检查失败：" + ex.Message); }
                dialogState.window.vm!.StatusBar = modeIsRegistration ? $"注册成功，已以主账号 {result.Account.Email} 登录。初始余额 0 元，充值后即可生成。"
                    : result.Kind == CloudPrincipalKind.Subaccount && result.Subaccount is { } loginSub ? $"已以子账号「{loginSub.Name}」登录。" : $"已以主账号 {result.Account.Email} 登录。";
                // Navigation and closing come last, so any earlier exception leaves the dialog
                // open with the error shown.
                dialogState.window.Navigate("新建任务"); dialogState.dialog.Close();
            }
            catch (Exception ex) { status.Foreground = Avalonia.Media.Brush.Parse("#F18487"); status.Text = $"{(modeIsRegistration ? "注册失败：" : "登录失败：")}{ex.Message}"; }
            finally { submit.IsEnabled = true; switchMode.IsEnabled = true; }
        }
    }

    private sealed class MediaThumbnail
    {
        public string path;

        public bool video;

        public double width;

        public bool attached;

        public Bitmap? bitmap;

        public Image picture;

        public Border host;

        public MainWindow owner;

        internal async Task LoadAsync()
        {
            try
            {
                string imagePath = path;
                if (video)
                {
                    // Cache key is the SHA-256 hex of the path joined with its last-write ticks,
                    // so editing the video gives a new directory and a fresh extraction.
                    string text = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(path + System.IO.File.GetLastWriteTimeUtc(path).Ticks.ToString())));
                    string cacheDirectory = System.IO.Path.Combine(AppPaths.RootDirectory, "thumbnails", text);
                    imagePath = System.IO.Path.Combine(cacheDirectory, "frame-01.jpg");
                    // Extraction runs only when the cached frame is absent. If it yields no frame
                    // file, the next check returns without touching the picture.
                    if (!System.IO.File.Exists(imagePath))
                    {
                        await new MacVideoFrames().ExtractAsync(path, cacheDirectory, new Optional<double>(0.1), CancellationToken.None);
                    }
                }

                if (!System.IO.File.Exists(imagePath))
                {
                    return;
                }

                await using var fileStream = System.IO.File.OpenRead(imagePath);
                // Decodes at twice the layout width. For example, a width of 160 decodes to 320
                // pixels wide.
                Bitmap decoded = Bitmap.DecodeToWidth(fileStream, (int)(width * 2.0), BitmapInterpolationMode.HighQuality);
                // The control may have been detached during the awaits above. In that case the new
                // bitmap is disposed instead of being kept after OnDetached has already released
                // the old one.
                if (!attached)
                {
                    decoded.Dispose();
                    return;
                }

                // Re-attaching reloads, so any previous bitmap is released before the new one
                // replaces it.
                bitmap?.Dispose();
                bitmap = decoded;
                picture.Source = bitmap;
            }
            catch
            {
                // Any failure replaces the host's content with a text label chosen by whether the
                // file is a video.
                host.Child = MainWindow.Text(video ? "▶ 视频" : "预览不可用", 12.0, "#F2F3F5");
            }
        }

        /// <summary>
        /// Reloads on every attach because OnDetached discards the bitmap. LoadAsync catches its
        /// own exceptions, which matters in an async void handler.
        /// </summary>
        internal async void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            attached = true;
            await LoadAsync();
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            attached = false;
            // The Source is cleared before disposal so the Image never renders a disposed bitmap.
            picture.Source = null;
            bitmap?.Dispose();
            bitmap = null;
        }

        internal void OnTapped(object? sender, TappedEventArgs e)
        {
            if (video)
                Platform.MacShell.Open(path);
            else
                owner.OpenImagePreview(path, null, null, null);
            // Marking the tap handled stops it from reaching parent handlers.
            e.Handled = true;
        }
    }

    private sealed partial class SubaccountManagementState
    {
        public TextBlock introduction;

        public Grid header;

        public SubaccountManagementViewModel m;

        public MainWindow owner;

        /// <summary>
        /// When true, rows are built with ManagedAccountRow and InitializeAsync does not
        /// auto-select the first account.
        /// </summary>
        public bool @global;

        public ListBox accounts;

        public TextBox accountSearch;

        public TextBlock accountPaging;

        public Action<int> selectPanel;

        internal void OnSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // Compact only when both limits are undershot. For example, 1000×600 stays full
            // layout, while 1000×450 hides the introduction and tightens the header margin.
            var compact = e.NewSize.Width < 1050.0 && e.NewSize.Height < 500.0;
            introduction.IsVisible = !compact;
            header.Margin = new Thickness(0.0, 0.0, 0.0, compact ? 8.0 : 20.0);
        }

        internal async Task RefreshTasksAsync()
        {
            await m.RefreshGlobalTasksAsync();
            owner.RenderManagedDetail();
        }

        internal Task EditSelectedAsync()
        {
            return owner.EditAccount(m, true);
        }

        internal Control BuildRow(SubaccountRow? row, INameScope scope)
        {
            if (row is not null)
                return !@global ? MainWindow.SubaccountTableRow(row) : owner.ManagedAccountRow(row);
            // A null row still needs a control, so an empty Border stands in.
            return new Border();
        }

        internal async Task LoadPageAsync(int page = 1)
        {
            await m.LoadAsync(page);
            // After the await, the window may have switched to another management model. This
            // check keeps a stale result from overwriting the list selection or the detail pane.
            if (owner.management == m)
            {
                accounts.SelectedItem = m.Selected;
                owner.RenderManagedDetail();
            }
        }

        internal async Task SearchAsync()
        {
            m.Search = accountSearch.Text ?? "";
            await LoadPageAsync();
        }

        internal async void OnSearchKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                m.Search = accountSearch.Text ?? "";
                // Pressing Enter does the same as SearchAsync: store the text, then reload from
                // page 1.
                await LoadPageAsync();
            }
        }

        internal void OnModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Paging text and selection sync only when Busy turns false, and only if this model is
            // still the window's current one.
            if (e.PropertyName == "Busy" && !m.Busy && owner.management == m)
            {
                accountPaging.Text = m.AccountPaging;
                accounts.SelectedItem = m.Selected;
            }
        }

        internal async Task PreviousPageAsync()
        {
            // Clamped at 1, so on page 1 this reloads page 1.
            await LoadPageAsync(Math.Max(1, m.Page - 1));
        }

        internal async Task NextPageAsync()
        {
            // Does nothing when the model reports no further page.
            if (m.HasNext)
                await LoadPageAsync(m.Page + 1);
        }

        internal void ShowPermissions()
        {
            selectPanel(2);
        }

        internal void SetStateFilter(string x)
        {
            // Maps the two labels to model values, and any other label yields an empty string. It
            // does not reload; a later load applies it.
            m.State = x == "已启用" ? "enabled" : x == "已停用" ? "disabled" : "";
        }

        internal async Task ReloadAsync()
        {
            await LoadPageAsync();
        }

        internal async Task ShowActiveAsync()
        {
            m.Deleted = false;
            await LoadPageAsync();
        }

        internal async Task ShowDeletedAsync()
        {
            m.Deleted = true;
            await LoadPageAsync();
        }

        internal async Task DeleteOrRestoreAsync()
        {
            var selected = m.Selected;
            if (selected is null)
                return;
            var title = m.Deleted ? "恢复子账号" : "删除子账号";
            // The title and verb follow the current view: restore when showing deleted accounts,
            // delete otherwise.
            if (!await owner.Confirm(title, $"是否确认{(m.Deleted ? "恢复" : "删除")}「{selected.Data.Name}」？"))
                return;
            await m.DeleteOrRestoreAsync();
            owner.RenderManagedDetail();
        }

        internal async void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Selection changes that arrive while the model is busy are ignored.
            if (m.Busy)
                return;
            if (accounts.SelectedItem is not SubaccountRow row || owner.management != m)
                return;
            // True when nothing is selected yet or the ids differ. Only a change resets the jobs
            // view, loads the row and switches panel, but the detail pane re-renders either way.
            var changed = m.Selected?.Data.Id != row.Data.Id;
            if (changed)
            {
                owner.showAccountJobs = false;
                await m.SelectAsync(row);
            }
            owner.RenderManagedDetail();
            if (changed)
                selectPanel(1);
        }

        internal async Task InitializeAsync()
        {
            await m.LoadAsync(1);
            if (owner.management != m)
                return;
            // Outside global mode, the first account on the page is selected if the model has no
            // selection.
            if (!@global && m.Selected is null && m.Accounts.FirstOrDefault() is { } first)
                await m.SelectAsync(first);
            accounts.SelectedItem = m.Selected;
            owner.RenderManagedDetail();
        }
    }
}
