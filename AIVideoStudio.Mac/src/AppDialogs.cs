/*
 * Builds modal dialog windows from an AppDialogRequest and shows them one at a time for each
 * top-level window. Create lays out the window: the request kind picks a tone colour and label,
 * optional meta, detail and context content are stacked in order, and the cancel, secondary and
 * primary buttons each close the dialog with their own result. ShowAsync walks up to the root
 * owner and waits on that root's gate, so dialogs from a window and its child windows queue behind
 * each other. It drops message-kind requests repeated within 8 seconds, and it closes the open
 * dialog as Cancel once the owner hides, the token cancels or owns returns false.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Runtime.CompilerServices;

namespace AIVideoStudio.Mac;

internal static class AppDialogs
{
    /// <summary>
    /// Keys are held weakly, so a root window's queue and its gate are dropped once the window
    /// itself is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Queue> Queues = new();
    internal static Window Create(Window owner, AppDialogRequest request, Control? context = null)
    {
        // Kinds not listed, such as Info, fall through to the default tone and label.
        var (tone, label) = request.Kind switch
        {
            AppDialogKind.Success => ("#66CBA1", "已完成"),
            AppDialogKind.Warning => ("#E9BC70", "请留意"),
            AppDialogKind.Error => ("#EF888A", "操作未完成"),
            AppDialogKind.Danger => ("#EF888A", "确认操作"),
            AppDialogKind.Confirmation => ("#B7A1F8", "需要确认"),
            AppDialogKind.Action => ("#B7A1F8", "选择操作"),
            _ => ("#B7A1F8", "提示")
        };
        var dialog = DialogLayout.Fit(new Window
        {
            Name = request.Name,
            Title = request.Title,
            Width = 490,
            SizeToContent = SizeToContent.Height,
            MinHeight = 220,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#21252B"),
            Foreground = Brush.Parse("#F2F3F5"), FontFamily = owner.FontFamily
        }, owner);
        AutomationProperties.SetName(dialog, request.Title);
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock { Text = label, Foreground = Brush.Parse(tone), FontSize = 12 });
        content.Children.Add(new TextBlock
        {
            Name = "AppDialogTitle", Text = request.Title, FontSize = 22, FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new SelectableTextBlock
        {
            Name = "AppDialogMessage", Text = request.Message, FontSize = 14, TextWrapping = TextWrapping.Wrap
        });
        if (!string.IsNullOrWhiteSpace(request.Meta))
        {
            content.Children.Add(new TextBlock
            {
                Name = "AppDialogMeta", Text = request.Meta, FontSize = 12, Foreground = Brush.Parse("#B3BAC8"),
                TextWrapping = TextWrapping.Wrap
            });
        }

        if (!string.IsNullOrWhiteSpace(request.Detail))
        {
            content.Children.Add(new Expander
            {
                Name = "AppDialogDetails", Header = "技术详情", HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = new SelectableTextBlock { Text = request.Detail, FontSize = 12, TextWrapping = TextWrapping.Wrap }, IsExpanded = false
            });
        }

        // Caller-supplied context goes below every built-in block, including the details expander.
        if (context is not null) content.Children.Add(context);
        dialog.Classes.Add("app-dialog");
        var actions = new List<Control>();
        // Cancel is kept outside the if-block so that the Opened handler can focus it in
        // preference to the primary button.
        Button? cancel = null;
        if (request.Cancel is not null)
        {
            cancel = Button(request.CancelName, request.Cancel, AppDialogResult.Cancel);
            cancel.IsCancel = true;
            actions.Add(cancel);
        }
        if (request.Secondary is not null)
            actions.Add(Button("AppDialogSecondary", request.Secondary, AppDialogResult.Secondary));
        var primary = Button(request.PrimaryName, request.Primary, AppDialogResult.Primary);
        primary.Classes.Add(request.Kind == AppDialogKind.Danger ? "danger" : "primary");
        // Enter confirms only Success, Info and Error dialogs. Warning, Danger, Confirmation and
        // Action dialogs need an explicit click on the primary button.
        primary.IsDefault = request.Kind is AppDialogKind.Success or AppDialogKind.Info or AppDialogKind.Error;
        actions.Add(primary);
        dialog.Content =
            DialogLayout.WithFooter(content,
                DialogLayout.Actions(actions.ToArray()), new Thickness(26), 16);
        dialog.Opened += (_, _) => (cancel ?? primary).Focus();
        // Escape closes with Cancel even when the request defines no cancel button.
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            dialog.Close(AppDialogResult.Cancel);
        };
        return dialog;
        // Local function that captures dialog. The IsVisible check stops a second click from
        // closing a dialog that is already closed.
        Button Button(string name, string text, AppDialogResult result)
        {
            var b = new Button { Name = name, Content = text, MinHeight = 36, Padding = new Thickness(14, 8) };
            b.Click += (_, _) =>
            {
                if (dialog.IsVisible) dialog.Close(result);
            };
            return b;
        }
    }
    private sealed class Queue
    {
        internal readonly SemaphoreSlim Gate = new(1, 1);
        /// <summary>
        /// Maps each message request to the time its dialog closed. Lookups rely on
        /// AppDialogRequest's own equality.
        /// </summary>
        internal readonly Dictionary<AppDialogRequest, DateTimeOffset> Shown = new();
    }
    internal static async Task<AppDialogResult> ShowAsync(Window owner, AppDialogRequest request,
        Func<bool>? owns = null, CancellationToken token = default)
    {
        // Every dialog in an owner chain shares the root's queue, so a child window cannot open a
        // dialog over its parent's pending one.
        var root = owner;
        while (root.Owner is Window parent) root = parent;
        var queue = Queues.GetValue(root, static _ => new Queue());
        // Cancellation during the wait returns before the gate is held, which is why Release sits
        // in the later finally and not here.
        try { await queue.Gate.WaitAsync(token); }
        catch (OperationCanceledException) { return AppDialogResult.Cancel; }
        try
        {
            // Checked again after the wait, because the owner may have hidden or lost ownership
            // while this request was queued.
            if (!owner.IsVisible || token.IsCancellationRequested || owns?.Invoke() == false)
                return AppDialogResult.Cancel;
            var now = DateTimeOffset.UtcNow;
            // Example: a message closed at t=0 is suppressed if asked for again at t=5 and shown
            // again at t=9.
            foreach (var stale in queue.Shown.Where(x => now - x.Value > TimeSpan.FromSeconds(8))
                .Select(x => x.Key).ToArray()) queue.Shown.Remove(stale);
            var message = request.Kind is AppDialogKind.Success or AppDialogKind.Info
                or AppDialogKind.Warning or AppDialogKind.Error;
            // Only message kinds are deduplicated. Confirmations always show, and a suppressed
            // request returns None rather than Cancel.
            if (message && queue.Shown.ContainsKey(request)) return AppDialogResult.None;
            var dialog = Create(owner, request);
            // owns is a plain delegate with no change notification, so it is polled every 150 ms.
            var guard = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            guard.Tick += (_, _) =>
            {
                if (!owner.IsVisible || token.IsCancellationRequested || owns?.Invoke() == false)
                    dialog.Close(AppDialogResult.Cancel);
            };
            // The token callback can fire on any thread, so the close is posted to the UI thread.
            using var registration = token.Register(() => Dispatcher.UIThread.Post(() =>
            {
                if (dialog.IsVisible) dialog.Close(AppDialogResult.Cancel);
            }));
            try
            {
                guard.Start();
                var result = await dialog.ShowDialog<AppDialogResult>(owner);
                // The timestamp is taken after the dialog closes, so the 8-second window counts
                // from when it was dismissed.
                if (message) queue.Shown[request] = DateTimeOffset.UtcNow;
                // Cancellation or lost ownership at close time overrides whatever button was
                // clicked.
                return token.IsCancellationRequested || owns?.Invoke() == false
                    ? AppDialogResult.Cancel : result;
            }
            finally { guard.Stop(); }
        }
        finally { queue.Gate.Release(); }
    }
}
