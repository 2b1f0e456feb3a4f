/*
 * Runs a modal dialog over the main window for picking an original-content mode for the main
 * window's reference video. In the two analysis modes, it gets a per-call quote, runs a paid scene
 * analysis, and lists the returned scenes as radio choices. The plan editor can edit and save the
 * selected scene, and Apply hands a snapshot of it to the composer. The other three modes swap in
 * a workflow editor subview, and the form comes back when that editor returns. Actions run through
 * Run, which sets busy and tracks tasks in work, while Check and Owns stop any UI change once
 * closing starts. Closing is two-phase: the Closing event is cancelled until FinishClose has
 * closed the editor, awaited all work and deleted the preparation folder.
 */
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.IO;

namespace AIVideoStudio.Mac
{
internal sealed class OriginalContentDialog
{
    private readonly Window owner;
    private readonly Window window;
    private readonly ComposerViewModel composer;
    private readonly string endpoint;
    private readonly string token;
    private readonly CloudBillingClient billing;
    private readonly SceneBillingAttempt sceneBilling;
    private readonly string videoContentType;
    /// <summary>
    /// Called last by Check; Owns only catches OperationCanceledException, so any other exception
    /// thrown here reaches the caller.
    /// </summary>
    private readonly Action checkOwner;
    /// <summary>
    /// Called with (path, 1600, null, preview height) for the large image and (path, 160, 54, 64)
    /// for thumbnails; returns the control to show.
    /// </summary>
    private readonly Func<string, int, double?, double?, Control> photo;
    /// <summary>
    /// Opens a file path; every call site first confirms Owns.
    /// </summary>
    private readonly Action<string> open;
    /// <summary>
    /// Linked to the parent token, cancelled by RequestClose and disposed only at the end of
    /// FinishClose; its token is passed to every action started through Run.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// Tasks started by Run; each removes itself when done, and FinishClose awaits a copy of the
    /// set.
    /// </summary>
    private readonly HashSet<Task> work = [];
    /// <summary>
    /// A per-dialog folder for prepared uploads, unique by GUID; FinishClose deletes it
    /// recursively.
    /// </summary>
    private readonly string preparation = Path.Combine(AppPaths.JobsDirectory, "scene-preparation", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The dialog's own preview player; it is paused before a subview takes over and disposed in
    /// RequestClose.
    /// </summary>
    private readonly MacMediaPlayer player = new()
    {
        Name = "OriginalReferencePlayer",
        Height = 284
    };
    /// <summary>
    /// The index order is relied on throughout: 0 background, 1 remake, 2 talking, 3 extend, 4
    /// replica. Indexes below 2 are analysed here, and 2 and above open a subview.
    /// </summary>
    private readonly ComboBox mode = new()
    {
        Name = "OriginalContentMode",
        ItemsSource = new[]
        {
            "换背景 · 保留原动作",
            "参考重拍 · 动作迁移",
            "口播重拍 · 三套简洁方案",
            "视频续写",
            "复刻讲解"
        },
        SelectedIndex = 0,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
    /// <summary>
    /// Holds one radio button per scene choice; it is cleared whenever the selection is
    /// invalidated.
    /// </summary>
    private readonly StackPanel choices = new()
    {
        Name = "OriginalSceneChoices",
        Spacing = 10
    };
    private readonly TextBlock help = Label("", "OriginalContentHelp");
    private readonly TextBlock status = Label("正在获取场景分析报价…", "OriginalContentStatus");
    private readonly TextBlock injection = Label("", "OriginalSceneInjection");
    private readonly Button analyze = Button("分析背景并推荐 3 个场景", "OriginalContentAnalyze");
    private readonly Button apply = Button("引用到视频", "OriginalContentApply");
    private readonly Button clear = Button("清除当前场景配置", "OriginalContentClear");

    private readonly Button refresh = Button("重新获取报价", "OriginalContentRefreshQuote");

    private readonly Grid layout = new()
    {
        RowDefinitions = new RowDefinitions("Auto,*,Auto"),
        Margin = new Thickness(20),
        RowSpacing = 14
    };
    private readonly ScrollViewer content;
    /// <summary>
    /// Quote state filled by LoadPrice; both option and price must be non-null before analysis is
    /// enabled.
    /// </summary>
    private AnalysisOption? option;
    private int? price;
    /// <summary>
    /// The scene edit that Apply hands to the composer and the plan editor edits.
    /// </summary>
    private VideoSceneEdit? selected;
    /// <summary>
    /// True while a Run action is executing; disables most controls through Update.
    /// </summary>
    private bool busy;
    private bool closing;
    private bool closed;
    private bool readyToClose;
    /// <summary>
    /// Set from the last analysis result; while true, Update keeps Analyze disabled in the analysis
    /// modes.
    /// </summary>
    private bool settlementPending;
    private readonly TextBox theme = new()
    {
        Name = "OriginalCreationTheme",
        Watermark = "可选：填写主题，留空由模型推荐",
        MaxLength = 1000
    };
    private readonly TextBox backgroundPath = new()
    {
        Name = "OriginalBackgroundPath",
        IsReadOnly = true,
        Watermark = "可选：指定目标背景图"
    };
    private readonly Button pickBackground = Button("选择目标背景图", "OriginalPickBackground");
    private readonly WorkflowPlanEditor planEditor = new();
    /// <summary>
    /// The active subview; while it is set, Update does nothing.
    /// </summary>
    private IOriginalWorkflowEditor? editor;
    /// <summary>
    /// Called with true for replica mode (index 4) and false for talking mode (index 2).
    /// </summary>
    private readonly Func<bool, TalkingWorkflowEditor.Attempt> talkingAttempt;
    /// <summary>
    /// Scene snapshots keyed by recommendation id; radio handlers reload from here, so a saved edit
    /// is the baseline when a choice is picked again.
    /// </summary>
    private readonly Dictionary<string, VideoSceneEdit> sceneChoices = [];
    /// <summary>
    /// Bumped by each SwitchWorkflow and again when a subview returns; callbacks compare their
    /// captured revision against it to detect staleness.
    /// </summary>
    private long subviewRevision;
    private readonly TextBlock titleLabel;
    private readonly Button close;

    internal OriginalContentDialog(Window owner, ComposerViewModel composer,
        string endpoint, string token, Action checkOwner, CancellationToken parent,
        Func<string, int, double?, double?, Control> photo, Action<string> open,
        Func<Task> closeOwner, SceneBillingAttempt sceneBilling,
        Func<bool, TalkingWorkflowEditor.Attempt> talkingAttempt,
        string? initialMode = null)
    {
        this.owner = owner;
        this.composer = composer;
        this.endpoint = endpoint;
        this.token = token;
        this.checkOwner = checkOwner;
        this.photo = photo;
        this.open = open;
        this.talkingAttempt = talkingAttempt;
        // Settings are cloned once and the endpoint is overwritten, so billing always uses this
        // snapshot; the lambda returns the same object on every call.
        var frozenSettings = Services.CloneCurrentSettings();
        frozenSettings.CloudBaseUrl = endpoint;
        billing = new CloudBillingClient(Services.HttpClient, () => frozenSettings, Services.Logger.Write);
        this.sceneBilling = sceneBilling;
        videoContentType = frozenSettings.AnalysisVideoContentType;
        // Cancelling the parent cancels the dialog too, and ShowOwnedAsync turns that cancellation
        // into RequestClose.
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(parent);
        // Starts from the composer's current edit, so reopening the dialog restores the earlier
        // choice.
        selected = composer.SelectedSceneEdit;
        // An explicit initialMode wins. Null or unknown values fall back to the stored edit:
        // "remake" gives 1 and anything else gives 0, so this fallback never lands on a subview
        // mode.
        mode.SelectedIndex = initialMode switch
        {
            "remake" => 1,
            "extend" => 3,
            "replica" => 4,
            "background" => 0,
            _ => selected?.Mode == "remake" ? 1 : 0
        };
        // Sized from the owner and clamped. Example: an owner of 1200×900 gives min(1000, max(320,
        // 1140)) = 1000 wide and min(850, max(450, 860)) = 850 high, and an owner 300 wide gives
        // 320.
        window = new Window
        {
            Name = "OriginalContentDialog",
            Title = "原创内容设置",
            Width = Math.Min(1000, Math.Max(320, owner.Bounds.Width - 60)),
            Height = Math.Min(850, Math.Max(450, owner.Bounds.Height - 40)),
            MinWidth = 320, MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#202026"),
            RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark
        };
        var form = new StackPanel { Spacing = 14 };
        form.Children.Add(Label("素材只从主窗口读取。这里选择原创内容，确认后回主窗口生成。"));
        form.Children.Add(new StackPanel
        {
            Spacing = 4,
            Children = { Label("想怎么玩"), mode }
        });
        form.Children.Add(help);
        form.Children.Add(MaterialsPreview(player));
        form.Children.Add(Label($"沿用主窗口：{composer.AllImagePaths.Count} 张穿搭参考、{composer.ProductImages.Count} 张商品参考。场景分析只读取参考视频。"));
        form.Children.Add(new StackPanel
        {
            Spacing = 4,
            Children = { Label("创作主题 · 可选"), theme }
        });
        form.Children.Add(new StackPanel
        {
            Spacing = 4,
            Children =
            {
                Label("目标背景图 · 可选（只替换环境，动作和镜头沿用参考视频）"),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { backgroundPath, pickBackground }
                }
            }
        });
        form.Children.Add(planEditor.View);
        planEditor.Changed += Update;
        // Save folds the edit into selected, stores a snapshot under the saved edit's id, and
        // reloads the editor as clean. Any failure, including having no selection, only sets the
        // status text.
        planEditor.Save = async edit =>
        {
            try
            {
                Check();
                if (selected is null) throw new InvalidOperationException("请先选择方案。");
                selected = selected.WithRecommendationEdit(edit);
                sceneChoices[selected.CreateRecommendationEdit().RecommendationId] = selected.Snapshot();
                planEditor.Load(selected.CreateRecommendationEdit(), true);
                injection.Text = VideoSceneEdit.Injection(selected);
                status.Text = "方案已保存，引用时使用最后保存的内容。";
                Update();
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
        };
        // Any text change to the theme drops the current selection and choices, because they came
        // from an analysis with the old theme; changes while busy or closing are ignored.
        theme.PropertyChanged += (_, e) =>
        {
            if (e.Property != TextBox.TextProperty || busy || closing || closed)
                return;
            selected = null;
            choices.Children.Clear();
            planEditor.Load(null, true);
            injection.Text = "";
            Update();
        };
        // The picker uses the owner's storage provider. A cancelled pick, a non-local item or a
        // missing file leaves everything unchanged, while a valid new background invalidates the
        // current selection.
        pickBackground.Click += async (_, _) =>
        {
            if (busy || closing || closed) return;
            var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "选择目标背景图",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("图片")
                    {
                        Patterns = ["*.jpg", "*.jpeg", "*.png", "*.webp"]
                    }
                ]
            });
            if (files.Count == 0) return;
            var path = files[0].TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            backgroundPath.Text = path;
            selected = null;
            choices.Children.Clear();
            planEditor.Load(null, true);
            injection.Text = "";
            Update();
        };
        form.Children.Add(status);

