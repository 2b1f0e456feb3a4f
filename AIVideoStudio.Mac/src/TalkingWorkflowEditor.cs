/*
 * Hosts an Avalonia editor panel that drives a server-side talking-video workflow for the
 * reference video chosen in the composer. It loads capabilities, a quote and usable voices, then
 * creates a draft by uploading the composer's materials and runs paid analysis. The user picks and
 * edits a recommendation, synthesizes and times narration, and finally hands the confirmed
 * workflow back to the composer. Every user action goes through Run, which allows one action at a
 * time behind the busy flag, tracks the task for Close, and reports errors in the status line. The
 * workflow JSON lives in the shared Attempt, and NeedsRecovery is set before each mutating request
 * and cleared only when a response is rendered, so an interrupted call must be resolved through
 * Recover before ordinary actions run again. Update recomputes every control's visibility and
 * enabled state from that JSON and runs after each state change.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;

namespace AIVideoStudio.Mac;

internal sealed class TalkingWorkflowEditor : IOriginalWorkflowEditor
{
    /// <summary>
    /// Session state passed in by the caller, so it outlives one editor instance. PendingDraft is
    /// the create-request body reused on retry, Current the last rendered workflow JSON (default
    /// when there is none), NeedsRecovery blocks ordinary actions until a mutation's outcome is
    /// confirmed, DraftUnknown marks a create request whose result was not received, and DraftKey
    /// is the idempotency key sent with that create request.
    /// </summary>
    internal sealed class Attempt
    {
        internal object PendingDraft;
        internal JsonElement Current;
        internal bool NeedsRecovery;
        internal bool DraftUnknown;
        /// <summary>
        /// Replaced with a fresh key wherever the attempt is discarded (theme edit, completed
        /// workflow), so a later create request carries a different key from the old one.
        /// </summary>
        internal string DraftKey = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Wraps one item from the voices endpoint; ToString supplies the text the voices combo box
    /// shows.
    /// </summary>
    private sealed record Voice(JsonElement Value)
    {
        public override string ToString() => S(Value, "label");
    }

    private sealed record Choice(string Id, string Title)
    {
        public override string ToString() => Title;
    }

    private sealed record History(JsonElement Value)
    {
        /// <summary>
        /// Shown in the history list as the constraints title and the workflow id joined by a
        /// middle dot.
        /// </summary>
        public override string ToString() => S(F(Value, "constraints"), "title") + " · " + S(Value, "workflowId");
    }

    private readonly ComposerViewModel composer;
    private readonly Window window;
    private readonly Window owner;
    private readonly Core.Services.CloudVideoWorkflowClient client;
    private readonly Core.Services.CloudBillingClient billing;
    private readonly string endpoint, bearer;
    /// <summary>
    /// signature holds the InputSignature hash taken at construction; SourcesMatch compares against
    /// it to detect materials changed in the composer while this editor is open.
    /// </summary>
    private readonly string title, provider, tier, aspect, signature;
    private readonly string analysisOptionId;
    private readonly string video, identity;
    private readonly string[] outfits;
    private readonly string[] products;
    /// <summary>
    /// Zero when the composer has no duration info; SaveDraft compares it with 15.01 to decide
    /// whether a separately prepared reference clip is uploaded.
    /// </summary>
    private readonly double referenceSeconds;
    private readonly Action checkOwner, closeWindow;
    private readonly Func<Task> back;
    private readonly Attempt attempt;
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// Tasks started by Run; Remove drops each one when it finishes and Close awaits whatever is
    /// left before deleting the preparation directory.
    /// </summary>
    private readonly HashSet<Task> work = [];
    private readonly MacMediaPlayer player = new() { Name = "TalkingReferencePlayer" };
    private readonly MacMediaPlayer audioPlayer = new()
    {
        Name = "TalkingAudioPlayer",
        AudioOnly = true,
        IsVisible = false,
        Height = 180
    };
    private readonly Grid host = new()
    {
        Name = "TalkingEditor",
        RowDefinitions = new RowDefinitions("*,Auto"),
        RowSpacing = 14
    }, workspace = new()
    {
        Name = "TalkingWorkspace",
        ColumnDefinitions = new ColumnDefinitions("260,*"),
        RowDefinitions = new RowDefinitions("Auto"),
        ColumnSpacing = 24,
        RowSpacing = 16
    };
    private readonly StackPanel root = new() { Spacing = 16 }, left = new() { Spacing = 10 }, right = new() { Spacing = 12 }, choices = new()
    {
        Name = "TalkingChoices",
        Spacing = 8
    };
    private readonly ComboBox picker = new()
    {
        Name = "TalkingChoicePicker",
        HorizontalAlignment = HorizontalAlignment.Stretch
    }, voices = new()
    {
        Name = "TalkingVoices",
        HorizontalAlignment = HorizontalAlignment.Stretch
    }, history = new()
    {
        Name = "TalkingHistory",
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
    private readonly TextBox text = new()
    {
        Name = "TalkingText",
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 120,
        MaxHeight = 220,
        MaxLength = 10000,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Watermark = "先分析并选择一套方案，再修改价格、活动或商品介绍。"
    };
    private readonly TextBlock status = Label("正在连接后台，加载报价和音色…", "TalkingStatus"),
        details = Label("", "TalkingDetails"),
        timing = Label("配音待测时 · 时长不能超过参考视频", "TalkingTiming"),
        finalQuote = Label("测时合格后显示最终视频报价", "TalkingQuote"),
        empty = Label("分析一次，提供三套方案。价格和讲解内容可以在右侧修改。");
    private readonly Button analyze = Button("加载分析报价…", "TalkingAnalyze"),
        measure = Button("试听并测时", "TalkingMeasure"),
        listen = Button("播放已合成口播", "TalkingListen"),
        reload = Button("重新加载报价和音色", "TalkingReload"),
        recover = Button("刷新已有音频 / 任务", "TalkingRecover"),
        apply = Button("确认引用到视频", "TalkingApply"),
        cancel = Button("取消", "TalkingCancel"),
        backButton = Button("返回玩法选择", "TalkingBack")
        ;
    private readonly CheckBox confirm = new()
    {
        Name = "TalkingConfirm",
        Content = "确认最终视频报价",
        IsEnabled = false
    };
    private readonly ComboBox audioSource = new()
    {
        Name = "TalkingReplicaAudioSource",
        ItemsSource = new[] { "使用原音频", "自定义音色" },
        SelectedIndex = 0,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
    private readonly TextBox theme = new()
    {
        Name = "TalkingCreationTheme",
        Watermark = "创作主题 · 可选",
        MaxLength = 1000
    };
    private readonly Expander materials;
    private readonly ScrollViewer scroll;
    /// <summary>
    /// Quote fetched from the quote endpoint by Initialize or Analyze; used by the Quote property
    /// only while the workflow carries no quote object of its own.
    /// </summary>
    private JsonElement quote;
    private AnalysisOption analysis;
    /// <summary>
    /// busy is true while Execute runs an action, closing makes Check throw, rendering mutes change
    /// handlers while code fills controls, available comes from the capabilities call and compact
    /// from Resize.
    /// </summary>
    private bool busy, closing, rendering, available, compact;
    private bool recommendationEditing;
    private readonly bool replica;
    /// <summary>
    /// False outside replica mode. Once a workflow exists its stored speech mode decides; before
    /// that the combo box does, where index 0 means keeping the original audio.
    /// </summary>
    private bool OriginalAudio => replica && (Id.Length > 0 ? VideoWorkflowSpeech.Original(Current) : audioSource.SelectedIndex == 0);
    private readonly WorkflowPlanEditor planEditor = new();
    private string transcriptKey = "";
    private Task closeTask;
    /// <summary>
    /// Last QuoteKey seen by Update; when the key changes the confirm box is cleared, so a new
    /// revision or price always needs a fresh tick.
    /// </summary>
    private string confirmationKey = "";
    /// <summary>
    /// Per-editor directory for the trimmed reference clip made by SaveDraft; Close deletes it
    /// recursively.
    /// </summary>
    private readonly string preparation = Path.Combine(Core.Services.AppPaths.JobsDirectory, "talking-preparation", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Upload results keyed by role, path, size, write time and source asset, so a retried
    /// SaveDraft reuses assets for unchanged files.
    /// </summary>
    private readonly Dictionary<string, JsonElement> uploads = [];
    private JsonElement Current => attempt.Current;
    private string Id => S(Current, "workflowId");
    private int Revision => N(Current, "revision") ?? 0;
    /// <summary>
    /// Prefers the quote object stored on the workflow; falls back to the separately fetched quote
    /// before a workflow exists or when it has none.
    /// </summary>
    private JsonElement Quote => F(Current, "quote").ValueKind == JsonValueKind.Object ? F(Current, "quote") : quote;
    private string VoiceId => (voices.SelectedItem as Voice)?.Value is { } value ? S(value, "voiceId") : "";
    private static TextBlock Label(string value, string name = null) => OriginalContentDialog.Label(value, name);
    private static Button Button(string value, string name) => OriginalContentDialog.Button(value, name);
    private static StackPanel Field(string label, Control control) => new()
    {
        Spacing = 4,
        Children = { Label(label), control }
    };
    private static Expander Fold(string header, Control content, string name = null) => new()
    {
        Name = name,
        Header = header,
        Content = content,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Background = Brush.Parse("#2A2A2A"),
        Resources =
        {
            ["ExpanderHeaderBackground"] = Brush.Parse("#303030"),
            ["ExpanderHeaderBackgroundPointerOver"] = Brush.Parse("#383838"),
            ["ExpanderHeaderBackgroundPressed"] = Brush.Parse("#404040")
        }
    };
    /// <summary>
    /// F and S delegate to the VideoWorkflowSubmission read and text helpers; every JSON access in
    /// this class goes through them.
    /// </summary>
    private static JsonElement F(JsonElement value, string name) => VideoWorkflowSubmission.Read(value, name);
    private static string S(JsonElement value, string name) => VideoWorkflowSubmission.Text(value, name);
    /// <summary>
    /// Yields null unless the member is a JSON number that fits an Int32, so 12.5, "1200" or a
    /// missing member all give null.
    /// </summary>
    private static int? N(JsonElement value, string name)
    {
        var item = F(value, name);
        return item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var number) ? number : null;
    }
    /// <summary>
    /// SHA-256 hex of a JSON list of every outfit, product, video and appearance path with its size
    /// and last write ticks (0 for files that do not exist), plus the specified-model toggle.
    /// Changing a file's content, the list order or the toggle changes the hash; a null video or
    /// appearance path is hashed as an empty string.
    /// </summary>
    internal static string InputSignature(ComposerViewModel composer) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
        new
        {
            files = composer.AllImagePaths
                .Concat(composer.ProductImagePaths)
                .Append(composer.Video.Path ?? "")
                .Append(composer.AppearanceImage.Path ?? "")
                .Select(p => new { path = p, size = File.Exists(p) ? new FileInfo(p).Length : 0L, modified = File.Exists(p) ? File.GetLastWriteTimeUtc(p).Ticks : 0L }),
            selected = composer.VideoUsesSpecifiedModel
        }))));
    internal TalkingWorkflowEditor(Window window, Window owner, ComposerViewModel composer, string endpoint, string bearer,
        Action checkOwner, CancellationToken parent, Func<MacMediaPlayer, Control> materialsPreview, Action closeWindow, Func<Task> back,
        Attempt attempt, bool replica = false)
    {
        this.replica = replica;
        this.window = window; this.owner = owner; this.composer = composer; this.endpoint = endpoint; this.bearer = bearer;
        this.checkOwner = checkOwner; this.closeWindow = closeWindow; this.back = back; this.attempt = attempt;
        // Linked to the parent token and cancelled by Close, so every request made with
        // lifetime.Token stops on either.
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(parent);
        client = new(AIVideoStudio.App.Services.HttpClient, endpoint, bearer);
        // Settings are cloned so pointing CloudBaseUrl at this endpoint affects only the billing
        // client created here.
        var settings = AIVideoStudio.App.Services.CloneCurrentSettings();
        settings.CloudBaseUrl = endpoint;
        analysisOptionId = settings.AnalysisOptionId;
        billing = new(AIVideoStudio.App.Services.HttpClient, () => settings, AIVideoStudio.App.Services.Logger.Write);
        title = composer.Title; provider = settings.ActiveProviderId; tier = settings.DefaultVideoResolution; aspect = composer.SelectedAspectRatio ?? "9:16";
        video = composer.Video.Path;
        // An identity image is used only when the user chose a specified model and the appearance
        // image is valid; otherwise null and SaveDraft uploads no identity material.
        identity = composer.VideoUsesSpecifiedModel && composer.AppearanceImage.IsValid ? composer.AppearanceImage.Path : null;
        outfits = composer.AllImagePaths.ToArray();
        products = composer.ProductImagePaths.ToArray();
        referenceSeconds = composer.Video.Info?.DurationSeconds ?? 0;
        signature = InputSignature(composer);
        materials = Fold("人物、商品与参考视频", materialsPreview(player), "TalkingMaterials");
        // The audio-source panel appears only in replica mode and the theme panel only outside it.
        root.Children.Add(new StackPanel
        {
            Name = "TalkingAudioSourcePanel",
            Spacing = 6,
            IsVisible = replica,
            Children = { Label("声音来源"), audioSource }
        });
        root.Children.Add(new StackPanel
        {
            Name = "TalkingThemePanel",
            Spacing = 6,
            IsVisible = !replica,
            Children = { Label("创作主题 · 可选"), theme }
        });
        root.Children.Add(backButton);
        root.Children.Add(Label("修改文案后试听测时，再确认报价。生成仍在主窗口。"));
        root.Children.Add(status); root.Children.Add(reload); root.Children.Add(workspace);
        workspace.Children.Add(left); workspace.Children.Add(right);
        Grid.SetColumn(right, 1);
        var choiceTitle = Label(replica ? "01  原片解析" : "01  选择方案");
        choiceTitle.FontSize = 16;
        left.Children.Add(choiceTitle);
        analyze.MinHeight = 40; analyze.HorizontalAlignment = HorizontalAlignment.Stretch;
        left.Children.Add(analyze);
        left.Children.Add(choices);
        left.Children.Add(Field("选择方案", picker));
        left.Children.Add(empty);
        left.Children.Add(planEditor.View);
        left.Children.Add(Fold("原声文案与拍法", details, "TalkingDetailsExpander"));
        left.Children.Add(materials);
        var script = Label("02  编辑口播");
        script.FontSize = 16;
        right.Children.Add(script);
        right.Children.Add(Field("口播文案", text));
        right.Children.Add(Field("口播音色", voices));
        measure.MinHeight = 40;
        measure.HorizontalAlignment = HorizontalAlignment.Stretch;
        right.Children.Add(measure);
        right.Children.Add(timing);
        listen.MinHeight = 36;
        right.Children.Add(listen);
        right.Children.Add(audioPlayer);
        root.Children.Add(Fold("继续已有配置", new StackPanel
        {
            Spacing = 8,
            Children = { Field("未完成的口播配置", history), recover }
        }, "TalkingHistoryExpander"));
        scroll = new() { Name = "TalkingScroll", Content = root, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var footer = new StackPanel { Name = "TalkingFooter", Spacing = 8 };
        finalQuote.FontSize = 16; footer.Children.Add(finalQuote); footer.Children.Add(confirm);
        cancel.MinWidth = 120; cancel.MinHeight = 44; cancel.Padding = new(24, 10); cancel.HorizontalAlignment = HorizontalAlignment.Left;
        apply.MinWidth = 160; apply.MinHeight = 44; apply.HorizontalAlignment = HorizontalAlignment.Right;
        var actions = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 16, Children = { cancel, apply } };
        Grid.SetColumn(apply, 1);
        footer.Children.Add(actions);
        host.Children.Add(scroll);
        host.Children.Add(footer);
        Grid.SetRow(footer, 1);
        foreach (var item in new[] { analyze, measure, apply }) item.Classes.Add("primary");
        // All actions go through Run; reload and recover pass true so they still run while a
        // previous outcome awaits recovery.
        analyze.Click += (_, _) => Run(Analyze);
        measure.Click += (_, _) => Run(Measure);
        listen.Click += (_, _) => Run(Listen);
        reload.Click += (_, _) => Run(Initialize, true);
        recover.Click += (_, _) => Run(Recover, true);
        apply.Click += (_, _) => Run(Apply);
        // Cancel and back bypass Run, so they stay usable while an action is running.
        cancel.Click += (_, _) => closeWindow();
        backButton.Click += async (_, _) => await back();
        // Editing the text or voice unticks confirm and stops the preview because stored audio no
        // longer matches; the rendering guard keeps Render's own assignments from doing this.
        text.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty && !rendering) { confirm.IsChecked = false; StopAudio(); Update(); } };
        voices.SelectionChanged += (_, _) => { if (!rendering) { confirm.IsChecked = false; StopAudio(); Update(); } };
        confirm.IsCheckedChanged += (_, _) => Update();
        // The picker stands in for the radio list in the compact layout; picking the choice the
        // server already has selected sends nothing.
        picker.SelectionChanged += (_, _) => { if (!rendering && picker.SelectedItem is Choice choice && choice.Id != S(Current, "selectedRecommendationId")) Select(choice.Id); };
        // Picking a history entry fetches that workflow by id and renders it; ignored while a
        // recovery is pending and run without the recovery flag.
        history.SelectionChanged += (_, _) =>
        { if (!rendering && !attempt.NeedsRecovery && history.SelectedItem is History item) Run(async ct => Render(await client.SendAsync(HttpMethod.Get, Uri.EscapeDataString(S(item.Value, "workflowId")), null, ct)), false); };
        planEditor.Changed += Update;
        // Runs the save through Run and returns at once. The PATCH carries the current revision,
        // and the response is rendered with preserveSpeech so unsaved narration text and voice
        // stay on screen.
        planEditor.Save = edit =>
        {
            Run(async ct =>
            {
                if (!recommendationEditing) throw new InvalidOperationException("后台尚未启用方案编辑。");
                var value = await Change("", new { revision = Revision, recommendation = WorkflowPlanEditor.Body(edit) }, ct, HttpMethod.Patch);
                Render(value, true);
            });
            return Task.CompletedTask;
        };
        // Editing the theme discards the current attempt and pending draft and issues a new
        // DraftKey, so the next Analyze creates a new draft containing the new theme. Ignored
        // while closing, rendering, busy or recovering.
        theme.PropertyChanged += (_, e) =>
        {
            if (e.Property != TextBox.TextProperty || closing || rendering || busy || attempt.NeedsRecovery) return;
            attempt.Current = default; attempt.PendingDraft = null; attempt.DraftKey = Guid.NewGuid().ToString("N");
            choices.Children.Clear(); planEditor.Load(null, true);
            confirm.IsChecked = false; Update();
        };
        // With no workflow yet only the quote and voices depend on the mode, so Initialize is
        // rerun; otherwise the server workflow is patched.
        audioSource.SelectionChanged += (_, _) =>
        {
            if (rendering || busy) return;
            confirm.IsChecked = false;
            if (Id.Length == 0) { Update(); Run(Initialize); return; }
            var target = audioSource.SelectedIndex == 0 ? "original" : "custom";
            Run(async ct =>
            {
                // Before leaving custom mode, edited text or voice that differs from the stored
                // narration is saved first. Current is then replaced and NeedsRecovery cleared by
                // hand, because Change refuses to run while it is set and the second PATCH must
                // carry the new revision.
                if (!VideoWorkflowSpeech.Original(Current) && (text.Text != S(F(Current, "narration"), "text") ||
                    VoiceId != S(F(Current, "narration"), "voiceId") || !VoiceMatches()))
                {
                    var narration = F(Current, "narration");
                    var body = narration.ValueKind == JsonValueKind.Object
                        ? narration.EnumerateObject().ToDictionary(x => x.Name, x => (object)x.Value.Clone())
                        : [];
                    body["text"] = text.Text ?? "";
                    if (voices.SelectedItem is Voice voice)
                    {
                        body["voiceId"] = S(voice.Value, "voiceId");
                        body["providerId"] = S(voice.Value, "providerId");
                        body["voiceKind"] = S(voice.Value, "voiceKind");
                    }
                    var value = await Change("", new { revision = Revision, narration = body }, ct, HttpMethod.Patch);
                    Check();
                    attempt.Current = value;
                    attempt.NeedsRecovery = false;
                }
                var updated = await Change("", new { revision = Revision, audioSource = target }, ct, HttpMethod.Patch);
                Render(updated);
                // Initialize skips the voices request in original-audio mode, so switching to
                // custom may find the list empty and load it now.
                if (!OriginalAudio && voices.ItemCount == 0) await Initialize(ct);
            });
        };
        // Removed again in Close so a closed editor no longer resizes.
        owner.SizeChanged += Resize;
        Resize(null, null);
        Update();
    }
    /// <summary>
    /// Host size is the owner size minus fixed margins, clamped. For an owner of 1000×900 the host
    /// becomes 852×640 (680 clamped to 640) and the window 892×724. Below 760 wide the workspace
    /// becomes one column with the right panel under the left, the picker replaces the radio list,
    /// and materials moves below the workspace.
    /// </summary>
    private void Resize(object sender, SizeChangedEventArgs e)
    {
        if (closing) return;
        host.Width = Math.Clamp(owner.Bounds.Width - 148, 280, 920);
        host.Height = Math.Clamp(owner.Bounds.Height - 220, 240, 640);
        window.Width = host.Width + 40; window.Height = host.Height + 84;
        compact = host.Width < 760;
        workspace.ColumnDefinitions = new(compact ? "*" : "260,*");
        workspace.RowDefinitions = new(compact ? "Auto,Auto" : "Auto");
        Grid.SetColumn(right, compact ? 0 : 1); Grid.SetRow(right, compact ? 1 : 0);
        choices.IsVisible = !compact; ((Control)picker.Parent!).IsVisible = compact;
        // Removing from both parents first keeps the expander from ever having two parents when it
        // is reinserted.
        left.Children.Remove(materials); root.Children.Remove(materials);
        if (compact) root.Children.Insert(root.Children.IndexOf(workspace) + 1, materials); else left.Children.Add(materials);
    }
    /// <summary>
    /// Called after every await so a result never lands on a closed or cancelled editor; after the
    /// closing and token checks, any exception from checkOwner propagates to the caller.
    /// </summary>
    private void Check()
    {
        if (closing) throw new OperationCanceledException();
        lifetime.Token.ThrowIfCancellationRequested();
        checkOwner();
    }
    /// <summary>
    /// Only OperationCanceledException turns into false; any other exception from Check still
    /// propagates.
    /// </summary>
    private bool Owns()
    {
        try { Check(); return true; }
        catch (OperationCanceledException) { return false; }
    }
    /// <summary>
    /// The composer's current inputs must still hash to the captured signature, and an existing
    /// workflow must have been created with that same signature.
    /// </summary>
    private bool SourcesMatch() => InputSignature(composer) == signature && (Id.Length == 0 || S(F(Current, "constraints"), "clientInputSignature") == signature);
    /// <summary>
    /// Compares provider and voice kind only; callers check the voice id separately.
    /// </summary>
    private bool VoiceMatches() => voices.SelectedItem is Voice voice && S(voice.Value, "providerId") == S(F(Current, "narration"), "providerId") &&
        S(voice.Value, "voiceKind") == S(F(Current, "narration"), "voiceKind");
    /// <summary>
    /// Replica workflows also need an executionPlan object. Original audio defers to CanGenerate;
    /// otherwise the speech must be ready for exactly the shown text and voice.
    /// </summary>
    private bool Ready()
    {
        if (!SourcesMatch()) return false;
        return (!replica || F(Current, "executionPlan").ValueKind == JsonValueKind.Object) && (OriginalAudio
            ? VideoWorkflowPresentation.CanGenerate(Current)
            : VideoWorkflowSpeech.Ready(Current, text.Text ?? "", VoiceId) && VoiceMatches());
    }
    /// <summary>
    /// True only when synthesis succeeded for exactly the text and voice on screen and the
    /// materials are unchanged.
    /// </summary>
    private bool AudioMatches() => S(F(Current, "audio"), "state") == "succeeded" && text.Text == S(F(Current, "narration"), "text") &&
        VoiceId == S(F(Current, "narration"), "voiceId") && VoiceMatches() && SourcesMatch();
    /// <summary>
    /// Empty while not ready; otherwise, for example, "wf1|7|1500", which changes with the revision
    /// or the video price.
    /// </summary>
    private string QuoteKey()
    {
        if (!Ready()) return "";
        return Id + "|" + Revision + "|" + S(Quote, "videoCent");
    }
    /// <summary>
    /// Converts cents to yuan, so 1550 shows as ¥15.50; a missing price shows the pending
    /// placeholder.
    /// </summary>
    private string Price(string key) => N(Quote, key) is { } cent ? $"¥{cent / 100m:0.00}" : "待报价";
    /// <summary>
    /// Throws when the price is missing or negative; callers use the value to pin the price the
    /// user saw before sending a paid request.
    /// </summary>
    private int Charge(string key) => N(Quote, key) is { } cent && cent >= 0 ? cent : throw new InvalidOperationException("费用尚未加载，请刷新后再试。");
    private void Update()
    {
        if (!Owns()) return;
        var ready = Ready();
        var key = QuoteKey();
        if (key != confirmationKey) { confirmationKey = key; confirm.IsChecked = false; }
        // Editing is allowed only when idle, with no pending recovery, a supporting backend,
        // unchanged materials, and video generation not yet started.
        var editable = !busy && !attempt.NeedsRecovery && available && SourcesMatch() &&
            S(F(Current, "video"), "state") is "" or "not_started";
        // Analysis needs the reference file on disk, a non-negative analysis price, and either no
        // workflow, a draft, or a failed analysis that may be retried.
        analyze.IsEnabled = editable && File.Exists(video) && N(Quote, "analysisCent") is >= 0 &&
            (Id.Length == 0 || S(Current, "state") == "draft" || VideoWorkflowPresentation.CanRetryAnalysis(Current));
        // && binds tighter than ||: shown while there is neither a selection nor a recommendations
        // array, or whenever analysis failed.
        analyze.IsVisible = S(Current, "selectedRecommendationId").Length == 0 && F(Current, "recommendations").ValueKind != JsonValueKind.Array || VideoWorkflowPresentation.IsAnalysisFailure(Current);
        analyze.Content = (replica ? "解析参考讲解 · " : "分析三套方案 · ") + Price("analysisCent");
        audioSource.IsEnabled = editable;
        theme.IsEnabled = editable && Id.Length == 0;
        choices.IsVisible = !replica && !compact; ((Control)picker.Parent!).IsVisible = !replica && compact;
        empty.IsVisible = !replica && choices.Children.Count == 0;
        right.IsVisible = !OriginalAudio;
        var textBox = text.Parent as Control;
        var voiceBox = voices.Parent as Control;
        // The chained assignment gives measure and timing the same visibility, and generated
        // reuses it for the text and voice fields.
        var generated = measure.IsVisible = timing.IsVisible = !OriginalAudio;
        voiceBox.IsVisible = generated;
        textBox.IsVisible = generated;
        planEditor.Enable(editable && recommendationEditing && !replica);
        text.IsEnabled = editable && S(Current, "selectedRecommendationId").Length > 0;
        voices.IsEnabled = editable; picker.IsEnabled = editable;
        foreach (var item in choices.Children.OfType<RadioButton>()) item.IsEnabled = editable;
        measure.IsEnabled = editable && S(Current, "selectedRecommendationId").Length > 0 && !string.IsNullOrWhiteSpace(text.Text) && VoiceId.Length > 0;
        measure.Content = ready ? "已测时 · 直接复用音轨" : "试听并测时 · " + Price("audioCent");
        var timingValue = F(Current, "speechTiming");
        var sameAudio = text.Text == S(F(Current, "narration"), "text") && VoiceId == S(F(Current, "narration"), "voiceId") && VoiceMatches();
        // Shows timing only when the stored narration matches the current text and voice. For 32.4
        // s measured against a 30 s reference that is not ready, it reports an overrun of 2.40 s.
        timing.Text = sameAudio && TalkingJsonNumber.TryGetDoubleSafe(F(timingValue, "measuredSeconds"), out var seconds) && TalkingJsonNumber.TryGetDoubleSafe(F(timingValue, "referenceSeconds"), out var limit)
            ? $"配音 {seconds:0.00} 秒 / 参考 {limit:0.00} 秒" + (ready ? " · 时长合格" : $" · 超出 {Math.Max(0, seconds - limit):0.00} 秒，请缩短文案")
            : "配音待测时 · 修改文案或音色后需重新试听";
        finalQuote.Text = ready ? $"最终视频 {S(Current, "durationSeconds")} 秒 · {Price("videoCent")}\n当前配音已付费，生成时复用，不再收取配音费。" : "测时合格后显示最终视频报价";
        // Original-audio mode overwrites the quote text set above, with no voiceover charge.
        if (OriginalAudio)
            finalQuote.Text = ready
                ? $"最终视频 {S(Current, "durationSeconds")} 秒 · {Price("videoCent")}\n使用原视频音轨 · 配音费 ¥0.00"
                : "解析原片后确认最终视频报价";
        // Confirm and apply stay disabled once this workflow appears in the app's job list.
        var exists = Id.Length > 0 && AIVideoStudio.App.Services.JobList.Any(job => job.Id == Id);
        confirm.IsEnabled = ready && editable && !exists && !planEditor.Dirty;
        confirm.Content = ready ? "确认视频费用 " + Price("videoCent") : "确认最终视频报价";
        apply.IsEnabled = ready && editable && !exists && !planEditor.Dirty && confirm.IsChecked == true;
        // The listen button needs matching succeeded audio whose result URL is an absolute http or
        // https address.
        var audioSuccess = !OriginalAudio && AudioMatches() && Uri.TryCreate(S(F(Current, "audio"), "resultUrl"), UriKind.Absolute, out var audioUri)
            && audioUri.Scheme is "http" or "https";
        listen.IsVisible = audioSuccess;
        listen.IsEnabled = !busy && !attempt.NeedsRecovery;
        history.IsEnabled = !busy && !attempt.NeedsRecovery; recover.IsEnabled = !busy; reload.IsEnabled = !busy;
        // Reload is offered when the backend lacks support, no voices loaded, or no video price is
        // known.
        reload.IsVisible = !available || voices.ItemCount == 0 || N(Quote, "videoCent") is null;
        backButton.IsEnabled = !busy;
    }
    private void Select(string id)
    {
        confirm.IsChecked = false;
        StopAudio();
        // Posts the chosen recommendation with the current revision; Change marks recovery as
        // pending until Render clears it.
        Run(async ct => Render(await Change("recommendation", new { revision = Revision, recommendationId = id }, ct)), false);
    }
    /// <summary>
    /// Check runs first and a mode mismatch throws before any state changes. rendering stays true
    /// while controls are filled so their handlers stay quiet, and the finally block clears it and
    /// calls Update even if an exception occurs.
    /// </summary>
    private void Render(JsonElement value, bool preserveSpeech = false)
    {
        Check();
        if (VideoWorkflowSpeech.Replica(value) != replica)
            throw new InvalidOperationException("已有任务的讲解模式不匹配，请从对应入口继续原任务。");
        rendering = true;
        try
        {
            StopAudio();
            // Cloned so the stored element stays valid independently of the response it came from.
            attempt.Current = value.Clone();
            if (replica) audioSource.SelectedIndex = VideoWorkflowSpeech.Original(value) ? 0 : 1;
            else theme.Text = S(F(value, "constraints"), "creationTheme");
            // A rendered server response confirms the last operation, so recovery flags and the
            // pending draft are cleared here.
            attempt.NeedsRecovery = attempt.DraftUnknown = false; attempt.PendingDraft = null;
            if (!preserveSpeech) text.Text = S(F(value, "narration"), "text");
            var narration = F(value, "narration");
            var stored = S(narration, "voiceId");
            // The voice is reselected only when both voice id and provider match; with no match
            // the selection becomes null.
            if (!preserveSpeech && stored.Length > 0) voices.SelectedItem = voices.Items.OfType<Voice>()
                .FirstOrDefault(x => S(x.Value, "voiceId") == stored && S(x.Value, "providerId") == S(narration, "providerId"));
            choices.Children.Clear();
            var items = new List<Choice>();
            var selected = S(value, "selectedRecommendationId");
            // Radio buttons are rebuilt on each render, and each handler captures its own choice.
            foreach (var choice in VideoWorkflowPresentation.GetChoices(value))
            {
                items.Add(new(choice.Id, choice.Title));
                var heading = Label(choice.Title);
                heading.FontSize = 15;
                var summary = Label(choice.Summary);
                summary.MaxLines = 2;
                summary.TextTrimming = TextTrimming.CharacterEllipsis;
                var radio = new RadioButton
                {
                    Name = "TalkingChoice" + choice.Id,
                    GroupName = "TalkingChoices",
                    Content = new StackPanel
                    {
                        Spacing = 4,
                        Children = { heading, summary }
                    },
                    IsChecked = choice.Id == selected,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                radio.IsCheckedChanged += (_, _) => { if (!rendering && radio.IsChecked == true && choice.Id != S(Current, "selectedRecommendationId")) Select(choice.Id); };
                choices.Children.Add(radio);
            }
            var selectedChoice = VideoWorkflowPresentation.GetChoices(value).FirstOrDefault(c => c.Id == selected);
            // The plan editor is cleared in replica mode or when no recommendation is selected.
            planEditor.Load(replica || selectedChoice is null ? null : new VideoWorkflowRecommendationEdit(
                selectedChoice.Id,
                selectedChoice.Title,
                selectedChoice.Summary,
                selectedChoice.Scene,
                selectedChoice.Action,
                selectedChoice.Script),
                recommendationEditing);
            picker.ItemsSource = items;
            picker.SelectedItem = items.FirstOrDefault(x => x.Id == selected);
            empty.IsVisible = items.Count == 0;
            var analysisFailed = VideoWorkflowPresentation.IsAnalysisFailure(value);
            details.Text = S(value, "script");
            // Shows the failure text, or the correction text with the audio reason on a new line.
            status.Text = analysisFailed
                ? VideoWorkflowPresentation.AnalysisFailureText(value)
                : VideoWorkflowPresentation.AnalysisCorrectionText(value)
                + "\n" + S(F(value, "audio"), "reason");
            var transcript = F(F(value, "sourceAnalysis"), "referenceScript");
            // In replica mode the reference transcript replaces the script; the details expander
            // is opened only the first time per workflow and review job key, so later renders
            // leave the user's choice alone.
            if (replica && transcript.ValueKind == JsonValueKind.Object)
            {
                details.Text = S(transcript, "transcript") is { Length: > 0 } spoken ? spoken : "未识别到可辨认的讲话内容。";
                var key = Id + "|" + S(F(value, "review"), "jobId");
                if (key != transcriptKey)
                {
                    left.Children.OfType<Expander>().First(e => e.Name == "TalkingDetailsExpander").IsExpanded = true;
                    transcriptKey = key;
                }
            }
            // Mismatched materials override any status set above.
            if (!SourcesMatch()) status.Text = "这份配置对应其他素材，请回主窗口恢复原素材后再使用。";
        }
        finally { rendering = false; Update(); }
    }
    private void StopAudio()
    {
        audioPlayer.Clear();
        audioPlayer.IsVisible = false;
    }
    /// <summary>
    /// Ignored when busy, not owning, or when a recovery is pending and this action is not a
    /// recovery. busy is set before Execute's first await, so a second click cannot start a
    /// parallel action.
    /// </summary>
    private void Run(Func<CancellationToken, Task> action, bool recovery = false)
    {
        if (busy || !Owns() || attempt.NeedsRecovery && !recovery) return;
        var task = Execute(action);
        work.Add(task);
        _ = Remove(task);
    }
    /// <summary>
    /// Removes the task from work whenever it finishes.
    /// </summary>
    private async Task Remove(Task task)
    {
        try { await task; }
        finally { work.Remove(task); }
    }
    /// <summary>
    /// Check runs before and after the action. Cancellation warns that the outcome is unconfirmed;
    /// other exceptions show their message and are logged. The finally block clears busy and, if a
    /// mutation's response never got rendered, appends the recovery hint.
    /// </summary>
    private async Task Execute(Func<CancellationToken, Task> action)
    {
        busy = true; Update();
        try
        {
            Check();
            await action(lifetime.Token);
            Check();
        }
        catch (OperationCanceledException)
        {
            if (Owns()) status.Text = "请求结果待确认，请刷新已有任务，避免重复付费。";
        }
        catch (Exception exception)
        {
            if (!Owns()) return;
            status.Text = exception.Message;
            AIVideoStudio.App.Services.Logger.Write($"口播配置操作未完成：{exception.GetType().Name} {exception.Message}");
        }
        finally
        {
            busy = false;
            if (Owns())
            {
                if (attempt.NeedsRecovery) status.Text += "\n本次操作结果尚未确认，请先刷新已有音频 / 任务。";
                Update();
            }
        }
    }
    /// <summary>
    /// Refuses without a workflow, while recovery is pending, or with changed materials.
    /// NeedsRecovery is set before sending and left set, so only the caller's Render clears it; a
    /// failed or unrendered request forces Recover. An id of "a b" with path "analyze" goes to
    /// "a%20b/analyze"; an empty path targets the workflow itself, and the default method is POST.
    /// </summary>
    private async Task<JsonElement> Change(string path, object body, CancellationToken ct, HttpMethod method = null)
    {
        Check();
        if (attempt.NeedsRecovery || Id.Length == 0 || !SourcesMatch())
            throw new InvalidOperationException("请先刷新已有任务，核对素材及上次操作。");
        attempt.NeedsRecovery = true;
        confirm.IsChecked = false;
        var value = await client.SendAsync(method ?? HttpMethod.Post, Uri.EscapeDataString(Id) + (path.Length > 0 ? "/" + path : ""), body, ct);
        Check();
        return value;
    }
    Control IOriginalWorkflowEditor.View => host;
    /// <summary>
    /// Initialize runs in recovery mode so it still loads when a previous session left a pending
    /// recovery.
    /// </summary>
    void IOriginalWorkflowEditor.Start() { Check(); Run(Initialize, true); }
    /// <summary>
    /// The close task is stored, so repeated calls share one close.
    /// </summary>
    Task IOriginalWorkflowEditor.CloseAsync() => closeTask ??= Close();
    /// <summary>
    /// Cancels, unsubscribes and disposes players once, then waits for in-flight work before
    /// deleting the preparation directory and disposing the token source.
    /// </summary>
    private async Task Close()
    {
        if (!closing)
        {
            closing = true;
            lifetime.Cancel();
            owner.SizeChanged -= Resize;
            player.Dispose();
            audioPlayer.Dispose();
        }
        // Copies the set because Remove mutates it as tasks finish.
        await Task.WhenAll([.. work]);
        if (Directory.Exists(preparation)) Directory.Delete(preparation, true);
        lifetime.Dispose();
    }
    /// <summary>
    /// The capability version field depends on the mode and must be at least 1; recommendation
    /// editing is on only for a literal JSON true. When unsupported it returns early, skipping
    /// quote, voices and history.
    /// </summary>
    private async Task Initialize(CancellationToken ct)
    {
        var value = await client.SendAsync(HttpMethod.Get, "capabilities", null, ct);
        Check();
        available = N(value, replica ? "talkingReplicaVersion" : "talkingEditorVersion") is >= 1;
        recommendationEditing = F(value, "recommendationEditing").ValueKind == JsonValueKind.True;
        if (!available)
        {
            status.Text = "当前后台尚未加载新版口播编辑与测时功能，请更新后台后使用。";
            return;
        }
        else
        {
            // Collects providers whose synthesis state is ready or available; voices are kept only
            // when ready, with a non-empty id, from one of these providers.
            var readyProviders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var providers = F(value, "audioProviders");
            if (providers.ValueKind == JsonValueKind.Array)
                foreach (var item in providers.EnumerateArray())
                {
                    var state = S(F(item, "synthesis"), "state");
                    if (state is "ready" or "available") readyProviders.Add(S(item, "providerId"));
                }
            var options = await billing.GetAnalysisOptionsAsync(ct);
            Check();
            // May resolve to null, in which case an empty option id is sent.
            analysis = options.Resolve(analysisOptionId);
            quote = await client.SendAsync(HttpMethod.Post, "quote", new
            {
                outputSeconds = VideoWorkflowInputs.OutputSeconds("remake", referenceSeconds, 5, 4),
                analysisOptionId = analysis?.OptionId ?? "",
                providerId = provider,
                resolutionTier = tier,
                intent = "remake",
                speech = replica ? (object)new { anchorCount = 1, speechMode = OriginalAudio ? "original" : "custom" } : new { }
            }, ct);
            Check();
            // Original audio skips the voices request; the default element has no items, so the
            // list ends up empty.
            var voices = OriginalAudio ? default : await client.SendAsync(HttpMethod.Get, "voices", null, ct);
            Check();
            var items = F(voices, "items");
            var option = items.ValueKind == JsonValueKind.Array ? items.EnumerateArray()
                .Where(x => S(x, "state") == "ready" && S(x, "voiceId").Length > 0 && readyProviders.Contains(S(x, "providerId")))
                .Select(x => new Voice(x.Clone())).ToArray() : [];
            // rendering brackets the assignment so the voices handler does not untick confirm; the
            // composer's own voice is preferred, else the first.
            rendering = true;
            this.voices.ItemsSource = option;
            this.voices.SelectedItem = option.FirstOrDefault(x => S(x.Value, "voiceId") == composer.SelectedOwnVoiceId) ?? option.FirstOrDefault();
            rendering = false;
        }
        await LoadHistory(ct);
        Check();
        if (Current.ValueKind == JsonValueKind.Object)
        {
            // Without pending recovery the workflow is refetched; a finished video and delivery
            // discards the attempt so a new one starts, anything else is rendered fresh.
            if (!attempt.NeedsRecovery)
            {
                var id = Id;
                var value2 = await client.SendAsync(HttpMethod.Get, Uri.EscapeDataString(id), null, ct);
                Check();
                if (S(value2, "workflowId") != id) throw new InvalidOperationException("已有任务编号不一致，请重新核对。");
                var state = S(value2, "state");
                var completed = (state is "succeeded" or "video_succeeded") && S(F(value2, "video"), "state") == "succeeded" &&
                    S(F(value2, "delivery"), "state") is "" or "succeeded";
                if (completed)
                {
                    attempt.Current = default;
                    attempt.PendingDraft = null;
                    attempt.DraftUnknown = false;
                    attempt.DraftKey = Guid.NewGuid().ToString("N");
                }
                else Render(value2);
            }
            else
            {
                // With recovery pending the cached JSON is shown for reference, but the flags
                // Render cleared are restored because that JSON is not a confirmed result.
                var unknown = attempt.DraftUnknown;
                var pending = attempt.PendingDraft;
                Render(Current);
                attempt.NeedsRecovery = true;
                attempt.DraftUnknown = unknown;
                attempt.PendingDraft = pending;
            }
        }
        if (attempt.NeedsRecovery) status.Text = "上次操作结果待确认，请刷新已有音频 / 任务。";
        else if (Current.ValueKind != JsonValueKind.Object || string.IsNullOrWhiteSpace(status.Text))
            status.Text = OriginalAudio
                ? "原音频模式已就绪，解析后可直接确认视频费用。"
                : voices.ItemCount == 0 ? "暂无可用音色，请在主窗口的我的音色中保存后重新加载。" : "报价和音色已就绪，可以分析三套口播方案。";
    }
    /// <summary>
    /// Accepts a bare array or an items member. Replica mode lists replica workflows, otherwise
    /// speech-required non-replica ones, and only those whose video has not started.
    /// </summary>
    private async Task LoadHistory(CancellationToken ct)
    {
        var value = await client.SendAsync(HttpMethod.Get, "", null, ct);
        Check();
        var items = value.ValueKind == JsonValueKind.Array ? value : F(value, "items");
        rendering = true;
        try
        {
            history.ItemsSource = items.ValueKind == JsonValueKind.Array
                ? items.EnumerateArray()
                    .Where(x => replica ? VideoWorkflowSpeech.Replica(x) : VideoWorkflowSpeech.Required(x) && !VideoWorkflowSpeech.Replica(x))
                    .Where(x => S(F(x, "video"), "state") == "not_started")
                    .Select(x => new History(x.Clone())).ToArray() : [];
        }
        finally { rendering = false; }
    }
    /// <summary>
    /// Key example: "product|/p.png|2048|&lt;ticks&gt;|". A cached asset is returned without a
    /// request; results are stored only after a successful upload.
    /// </summary>
    private async Task<JsonElement> Upload(string path, string role, CancellationToken ct, string sourceAssetId = null)
    {
        Check();
        var file = new FileInfo(path);
        var key = role + "|" + path + "|" + file.Length + "|" + file.LastWriteTimeUtc.Ticks + "|" + sourceAssetId;
        if (uploads.TryGetValue(key, out var cached)) return cached;
        var asset = await client.UploadAsync(path, role, ct, sourceAssetId);
        Check();
        uploads[key] = asset;
        return asset;
    }
    /// <summary>
    /// The body is built once and reused on retries, keeping the same DraftKey. Identity, outfits
    /// and products are uploaded, then the reference: over 15.01 s the full source goes up as
    /// source_video and a clip prepared in the preparation directory is uploaded linked to it;
    /// otherwise the video itself is the reference.
    /// </summary>
    private async Task SaveDraft(CancellationToken ct)
    {
        if (attempt.PendingDraft is null)
        {
            if (video is null || !File.Exists(video)) throw new InvalidOperationException("请先在主窗口选择参考视频。");
            composer.ValidateSelectedReferenceVideo();
            var materials = new List<object>();
            status.Text = "正在准备主窗口素材…";
            async Task Add(string path, string role, string source = null)
            {
                var asset = await Upload(path, role, ct, source);
                Check();
                materials.Add(new { role, url = S(asset, "url"), assetId = S(asset, "assetId"), checksum = "" });
            }
            if (identity is not null) await Add(identity, "identity");
            foreach (var path in outfits) await Add(path, "outfit");
            foreach (var path in products) await Add(path, "product");
            if (referenceSeconds > 15.01)
            {
                var source = await Upload(video, "source_video", ct);
                Check();
                materials.Add(new { role = "source_video", url = S(source, "url"), assetId = S(source, "assetId"), checksum = "" });
                var reference = await new MacMediaPreparation().PrepareReferenceAsync(video, preparation, ct);
                Check();
                await Add(reference, "reference_video", S(source, "assetId"));
            }
            else await Add(video, "reference_video");
            Check();
            // Materials changed during the uploads end the action as cancelled instead of creating
            // a draft with a stale signature.
            if (!SourcesMatch()) throw new OperationCanceledException(ct);
            attempt.PendingDraft = new
            {
                intent = "remake",
                materials,
                outputSeconds = VideoWorkflowInputs.OutputSeconds("remake", referenceSeconds, 5, 4),
                creationTheme = replica ? "" : theme.Text?.Trim() ?? "",
                constraints = replica
                    ? (object)new { voiceSourceMode = 2, clientStateVersion = 1, audioSource = OriginalAudio ? "original" : "custom", clientInputSignature = signature, title = title }
                    : new { voiceSourceMode = 2, clientStateVersion = 3, singleNarrationPace = true, approximateReferencePace = "reference_limit_v1", clientInputSignature = signature, title = title, creationTheme = theme.Text?.Trim() ?? "" },
                analysisOptionId = analysis?.OptionId ?? "",
                providerId = provider,
                resolutionTier = tier,
                aspectRatio = aspect,
                idempotencyKey = attempt.DraftKey
            };
        }
        Check();
        // Set before the POST so a lost response leaves Recover able to resend the same
        // PendingDraft with the same idempotency key; Render clears both.
        attempt.NeedsRecovery = attempt.DraftUnknown = true;
        var value = await client.SendAsync(HttpMethod.Post, "", attempt.PendingDraft, ct);
        Check();
        Render(value);
    }
    /// <summary>
    /// Pins the price the user saw, then re-quotes; a changed price is stored and the action stops
    /// so the new price is shown before any charge.
    /// </summary>
    private async Task Analyze(CancellationToken ct)
    {
        if (!replica && !string.IsNullOrWhiteSpace(theme.Text) && !recommendationEditing)
            throw new InvalidOperationException("后台尚未启用创作主题。");
        if (!available || !SourcesMatch()) throw new InvalidOperationException("素材或后台功能已变化，请重新打开设置。");
        if (VideoWorkflowPresentation.IsAnalysisFailure(Current) && !VideoWorkflowPresentation.CanRetryAnalysis(Current))
            throw new InvalidOperationException("分析费用尚未确认，请刷新已有任务。");
        var expected = Charge("analysisCent");
        var value = await client.SendAsync(HttpMethod.Post, "quote", new
        {
            outputSeconds = VideoWorkflowInputs.OutputSeconds("remake", referenceSeconds, 5, 4),
            analysisOptionId = analysis?.OptionId ?? "",
            providerId = provider,
            resolutionTier = tier,
            intent = "remake",
            speech = replica ? (object)new { anchorCount = 1, speechMode = OriginalAudio ? "original" : "custom" } : new { }
        }, ct);
        Check();
        if (N(value, "analysisCent") != expected)
        {
            quote = value;
            if (Current.ValueKind == JsonValueKind.Object)
            {
                // JsonElement is immutable, so the workflow is copied into a dictionary, its quote
                // replaced, and serialized back so the Quote property picks it up.
                var copy = Current.EnumerateObject().ToDictionary(x => x.Name, x => (object)x.Value.Clone());
                copy["quote"] = value;
                attempt.Current = JsonSerializer.SerializeToElement(copy);
            }
            confirm.IsChecked = false;
            status.Text = "分析报价已变化，请查看新价格后再点击。"; return;
        }
        if (Id.Length == 0) await SaveDraft(ct);
        Check();
        // A newly created draft brings its own quote, which takes precedence in Quote, so the
        // price is compared again before the paid analysis request.
        if (Charge("analysisCent") != expected)
        {
            status.Text = "分析报价已变化，请重新确认。";
            return;
        }
        status.Text = replica ? "正在解析原片的讲话、动作和商品展示顺序…" : "正在分析原声与商品，生成三套方案…";
        value = await Change("analyze", new { revision = Revision, analysisCent = expected }, ct);
        Render(value);
    }
    /// <summary>
    /// Starts from the stored narration fields, overwrites text and voice with the on-screen values
    /// and fixed delivery settings; duration comes from the workflow, or 0 when absent.
    /// </summary>
    private async Task SaveSpeech(CancellationToken ct)
    {
        if (!SourcesMatch() || voices.SelectedItem is not Voice voice) throw new InvalidOperationException("请先核对素材并选择可用音色。");
        var narration = F(Current, "narration");
        var body = narration.ValueKind == JsonValueKind.Object
            ? narration.EnumerateObject().ToDictionary(x => x.Name, x => (object)x.Value.Clone())
            : [];
        body["text"] = text.Text ?? "";
        body["providerId"] = S(voice.Value, "providerId");
        body["voiceId"] = S(voice.Value, "voiceId");
        body["voiceKind"] = S(voice.Value, "voiceKind");
        body["deliveryMode"] = "native";
        body["originalAudio"] = "replace";
        body["startSeconds"] = 0;
        body["durationSeconds"] = N(Current, "durationSeconds") ?? 0;
        var value = await Change("", new { revision = Revision, narration = body }, ct, HttpMethod.Patch);
        Render(value);
    }
    /// <summary>
    /// Returns early without charging when audio already qualifies. Otherwise it pins the price,
    /// saves the speech, stops if that changed the price or the server already holds matching
    /// audio, and only then requests synthesis.
    /// </summary>
    private async Task Measure(CancellationToken ct)
    {
        if (Ready())
        {
            status.Text = "当前文案和音色已有合格音轨，可直接播放，不重复合成收费。";
            return;
        }
        var expected = Charge("audioCent");
        await SaveSpeech(ct);
        Check();
        if (Charge("audioCent") != expected)
        {
            confirm.IsChecked = false;
            status.Text = "配音报价已变化，请查看新价格后再点击试听测时。";
            return;
        }
        if (Ready())
        {
            status.Text = "已恢复当前文案和音色的合格音轨，不重复合成收费。";
            return;
        }
        status.Text = "正在合成所选音色并测量实际时长…";
        // The key is built from workflow id and revision, for example "wf1-speech-8", so resending
        // at the same revision sends the same key.
        var value = await Change("audio", new
        {
            revision = Revision,
            audioCent = expected,
            idempotencyKey = Id + "-speech-" + Revision
        }, ct);
        Render(value);
    }
    /// <summary>
    /// Resends an unconfirmed create request, asks the server to recover an existing workflow, or,
    /// with neither, reloads the history list for the user to pick from.
    /// </summary>
    private async Task Recover(CancellationToken ct)
    {
        if (attempt.DraftUnknown && Id.Length == 0 && attempt.PendingDraft is not null)
        {
            var value = await client.SendAsync(HttpMethod.Post, "", attempt.PendingDraft, ct);
            Check();
            Render(value);
            return;
        }
        if (Id.Length > 0)
        {
            Check();
            attempt.NeedsRecovery = true;
            var value = await client.SendAsync(HttpMethod.Post, Uri.EscapeDataString(Id) + "/recover", new { }, ct);
            Render(value);
            Check();
            return;
        }
        await LoadHistory(ct);
        status.Text = "请选择已有配置继续，不会新建分析或配音。";
    }
    /// <summary>
    /// Refetches the workflow and compares id, revision and video price with what the user
    /// confirmed; any difference renders the fresh state, unticks confirm and throws.
    /// </summary>
    private async Task Apply(CancellationToken ct)
    {
        if (planEditor.Dirty) throw new InvalidOperationException("请先保存方案修改。");
        if (!Ready() || confirm.IsChecked != true) throw new InvalidOperationException("请先完成试听测时并确认最终报价。");
        var id = Id;
        var revision = Revision;
        var expected = Charge("videoCent");
        var value = await client.SendAsync(HttpMethod.Get, Uri.EscapeDataString(id), null, ct);
        Check();
        if (S(value, "workflowId") != id ||
            N(value, "revision") != revision || N(F(value, "quote"), "videoCent") != expected)
        {
            Render(value);
            confirm.IsChecked = false;
            throw new InvalidOperationException("任务或报价已更新，请查看并重新确认。");
        }
        attempt.Current = value.Clone();
        // Ready is re-evaluated against the refetched JSON before the workflow is handed to the
        // composer with its speech mode.
        if (!Ready() || !SourcesMatch()) throw new InvalidOperationException("音轨或素材已失效，请重新试听测时。");
        Check();
        composer.ApplyVideoWorkflow(value, OriginalAudio ? "original" : "native", 0);
        closeWindow();
    }
    /// <summary>
    /// The directory hashes endpoint and bearer; the file name hashes id, revision, narration and
    /// audio JSON, so any change yields a new file and an older preview is never reused.
    /// </summary>
    private string AudioPath()
    {
        var origin = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(endpoint + "\n" + bearer)));
        var revision = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Id + "|" + Revision + "|" + F(Current, "narration").GetRawText() + "|" +
            F(Current, "audio").GetRawText())));
        return Path.Combine(Core.Services.AppPaths.JobsDirectory, "talking-preview", origin, revision + ".mp3");
    }
    private async Task Listen(CancellationToken ct)
    {
        if (!AudioMatches() || !Uri.TryCreate(S(F(Current, "audio"), "resultUrl"), UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException("当前文案与音色没有可播放的音轨。");
        var path = AudioPath();
        // A cached file that fails validation is deleted and the error rethrown, so the next click
        // downloads again.
        if (File.Exists(path))
        {
            try
            {
                await ValidateAudio(path, ct);
                Check();
            }
            catch (InvalidDataException)
            {
                ct.ThrowIfCancellationRequested();
                Check();
                File.Delete(path);
                throw;
            }
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Downloads into a uniquely named partial file, validates it, then moves it into
            // place; the finally block removes the partial file on any failure.
            var partial = path + "." + Guid.NewGuid().ToString("N") + ".download";
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                var server = new Uri(endpoint.TrimEnd('/') + "/");
                // The bearer token is attached only when the audio URL shares the endpoint's
                // scheme, authority and path prefix.
                if (uri.Scheme == server.Scheme && uri.Authority == server.Authority &&
                    uri.AbsolutePath.StartsWith(server.AbsolutePath, StringComparison.Ordinal))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                using var response = await AIVideoStudio.App.Services.HttpClient.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, ct);
                Check();
                response.EnsureSuccessStatusCode();
                await using (var stream = File.Create(partial))
                {
                    await response.Content.CopyToAsync(stream, ct);
                    Check();
                }
                await ValidateAudio(partial, ct);
                Check();
                File.Move(partial, path, true);
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }
        Check();
        // Text, voice or revision may have changed during the download; then playback is dropped
        // as a cancellation.
        if (!AudioMatches() || path != AudioPath()) throw new OperationCanceledException(ct);
        audioPlayer.IsVisible = true;
        audioPlayer.SetSource(path);
        // Play runs once now and again on each state change until the player reports Ready, then
        // unsubscribes itself.
        audioPlayer.StateChanged += Play;
        Play(null, EventArgs.Empty);
    }
    /// <summary>
    /// Only the two listed decoder messages become InvalidDataException; other probe failures
    /// propagate unchanged. The file must also contain audio with a positive duration.
    /// </summary>
    private async Task ValidateAudio(string path, CancellationToken ct)
    {
        MacMediaProbe metadata;
        try { metadata = await new MacMediaPreparation().ProbeAsync(path, ct); }
        catch (InvalidOperationException exception) when (exception.Message.StartsWith("本地媒体解码失败：", StringComparison.Ordinal) &&
            (exception.Message.Contains("Invalid data found when processing input", StringComparison.Ordinal) ||
                exception.Message.Contains("moov atom not found", StringComparison.Ordinal)))
        { throw new InvalidDataException("下载文件不是有效音频，请重试下载。", exception); }
        Check();
        if (!metadata.HasAudio || metadata.DurationSeconds <= 0)
            throw new InvalidDataException("下载文件不是有效音频，请重试下载。");
    }
    /// <summary>
    /// Plays only while the editor is still open and the loaded audio still matches the on-screen
    /// text and voice.
    /// </summary>
    private void Play(object sender, EventArgs e)
    { if (Owns() && AudioMatches() && audioPlayer.Ready) { audioPlayer.StateChanged -= Play; audioPlayer.Play(); } }
}
