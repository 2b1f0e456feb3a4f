/*
 * Supplies the style library's batch and dialog plumbing: a periodic check that starts tracking
 * while photos are pending, a scope that ties one batch run to the selected style and open detail,
 * a four-second timer wrapper, and dialog forms that own bitmaps, cleanup actions and background
 * work. Batch scopes and dialog forms each link their own cancellation source to the view's
 * lifetime token, so ending the view cancels both. Open dialogs suspend the periodic check, and
 * closing a dialog releases everything it owns.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AIVideoStudio.Core.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// Dialog windows currently open; while any is present Tick does no tracking, and an
        /// OwnedForm removes its window here when it closes.
        /// </summary>
        private readonly HashSet<Window> dialogs = new();
        /// <summary>
        /// Refilters only when no style is selected, so changing this input while a style's detail
        /// is open leaves the list as it is.
        /// </summary>
        private void ApiInput_Changed(object? _, SelectionChangedEventArgs? __)
        {
            if (selected is null)
                Filter();
        }

        /// <summary>
        /// Same rule as the API input: no refilter while a style is selected.
        /// </summary>
        private void UsageInput_Changed(object? _, SelectionChangedEventArgs? __)
        {
            if (selected is null)
                Filter();
        }

        /// <summary>
        /// Returns at once while a load or tracking pass is running, a dialog is open or the view
        /// is no longer owned, and calls Track only if some photo is pending or awaiting analysis.
        /// </summary>
        private async void Tick(object? _, EventArgs __)
        {
            if (busy || trackingBusy || dialogs.Count != 0 || !Owns()) return;
            if (styles.Any(s => s.Photos.Any(p => Pending(p) || AnalysisPending(p))))
                await Track();
        }

        private sealed record BatchConfiguration(string Group, string Policy, string Gender,
            AIVideoStudio.Core.Services.CloudGarmentClient.BoardModelReference Model, LibraryModel ClientModel);

        /// <summary>
        /// Scopes one batch run; constructing it bumps the progress version, snapshots the detail
        /// version and photo id, and makes it the view's single active operation, displacing any
        /// earlier one.
        /// </summary>
        private sealed class BatchOperation : IDisposable
        {
            private readonly StyleLibraryView view;
            private readonly StyleLibraryStyle style;
            private readonly int detail;
            private readonly string photo;
            private bool disposed;
            internal readonly CancellationTokenSource Lifetime;
            internal readonly CancellationToken Token;
            /// <summary>
            /// Becomes false as soon as a newer operation replaces this one, another style is
            /// selected, the detail version moves or the photo id changes; for example, a detail
            /// captured at version 3 stops being current once detailVersion reaches 4.
            /// </summary>
            internal bool Current => view.Owns() && !Lifetime.IsCancellationRequested &&
                ReferenceEquals(view.batchOperation, this) && ReferenceEquals(view.selected, style) &&
                view.detailVersion == detail && view.photoId == photo;
            internal BatchOperation(StyleLibraryView view, StyleLibraryStyle style)
            {
                this.view = view;
                this.style = style;
                view.batchProgressVersion++;
                detail = view.detailVersion;
                photo = view.photoId;
                Lifetime = CancellationTokenSource.CreateLinkedTokenSource(view.lifetime.Token);
                Token = Lifetime.Token;
                view.batchOperation = this;
            }
            /// <summary>
            /// Throws OperationCanceledException carrying Token, so a stale batch unwinds through
            /// the cancellation path.
            /// </summary>
            internal void Check()
            {
                view.Check();
                if (!Current) throw new OperationCanceledException(Token);
            }
            internal void Cancel() => Lifetime.Cancel();
            /// <summary>
            /// Runs at most once; it clears the view's slot only if this is still the active
            /// operation, so disposing a displaced operation leaves the newer one registered.
            /// </summary>
            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                Lifetime.Cancel();
                if (ReferenceEquals(view.batchOperation, this))
                {
                    view.batchOperation = null;
                    if (view.Owns()) Dispatcher.UIThread.Post(() => view.RefreshBatchProgress());
                }
                Lifetime.Dispose();
            }
        }

        private sealed record BatchReview(string Fingerprint, string[] Selected, int Unit, int Cost);

        private sealed class BatchTimer : IDisposable
        {
            /// <summary>
            /// Ticks on the UI dispatcher every four seconds once Start is called.
            /// </summary>
            private readonly DispatcherTimer timer = new()
            {
                Interval = TimeSpan.FromSeconds(4)
            };
            internal Func<Task> Tick;
            internal BatchTimer() => timer.Tick += OnTick;
            private async void OnTick(object? _, EventArgs __)
            {
                // Copies the delegate first, so a Dispose that nulls Tick between the check and
                // the call cannot cause a null invocation.
                var tick = Tick;
                if (tick is not null) await tick();
            }
            internal void Start() => timer.Start();
            internal void Stop() => timer.Stop();
            public void Dispose()
            {
                timer.Stop();
                timer.Tick -= OnTick;
                Tick = null;
            }
        }

        private sealed partial class OwnedForm : IDisposable
        {
            internal readonly Window Window;
            internal readonly StackPanel Form;
            private readonly ScrollViewer initialScroll;
            internal readonly CancellationTokenSource Cancellation;
            private readonly StyleLibraryView view;
            private readonly CancellationTokenRegistration parentCancellation;
            private readonly bool drainOwnedWork;
            private bool closed;
            private bool released;
            internal readonly TextBlock Message = T("", 13);
            internal readonly HashSet<Bitmap> Bitmaps = new();
            internal readonly HashSet<Action> Releases = new();
            private readonly HashSet<Task> ownedWork = new();
            internal OwnedForm(StyleLibraryView view, string title, string name, CancellationToken parent = default)
            {
                this.view = view;
                // A cancelable parent token selects the mode that tracks and drains owned work and
                // applies the dark theme below.
                drainOwnedWork = parent.CanBeCanceled;
                Cancellation = CancellationTokenSource.CreateLinkedTokenSource(view.lifetime.Token, parent);
                Form = new() { Spacing = 14, Margin = new(20) };
                initialScroll = new() { Content = Form };
                Window = new()
                {
                    Title = title,
                    Name = name,
                    Width = 600,
                    Height = 620,
                    MinWidth = 360,
                    MinHeight = 320,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = Brush.Parse("#1B2026"),
                    Content = initialScroll
                };
                if (parent.CanBeCanceled)
                {
                    Window.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
                    Window.Foreground = Brush.Parse("#F2F3F5");
                    Window.FontFamily = view.owner.FontFamily;
                }
                // Closing marks the form closed, releases owned resources, removes the window from
                // the view's dialog set, clears dialogMessage only if it still points at this
                // form's Message, and detaches content.
                Window.Closed += (_, _) =>
                {
                    closed = true;
                    Release();
                    view.dialogs.Remove(Window);
                    if (ReferenceEquals(view.dialogMessage, Message)) view.dialogMessage = null;
                    Window.Content = null;
                };
                // The token callback can run on any thread, so closing is posted to the UI thread
                // and skipped if the window is already hidden.
                parentCancellation = parent.Register(() => Dispatcher.UIThread.Post(() =>
                {
                    if (Window.IsVisible) Window.Close();
                }));
            }

            /// <summary>
            /// Pairs the bitmap with a local release action that clears the image source before
            /// disposing, so the image never shows a disposed bitmap.
            /// </summary>
            internal void Own(Image image, Bitmap bitmap)
            {
                Bitmaps.Add(bitmap);
                Releases.Add(Release);
                void Release()
                {
                    image.Source = null;
                    // Remove succeeds only once, so the bitmap is disposed at most once even when
                    // both release paths run.
                    if (Bitmaps.Remove(bitmap)) bitmap.Dispose();
                    Releases.Remove(Release);
                }
            }

            /// <summary>
            /// Guarded by released so a second call does nothing; cancelling first lets running
            /// work observe the close before resources go.
            /// </summary>
            private void Release()
            {
                if (released) return;
                released = true;
                Cancellation.Cancel();
                // Iterates a copy because each release action removes itself from Releases during
                // the loop.
                foreach (var release in Releases.ToArray()) release();
                Releases.Clear();
                foreach (var bitmap in Bitmaps.ToArray()) bitmap.Dispose();
                Bitmaps.Clear();
            }

            // Ends a `using` dialog scope: stops listening to the parent token and releases what
            // the form still owns.
            public void Dispose()
            {
                // Unregisters first so a later parent cancellation no longer posts a close for
                // this window.
                parentCancellation.Dispose();
                Release();
            }

            internal void Check()
            {
                view.Check();
                // A hidden window or a requested cancellation both end the dialog's work with
                // OperationCanceledException.
                if (!Window.IsVisible || Cancellation.IsCancellationRequested)
                    throw new OperationCanceledException();
            }

            internal Task Run(Func<Task> operation)
            {
                // In draining mode a closed form starts nothing and returns an already completed
                // task.
                if (drainOwnedWork && closed) return Task.CompletedTask;
                var work = view.Run(operation, () => Cancellation.IsCancellationRequested);
                if (drainOwnedWork)
                {
                    ownedWork.Add(work);
                    // Removal is posted to the UI thread because the continuation may run
                    // elsewhere and the set is used from the UI thread.
                    work.ContinueWith(_ => Dispatcher.UIThread.Post(() => ownedWork.Remove(work)));
                }
                return work;
            }

            internal void DetachForm()
            {
                // Clearing both the scroll viewer and the window leaves Form without a parent,
                // which Avalonia requires before it can be added to another container.
                initialScroll.Content = null;
                Window.Content = null;
            }
        }
    }
}
