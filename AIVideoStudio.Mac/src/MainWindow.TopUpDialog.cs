/*
 * Drives a top-up payment dialog, an admin account-access dialog and parts of a quick studio page
 * inside MainWindow. For top-up, azp creates an order through the pay service and opens an http or
 * https cashier URL when it can. The user can then query the order by hand, while TopUpPolling
 * checks its status every three seconds for up to ten minutes and posts a paid result back to the
 * UI thread. Both paths compare order ids and call pnq before touching controls, and their pay
 * calls use the dialog's token, which OnClosed cancels. AccountAccessDialog lists accounts,
 * filters them by a search box and toggles one checkbox permission per row, locking every row
 * while a change is in flight. QuickStudioPage caps source images at six, runs a drawer in compact
 * layout, cycles results with wraparound and sizes the preview frame to an aspect ratio.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class azp
    {
        public MainWindow pnp;
        public Window window;
        /// <summary>
        /// Cancelled in OnClosed; the create and sync calls below take its token, and their catch
        /// filters treat cancellation from this source as a silent exit.
        /// </summary>
        public CancellationTokenSource dialogLifetime;
        public TextBox amount;
        public Button pay;
        public Button sync;
        public Image qr;
        public Bitmap? qrBitmap;
        public TextBlock orderHint;
        /// <summary>
        /// Zero means no order exists: OnSyncClicked refuses to query, and its finally block keeps
        /// sync disabled while the id is zero.
        /// </summary>
        public long orderId;
        public string payUrl = string.Empty;
        /// <summary>
        /// While true, the finally block of OnSyncClicked leaves sync disabled; each new Pay click
        /// resets it to false.
        /// </summary>
        public bool paymentApplied;
        public Func<int> pnr;
        public Func<bool> pnq;
        public Action<string, bool> pns;
        public Action pnt;
        public Action pnv;
        public Func<CloudPayCreation, bool, Task> pnw;
        public Func<CloudPayStatus, Task> pnu;

        internal async void OnPayClicked(object? sender, RoutedEventArgs e)
        {
            // pnr supplies the amount in cents; zero or a negative value stops here, calling pns
            // with an empty message and true.
            var cents = pnr();
            if (cents <= 0)
            {
                pns("", true);
                return;
            }
            // Everything from a previous order is reset before the request: both buttons disabled,
            // the old QR bitmap released, the id and URL cleared. A late sync or poll reply for
            // the old order then no longer matches orderId.
            pnt();
            pay.IsEnabled = false;
            sync.IsEnabled = false;
            qr.IsVisible = false;
            qr.Source = null;
            qrBitmap?.Dispose();
            qrBitmap = null;
            orderId = 0;
            payUrl = string.Empty;
            paymentApplied = false;
            pns("", false);
            try
            {
                var creation = await AIVideoStudio.App.Services.Pay().CreateAsync(cents, dialogLifetime.Token);
                // pnq is checked after the await; when it returns false the method leaves without
                // touching any control.
                if (!pnq()) return;
                orderId = creation.Order.OrderId;
                payUrl = creation.PayUrl;
                // Sync becomes usable only once an order id is stored; pay is re-enabled here only
                // in the failure path.
                sync.IsEnabled = true;
                orderHint.Text = $"订单 {creation.Order.OutTradeNo} · {creation.TimeoutExpress} 内有效";
                // Only absolute http or https URLs are opened externally; any other scheme, or a
                // relative or empty URL, leaves opened false.
                var isWebUrl = Uri.TryCreate(payUrl, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
                var opened = false;
                if (isWebUrl)
                {
                    try
                    {
                        MacShell.Open(payUrl);
                        opened = true;
                        pns(creation.Sandbox ? "已打开沙箱收银台，请使用沙箱买家账号付款。" : "已在浏览器打开支付宝收银台，请扫描页面上的二维码付款。", false);
                    }
                    catch (Exception error)
                    {
                        // A failure to open is logged rather than shown, and opened stays false so
                        // pnw receives that outcome.
                        AIVideoStudio.App.Services.Logger.Write("充值收银台打开失败，改用客户端二维码：" + error.Message);
                    }
                }
                // pnw gets the creation and whether the URL was opened, and it is awaited before
                // pnv runs.
                await pnw(creation, opened);
                pnv();
            }
            catch (OperationCanceledException) when (dialogLifetime.IsCancellationRequested) { }
            catch (Exception error)
            {
                pns("下单失败：" + error.Message, true);
                // Pay is re-enabled only while pnq holds; sync keeps whatever state it had, so it
                // stays enabled if the failure came after the id was stored.
                if (pnq()) pay.IsEnabled = true;
            }
        }

        internal async void OnSyncClicked(object? sender, RoutedEventArgs e)
        {
            // With no order there is nothing to query; pns gets an empty message and true.
            if (orderId == 0)
            {
                pns("", true);
                return;
            }
            sync.IsEnabled = false;
            pns("", false);
            try
            {
                // The id is captured before awaiting, so a reply for an order that a newer Pay
                // click has replaced is discarded at the next check.
                var queryingOrder = orderId;
                var status = await AIVideoStudio.App.Services.Pay().SyncAsync(queryingOrder, dialogLifetime.Token);
                if (!pnq() || queryingOrder != orderId) return;
                // A null status is reported through pns with an empty message and true.
                if (status is null)
                {
                    pns("", true);
                    return;
                }
                // A paid order goes to pnu; the finally block then re-enables sync unless
                // paymentApplied is true by that point.
                if (status.Order.IsPaid)
                {
                    await pnu(status);
                    return;
                }
                pns("支付宝尚未确认付款（状态：" + status.Order.Status + "）。", true);
            }
            catch (OperationCanceledException) when (dialogLifetime.IsCancellationRequested) { }
            catch (Exception error)
            {
                pns("查单失败：" + error.Message, true);
            }
            finally
            {
                // Runs on every exit, including the early returns. If a newer Pay click has reset
                // orderId to zero, sync stays disabled until the new order is stored.
                if (pnq() && orderId != 0 && !paymentApplied) sync.IsEnabled = true;
            }
        }

        internal void OnClosed(object? sender, EventArgs e)
        {
            // Cancelling first ends in-flight create and sync calls through their filtered
            // cancellation catches.
            dialogLifetime.Cancel();
            pnt();
            qr.Source = null;
            qrBitmap?.Dispose();
            qrBitmap = null;
            // The owner's reference is cleared only if it still points to this window, so closing
            // an older dialog does not drop a newer one.
            if (ReferenceEquals(pnp.topUpWindow, window)) pnp.topUpWindow = null;
        }
    }

    private sealed class TopUpPresetHandler
    {
        public RadioButton radio;
        public azp topUp;

        internal void OnPresetChecked(object? sender, RoutedEventArgs e)
        {
            // The handler fires on both check and uncheck; only the radio that became checked
            // acts.
            if (radio.IsChecked != true) return;
            // Tag holds the preset in cents. A non-int tag counts as 0, meaning custom entry,
            // which enables the amount box and focuses it.
            var cents = radio.Tag is int value ? value : 0;
            topUp.amount.IsEnabled = cents == 0;
            if (cents > 0)
            {
                // Integer division shows whole units: a tag of 5000 becomes "50", and 1999 would
                // show "19".
                topUp.amount.Text = (cents / 100).ToString(CultureInfo.InvariantCulture);
                return;
            }
            topUp.amount.Focus();
        }
    }

    private sealed class TopUpPolling
    {
        public CancellationToken token;
        public long pollingOrder;
        public azp topUp;

        internal async Task PollAsync()
        {
            // Polling ends at the ten-minute deadline, on cancellation, or after the first paid
            // result.
            var deadline = DateTimeOffset.UtcNow.AddMinutes(10);
            while (!token.IsCancellationRequested && DateTimeOffset.UtcNow < deadline)
            {
                try
                {
                    // The delay comes before each query, so the first status check happens three
                    // seconds in.
                    await Task.Delay(TimeSpan.FromSeconds(3), token);
                    var result = await AIVideoStudio.App.Services.Pay().StatusAsync(pollingOrder, token);
                    // Unpaid results loop again; the break is reached only after a paid result was
                    // posted or a cancellation was caught.
                    if (!result.Order.IsPaid) continue;
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Drops the result if pnq fails or the dialog has moved on to another
                        // order; the task from pnu is not awaited.
                        if (topUp.pnq() && result.Order.OrderId == topUp.orderId) _ = topUp.pnu(result);
                    });
                }
                catch (OperationCanceledException) { }
                catch (Exception) { continue; }
                break;
            }
        }
    }

    private sealed class AccountAccessDialog
    {
        public Window dialog;
        public CancellationTokenSource lifetime;
        public (string, string, string, int?) session;
        public StackPanel rows;
        public List<CloudAccountAccess> accounts;
        public TextBox search;
        public bool busy;
        public CloudEntitlementsClient client;
        public TextBlock status;

        /// <summary>
        /// Every async continuation in this dialog checks this: visible, not cancelled, session
        /// still equal to PhotoBatchSession() and the user still signed in as admin.
        /// </summary>
        internal bool IsCurrent()
            => dialog.IsVisible && !lifetime.IsCancellationRequested && session == MainWindow.PhotoBatchSession() && CloudAdmin.IsSignedInAsAdmin(AIVideoStudio.App.Services.Settings);

        internal void RenderRows()
        {
            // Rebuilds every row from scratch, so each call creates new AccountAccessRow handlers
            // and discards the old checkboxes.
            rows.Children.Clear();
            foreach (var item in accounts.Where(MatchesSearch))
            {
                var row = new AccountAccessRow { owner = this, account = item };
                row.check = new CheckBox
                {
                    Name = "AccountQianchuan-" + row.account.Id,
                    Content = "千川素材",
                    IsChecked = row.account.Qianchuan,
                    IsEnabled = !busy && row.account.Enabled
                };
                // The handler is attached after IsChecked is set in the initializer, so building a
                // row does not trigger a permission change.
                row.check.IsCheckedChanged += row.OnQianchuanChanged;
                // The title falls back to the email when the display name is null, empty or
                // whitespace.
                rows.Children.Add(MainWindow.Column(
                    MainWindow.Text(!string.IsNullOrWhiteSpace(row.account.DisplayName) ? row.account.DisplayName : row.account.Email, 15, "#F2F3F5"),
                    MainWindow.Text(row.account.Email + " · " + row.account.Role, 12, "#ADB4C7"),
                    row.check));
            }
        }

        /// <summary>
        /// Matches email and display name joined by a space, ignoring case; an empty or whitespace
        /// search matches every account.
        /// </summary>
        internal bool MatchesSearch(CloudAccountAccess account)
            => string.Join(" ", account.Email, account.DisplayName).Contains(search.Text?.Trim() ?? "", StringComparison.OrdinalIgnoreCase);

        internal void OnSearchChanged(object? sender, TextChangedEventArgs e)
        {
            // Ignored while a toggle is in flight, because that handler's finally block renders
            // the rows again.
            if (IsCurrent() && !busy) RenderRows();
        }

        internal void OnCloseClicked(object? sender, RoutedEventArgs e) => dialog.Close();

        internal void CloseIfSessionChanged()
        {
            // Closing is posted rather than done inline, so the caller's current work finishes
            // first.
            if (session != MainWindow.PhotoBatchSession()) Dispatcher.UIThread.Post(dialog.Close);
        }

        internal void OnClosed(object? sender, EventArgs e) => lifetime.Cancel();

        internal async void OnOpened(object? sender, EventArgs e)
        {
            try
            {
                // Rows stay empty until this list arrives; after a toggle, the list is replaced
                // again by a fresh fetch.
                accounts = await client.ListAccountsAsync(lifetime.Token);
                if (IsCurrent())
                {
                    status.Text = $"共 {accounts.Count} 个账号";
                    RenderRows();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                if (IsCurrent()) status.Text = error.Message;
            }
        }
    }

    private sealed class AccountAccessRow
    {
        public CloudAccountAccess account;
        public CheckBox check;
        public AccountAccessDialog owner;

        internal async void OnQianchuanChanged(object? sender, RoutedEventArgs e)
        {
            // Returns early when the dialog is stale, another change is running, the account is
            // disabled, or the checkbox is no longer in this dialog's visual tree, which filters
            // out events from checkboxes that RenderRows has already removed.
            if (!owner.IsCurrent() || owner.busy || !account.Enabled || (object?)check.GetVisualRoot() != owner.dialog) return;
            // busy is set before RenderRows, so the rebuilt checkboxes come out disabled and the
            // search box is locked, blocking a second change.
            owner.busy = true;
            owner.search.IsEnabled = false;
            owner.RenderRows();
            try
            {
                // The checkbox's current state is sent, with a null state sent as false.
                await owner.client.SetAccountQianchuanAsync(account.Id, check.IsChecked.GetValueOrDefault(), owner.lifetime.Token);
                if (!owner.IsCurrent()) return;
                // The whole list is fetched again so rows reflect the server's state; they are
                // redrawn in the finally block.
                var refreshed = await owner.client.ListAccountsAsync(owner.lifetime.Token);
                owner.accounts = refreshed;
                if (!owner.IsCurrent()) return;
                owner.status.Text = "权限已更新，目标账号刷新即可生效。";
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                if (owner.IsCurrent()) owner.status.Text = error.Message;
            }
            finally
            {
                // busy is always cleared, even when the dialog went stale, but controls are
                // touched only while it is current.
                owner.busy = false;
                if (owner.IsCurrent())
                {
                    owner.search.IsEnabled = true;
                    owner.RenderRows();
                }
            }
        }
    }

    private sealed partial class QuickStudioPage
    {
        public QuickStudioSession studio;
        public ComposerViewModel c;
        public MainWindow owner;
        public Grid root;
        public FileInputBehavior sourceInput;
        public Func<StyleStudioCard> selectedStyle;
        public bool sourcesOpen;
        public bool compact;
        public Border left;
        public Border sourceBackdrop;
        public Button sourceToggle;
        public string shownPath;
        public double actualRatio;
        public Grid imageArea;
        public Border frame;
        public string selectedMaterial;
        public (object, string)[] renderedSources;
        public WrapPanel tiles;
        public TextBlock sourceCount;
        public ScrollViewer tileScroll;
        public TextBlock sourceSummary;
        public Button @add;
        public Button reset;
        public Button change;
        public TextBlock personLabel;
        public string portraitPath;
        public ContentControl portrait;
        public TextBlock personHint;
        public ContentControl stageImage;
        public TextBlock stageRatio;
        public StackPanel empty;
        public TextBlock stageLabel;
        public TextBlock stageFooter;
        public WrapPanel resultActions;
        public Button previous;
        public Button next;
        public TextBlock resultIndex;
        public StackPanel taskPanel;
        public ProgressBar progress;
        public TextBlock taskText;
        public Button cancel;
        public Button recover;
        public NotifyCollectionChangedEventHandler sourcesChanged;
        public ScrollViewer viewport;
        public Grid stage;
        public Grid compactToolbar;
        public Control stylePanel;

        internal void ClearAll()
        {
            // Does nothing unless the studio is editable. Extras are copied to an array first so
            // the loop does not enumerate a collection that RemoveImageSlot may change.
            if (!studio.Editable) return;
            foreach (var extra in c.ExtraImages.ToArray()) c.RemoveImageSlot(extra);
            c.RemovePrimaryImage();
            studio.SetMessage("");
        }

        internal ImageAppendResult AppendLimited(IReadOnlyList<string> paths)
        {
            // When not editable, every offered path is counted as dropped and none accepted.
            if (!studio.Editable) return new(0, paths.Count, Array.Empty<string>());
            // Six images at most: with four present and five offered, remaining is 2, two paths
            // are passed on and the other three are added to the dropped count.
            var remaining = Math.Max(0, 6 - c.AllImagePaths.Count);
            c.ClearPhotoBatch();
            var result = c.AppendImagePathsDetailed(paths.Take(remaining).ToArray());
            return new(result.Accepted, result.DroppedByLimit + Math.Max(0, paths.Count - remaining), result.Unreadable);
        }

        internal bool IsEditable() => studio.Editable;

        internal Task UseAuto() => studio.UseAuto(selectedStyle());

        internal void OnCustomizeClicked(object? sender, RoutedEventArgs e) => studio.UseOutfit();

        /// <summary>
        /// Add tiles and tiles without a path are left out.
        /// </summary>
        internal IReadOnlyList<string> UploadedImagePaths()
            => c.ImageTiles.Where(x => !x.ShowsAddTile && x.Path != null).Select(x => x.Path).ToArray();

        /// <summary>
        /// The drawer can be open only in compact layout; outside compact the left panel is always
        /// visible and the backdrop hidden.
        /// </summary>
        internal void SetSourceDrawer(bool show, bool restoreFocus = false)
        { sourcesOpen = compact && show; left.IsVisible = !compact || sourcesOpen; sourceBackdrop.IsVisible = sourcesOpen; sourceToggle.Content = sourcesOpen ? "收起素材与人物" : "素材与人物"; if (restoreFocus) sourceToggle.Focus(); }

        internal void OnSourceToggleClicked(object? sender, RoutedEventArgs e) => SetSourceDrawer(!sourcesOpen);

        /// <summary>
        /// Pressing the backdrop closes the drawer and returns focus to the toggle.
        /// </summary>
        internal void OnSourceBackdropPressed(object? sender, PointerPressedEventArgs e)
        { SetSourceDrawer(false, true); e.Handled = true; }

        internal void OnSourceBackdropKeyDown(object? sender, KeyEventArgs e)
        { if (e.Key == Key.Escape && sourcesOpen) { SetSourceDrawer(false, true); e.Handled = true; } }

        /// <summary>
        /// AppendLimited and CanApplyImages are passed as callbacks, and the studio's lifetime
        /// token bounds the work.
        /// </summary>
        internal Task ApplyAsync(IReadOnlyList<string> paths)
            => owner.PhotoApplyImagesAsync(root, paths, AppendLimited, true, studio.Lifetime.Token, CanApplyImages);

        internal bool CanApplyImages() => studio.Editable;

        internal bool CanEditSources() => studio.Editable;

        internal void OnFrameKeyDown(object? sender, KeyEventArgs e)
        {
            // Any modifier key leaves the event unhandled.
            if (e.KeyModifiers != KeyModifiers.None) return;
            // Enter or Space is marked handled even when no image is shown to preview.
            if (e.Key == Key.Enter || e.Key == Key.Space) { if (shownPath != null) owner.OpenImagePreview(shownPath); e.Handled = true; return; }
            // Arrow keys wrap around. Adding Count before the modulo keeps the index non-negative,
            // so Left from 0 of 3 gives (0 - 1 + 3) % 3 = 2.
            if ((e.Key == Key.Left || e.Key == Key.Right) && studio.Results.Count > 1) { studio.ResultIndex = (studio.ResultIndex + (e.Key == Key.Left ? -1 : 1) + studio.Results.Count) % studio.Results.Count; e.Handled = true; }
        }

        internal void ShowPreviousResult() { var n = studio.Results.Count; if (n > 1) studio.ResultIndex = (studio.ResultIndex - 1 + n) % n; }

        internal void ShowNextResult() { var n = studio.Results.Count; if (n > 1) studio.ResultIndex = (studio.ResultIndex + 1) % n; }

        /// <summary>
        /// An out-of-range index yields the default value, and then nothing is revealed.
        /// </summary>
        internal void RevealResult() { var p = studio.Results.ElementAtOrDefault(studio.ResultIndex); if (p != null) MacShell.Reveal(p); }

        internal void ShowTaskHistory() => owner.Navigate("任务历史");

        internal void ShowTaskHistoryFromActions() => owner.Navigate("任务历史");

        internal void RefreshPreviewFrame()
        {
            // A measured ratio wins; otherwise the index picks width over height: 1 is 3:4, 2 is
            // 9:16, 3 is 16:9, 4 is square, and anything else falls back to 3:4.
            var aspectRatio = actualRatio > 0 ? actualRatio : c.ImageAspectRatioIndex switch
            {
                1 => 0.75,
                2 => 0.5625,
                3 => 16d / 9d,
                4 => 1d,
                _ => 0.75
            };
            // Height is capped at 640, and both bounds are floored at 1 so an unmeasured area
            // never yields a zero-size frame.
            var availableHeight = Math.Min(640, Math.Max(1, imageArea.Bounds.Height));
            var availableWidth = Math.Max(1, imageArea.Bounds.Width);
            // Fits the frame inside the area: with a 1000x500 area and a 16/9 ratio, height is
            // min(500, 562.5) = 500 and width is floor(888.9) = 888.
            frame.Height = Math.Floor(Math.Min(availableHeight, availableWidth / aspectRatio));
            frame.Width = Math.Floor(frame.Height * aspectRatio);
        }

        internal void OnImageAreaSizeChanged(object? sender, SizeChangedEventArgs e) => RefreshPreviewFrame();
    }
}
