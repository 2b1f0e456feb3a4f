/*
 * Runs the admin dialog that manages one style's public cover. PublicCover checks admin sign-in,
 * creates a cover directory for the account scope, and builds a CoverPanel that holds the dialog's
 * controls and clients. It wires the buttons, resize, open and a one-second timer, then awaits the
 * form and stops the timer once the form closes. Generation goes through RunCover, which keeps its
 * task in the view's work set and its state in coverWork, keyed by style id, so a job keeps
 * running after the dialog closes. The panel's timer polls that entry, adopts a finished job's
 * updated style and recomputes button states from the busy flags, the job and the published list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using static AIVideoStudio.App.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Avalonia.Controls.Window
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// Admin-only public-cover dialog of one style (the detail's 公共封面管理): generate the
        /// 9:16 English poster with a public model (CoverPosterGenerator, resumable through
        /// coverWork), upload or clear a cover by hand, and publish or withdraw the public style.
        /// The dialog's state and steps are CoverPanel (this file and MainWindow.RecipeRecords.cs).
        /// </summary>
        private async Task PublicCover(StyleLibraryStyle style)
        {
            Check();
            if (dialogs.Count > 0) return;
            // The admin check and the billing and model clients below all use this settings
            // object, with CloudBaseUrl set to ModelBaseUrl.
            var account = CloneCurrentSettings();
            account.CloudBaseUrl = ModelBaseUrl;
            // A non-admin gets an InvalidOperationException before any directory is created or any
            // window opens.
            if (!CloudAdmin.IsSignedInAsAdmin(account)) throw new InvalidOperationException("公共封面需要管理员权限。");
            var accountScope = DetailProductionAnalysisService.GetAccountScope(account);
            // Cover files are kept apart per account scope, so two admin accounts on one machine
            // never share them.
            var directory = System.IO.Path.Combine(AppPaths.RootDirectory, "style-covers", accountScope);
            System.IO.Directory.CreateDirectory(directory);
            // A StyleLibraryHttpClient set on the owner takes precedence over the shared client;
            // the billing client, the model client and the generator all use this one instance.
            var http = owner.StyleLibraryHttpClient ?? AIVideoStudio.App.Services.HttpClient;
            using var form = new OwnedForm(this, "公共封面 · " + style.Name, "StyleLibraryPublicCoverDialog", lifetime.Token);
            form.Window.Width = 800;
            form.Window.Height = 740;
            // Prefers the copy in the loaded styles list, falling back to the passed style; shown
            // starts equal to current, so RefreshTimer reacts only to a later Updated object.
            var current = styles.FirstOrDefault(item => item.StyleId == style.StyleId) ?? style;
            var panel = new CoverPanel
            {
                view = this, form = form, style = style, current = current, shown = current, account = account,
                accountScope = accountScope, directory = directory, http = http,
                billing = new CloudBillingClient(http, () => account, Logger.Write),
                models = new CloudModelLibraryClient(http, ModelBaseUrl, account.CloudAccountToken ?? "", System.IO.Path.Combine(directory, "models")),
                publicModels = [],
                modelSelect = new ComboBox
                {
                    Name = "StyleLibraryPublicModelSelect", MinHeight = 40, HorizontalAlignment = HorizontalAlignment.Stretch,
                    ItemTemplate = new FuncDataTemplate<LibraryModel>((model, _) => T(model == null ? "请选择公用模特" :
                        $"{model.Name} · {(model.Gender == "MALE" ? "男" : "女")}", 14))
                },
                preview = new Image { Name = "StyleLibraryPublicCoverPreview", Height = 270, Stretch = Stretch.Uniform },
                caption = T("当前没有公共封面", 13),
                publishing = T("", 13),
                timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) },
            };
            // All four actions go through form.Run and call panel methods, so they share the
            // panel's preparing and mutating flags.
            panel.generation = B("生成封面", "StyleLibraryPublicCoverGenerate", () => form.Run(panel.RunCoverAsync));
            panel.upload = B("上传封面", "StyleLibraryPublicCoverUpload", () => form.Run(panel.PickAsync));
            panel.clear = B("清除封面", "StyleLibraryPublicCoverClear", () => form.Run(panel.ClearAsync));
            panel.publish = B("发布公共风格", "StyleLibraryPublicPublish", () => form.Run(panel.PublicAsync));
            // Covers and Alive are passed as methods, not values, so the preview reads
            // current.Cover each time it loads rather than the cover at open.
            owner.AttachImagePreview(panel.preview, panel.Covers, panel.Alive);
            form.Form.Children.Add(T(style.Name, 22));
            form.Form.Children.Add(T("先演变一张完整款式图，再生成 9:16 英文封面海报。共两次 4K 出图，约 ¥1.00，以云端实际账单为准。点击生成即确认；生成不会自动发布。", 13));
            panel.controlsColumn = Col(T("封面人物 · 公用模特身份", 14), panel.modelSelect,
                T("服装取自手动 Hero / 代表照片，固定妆发约束两阶段；当前背景板只用于最终海报。", 13),
                T("关闭此窗口后，已提交任务继续。保存失败时可重传原封面，不会重新生成。", 13), panel.publishing);
            panel.columns = new Grid { ColumnSpacing = 20, RowSpacing = 12 };
            panel.columns.Children.Add(Col(panel.preview, panel.caption));
            panel.columns.Children.Add(panel.controlsColumn);
            form.Form.Children.Add(panel.columns);
            var buttons = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
            foreach (var button in new[] { panel.generation, panel.upload, panel.clear, panel.publish })
                buttons.Children.Add(button);
            var footer = new StackPanel();
            footer.Children.Add(buttons);
            // Only handlers are attached here; the timer is started in WindowOpened, not before
            // the window shows.
            form.Window.SizeChanged += panel.WindowResized;
            form.Window.Opened += panel.WindowOpened;
            panel.timer.Tick += panel.RefreshTimer;
            // Initial states are computed before showing; publicModels is still empty, so
            // generation is enabled only when this style already has an unfinished job.
            panel.Layout();
            panel.Refresh();
            // The finally block stops the polling timer however the form ends; the background
            // cover job itself is not stopped here.
            try { await form.Show(footer, null, null, "关闭"); }
            finally { panel.timer.Stop(); }
        }

        /// <summary>
        /// Runs (or resumes) one cover job in the background: a job that already generated its
        /// poster only retries the save. The job outlives the dialog; CoverPanel follows it
        /// through coverWork.
        /// </summary>
        private void RunCover(CoverWork job)
        {
            // Set synchronously before the task starts, so an immediate Refresh, PickAsync or
            // ClearAsync already sees the job as running.
            job.Running = true;
            // Tracked in work (not through Run, whose busy flag would lock the library for the
            // whole generation), so Stop still observes it.
            var task = RunAsync();
            work.Add(task);
            // The task is removed from work whether it finished, faulted or was cancelled.
            task.ContinueWith(finished => work.Remove(finished));
            async Task RunAsync()
            {
                try
                {
                    Check();
                    job.Status = job.Generated == null ? "生成完整款式与封面海报…" : "重试保存原封面，不会重新生成…";
                    // Generated persists on the job across attempts: if a first run generated the
                    // poster and the upload then failed, a second run skips GenerateAsync and goes
                    // straight to PrepareUpload.
                    if (job.Generated == null) job.Generated = await job.Generator.GenerateAsync(job.Style, job.Model, job.Identity, job.Reference, job.Output, lifetime.Token, job.Background, job.Grooming);
                    Check();
                    job.Status = "封面已生成，正在保存…";
                    // PrepareUpload runs on the thread pool, off the UI thread, with the lifetime
                    // token.
                    string prepared = await Task.Run(() => job.Generator.PrepareUpload(job.Generated, lifetime.Token), lifetime.Token);
                    Check();
                    StyleLibraryStyle updated = await client.UploadCoverAsync(job.Style.StyleId, prepared, lifetime.Token);
                    Check();
                    // Updated is set before Completed; RefreshTimer reads Updated to hand the new
                    // style to any open dialog.
                    job.Updated = updated;
                    job.Completed = true;
                    job.Status = "封面已保存，可预览后发布为公共风格。";
                    Update(updated);
                    // The detail pane is replaced only while the user still has this style
                    // selected.
                    if (selected?.StyleId == updated.StyleId)
                    {
                        selected = updated;
                        ShowDetail(updated);
                    }
                }
                catch (OperationCanceledException) when (!Owns()) { }
                catch (Exception error)
                {
                    // Other errors are recorded only while the view owns its state; the status
                    // prefix depends on whether the poster exists, and the finally block clears
                    // Running so the same job can be resumed.
                    if (Owns()) job.Status = (job.Generated == null ? "生成未完成，可继续原任务：" : "封面已生成，保存失败；可只重试保存：") + error.Message;
                }
                finally { job.Running = false; }
            }
        }

        private sealed partial class CoverPanel
        {
            /// <summary>
            /// Filled by PublicCover's object initializer; the buttons, columns and controlsColumn
            /// are assigned right after it.
            /// </summary>
            public StyleLibraryView view;
            public OwnedForm form;
            public AppSettings account;
            public string accountScope, directory;
            public HttpClient http;
            public CloudBillingClient billing;
            public CloudModelLibraryClient models;
            /// <summary>
            /// style is the style the dialog opened with and keys coverWork and publication
            /// matching; current is the latest copy, replaced by Apply and the timer; shown is the
            /// last Updated object the timer adopted, compared by reference.
            /// </summary>
            public StyleLibraryStyle style, current;
            public StyleLibraryStyle? shown;
            public IReadOnlyList<LibraryModel> publicModels;
            public ComboBox modelSelect;
            public Image preview;
            public TextBlock caption, publishing;
            public Button generation, upload, clear, publish;
            public Grid columns;
            public StackPanel controlsColumn;
            public DispatcherTimer timer;
            /// <summary>
            /// preparing covers RunCoverAsync's gathering of inputs, and mutating covers an upload
            /// or clear in flight; either one disables every button in Refresh.
            /// </summary>
            public bool preparing, mutating;

            // Reloads the cover preview and the button states after the style changed.
            internal async Task RefreshAsync()
            {
                await CoverAsync();
                Refresh();
            }

            // On open: lays out the columns, then loads the public models (which prepares the rest).
            internal async Task LayoutAsync()
            {
                Layout();
                await LoadModelsAsync();
            }

            // Reads the admin list of public styles (withdrawn ones included), so the publish button
            // knows whether this style is live, then shows the current cover.
            internal async Task PrepareAsync()
            {
                // Replaces the whole shared publicStyles list on the view with the server's
                // current admin list.
                view.publicStyles = [.. await view.client.PublicManageAsync(form.Cancellation.Token)];
                form.Check();
                await RefreshAsync();
            }

            /// <summary>
            /// WithdrawnAt of zero marks a publication that has not been withdrawn.
            /// </summary>
            internal bool IsLivePublication(PublicStyle x)
            {
                return x.SourceStyleId == style.StyleId && x.WithdrawnAt == 0;
            }

            /// <summary>
            /// Unlike IsLivePublication, this also matches publications that have been withdrawn.
            /// </summary>
            internal bool IsPublicationOf(PublicStyle x)
            {
                return x.SourceStyleId == style.StyleId;
            }

            internal void Apply(StyleLibraryStyle value)
            {
                form.Check();
                // current is replaced first, so Covers and Refresh see the new cover state.
                current = value;
                view.Update(value);
                // Only refresh the detail pane while the selection is still this style.
                if (view.selected?.StyleId == value.StyleId)
                {
                    view.selected = value;
                    view.ShowDetail(value);
                }
            }

            internal void Refresh()
            {
                // Does nothing after the form is cancelled, because its controls belong to a
                // closing dialog.
                if (form.Cancellation.IsCancellationRequested) return;
                var published = view.publicStyles.Any(PublishMatches);
                publishing.Text = published ? "已发布为公共风格" : "尚未发布 / 已撤回";
                publish.Content = published ? "撤回公共风格" : "发布公共风格";
                var job = view.coverWork.GetValueOrDefault(style.StyleId);
                var active = preparing || mutating || job is { Running: true };
                // Generation is allowed when nothing is busy and either an unfinished job can be
                // resumed, or public models are loaded and the current style has photos.
                generation.IsEnabled = !active
                    && (job is { Completed: false }
                        || publicModels.Count > 0 && current.Photos.Count > 0);
                // An unfinished job that has a poster gets the retry-save label, an unfinished job
                // without one gets the continue label, and anything else gets the plain generate
                // label.
                generation.Content = job is { Completed: false, Generated: not null }
                    ? "重试保存原封面"
                    : job is { Completed: false }
                    ? "继续原封面任务"
                    : "生成封面";
                // While an unfinished job exists, the model, upload and clear controls stay
                // disabled so its stored inputs are not mixed with new ones.
                modelSelect.IsEnabled = !active && job is not { Completed: false };
                upload.IsEnabled = !active && job is not { Completed: false };
                clear.IsEnabled = !active && current.Cover != null && job is not { Completed: false };
                // Withdrawing is possible without a cover, but publishing needs one.
                publish.IsEnabled = !active && (published || current.Cover != null);
                // The timer calls Refresh every second, so the message follows the background
                // job's status text.
                if (job is not null) form.Message.Text = job.Status;
            }

            internal bool PublishMatches(PublicStyle style)
            {
                return style.SourceStyleId == this.style.StyleId && style.WithdrawnAt == 0;
            }

            internal IReadOnlyList<ImagePreviewEntry> Covers()
            {
                // Returns one entry when a cover exists and an empty list otherwise; the loader
                // reads the current field when it is invoked.
                if (current.Cover != null)
                    return
                    [
                        new ImagePreviewEntry("公共封面", ct => view.client.CoverAsync(current.StyleId, current.Cover, ct))
                    ];
                return [];
            }

            internal bool Alive()
            {
                return view.Owns() && !form.Cancellation.IsCancellationRequested && form.Window.IsVisible;
            }

            internal void Layout()
            {
                // Below 560 px the grid has a single column with the controls in row 1 and a 160
                // px preview. Otherwise the preview height is the window height minus 360, clamped
                // to 180–300: a 740 px window gives 380, which clamps to 300, and a 500 px window
                // gives 140, which rises to 180.
                var narrow = form.Window.Bounds.Width < 560;
                columns.ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : "0.9*,1.1*");
                columns.RowDefinitions = new RowDefinitions(narrow ? "Auto,Auto" : "Auto");
                Grid.SetColumn(controlsColumn, narrow ? 0 : 1);
                Grid.SetRow(controlsColumn, narrow ? 1 : 0);
                preview.Height = narrow
                    ? 160
                    : Math.Clamp(form.Window.Bounds.Height - 360, 180, 300);
            }

            // Recomputes the column layout without any network fetch.
            internal void WindowResized(object? sender, SizeChangedEventArgs args) => Layout();

            internal void RefreshTimer(object? sender, EventArgs args)
            {
                // While the window is hidden, the tick neither adopts results nor refreshes.
                if (!form.Window.IsVisible) return;
                var worker = view.coverWork.GetValueOrDefault(style.StyleId)?.Updated;
                // Adopts a job's result only once per object: after shown is set, later ticks skip
                // the reload until a new Updated instance appears.
                if (worker != null && !ReferenceEquals(shown, worker))
                {
                    shown = worker; current = worker;
                    form.Run(RefreshAsync);
                }
                Refresh();
            }

            internal void WindowOpened(object? sender, EventArgs args)
            {
                // Polling starts only once the window is open, so Refresh never runs against an
                // unshown form.
                timer.Start();
                form.Run(LayoutAsync);
            }

            internal async Task RunCoverAsync()
            {
                // Returns without doing anything while another action is busy.
                if (preparing || mutating) return;
                // An unfinished job is resumed with the inputs it stored, and the current model
                // selection is ignored.
                if (view.coverWork.TryGetValue(style.StyleId, out var work) && !work.Completed)
                {
                    view.RunCover(work);
                    Refresh();
                    return;
                }
                if (modelSelect.SelectedItem is not LibraryModel public_model)
                    throw new InvalidOperationException("请选择公用模特。");
                // The flag is set and shown before any network call, so the buttons are disabled
                // while inputs are gathered.
                preparing = true;
                Refresh();
                try
                {
                    // Fetches the style fresh from the server instead of using the local copy, so
                    // the hero, background and makeup are current.
                    var remote = await view.client.GetAsync(style.StyleId, form.Cancellation.Token);
                    form.Check();
                    var hero = StyleHeroPhoto.Primary(remote)
                        ?? throw new InvalidOperationException("风格没有可用的 Hero / 代表照片。");
                    // The identity comes from the selected public model through the models client,
                    // which caches under the directory's models folder.
                    var model_identity = await ModelLibraryIdentity.ResolveAsync(models, public_model, null,
                        cancellationToken: form.Cancellation.Token);
                    form.Check();
                    if (string.IsNullOrWhiteSpace(model_identity))
                        throw new InvalidOperationException("公用模特身份读取失败。");
                    var image = await view.client.PhotoAsync(remote.StyleId, hero, false, form.Cancellation.Token);
                    form.Check();
                    // The downloaded hero photo goes through PrepareHeadSafe, which gets a
                    // reference-head-mask path in the cover directory, and its result becomes the
                    // job's reference.
                    var safe = StyleReferenceFaceBlur.PrepareHeadSafe(image, System.IO.Path.Combine(directory, "reference-head-mask"),
                        message => Logger.Write(message), false, false);
                    // A read failure falls back to the style environment instead of failing the
                    // whole generation, so a transient blip degrades rather than breaks.
                    string? live_scene = null;
                    if (remote.Background != null)
                    {
                        try
                        {
                            live_scene = await view.client.BackgroundAsync(remote.StyleId, remote.Background, form.Cancellation.Token);
                            form.Check();
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception error)
                        {
                            form.Check();
                            Logger.Write("封面当前背景读取失败，回退风格环境：" + error.Message);
                        }
                    }
                    // The makeup cache is kept apart per account scope, like the cover directory.
                    var store = new StyleMakeupStore(System.IO.Path.Combine(AppPaths.RootDirectory, "style-library-cache", "style-makeup", accountScope));
                    var makeup = await store.SyncAsync(view.client, remote, form.Cancellation.Token, () => form.Check());
                    form.Check();
                    // The generator receives view.Check, not form.Check, so its checks follow the
                    // view rather than this dialog.
                    var generator = new CoverPosterGenerator(http, billing, directory, view.Check, message => Logger.Write(message));
                    // The "N" format gives 32 hex digits without hyphens, so each job gets its own
                    // output file.
                    var output = System.IO.Path.Combine(directory, Guid.NewGuid().ToString("N") + ".png");
                    var new_work = new CoverWork(remote, public_model, model_identity, safe, output, live_scene, makeup, generator);
                    // Stored before it runs, so the job survives the dialog closing and a failed
                    // run can be resumed by the next click.
                    view.coverWork[style.StyleId] = new_work;
                    view.RunCover(new_work);
                }
                finally
                {
                    preparing = false;
                    // Refreshes only while the form is still open.
                    if (!form.Cancellation.IsCancellationRequested) Refresh();
                }
            }

            internal async Task PickAsync()
            {
                // Upload is refused while any action is busy or this style's cover job is running.
                if (mutating || preparing || view.coverWork.TryGetValue(style.StyleId, out var work) && work.Running) return;
                mutating = true; Refresh();
                try
                {
                    IReadOnlyList<string> selected;
                    // An image picker supplied on the owner takes precedence; the default picker's
                    // wait is tied to the form's cancellation token.
                    if (view.owner.StyleLibraryImagePicker is not null)
                        selected = await view.owner.StyleLibraryImagePicker();
                    else selected = await view.owner.picker.PickImagesAsync().WaitAsync(form.Cancellation.Token);
                    form.Check();
                    var file = selected.FirstOrDefault();
                    // An empty selection returns early, and the finally block still clears
                    // mutating.
                    if (string.IsNullOrEmpty(file)) return;
                    // Only the first chosen file is uploaded, and the returned style becomes
                    // current through Apply.
                    Apply(await view.client.UploadCoverAsync(style.StyleId, file, form.Cancellation.Token));
                    form.Check();
                    await RefreshAsync();
                }
                finally { mutating = false; if (!form.Cancellation.IsCancellationRequested) Refresh(); }
            }

            internal async Task ClearAsync()
            {
                // Uses the same guard as PickAsync, so clearing never overlaps an upload,
                // preparation or running job.
                if (mutating || preparing || view.coverWork.TryGetValue(style.StyleId, out var work) && work.Running) return;
                mutating = true; Refresh();
                try
                {
                    // The server returns the style without a cover; Apply stores it, which
                    // disables clear and empties Covers.
                    Apply(await view.client.ClearCoverAsync(style.StyleId, form.Cancellation.Token));
                    await RefreshAsync();
                }
                finally { mutating = false; if (!form.Cancellation.IsCancellationRequested) Refresh(); }
            }
        }
    }
}
