/*
 * Supports the model library screen of the main window. A grooming dialog session loads its board,
 * reference and result previews, then builds a style picker from the private and public cloud
 * style lists. Small helper classes hold the state that event handlers, layout, filtering, cards
 * and thumbnails need, and forward their work to ModelLibraryView methods. Their fields are
 * declared with null! and must be assigned by whoever creates them before any method runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class ModelLibraryView
    {
        internal sealed partial class GroomingDialogSession
        {
            /// <summary>
            /// Restores a pending job's board, description, result and status when one exists;
            /// otherwise it asks ModelGroomingStore for the board of the model being edited. It
            /// shows whichever previews it can, then fills the style picker. Cancellation ends the
            /// load silently, and any other failure leaves only a notice that the styles are
            /// unsynced. The finally block clears loadingAsset and refreshes the buttons on every
            /// path.
            /// </summary>
            internal async Task LoadAsync()
            {
                try
                {
                    if (pending != null)
                    {
                        board = pending.BoardPath;
                        description.Text = pending.Description;
                        lastResult = pending.ResultPath;
                        // When the pending job carries an error, that error is shown instead of
                        // the default resume notice.
                        state.Text = pending.Error ?? "原妆发任务待恢复，继续将沿用原始配置，不重新提交。";
                    }
                    else if (editing is not null)
                    {
                        // EnsureAlive follows each awaited remote step so that later UI work only
                        // runs while the session still stands.
                        board = await ModelGroomingStore.EnsureBoardAsync(view.client, model, editing, ct);
                        EnsureAlive();
                    }
                    if (board != null)
                        await ShowPreviewAsync(boardPreview, board);
                    // The reference and result previews load only when their file is on disk,
                    // while the board preview has no existence check.
                    if (head != null && File.Exists(head))
                        await ShowPreviewAsync(referencePreview, head);
                    if (lastResult != null && File.Exists(lastResult))
                    {
                        resultPreview.IsVisible = true;
                        await ShowPreviewAsync(resultPreview, lastResult);
                    }
                    // Clearing the flag here lets the buttons work before the slower style-list
                    // fetch; the finally block clears it again for paths that fail earlier.
                    loadingAsset = false;
                    RefreshButtons();
                    AppSettings settings = AIVideoStudio.App.Services.CloneCurrentSettings();
                    settings.CloudBaseUrl = ModelBaseUrl;
                    // Uses the owner's StyleLibraryHttpClient when it is set, else context.Http. A
                    // missing account token becomes an empty string, and the cache lives under the
                    // app root.
                    var styleClient = new CloudStyleLibraryClient(
                        view.owner.StyleLibraryHttpClient ?? context.Http,
                        ModelBaseUrl,
                        settings.CloudAccountToken ?? "",
                        Path.Combine(AppPaths.RootDirectory, "style-library-cache"));
                    var privateStyles = new List<StyleLibraryStyle>();
                    var publicStyles = new List<PublicStyle>();
                    // Each list has its own try, so if the private list fails the public list is
                    // still fetched. Cancellation is not caught here and reaches the outer
                    // handler.
                    try
                    {
                        privateStyles = await styleClient.ListAsync(ct);
                        EnsureAlive();
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        AIVideoStudio.App.Services.Logger.Write("模特妆发：私有风格列表失败：" + ex.Message);
                    }
                    // Only non-admin sessions fetch public styles; admins see their private list
                    // alone.
                    if (!CloudAdmin.IsSignedInAsAdmin(settings))
                    {
                        try
                        {
                            publicStyles = [.. await styleClient.PublicListAsync(ct)];
                            EnsureAlive();
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            AIVideoStudio.App.Services.Logger.Write("模特妆发：公共风格列表失败：" + ex.Message);
                        }
                    }
                    EnsureAlive();
                    // Ordinal set of live private style ids, used to hide public styles that were
                    // published from a style the user already owns.
                    var privateIds = privateStyles
                        .Where(x => x.DeletedAt == 0)
                        .Select(x => x.StyleId)
                        .ToHashSet(StringComparer.Ordinal);
                    // The empty-id "no style" entry is added before AddRange, so the sorted styles
                    // follow it and it stays first. Example: private "B" and "A", plus a public
                    // "C" whose SourceStyleId is A's id, give [none, A, B]. C is dropped, and
                    // DistinctBy keeps a private entry over a public one with the same id because
                    // private entries come first in the Concat.
                    var choices = new List<GroomingChoice> { new GroomingChoice("", "不绑定风格 · 按参考图制作", false) };
                    choices.AddRange(privateStyles
                        .Where(x => x.DeletedAt == 0)
                        .Select(x => new GroomingChoice(x.StyleId, x.Name + " · 我的风格", false))
                        .Concat(publicStyles
                            .Where(x => x.WithdrawnAt == 0 && (string.IsNullOrWhiteSpace(x.SourceStyleId) || !privateIds.Contains(x.SourceStyleId)))
                            .Select(x => new GroomingChoice(x.PublicId, x.DisplayTitle + " · 公共风格", true)))
                        .DistinctBy(x => x.Id)
                        .OrderBy(x => x.Name, StringComparer.CurrentCulture));
                    // Keeps the previous selection across reloads. An id missing from the new list
                    // gets a placeholder entry at the end, so the binding is not lost.
                    var id = (styles.SelectedItem as GroomingChoice)?.Id ?? "";
                    if (id.Length > 0 && !choices.Any(x => x.Id == id))
                        choices.Add(new GroomingChoice(id, "原绑定风格 · 暂未同步", false));
                    styles.ItemsSource = choices;
                    // FindIndex returns -1 when nothing matches, and Math.Max turns that into 0,
                    // the no-style entry.
                    styles.SelectedIndex = Math.Max(0, choices.FindIndex(x => x.Id == id));
                    styleState.Text = "";
                    RefreshButtons();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception)
                {
                    // The failure notice is written only if the session is still alive.
                    if (IsAlive())
                        styleState.Text = "风格列表暂未同步，仍可不绑定风格制作妆发。";
                }
                finally
                {
                    loadingAsset = false;
                    RefreshButtons();
                }
            }

            /// <summary>
            /// The load task is added to work rather than awaited, so the session can track the
            /// reload.
            /// </summary>
            internal void OnReloadClick(object? sender, EventArgs e)
            {
                RefreshButtons();
                work.Add(LoadAsync());
            }
        }

        /// <summary>
        /// Runs an action through the session's RunOperationAsync and keeps its task in
        /// session.work only while it is running. The finally block removes it even when the action
        /// throws.
        /// </summary>
        internal sealed class TrackedAction
        {
            public Func<Task> action = null!;
            public GroomingDialogSession session = null!;

            internal async Task RunTrackedAsync()
            {
                var task = session.RunOperationAsync(action);
                session.work.Add(task);
                try
                {
                    await task;
                }
                finally
                {
                    session.work.Remove(task);
                }
            }
        }

        /// <summary>
        /// Writes message to the session's status text, doing nothing once the session is no longer
        /// alive.
        /// </summary>
        internal sealed class StatusMessage
        {
            public string message = "";
            public GroomingDialogSession session = null!;

            internal void Show()
            {
                if (session.IsAlive())
                    session.state.Text = message;
            }
        }

        /// <summary>
        /// Event and command targets for the library view. pickerMode skips the portrait summary
        /// restore, and in picker mode it stops the view before login.
        /// </summary>
        internal sealed class ViewHandlers
        {
            public ModelLibraryView view = null!;
            public bool pickerMode;
            public MainWindow owner = null!;

            internal Task AddModel() => view.Edit(null);

            internal Task AddDigitalHuman() => view.OpenDigitalHuman(null);

            internal async Task RefreshAsync()
            {
                await view.Refresh();
                if (!pickerMode)
                    await view.RestorePortraitSummary();
            }

            internal async Task LoginAsync()
            {
                if (pickerMode)
                    view.Stop();
                await owner.Login();
            }

            internal Task StopAsync()
            {
                view.Stop();
                return Task.CompletedTask;
            }

            internal void OnGallerySizeChanged(object? sender, SizeChangedEventArgs e) => view.ArrangeGallery();

            internal void OnSearchChanged(object? sender, TextChangedEventArgs e) => view.Filter();

            internal void OnFilterChanged(object? sender, SelectionChangedEventArgs e) => view.Filter();

            internal async void OnSourceChanged(object? sender, SelectionChangedEventArgs e)
            {
                await view.Refresh();
            }

            /// <summary>
            /// Does nothing while the view is inactive; otherwise it refreshes like RefreshAsync.
            /// </summary>
            internal async void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
            {
                if (!view.Active)
                    return;
                await view.Refresh();
                if (!pickerMode)
                    await view.RestorePortraitSummary();
            }

            /// <summary>
            /// Detaching from the visual tree cancels the view's pending reads.
            /// </summary>
            internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e) => view.reads.Cancel();
        }

        internal sealed class ResponsiveLayout
        {
            public StackPanel content = null!;
            public Grid heading = null!;
            public WrapPanel actions = null!;
            public Grid filters = null!;
            public ViewHandlers handlers = null!;

            /// <summary>
            /// Switches between a one-row and a two-row header and filter layout. Example: with a
            /// root 800 wide and margins of 24 and 24, the width is 752, which is under 760, so the
            /// layout is narrow. In narrow mode the actions go below the heading, search spans both
            /// filter columns on row 0, and source and gender share row 1. In wide mode source,
            /// search and gender sit on one row in columns 160, * and 120.
            /// </summary>
            internal void OnSizeChanged(object? sender, SizeChangedEventArgs e)
            {
                var view = handlers.view;
                var narrow = view.Root.Bounds.Width - content.Margin.Left - content.Margin.Right < 760;
                heading.ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : "*,Auto");
                heading.RowDefinitions = new RowDefinitions(narrow ? "Auto,Auto" : "Auto");
                Grid.SetColumn(actions, narrow ? 0 : 1);
                Grid.SetRow(actions, narrow ? 1 : 0);
                filters.ColumnDefinitions = new ColumnDefinitions(narrow ? "*,120" : "160,*,120");
                filters.RowDefinitions = new RowDefinitions(narrow ? "Auto,Auto" : "Auto");
                Grid.SetRow(view.search, 0);
                Grid.SetColumn(view.search, narrow ? 0 : 1);
                Grid.SetColumnSpan(view.search, narrow ? 2 : 1);
                Grid.SetRow(view.source, narrow ? 1 : 0);
                Grid.SetColumn(view.source, 0);
                Grid.SetRow(view.gender, narrow ? 1 : 0);
                Grid.SetColumn(view.gender, narrow ? 1 : 2);
                // Rearranges the gallery after the column changes so the cards fit the new width.
                view.ArrangeGallery();
            }
        }

        /// <summary>
        /// Filter state for the gallery. filterVersion is passed to thumbnail loads along with ct.
        /// </summary>
        internal sealed class GalleryFilter
        {
            public ModelLibraryView view = null!;
            public string matchGender = "";
            public string query = "";
            public long filterVersion;
            public CancellationToken ct;

            /// <summary>
            /// Excludes only the model whose id equals the view's sixViewModelId.
            /// </summary>
            internal bool IsNotSixViewModel(LibraryModel model) => model.ModelId != view.sixViewModelId;

            /// <summary>
            /// An empty matchGender accepts any gender, and an empty query matches every name
            /// because Contains("") is true. Name matching ignores case.
            /// </summary>
            internal bool Matches(LibraryModel x) =>
                (matchGender.Length == 0 || x.Gender == matchGender) &&
                x.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
        }

        internal sealed class ModelCard
        {
            public LibraryModel model = null!;
            public GalleryFilter filter = null!;

            /// <summary>
            /// Always records the model as the guidance selection, but only picker mode goes on to
            /// Select it.
            /// </summary>
            internal Task SelectAsync()
            {
                filter.view.GuidanceSelectedModelId = model.ModelId;
                if (!filter.view.pickerMode)
                    return Task.CompletedTask;
                return filter.view.Select(model);
            }

            internal async void OnPhotoTapped(object? sender, TappedEventArgs e)
            {
                // Handled is set before the await, so the tap is marked handled before the preview
                // opens.
                e.Handled = true;
                await filter.view.PreviewOriginal(model);
            }

            internal async void OnPhotoKeyDown(object? sender, KeyEventArgs e)
            {
                // Only Enter and Space open the preview; other keys pass through unhandled.
                if (e.Key is not (Key.Enter or Key.Space))
                    return;
                e.Handled = true;
                await filter.view.PreviewOriginal(model);
            }

            internal Task ShowGroomingAsync() => filter.view.ShowGrooming(model);

            internal Task OpenDigitalHumanAsync() => filter.view.OpenDigitalHuman(model);

            internal Task EditAsync() => filter.view.Edit(model);

            internal Task DeleteAsync() => filter.view.Delete(model);
        }

        internal sealed partial class ModelThumbnail
        {
            public ContentControl photo = null!;
            public long loadVersion;
            public Bitmap? displayed;
            public ModelCard card = null!;

            /// <summary>
            /// Passes the thumbnail's loadVersion and the filter's filterVersion together with the
            /// target control to the view's LoadThumbnail.
            /// </summary>
            internal Task<Bitmap> LoadAsync(CancellationToken token) =>
                card.filter.view.LoadThumbnail(card.model, photo, loadVersion, card.filter.filterVersion, token);
        }
    }
}
