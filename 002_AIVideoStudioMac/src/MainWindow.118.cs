using Avalonia;
using Avalonia.Controls;
using AIVideoStudio.Core.Services;
using static AIVideoStudio.App.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Avalonia.Controls.Window
{
    private sealed partial class StyleLibraryView
    {
        internal sealed partial class CoverPanel
        {
            internal bool IsLivePublication(PublicStyle x)
            {
                // A withdrawal time of zero means the publication is still live.
                return x.SourceStyleId == style.StyleId && x.WithdrawnAt == 0;
            }

            internal bool IsPublicationOf(PublicStyle x)
            {
                return x.SourceStyleId == style.StyleId;
            }

            internal void Apply(StyleLibraryStyle value)
            {
                // The form is checked before any state changes, so a closed form never receives
                // late results.
                form.Check();
                current = value;
                mcp.Update(value);
                // Only refresh the detail pane while the selection is still this style.
                if (mcp.selected?.StyleId == value.StyleId)
                {
                    mcp.selected = value;
                    mcp.ShowDetail(value);
                }
            }

            internal void Refresh()
            {
                if (form.Cancellation.IsCancellationRequested) return;
                var published = mcp.publicStyles.Any(PublishMatches);
                publishing.Text = published ? "已发布为公共风格" : "尚未发布 / 已撤回";
                publish.Content = published ? "撤回公共风格" : "发布公共风格";
                var job = mcp.coverWork.GetValueOrDefault(style.StyleId);
                // Buttons stay locked while a job runs, while a cover is being prepared, and while
                // an upload or clear is in flight.
                var active = preparing || mutating || job is { Running: true };
                // Generation stays available for an unfinished job even without models or photos,
                // because resuming needs neither.
                generation.IsEnabled = !active
                    && (job is { Completed: false }
                        || publicModels.Count > 0 && current.Photos.Count > 0);
                generation.Content = job is { Completed: false, Generated: not null }
                    ? "重试保存原封面"
                    : job is { Completed: false }
                    ? "继续原封面任务"
                    : "生成封面";
                // While a job is unfinished, changing the model, uploading or clearing is blocked
                // so the pending job's target cannot shift under it.
                modelSelect.IsEnabled = !active && job is not { Completed: false };
                upload.IsEnabled = !active && job is not { Completed: false };
                clear.IsEnabled = !active && current.Cover != null && job is not { Completed: false };
                // Publish stays enabled once published so the same button can withdraw, even if
                // the cover has since been cleared.
                publish.IsEnabled = !active && (published || current.Cover != null);
                if (job is not null) form.Message.Text = job.Status;
            }

            internal bool PublishMatches(PublicStyle style)
            {
                return style.SourceStyleId == this.style.StyleId && style.WithdrawnAt == 0;
            }

            internal IReadOnlyList<ImagePreviewEntry> Covers()
            {
                if (current.Cover != null)
                    return
                    [
                        new ImagePreviewEntry("公共封面", ct => mcp.client.CoverAsync(current.StyleId, current.Cover, ct))
                    ];
                return [];
            }

            internal bool Alive()
            {
                return mcp.Owns() && !form.Cancellation.IsCancellationRequested && form.Window.IsVisible;
            }

            internal void Layout()
            {
                // Below 560 pixels the controls stack under the preview in a single column.
                var narrow = form.Window.Bounds.Width < 560;
                columns.ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : "0.9*,1.1*");
                columns.RowDefinitions = new RowDefinitions(narrow ? "Auto,Auto" : "Auto");
                Grid.SetColumn(controlsColumn, narrow ? 0 : 1);
                Grid.SetRow(controlsColumn, narrow ? 1 : 0);
                // The wide preview grows with the window: a height of 500 gives 140, raised to
                // 180; 600 gives 240; 700 gives 340, capped at 300.
                preview.Height = narrow
                    ? 160
                    : Math.Clamp(form.Window.Bounds.Height - 360, 180, 300);
            }

            // Recomputes the column layout without any network fetch.
            internal void WindowResized(object? sender, SizeChangedEventArgs args) => Layout();

            internal void RefreshTimer(object? sender, EventArgs args)
            {
                // A hidden window skips both the fetch and the control update.
                if (!form.Window.IsVisible) return;
                var worker = mcp.coverWork.GetValueOrDefault(style.StyleId)?.Updated;
                // The reference check fires only once per new result object, so the timer does not
                // refetch on every tick.
                if (worker != null && !ReferenceEquals(shown, worker))
                {
                    shown = worker; current = worker;
                    form.Run(RefreshAsync);
                }
                Refresh();
            }

            internal void WindowOpened(object? sender, EventArgs args)
            {
                // The timer starts on open so the panel picks up job progress made while the
                // window was closed.
                timer.Start();
                form.Run(LayoutAsync);
            }

            internal async Task RunCoverAsync()
            {
                if (preparing || mutating) return;
                // An unfinished job for this style is resumed as it stands rather than replaced,
                // so a retry keeps its generated image and original inputs.
                if (mcp.coverWork.TryGetValue(style.StyleId, out var work) && !work.Completed)
                {
                    mcp.RunCover(work);
                    Refresh();
                    return;
                }
                if (modelSelect.SelectedItem is not LibraryModel public_model)
                    throw new InvalidOperationException("请选择公用模特。");
                // Setting the flag before the first await blocks a second click from starting a
                // parallel preparation.
                preparing = true;
                Refresh();
                try
                {
                    var remote = await mcp.client.GetAsync(style.StyleId, form.Cancellation.Token);
                    // Each await is followed by a check so a form closed mid-request stops before
                    // using the result.
                    form.Check();
                    var hero = StyleHeroPhoto.Primary(remote)
                        ?? throw new InvalidOperationException("风格没有可用的 Hero / 代表照片。");
                    var model_identity = await ModelLibraryIdentity.ResolveAsync(models, public_model,
                        cancellationToken: form.Cancellation.Token);
                    form.Check();
                    if (string.IsNullOrWhiteSpace(model_identity))
                        throw new InvalidOperationException("公用模特身份读取失败。");
                    var image = await mcp.client.PhotoAsync(remote.StyleId, hero, cancellationToken: form.Cancellation.Token);
                    form.Check();
                    var safe = StyleReferenceFaceBlur.PrepareHeadSafe(image, System.IO.Path.Combine(directory, "reference-head-mask"),
                        message => Logger.Write(message), false, false);
                    // A read failure falls back to the style environment instead of failing the
                    // whole generation, so a transient blip degrades rather than breaks.
                    string? live_scene = null;
                    if (remote.Background != null)
                    {
                        try
                        {
                            live_scene = await mcp.client.BackgroundAsync(remote.StyleId, remote.Background, form.Cancellation.Token);
                            form.Check();
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception error)
                        {
                            form.Check();
                            Logger.Write("封面当前背景读取失败，回退风格环境：" + error.Message);
                        }
                    }
                    var store = new StyleMakeupStore(System.IO.Path.Combine(AppPaths.RootDirectory, "style-library-cache", "style-makeup", accountScope));
                    var makeup = await store.SyncAsync(mcp.client, remote, form.Cancellation.Token, () => form.Check());
                    form.Check();
                    var generator = new CoverPosterGenerator(http, billing, directory, mcp.Check, message => Logger.Write(message));
                    // A fresh file name per attempt keeps earlier outputs from being overwritten.
                    var output = System.IO.Path.Combine(directory, Guid.NewGuid().ToString("N") + ".png");
                    var new_work = new CoverWork(remote, public_model, model_identity, safe, output, live_scene, makeup, generator);
                    // The job is registered before it starts so the timer and Refresh see it at
                    // once and lock the controls.
                    mcp.coverWork[style.StyleId] = new_work;
                    mcp.RunCover(new_work);
                }
                finally
                {
                    // The flag is cleared even when a step throws; otherwise every control would
                    // stay disabled.
                    preparing = false;
                    // After cancellation the form is closing, so its controls are not touched
                    // again.
                    if (!form.Cancellation.IsCancellationRequested) Refresh();
                }
            }

            internal async Task PickAsync()
            {
                // Upload is refused while any cover work is running or another action is pending.
                if (mutating || preparing || mcp.coverWork.TryGetValue(style.StyleId, out var work) && work.Running) return;
                mutating = true; Refresh();
                try
                {
                    IReadOnlyList<string> selected;
                    if (mcp.owner.StyleLibraryImagePicker is not null)
                        selected = await mcp.owner.StyleLibraryImagePicker();
                    else selected = await mcp.owner.picker.PickImagesAsync().WaitAsync(form.Cancellation.Token);
                    form.Check();
                    var file = selected.FirstOrDefault();
                    // A cancelled picker returns no file; the finally block still unlocks the
                    // controls.
                    if (string.IsNullOrEmpty(file)) return;
                    Apply(await mcp.client.UploadCoverAsync(style.StyleId, file, form.Cancellation.Token));
                    form.Check();
                    await RefreshAsync();
                }
                finally { mutating = false; if (!form.Cancellation.IsCancellationRequested) Refresh(); }
            }

            internal async Task ClearAsync()
            {
                if (mutating || preparing || mcp.coverWork.TryGetValue(style.StyleId, out var work) && work.Running) return;
                mutating = true; Refresh();
                try
                {
                    Apply(await mcp.client.ClearCoverAsync(style.StyleId, form.Cancellation.Token));
                    await RefreshAsync();
                }
                finally { mutating = false; if (!form.Cancellation.IsCancellationRequested) Refresh(); }
            }
        }
    }
}
