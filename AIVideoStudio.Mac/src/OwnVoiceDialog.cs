/*
 * Manages the user's cloned voices through a cloud service in a modal dialog: it lists saved
 * voices, hands a ready one to the composer, renames and deletes voices, generates or plays a paid
 * preview, and creates a new voice by extracting a clip from a local audio or video file,
 * uploading it and posting a create request. Button actions go through Run, which allows one
 * action at a time via the shared busy flag, records the task in work and turns failures into the
 * status line. Update then recomputes every control's enabled state from busy, the selected row,
 * the server configuration and the prepared sample. Closing takes two passes: the first Closing
 * event is cancelled, RequestClose cancels the token and waits for tracked work, and only then
 * does the window really close and the cache directory get deleted.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace AIVideoStudio.Mac;

internal sealed class OwnVoiceDialog
{
    /// <summary>
    /// The client is built from the endpoint and token passed in. Every server call in the dialog
    /// goes through it.
    /// </summary>
    private readonly Window owner, window; private readonly ComposerViewModel composer; private readonly CloudVideoWorkflowClient client;
    /// <summary>
    /// checkOwner runs inside Check before and after each awaited step, so any exception it throws
    /// stops the current action.
    /// </summary>
    private readonly Action checkOwner; private readonly CancellationTokenSource lifetime;
    private readonly StackPanel panel = new() { Spacing = 12 };
    private readonly ComboBox list = new() { Name = "OwnVoiceList", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox name = new() { Name = "OwnVoiceName", Watermark = "例如：品牌主播", MaxLength = 40 };
    private readonly TextBlock state = Label("", "OwnVoiceState"), fileLabel = Label("音频：WAV、MP3、M4A；视频：MP4、MOV、MKV、WebM", "OwnVoiceFile"), hint = Label("正在确认后台音色能力…", "OwnVoiceCapability"), status = Label("", "OwnVoiceStatus");
    private readonly Button refresh = ActionButton("刷新", "OwnVoiceRefresh"), use = ActionButton("使用此音色", "OwnVoiceUse"), rename = ActionButton("保存名称", "OwnVoiceRename"), delete = ActionButton("删除音色", "OwnVoiceDelete"), preview = ActionButton("试听音色", "OwnVoicePreview"), pick = ActionButton("选择音频 / 视频", "OwnVoicePick"), prepare = ActionButton("本地提取并试听", "OwnVoicePrepare"), save = ActionButton("上传音频并提炼保存", "OwnVoiceSave");
    private readonly NumericUpDown start = new() { Name = "OwnVoiceStart", Minimum = 0, Value = 0, Width = 140 }, seconds = new() { Name = "OwnVoiceSeconds", Minimum = 5, Maximum = 60, Value = 20, Width = 140 };
    private readonly MacMediaPlayer player = new() { Name = "OwnVoicePlayer", MinHeight = 0, Height = 72 };
    private readonly TextBlock playbackHint = Label("选择音频 / 视频并本地提取，或试听已保存的音色。", "OwnVoicePlaybackHint");
    /// <summary>
    /// Holds the tasks started by Run. Both close paths await all of them before the player is
    /// disposed.
    /// </summary>
    private readonly HashSet<Task> work = [];
    /// <summary>
    /// Maps a voice row id to the clientRequestId of the preview request sent for it. The entry is
    /// added before the request and never removed, so each voice gets at most one preview request
    /// per dialog.
    /// </summary>
    private readonly Dictionary<string, string> previewAttempts = new(StringComparer.Ordinal);
    /// <summary>
    /// When this returns a non-null function, Pick awaits that function instead of opening the
    /// system file picker.
    /// </summary>
    private readonly Func<Func<Task<string?>>?> testPicker;
    /// <summary>
    /// Each dialog gets its own folder for extracted samples and downloaded previews.
    /// ShowOwnedAsync creates it and deletes it recursively after the dialog closes.
    /// </summary>
    private readonly string cache = Path.Combine(AppPaths.JobsDirectory, "voice-preparation", Guid.NewGuid().ToString("N"));
    private string? source;
    private LocalVoiceSample? sample;
    /// <summary>
    /// The preview price in cents from the last list load. Null means generating a preview is not
    /// offered.
    /// </summary>
    private int? previewCent;
    /// <summary>
    /// createUnknown is set once the upload succeeds, before the create request is sent. It stays
    /// set after success or failure and blocks Save until a different source path is picked.
    /// </summary>
    private bool busy, configured, closing, closed, createUnknown;
    private string unavailable = "正在确认后台音色能力…";
    /// <summary>
    /// This id is sent as clientRequestId for voice creation. It is regenerated only when a
    /// different source path is picked, so retries for the same file reuse it.
    /// </summary>
    private string createKey = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Lets the final Close call get past the Closing handler.
    /// </summary>
    private bool closeReady;
    /// <summary>
    /// Tells Show to start playback once the player reports Ready after a new source is set.
    /// </summary>
    private bool playWhenReady;
    internal OwnVoiceDialog(Window owner, ComposerViewModel composer, string endpoint, string token, Action checkOwner,
        CancellationToken parentToken, Func<Func<Task<string?>>?> testPicker, Func<Task> closeOwner)
    {
        this.owner = owner; this.composer = composer; this.checkOwner = checkOwner; this.testPicker = testPicker;
        // The linked source is cancelled by the parent token or by the dialog's own close,
        // whichever comes first.
        client = new(AIVideoStudio.App.Services.HttpClient, endpoint, token); lifetime = CancellationTokenSource.CreateLinkedTokenSource(parentToken);
        // Window size follows the owner with clamps, e.g. an owner 600 wide gives min(710,
        // max(320, 560)) = 560, and an owner 300 wide gives 320.
        window = new Window { Name = "OwnVoiceDialog", Title = "我的音色", Width = Math.Min(710, Math.Max(320, owner.Bounds.Width - 40)), MaxWidth = 800, Height = Math.Min(790, Math.Max(420, owner.Bounds.Height - 40)), MinWidth = 320, MinHeight = 360, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#202026"), RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark };
        panel.Children.Add(Label("上传自己的清晰独白。推荐10–20秒，支持5–60秒。视频先在本地提取音轨，只上传音频。"));
        Add("已保存的音色", list); panel.Children.Add(state); Add("音色名称", name);
        panel.Children.Add(new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { refresh, use, rename, delete } });
        var playback = new Grid { Height = 72, Children = { player, playbackHint } };
        ((Control)playbackHint).VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(preview);
        panel.Children.Add(playback);
        panel.Children.Add(Label("新增音色"));
        pick.Classes.Add("primary");
        pick.HorizontalAlignment = HorizontalAlignment.Stretch;
        panel.Children.Add(pick);
        panel.Children.Add(fileLabel);
        // A valid existing file becomes the prepared source; a bad one cannot look ready.
        foreach (var control in new Control[] { pick, fileLabel }) FileInputBehavior.Attach(control, FileInputKind.Video | FileInputKind.Audio, paths => Pick(lifetime.Token, paths[0]),
            message => status.Text = message, () => !closed && !closing && !lifetime.IsCancellationRequested && !busy);
        var advanced = new WrapPanel { ItemSpacing = 12, LineSpacing = 8, Children = { Field("起点（秒）", start), Field("时长（秒）", seconds) } };
        panel.Children.Add(advanced); panel.Children.Add(prepare); panel.Children.Add(save); panel.Children.Add(hint); panel.Children.Add(status);
        var scroll = new ScrollViewer { Name = "OwnVoiceScroll", Content = panel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var close = ActionButton("关闭", "OwnVoiceClose");
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Click += (_, _) => RequestClose();
        var footer = new Border
        {
            Name = "OwnVoiceFooter", Background = Brush.Parse("#18181D"), Padding = new Avalonia.Thickness(20),
            Margin = new Avalonia.Thickness(-20, 0, -20, -20), Child = close
        };
        var root = new Grid
        {
            Margin = new Avalonia.Thickness(20),
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            RowSpacing = 16
        };
        var title = Label("我的音色", "OwnVoiceTitle");
        title.FontSize = 20;
        title.FontWeight = Avalonia.Media.FontWeight.SemiBold;
        root.Children.Add(title);
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        window.Content = root;
        // Recompute on every resize: a fixed Width snapshot, or a once-set MaxWidth, leaves text squeezed
        // into a narrow column (右侧文字被挤竖排) when the same dialog is opened in a narrow main window.
        window.SizeChanged += (_, _) =>
        {
            // Example: owner 800 wide and window 710 gives min(max(280, 660), max(280, 670)) =
            // 660; owner 400 and window 360 gives min(290, 320) = 290.
            panel.Width = Math.Min(Math.Max(280, Math.Min(660, owner.Bounds.Width - 110)), Math.Max(280, window.Bounds.Width - 40));
            // Example: an owner 700 high gives min(650, 520) = 520. The height never drops below
            // 260.
            scroll.MaxHeight = Math.Max(260, Math.Min(650, owner.Bounds.Height - 180));
        };
        // Applies the same sizing once up front, because SizeChanged only fires on later layout
        // changes.
        panel.Width = Math.Min(Math.Max(280, Math.Min(660, owner.Bounds.Width - 110)), Math.Max(280, window.Bounds.Width - 40));
        scroll.MaxHeight = Math.Max(260, Math.Min(650, owner.Bounds.Height - 180));
        // The first close attempt is always cancelled. When the owner is closing, the owner's
        // close routine takes over; otherwise RequestClose waits for work and closes again with
        // closeReady set.
        window.Closing += (_, e) => { if (closeReady) return; e.Cancel = true; if (e.CloseReason == WindowCloseReason.OwnerWindowClosing) _ = closeOwner(); else RequestClose(); };
        // Copies the selected voice's label into the name box so Rename edits the current name.
        list.SelectionChanged += (_, _) => { name.Text = Str(Selected(), "label"); Update(); };
        // Any change to start or duration drops the prepared sample, so Save needs a fresh
        // Prepare.
        start.ValueChanged += (_, _) => InvalidateSample(); seconds.ValueChanged += (_, _) => InvalidateSample();
        refresh.Click += (_, _) => Run(ct => Load(null, ct)); use.Click += (_, _) =>
        {
            if (busy || closing) return;
            // This handler runs outside Run, so it checks the owner itself and reports failures
            // directly.
            try { checkOwner(); } catch (OperationCanceledException) { return; } catch (Exception ex) { status.Text = ex.Message; return; }
            var row = Selected();
            // Only rows in the ready state with a non-empty voiceId can be handed to the composer.
            if (Str(row, "state") != "ready" || Str(row, "voiceId").Length == 0) return;
            composer.SelectOwnVoice(Str(row, "voiceId"), Str(row, "label"));
            status.Text = "已选择，将用于原创设置中的人物讲解或旁白。";
        };
        rename.Click += (_, _) => Run(Rename); delete.Click += (_, _) => Run(Delete); preview.Click += (_, _) => Run(Preview);
        pick.Click += (_, _) => Run(ct => Pick(ct, null)); prepare.Click += (_, _) => Run(Prepare); save.Click += (_, _) => Run(Save);
        player.StateChanged += (_, _) => Show();
        Show();
        window.Opened += (_, _) => Run(ct => Load(null, ct));
        Update();
    }

    private static TextBlock Label(string text, string? name = null) => new() { Text = text, Name = name, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private static Button ActionButton(string text, string name) => new() { Content = text, Name = name, MinWidth = 0, Padding = new Avalonia.Thickness(10, 6) };
    private static StackPanel Field(string label, Control control) => new() { Spacing = 4, Children = { Label(label), control } };
    private void Add(string label, Control control) => panel.Children.Add(Field(label, control));
    private static JsonElement Field(JsonElement row, string key) => row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value) ? value : default;
    private static string Str(JsonElement row, string key) => Field(row, key) is { ValueKind: JsonValueKind.String } value ? value.GetString() ?? "" : "";
    private sealed record VoiceItem(JsonElement Row)
    {
        public override string ToString() => Str(Row, "label");
    }
    private JsonElement Selected() => list.SelectedItem is VoiceItem item ? item.Row : default;

    /// <summary>
    /// Throws a cancellation when the dialog is cancelled or closing. It is called after every
    /// await, so results that arrive after close are dropped.
    /// </summary>
    private void Check() { lifetime.Token.ThrowIfCancellationRequested(); if (closing || closed) throw new OperationCanceledException(lifetime.Token); checkOwner(); }
    /// <summary>
    /// While closing, the player is left alone because the close path disposes it.
    /// </summary>
    private void InvalidateSample() { sample = null; if (!closing) { player.Clear(); Update(); } }
    private void Show()
    {
        var hasMedia = player.CurrentSource != null || player.Error != null;
        player.IsVisible = hasMedia; playbackHint.IsVisible = !hasMedia;
        // Show also runs on each player StateChanged, which starts the playback that Play asked
        // for once the source becomes ready.
        if (!closing && playWhenReady && player.Ready)
        {
            try { Check(); playWhenReady = false; player.Play(); }
            catch (OperationCanceledException) { }
        }
    }
    private void Update()
    {
        if (closing || closed) return;
        var row = Selected(); var id = Str(row, "id"); var ready = Str(row, "state") == "ready";
        // Every input that could start or alter an action is disabled while an action runs.
        foreach (var control in new Control[] { list, name, refresh, pick, start, seconds }) control.IsEnabled = !busy;
        use.IsEnabled = !busy && ready && Str(row, "voiceId").Length > 0; rename.IsEnabled = delete.IsEnabled = !busy && id.Length > 0;
        // Save needs a configured backend, a prepared sample and no unresolved create request.
        prepare.IsEnabled = !busy && source != null; save.IsEnabled = !busy && configured && sample != null && !createUnknown;
        hint.Text = configured ? "视频在本地提取音轨，只上传已验证的 WAV 音频。" : unavailable;
        var previewable = Str(row, "previewUrl");
        var previewBusy = Str(Field(row, "preview"), "state") is "pending" or "submitting" or "result_unknown";
        // A stored previewUrl can always be played. Generating one needs a price, no pending or
        // unresolved preview on the server and no earlier attempt in this dialog.
        preview.IsEnabled = !busy && ready && (previewable.Length > 0 || previewCent.HasValue && !previewBusy && !previewAttempts.ContainsKey(id));
        // The price is shown in yuan, e.g. 150 cents displays as ¥1.50.
        preview.Content = previewable.Length > 0 ? "播放已生成的试听" : previewCent is { } cent ? $"生成试听 · ¥{cent / 100m:0.00}" : "试听暂不可用";
        // Server states map to labels, with any unknown state shown as unavailable. The server's
        // reason text is appended.
        state.Text = id.Length == 0 ? "还没有保存音色" : $"{Str(row, "state") switch { "ready" => "可使用", "creating" => "正在提炼", "result_unknown" => "结果待核对", "delete_unknown" => "删除结果待核对", "deleted" => "已删除", _ => "暂不可用" }}  {Str(row, "reason")}";
    }
    private void Run(Func<CancellationToken, Task> action)
    {
        // Clicks during a running action or while closing are ignored rather than queued.
        if (busy || closing) return;
        var task = RunCore(action);
        work.Add(task);
        // Drops the task from work when it finishes. RunCore has already handled its exceptions.
        _ = Remove(task);
    }
    private async Task Remove(Task task) { try { await task; } finally { work.Remove(task); } }
    private async Task RunCore(Func<CancellationToken, Task> action)
    {
        busy = true; Update();
        // Check runs on both sides of the action, so a dialog that closes mid-request never
        // applies or reports the result.
        try { Check(); await action(lifetime.Token); Check(); }
        catch (OperationCanceledException) { if (!closing) status.Text = "请求未确认，请刷新列表核对结果。"; }
        catch (Exception ex) { if (!closing) status.Text = ex.Message; }
        finally { busy = false; Update(); }
    }

    private async Task Load(string? selectedId, CancellationToken ct)
    {
        JsonElement root;
        try { root = await client.SendAsync(HttpMethod.Get, "my-voices", ct: ct); Check(); }
        catch (Exception ex) { configured = false; unavailable = ex is OperationCanceledException ? "音色能力尚未确认，请刷新重试。" : ex.Message; throw; }
        configured = Field(root, "cloneConfigured").ValueKind == JsonValueKind.True;
        // Only a non-negative Int32 counts as a price; anything else disables preview generation.
        previewCent = Field(root, "previewCent") is { ValueKind: JsonValueKind.Number } cent && cent.TryGetInt32(out var price) && price >= 0 ? price : null;
        // This message is shown only when the server reports cloning as not configured.
        unavailable = "后台尚未配置可提炼音色的 Qwen 接入。暂时只能本地提取和试听。";
        // Each row is cloned so it stays usable after the response document is gone.
        var items = Field(root, "items") is { ValueKind: JsonValueKind.Array } values ? values.EnumerateArray().Select(x => new VoiceItem(x.Clone())).ToArray() : [];
        // Selection priority: the requested id, then the voice the composer is using, then the
        // first item.
        list.ItemsSource = items; list.SelectedItem = items.FirstOrDefault(x => Str(x.Row, "id") == selectedId) ?? items.FirstOrDefault(x => Str(x.Row, "voiceId") == composer.SelectedOwnVoiceId) ?? items.FirstOrDefault();
        Update();
    }

    private string ValidName()
    {
        var value = name.Text?.Trim() ?? "";
        // The trimmed name must be 1 to 40 characters, the same limit as the text box's MaxLength.
        if (value.Length is < 1 or > 40) throw new InvalidOperationException("音色名称须为1–40个字。");
        return value;
    }
    private async Task Rename(CancellationToken ct)
    {
        var id = Str(Selected(), "id"); var value = ValidName();
        await client.SendAsync(HttpMethod.Patch, "my-voices/" + id, new { label = value }, ct); Check(); await Load(id, ct);
    }
    private async Task Delete(CancellationToken ct)
    {
        var row = Selected(); var id = Str(row, "id"); var voice = Str(row, "voiceId");
        await client.SendAsync(HttpMethod.Delete, "my-voices/" + id, ct: ct); Check();
        // If the deleted voice was the composer's choice, that choice is cleared.
        if (composer.SelectedOwnVoiceId == voice) composer.SelectOwnVoice(null, null);
        await Load(null, ct); status.Text = "删除请求已处理；未确认的记录会保留在列表中。";
    }
    private async Task Preview(CancellationToken ct)
    {
        var row = Selected(); var id = Str(row, "id"); var url = Str(row, "previewUrl"); var price = previewCent;
        if (Str(row, "state") != "ready") return;
        if (url.Length == 0)
        {
            var preview = Str(Field(row, "preview"), "state");
            // Returns silently when no price is known, this voice was already tried, or the server
            // still has a preview in progress or unresolved.
            if (price == null || previewAttempts.ContainsKey(id) || preview is "pending" or "submitting" or "result_unknown") return;
            // The attempt is recorded before sending, so a failed or cancelled request still
            // blocks a second paid request for this voice.
            var key = Guid.NewGuid().ToString("N"); previewAttempts[id] = key;
            // The price snapshot is sent as costCent. The response replaces row so that its
            // previewUrl can be read.
            row = await client.SendAsync(HttpMethod.Post, "my-voices/" + id + "/preview", new { costCent = price.Value, clientRequestId = key, text = "你好，这是我的专属音色，很高兴为你介绍今天的新品。" }, ct); Check();
            url = Str(row, "previewUrl");
        }
        // No URL yet means generation has not finished; the list is reloaded so the row's preview
        // state shows.
        if (url.Length == 0) { await Load(id, ct); status.Text = "试听结果尚未完成，请刷新核对。"; return; }
        var local = Path.Combine(cache, Guid.NewGuid().ToString("N") + ".mp3");
        // The download is capped at 30 seconds on top of the dialog's own cancellation.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(30));
        // Plays the local copy, then reloads so the row reflects its new preview state.
        await client.DownloadVoicePreviewAsync(url, local, timeout.Token); Check(); Play(local); await Load(id, ct);
    }

    private async Task Pick(CancellationToken ct, string? suppliedPath = null)
    {
        string? path;
        if (suppliedPath != null)
        {
            path = suppliedPath;
        }
        else
        {
            var testChoice = testPicker();
            if (testChoice != null)
            {
                path = await testChoice();
            }
            else
            {
                var storage = window.StorageProvider;
                var file = (await storage.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "选择音频 / 视频", AllowMultiple = false,
                    FileTypeFilter =
                    [
                        new FilePickerFileType("音频 / 视频")
                        {
                            // The picker filter uses the same extension list that the later check
                            // accepts.
                            Patterns = LocalVoiceSample.Extensions.Select(x => "*" + x).ToArray(),
                            AppleUniformTypeIdentifiers = ["public.audio", "public.movie"]
                        }
                    ]
                })).FirstOrDefault();
                // Files without a local path give null, and Pick then does nothing.
                path = file?.TryGetLocalPath();
            }
        }
        Check(); if (path == null) return;
        if (!LocalVoiceSample.Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("支持 WAV、MP3、M4A、MP4、MOV、MKV、WebM。");
        // Picking a different file clears the unresolved-create guard and starts a new request id.
        // Re-picking the same path keeps both.
        if (source != path) { createUnknown = false; createKey = Guid.NewGuid().ToString("N"); }
        source = path; InvalidateSample(); fileLabel.Text = Path.GetFileName(path); var stem = Path.GetFileNameWithoutExtension(path);
        // The file name becomes the default voice name, cut to the 40-character limit.
        name.Text = stem.Length <= 40 ? stem : stem[..40];
        status.Text = "请截取只有本人说话的一段。";
    }
    private async Task Prepare(CancellationToken ct)
    {
        // Prepare is enabled only when source is set. Start and duration fall back to 0 and 20
        // seconds.
        var path = source!; var secondsValue = (double)(start.Value ?? 0); var length = (double)(seconds.Value ?? 20);
        sample = null; status.Text = "正在本地提取音轨…";
        // Extraction writes into the dialog's cache folder, which is deleted on close.
        var prepared = await new MacMediaPreparation().PrepareVoiceAsync(path, cache, secondsValue, length, ct); Check();
        sample = prepared; Play(prepared.Path);
        status.Text = $"本地样本 {prepared.DurationSeconds:0.0} 秒。确认清晰后上传并保存。";
    }
    private async Task Save(CancellationToken ct)
    {
        var value = sample!; var labelValue = ValidName(); var key = createKey;
        // Returns silently if the backend is not configured, there is no sample, or an earlier
        // create is unresolved.
        if (!configured || sample == null || createUnknown) return;
        LocalVoiceSample.Validate(value.Path);
        var upload = await client.UploadVoiceSampleAsync(value.Path, ct); Check();
        // Without a sampleId, no create request is sent.
        var sampleId = Str(upload, "sampleId"); if (sampleId.Length == 0) throw new InvalidOperationException("上传未返回音频编号，未提交音色提炼。");
        // Set before the create request, so a failure or timeout after this point cannot lead to a
        // second create for the same file.
        createUnknown = true;
        var row = await client.SendAsync(HttpMethod.Post, "my-voices", new { sampleId, label = labelValue, clientRequestId = key }, ct); Check();
        // Clearing the sample forces a new extraction before another save. The reload selects the
        // newly created row.
        sample = null; await Load(Str(row, "id"), ct); status.Text = "已提交音色提炼。就绪后可选择使用或生成试听。";
    }
    private void Play(string local)
    {
        Check();
        // The flag is set before SetSource so that a StateChanged raised while loading can start
        // playback through Show.
        playWhenReady = true;
        player.SetSource(local);
        // Plays directly when the player is already ready; rechecking the flag avoids a second
        // Play if Show already started one.
        if (player.Ready && playWhenReady)
        {
            playWhenReady = false;
            player.Play();
        }
    }
    internal async Task ShowOwnedAsync()
    {
        Directory.CreateDirectory(cache);
        // Cancelling the parent token posts RequestClose to the UI thread, so the dialog closes
        // through the normal path.
        using var cancelled = lifetime.Token.Register(() => global::Avalonia.Threading.Dispatcher.UIThread.Post(RequestClose));
        try { await window.ShowDialog(owner); }
        finally
        {
            // Cancels remaining work, waits for it, disposes the player, then marks the dialog
            // closed so later Update calls do nothing.
            lifetime.Cancel(); await Task.WhenAll(work.ToArray()); player.Dispose(); closed = true; lifetime.Dispose();
            // Cleanup errors from locked or protected files are ignored so closing still finishes.
            try { Directory.Delete(cache, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
    internal async void RequestClose()
    {
        // The closing flag makes repeat calls no-ops. Work is cancelled and awaited and the player
        // disposed before closeReady lets Close through.
        if (closing) return; closing = true; lifetime.Cancel(); window.IsEnabled = false; await Task.WhenAll(work.ToArray()); player.Dispose(); closeReady = true; window.Close();
    }
}
