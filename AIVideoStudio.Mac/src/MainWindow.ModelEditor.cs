/*
 * Drives two modal dialogs of the model library. ModelEditor creates or edits a library model: it
 * takes an image path from a picker or a file drop, checks that the file decodes as a bitmap,
 * validates the name and saves through the library client, then closes the dialog and refreshes
 * the view. ModelPortraitPanel builds a portrait-generation dialog whose controls are all enabled
 * and disabled by Update, based on the current job, the working flag and the restored flag. In
 * both classes a shared working flag keeps operations from overlapping, and an Active check after
 * each await stops work once the view or panel is gone.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Services;
namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class ModelLibraryView
    {
        internal sealed class ModelEditor
        {
            public ModelLibraryView view = null!;
            public LibraryModel? model;
            /// <summary>
            /// Busy flag shared by choosing and saving: it blocks re-entry, makes Cancel a no-op
            /// and lets OnClosing refuse to close.
            /// </summary>
            public bool working;
            public Window dialog = null!;
            /// <summary>
            /// Path of a newly picked photo; null means the existing model photo is kept.
            /// </summary>
            public string? chosen;
            public ContentControl preview = null!;
            public TextBlock error = null!;
            public TextBox name = null!;
            public ComboBox choice = null!;
            public Button upload = null!;
            public string id = null!;
            /// <summary>
            /// Set just before a successful save closes the dialog, so OnClosing lets that close
            /// through while working is still true.
            /// </summary>
            public bool committed;

            internal async Task ChooseAsync(string? suppliedPath = null)
            {
                // A second pick or drop while the picker is already open is ignored rather than
                // queued.
                if (working)
                    return;
                working = true;
                try
                {
                    var path = suppliedPath;
                    if (path is null)
                    {
                        // A picker delegate set on the owner takes precedence; otherwise the
                        // default picker's PickImageAsync is used.
                        var pickImage = view.owner.ModelImagePicker
                            ?? new Func<Task<string>>(view.owner.picker.PickImageAsync);
                        path = await pickImage();
                    }
                    // The view or dialog may have gone while the picker was open, so no control is
                    // touched after that.
                    if (!view.Active || !dialog.IsVisible)
                        return;
                    if (path is not null)
                    {
                        // Constructing the Bitmap checks that the file decodes as an image and
                        // disposes it at once; if it throws, chosen keeps its previous value and
                        // the catch shows the message.
                        using (new Bitmap(path))
                        {
                            chosen = path;
                            preview.Content = view.owner.Preview(path, 280, 300);
                            error.Text = "";
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (view.Active)
                        error.Text = ex.Message;
                }
                finally
                {
                    // Cleared in finally so a failed pick doesn't lock out later picks or saves.
                    working = false;
                }
            }

            internal Task Choose() => ChooseAsync(null);

            /// <summary>
            /// Only the first dropped path is used; an empty list throws here synchronously, before
            /// ChooseAsync runs.
            /// </summary>
            internal Task ChooseFiles(IReadOnlyList<string> paths) => ChooseAsync(paths[0]);

            internal void ShowError(string message) => error.Text = message;

            /// <summary>
            /// Mirrors the guards ChooseAsync and its post-await check apply, so drops are refused
            /// up front in the same states.
            /// </summary>
            internal bool CanAcceptFiles() => view.Active && !working && dialog.IsVisible;

            internal async Task SaveAsync()
            {
                if (working || !view.Active)
                    return;
                // Whitespace-only names are rejected and length is checked after trimming, e.g. "
                // Ann  " passes and is saved as "Ann".
                if (string.IsNullOrWhiteSpace(name.Text) || name.Text.Trim().Length > 100)
                {
                    error.Text = "请填写100字以内的模特名字。";
                    return;
                }
                // A new model needs a photo; an edit may leave chosen null to keep the current
                // one.
                if (model is null && chosen is null)
                {
                    error.Text = "请上传一张模特照。";
                    return;
                }
                working = true;
                name.IsEnabled = choice.IsEnabled = upload.IsEnabled = false;
                error.Text = "正在保存…";
                try
                {
                    // SelectedIndex 1 maps to "MALE" and any other index, including -1, to
                    // "FEMALE"; the last argument is true only when the edited model's Scope is
                    // "PUBLIC".
                    await view.client.SaveAsync(
                        id,
                        name.Text.Trim(),
                        choice.SelectedIndex == 1 ? "MALE" : "FEMALE",
                        chosen,
                        model is null,
                        view.lifetime.Token,
                        model?.Scope == "PUBLIC");
                    if (!view.Active)
                        return;
                    // Must precede Close: working is still true here, and without this flag
                    // OnClosing would cancel the close.
                    committed = true;
                    dialog.Close();
                    // For a newly created model the source selector moves to index 2 before
                    // refreshing.
                    if (model is null)
                        view.source.SelectedIndex = 2;
                    await view.Refresh();
                    if (view.Active)
                        view.status.Text = "模特已保存。";
                }
                catch (Exception ex)
                {
                    if (view.Active)
                        error.Text = ex.Message;
                }
                finally
                {
                    working = false;
                    // Inputs come back enabled only if the view is still active.
                    name.IsEnabled = choice.IsEnabled = upload.IsEnabled = view.Active;
                }
            }

            internal Task Cancel()
            {
                // Cancelling is ignored while a pick or save is in flight.
                if (!working)
                    dialog.Close();
                return Task.CompletedTask;
            }

            /// <summary>
            /// async void event handler; LoadOriginalAsync catches its own exceptions, so none
            /// escape here.
            /// </summary>
            internal async void OnOpened(object? sender, EventArgs e)
            {
                await LoadOriginalAsync();
            }

            internal async Task LoadOriginalAsync()
            {
                try
                {
                    // The null-forgiving model! relies on model being set whenever this runs.
                    var path = await view.client.PhotoAsync(model!, view.lifetime.Token);
                    // The chosen check keeps a late download from replacing a photo the user
                    // picked in the meantime.
                    if (view.Active && dialog.IsVisible && chosen is null)
                        preview.Content = view.owner.Preview(path, 280, 300);
                }
                catch (Exception ex)
                {
                    // The message tells the user they can pick another photo, so the failure
                    // doesn't block saving.
                    if (view.Active && dialog.IsVisible)
                        error.Text = "原照片载入失败，可更换照片重试。 " + ex.Message;
                }
            }

            internal void OnClosing(object? sender, WindowClosingEventArgs e)
            {
                // Closing is vetoed during a pick or save unless the save has already committed.
                if (working && view.Active && !committed)
                    e.Cancel = true;
            }
        }
    }

    private sealed partial class ModelPortraitPanel
    {
        private readonly MainWindow owner;
        /// <summary>
        /// Ownership predicate checked by Active on every action, so stale panels stop reacting.
        /// </summary>
        private readonly Func<bool> owns;
        private readonly CloudModelPortraitClient client;
        private readonly CloudModelLibraryClient library;
        private readonly CancellationTokenSource lifetime;
        private readonly Action<ModelPortraitJob> observe;
        private readonly Func<Task> saved;
        /// <summary>
        /// ModelSession captured at construction; when the window's session moves on, Active turns
        /// false.
        /// </summary>
        private readonly string session;
        private readonly ContentControl source;
        private readonly ContentControl result;
        private readonly TextBlock status;
        private readonly ComboBox mode;
        private readonly CheckBox authorized;
        private readonly TextBox appearance;
        private readonly TextBox name;
        private readonly ComboBox gender;
        private readonly Button pick;
        private readonly Button generate;
        private readonly Button save;
        private readonly Button reload;
        private readonly Button stopWaiting;
        private readonly StackPanel details;
        private readonly Window window;
        private Window? confirmation;
        private ModelPortraitJob? job;
        private string? chosen;
        private string? resultPath;
        private Task? tracking;
        private bool working;
        private bool stopped;
        /// <summary>
        /// Until this is set, picking, generating, drops and stop-waiting stay disabled.
        /// </summary>
        private bool restored;

        /// <summary>
        /// Every click, drop and status update re-checks this, so work finishing after Stop or a
        /// session change does nothing visible.
        /// </summary>
        private bool Active =>
            !stopped && !lifetime.IsCancellationRequested && owns() && session == ModelSession;

        public ModelPortraitPanel(
            MainWindow owner,
            Func<bool> owns,
            CloudModelLibraryClient library,
            CancellationToken parent,
            Action<ModelPortraitJob> observe,
            Func<Task> saved)
        {
            session = ModelSession;
            source = new() { Name = "PortraitSourcePreview" };
            result = new() { Name = "PortraitResultPreview" };
            status = Text("正在恢复原任务…", 13, "#ADB4C7");
            mode = new()
            {
                Name = "PortraitMode",
                ItemsSource = new[] { "保留原脸", "生成新五官" },
                SelectedIndex = 0
            };
            authorized = new()
            {
                Name = "PortraitAuthorized",
                Content = "我确认拥有该肖像的使用授权"
            };
            appearance = new()
            {
                Name = "PortraitAppearance",
                MaxLength = 1000,
                AcceptsReturn = true,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MinHeight = 90,
                Watermark = "可选，例如：黑色长直发、自然妆容"
            };
            name = new() { Name = "PortraitName", MaxLength = 100, Watermark = "给新模特起个名字" };
            gender = new()
            {
                Name = "PortraitGender",
                ItemsSource = new[] { "女", "男" },
                SelectedIndex = 0
            };
            this.owner = owner;
            this.owns = owns;
            this.library = library;
            this.observe = observe;
            this.saved = saved;
            client = owner.PortraitClient();
            // Linked token: cancelling the parent cancels this panel, while Stop cancels only this
            // panel's work.
            lifetime = CancellationTokenSource.CreateLinkedTokenSource(parent);
            status.Name = "PortraitStatus";
            pick = Action(
                "PortraitChoose",
                "选择一张清晰的正面照片",
                Choose);
            // The button and the source preview both accept dropped images; the acceptance
            // predicate matches pick's enabled rule plus no pending job.
            foreach (Avalonia.Controls.Control surface in new Avalonia.Controls.Control[] { pick, source })
                FileInputBehavior.Attach(
                    surface,
                    FileInputKind.Image,
                    paths => ChoosePath(paths[0]),
                    message => status.Text = message,
                    () => Active && restored && !working && job?.IsPending != true,
                    () => ModelSession,
                    true,
                    true);
            generate = Action(
                "PortraitGenerate",
                "开始制作 · 50分",
                Generate);
            generate.Classes.Add("primary");
            reload = Action(
                "PortraitReloadOriginal",
                "重新加载原图",
                async () =>
                {
                    // Reloading only applies to a succeeded job; working is raised and Update
                    // called around ShowJob so every button is disabled meanwhile.
                    if (job is { Status: "SUCCEEDED" })
                    {
                        working = true;
                        Update();
                        try { await ShowJob(job); }
                        finally
                        {
                            working = false;
                            Update();
                        }
                    }
                });
            stopWaiting = Action(
                "PortraitStopWaiting",
                "停止等待",
                StopWaiting);
            save = Action(
                "PortraitSave",
                "保存到我的模特 · 不额外收费",
                Save);
            details = Column(
            [
                result,
                Text("模特名字 · 最多100字"),
                name,
                Text("性别"),
                gender,
                save
            ]);
            details.IsVisible = false;
            var panel = Column(
            [
                Text("制作 AI 模特", 26, "#F2F3F5"),
                Text(
                    "统一六宫格模特照 · 多角度外观一致 · 真实皮肤纹理",
                    13, "#ADB4C7"),
                Text(
                    "请上传清晰的单人正面照。每次制作50分（¥0.50）。",
                    13, "#B69CFF"),
                pick,
                source,
                Text("五官模式"),
                mode,
                Text("补充外观描述（可选，最多1000字）"),
                appearance,
                Text(
                    "描述会统一用于六宫格。保留原脸模式仍保持原脸；留空沿用默认外观。",
                    13, "#ADB4C7"),
                Text(
                    "请确保上传照片为本人照片，或已获得照片中人物的肖像使用授权。",
                    13, "#ADB4C7"),
                authorized,
                generate,
                status,
                stopWaiting,
                reload,
                details,
                Action("PortraitClose", "关闭", () =>
                {
                    // The close button goes through Stop, so closing this way clears state exactly
                    // as the window's Closed event does.
                    Stop();
                    return Task.CompletedTask;
                })
            ]);
            panel.Margin = new(24);
            window = owner.ModelDialog(
                "制作 AI 模特",
                Scroll(panel),
                580,
                800);
            // Stop's own window.Close raises Closed again; the stopped flag makes that second Stop
            // return at once.
            window.Closed += (_, _) => Stop();
            mode.SelectionChanged += (_, _) => Update();
            authorized.IsCheckedChanged += (_, _) => Update();
            name.TextChanged += (_, _) => Update();
            Update();
        }

        /// <summary>
        /// Wraps every panel action so a click re-checks Active and IsEnabled, which may have
        /// changed since the button was drawn.
        /// </summary>
        private Button Action(
            string id,
            string label,
            Func<Task> action)
        {
            Button button = new()
            {
                Name = id,
                Content = label,
                Padding = new(12, 10),
                Margin = new(0, 2)
            };
            button.Click += async (_, _) =>
            {
                if (!Active || !button.IsEnabled)
                    return;
                // Cancellation is swallowed silently; any other error goes to the status line and
                // buttons are recomputed, but only while the panel is active.
                try { await action(); }
                catch (OperationCanceledException)
                {
                    // Explicit panel shutdown or shell cancellation has ownership.
                }
                catch (Exception ex)
                {
                    if (Active)
                    {
                        status.Text = ex.Message;
                        Update();
                    }
                }
            };
            return button;
        }

        public async Task Show()
        {
            // Restore runs before the modal opens so the controls reflect any existing job.
            Restore();
            await window.ShowDialog(owner);
        }

        public void Stop()
        {
            if (stopped)
                return;
            stopped = true;
            // Cancelling first makes in-flight awaits fail, and those failures are swallowed,
            // before the controls and state are cleared below.
            lifetime.Cancel();
            confirmation?.Close();
            source.Content = null;
            result.Content = null;
            chosen = resultPath = null;
            name.Text = appearance.Text = "";
            job = null;
            window.Close();
        }

        /// <summary>
        /// Recomputes every control's state from job, working, restored, chosen and the inputs; it
        /// is called after each state change.
        /// </summary>
        private void Update()
        {
            bool pending = job?.IsPending ?? false;
            bool completed = job is not null && !pending;
            generate.Content = completed
                ? "重新制作 · 再次收取50分"
                : "开始制作 · 50分";
            // Generation needs a chosen photo and either mode index 1 or the authorization box
            // checked.
            generate.IsEnabled = Active && restored && !working && !pending && chosen is not null
                && (mode.SelectedIndex == 1 || authorized.IsChecked == true);
            // Seconds since job creation, counted only for a pending job with a positive
            // CreatedAt: CreatedAt 1000 and now 1700 give 700, which is at least 600, so
            // stop-waiting appears.
            long elapsed = pending && job!.CreatedAt > 0
                ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() - job.CreatedAt
                : 0;
            stopWaiting.IsVisible = elapsed >= 600;
            stopWaiting.IsEnabled = Active && restored && !working && elapsed >= 600;
            // Offered only when the job succeeded but its result image isn't loaded.
            reload.IsVisible = job is { Status: "SUCCEEDED" }
                && resultPath is null;
            reload.IsEnabled = Active && !working;
            pick.IsEnabled
                = mode.IsEnabled
                = authorized.IsEnabled
                = appearance.IsEnabled
                = Active && restored && !working && !pending;
            // Name and gender ignore restored and lock once the job is saved.
            name.IsEnabled = gender.IsEnabled = Active && !working && !pending && job?.Saved != true;
            // Saving needs a succeeded, unsaved job, a loaded result image and a non-blank name.
            save.IsEnabled = Active && !working && job is { Status: "SUCCEEDED", Saved: false }
                && resultPath is not null && !string.IsNullOrWhiteSpace(name.Text);
        }
    }
}
