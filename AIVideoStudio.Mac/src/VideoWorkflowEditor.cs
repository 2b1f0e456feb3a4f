/*
 * Hosts an Avalonia editor that turns the composer's reference video and images into a cloud video
 * workflow: it uploads the materials, creates a server-side draft, asks the service to analyse it
 * into recommended plans, lets the user pick or edit a plan and a voice, and hands the result to
 * the composer. Each server reply is kept as one JSON element in `current`; Render rebuilds the
 * controls from it, and Update recomputes prices and which actions are enabled. User actions go
 * through Run and Execute, where the busy flag allows one action at a time. Every mutating request
 * sets needsRecovery before it is sent, so an unconfirmed outcome locks the inputs until Recover
 * or the poll loop reloads the state. Start launches tracked quote, history, voice and poll tasks;
 * CloseAsync cancels them, waits for them and deletes the temporary preparation folder.
 */
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Interactivity;
using static AIVideoStudio.App.Services;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;

namespace AIVideoStudio.Mac;

internal sealed partial class VideoWorkflowEditor : IOriginalWorkflowEditor
{
    /// <summary>
    /// Source of the titles, paths and settings read once in the constructor, and the receiver of
    /// the finished workflow in Apply.
    /// </summary>
    private readonly ComposerViewModel composer;
    /// <summary>
    /// Sends every workflow request; paths are relative to the workflow resource, such as an empty
    /// path for the list or a new draft, "quote", "voices", or a workflow id followed by a stage.
    /// </summary>
    private readonly CloudVideoWorkflowClient client;
    /// <summary>
    /// Reads the analysis options through a settings snapshot whose base URL is pinned to this
    /// editor's endpoint.
    /// </summary>
    private readonly CloudBillingClient analysisBilling;
    private readonly string analysisOptionId;
    /// <summary>
    /// Besides the requests, both values are hashed into the result cache path, and the bearer is
    /// attached to result downloads that point back at the same service.
    /// </summary>
    private readonly string endpoint, bearer;
    /// <summary>
    /// checkOwner runs inside every Check; if it throws OperationCanceledException, Owns reports
    /// false and running actions stop quietly.
    /// </summary>
    private readonly Action checkOwner, closeWindow;
    private readonly Func<Task> back;
    private readonly Action<string> open;
    /// <summary>
    /// Linked to the caller's token, so either side's cancellation stops all requests; CloseAsync
    /// cancels it and disposes it only after the tracked tasks finish.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// Tasks started through Track; each removes itself when it completes, and CloseAsync waits for
    /// whatever is left.
    /// </summary>
    private readonly HashSet<Task> work = new();
    private readonly MacMediaPlayer player = new()
    {
        Name = "WorkflowReferencePlayer",
    };
    private readonly MacMediaPlayer resultsPlayer = new()
    {
        Name = "WorkflowResultPlayer",
        Height = 250,
        IsVisible = false,
    };
    /// <summary>
    /// Shows the active mode but stays disabled: index 0, 1 and 2 stand for remake, background and
    /// extend, and only Render and the constructor set it.
    /// </summary>
    private readonly ComboBox mode = new()
    {
        Name = "WorkflowMode",
        ItemsSource = new[] { "口播重拍", "换背景", "视频续写" },
        IsEnabled = false,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    /// <summary>
    /// Index 0 to 2 of the seconds list maps to 5, 10 and 15 in SelectedSeconds; index 0 to 2 of
    /// the speech list maps to none, narration and native in SpeechMode.
    /// </summary>
    private readonly ComboBox
        seconds = new()
        {
            Name = "WorkflowSeconds",
            ItemsSource = new[] { "5 秒", "10 秒", "15 秒" },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        },
        speech = new()
        {
            Name = "WorkflowSpeechMode",
            ItemsSource = new[] { "不加讲解", "后半段旁白", "人物口播" },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        },
        voices = new() { Name = "WorkflowVoices", HorizontalAlignment = HorizontalAlignment.Stretch },
        saved = new() { Name = "WorkflowSaved", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly Button analyze = Button("分析并推荐拍法", "WorkflowAnalyze");
    private readonly Button apply = Button("引用到视频", "WorkflowApply");
    private readonly Button recover = Button("刷新制作进度", "WorkflowRecover");
    private readonly Button cancel = Button("取消未提交的任务", "WorkflowCancel");
    private readonly Button
        reloadVoices = Button("重新加载音色", "WorkflowReloadVoices"),
        refreshQuote = Button("重新获取报价", "WorkflowRefreshQuote");
    private readonly TextBlock
        status = Label("选好玩法和素材，价格加载后即可分析。", "WorkflowStatus"),
        materialSummary = Label(string.Empty, "WorkflowMaterialSummary"),
        audioHint = Label(string.Empty, "WorkflowAudioHint"),
        shooting = Label(string.Empty, "WorkflowShootingSummary");
    private readonly StackPanel
        choices = new() { Name = "WorkflowRecommendations", Spacing = 10 },
        resultLinks = new() { Name = "WorkflowResults", Spacing = 8 };
    private readonly Grid layout = new()
    {
        Name = "WorkflowEditor",
        ColumnDefinitions = new("300,*"),
        RowDefinitions = new("Auto,Auto"),
        ColumnSpacing = 24,
        RowSpacing = 20,
    };
    private readonly StackPanel
        preparationPanel = new() { Name = "WorkflowPreparation", Spacing = 12 },
        recommendationPanel = new() { Name = "WorkflowRecommendationPanel", Spacing = 14 };
    /// <summary>
    /// current is the last workflow rendered; its default value has no properties, so Id is empty
    /// until a draft exists. quote is the standalone quote, used only while current carries none.
    /// </summary>
    private JsonElement current, quote;
    private readonly TextBox theme = new()
    {
        Name = "WorkflowCreationTheme",
        Watermark = "创作主题 · 可选",
        MaxLength = 1000,
    };
    private readonly WorkflowPlanEditor planEditor = new();
    /// <summary>
    /// Set from the service capabilities; the theme box and the plan editor accept edits only when
    /// it is true.
    /// </summary>
    private bool recommendationEditing;
    /// <summary>
    /// draftKey is sent as the idempotency key of the draft, so a resent draft is matched to the
    /// first one; Invalidate replaces it whenever inputs change.
    /// </summary>
    private string draftKey = Guid.NewGuid().ToString("N"), activeMode;
    /// <summary>
    /// The draft body is built once and kept, so retries and Recover resend exactly the same body
    /// and key.
    /// </summary>
    private object pendingDraft;
    /// <summary>
    /// rendering mutes the change handlers while Render sets controls; needsRecovery marks a
    /// request whose outcome is unconfirmed; draftUnknown marks a draft POST that may have created
    /// a workflow without a reply.
    /// </summary>
    private bool busy, closing, rendering, voicesLoading, v2Available, needsRecovery,
        draftUnknown;
    /// <summary>
    /// Incremented by each quote refresh; a reply that returns after a newer refresh has started is
    /// discarded.
    /// </summary>
    private long quoteVersion;
    /// <summary>
    /// Captured once from the composer and settings, so later changes in the main window do not
    /// alter this editor's drafts or quotes.
    /// </summary>
    private readonly string title, tier, provider, aspect, video, identity;
    private readonly string[] outfits, products;
    private readonly double referenceSeconds;
    /// <summary>
    /// Filled by RefreshQuote and sent with the draft; it stays null until a quote refresh has
    /// completed.
    /// </summary>
    private AnalysisOption selectedAnalysis;
    /// <summary>
    /// Shown as the voice hint when no voice is listed; replaced by a retry message when loading
    /// voices fails.
    /// </summary>
    private string audioUnavailable = "当前没有可用口播音色，请先在我的音色中保存，再重新加载。";
    /// <summary>
    /// Providers whose synthesis state was ready or available in the last capabilities reply;
    /// voices from any other provider are hidden.
    /// </summary>
    private readonly HashSet<string> readyProviders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A unique folder per editor for extracted frames and clips, deleted in CloseAsync.
    /// </summary>
    private readonly string preparationDirectory = Path.Combine(
        AppPaths.JobsDirectory,
        "workflow-preparation",
        Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Uploaded materials keyed by role, path, size, write time and source asset, so a retried
    /// draft reuses earlier uploads of unchanged files.
    /// </summary>
    private readonly Dictionary<string, Material> uploads = new(StringComparer.Ordinal);
    /// <summary>
    /// Local result files that passed the media probe; only these are shown in the result player
    /// without probing again.
    /// </summary>
    private readonly HashSet<string> validatedResults = new(StringComparer.Ordinal);
    Control IOriginalWorkflowEditor.View => View;
    void IOriginalWorkflowEditor.Start() => Start();
    Task IOriginalWorkflowEditor.CloseAsync() => CloseAsync();

    internal Control View => layout;

    private static TextBlock Label(string value, string name = null) =>
        OriginalContentDialog.Label(value, name);

    private static Button Button(string value, string name) =>
        OriginalContentDialog.Button(value, name);

    private static StackPanel Field(string label, Control control) =>
        new()
        {
            Spacing = 4,
            Children =
            {
                Label(label),
                control,
            },
        };
    /// <summary>
    /// Returns the default element, whose kind is Undefined, when the value is not an object or
    /// lacks the property, so chained lookups never throw and S then yields an empty string.
    /// </summary>
    private static JsonElement F(JsonElement value, string name) =>
        value.ValueKind is JsonValueKind.Object && value.TryGetProperty(name, out var p)
            ? p
            : default;
    private static string S(JsonElement value, string name) => F(value, name).ToString();
    /// <summary>
    /// Returns null unless the property is a number that fits an int, so 12.5 or the string "12"
    /// both give null.
    /// </summary>
    private static int? N(JsonElement value, string name)
    {
        var x = F(value, name);
        return x.ValueKind is JsonValueKind.Number && x.TryGetInt32(out var n)
            ? n
            : null;
    }
    private string Id => S(current, "workflowId");
    /// <summary>
    /// A missing revision reads as 0, which is then sent as the expected revision.
    /// </summary>
    private int Revision => N(current, "revision") ?? 0;
    /// <summary>
    /// A quote embedded in the workflow wins over the standalone one; RefreshQuote also writes its
    /// result into current so both stay in step.
    /// </summary>
    private JsonElement CurrentQuote =>
        F(current, "quote").ValueKind is JsonValueKind.Object
            ? F(current, "quote")
            : quote;
    /// <summary>
    /// Once a workflow exists with a saved duration, the server's value is used; otherwise the
    /// output length is derived from the mode, the reference length and the chosen 5, 10 or 15
    /// seconds, with the index clamped so an unset list (-1) counts as 5.
    /// </summary>
    private int SelectedSeconds =>
        Id.Length > 0 && N(current, "durationSeconds") is { } saved
            ? saved
            : VideoWorkflowInputs.OutputSeconds(
                activeMode,
                referenceSeconds,
                new[] { 5, 10, 15 }[Math.Clamp(seconds.SelectedIndex, 0, 2)],
                4);
    /// <summary>
    /// A remake whose saved prompt style is the compact talking one forces native speech and locks
    /// the speech list.
    /// </summary>
    private bool Talking => activeMode == "remake"
        && S(F(current, "constraints"), "promptStyle") == "compact_talking_remake_v1";
    private string SpeechMode => Talking || speech.SelectedIndex == 2
        ? "native"
        : speech.SelectedIndex == 1 ? "narration" : "none";
    /// <summary>
    /// Maps server states to display labels; any state not listed is shown as the raw string.
    /// </summary>
    private static string State(string state) => state switch
    {
        "draft" => "准备素材",
        "preview" or "approved" => "建议已就绪",
        "pending" => "等待结果",
        "running" or "analyzing" => "正在分析素材",
        "not_started" => "未开始",
        "submitting" => "正在提交",
        "polling" or "pending_video" => "视频制作中",
        "result_unknown" => "正在核对提交结果",
        "analysis_unknown" => "分析结果需要核对",
        "audio_pending" => "正在准备讲解音频",
        "blocked" => "暂不可用",
        "succeeded" or "video_succeeded" => "已完成",
        "analysis_failed" or "failed" or "video_failed" => "未完成",
        "cancelled" => "已取消",
        "adjustment_required" => "旁白需要调整",
        _ => state,
    };
    internal VideoWorkflowEditor(
        Window window,
        ComposerViewModel composer,
        string endpoint,
        string bearer,
        string initialMode,
        Action checkOwner,
        CancellationToken parent,
        Func<MacMediaPlayer, Control> materialsPreview,
        Action<string> open,
        Action closeWindow,
        Func<Task> back)
    {
        // Stores the callbacks and service details, then snapshots the composer state that every
        // later draft and quote uses.
        this.composer = composer;
        this.endpoint = endpoint;
        this.bearer = bearer;
        this.checkOwner = checkOwner;
        this.closeWindow = closeWindow;
        this.back = back;
        this.open = open;
        client = new(AIVideoStudio.App.Services.HttpClient, endpoint, bearer);
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(parent);
        activeMode = initialMode;
        // The billing client calls the lambda on each request, so it always reads this snapshot
        // with the endpoint forced in, not the live settings.
        var frozenSettings = CloneCurrentSettings();
        frozenSettings.CloudBaseUrl = endpoint;
        analysisOptionId = frozenSettings.AnalysisOptionId;
        analysisBilling = new(AIVideoStudio.App.Services.HttpClient, () => frozenSettings, Logger.Write);
        title = composer.Title;
        tier = Settings.DefaultVideoResolution;
        provider = Settings.ActiveProviderId;
        aspect = composer.SelectedAspectRatio ?? "9:16";
        video = composer.Video.Path;
        // A model image counts only when the composer uses a specified model and the image is
        // valid; null later means no identity upload and "no model" in the summary.
        identity = composer.VideoUsesSpecifiedModel && composer.AppearanceImage.IsValid
            ? composer.AppearanceImage.Path
            : null;
        outfits = composer.AllImagePaths.ToArray();
        products = composer.ProductImagePaths.ToArray();
        referenceSeconds = composer.Video.Info?.DurationSeconds ?? 0;
        // IndexOf gives -1 when the composer's value is not 5, 10 or 15, and Math.Max turns that
        // into index 0; this runs before the handlers are attached, so no quote refresh fires.
        seconds.SelectedIndex = Math.Max(
            0,
            Array.IndexOf([5, 10, 15], composer.VideoWorkflowSeconds));
        mode.SelectedIndex = initialMode == "extend" ? 2
            : initialMode == "background" ? 1 : 0;
        // The back button awaits the caller's callback directly, outside Run, so it works even
        // while an action is busy.
        var backButton = Button("返回玩法选择", "WorkflowBack");
        backButton.Click += async (_, _) => await back();
        preparationPanel.Children.Add(backButton);
        preparationPanel.Children.Add(Label("选择方案后引用到视频，再从主窗口生成。口播重拍单次分析三套简洁方案，选择音色后生成对口型的视频。"));
        preparationPanel.Children.Add(Field("想怎么玩", mode));
        preparationPanel.Children.Add(Field("新增段时长", seconds));
        preparationPanel.Children.Add(materialSummary);
        preparationPanel.Children.Add(Field("创作主题 · 可选", theme));
        preparationPanel.Children.Add(Field("口播音色", voices));
        preparationPanel.Children.Add(reloadVoices);
        preparationPanel.Children.Add(audioHint); preparationPanel.Children.Add(status);
        preparationPanel.Children.Add(refreshQuote); preparationPanel.Children.Add(analyze);
        var history = new StackPanel { Spacing = 8 };
        history.Children.Add(Field("继续已有任务", saved)); history.Children.Add(recover);
        history.Children.Add(cancel);
        preparationPanel.Children.Add(new Expander
        {
            Name = "WorkflowHistory",
            Header = "已有任务与进度",
            Content = history,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        });
        recommendationPanel.Children.Add(Label("选择一套模型推荐方案"));
        recommendationPanel.Children.Add(choices);
        recommendationPanel.Children.Add(planEditor.View);
        recommendationPanel.Children.Add(new Expander
        {
            Header = "看看怎么拍",
            Content = shooting,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        });
        recommendationPanel.Children.Add(Field("怎么讲解", speech));
        recommendationPanel.Children.Add(apply);
        recommendationPanel.Children.Add(resultsPlayer);
        recommendationPanel.Children.Add(resultLinks);
        // The caller wraps the reference player in its own preview control, which spans the top
        // row.
        var sourcePreview = materialsPreview(player);
        layout.Children.Add(sourcePreview); Grid.SetColumnSpan(sourcePreview, 2);
        layout.Children.Add(preparationPanel); Grid.SetRow(preparationPanel, 1);
        layout.Children.Add(recommendationPanel);
        Grid.SetRow(recommendationPanel, 1);
        Grid.SetColumn(recommendationPanel, 1);
        // Below 760 pixels of width the grid becomes one column with three rows, moving the
        // recommendation panel under the preparation panel.
        layout.SizeChanged += (_, _) =>
        {
            var narrow = layout.Bounds.Width < 760;
            layout.ColumnDefinitions = new(narrow ? "*" : "300,*");
            layout.RowDefinitions = new(narrow ? "Auto,Auto,Auto" : "Auto,Auto");
            Grid.SetColumnSpan(sourcePreview, narrow ? 1 : 2);
            Grid.SetColumn(recommendationPanel, narrow ? 0 : 1);
            Grid.SetRow(recommendationPanel, narrow ? 2 : 1);
        };
        analyze.Classes.Add("primary"); apply.Classes.Add("primary");
        // Every button goes through Run; only Recover passes allowRecovery, so it is the one
        // action still accepted while an outcome is unconfirmed.
        analyze.Click += (_, _) => Run(Analyze);
        apply.Click += (_, _) => Run(Apply);
        recover.Click += (_, _) => Run(Recover, true);
        // Cancel posts to the workflow's cancel stage through Change and renders the reply.
        cancel.Click += (_, _) => Run(async ct => Render(await Change("cancel", new { }, ct)));
        refreshQuote.Click += (_, _) => Run(RefreshQuote);
        reloadVoices.Click += (_, _) => Run(LoadVoices);
        // A new duration makes the current draft and price stale, so the workflow is dropped and a
        // new quote is fetched; nothing happens during Render or while another action runs or
        // awaits recovery.
        seconds.SelectionChanged += (_, _) =>
        {
            if (rendering || busy || needsRecovery)
                return;

            Invalidate();
            Run(RefreshQuote);
        };
        // Speech and voice changes only alter prices and hints, so they just refresh the enabled
        // state.
        speech.SelectionChanged += (_, _) => { if (!rendering) Update(); };
        voices.SelectionChanged += (_, _) => { if (!rendering) Update(); };
        // Loads the chosen saved workflow with a plain GET; this does not go through Change, so
        // needsRecovery stays as it is.
        saved.SelectionChanged += (_, _) =>
        {
            if (rendering)
                return;

            if (saved.SelectedItem is History item && !needsRecovery)
                Run(async ct =>
                {
                    var next = await client.SendAsync(
                        HttpMethod.Get,
                        S(item.Value, "workflowId"),
                        null,
                        ct);
                    Check();
                    Render(next);
                });
        };
        // Only the reference video itself is opened, and only while the editor still owns the
        // window.
        player.OriginalRequested += (_, path) =>
        {
            if (Owns() && path == video)
                open(path);
        };
        // PropertyChanged fires for every property, so only Text edits count; the theme goes into
        // the draft body, so editing it discards the draft.
        theme.PropertyChanged += (_, e) =>
        {
            if (e.Property != TextBox.TextProperty || closing || rendering || busy || needsRecovery)
                return;

            Invalidate();
            Update();
        };
        planEditor.Changed += Update;
        // Save starts a background PATCH of the plan edit and returns at once; the result arrives
        // through Render, which keeps the user's speech choice.
        planEditor.Save = edit =>
        {
            Run(async ct =>
            {
                if (!recommendationEditing)
                    throw new InvalidOperationException("后台尚未启用方案编辑。");

                Render(await Change(
                    "",
                    new
                    {
                        expectedRevision = Revision,
                        edit = WorkflowPlanEditor.Body(edit),
                    },
                    ct,
                    HttpMethod.Patch), preserveSpeech: true);
            });
            return Task.CompletedTask;
        };
        // Sets the initial enabled state before Start loads quotes, history and voices.
        Update();
    }

    private void Check()
    {
        // Check runs after every await; throwing here stops any continuation from touching
        // controls after the editor closed, the lifetime was cancelled or the owner check failed.
        if (closing)
            throw new OperationCanceledException();

        lifetime.Token.ThrowIfCancellationRequested();
        checkOwner();
    }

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
    /// Quote values are in cents: 1250 becomes ¥12.50; a missing or non-integer value shows the
    /// pending label.
    /// </summary>
    private string Price(string key) => N(CurrentQuote, key) is { } value
        ? $"¥{value / 100m:0.00}" : "待确认费用";

    /// <summary>
    /// Negative or missing prices throw, which stops Analyze and Apply before anything is sent.
    /// </summary>
    private int RequirePrice(string key) =>
        N(CurrentQuote, key) is { } value && value >= 0 ? value
            : throw new InvalidOperationException("报价尚未准备好，请稍后再试。");

    /// <summary>
    /// Returns 0 when no speech is wanted, or when audio already succeeded for the same voice and
    /// provider as the selected one, so it is reused; otherwise the quoted audio price, which may
    /// be null.
    /// </summary>
    private int? AdditionalAudioCent()
    {
        if (SpeechMode == "none")
            return 0;

        var narration = F(current, "narration");
        if (S(F(current, "audio"), "state") == "succeeded"
            && voices.SelectedItem is Voice v
            && S(v.Value, "voiceId") == S(narration, "voiceId")
            && S(v.Value, "providerId") == S(narration, "providerId"))
            return 0;

        return N(CurrentQuote, "audioCent");
    }

    private void Invalidate()
    {
        // While an outcome is unconfirmed the workflow must stay as it is, so Recover can still
        // find it.
        if (needsRecovery)
            return;

        current = default;
        pendingDraft = null;
        // A fresh key makes the next draft a new request instead of a replay of the previous
        // inputs.
        draftKey = Guid.NewGuid().ToString("N");
        planEditor.Load(null, enabled: true);
        choices.Children.Clear(); resultLinks.Children.Clear();
        resultsPlayer.Clear(); resultsPlayer.IsVisible = false;
    }
    /// <summary>
    /// Brings the buttons, hints and prices in line with the workflow, its quote and what is
    /// running: each action is offered only when the checks it makes itself would pass (written
    /// from Analyze, Apply, Recover and LoadVoices, which hold those checks).
    /// </summary>
    private void Update()
    {
        if (!Owns()) return;
        var idle = !busy && !voicesLoading;
        var state = S(current, "state");
        // Inputs stay editable until a workflow has been analysed; nothing changes while an
        // outcome awaits recovery.
        var editable = idle && !needsRecovery && (Id.Length == 0 || state == "draft");
        seconds.IsEnabled = editable;
        theme.IsEnabled = editable && recommendationEditing;
        saved.IsEnabled = idle && !needsRecovery;
        reloadVoices.IsEnabled = idle;
        refreshQuote.IsEnabled = idle && !needsRecovery;
        // Analyze also needs the newer plan schema, an existing reference file and a non-negative
        // analysis price; an existing workflow must still be a draft or allow a retry.
        analyze.IsEnabled = idle && !needsRecovery && v2Available && File.Exists(video) && N(CurrentQuote, "analysisCent") is >= 0
            && (Id.Length == 0 || state == "draft" || VideoWorkflowPresentation.CanRetryAnalysis(current));
        analyze.Content = "分析并推荐拍法 · " + Price("analysisCent");
        var canSelect = VideoWorkflowPresentation.CanSelect(current);
        // Plan choices and edits are accepted only in states where the presentation rules allow a
        // selection.
        foreach (var radio in choices.Children.OfType<RadioButton>()) radio.IsEnabled = idle && !needsRecovery && canSelect;
        planEditor.Enable(idle && !needsRecovery && recommendationEditing && canSelect);
        speech.IsEnabled = idle && !needsRecovery && !Talking;
        voices.IsEnabled = idle && !needsRecovery && SpeechMode != "none";
        // Apply needs a saved plan editor, a generatable workflow, a video price, a known audio
        // price and a voice whenever speech is on.
        var audio = AdditionalAudioCent();
        apply.IsEnabled = idle && !needsRecovery && !planEditor.Dirty && VideoWorkflowPresentation.CanGenerate(current)
            && N(CurrentQuote, "videoCent") is >= 0 && audio is >= 0 && (SpeechMode == "none" || voices.SelectedItem is Voice);
        apply.Content = "引用到视频 · " + Price("videoCent") + (audio is > 0 ? $" + 配音 ¥{audio.Value / 100m:0.00}" : "");
        // Recover stays available during a voice load and while an outcome is unconfirmed, since
        // it is the way out of that state.
        recover.IsEnabled = !busy && (needsRecovery || Id.Length > 0);
        // Cancel is offered only before the video stage has started, shown by an empty or
        // not-started video state.
        cancel.IsEnabled = idle && !needsRecovery && Id.Length > 0 && state is not ("cancelled" or "succeeded" or "failed")
            && S(F(current, "video"), "state") is "" or "not_started";
        audioHint.Text = SpeechMode == "none" ? "不加讲解，不收配音费。"
            : voices.ItemCount == 0 && !voicesLoading ? audioUnavailable
            : audio == 0 ? "已付费的配音与所选音色一致，生成时复用。"
            : "配音 " + Price("audioCent");
        // These roles mirror what PrepareMaterials would upload from the local inputs, so a
        // missing material is flagged before any upload.
        var roles = new List<string>();
        if (outfits.Length > 0) roles.Add("outfit");
        if (products.Length > 0) roles.Add("product");
        if (File.Exists(video)) roles.AddRange(activeMode == "extend" ? ["prefix_video", "end_frame"] : ["reference_video"]);
        materialSummary.Text = $"服装图 {outfits.Length} 张 · 商品图 {products.Length} 张 · {(identity is null ? "不指定模特" : "指定模特")} · 参考视频 {referenceSeconds:0.#} 秒 · 成片 {SelectedSeconds} 秒"
            + (VideoWorkflowPresentation.MissingMaterial(activeMode, roles) is { } missing ? "\n" + missing : "");
    }

    /// <summary>
    /// Replaces server-side material aliases with readable role names; longer aliases go first so
    /// an alias like "img1" cannot break inside "img10".
    /// </summary>
    private string Readable(string text)
    {
        var materials = F(current, "materials");
        if (materials.ValueKind is JsonValueKind.Array)
            foreach (var value in materials.EnumerateArray().OrderByDescending(x => S(x, "wireAlias").Length))
            {
                var alias = S(value, "wireAlias");
                if (alias.Length > 0)
                    text = text.Replace(alias, S(value, "role") switch
                    {
                        "identity" => "当前人物",
                        "outfit" => "服装图",
                        "product" => "商品图",
                        "end_frame" => "结尾画面",
                        "continuation_video" => "原片末段",
                        "reference_video" => "参考视频",
                        _ => "参考素材",
                    }, StringComparison.Ordinal);
            }
        return text;
    }

    private void Render(JsonElement value, bool preserveSpeech = false)
    {
        // Render only runs while owned; the rendering flag keeps the handlers from treating its
        // own control changes as user edits.
        Check();
        rendering = true;
        try
        {
            // The clone keeps the element usable after the source document is released.
            current = value.Clone();
            // Any server reply is a confirmed state, so the recovery flags and the saved draft
            // body are cleared and the mode follows the server.
            needsRecovery = draftUnknown = false; pendingDraft = null; activeMode = S(value, "mode");
            mode.SelectedIndex = activeMode == "extend" ? 2
                : activeMode == "background" ? 1 : 0;
            // A talking remake forces native speech; otherwise the server's audio mode is shown
            // unless the caller asked to keep the user's current choice.
            if (Talking)
                speech.SelectedIndex = 2;
            else if (!preserveSpeech)
                speech.SelectedIndex = S(F(value, "delivery"), "audioMode") switch
                {
                    "native" => 2,
                    "narration" => 1,
                    _ => 0,
                };
            choices.Children.Clear();
            var selectedId = S(value, "selectedRecommendationId");
            theme.Text = S(F(value, "constraints"), "creationTheme");
            var selectedChoice = VideoWorkflowPresentation.GetChoices(value)
                .FirstOrDefault(c => c.Id == selectedId);
            // The plan editor gets the selected choice, or null when none is selected, and is
            // editable only if the service allows plan edits.
            planEditor.Load(
                selectedChoice is null ? null : new VideoWorkflowRecommendationEdit(
                    selectedChoice.Id,
                    selectedChoice.Title,
                    selectedChoice.Summary,
                    selectedChoice.Scene,
                    selectedChoice.Action,
                    selectedChoice.Script),
                recommendationEditing);
            foreach (var choice in VideoWorkflowPresentation.GetChoices(value))
            {
                var content = new StackPanel { Spacing = 4 };
                content.Children.Add(Label(Readable(choice.Title)));
                content.Children.Add(Label(Readable(choice.Summary)));
                content.Children.Add(Label(Readable(string.Join(" · ", new[] { choice.Scene, choice.Action }
                    .Where(x => x.Length > 0)))));
                var radio = new RadioButton
                {
                    Name = "WorkflowRecommendation" + choice.Id,
                    GroupName = "WorkflowRecommendation",
                    Content = content,
                    IsChecked = choice.Id == selectedId,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                // A user click posts the new choice with the expected revision; the comparison
                // with the selected id avoids posting a choice the server already holds.
                radio.IsCheckedChanged += (_, _) =>
                {
                    if (!rendering && radio.IsChecked == true
                        && choice.Id != S(current, "selectedRecommendationId"))
                        Run(async ct => Render(await Change("recommendation", new
                        {
                            expectedRevision = Revision,
                            choiceId = choice.Id,
                        }, ct)));
                };
                choices.Children.Add(radio);
            }
            shooting.Text = selectedId.Length == 0
                ? "选择方案后查看完整拍法。"
                : Readable(S(value, "script"));
            if (F(value, "timeline") is { ValueKind: JsonValueKind.Array } timeline)
                shooting.Text += "\n" + string.Join("\n", timeline.EnumerateArray().Select(row =>
                    $"{S(row, "startSeconds")}–{S(row, "endSeconds")} 秒：{Readable(S(row, "description"))}"));
            if (F(value, "uncertainties") is { ValueKind: JsonValueKind.Array } unknown
                && unknown.GetArrayLength() > 0)
                shooting.Text += "\n需要核对：" + string.Join("；",
                    unknown.EnumerateArray().Select(row => Readable(row.ToString())));
            // The status text starts with an analysis failure message or the state label, then
            // gains review issues, cost and selection hints and any delivery message.
            status.Text = VideoWorkflowPresentation.IsAnalysisFailure(value)
                ? VideoWorkflowPresentation.AnalysisFailureText(value)
                : State(S(value, "state"));
            if (F(F(value, "review"), "issues") is { ValueKind: JsonValueKind.Array } issues)
                status.Text += "\n" + string.Join("；", issues.EnumerateArray().Select(row => row.ToString()));
            if (choices.Children.Count > 0
                && !VideoWorkflowPresentation.CanSelect(value))
                status.Text += "\n正在核对费用，请刷新进度后生成。";
            if (choices.Children.Count > 0 && selectedId.Length == 0)
                status.Text += "\n在右侧选择一套方案后继续。";
            if (S(F(value, "delivery"), "message") is { Length: > 0 } delivery)
                status.Text += "\n" + delivery;
            // Result buttons and their failure reasons are added last, after the status text is
            // built.
            RenderResults(value);
        }
        finally
        {
            // Cleared in finally so an exception in rendering cannot leave the handlers muted.
            rendering = false;
            Update();
        }
    }

    private void Track(Task task)
    {
        // Remove is started without awaiting; it drops the task from the set once it finishes,
        // whatever the outcome.
        work.Add(task); _ = Remove(task);
    }
    private async Task Remove(Task task) { try { await task; } finally { work.Remove(task); } }
    private void Run(Func<CancellationToken, Task> action, bool allowRecovery = false)
    {
        // Calls made while busy are dropped, not queued.
        if (busy || !Owns() || (needsRecovery && !allowRecovery))
            return;

        Track(Execute(action));
    }
    private async Task Execute(Func<CancellationToken, Task> action)
    {
        // busy is set before the first await, so a second click in the meantime is ignored by Run.
        busy = true; Update();
        try { Check(); await action(lifetime.Token); Check(); }
        catch (OperationCanceledException) { if (Owns()) status.Text = "请求未确认，请刷新进度核对结果。"; }
        catch (Exception exception)
        {
            if (Owns())
            {
                status.Text = exception.Message;
                Logger.Write("原创内容操作未完成：" + exception.GetType().Name + ": " + exception.Message);
            }
        }
        finally
        {
            busy = false;
            // The recovery warning is appended after any error text so both stay visible.
            if (Owns())
            {
                if (needsRecovery) status.Text += "\n本次操作结果尚未确认，请先刷新进度。";
                Update();
            }
        }
    }
    /// <summary>
    /// Sends one mutation of the current workflow; an empty stage targets the workflow itself, as
    /// used for PATCH edits.
    /// </summary>
    private async Task<JsonElement> Change(string stage, object body, CancellationToken ct, HttpMethod method = null)
    {
        Check();
        if (needsRecovery || Id.Length == 0)
            throw new InvalidOperationException("请先刷新进度核对上次操作。");

        var id = Id;
        // Set before sending and cleared only by Render or Recover, so a failed or cancelled
        // request leaves the editor locked until the state is reloaded.
        needsRecovery = true;
        var value = await client.SendAsync(
            method ?? HttpMethod.Post,
            id + (stage.Length > 0 ? "/" + stage : ""),
            body,
            ct);
        Check();
        return value;
    }
    private async Task RefreshQuote(CancellationToken ct)
    {
        // The inputs are captured before the awaits; if a newer refresh started or the workflow,
        // mode or duration changed meanwhile, this reply is discarded.
        var version = ++quoteVersion;
        var duration = SelectedSeconds;
        var workflowId = Id;
        var quoteMode = activeMode;
        var analysisOptions = await analysisBilling.GetAnalysisOptionsAsync(ct);
        Check();
        var analysis = analysisOptions.Resolve(analysisOptionId);
        var value = await client.SendAsync(HttpMethod.Post, "quote", new
        {
            selectedSeconds = duration,
            analysisOption = analysis?.OptionId ?? "",
            providerId = provider,
            resolution = tier,
        }, ct);
        Check();
        if (version != quoteVersion
            || workflowId != Id
            || quoteMode != activeMode
            || duration != SelectedSeconds)
            return;

        selectedAnalysis = analysis;
        quote = value;
        // JsonElement is read-only, so the workflow is copied into a dictionary, its quote
        // replaced and the result serialised back.
        if (current.ValueKind is JsonValueKind.Object)
        {
            var merged = current.EnumerateObject().ToDictionary(x => x.Name, x => (object)x.Value.Clone());
            merged["quote"] = value;
            current = JsonSerializer.SerializeToElement(merged);
        }
        Update();
    }

    private async Task Analyze(CancellationToken ct)
    {
        // A theme needs plan editing on the server, and analysis needs the newer plan schema.
        if (!string.IsNullOrWhiteSpace(theme.Text) && !recommendationEditing)
            throw new InvalidOperationException("后台尚未启用创作主题，请留空或更新后台。");
        if (!v2Available)
            throw new InvalidOperationException("新原创流程需要更新后台。");
        if (VideoWorkflowPresentation.IsAnalysisFailure(current)
            && !VideoWorkflowPresentation.CanRetryAnalysis(current))
            throw new InvalidOperationException("预授权状态尚未确认，请先刷新进度。");
        // The price on the button is compared after a fresh quote and again after the draft is
        // saved, since either can change it; on a change the user must click again.
        var expected = RequirePrice("analysisCent");
        await RefreshQuote(ct); Check();
        if (RequirePrice("analysisCent") != expected)
        {
            status.Text = "报价已更新，请查看按钮上的新价格后再点击分析。";
            return;
        }
        if (Id.Length == 0) await SaveDraft(ct);
        Check();
        if (RequirePrice("analysisCent") != expected)
        {
            status.Text = "报价已更新，请查看按钮上的新价格后再点击分析。";
            return;
        }
        status.Text = "模型正在一次分析，生成 3 套简洁方案，请稍候…";
        // The server gets the expected revision and price, so it can refuse if either moved.
        Render(await Change("analyze", new { expectedRevision = Revision, expectedCent = expected }, ct));
    }

    private async Task Apply(CancellationToken ct)
    {
        if (planEditor.Dirty)
            throw new InvalidOperationException("请先保存当前方案修改。");
        if (!VideoWorkflowPresentation.CanGenerate(current))
            throw new InvalidOperationException("请先取得并选择已通过检查的模型建议。");
        // expectedAudio is null when no speech is used and 0 when paid audio is reused; a missing
        // audio price throws.
        var expectedVideo = RequirePrice("videoCent");
        var deliveryMode = SpeechMode;
        var expectedAudio = deliveryMode == "none" ? (int?)null : AdditionalAudioCent()
            ?? throw new InvalidOperationException("配音报价尚未准备好。");
        await RefreshQuote(ct); Check();
        if (RequirePrice("videoCent") != expectedVideo
            || expectedAudio is not null && AdditionalAudioCent() != expectedAudio)
        {
            status.Text = "制作报价已更新，请查看新费用后再引用。";
            return;
        }
        // The narration is patched when speech is on, or when the saved narration is native, with
        // the chosen voice's provider, id and kind.
        if (deliveryMode != "none" || S(F(current, "narration"), "deliveryMode") == "native")
        {
            var existing = F(current, "narration");
            var narration = existing.ValueKind is JsonValueKind.Object
                ? existing.EnumerateObject().ToDictionary(x => x.Name, x => (object)x.Value.Clone())
                : new Dictionary<string, object>();
            if (deliveryMode != "none")
            {
                if (voices.SelectedItem is not Voice v)
                    throw new InvalidOperationException("当前没有可用的已验证音色。");
                narration["providerId"] = S(v.Value, "providerId");
                narration["voiceId"] = S(v.Value, "voiceId");
                narration["voiceKind"] = S(v.Value, "voiceKind");
            }
            narration["deliveryMode"] = deliveryMode == "native" ? "native" : "narration";
            Render(await Change("", new
            {
                expectedRevision = Revision,
                narration,
            }, ct, HttpMethod.Patch), preserveSpeech: true);
        }
        Check();
        // The prices are checked again because the narration patch can change the embedded quote.
        if (RequirePrice("videoCent") != expectedVideo
            || expectedAudio is not null && AdditionalAudioCent() != expectedAudio)
        {
            status.Text = "制作报价已更新，请查看新费用后再引用。";
            return;
        }
        // The composer receives the confirmed workflow, speech mode and audio price, then the
        // window closes.
        composer.ApplyVideoWorkflow(
            current,
            deliveryMode,
            expectedAudio);
        closeWindow();
    }
    private async Task Recover(CancellationToken ct)
    {
        // A draft POST whose reply was lost is resent with the same body and key, so the service
        // can return the draft it already created.
        if (draftUnknown && Id.Length == 0 && pendingDraft is not null)
        {
            var draft = await client.SendAsync(HttpMethod.Post, "", pendingDraft, ct);
            Check(); Render(draft); return;
        }
        if (Id.Length == 0) return;
        var id = Id;
        // Recovery itself is unconfirmed until its reply renders; the reply is ignored if another
        // workflow was loaded meanwhile.
        needsRecovery = true;
        var value = await client.SendAsync(
            HttpMethod.Post,
            id + "/recover",
            new { },
            ct);
        Check();
        if (Id == id) Render(value);
    }
    private async Task LoadHistory(CancellationToken ct)
    {
        var payload = await client.SendAsync(HttpMethod.Get, "", null, ct);
        Check();
        // Accepts either a bare array or an object with an items array; anything else leaves the
        // list empty.
        var items = payload.ValueKind is JsonValueKind.Array ? payload : F(payload, "items");
        saved.ItemsSource = items.ValueKind is JsonValueKind.Array
            ? items.EnumerateArray()
                .Where(row => S(row, "mode") is "background" or "extend"
                    && !VideoWorkflowSpeech.Required(row))
                .Select(row => new History(row.Clone()))
                .ToArray()
            : [];
    }
    private async Task LoadVoices(CancellationToken ct)
    {
        // The previous voice id, or the composer's own voice, is restored after the list reloads,
        // falling back to the first voice.
        var previous = voices.SelectedItem is Voice selectedVoice
            ? S(selectedVoice.Value, "voiceId")
            : composer.SelectedOwnVoiceId;
        voicesLoading = true; Update();
        try
        {
            var capabilities = await client.SendAsync(
                HttpMethod.Get,
                "capabilities",
                null,
                ct);
            Check();
            // Plan editing needs an explicit true, and the new flow needs a plan schema version 2
            // in the list.
            recommendationEditing = F(capabilities, "recommendationEditing").ValueKind is JsonValueKind.True;
            v2Available = F(capabilities, "planSchemaVersions") is { ValueKind: JsonValueKind.Array } planSchemas
                && planSchemas.EnumerateArray().Any(value => value.ValueKind is JsonValueKind.Number
                    && value.GetInt32() == 2);
            readyProviders.Clear();
            if (F(capabilities, "audioProviders") is { ValueKind: JsonValueKind.Array } providers)
                foreach (var provider in providers.EnumerateArray())
                {
                    var synthesis = S(F(provider, "synthesis"), "state");
                    if (synthesis is "ready" or "available")
                        readyProviders.Add(S(provider, "providerId"));
                }
            var payload = await client.SendAsync(HttpMethod.Get, "voices", null, ct);
            Check();
            var items = F(payload, "items");
            // A voice is listed only when ready, with an id, from a provider whose synthesis is
            // ready.
            var values = items.ValueKind is JsonValueKind.Array
                ? items.EnumerateArray()
                    .Where(row => S(row, "state") == "ready"
                        && S(row, "voiceId").Length > 0
                        && readyProviders.Contains(S(row, "providerId")))
                    .Select(row => new Voice(row.Clone()))
                    .ToArray()
                : [];
            voices.ItemsSource = values;
            voices.SelectedItem = values.FirstOrDefault(item => S(item.Value, "voiceId") == previous)
                ?? values.FirstOrDefault();
            if (!v2Available)
                status.Text = "新原创流程需要更新后台。";
        }
        catch (Exception)
        {
            // On failure the list is emptied and the hint changed, then the error is rethrown so
            // Execute or Background reports it.
            if (Owns())
            {
                voices.ItemsSource = Array.Empty<Voice>();
                audioUnavailable = "音色暂时无法加载，请点重新加载音色。";
            }
            throw;
        }
        finally { voicesLoading = false; Update(); }
    }
    private async Task Background(Func<CancellationToken, Task> operation)
    {
        // Used for the startup loads: it does not set busy, ignores cancellation and shows other
        // errors in the status.
        try { await operation(lifetime.Token); Check(); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (Owns()) status.Text = exception.Message; }
        finally { Update(); }
    }
    internal void Start()
    {
        Check();
        // The quote, history, voice and poll tasks all run at once and are tracked so CloseAsync
        // can wait for them.
        Track(Background(RefreshQuote)); Track(Background(LoadHistory));
        Track(Background(LoadVoices));
        Track(Poll());
    }
    private async Task Poll()
    {
        try
        {
            // Every four seconds, while idle with a workflow, it runs Recover for unconfirmed
            // outcomes and for states where the server is still working.
            while (!lifetime.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(4), lifetime.Token); Check();
                if (busy || Id.Length == 0)
                    continue;

                var state = S(current, "state");
                if (needsRecovery
                    || state is "pending_video" or "polling" or "result_unknown"
                        or "audio_pending" or "composing"
                    || S(F(current, "delivery"), "state") == "authorized")
                    await Execute(Recover);
            }
        }
        catch (OperationCanceledException) { }
    }
    internal async Task CloseAsync()
    {
        // A second close only waits for the tracked work of the first.
        if (closing)
        {
            await Task.WhenAll(work.ToArray());
            return;
        }

        // closing is set first so every later Check throws, then the token is cancelled and the
        // players disposed before waiting.
        closing = true;
        lifetime.Cancel();
        player.Dispose();
        resultsPlayer.Dispose();
        await Task.WhenAll(work.ToArray());
        // The folder is deleted only after the tasks end, since uploads and extraction may still
        // use its files.
        if (Directory.Exists(preparationDirectory))
            Directory.Delete(preparationDirectory, true);
        lifetime.Dispose();
    }
    /// <summary>
    /// Null source job and asset ids become empty strings in the draft body.
    /// </summary>
    private static object Body(Material value) => new
    {
        role = value.Role,
        sourceJobId = value.SourceJobId ?? "",
        url = value.Url,
        assetId = value.AssetId ?? "",
    };

    private async Task<Material> Upload(
        string path,
        string role,
        CancellationToken ct,
        string sourceAssetId = null)
    {
        Check();
        var file = new FileInfo(path);
        // For example "outfit|/a.png|2048|<ticks>|" differs from the same file under another role
        // or after it changes, so either is uploaded again.
        var key = role + "|" + path + "|" + file.Length + "|"
            + file.LastWriteTimeUtc.Ticks + "|" + sourceAssetId;
        if (uploads.TryGetValue(key, out var existing))
            return existing;

        var result = await client.UploadAsync(path, role, ct, sourceAssetId);
        Check();
        var uploaded = new Material(
            role,
            null,
            S(result, "url"),
            S(result, "assetId"),
            path);
        uploads[key] = uploaded;
        return uploaded;
    }

    /// <summary>
    /// Extend mode uploads the source, its extracted end frame and tail, both tied to the source
    /// asset, and sends outfit and product images all as products.
    /// </summary>
    private async Task<List<Material>> PrepareMaterials(CancellationToken ct)
    {
        var materials = new List<Material>();
        MacMediaPreparation media = new();
        if (video is null || !File.Exists(video))
            throw new InvalidOperationException("请先在主窗口选择参考视频。");
        if (activeMode == "extend")
        {
            status.Text = "正在保存原片并准备真实尾帧与末段动作…";
            var prefix = await Upload(video, "prefix_video", ct);
            Check();
            materials.Add(prefix);
            var endFrame = await media.ExtractEndFrameAsync(
                video,
                preparationDirectory,
                ct);
            Check();
            materials.Add(await Upload(endFrame, "end_frame", ct, prefix.AssetId));
            Check();
            var tail = await media.ExtractTailAsync(
                video,
                preparationDirectory,
                ct);
            Check();
            materials.Add(await Upload(tail, "continuation_video", ct, prefix.AssetId));
            Check();
            foreach (var path in outfits.Concat(products))
            {
                materials.Add(await Upload(path, "product", ct));
                Check();
            }
        }
        else
        {
            if (identity is not null)
            {
                materials.Add(await Upload(identity, "identity", ct));
                Check();
            }
            foreach (var path in outfits)
            {
                materials.Add(await Upload(path, "outfit", ct));
                Check();
            }
            foreach (var path in products)
            {
                materials.Add(await Upload(path, "product", ct));
                Check();
            }
            // A reference longer than 15 seconds is uploaded whole as the source, then a prepared
            // reference copy is uploaded and tied to it.
            if (referenceSeconds > 15.01)
            {
                status.Text = "正在保存完整原片，随后准备前15秒参考副本。";
                var prefix = await Upload(video, "source_video", ct);
                Check();
                materials.Add(prefix);
                var reference = await media.PrepareReferenceAsync(
                    video,
                    preparationDirectory,
                    ct);
                Check();
                materials.Add(await Upload(reference, "reference_video", ct, prefix.AssetId));
                Check();
            }
            else
            {
                materials.Add(await Upload(video, "reference_video", ct));
            }
        }
        Check();
        // Duplicates with the same role and URL are kept once, such as the same image listed
        // twice.
        return materials.GroupBy(value => (value.Role, value.Url))
            .Select(group => group.First()).ToList();
    }

    private async Task SaveDraft(CancellationToken ct)
    {
        // The body is built only on the first attempt; later attempts reuse it with the same key.
        if (pendingDraft is null)
        {
            composer.ValidateSelectedReferenceVideo();
            var duration = SelectedSeconds;
            var materials = await PrepareMaterials(ct);
            Check();
            if (VideoWorkflowPresentation.MissingMaterial(
                activeMode,
                materials.Select(value => value.Role)) is { } missing)
                throw new InvalidOperationException(missing);

            pendingDraft = new
            {
                mode = activeMode,
                materials = materials.Select(Body).ToArray(),
                options = new
                {
                    title,
                    count = 2,
                    audioMaterialPolicy = "automatic",
                    durationSeconds = 3,
                    useSourceAudioTrack = true,
                    requiresVoiceClone = activeMode == "extend",
                    creationTheme = theme.Text?.Trim() ?? "",
                },
                analysisPrompt = theme.Text?.Trim() ?? "",
                scriptOverride = "",
                selectedSeconds = duration,
                analysisOption = selectedAnalysis?.OptionId ?? "",
                providerId = provider,
                resolution = tier,
                aspectRatio = aspect,
                prefixSourceJobId = materials.FirstOrDefault(value => value.Role == "prefix_video")
                    ?.SourceJobId ?? "",
                idempotencyKey = draftKey,
            };
        }
        Check();
        // Both flags are set before the POST, so a lost reply leaves Recover able to resend the
        // same draft.
        needsRecovery = draftUnknown = true;
        var value = await client.SendAsync(HttpMethod.Post, "", pendingDraft, ct);
        Check();
        Render(value);
    }

    private string ResultPath(string id, string stage)
    {
        // Only these three stages have a file type; anything else is rejected.
        if (stage is not ("video" or "audio" or "composition"))
            throw new ArgumentException("Unknown workflow stage");

        // The SHA-256 of endpoint and bearer, as 64 hex characters, keeps results from different
        // services or accounts in separate folders.
        var service = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(endpoint + "\n" + bearer)));
        return Path.Combine(
            AppPaths.JobsDirectory,
            "workflow-results",
            service,
            AIVideoStudio.Core.Services.JobStore.SanitizeFileName(id),
            stage + (stage == "audio" ? ".mp3" : ".mp4"));
    }

    private void RenderResults(JsonElement value)
    {
        Check();
        resultLinks.Children.Clear();
        resultsPlayer.Clear();
        resultsPlayer.IsVisible = false;
        foreach (var stage in new[] { "video", "audio", "composition" })
        {
            var result = F(value, stage);
            // Failed, blocked or adjusted stages add their reason and message to the status.
            if (S(result, "state") is "failed" or "blocked" or "adjustment_required")
                status.Text += "\n" + S(result, "reason") + S(result, "message");
            var captured = VideoWorkflowResultUri.Resolve(S(result, "resultUrl"), endpoint);
            // Only succeeded stages with a resolvable result URL get an open button.
            if (S(result, "state") != "succeeded" || captured is null)
                continue;

            var id = S(value, "workflowId");
            // The loop variable is copied so each button's handler keeps its own stage.
            var capturedStage = stage;
            var open = Button(
                stage == "video" ? "打开本地生成视频"
                    : stage == "audio" ? "打开本地旁白"
                    : "打开本地完整成片",
                "WorkflowResult" + stage);
            open.Click += (_, _) => Run(ct => OpenResult(
                id,
                capturedStage,
                captured,
                ct));
            resultLinks.Children.Add(open);
            var resultPath = ResultPath(id, stage);
            // The player shows a video or composition only if its local file exists and already
            // passed validation; audio is never shown there.
            if (stage != "audio"
                && validatedResults.Contains(resultPath)
                && File.Exists(resultPath))
            {
                resultsPlayer.SetSource(resultPath);
                resultsPlayer.IsVisible = true;
            }
        }
    }

    private sealed record Voice(JsonElement Value)
    {
        /// <summary>
        /// Falls back to a generic verified-voice label when the service gives none.
        /// </summary>
        public override string ToString() => VideoWorkflowEditor.S(Value, "label") is { Length: > 0 } x ? x : "已验证音色";
    }
    private sealed record History(JsonElement Value)
    {
        /// <summary>
        /// Unknown modes are shown as background.
        /// </summary>
        public override string ToString() => (VideoWorkflowEditor.S(Value, "mode") switch
        {
            "extend" => "视频续写",
            "remake" => "口播重拍",
            _ => "换背景",
        }) + " · " + State(VideoWorkflowEditor.S(Value, "state"));
    }

    /// <summary>
    /// Role and URL identify a material for deduplication; AssetId links derived clips to their
    /// source.
    /// </summary>
    private sealed record Material(
        string Role,
        string SourceJobId,
        string Url,
        string AssetId = null,
        string LocalPath = null);

    private async Task OpenResult(
        string id,
        string stage,
        Uri uri,
        CancellationToken ct)
    {
        Check();
        var path = ResultPath(id, stage);
        // A missing file is downloaded to a uniquely named partial file, so an interrupted
        // download never takes the final name.
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var partial = path + "." + Guid.NewGuid().ToString("N") + ".download";
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                var service = new Uri(endpoint.TrimEnd('/') + "/");
                // The bearer is added only when the URL has the service's scheme and host and lies
                // under its base path.
                if (uri.Scheme == service.Scheme && uri.Authority == service.Authority
                    && uri.AbsolutePath.StartsWith(service.AbsolutePath, StringComparison.Ordinal))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                using var response = await AIVideoStudio.App.Services.HttpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    ct);
                Check();
                response.EnsureSuccessStatusCode();
                await using (var file = File.Create(partial))
                {
                    await response.Content.CopyToAsync(file, ct);
                    Check();
                    // An empty body is rejected before probing.
                    if (file.Length == 0)
                        throw new IOException("下载成片为空，请刷新任务后再试。");
                }
                await ValidateResultFile(partial, stage, ct);
                Check();
                // The validated file replaces any file already at the final path; the finally
                // block removes the partial file on every failure.
                File.Move(partial, path, true);
                validatedResults.Add(path);
            }
            finally
            {
                if (File.Exists(partial))
                    File.Delete(partial);
            }
        }
        Check();
        // A file already on disk but not yet checked in this session is probed; if it is not valid
        // media it is deleted so the next attempt downloads it again.
        if (!validatedResults.Contains(path))
        {
            try
            {
                await ValidateResultFile(path, stage, ct);
            }
            catch (InvalidDataException)
            {
                ct.ThrowIfCancellationRequested();
                Check();
                File.Delete(path);
                throw;
            }
        }
        validatedResults.Add(path);
        resultsPlayer.SetSource(path);
        resultsPlayer.IsVisible = true;
        Check();
        open(path);
    }

    private async Task ValidateResultFile(
        string path,
        string stage,
        CancellationToken ct)
    {
        MacMediaProbe probe;
        try
        {
            // Only decode errors with these two messages become InvalidDataException, the type
            // OpenResult deletes files for; other errors pass through unchanged.
            probe = await new MacMediaPreparation().ProbeAsync(path, ct);
        }
        catch (InvalidOperationException exception)
            when (exception.Message.StartsWith("本地媒体解码失败：", StringComparison.Ordinal)
                && (exception.Message.Contains(
                        "Invalid data found when processing input",
                        StringComparison.Ordinal)
                    || exception.Message.Contains(
                        "moov atom not found",
                        StringComparison.Ordinal)))
        {
            throw new InvalidDataException("下载文件不是有效媒体，请重试下载。", exception);
        }
        Check();
        // Audio results need an audio track; video and composition results need a video stream.
        if (stage == "audio"
            ? !probe.HasAudio
            : probe.Video is null)
            throw new InvalidDataException("下载文件不是有效媒体，请重试下载。");
    }
}
