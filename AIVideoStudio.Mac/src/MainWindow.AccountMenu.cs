/*
 * Builds the account menu a signed-in user opens from the sidebar, and the reconciliation,
 * password-change and top-up dialogs its items open. Each menu item hides the shared account
 * flyout before awaiting its action. Most actions first check the sign-in state kept in Settings
 * through CloudIdentity. The top-up dialog creates a cloud payment order and shows its payment URL
 * as a QR image. A background poll and a manual check button both ask the cloud for that order's
 * state and set a shared paymentApplied flag, and closing the dialog cancels one token that both
 * of them use.
 */
using AIVideoStudio.App;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Styling;
using SkiaSharp;
using static AIVideoStudio.App.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns without opening anything unless CloudIdentity.IsUsingMainAccount is true for the
    /// current Settings. The view model does the loading and the dialog state fills the lists,
    /// while the local Render function keeps the four paging buttons in step with the view model.
    /// </summary>
    private async Task ShowReconciliation()
    {
        if (!CloudIdentity.IsUsingMainAccount(Settings)) return;
        StackPanel usage = new() { Spacing = 6, Name = "ReconciliationUsageList" };
        StackPanel ledger = new() { Spacing = 6, Name = "ReconciliationLedgerList" };
        TextBlock usageSummary = Text("", 12, "#B9C1D2"); usageSummary.Name = "ReconciliationUsageSummary";
        TextBlock ledgerSummary = Text("", 12, "#B9C1D2"); ledgerSummary.Name = "ReconciliationLedgerSummary";
        TextBlock usagePage = Text("", 11, "#929AB0"), ledgerPage = Text("", 11, "#929AB0");
        Window? dialog = null;
        // The view model keeps the usage and ledger page numbers apart, so the two pages move
        // independently; the dialog state renders the loaded rows.
        // Declared before they are built: each button's click renders all four.
        Button previousUsage = null!, nextUsage = null!, previousLedger = null!, nextLedger = null!;
        // The state receives every control it fills. Its dialog field is set further down, before
        // the window is shown, at the same moment as the local variable.
        var state = new ReconciliationDialogState { owner = this, usage = usage, ledger = ledger, usageSummary = usageSummary, ledgerSummary = ledgerSummary, usagePage = usagePage, ledgerPage = ledgerPage };
        // Each paging click awaits the page move and then calls Render. The buttons therefore pick
        // up the new CanPrev/CanNext flags only after the load has finished.
        previousUsage = Button("上一页", async () => { await state.UsagePrevAsync(); Render(); });
        previousUsage.Name = "ReconciliationUsagePrev";
        nextUsage = Button("下一页", async () => { await state.UsageNextAsync(); Render(); });
        nextUsage.Name = "ReconciliationUsageNext";
        previousLedger = Button("上一页", async () => { await state.LedgerPrevAsync(); Render(); });
        previousLedger.Name = "ReconciliationLedgerPrev";
        nextLedger = Button("下一页", async () => { await state.LedgerNextAsync(); Render(); });
        nextLedger.Name = "ReconciliationLedgerNext";

        // All four buttons test vm.IsLoadingUsage, the ledger buttons included. While that flag is
        // true, none of them can start another page request.
        void Render()
        {
            state.Render();
            previousUsage.IsEnabled = !vm.IsLoadingUsage && vm.CanPrevUsagePage; nextUsage.IsEnabled = !vm.IsLoadingUsage && vm.CanNextUsagePage;
            previousLedger.IsEnabled = !vm.IsLoadingUsage && vm.CanPrevLedgerPage; nextLedger.IsEnabled = !vm.IsLoadingUsage && vm.CanNextLedgerPage;
        }

        Button refresh = Button("刷新", async () => { await state.ReloadAsync(); Render(); });
        refresh.Name = "ReconciliationRefresh";
        // dialog is assigned below, before ShowDialog runs. The null-forgiving access therefore
        // only executes once the variable holds the window.
        Button close = Button("关闭", () => dialog!.Close());
        close.Name = "ReconciliationClose";
        dialog = state.dialog = new Window { Title = "对账明细", Width = 760, Height = 680, MinWidth = 520, MinHeight = 460, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#1B2026"), Name = "ReconciliationWindow" };
        StackPanel panel = new() { Margin = new Thickness(18), Spacing = 12 };
        panel.Children.Add(Text("对账明细", 22, "#F2F3F5"));
        panel.Children.Add(Text(vm.AccountEmailText + " · " + vm.AccountSubaccountText, 12, "#B9C1D2"));
        // Horizontal scrolling is switched off, so the rows are laid out to the card's width. The
        // usage list gets a 190 px viewport and the ledger list a 150 px one.
        panel.Children.Add(Card(Column(Text("消费记录", 16, "#F2F3F5"), usageSummary, new ScrollViewer() { Height = 190, Content = usage, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }, usagePage, new StackPanel() { Orientation = Orientation.Horizontal, Spacing = 8, Children = { previousUsage, nextUsage } })));
        panel.Children.Add(Card(Column(Text("资金流水", 16, "#F2F3F5"), ledgerSummary, new ScrollViewer() { Height = 150, Content = ledger, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }, ledgerPage, new StackPanel() { Orientation = Orientation.Horizontal, Spacing = 8, Children = { previousLedger, nextLedger } })));
        panel.Children.Add(new StackPanel() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { refresh, close } });
        dialog.Content = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // The dialog is started but not awaited first, so the window is already on screen while
        // the first load runs. Render then applies the loaded rows and button states. Awaiting
        // show keeps the method pending until the user closes the window.
        Task show = dialog.ShowDialog(this); await vm.ResetAndLoadReconciliationAsync(); Render(); await show;
    }

    /// <summary>
    /// When the sidebar is collapsed, the flyout opens off the right edge with an 8 px horizontal
    /// gap. Otherwise it opens above the anchor, left-aligned and lifted 8 px. The account-flyout
    /// class lets styles target the presenter.
    /// </summary>
    private Flyout AccountFlyout(Control content)
    {
        Border panel = new()
        {
            Child = content,
            Width = 288,
            Padding = new Thickness(10),
        };
        Flyout flyout = new()
        {
            Content = panel,
            Placement = sidebarCollapsed ? PlacementMode.RightEdgeAlignedBottom : PlacementMode.TopEdgeAlignedLeft,
            HorizontalOffset = sidebarCollapsed ? 8 : 0,
            VerticalOffset = sidebarCollapsed ? 0 : -8,
            OverlayDismissEventPassThrough = true,
        };
        flyout.FlyoutPresenterClasses.Add("account-flyout");
        return flyout;
    }

    /// <summary>
    /// Lays out icon, stretching label and optional trailing text in a three-column grid. Both Tag
    /// and the automation name carry the label, and danger only changes the label colour and adds
    /// the danger style class.
    /// </summary>
    private Button AccountMenuItem(string iconName, string label, string name, Func<Task> action, string? trailing = null, bool danger = false)
    {
        Grid content = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
        content.Children.Add(CompactIcon(iconName));
        TextBlock text = Text(label, 13, danger ? "#F2A0A2" : "#E7EAF4");
        Grid.SetColumn(text, 1);
        content.Children.Add(text);
        // A null or empty trailing value adds no third child. The Auto column then collapses to
        // zero width.
        if (!string.IsNullOrEmpty(trailing))
        {
            TextBlock arrow = Text(trailing, 17, "#7F879A");
            Grid.SetColumn(arrow, 2);
            content.Children.Add(arrow);
        }
        Button button = new()
        {
            Name = name, Tag = label, Content = content, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0),
            Padding = new Thickness(10, 8), MinHeight = 40,
        };
        button.Classes.Add("account-menu-item");
        if (danger) button.Classes.Add("danger");
        AutomationProperties.SetName(button, label);
        button.Click += async (_, _) =>
        {
            // The flyout is hidden before the action is awaited. It therefore closes at once,
            // rather than staying open until a dialog opened by the action is dismissed. If no
            // flyout is stored, the action still runs.
            accountFlyout?.Hide();
            await action();
        };
        return button;
    }

    private static Border AccountSeparator() => new()
    { Height = 1, Background = Brush.Parse("#363D50"), Margin = new Thickness(4, 6) };

    private static PathIcon CompactIcon(string name)
    {
        // Resets whatever margin OutlineIcon applies, so the icon sits flush in the grid's first
        // column.
        PathIcon icon = OutlineIcon(name);
        icon.Margin = new Thickness(0);
        return icon;
    }

    private TextBlock AccountBalanceText(string fallback, double size, string color)
    {
        TextBlock text = Text("", size, color);
        text.TextWrapping = TextWrapping.NoWrap;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        // The binding replaces the empty initial text. Any null, empty or whitespace balance shows
        // the caller's fallback instead, such as the loading text passed by the flyout header.
        // NoWrap with an ellipsis keeps long values on one line inside the 288 px flyout.
        text.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("BalanceText") { Source = vm, Converter = new Avalonia.Data.Converters.FuncValueConverter<string, string>(value => string.IsNullOrWhiteSpace(value) ? fallback : value) });
        return text;
    }

    private async Task RefreshBalanceFromMenu()
    {
        await vm.RefreshAccountDetailsAsync();
        // The message is chosen only by whether BalanceText is blank after the refresh. No result
        // from RefreshAccountDetailsAsync is inspected.
        vm.StatusBar = string.IsNullOrWhiteSpace(vm.BalanceText) ? "余额暂时无法刷新，请稍后再试。" : $"余额已刷新：{vm.BalanceText}";
    }

    private Flyout BuildSignedInAccountFlyout()
    {
        TextBlock email = BoundText(vm, nameof(vm.AccountEmailText), 14, "#F4F5FA");
        email.TextWrapping = TextWrapping.NoWrap;
        email.TextTrimming = TextTrimming.CharacterEllipsis;
        TextBlock sub = BoundText(vm, nameof(vm.AccountSubaccountText), 11, "#C8BCFF");
        TextBlock error = BoundText(vm, nameof(vm.BalanceErrorText), 10, "#F1706F");
        error.TextWrapping = TextWrapping.Wrap;
        // The error line is visible only while BalanceErrorText is non-blank, so an empty error
        // takes no room in the header column.
        error.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding(nameof(vm.BalanceErrorText)) { Source = vm, Converter = new FuncValueConverter<string, bool>(value => !string.IsNullOrWhiteSpace(value)) });
        StackPanel copy = Column(email, sub,
            AccountBalanceText("余额加载中…", 12, "#B9C1D2"), error);
        copy.Spacing = 4;
        Grid header = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 11 };
        // The avatar shows the initial taken from CloudIdentity's signed-in display string. The
        // second argument is passed as true.
        header.Children.Add(AccountAvatar(AccountInitial(CloudIdentity.SignedInDisplay(Settings)), true));
        Grid.SetColumn(copy, 1);
        header.Children.Add(copy);
        // Logout is synchronous, so it is wrapped in a lambda that returns a completed task to fit
        // the Func<Task> action parameter.
        StackPanel menu = Column(header, AccountSeparator(),
            AccountMenuItem("修改密码", "修改密码", "ChangePasswordMenuItem", ShowChangePassword),
            AccountMenuItem("充值", "充值", "TopUpMenuItem", ShowTopUp),
            AccountMenuItem("刷新余额", "刷新余额", "RefreshBalanceMenuItem", RefreshBalanceFromMenu),
            AccountMenuItem("对账明细", "对账明细", "ReconciliationMenuItem", ShowReconciliation),
            AccountMenuItem("用户协议", "用户协议", "UserAgreementMenuItem", ShowUserAgreementAsync),
            AccountSeparator(),
            AccountMenuItem("切换账号", "切换账号", "SwitchAccountMenuItem", SwitchAccount),
            AccountMenuItem("退出登录", "退出登录", "LogoutMenuItem", () => { Logout(); return Task.CompletedTask; }, danger: true));
        menu.Spacing = 4;
        return AccountFlyout(menu);
    }
    private async Task ShowChangePassword()
    {
        // A signed-out user is sent to Login instead, and the dialog is not built.
        if (!CloudIdentity.IsSignedIn(Settings)) { await Login(); return; }
        Window dialog = new() { Title = "修改密码", Width = 480, SizeToContent = SizeToContent.Height, CanResize = true, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#1C202B") };
        DialogLayout.Fit(dialog, this);
        TextBox current = PasswordInput("CurrentPasswordInput", "请输入当前密码");
        TextBox next = PasswordInput("NewPasswordInput", "至少 8 位");
        TextBox confirm = PasswordInput("ConfirmPasswordInput", "再次输入新密码");
        TextBlock status = Text("", 12, "#F18487");
        Button cancel = Button("取消", dialog.Close); cancel.IsCancel = true;
        Button submit = new() { Name = "ChangePasswordSubmitButton", Content = "确认修改", Padding = new Thickness(14, 10), MinHeight = 36 };
        submit.Classes.Add("primary");
        // The submit button stays disabled for the whole attempt and is re-enabled in finally
        // whatever the outcome. This blocks a second submission while the request is in flight.
        // Validation failures are raised as exceptions so the single catch writes every message
        // into the status line.
        submit.Click += async (_, _) =>
        {
            submit.IsEnabled = false; status.Foreground = Brush.Parse("#AAB1C3"); status.Text = "正在修改密码…";
            try
            {
                string oldPassword = current.Text ?? string.Empty;
                string newPassword = next.Text ?? string.Empty;
                // The rules are checked in order and the first failure is reported. For example, a
                // new password "abc" fails the length check with 3 < 8, even if the confirmation
                // also differs.
                if (string.IsNullOrEmpty(oldPassword)) throw new InvalidOperationException("请输入当前密码。");
                if (newPassword.Length < 8) throw new InvalidOperationException("新密码至少需要 8 位。");
                // confirm.Text may be null, and null never equals the non-null newPassword. An
                // empty confirmation box therefore fails this check.
                if (newPassword != confirm.Text) throw new InvalidOperationException("两次输入的新密码不一致。");
                if (oldPassword == newPassword) throw new InvalidOperationException("新密码不能与当前密码相同。");
                // The token is read at submit time, so a sign-out while the dialog is open is
                // caught here.
                string token = Settings.CloudAccountToken;
                if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("登录状态已失效，请重新登录后再试。");
                await new CloudAccountClient(Services.HttpClient, Logger.Write).ChangeMyPasswordAsync(Settings.CloudBaseUrl, token, oldPassword, newPassword);
                // The inputs are cleared only after the call succeeds. After any failure they keep
                // their values so the user can correct them.
                current.Text = next.Text = confirm.Text = string.Empty;
                vm.StatusBar = "密码已修改，当前登录保持有效。";
                dialog.Close();
            }
            catch (Exception ex) { status.Foreground = Brush.Parse("#F18487"); status.Text = ex.Message; }
            finally { submit.IsEnabled = true; }
        };
        WrapPanel actions = DialogLayout.Actions(cancel, submit);
        StackPanel body = Column(Text("修改密码", 23, "#F2F3F5"), Text("修改的是当前登录账号的密码，成功后无需重新登录。", 12, "#AAB1C3"),
            AuthField("当前密码", current), AuthField("新密码", next), AuthField("确认新密码", confirm), status);
        body.Spacing = 16;
        dialog.Content = DialogLayout.WithFooter(body, actions, new Thickness(26), 16);
        await dialog.ShowDialog(this);
    }
    /// <summary>
    /// Masks each typed character with the bullet set in PasswordChar.
    /// </summary>
    private static TextBox PasswordInput(string name, string watermark) => new() { Name = name, Watermark = watermark, PasswordChar = '●' };
    private async Task ShowTopUp()
    {
        if (!CloudIdentity.IsSignedIn(Settings)) { await Login(); return; }   // recharge is a signed-in-only action
        // Only one top-up dialog exists at a time. A second call brings the open one forward,
        // because topUpWindow is set before showing and cleared when the window closes.
        if (topUpWindow is not null) { topUpWindow.Activate(); return; }
        Window dialog = new() { Title = "充值", Width = 520, SizeToContent = SizeToContent.Height, CanResize = true, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#1C202B") };
        topUpWindow = dialog;
        DialogLayout.Fit(dialog, this);
        using CancellationTokenSource dialogLifetime = new();
        TextBlock status = Text("选择金额后，点击“支付宝付款”；二维码会直接显示在这里，也可在浏览器打开收银台。", 12, "#AAB1C3");
        // State shared by the pay and sync handlers. An orderId of 0 means no order has been
        // created yet. polling is the current background check, and paymentApplied becomes true
        // once the cloud reports the order paid.
        string payUrl = string.Empty; long orderId = 0; Task? polling = null; bool paymentApplied = false;
        SKBitmap? qrBitmap = null;
        // Preset amounts are stored in cents in Tag. The custom choice carries 0, which the change
        // handler treats as "let the user type".
        RadioButton p50 = TopUpPreset("50 元", 5000, true), p200 = TopUpPreset("200 元", 20000), p500 = TopUpPreset("500 元", 50000), pCustom = TopUpPreset("自定义", 0);
        // Starts at 50 and disabled to match the 50 preset. That preset is checked in its
        // initializer, before the change handler is attached, so the handler does not set this
        // value.
        TextBox amount = new() { Name = "TopUpAmountInput", Text = "50", IsEnabled = false, Watermark = "1–100000" };
        foreach (RadioButton radio in new[] { p50, p200, p500, pCustom })
            radio.IsCheckedChanged += (_, _) =>
            {
                // Unchecking also raises the event, so only the newly selected radio acts. Picking
                // the 200 preset gives 20000 / 100 = "200" and disables the box. Picking custom
                // enables the box and keeps whatever text it last held.
                if (radio.IsChecked != true) return;
                int cents = radio.Tag is int value ? value : 0;
                amount.IsEnabled = cents == 0;
                if (cents > 0) amount.Text = (cents / 100).ToString();
            };
        Image qr = new() { Width = 196, Height = 196, Stretch = Stretch.Uniform, IsVisible = false, HorizontalAlignment = HorizontalAlignment.Center };
        TextBlock orderHint = Text("", 11, "#929AB0");
        Button pay = new() { Name = "TopUpPayButton", Content = "支付宝付款", MinWidth = 120 }; pay.Classes.Add("primary");
        Button sync = new() { Name = "TopUpSyncButton", Content = "我已付好，查一下", IsEnabled = false };
        Button close = Button("关闭", dialog.Close); close.IsCancel = true;
        pay.Click += async (_, _) =>
        {
            // The bitmap from the previous order is disposed before a new one is drawn. The image
            // control keeps its own PNG-decoded copy.
            qrBitmap?.Dispose(); qrBitmap = null;
            pay.IsEnabled = false; sync.IsEnabled = false; status.Foreground = Brush.Parse("#AAB1C3"); status.Text = "正在处理支付订单…";
            try
            {
                // Only whole yuan from 1 to 100000 pass. An input such as "12.5" or "0" fails and
                // is reported through the catch.
                if (!int.TryParse(amount.Text, out int amountYuan) || amountYuan < 1 || amountYuan > 100_000) throw new InvalidOperationException("充值金额为 1–100000 元。");
                // An order that is still unconfirmed needs the user's consent before the cloud's
                // open payment intents are reset. Declining returns with the sync button
                // re-enabled, and finally re-enables pay because paymentApplied is still false.
                if (orderId != 0 && !paymentApplied)
                {
                    if (await AppDialogs.ShowAsync(this, new AppDialogRequest("清理已有订单？", "上一笔二维码订单还在确认。为避免旧二维码按旧金额入账，需要先清理未支付的支付会话；有余额流水的资金不会因此撤销。", AppDialogKind.Confirmation, "清理后继续", Cancel: "先保留订单"), token: dialogLifetime.Token) != AppDialogResult.Primary) { sync.IsEnabled = true; return; }
                    await new CloudClient(Services.HttpClient, Logger.Write).ResetPaymentIntentsAsync(Settings.CloudBaseUrl, Settings.CloudAccountToken, CloudIdentity.UserApiKey(Settings), Settings.CloudSubaccountId);
                    sync.IsEnabled = false;
                }
                // The amount is sent in cents, so 200 yuan becomes 20000. A new GUID in N format
                // (32 hex digits, no hyphens) is generated for every click.
                CloudClient payments = new(Services.HttpClient, Logger.Write);
                (orderId, payUrl) = await payments.CreateOrderAsync(Settings.CloudBaseUrl, Settings.CloudAccountToken, CloudIdentity.UserApiKey(Settings), Settings.CloudSubaccountId, amountYuan * 100, Guid.NewGuid().ToString("N"), cancellationToken: dialogLifetime.Token);
                // The client draws the QR into an SKBitmap. It is kept in qrBitmap so that the
                // next pay click disposes it.
                qrBitmap = payments.BuildQr(payUrl); qr.Source = QrImageSource(qrBitmap); qr.IsVisible = true;
                sync.IsEnabled = true; status.Foreground = Brush.Parse("#AAB1C3"); status.Text = "请使用手机支付宝扫码完成付款；查询会自动继续。";
                orderHint.Text = $"订单 {orderId}";
                paymentApplied = false;
                // The finish callback records whether the payment was applied and updates the
                // status text. It disables sync once the order is paid and clears the stored poll
                // task.
                polling = PollPaymentOrderAsync(orderId, paid => { paymentApplied = paid; status.Foreground = paid ? Brush.Parse("#B9F18B") : Brush.Parse("#AAB1C3"); status.Text = paid ? "已到账，余额已刷新。" : "正在自动查询支付结果…"; sync.IsEnabled = !paid; Interlocked.Exchange(ref paymentPollTask, null); }, dialogLifetime.Token);
                // The poll waits three seconds before its first query. Storing the task here
                // therefore happens before any finish callback that clears it.
                Interlocked.Exchange(ref paymentPollTask, polling);
            }
            catch (OperationCanceledException) when (dialogLifetime.IsCancellationRequested)
            {
                status.Foreground = Brush.Parse("#AAB1C3"); status.Text = "充值窗口已关闭，停止支付账务写入。";
            }
            catch (Exception ex)
            {
                status.Foreground = Brush.Parse("#F18487"); status.Text = ex.Message;
            }
            finally { pay.IsEnabled = !paymentApplied; }
        };
        sync.Click += async (_, _) =>
        {
            // Does nothing without an order or after the payment is applied. Sync stays disabled
            // while the check runs.
            if (orderId == 0 || paymentApplied) return; sync.IsEnabled = false; status.Foreground = Brush.Parse("#AAB1C3"); status.Text = "正在核对支付结果…";
            // Keeps the background poll only while it is still running. A finished one is replaced
            // by null.
            polling = await ContinuePaymentPollingAfterManualSyncAsync(polling, dialogLifetime.Token);
            try { OrderDto order = await new CloudClient(Services.HttpClient, Logger.Write).GetOrderAsync(Settings.CloudBaseUrl, Settings.CloudAccountToken, CloudIdentity.UserApiKey(Settings), Settings.CloudSubaccountId, orderId, dialogLifetime.Token);
                // A "paid" state refreshes the account and marks the payment applied. A "failed"
                // state leaves sync disabled, and any other state counts as pending and re-enables
                // sync.
                if (order.State == "paid") { await vm.RefreshAccountDetailsAsync(); status.Foreground = Brush.Parse("#B9F18B"); status.Text = "已到账，余额已刷新。"; paymentApplied = true; }
                else if (order.State == "failed") { status.Foreground = Brush.Parse("#F18487"); status.Text = "订单已被拒绝，云端没有增加余额。"; }
                else { status.Foreground = Brush.Parse("#AAB1C3"); status.Text = "支付暂未确认；如果刚完成支付，请稍后再查。"; sync.IsEnabled = true; }
            }
            catch (OperationCanceledException) when (dialogLifetime.IsCancellationRequested)
            {
                status.Foreground = Brush.Parse("#AAB1C3"); status.Text = "充值窗口已关闭，停止支付账务写入。";
            }
            catch (Exception ex) { status.Foreground = Brush.Parse("#F18487"); status.Text = ex.Message; sync.IsEnabled = true; }
        };
        WrapPanel presets = new() { HorizontalAlignment = HorizontalAlignment.Left, Children = { p50, p200, p500, pCustom } };
        WrapPanel actions = DialogLayout.Actions(close, sync, pay);
        StackPanel body = Column(Text("充值", 23, "#F2F3F5"), Text("充值到账以云端订单状态为准，客户端不会自行修改余额。", 12, "#AAB1C3"), Text("充值金额", 12, "#CCD1DF"), presets, amount, status, orderHint, qr);
        body.Spacing = 14;
        dialog.Content = DialogLayout.WithFooter(body, actions, new Thickness(26), 16);
        // Closing clears the single-window slot and cancels dialogLifetime. This stops the poll's
        // delay and any request that took the token.
        dialog.Closed += (_, _) => { topUpWindow = null; dialogLifetime.Cancel(); };
        await dialog.ShowDialog(this);
    }
    /// <summary>
    /// Holds the running top-up poll. The pay handler writes it after starting a poll, and the
    /// poll's finish callback clears it, both through Interlocked.Exchange.
    /// </summary>
    private Task? paymentPollTask;

    /// <summary>
    /// Builds the image control's source from the QR bitmap the cloud client draws.
    /// </summary>
    private static Bitmap QrImageSource(SKBitmap bitmap)
    {
        // The Skia image, encoded PNG data and stream are disposed when the method returns, after
        // the Avalonia Bitmap has been constructed from the stream.
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = data.AsStream();
        return new Bitmap(stream);
    }

    /// <summary>
    /// Asks the cloud for the order state every few seconds until it is paid or refused, or the
    /// dialog closes; reports once at the end whether the payment was applied.
    /// </summary>
    private async Task PollPaymentOrderAsync(long orderId, Action<bool> finished, CancellationToken token)
    {
        CloudClient payments = new(Services.HttpClient, Logger.Write);
        while (true)
        {
            // The delay comes before each query, so the first check runs three seconds after the
            // order is created. Cancelling the token throws out of the delay or the request and
            // ends the loop without calling finished.
            await Task.Delay(TimeSpan.FromSeconds(3), token);
            OrderDto order = await payments.GetOrderAsync(Settings.CloudBaseUrl, Settings.CloudAccountToken, CloudIdentity.UserApiKey(Settings), Settings.CloudSubaccountId, orderId, token);
            // The balance is refreshed before finished(true), so the callback's message appears
            // once the view model holds the new balance. Any state other than "paid" or "failed"
            // keeps the loop going.
            if (order.State == "paid") { await vm.RefreshAccountDetailsAsync(); finished(true); return; }
            if (order.State == "failed") { finished(false); return; }
        }
    }

    /// <summary>
    /// A manual check runs beside the automatic poll: a poll still running is kept, a finished one
    /// is dropped.
    /// </summary>
    private static Task<Task?> ContinuePaymentPollingAfterManualSyncAsync(Task? polling, CancellationToken token)
    {
        // Throws at once if the dialog has already closed. Otherwise the result is ready
        // synchronously through Task.FromResult.
        token.ThrowIfCancellationRequested();
        return Task.FromResult(polling is { IsCompleted: false } ? polling : null);
    }

    private static RadioButton TopUpPreset(string label, int cents, bool selected = false)
    {
        // The shared GroupName makes the four presets mutually exclusive. The right margin leaves
        // a 12 px gap between them in the wrap panel.
        return new RadioButton { Content = label, Tag = cents, GroupName = "TopUpAmount", IsChecked = selected, Margin = new Thickness(0, 0, 12, 0) };
    }
}