        form.Children.Add(refresh);
        form.Children.Add(analyze);
        form.Children.Add(choices);
        form.Children.Add(new Expander
        {
            Header = "查看将注入的内容",
            Content = injection,
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
        form.Children.Add(apply);
        form.Children.Add(clear);
        content = new ScrollViewer
        {
            Name = "OriginalContentScroll",
            Content = form,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };

        titleLabel = Label("原创内容设置", "OriginalContentTitle");
        titleLabel.FontSize = 20;
        titleLabel.FontWeight = FontWeight.SemiBold;
        layout.Children.Add(titleLabel);
        Grid.SetRow(content, 1);
        layout.Children.Add(content);

        close = Button("关闭", "OriginalContentClose");
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Click += (_, _) => RequestClose();

        Grid.SetRow(close, 2);
        layout.Children.Add(close);
        window.Content = layout;

        // Any close not started by FinishClose is cancelled and rerouted. An owner close goes to
        // closeOwner and anything else to RequestClose; FinishClose sets readyToClose before
        // calling Close, so its own close passes through.
        window.Closing += (_, e) =>
        {
            if (readyToClose)
                return;
            e.Cancel = true;
            if (e.CloseReason == WindowCloseReason.OwnerWindowClosing)
                _ = closeOwner();
            else
                RequestClose();
        };
        // Replica mode opens its subview directly, and every other mode fetches the analysis quote
        // first.
        window.Opened += (_, _) =>
        {
            if (mode.SelectedIndex == 4)
                Run(SwitchWorkflow);
            else
                Run(LoadPrice);
        };
        mode.SelectionChanged += (_, _) =>
        {
            // A scene analysis is tied to the mode it was made for, so a mode
            // change requires a fresh analysis.
            selected = null;
            choices.Children.Clear();
            planEditor.Load(null, true);
            injection.Text = "";
            Update();
        };
        refresh.Click += (_, _) => Run(LoadPrice);

        analyze.Classes.Add("primary");
        // Indexes 0 and 1 run the paid analysis here; indexes 2 to 4 open a workflow subview.
        analyze.Click += (_, _) =>
        {
            if (mode.SelectedIndex >= 2)
                Run(SwitchWorkflow);
            else
                Run(Analyze);
        };
        foreach (var item in new[] { analyze, apply })
        {
            item.MinHeight = 40;
            item.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        // Blocked while the plan editor has unsaved changes, so only saved content is applied. A
        // failed Check or apply keeps the dialog open, and the message is shown only if it still
        // owns the window.
        apply.Click += (_, _) =>
        {
            if (busy || selected is null || planEditor.Dirty) return;
            try
            {
                Check();
                composer.ApplySceneEdit(selected.Snapshot());
                RequestClose();
            }
            catch (Exception ex)
            {
                if (Owns()) status.Text = ex.Message;
            }
        };
        // Only cancellation is caught here, and it becomes a close request; the local selection is
        // reset to match the cleared composer state.
        clear.Click += (_, _) =>
        {
            try
            {
                Check();
                composer.ClearSceneEdit();
                selected = null;
                choices.Children.Clear();
                planEditor.Load(null, true);
                injection.Text = "";
                Update();
            }
            catch (OperationCanceledException)
            {
                RequestClose();
            }
        };
        player.SetSource(composer.Video.Path);
        // Only requests for the composer's current video path are opened.
        player.OriginalRequested += (_, path) =>
        {
            if (Owns() && path == composer.Video.Path) open(path);
        };
        injection.Text = composer.SceneEditPreview;
        // Restores the previously applied edit as a single pre-checked radio, named index 0, whose
        // handler reloads it from sceneChoices.
        if (selected is not null)
        {
            var restored = selected.Snapshot();
            var restoredId = restored.CreateRecommendationEdit().RecommendationId;
            sceneChoices[restoredId] = restored;
            planEditor.Load(restored.CreateRecommendationEdit(), true);
            var radio = new RadioButton
            {
                Name = "OriginalSceneChoice0",
                GroupName = "SceneDeltaChoices",
                Content = Label(restored.Title),
                IsChecked = true,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            radio.IsCheckedChanged += (_, _) =>
            {
                if (radio.IsChecked is true && Owns())
                {
                    selected = sceneChoices[restoredId].Snapshot();
                    planEditor.Load(selected.CreateRecommendationEdit(), true);
                    Update();
                }
            };
            choices.Children.Add(radio);
        }
        Update();
    }


    /// <summary>
    /// Shared factory for wrapping text blocks; the name is optional.
    /// </summary>
    internal static TextBlock Label(string text, string? name = null) => new()
    {
        Text = text,
        Name = name,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap
    };

    /// <summary>
    /// Shared button factory with a 36-pixel minimum height and no minimum width.
    /// </summary>
    internal static Button Button(string text, string name) => new()
    {
        Content = text,
        Name = name,
        MinWidth = 0,
        MinHeight = 36,
        Padding = new Thickness(10,6)
    };

    /// <summary>
    /// Turns Check's cancellation into false; any other exception from checkOwner propagates.
    /// </summary>
    private bool Owns()
    {
        try
        {
            Check();
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// The order is local close flags, then the lifetime token, then the owner callback; each
    /// signals loss of ownership by throwing OperationCanceledException.
    /// </summary>
    private void Check()
    {
        if (closing || closed) throw new OperationCanceledException();
        lifetime.Token.ThrowIfCancellationRequested();
        checkOwner();
    }

    /// <summary>
    /// The single place that recomputes help text, labels, enabled state and visibility; it is
    /// skipped once ownership is lost or while a subview is shown.
    /// </summary>
    private void Update()
    {
        if (!Owns() || editor is not null)
            return;
        // Index 3 has no explicit case and gets the default extend text.
        help.Text = mode.SelectedIndex switch
        {
            0 => "只分析环境和必要的空间接触关系。动作、节奏、运镜沿用参考视频。",
            1 => "为参考动作推荐可迁移的新场景。原动作顺序与节奏由主生成流程保留，允许按新地面适配脚步、支撑和镜头高度。",
            2 => "修改文案后试听测时，再确认报价。生成仍在主窗口。",
            4 => "解析原片讲解顺序，可使用原音频或自定义音色。",
            _ => "续写承接原片末段，在续写设置中配置新增内容。"
        };
        // The price is stored in cents and shown in yuan, so 250 shows as ¥2.50; without a quote
        // the button shows the scene count instead.
        analyze.Content = mode.SelectedIndex < 2
            ? $"{(mode.SelectedIndex == 1 ? "推荐动作迁移场景" : "分析背景并推荐")}{(price is null ? " · 3 个场景" : $" · ¥{price.Value / 100m:0.00}")}"
            : mode.SelectedIndex == 2 ? "配置口播方案" : mode.SelectedIndex == 4 ? "配置复刻讲解" : "配置续写方案";
        // Subview modes only need the dialog to be idle. Analysis modes also need no pending
        // settlement here or in sceneBilling, a quote, and a valid reference video.
        analyze.IsEnabled = !busy && (mode.SelectedIndex >= 2 ||
            (!settlementPending && !sceneBilling.Pending && option is not null && price is not null && composer.Video.IsValid));
        refresh.IsEnabled = !busy;
        mode.IsEnabled = !busy;
        // Apply is possible only in the analysis modes, with a selection and a clean plan editor.
        apply.IsEnabled = !busy && selected is not null && mode.SelectedIndex < 2 && !planEditor.Dirty;
        theme.IsEnabled = !busy;
        pickBackground.IsEnabled = !busy;
        backgroundPath.IsVisible = mode.SelectedIndex < 2;
        pickBackground.IsVisible = mode.SelectedIndex < 2;
        ((Control)theme.Parent!).IsVisible = mode.SelectedIndex < 2;
        planEditor.Enable(!busy);
        clear.IsEnabled = !busy;
        // Clear is shown only when the composer currently holds a scene edit.
        clear.IsVisible = composer.HasSceneEdit;
    }

    /// <summary>
    /// Refuses to start while busy or after losing ownership. Execute sets busy before its first
    /// await, so a second Run in the same turn is rejected.
    /// </summary>
    private void Run(Func<CancellationToken, Task> action)
    {
        if (busy || !Owns()) return;
        // Drops the task from work once it finishes; Execute catches the action's exceptions, so
        // this await normally completes.
        async Task Remove(Task task)
        {
            await task;
            work.Remove(task);
        }
        var task = Execute(action);
        work.Add(task);
        _ = Remove(task);
    }

    /// <summary>
    /// Checks ownership before and after the action. Cancellation ends the action silently, while
    /// other failures go to the status text with a note when billing is pending; busy is always
    /// cleared in the finally block.
    /// </summary>
    private async Task Execute(Func<CancellationToken, Task> action)
    {
        busy = true;
        Update();
        try
        {
            Check();
            await action(lifetime.Token);
            Check();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (Owns())
                status.Text = AnalysisFailureDiagnostics.DescribeMessage(ex) + (sceneBilling.Pending ? "\n上次分析费用待核对，暂不能再次分析。" : "");
        }
        finally
        {
            busy = false;
            Update();
        }
    }

    /// <summary>
    /// The quote is cleared first, so a failure leaves Analyze disabled until a later refresh
    /// succeeds.
    /// </summary>
    private async Task LoadPrice(CancellationToken ct)
    {
        option = null;
        price = null;
        var options = await Services.AnalysisOptionsAsync(ct);
        Check();
        var resolved = options.ResolveWholeVideo();
        // A missing whole-video option and an option without an API key both count as no service.
        if (resolved is null || !resolved.HasApiKey)
            throw new InvalidOperationException("没有可用的视频分析服务。");
        var quoted = await billing.GetUnitPriceAsync(resolved.ProviderId, resolved.ModelId, ct);
        Check();
        option = resolved;
        price = quoted.PricePerCallCent;
        status.Text = "场景建议仅分析一次；人物、商品和素材编号沿用主流程。";
    }

    /// <summary>
    /// Validates the reference video, then copies option, price, video, duration and mode into
    /// locals. Later UI changes during the awaits therefore don't alter what is analysed or
    /// charged.
    /// </summary>
    private async Task Analyze(CancellationToken ct)
    {
        // Freeze the inputs before the first await.
        composer.ValidateSelectedReferenceVideo();
        var analysisOption = option;
        var analysisPrice = price;
        var analysisVideo = composer.Video.Path;
        var analysisVideoSeconds = composer.VideoWorkflowSeconds;
        var analysisMode = mode.SelectedIndex == 1 ? "remake" : "background";
        if (analysisOption is null
            || analysisPrice is null
            || analysisVideo is null
            || settlementPending
            || sceneBilling.Pending)
            return;
        // Read-only price revalidation before a paid analysis.
        var freshPrice = await billing.GetUnitPriceAsync(
            analysisOption.ProviderId,
            analysisOption.ModelId, ct);
        Check();
        var freshAmount = freshPrice.PricePerCallCent;
        if (freshAmount != analysisPrice.Value)
        {
            price = freshPrice.PricePerCallCent;
            status.Text = "报价已更新，请查看新价格后再点击分析。";
            return;
        }
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("请先登录可用账号。");
        status.Text = "只分析原背景与空间关系，推荐三个场景…";
        string? upload = null;
        try
        {
            // Videos longer than 15.01 seconds are first prepared into the preparation folder and
            // sent as the upload, while shorter ones pass a null upload; the finally block deletes
            // the prepared file either way.
            if ((composer.Video.Info?.DurationSeconds ?? 0) > 15.01)
            {
                upload = await new MacMediaPreparation().PrepareReferenceAsync(analysisVideo, preparation, ct);
                Check();
            }
            // sceneBilling is shared with the worker; once it reports Pending, Update and this
            // method refuse further analyses.
            var worker = new VideoSceneSuggestions(Services.HttpClient, sceneBilling, Services.Logger.Write);
            var result = await worker.AnalyzeAsync(analysisOption, analysisVideo,
                analysisVideoSeconds, analysisMode,
                Path.Combine(AppPaths.RootDirectory, "logs", "scene-options"),
                videoContentType, analysisPrice.Value, ct, upload,
                theme.Text?.Trim(), backgroundPath.Text?.Trim());
            Check();
            // Earlier choices are replaced only after a successful analysis; a failure leaves them
            // in place.
            choices.Children.Clear();
            selected = null;
            injection.Text = "";
            settlementPending = result.SettlementPending;
            sceneChoices.Clear();
            foreach (var scene in result.Choices)
            {
                // Apply the optional background image to every scene.
                if (!string.IsNullOrWhiteSpace(backgroundPath.Text) && File.Exists(backgroundPath.Text))
                {
                    scene.BackgroundImagePath = backgroundPath.Text;
                    scene.BackgroundImageHash = VideoSceneEdit.Hash(backgroundPath.Text);
                }
                // The id is taken after the background fields are set, so the stored snapshot
                // includes them.
                var sceneId = scene.CreateRecommendationEdit().RecommendationId;
                sceneChoices[sceneId] = scene.Snapshot();
                var text = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        Label(scene.Title),
                        Label(scene.TargetScene),
                        Label(scene.Adaptation)
                    }
                };
                var radio = new RadioButton
                {
                    Name = "OriginalSceneChoice" + choices.Children.Count,
                    GroupName = "SceneDeltaChoices",
                    Content = text,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                // Each radio reloads a fresh snapshot from sceneChoices, so unsaved plan edits are
                // dropped when switching choices.
                radio.IsCheckedChanged += (_, _) =>
                {
                    if (radio.IsChecked is true && Owns())
                    {
                        selected = sceneChoices[sceneId].Snapshot();
                        planEditor.Load(selected.CreateRecommendationEdit(), true);
                        injection.Text = VideoSceneEdit.Injection(selected);
                        Update();
                    }
                };
                choices.Children.Add(radio);
            }
            status.Text = settlementPending
                ? "场景方案已保存，分析费用待核对。选好后引用到视频。"
                : "场景建议已完成。选一项引用到视频，再点击主窗口的开始生成。";
        }
        finally
        {
            if (upload is not null && File.Exists(upload)) File.Delete(upload);
        }
    }

    /// <summary>
    /// Pauses the shared player, bumps the revision, and shadows Check with a version that also
    /// fails once the revision moves on. The subview's callbacks therefore go stale after it
    /// returns or after another switch.
    /// </summary>
    private async Task SwitchWorkflow(CancellationToken ct)
    {
        this.Check();
        // Stop the shared player before the subview takes over.
        player.Pause();
        var revision = ++subviewRevision;
        void Check()
        {
            this.Check();
            if (revision != subviewRevision)
                throw new OperationCanceledException(ct);
        }
        // The form content and the window size are captured so the return callback can restore
        // them.
        var previous = content.Content;
        var previousWidth = window.Width;
        var previousHeight = window.Height;
        IOriginalWorkflowEditor subview;
        var talking = mode.SelectedIndex is 2 or 4;
        if (talking)
        {
            // Talking and replica replace the whole scroll area in row 1 and hide the Close
            // button; the subview drives its own closing through RequestClose.
            subview = new TalkingWorkflowEditor(window, owner, composer, endpoint, token,
                Check, ct, media => MaterialsPreview(media, compact: true), RequestClose, async () =>
                {
                    // Only the first return for the current revision proceeds. Example: a switch
                    // at revision 3 moves it to 4, and after awaiting the editor's close, 3 + 1
                    // must still equal 4 or another switch has happened.
                    if (revision != subviewRevision)
                        return;
                    subviewRevision++;
                    // Let the current editor finish closing before restoring the form.
                    var currentEditor = editor;
                    if (currentEditor is not null)
                        await currentEditor.CloseAsync();
                    if (!Owns() || revision + 1 != subviewRevision) return;
                    if (editor is not null)
                        layout.Children.Remove(editor.View);
                    editor = null;
                    if (!layout.Children.Contains(content))
                        layout.Children.Insert(1, content);
                    content.Content = previous;
                    window.Title = titleLabel.Text = "原创内容设置";
                    close.IsVisible = true;
                    window.Width = previousWidth;
                    window.Height = previousHeight;
                    Update();
                }, talkingAttempt(mode.SelectedIndex == 4), mode.SelectedIndex == 4);
            layout.Children.Remove(content);
            Grid.SetRow(subview.View, 1);
            layout.Children.Insert(1, subview.View);
            window.Title = titleLabel.Text = mode.SelectedIndex == 4 ? "复刻讲解" : "口播内容设置";
            close.IsVisible = false;
        }
        else
        {
            // Extend keeps the scroll area and swaps only its content; the same return logic
            // restores the previous form.
            subview = new VideoWorkflowEditor(window, composer, endpoint, token, "extend", Check, ct,
                media => MaterialsPreview(media), open, RequestClose, async () =>
                {
                    if (revision != subviewRevision)
                        return;
                    subviewRevision++;
                    // Let the current editor finish closing before restoring the form.
                    var currentEditor = editor;
                    if (currentEditor is not null)
                        await currentEditor.CloseAsync();
                    if (!Owns() || revision + 1 != subviewRevision) return;
                    if (editor is not null)
                        layout.Children.Remove(editor.View);
                    editor = null;
                    if (!layout.Children.Contains(content))
                        layout.Children.Insert(1, content);
                    content.Content = previous;
                    window.Title = titleLabel.Text = "原创内容设置";
                    close.IsVisible = true;
                    window.Width = previousWidth;
                    window.Height = previousHeight;
                    Update();
                });
            content.Content = subview.View;
        }
        // Setting editor before Start makes Update a no-op while the subview is active.
        editor = subview;
        subview.Start();
        // Completes synchronously, so Execute clears busy as soon as Start returns.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Builds the preview shared by this form and the subviews (compact for talking). Outfit images
    /// come first, then product images, then the specified-person image when one is used; missing
    /// files are dropped.
    /// </summary>
    internal Control MaterialsPreview(MacMediaPlayer media, bool compact = false)
    {
        var sources = composer.AllImagePaths
                .Select((path, i) => (path, label: $"穿搭 / 服装 {i + 1}"))
            .Concat(composer.ProductImagePaths
                .Select((path, i) => (path, label: $"商品 {i + 1}")))
            .ToList();
        if (composer.VideoUsesSpecifiedModel && composer.AppearanceImage.IsValid)
            if (composer.AppearanceImage.Path is {} appearance)
                sources.Add((appearance, "指定人物"));
        sources = [.. sources.Where(x => File.Exists(x.path))];
        (string path, string label) selectedSource = sources.FirstOrDefault();
        var imageHeight = compact ? 110 : 240;
        var large = new ContentControl
        {
            Name = "WorkflowLargeImage",
            Height = imageHeight,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };

        void Show(string path) => large.Content = photo(path, 1600, null, imageHeight);
        if (sources.Count > 0) Show(selectedSource.path);
        var enlarge = Button("", "WorkflowEnlargeImage");
        enlarge.Content = large;
        enlarge.HorizontalAlignment = HorizontalAlignment.Stretch;
        enlarge.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        enlarge.Padding = new Thickness(4);
        enlarge.IsEnabled = sources.Count > 0;
        // Opens whichever source the last thumbnail click selected through the captured local.
        enlarge.Click += (_, _) =>
        {
            if (Owns())
                open(selectedSource.path);
        };

        var label = Label(selectedSource.label ?? "请回主窗口选择图片", "WorkflowSelectedImageLabel");
        var thumbnails = new StackPanel
        {
            Name = "WorkflowImageThumbnails",
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        foreach (var source in sources)
        {
            var thumb = Button("", "WorkflowImageThumb" + thumbnails.Children.Count);
            thumb.Content = photo(source.path, 160, 54, 64);
            thumb.Padding = new Thickness(3);
            ToolTip.SetTip(thumb, source.label);
            thumb.Click += (_, _) =>
            {
                if (!Owns()) return;
                selectedSource = source;
                Show(source.path);
                label.Text = source.label;
            };
            thumbnails.Children.Add(thumb);
        }
        var left = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Label("主窗口图片参考"),
                enlarge,
                label,
                new ScrollViewer
                {
                    Content = thumbnails,
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                    MaxHeight = 80
                }
            }
        };

        // Sets the given player's height and source to the composer's reference video.
        media.Height = compact ? 180 : 284;
        media.SetSource(composer.Video.Path);
        var enlargeVideo = Button("放大播放", "WorkflowEnlargeVideo");
        enlargeVideo.IsEnabled = File.Exists(composer.Video.Path);
        enlargeVideo.Click += (_, _) =>
        {
            if (Owns() && composer.Video.Path is {} path)
                open(path);
        };
        var right = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Label("主窗口视频参考"),
                media,
                enlargeVideo,
                Label("可在播放器中查看，或点击放大播放。")
            }
        };
        var grid = new Grid
        {
            Name = "WorkflowMaterialsPreview",
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 20,
            RowSpacing = 10,
            Children = { left, right }
        };
        Grid.SetColumn(right, 1);
        // Below 650 pixels wide, the two columns become one column with the video below the
        // images.
        grid.SizeChanged += (_, _) =>
        {
            var narrow = grid.Bounds.Width < 650;
            grid.ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : "*,*");
            grid.RowDefinitions = new RowDefinitions(narrow ? "Auto,Auto" : "Auto");
            Grid.SetColumn(right, narrow ? 0 : 1);
            Grid.SetRow(right, narrow ? 1 : 0);
        };
        return grid;
    }

    /// <summary>
    /// When lifetime is cancelled, for example through the parent token, a close request is posted
    /// to the UI thread; the registration is disposed when the dialog closes.
    /// </summary>
    internal async Task ShowOwnedAsync()
    {
        using var registration = lifetime.Token.Register(
            () => Dispatcher.UIThread.Post(RequestClose));
        await window.ShowDialog(owner);
    }

    /// <summary>
    /// Runs once per dialog. It cancels lifetime so running actions stop, disposes the player, and
    /// starts FinishClose without awaiting it.
    /// </summary>
    internal void RequestClose()
    {
        if (closing || closed) return;
        closing = true;
        lifetime.Cancel();
        player.Dispose();
        _ = FinishClose();
    }

    /// <summary>
    /// The order matters: close the editor, wait for all work, delete the preparation folder, allow
    /// the real close, and dispose lifetime last so tokens stay valid while tasks finish.
    /// </summary>
    private async Task FinishClose()
    {
        if (editor is not null) await editor.CloseAsync();
        await Task.WhenAll(work.ToArray());
        if (Directory.Exists(preparation)) Directory.Delete(preparation, true);
        closed = true;
        readyToClose = true;
        window.Close();
        lifetime.Dispose();
    }
}
}
