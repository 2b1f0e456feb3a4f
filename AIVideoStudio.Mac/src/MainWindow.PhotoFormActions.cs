/*
 * Runs the photo form's background actions and builds its quick-studio row and top-up dialog.
 * Photo work runs under a token that is cancelled when the composer's task kind or capture mode
 * changes, when the form leaves the visual tree, or when the device, remote endpoint or session
 * epoch changes. The image pickers record the generation, epoch and session before the picker
 * opens and drop the pick if any of them changed. The top-up dialog creates a payment order and
 * shows its QR code. It credits the order at most once, whether payment is first reported by
 * polling, by a blocking wait or by a manual sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs the action with a token linked to photoScreenLifetime, or returns without running it if
    /// composer input is locked or the preview or batch window is closing. Cancellation is
    /// swallowed, so callers see a normal completion, while other exceptions still propagate after
    /// the handlers are detached.
    /// </summary>
    private async Task PhotoBusyUntilAsync(
        Func<CancellationToken, Task> action)
    {
        if (vm.IsComposerInputLocked || photoPreviewClosing || photoBatchWindowClosed)
            return;

        // The using scope disposes the linked source only after the finally block has detached
        // every handler.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(
            photoScreenLifetime.Token);
        // The epoch and session are recorded here so SettingsChanged can compare later values
        // against the state at the start.
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var session = PhotoBatchSession();
        // A settings event raised on another thread can reach Cancel after the source is disposed,
        // and the ObjectDisposedException is ignored in that case.
        void Cancel()
        {
            try
            {
                operation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
        void TaskChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these two view model properties cancel the action; changes to any other
            // property are ignored.
            if (e.PropertyName is nameof(ComposerViewModel.TaskKind) or
                nameof(ComposerViewModel.PhotoCaptureModeIndex))
                Cancel();
        }
        void DetachedFromVisualTree(object? _, VisualTreeAttachmentEventArgs __) =>
            Cancel();
        void SettingsChanged()
        {
            var currentSession = PhotoBatchSession();
            // Cancels only if the operating system, device ID, remote host, remote port or epoch
            // differs from the recorded values. A settings event that leaves all five unchanged
            // lets the action continue.
            if (session.OperatingSystem != currentSession.OperatingSystem ||
                session.DeviceID != currentSession.DeviceID ||
                session.RemoteHost != currentSession.RemoteHost ||
                session.RemotePort != currentSession.RemotePort ||
                epoch != Interlocked.Read(ref photoBatchSessionEpoch))
                Cancel();
        }

        // Handlers are attached before the first await and removed in finally, so they never
        // outlive this operation.
        vm.PropertyChanged += TaskChanged;
        form.DetachedFromVisualTree += DetachedFromVisualTree;
        App.Services.SettingsChanged += SettingsChanged;
        try
        {
            await action(operation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            vm.PropertyChanged -= TaskChanged;
            form.DetachedFromVisualTree -= DetachedFromVisualTree;
            App.Services.SettingsChanged -= SettingsChanged;
        }
    }

    /// <summary>
    /// The generation, epoch and session are read before the picker awaits, then checked again
    /// afterwards. A pick that comes back after a task switch, a settings change or a cancellation
    /// is therefore discarded.
    /// </summary>
    private async Task PhotoSelectImagesAsync(
        Func<IReadOnlyList<string>, ImageAppendResult> append,
        bool clearBatchOnAccept = false,
        CancellationToken cancellationToken = default)
    {
        var generation = Interlocked.Read(ref creationOperationGeneration);
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var session = PhotoBatchSession();
        // The single-image creation picker is wrapped in an array with nulls removed. A cancelled
        // pick becomes an empty array and hits the Count == 0 return.
        var paths = CreationImagePicker is { } creationPicker
            ? new[] { await creationPicker() }.Where(path => path != null)
                .Cast<string>().ToArray()
            : await picker.PickImagesAsync();
        if (!PhotoBatchOperationCurrent(cancellationToken, generation, epoch, session) ||
            paths.Count == 0)
            return;
        await PhotoApplyImagesAsync(
            form,
            paths,
            append,
            clearBatchOnAccept,
            cancellationToken);
    }

    /// <summary>
    /// A supplied path skips the picker, but the same staleness check still runs. The appearance
    /// input must also still be enabled before the image is applied.
    /// </summary>
    private async Task PhotoSelectImageAsync(
        string? suppliedPath,
        CancellationToken cancellationToken = default)
    {
        var generation = Interlocked.Read(ref creationOperationGeneration);
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var session = PhotoBatchSession();
        var path = suppliedPath ?? (CreationImagePicker != null
            ? await CreationImagePicker()
            : await picker.PickImageAsync());
        if (!PhotoBatchOperationCurrent(cancellationToken, generation, epoch, session) ||
            !vm.AppearanceInputEnabled || path == null) return;
        await PhotoApplyImagesAsync(
            form,
            [path],
            accepted =>
            {
                vm.SetAppearanceImagePath(accepted[0]);
                return new ImageAppendResult(1, 0, Array.Empty<string>());
            },
            cancellationToken: cancellationToken,
            shouldApply: () => PhotoBatchOperationCurrent(
                cancellationToken,
                generation,
                epoch,
                session) && vm.AppearanceInputEnabled);
    }

    private static bool PhotoIdentityModeSelected(int value, int index) =>
        value == index;

    /// <summary>
    /// A selected option yields its own index, and a deselected one keeps the current mode. For
    /// example, deselecting index 1 while the mode is 0 leaves 0.
    /// </summary>
    private int PhotoIdentityModeFromSelection(bool selected, int index) =>
        selected ? index : vm.ImageIdentityModeIndex;

    /// <summary>
    /// Items are compared by reference, so a new item with equal values still makes the preview
    /// stale.
    /// </summary>
    private static bool PhotoPreviewStale(LocalImageItem[] items, LocalImageItem item) =>
        !items.Any(current => ReferenceEquals(current, item));

    /// <summary>
    /// A preview can be reused only if the path is unchanged and its key instance is no longer in
    /// the current items.
    /// </summary>
    private static bool PhotoPreviewReusable(
        LocalImageItem[] items,
        LocalImageItem key,
        string path) =>
        key.Path == path && !items.Any(current => ReferenceEquals(current, key));

    private void RemovePhotoPreview(Grid panel)
    {
        // Looks up the detail card by reference to find the product image key that owns this
        // panel.
        var match = detailCards.FirstOrDefault(pair => ReferenceEquals(pair.Value, panel));
        vm.RemoveProductImage(match.Key);
    }

    /// <summary>
    /// Builds a price and settings summary row with a "more" flyout holding the three pickers and a
    /// submit button. Every label is recomputed by Refresh from the studio session and the view
    /// model.
    /// </summary>
    private (Control Control, string Text) QuickStudioControl(
        QuickStudioSession studio,
        int width)
    {
        var c = vm;
        var quote = new TextBlock { FontWeight = Avalonia.Media.FontWeight.SemiBold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var amount = new TextBlock { FontSize = 20, FontWeight = Avalonia.Media.FontWeight.Bold, Margin = new Thickness(4, 0, 0, 0) };
        var count = new TextBlock { Text = "1 张", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(18, 0, 8, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var resolution = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var aspect = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var prompt = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(18, 0, 12, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var warning = new TextBlock { Foreground = Avalonia.Media.Brushes.OrangeRed, FontSize = 12, Margin = new Thickness(0, 4, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
        var more = new Button { Content = "…", MinWidth = 40, Margin = new Thickness(0) }; var submit = new Button { Content = "拍摄", Width = 104 };
        var fields = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto"), RowSpacing = 10 };
        // Places the label in a fixed 80-pixel column and the input in the star column, adds that
        // row to the flyout grid and returns the input.
        Control Field(string label, Control input, int row) { var g = new Grid { ColumnDefinitions = new ColumnDefinitions("80,*"), ColumnSpacing = 12 }; g.Children.Add(Text(label, 12, "#F2F3F5")); Grid.SetColumn(input, 1); g.Children.Add(input); Grid.SetRow(g, row); fields.Children.Add(g); return input; }
        // The binding is TwoWay with the view model as source, so changing the selection writes
        // the index property directly.
        ComboBox Picker(string name, string property, string[] labels) { var select = new ComboBox { Name = name, ItemsSource = labels, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch }; select.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedIndexProperty, new Avalonia.Data.Binding(property) { Mode = Avalonia.Data.BindingMode.TwoWay, Source = c }); return select; }
        // Shows the studio's count while it is working and the view model's count otherwise.
        // Resolution 1 shows "4K" and any other value shows "2K". The tooltip prefers
        // ShootBlockReason over Readiness, and the flyout is hidden when the studio is not
        // editable.
        void Refresh() { quote.Text = studio.QuoteLabel; amount.Text = studio.DisplayQuote; count.Text = studio.Working ? studio.DisplayCount + " 张" : c.ImageGenerationCount + " 张"; resolution.Text = studio.DisplayResolution == 1 ? "4K" : "2K"; aspect.Text = QuickStudioAspect(studio.DisplayAspect); prompt.Text = studio.Readiness; warning.IsVisible = !string.IsNullOrWhiteSpace(c.CostWarning); more.IsEnabled = studio.Editable; if (!studio.Editable) more.Flyout?.Hide(); submit.IsEnabled = studio.CanShoot; submit.Content = studio.Working ? "正在拍摄" : studio.Results.Count > 0 ? "再拍一组" : "拍摄"; ToolTip.SetTip(submit, string.IsNullOrWhiteSpace(studio.ShootBlockReason) ? studio.Readiness : studio.ShootBlockReason); }
        studio.Changed += Refresh;
        // The Changed handler is removed when the panel leaves the visual tree, so the studio does
        // not keep a detached panel alive or update it, and restored when the panel returns.
        more.DetachedFromVisualTree += (_, _) => { studio.Changed -= Refresh; more.Flyout?.Hide(); };
        // The handler is removed before it is added so repeated attachment never subscribes twice.
        // Refresh then catches up on changes missed while detached.
        more.AttachedToVisualTree += (_, _) => { studio.Changed -= Refresh; studio.Changed += Refresh; Refresh(); };
        Field("参考图", Picker("QuickReferenceMode", nameof(ComposerViewModel.ImageIdentityModeIndex), ["全部可用", "选择其一"]), 0);
        Field("分辨率", Picker("QuickResolution", nameof(ComposerViewModel.ImageResolutionIndex), ["2K", "4K"]), 1);
        Field("构图比", Picker("QuickAspectRatio", nameof(ComposerViewModel.ImageAspectRatioIndex), ["智能", "横版 16:9", "竖版 9:16", "正方形 1:1"]), 2);
        more.Flyout = new Flyout { Content = fields };
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(more); actions.Children.Add(submit); Grid.SetColumn(actions, 3);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto") };
        var price = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        quote.FontSize = 20; quote.Height = 32; price.Children.Add(quote); price.Children.Add(amount); grid.Children.Add(price);
        count.Classes.Add("caption"); resolution.Classes.Add("caption"); aspect.Classes.Add("caption");
        var details = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        details.Children.Add(count); details.Children.Add(resolution); details.Children.Add(aspect);
        Grid.SetColumn(details, 1); grid.Children.Add(details);
        prompt.Classes.Add("caption"); Grid.SetColumn(prompt, 2); grid.Children.Add(prompt);
        warning.Classes.Add("caption"); Grid.SetRow(warning, 1); Grid.SetColumnSpan(warning, 4); grid.Children.Add(warning);
        grid.Children.Add(actions);
        // Below 830 pixels, for example at 800, the layout switches to three columns and three
        // rows. The actions move to column 2, and the prompt and warning drop to their own
        // full-width rows.
        grid.SizeChanged += (_, e) =>
        {
            var compact = e.NewSize.Width < 830;
            grid.ColumnDefinitions = new ColumnDefinitions(compact ? "Auto,*,Auto" : "Auto,Auto,*,Auto");
            grid.RowDefinitions = new RowDefinitions(compact ? "Auto,Auto,Auto" : "Auto,Auto");
            Grid.SetColumn(actions, compact ? 2 : 3);
            Grid.SetRow(prompt, compact ? 1 : 0); Grid.SetColumn(prompt, compact ? 0 : 2); Grid.SetColumnSpan(prompt, compact ? 3 : 1);
            Grid.SetRow(warning, compact ? 2 : 1); Grid.SetColumnSpan(warning, compact ? 3 : 4);
        };
        // The first Refresh fills the labels before any Changed event arrives.
        Refresh();
        _ = width;
        return (grid, "拍摄摄影棚");
    }

    /// <summary>
    /// Only one top-up dialog exists at a time; if it is already visible, it is just brought
    /// forward. Every async step checks dialogLifetime and the window reference before touching the
    /// dialog's controls.
    /// </summary>
    private void ShowTopUpDialog()
    {
        if (topUpWindow is { IsVisible: true })
        {
            topUpWindow.Activate();
            return;
        }
        var dialogLifetime = new CancellationTokenSource();
        var window = ManagedWindows.EditContent(this, "芸头充值", new Size(420, 340),
            context => context.Theme.Panel, false);
        topUpWindow = window;
        var host = new Grid { Margin = new Thickness(24), RowDefinitions = new RowDefinitions("*,Auto") };
        var content = new StackPanel { Spacing = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var amount = new TextBox { Text = vm.PayCustomAmount, MinWidth = 220 };
        var minus = new Button { Content = "−", Width = 36 };
        // Empty or unparsable text becomes 0. Otherwise the value is decreased by one and clamped
        // at zero, for example "3" becomes "2" and "0.5" becomes "0".
        minus.Click += (_, _) =>
        {
            var next = amount.Text == string.Empty ? 0 : decimal.TryParse(amount.Text, out var value) ? value - 1 : 0;
            amount.Text = Math.Max(0, next).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        };
        var plus = new Button { Content = "＋", Width = 36 };
        // Has no upper clamp, and empty or unparsable text becomes 1; ValidAmountFen enforces the
        // limit when paying.
        plus.Click += (_, _) =>
        {
            var next = amount.Text == string.Empty ? 1 : decimal.TryParse(amount.Text, out var value) ? value + 1 : 1;
            amount.Text = next.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        };
        var amountRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,44,8,44"), ColumnSpacing = Theme.Spacing.M };
        amountRow.Children.Add(UiKit.FormField("充值金额 ¥", amount));
        Grid.SetColumn(minus, 2);
        amountRow.Children.Add(minus);
        Grid.SetColumn(plus, 4);
        amountRow.Children.Add(plus);
        content.Children.Add(amountRow);
        var status = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = Avalonia.Media.Brush.Parse("#AAB1C3"),
            Text = "输入 1 到 100000 元金额后，可点击按钮打开收银台。"
        };
        var pay = new Button { Content = "立即支付" };
        var syncOrder = new Button { Content = "同步订单" };
        var orderHint = new TextBlock { Text = "如已在其他标签页支付，点击同步订单可到账。", FontSize = 12, Foreground = Avalonia.Media.Brush.Parse("#AAB1C3"), IsVisible = false };
        // The closures share this per-dialog state: the active poller, the tracked order, whether
        // its payment was credited, and the QR bitmap.
        CancellationTokenSource? polling = null;
        long orderId = 0;
        bool paymentApplied = false;
        string payUrl = "";
        var qr = new Avalonia.Controls.Image { Width = 160, Height = 160, IsVisible = false, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        Avalonia.Media.Imaging.Bitmap? qrBitmap = null;
        // Closing cancels all pending work and frees the bitmap. topUpWindow is cleared only if it
        // still points to this window, so a newer dialog's reference survives.
        window.Closed += (_, _) => { dialogLifetime.Cancel(); polling?.Cancel(); polling?.Dispose(); dialogLifetime.Dispose(); qrBitmap?.Dispose(); qrBitmap = null; qr.Source = null; if (ReferenceEquals(topUpWindow, window)) topUpWindow = null; };
        // False once the dialog has closed or another dialog has taken over. Each async
        // continuation checks this before updating controls.
        bool DialogIsCurrent() => !dialogLifetime.IsCancellationRequested &&
            ReferenceEquals(topUpWindow, window);
        void UpdateStatus(string message, bool error = false)
        {
            if (!DialogIsCurrent()) return;
            status.Foreground = Avalonia.Media.Brush.Parse(error ? "#F18487" : "#AAB1C3");
            status.Text = message;
        }
        // Tries the current culture first, then the invariant culture. Values from 1 to 100000 are
        // multiplied by 100 and rounded away from zero, for example 12.345 becomes 1234.5 and then
        // 1235; anything else returns 0.
        int ValidAmountFen()
        {
            if ((!decimal.TryParse(amount.Text, System.Globalization.NumberStyles.Number,
                     System.Globalization.CultureInfo.CurrentCulture, out var amountValue)) &&
                !decimal.TryParse(amount.Text, System.Globalization.NumberStyles.Number,
                     System.Globalization.CultureInfo.InvariantCulture, out amountValue))
                return 0;
            return amountValue is >= 1m and <= 100000m
                ? decimal.ToInt32(decimal.Round(amountValue * 100m, MidpointRounding.AwayFromZero))
                : 0;
        }
        void StopPolling()
        {
            polling?.Cancel();
            polling?.Dispose();
            polling = null;
        }
        // Credits only the tracked order, and only once. paymentApplied is set before any await,
        // so the poller, the wait and the sync button cannot all credit it.
        async Task CompleteRechargeAsync(CloudPayStatus paid)
        {
            if (!DialogIsCurrent() ||
                paid.Order.OrderId != orderId || paymentApplied) return;
            paymentApplied = true;
            StopPolling();
            qr.IsVisible = false;
            qr.Source = null;
            qrBitmap?.Dispose();
            qrBitmap = null;
            var display = paid.BalanceDisplay;
            // If the paid status has no balance, the status is queried one more time. A failure is
            // logged and the message falls back to the text without a balance.
            if (string.IsNullOrWhiteSpace(display) && orderId != 0)
            {
                try
                {
                    display = (await App.Services.Pay().StatusAsync(
                        orderId,
                        dialogLifetime.Token)).BalanceDisplay;
                }
                catch (OperationCanceledException) when (dialogLifetime.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    App.Services.Logger.Write("充值到账后补查余额失败：" + ex.Message);
                }
            }
            // Checked again because the dialog may have closed during the balance query.
            if (!DialogIsCurrent()) return;
            UpdateStatus(string.IsNullOrWhiteSpace(display)
                ? "已到账 " + paid.Order.AmountDisplay + "，余额稍后会自动刷新。"
                : $"已到账 {paid.Order.AmountDisplay}，当前余额 {display}。");
            pay.Content = "再充一笔";
            pay.IsEnabled = true;
            syncOrder.IsEnabled = false;
            await vm.RefreshAccountDetailsAsync();
        }
        // Replaces any earlier poller with one that checks the order captured at start every three
        // seconds on the thread pool. Status errors are swallowed and polling continues.
        void StartOrderPolling()
        {
            if (!DialogIsCurrent() || orderId == 0) return;
            StopPolling();
            polling = CancellationTokenSource.CreateLinkedTokenSource(
                dialogLifetime.Token);
            var token = polling.Token;
            var pollingOrder = orderId;
            Task.Run(async () =>
            {
                while (DialogIsCurrent() && !token.IsCancellationRequested)
                {
                    // The delay sits outside the try, so cancellation during the wait ends the
                    // loop instead of being swallowed by the catch.
                    await Task.Delay(TimeSpan.FromSeconds(3), token);
                    if (!DialogIsCurrent() || token.IsCancellationRequested) return;
                    try
                    {
                        var paid = await App.Services.Pay().StatusAsync(
                            pollingOrder,
                            token);
                        // Crediting touches controls, so it runs on the UI thread. Its order check
                        // ignores the result if a newer order has replaced this one.
                        if (paid.Paid) { await Dispatcher.UIThread.InvokeAsync(() => CompleteRechargeAsync(paid)); return; }
                    }
                    catch { }
                }
            }, token);
        }
        // Downloads and shows the order's QR code and returns true only if it was shown.
        // keepExistingStatus marks a re-shown order, and a failure in that case leaves the current
        // status text unchanged.
        async Task<bool> PresentOrderAsync(
            CloudPayCreation created,
            bool keepExistingStatus = false)
        {
            try
            {
                var png = await App.Services.Pay().QrPngAsync(created.Order.OrderId, dialogLifetime.Token);
                // Discards the image if the dialog closed or the tracked order changed while it
                // was downloading.
                if (!DialogIsCurrent() || created.Order.OrderId != orderId) return false;
                using var stream = new MemoryStream(png);
                qrBitmap?.Dispose();
                qrBitmap = new Avalonia.Media.Imaging.Bitmap(stream);
                qr.Source = qrBitmap;
                qr.IsVisible = true;
                UpdateStatus(created.Sandbox
                    ? "这是沙箱订单，请用沙箱版支付宝扫码付款。"
                    : keepExistingStatus
                        ? "收银台已打开；也可以直接用手机支付宝扫描下方二维码付款。"
                        : "浏览器未能打开，请用手机支付宝扫描二维码付款。");
                return true;
            }
            catch (OperationCanceledException) when (dialogLifetime.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception ex)
            {
                App.Services.Logger.Write("充值二维码获取失败：" + ex.Message);
                if (!keepExistingStatus)
                    UpdateStatus("收银台未能打开，二维码也暂时不可用：" + ex.Message, true);
                return false;
            }
        }
        // With an invalid amount, shows an error and re-shows any unpaid order's QR code. With an
        // unpaid order, re-shows it and resumes polling instead of creating a new order.
        // Otherwise, or if re-showing fails, it resets the state and creates a new order.
        pay.Click += async (_, _) =>
        {
            if (!DialogIsCurrent()) return;
            var fen = ValidAmountFen();
            if (fen is not > 0)
            {
                UpdateStatus("请输入 1 到 100000 之间的充值金额。", true);
                if (orderId != 0 && !paymentApplied)
                    _ = await PresentOrderAsync(new CloudPayCreation(
                        new CloudPayOrder(orderId, "当前充值订单"),
                        "", "", null, false), true);
                return;
            }
            if (orderId != 0 && !paymentApplied)
            {
                var opened = await PresentOrderAsync(new CloudPayCreation(
                    new CloudPayOrder(orderId, "当前充值订单"), "", "", null,
                    false), true);
                if (opened)
                {
                    orderHint.IsVisible = true;
                    syncOrder.IsEnabled = true;
                    StartOrderPolling();
                    return;
                }
            }
            // Clears the previous order's poller, QR code and flags so nothing left from it
            // applies to the new order. Both buttons stay disabled while the order is being
            // created.
            StopPolling();
            qrBitmap?.Dispose();
            qrBitmap = null;
            qr.Source = null;
            qr.IsVisible = false;
            payUrl = "";
            orderId = 0;
            paymentApplied = false;
            orderHint.IsVisible = false;
            pay.IsEnabled = false;
            syncOrder.IsEnabled = false;
            UpdateStatus("正在创建支付宝订单…");
            try
            {
                var created = await App.Services.Pay().CreateAndOpenAsync(
                    fen,
                    dialogLifetime.Token);
                // If the amount was edited while the order was being created, for example from 10
                // to 20, the created order is not tracked.
                if (!DialogIsCurrent() || ValidAmountFen() != fen) return;
                orderId = created.Order.OrderId;
                if (!await PresentOrderAsync(created)) return;
                StartOrderPolling();
                // The poller and this wait run at the same time. Whichever sees the payment first
                // credits it, and the other is turned away by paymentApplied.
                var paid = await App.Services.Pay().WaitForPaymentAsync(
                    created.Order.OrderId,
                    dialogLifetime.Token);
                if (paid.Paid) await CompleteRechargeAsync(paid);
            }
            catch (OperationCanceledException) when (dialogLifetime.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                App.Services.Logger.Write("充值下单失败：" + ex.Message);
                // Clears the order so the next click creates a new one.
                orderId = 0;
                UpdateStatus("充值未能创建：" + ex.Message, true);
                if (DialogIsCurrent())
                    pay.Content = "立即支付";
            }
            finally
            {
                // Re-enables paying, and enables the sync button only for a tracked order that has
                // not been credited.
                if (DialogIsCurrent())
                {
                    pay.IsEnabled = true;
                    syncOrder.IsEnabled = orderId != 0 && !paymentApplied;
                }
            }
        };
        // Lets the user check the order's status on demand, for example after paying elsewhere.
        // The button is disabled while the request is running.
        syncOrder.Click += async (_, _) =>
        {
            if (!DialogIsCurrent() || orderId == 0) return;
            syncOrder.IsEnabled = false;
            try
            {
                var paid = await App.Services.Pay().StatusAsync(
                    orderId,
                    dialogLifetime.Token);
                if (!DialogIsCurrent()) return;
                if (paid.Paid)
                await CompleteRechargeAsync(paid);
                else UpdateStatus("订单尚未确认支付，请先用支付宝完成扫码。");
            }
            catch (OperationCanceledException) when (dialogLifetime.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) { App.Services.Logger.Write("充值订单同步失败：" + ex.Message); UpdateStatus("订单同步失败：" + ex.Message, true); }
            finally { if (DialogIsCurrent()) syncOrder.IsEnabled = true; }
        };
        content.Children.Add(status);
        content.Children.Add(qr);
        content.Children.Add(orderHint);
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = Theme.Spacing.S, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        buttons.Children.Add(pay);
        buttons.Children.Add(syncOrder);
        content.Children.Add(buttons);
        host.Children.Add(content);
        window.Content = host;
        window.Opened += (_, _) => amount.Focus();
        // The dialog task is not awaited, so the method returns once the dialog is shown, and all
        // cleanup is driven by the Closed handler.
        _ = window.ShowDialog(this);
    }
}
