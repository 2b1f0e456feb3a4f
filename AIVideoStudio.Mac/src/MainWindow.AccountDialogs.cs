/*
 * Builds the window's account, login and asset-upload dialogs, along with the small control
 * factories they share. Asset cards show up to twenty thumbnails and an upload tile, and accept
 * dropped files only when every extension fits the card's kind. Account edit dialogs go through
 * Form, whose save callback throws whenever the view model's Message is not "已更新"; Form then shows
 * that text inline and keeps the dialog open. Buttons made by Button run their action through
 * Safe, which ignores cancellation and reports other errors only while ModelSession is unchanged
 * and the window is visible.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.Input;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Mac;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The title is split on " · ": the first part becomes the heading and the second the badge.
    /// For example, "模特图 · 必填" gives the heading "模特图" and the badge "必填", and a title with no
    /// separator gets the badge "素材".
    /// </summary>
    private Border AssetCard(
        string title,
        IReadOnlyList<string> paths,
        Func<Task> pick,
        Action clear,
        Func<IReadOnlyList<string>, Task> drop,
        Action<string>? remove = null)
    {
        var thumbnails = new WrapPanel { Orientation = Orientation.Horizontal };
        // Only the first 20 paths are rendered. The index is paired with each path so that remove
        // buttons get distinct names.
        foreach (var (path, index) in paths.Take(20).Select((path, index) => (path, index)))
        {
            // Without a remove callback, a card shows larger read-only previews (88 by 128). With
            // one, each smaller preview (72 by 90) is stacked above its own remove button.
            if (remove is null)
            {
                thumbnails.Children.Add(Preview(path, 88, 128));
            }
            else
            {
                var remover = Button("移除", () => remove(path));
                // Names follow position, so the first thumbnail's button is
                // RemoveProductReference0.
                remover.Name = "RemoveProductReference" + index;
                thumbnails.Children.Add(Column(Preview(path, 72, 90), remover));
            }
        }
        // The upload tile is added after the thumbnails, so it always sits at the end of the wrap
        // panel.
        var upload = Button("添加素材", pick);
        upload.Content = Column(OutlineIcon("上传"), Text("添加素材", 12, "#B5BDD1"));
        upload.Width = 88; upload.Height = 116; upload.HorizontalContentAlignment = HorizontalAlignment.Center;
        upload.Background = Brushes.Transparent;
        upload.Margin = new Thickness(4);
        thumbnails.Children.Add(upload);
        var titleParts = title.Split(" · ");
        var badge = new Border { Child = Text(titleParts.Length > 1 ? titleParts[1] : "素材", 10, "#C8BEF5"), Background = Brush.Parse("#3B3557"), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 3), VerticalAlignment = VerticalAlignment.Center };
        var header = new DockPanel { LastChildFill = true };
        // The clear button exists only when there are paths. It is docked right before the heading
        // is added, so LastChildFill gives the heading the remaining width.
        if (paths.Count > 0)
        {
            var removeAll = Button("清除", clear);
            DockPanel.SetDock(removeAll, Dock.Right);
            header.Children.Add(removeAll);
        }
        header.Children.Add(Row(Text(titleParts[0], 16, "#F2F3F5"), badge));
        // The tests run in order and the first match wins. A title containing "参考视频" gets the
        // video text before the "参考模特" or "形象" checks are reached, and any unmatched title falls
        // through to the clothing-detail text.
        var purpose = title.StartsWith("模特图") ? "展示服装，可添加同款不同角度。"
            : title.Contains("参考视频") ? "参考视频决定动作与成片时长。"
            : title.StartsWith("参考模特") ? "决定摄影风格、构图、光线与姿势。"
            : title.Contains("形象") ? "提供模特面部、发型与妆容参考。"
            : "提供服装或配饰细节，突出服装特点。";
        var card = Card(Column(header, Text(purpose, 12, "#ADB4C7"), thumbnails));
        card.MinHeight = 226;
        DragDrop.SetAllowDrop(card, true);
        // A copy effect is offered only when the drag carries files. Marking the event handled
        // stops it from bubbling to parent controls.
        card.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        });
        card.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            // Only items with a local path are kept; any item without one is silently left out.
            var files = (e.DataTransfer.TryGetFiles() ?? Array.Empty<IStorageItem>())
                .Select(x => x.TryGetLocalPath()).OfType<string>().ToArray();
            // The card counts as a video card whenever its title contains "视频", and that choice
            // selects which extension list applies.
            var video = title.Contains("视频");
            var allowed = video ? new[] { ".mp4", ".mov", ".m4v" } : new[] { ".jpg", ".jpeg", ".png", ".webp", ".heic" };
            // One bad file rejects the whole drop, and nothing is imported partially. Extensions
            // are lowercased first, so "photo.PNG" passes on an image card.
            if (files.Length == 0 || files.Any(x => !allowed.Contains(Path.GetExtension(x).ToLowerInvariant())))
            {
                notification.Text = "文件类型不符，请向对应素材卡拖入图片或视频。";
                return;
            }
            // Running the drop handler inside Safe turns its failures into the shared error dialog
            // instead of unhandled exceptions.
            await Safe(() => drop(files));
        });
        return card;
    }
    /// <summary>
    /// When create is true the fields start empty; otherwise they are prefilled from the selected
    /// account, or left null if nothing is selected. The password is never prefilled, and the quota
    /// fields are passed only when creating.
    /// </summary>
    private async Task EditAccount(SubaccountManagementViewModel m, bool create)
    {
        var name = new TextBox { Watermark = "名称", Text = create ? "" : m.Selected?.Data.Name };
        var email = new TextBox { Watermark = "登录邮箱", Text = create ? "" : m.Selected?.Data.Email };
        var password = new TextBox { Watermark = "密码（至少 8 位）", PasswordChar = '●' };
        var amount = new TextBox { Watermark = "额度（元）", Text = "100.00" };
        var unlimited = new CheckBox { Content = "不限额度" };
        await Form(create ? "新建子账号" : "登录资料", new Control[]
        {
            Text("名称"), name, Text("登录邮箱"), email, Text(create ? "登录密码" : "旧账号可在此补齐密码"), password,
            Text("额度（新建账号）"), amount, unlimited
        }, async () =>
        {
            if (create) await m.CreateAsync(name.Text ?? "", email.Text ?? "", password.Text ?? "", unlimited.IsChecked == true, amount.Text ?? "");
            else await m.ProfileAsync(name.Text ?? "", email.Text ?? "", password.Text ?? "");
            // The password box is cleared after every attempt, success or failure, before the
            // outcome is checked.
            password.Text = "";
            // The view model reports its outcome only through Message, so any other text is
            // thrown. Form shows it in its error line and stays open.
            if (m.Message != "已更新") throw new InvalidOperationException(m.Message);
        });
        // The detail view is re-rendered after the dialog closes, whether it was saved or
        // cancelled.
        RenderManagedDetail();
    }
    private async Task EditQuota(SubaccountManagementViewModel m)
    {
        // QuotaCent is stored in cents and shown in yuan, so 12345 displays as "123.45". A quota
        // of 0 pre-checks the unlimited box. With no selection, the amount shows "0.00" and the
        // box stays unchecked, because a null quota is not equal to 0.
        var amount = new TextBox { Text = ((m.Selected?.Data.QuotaCent ?? 0) / 100m).ToString("0.00") };
        var unlimited = new CheckBox { Content = "不限额度", IsChecked = m.Selected?.Data.QuotaCent == 0 };
        await Form("额度设置", new Control[] { Text("新额度上限（元）"), amount, unlimited }, async () =>
        {
            await m.QuotaAsync(unlimited.IsChecked == true, amount.Text ?? "");
            if (m.Message != "已更新") throw new InvalidOperationException(m.Message);
        });
        RenderManagedDetail();
    }
    private async Task EditPassword(SubaccountManagementViewModel m)
    {
        var password = new TextBox { PasswordChar = '●', Watermark = "新密码（至少 8 位）" };
        await Form("重置子账号密码", new[] { password }, async () =>
        {
            await m.PasswordAsync(password.Text ?? "");
            password.Text = "";
            if (m.Message != "已更新") throw new InvalidOperationException(m.Message);
        });
        RenderManagedDetail();
    }

    private Task Login() => ShowAuthentication(false);

    private Task Register() => ShowAuthentication(true);

    /// <summary>
    /// A single dialog hosts both panels. The registration flag tracks the current mode, and
    /// emailDraft carries the typed email across switches so neither panel loses it.
    /// </summary>
    private async Task ShowAuthentication(bool startWithRegistration)
    {
        var dialog = new Window
        {
            Title = startWithRegistration ? "注册冒泡AI" : "登录冒泡AI",
            Width = 520, SizeToContent = SizeToContent.Height, CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#1C202B")
        };
        var host = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var emailDraft = CloudIdentity.LoginEmailPrefill(AIVideoStudio.App.Services.Settings);
        var registration = startWithRegistration;
        void ShowLogin()
        {
            host.Content = AuthPanel.Build(
                registration: false, email: emailDraft,
                onAction: async (handoff, email, password) =>
                {
                    // Login stores the trimmed email, while registration below stores it exactly
                    // as entered.
                    emailDraft = email.Trim();
                    var result = await AIVideoStudio.App.Services.LoginAsync(handoff, email, password);
                    // The dialog closes only on success. The result is always returned so the
                    // panel can show why an attempt failed.
                    if (result.Success) dialog.Close();
                    return result;
                },
                onSwitch: () => { registration = true; ShowCurrent(); },
                onFreeTrial: async () =>
                {
                    var result = await AIVideoStudio.App.Services.ProvisionFreeTrialAsync();
                    if (result.Success) dialog.Close();
                    return result;
                });
        }
        void ShowRegistration()
        {
            host.Content = AuthPanel.Build(
                registration: true, email: emailDraft,
                onRegister: async (email, password, name, inviteCode) =>
                {
                    emailDraft = email;
                    var result = await AIVideoStudio.App.Services.RegisterAsync(
                        new AuthRegistrationRequest(email, password, name, inviteCode));
                    if (result.Success) dialog.Close();
                    return result;
                },
                onSwitch: () => { registration = false; ShowCurrent(); },
                onAgreement: ShowUserAgreementAsync);
        }
        // Both switch callbacks flip the flag and call this method, which rebuilds the chosen
        // panel from scratch with the current emailDraft.
        void ShowCurrent()
        {
            if (registration) ShowRegistration();
            else ShowLogin();
        }
        DialogLayout.Fit(dialog, this);
        dialog.Content = host;
        dialog.Name = "AuthenticationWindow";
        // The first panel is built before the dialog is shown, and the await lasts until the
        // dialog closes by any route.
        ShowCurrent();
        await dialog.ShowDialog(this);
    }

    private async Task ShowUserAgreementAsync()
    {
        var dialog = new Window
        {
            Name = "UserAgreementWindow",
            Title = "用户协议",
            Width = 760, Height = 680, MinWidth = 420, MinHeight = 320,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#181B20")
        };
        var body = new TextBlock
        {
            Text = UserAgreement.Text,
            FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Foreground = Brush.Parse("#C7CBD4"), LineHeight = 20
        };
        var close = Button("知道了", () => dialog.Close());
        close.Classes.Add("primary");
        dialog.Content = DialogLayout.WithFooter(new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 14,
                Children = { Text("用户协议", 22, "#F2F3F5"), Text("版本 1.0", 11, "#929AB0"), body }
            }
        }, DialogLayout.Actions(close), new Thickness(24), 12);
        DialogLayout.Fit(dialog, this);
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Switching account only opens the login dialog; the current identity is not cleared first.
    /// </summary>
    private async Task SwitchAccount() => await Login();

    /// <summary>
    /// The identity is cleared on a copy of the settings, and that copy is then saved as the new
    /// settings.
    /// </summary>
    private void Logout()
    {
        var settings = AIVideoStudio.App.Services.CloneCurrentSettings();
        CloudIdentity.Clear(settings);
        AIVideoStudio.App.Services.SaveSettings(settings);
        vm.StatusBar = "已退出登录。";
    }
    /// <summary>
    /// The window closes only if save completes without throwing. Otherwise the exception message
    /// goes into the red error line and the form stays open for another try. Because the try block
    /// catches every exception from save, none of them reaches Safe through the button.
    /// </summary>
    private async Task Form(string title, IEnumerable<Control> fields, Func<Task> save)
    {
        var window = DialogLayout.Fit(new Window { Title = title, Width = 480, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#21252B") }, this);
        var panel = Column(Text(title, 23));
        foreach (var field in fields) panel.Children.Add(field);
        var error = Text("", 13, "#F1706F");
        panel.Children.Add(error);
        var ok = Button("确认", async () => { try { await save(); window.Close(); } catch (Exception ex) { error.Text = ex.Message; } });
        // IsCancel lets the Escape key trigger the cancel button, which closes the window without
        // calling save.
        var cancel = Button("取消", window.Close); cancel.IsCancel = true;
        window.Content = DialogLayout.WithFooter(panel, DialogLayout.Actions(cancel, ok), new Thickness(24), 16);
        await window.ShowDialog(this);
    }
    private async Task<bool> Confirm(string title, string message)
    {
        // The captured session is compared again through the callback, which returns true only
        // while ModelSession still equals the value held when the dialog was opened.
        var session = ModelSession;
        // Titles containing "删除" or "清空" get the danger style. Only the primary button yields
        // true; any other result counts as a refusal.
        var result = await AppDialogs.ShowAsync(CurrentDialogOwner(), new AppDialogRequest(
            title, message,
            title.Contains("删除") || title.Contains("清空") ? AppDialogKind.Danger : AppDialogKind.Confirmation,
            "继续", null, "取消"), () => session == ModelSession);
        return result == AppDialogResult.Primary;
    }

    /// <summary>
    /// Walks down the chain of owned windows, taking at each level the last visible one that is not
    /// an app dialog, and returns the deepest window found. If a visible Form is owned by the main
    /// window, for example, the Form becomes the owner, so new dialogs stack on top of it.
    /// </summary>
    private Window CurrentDialogOwner()
    {
        var owner = (Window)this;
        for (Window? child; (child = owner.OwnedWindows.LastOrDefault(
                x => x.IsVisible && !x.Classes.Contains("app-dialog"))) is not null; owner = child)
        {
        }
        return owner;
    }

    /// <summary>
    /// Cancellation is swallowed silently. Other errors are discarded if the model session has
    /// changed or the window is hidden; otherwise they set the notification line and open an error
    /// dialog that includes the full exception text as detail.
    /// </summary>
    private async Task Safe(Func<Task> action)
    {
        var session = ModelSession;
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            if (session != ModelSession || !IsVisible) return;
            notification.Text = error.Message;
            await AppDialogs.ShowAsync(CurrentDialogOwner(), new AppDialogRequest(
                "操作未完成", error.Message, AppDialogKind.Error, "知道了", Detail: error.ToString()),
                () => session == ModelSession);
        }
    }
    /// <summary>
    /// Four specific labels get the primary style. The button stays disabled while its action runs
    /// and is re-enabled in finally, so repeated clicks cannot start overlapping runs even when the
    /// action fails.
    /// </summary>
    private Button Button(string text, Func<Task> action)
    {
        var value = new Button { Content = text, Margin = new Thickness(0,2,6,2), Padding = new Thickness(12,8) };
        if (text is "保存设置" or "新建子账号" or "确认" or "登录") value.Classes.Add("primary");
        value.Click += async (_, _) =>
        {
            value.IsEnabled = false;
            try { await Safe(action); }
            finally { value.IsEnabled = true; }
        };
        return value;
    }
    /// <summary>
    /// The action runs inside the wrapping lambda, and so inside Safe's try block, which means
    /// synchronous exceptions are reported the same way as asynchronous ones.
    /// </summary>
    private Button Button(string text, Action action)
        => Button(text, () => { action(); return Task.CompletedTask; });
    private static NativeMenuItem MenuItem(string text, string gesture, Action action) =>
        new(text) { Gesture = KeyGesture.Parse(gesture), Command = new RelayCommand(action) };
    private static string TaskFee(JobItemViewModel job)
    {
        // The billed amount is stored in cents, so 1250 shows as "¥12.50". Without a billed
        // amount, succeeded jobs defer to the account bill and every other status shows as pending
        // settlement.
        if (job.Record.BilledCent is int billed) return $"¥{billed / 100m:0.00}";
        return job.Status == JobStatus.Succeeded ? "以账户账单为准" : "待结算";
    }
    private static Border StatusBadge(JobItemViewModel job)
    {
        // Each status tone maps to a foreground and background pair, and any unlisted tone falls
        // back to neutral grey.
        var (foreground, background) = job.StatusTone switch
        {
            JobStatusTone.Ok => ("#64D5A0", "#203F35"),
            JobStatusTone.Danger => ("#F18487", "#462B34"),
            JobStatusTone.Warn => ("#F4BD77", "#443925"),
            JobStatusTone.Busy => ("#B7A2FF", "#393058"),
            _ => ("#B3BDD0", "#303749")
        };
        return new Border
        {
            Child = Text(job.StatusDisplay, 12, foreground),
            Background = Brush.Parse(background), CornerRadius = new CornerRadius(5),
            Padding = new Thickness(9, 5), VerticalAlignment = VerticalAlignment.Center
        };
    }
    /// <summary>
    /// Sizes of 16 and above are drawn semibold, which is how headings are told apart from body
    /// text throughout these helpers.
    /// </summary>
    private static TextBlock Text(string text, double size=14, string color="#F2F3F5") => new() { Text=text, FontSize=size, FontWeight=size>=16 ? FontWeight.SemiBold : FontWeight.Normal, Foreground=Brush.Parse(color), TextWrapping=TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Two bindings share one path. The text converter strips "**" only for TaskKindHint, and the
    /// visibility converter hides the block whenever the value is null, empty or whitespace.
    /// </summary>
    private static TextBlock BoundText(object source, string path, double size = 14, string color = "#A2A7B0")
    {
        var text = Text("", size, color);
        text.Bind(TextBlock.TextProperty, new Binding(path) { Source = source,
            Converter = new FuncValueConverter<object?, string?>(value => path == "TaskKindHint" ? value?.ToString()?.Replace("**", "") : value?.ToString()) });
        text.Bind(Visual.IsVisibleProperty, new Binding(path) { Source = source,
            Converter = new FuncValueConverter<object?, bool>(value => !string.IsNullOrWhiteSpace(value?.ToString())) });
        return text;
    }
    private static StackPanel Column(params Control[] children) { var p=new StackPanel { Spacing=12 }; foreach(var c in children) p.Children.Add(c); return p; }
    private static StackPanel Row(params Control[] children) { var p=new StackPanel { Orientation=Orientation.Horizontal, Spacing=8 }; foreach(var c in children) p.Children.Add(c); return p; }
    /// <summary>
    /// Uses the same stacking as Column but with tighter spacing, 6 instead of 12, so each label
    /// sits close to its input.
    /// </summary>
    private static StackPanel AuthField(string label, Control input)
    {
        var p = Column(Text(label, 12, "#CCD1DF"), input);
        p.Spacing = 6;
        return p;
    }

    private static Border AccountAvatar(string text, bool online = false)
    {
        var label = Text(text, 13, online ? "#EDE9FF" : "#FFFFFF");
        label.HorizontalAlignment = HorizontalAlignment.Stretch;
        label.TextAlignment = TextAlignment.Center;
        return new()
        {
            Child = label,
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Classes = { online ? "account-avatar-online" : "account-avatar" }
        };
    }

    /// <summary>
    /// Takes the first character of the trimmed value and uppercases it, so " alice" gives "A";
    /// empty or whitespace-only input gives "账".
    /// </summary>
    private static string AccountInitial(string value)
        => value.Trim() is { Length: > 0 } text ? text[..1].ToUpperInvariant() : "账";
    private static Border Card(Control child) => new() { Child=child, Background=Brush.Parse("#1D222C"), BorderBrush=Brush.Parse("#343B4A"), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(12), Padding=new Thickness(12), Margin=new Thickness(0,4) };
    /// <summary>
    /// The gradient runs diagonally from the top-left corner (top colour) to the bottom-right
    /// corner (bottom colour), in coordinates relative to the filled element.
    /// </summary>
    private static LinearGradientBrush Surface(string top,string bottom) => new() { StartPoint=new RelativePoint(0,0,RelativeUnit.Relative), EndPoint=new RelativePoint(1,1,RelativeUnit.Relative), GradientStops={ new GradientStop(Color.Parse(top),0), new GradientStop(Color.Parse(bottom),1) } };

}
