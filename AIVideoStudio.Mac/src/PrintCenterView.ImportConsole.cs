/*
 * Drives the supplier blank-garment import and the style review and export pages. A folder import
 * builds one static BlankImportSession from a scanned plan. ImportConsole then opens a review
 * dialog whose closures edit that plan and start either an analysis run or a save run in the
 * background. The session outlives the dialog, is keyed by an identity string and is dropped by
 * InvalidateImportSession when that identity no longer matches. The remaining methods render a
 * saved style for confirmation or export, lay out two responsive columns and keep a bounded
 * undo/redo history of development edits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

internal sealed partial class PrintCenterView : UserControl
{
    /// <summary>
    /// With closing false, a session whose identity still equals Session is kept and the call does
    /// nothing. With closing true, any existing session is dropped. The static fields are cleared
    /// before stopping, so no caller can pick the old session back up while it winds down.
    /// </summary>
    public static void InvalidateImportSession(bool closing = false)
    {
        if (importSession is null || !closing && importIdentity == Session) return;
        var previous = importSession;
        importSession = null; importIdentity = ""; savedImportStyles.Clear(); uncertainImportCodes.Clear();
        // A running session is only asked to stop, and disposal waits for its worker. Disposing it
        // immediately would pull resources from under work that is still executing.
        if (previous.Running) { previous.Stop(); _ = DisposeImportWhenDone(previous); }
        else previous.Dispose();
    }
    /// <summary>
    /// Any fault or cancellation of the worker is swallowed, because only the disposal in finally
    /// matters here. If no worker was ever started, the session is disposed at once.
    /// </summary>
    private static async Task DisposeImportWhenDone(BlankImportSession session)
    {
        try { if (session.Worker is not null) await session.Worker; }
        catch { }
        finally { session.Dispose(); }
    }

    private async Task ImportZip(string? suppliedPath = null)
    {
        if (!canManage) throw new InvalidOperationException("当前账号不能管理胚衫。");
        // A supplied path skips the picker. If the user cancels, or picks a file with no local
        // path, path is null and the method returns after Check.
        string? path = suppliedPath is not null ? suppliedPath
            : (await ((TopLevel)owner).StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "选择胚衫 ZIP", AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("ZIP") { Patterns = new[] { "*.zip" } } }
            })).FirstOrDefault()?.TryGetLocalPath();
        Check();
        if (path is null) return;
        // Check runs after each await, before the list is reloaded and the page is rendered again.
        await client.ImportBlanksAsync(path, life.Token); Check(); await Reload(); Render();
    }
    private async Task ImportFolder(string? suppliedFolder = null)
    {
        if (!canManage) throw new InvalidOperationException("当前账号不能管理胚衫。");
        // This drops a session left by another identity. A session left by the same identity
        // survives, so the console reopens on its current state instead of rescanning.
        InvalidateImportSession();
        if (importSession is null)
        {
            var folder = suppliedFolder ?? await PickFolder();
            if (folder is null) return;
            notice.Text = "正在扫描目录…";
            // Progress<T> is created here on the UI thread, so its handler runs on that thread and
            // may set notice.Text even though the scan reports from a pool thread.
            var report = new Progress<SupplierImportScanProgress>(p => { if (!life.IsCancellationRequested) notice.Text = $"已扫描 {p.Files} 个文件 · 发现 {p.Styles} 款 · {Path.GetFileName(p.CurrentPath)}"; });
            // A folder with any subfolder is scanned as many styles, and a flat folder is scanned
            // as a single style. IProgress.Report is an explicit interface member, so the Progress
            // instance is cast before calling it.
            SupplierImportPlan plan = await Task.Run(() =>
                Directory.EnumerateDirectories(folder).Any()
                    ? SupplierImportPlan.ScanLight(folder, p => ((IProgress<SupplierImportScanProgress>)report).Report(p), life.Token)
                    : SupplierImportPlan.ScanSingleLight(folder, p => ((IProgress<SupplierImportScanProgress>)report).Report(p), life.Token), life.Token);
            Check();
            if (plan.Styles.Count == 0) throw new InvalidOperationException("没有识别到可导入的图片组。");
            // Images start selected only when they are analysable, and a style starts selected
            // only if at least one of its images is.
            foreach (var candidate in plan.Styles)
            { foreach (var image in candidate.Images) image.Selected = SupplierImportPolicy.IsAnalyzable(image); candidate.Selected = candidate.Images.Any(i => i.Selected); }
            // The new session is tagged with the current identity value so that later calls and
            // Own can tell whether it still belongs to this account.
            importSession = new BlankImportSession(plan); importIdentity = session;
            savedImportStyles.Clear(); uncertainImportCodes.Clear();
        }
        var active = importSession;
        // A finished session is not reopened. It is disposed and cleared, the library reloads, and
        // the next call starts a fresh scan.
        if (active.Phase == BlankImportPhase.Completed)
        { active.Dispose(); importSession = null; importIdentity = ""; savedImportStyles.Clear(); uncertainImportCodes.Clear(); await Reload(); Render(); notice.Text = "上一批胚衫已导入完成。可重新选择文件夹开始下一批。"; return; }
        await ImportConsole(active);
    }
    private async Task ImportConsole(BlankImportSession active)
    {
        TextBlock status = Label(""), consoleError = Label("");
        List<Bitmap> previewBitmaps = new();
        TextBlock summary = Label(""); ProgressBar progress = new() { Minimum = 0, Maximum = 1, Height = 6 };
        Button command = new() { Content = "开始 AI 分析", MinHeight = 36 }, stop = new() { Content = "停止后台任务", MinHeight = 36 };
        WrapPanel images = new(); StackPanel styleChoices = new() { Spacing = 8 }, detail = new() { Spacing = 10 };
        // current is the style shown in the detail pane. running is a local guard for the window
        // before the session reports itself as running.
        SupplierImportStyle? current = null; bool running = false;
        // The timer below compares against this value to re-render only when the phase changes.
        BlankImportPhase previousPhase = active.Phase;
        // The three steps of the console below are those of ImportWorkbench (PrintCenterView.ImportWorkbench.cs,
        // another build's closure class): RenderBatch its ShowStyle, RenderActivePhase its
        // RefreshStatus, RunImportAnalysis its OnCommand, on this build's BlankImportPhase.
        bool Editable() => !active.Running && active.Phase is BlankImportPhase.Selecting or BlankImportPhase.ReadyToSave;
        void UpdateSummary() => summary.Text = $"已选 {active.Plan.Styles.Count(s => s.Selected)} 款 · {active.Plan.Styles.Where(s => s.Selected).Sum(s => s.Images.Count(i => i.Selected))} 张图片。关闭核对窗口后，已启动任务继续在后台运行。";
        // Rebuilds the detail pane for one style. Its fields write straight back into the plan
        // objects, so edits persist across re-renders and across reopening the console.
        void RenderBatch(SupplierImportStyle s)
        {
            current = s;
            images.Children.Clear();
            // Release the previous style's decoded previews before rebuilding.
            foreach (Bitmap bitmap in previewBitmaps) bitmap.Dispose();
            previewBitmaps.Clear();
            detail.Children.Clear();
            bool editable = Editable();
            TextBox name = Field("胚衫名称", s.Name.Length == 0 ? s.StyleNo : s.Name); WatchText(name, () => s.Name = name.Text ?? "");
            TextBox composition = Field("面料成分", s.Composition); WatchText(composition, () => s.Composition = composition.Text ?? "");
            TextBox sizes = Field("尺码资料", s.Length); WatchText(sizes, () => s.Length = sizes.Text ?? "");
            ComboBox scope = Select("上装", "下装", "连身服装", "套装");
            string[] scopes = ["UPPER", "LOWER", "FULL_BODY", "SET"];
            // IndexOf returns -1 for an unknown or empty TargetScope, so Math.Max turns it into
            // index 0 and the combo shows the first entry, UPPER.
            scope.SelectedIndex = Math.Max(0, Array.IndexOf(scopes, s.TargetScope));
            // A cleared selection (index -1) also maps back to UPPER rather than throwing.
            scope.SelectionChanged += (_, _) => s.TargetScope = scopes[Math.Max(0, scope.SelectedIndex)];
            detail.Children.Add(Stack(Label(s.StyleNo, 18), name, composition, sizes, scope));
            foreach (SupplierImportImage image in s.Images)
            {
                Image preview = new() { Height = 110, Stretch = Avalonia.Media.Stretch.Uniform };
                try
                {
                    // Only files that pass IsImage get a decoded preview. Other files keep an
                    // empty Image, and decoding errors become its tooltip instead of aborting the
                    // rebuild.
                    if (SupplierImportPolicy.IsImage(image.Path))
                    {
                        using FileStream stream = File.OpenRead(image.Path);
                        // Decoded at 220 pixels wide, keeping memory small for large supplier photos.
                        Bitmap bitmap = Bitmap.DecodeToWidth(stream, 220, BitmapInterpolationMode.HighQuality);
                        previewBitmaps.Add(bitmap);
                        preview.Source = bitmap;
                    }
                }
                catch (Exception caught) when (caught is IOException or ArgumentException or NotSupportedException) { ToolTip.SetTip(preview, caught.Message); }
                // The last argument becomes true once another style is shown, because current no
                // longer refers to s.
                AttachPreview(preview, () => SupplierImportPolicy.IsImage(image.Path) ? [ImagePreviewEntry.Local(image.Path)] : [], () => !ReferenceEquals(current, s));
                // A file that is not analysable can never be ticked, whatever its stored Selected
                // value is.
                CheckBox check = new() { Content = "使用此文件", IsChecked = image.Selected, IsEnabled = editable && SupplierImportPolicy.IsAnalyzable(image) };
                check.IsCheckedChanged += (_, _) => { image.Selected = check.IsChecked == true; UpdateSummary(); };
                ComboBox usage = Select("按资料用途判断", "正面图", "背面图", "尺码表", "面料/成分");
                // View is checked before Kind, so a FRONT image that is also tagged as a size
                // chart shows as front (1). Anything that matches neither falls back to 0.
                usage.SelectedIndex = image.View == "FRONT" ? 1 : image.View == "BACK" ? 2 : image.Kind == "SIZE_CHART" ? 3 : image.Kind == "COMPOSITION_LABEL" ? 4 : 0;
                usage.IsEnabled = editable && SupplierImportPolicy.IsImage(image.Path);
                usage.SelectionChanged += (_, _) =>
                {
                    // Index 3 or 4 leaves View at UNKNOWN and sets only Kind. Index 0 resets the
                    // image to UNKNOWN, OTHER and AUTO.
                    image.View = usage.SelectedIndex == 1 ? "FRONT" : usage.SelectedIndex == 2 ? "BACK" : "UNKNOWN";
                    image.Kind = usage.SelectedIndex is 1 or 2 ? "PRODUCT_SOURCE" : usage.SelectedIndex == 3 ? "SIZE_CHART" : usage.SelectedIndex == 4 ? "COMPOSITION_LABEL" : "OTHER";
                    // Any explicit choice forces cloud storage; going back to index 0 returns the image to AUTO.
                    image.StorageDisposition = usage.SelectedIndex > 0 ? "CLOUD" : "AUTO";
                    // A new usage can change analysability, so the checkbox is re-evaluated. An
                    // image that has become unusable is also unticked in the model.
                    check.IsEnabled = editable && SupplierImportPolicy.IsAnalyzable(image);
                    if (!check.IsEnabled) { image.Selected = false; check.IsChecked = false; }
                    UpdateSummary();
                };
                TextBox color = Field("独立颜色；可用 / 分隔", image.Color);
                color.IsEnabled = editable;
                WatchText(color, () => image.Color = color.Text?.Trim() ?? "");
                Border card = Card(Stack(preview, Label(Path.GetFileName(image.Path), 12), check, usage, color, Label(image.Description, 12)));
                card.Width = 185; card.Margin = new(0, 0, 10, 10);
                images.Children.Add(card);
            }
            // Both buttons rewrite the model and then call RenderBatch again, because the existing
            // checkboxes do not observe the model. "Select all" picks only analysable files and
            // forces the style itself on.
            detail.Children.Add(Row(
                LocalAction("全选当前款", () => { foreach (SupplierImportImage item in s.Images) item.Selected = SupplierImportPolicy.IsAnalyzable(item); s.Selected = true; RenderBatch(s); return Task.CompletedTask; }),
                LocalAction("清空当前款", () => { foreach (SupplierImportImage item in s.Images) item.Selected = false; RenderBatch(s); return Task.CompletedTask; })));
            detail.Children.Add(images);
            detail.IsEnabled = editable;
            UpdateSummary();
        }
        void RenderActivePhase()
        {
            // Rebuilds the status line, the progress bar and the enablement of every control from
            // the session's current phase and progress.
            BlankImportProgress state = active.Progress;
            BlankImportPhase phase = active.Phase;
            status.Text = $"{phase} · 第 {state.StyleIndex}/{state.StyleCount} 款 {state.StyleNo} · {state.Message} · {state.CurrentFile}" + (active.Error.Length == 0 ? "" : "\n" + active.Error);
            progress.Maximum = Math.Max(1, state.StyleCount);
            // The bar counts whole styles plus the fraction of the current one. With style 2 of 5
            // at file 3 of 4, the value is 1 + 0.75 = 1.75 out of 5. StyleIndex 0 gives a negative
            // value, which clamp raises to 0.
            progress.Value = Math.Clamp(state.StyleIndex - 1 + (state.Total <= 0 ? 0d : (double)state.Current / state.Total), 0d, progress.Maximum);
            // Ready to save, or a failed or stopped save, offers saving (again).
            bool saving = phase == BlankImportPhase.ReadyToSave || phase is BlankImportPhase.Failed or BlankImportPhase.Stopped && active.LastRunPhase == BlankImportPhase.Saving;
            command.Content = saving ? "确认保存胚衫" : phase == BlankImportPhase.Completed ? "导入完成" : "开始 AI 分析";
            command.IsEnabled = !active.Running && phase != BlankImportPhase.Completed;
            stop.IsEnabled = active.Running;
            styleChoices.IsEnabled = !active.Running;
            // The detail pane stays disabled after a save has been attempted, unless the session
            // is ReadyToSave, which always re-enables it.
            detail.IsEnabled = !active.Running && phase != BlankImportPhase.Completed && active.LastRunPhase != BlankImportPhase.Saving || phase == BlankImportPhase.ReadyToSave;
            // Re-rendering the shown style refreshes each checkbox's enablement to match the new
            // phase.
            if (current is not null && !active.Running) RenderBatch(current);
        }
        // Runs on a pool thread from the command click. It chooses between a save run and an
        // analysis run from the session state, and hands the work to session.StartAsync without
        // awaiting it.
        async Task RunImportAnalysis(BlankImportSession session, Func<SupplierImportStyle?> reviewed)
        {
            // running covers the gap before StartAsync marks the session running, so a double click can't start two runs.
            if (session.Running || running || reviewed() is null) return;
            running = true;
            try
            {
                // Identity, endpoint and token are captured at click time; Own stops the work once the account or import session changes.
                string identity = importIdentity, endpoint = Endpoint, token = Token;
                // Own compares the click-time identity with the live Session and the static
                // fields. A logout or a replaced session makes the next call throw and end the
                // worker.
                void Own()
                {
                    if (identity != Session || importIdentity != identity || !ReferenceEquals(importSession, session))
                        throw new OperationCanceledException("账号已切换，后台导入已停止。");
                }
                Own();
                // This condition matches the one that labels the button as save: either
                // ReadyToSave, or a Failed or Stopped phase whose last run was a save.
                if (session.Phase == BlankImportPhase.ReadyToSave || session.Phase is BlankImportPhase.Failed or BlankImportPhase.Stopped && session.LastRunPhase == BlankImportPhase.Saving)
                {
                    // This branch re-reads the stored selection, so styles or images that were
                    // unticked during review are left out of the save.
                    SupplierImportStyle[] selected = session.SelectedStyles.Where(s => s.Selected && s.Images.Any(i => i.Selected)).ToArray();
                    if (selected.Length == 0) throw new InvalidOperationException("请至少保留一个款式和一张图片。");
                    foreach (SupplierImportStyle style in selected) BlankImportWorkflow.ColorVariants(style);
                    // The client is built from the captured endpoint and token, so a save keeps
                    // using the account that started it.
                    CloudPrintCenterClient frozen = new(AIVideoStudio.App.Services.HttpClient, endpoint, token);
                    _ = Observe(session.StartAsync(BlankImportPhase.Saving, BlankImportPhase.Completed, ct => RunStyleImportAsync(selected, frozen, session, Own, ct)));
                }
                else
                {
                    // Images that are not selected are removed from each style before analysis.
                    // After this run the style holds only the chosen files.
                    SupplierImportStyle[] selected = BlankImportWorkflow.SelectedStyles(session.Plan).ToArray();
                    if (selected.Length == 0) throw new InvalidOperationException("请至少勾选一个款式和一张图片。");
                    foreach (SupplierImportStyle style in selected) style.Images = BlankImportWorkflow.SelectedImages(style).ToList();
                    session.SetSelection(selected);
                    CloudGarmentClient garmentClient = new(AIVideoStudio.App.Services.HttpClient, endpoint, token, null, null);
                    _ = Observe(session.StartAsync(BlankImportPhase.Analyzing, BlankImportPhase.ReadyToSave, async ct =>
                    {
                        // Styles are analysed in order. Ownership and cancellation are checked
                        // before each one, and ownership again after it, so a switch stops the run
                        // between styles.
                        for (int index = 0; index < selected.Length; index++)
                        {
                            Own();
                            ct.ThrowIfCancellationRequested();
                            SupplierImportStyle style = selected[index];
                            await SupplierImportRunner.AnalyzeWithProgressAsync(garmentClient, style,
                                p => session.Update(new BlankImportProgress(style.StyleNo, index + 1, selected.Length, p.Current, p.Total, p.CurrentFile, p.Message)),
                                Own, ct, index + 1, selected.Length, false);
                            Own();
                            // Front and back images that can be analysed are selected for review.
                            foreach (SupplierImportImage image in style.Images)
                                if (image.View is "FRONT" or "BACK" && SupplierImportPolicy.IsAnalyzable(image)) image.Selected = true;
                        }
                    }));
                }
            }
            catch (Exception caught) { Dispatcher.UIThread.Post(() => consoleError.Text = caught.Message); }
            finally { running = false; }
        }

        // Each style gets a checkbox that writes its Selected flag directly, and a button that
        // shows it in the detail pane.
        foreach (SupplierImportStyle candidate in active.Plan.Styles)
        {
            CheckBox check = new() { Content = candidate.StyleNo, IsChecked = candidate.Selected };
            check.IsCheckedChanged += (_, _) => candidate.Selected = check.IsChecked == true;
            Button review = LocalAction($"核对 {candidate.StyleNo}", () =>
            {
                current = candidate; RenderBatch(candidate);
                return Task.CompletedTask;
            });
            styleChoices.Children.Add(Stack(new Control[] { check, review }));
        }
        // Nothing starts until some style has been shown. current is read lazily when the run
        // begins.
        command.Click += (_, _) => { if (current is not null) _ = Task.Run(() => RunImportAnalysis(active, () => current)); };
        stop.Click += (_, _) => active.Stop();
        Grid board = new() { ColumnDefinitions = new("165,*"), ColumnSpacing = 14 }; board.Children.Add(styleChoices);
        Grid.SetColumn(detail, 1); board.Children.Add(detail);
        StackPanel body = Stack(new Control[] { summary, Row(command, stop), progress, status, consoleError, board });
        // The first style is shown at once, so current is set before the command can be clicked.
        RenderBatch(active.Plan.Styles.First());
        RenderActivePhase();
        // The session is polled every 300 ms, and the view is rebuilt only when the phase differs
        // from the last one seen.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        timer.Tick += (_, _) =>
        {
            if (active.Phase != previousPhase)
            {
                previousPhase = active.Phase;
                RenderActivePhase();
            }
        };
        timer.Start();
        // Closing the dialog stops only the timer and frees the previews. Work already started
        // keeps running in the session.
        try { await Form("文件夹批量导入 · 核对胚衫资料", body, null); }
        finally
        {
            timer.Stop();
            foreach (Bitmap bitmap in previewBitmaps) bitmap.Dispose();
            previewBitmaps.Clear();
        }
        // If the run finished while the dialog was open, the library is reloaded here. Otherwise a
        // later ImportFolder call finds the Completed session and reloads then.
        if (active.Phase == BlankImportPhase.Completed)
        {
            await Reload(); Render(); notice.Text="胚衫导入完成；请逐颜色、逐面确认标定后开发印花。";
        }
    }
    /// <summary>
    /// Discards a worker's exception so that a fire-and-forget task never goes unobserved. Failures
    /// are shown through the session's own state instead.
    /// </summary>
    private static async Task Observe(Task worker) { try { await worker; } catch { } }

    private Control StyleCollection()
    {
        CheckBox includeTrash = new() { Content = "含回收站" };
        WrapPanel list = new();
        // Clears the list and refills it from the library, asking for trashed items only when the
        // checkbox is ticked. The key passed to KeepNewestAsync differs for the two modes.
        async Task populate()
        {
            list.Children.Clear(); var library="garments"+(includeTrash.IsChecked==true?"?include_trashed=1":"");
            List<JsonElement> garments=await KeepNewestAsync("garments-"+(includeTrash.IsChecked==true?"with-trash":"active-only"),r=>new CloudGarmentClient(AIVideoStudio.App.Services.HttpClient,Endpoint,Token,null,r).ListAsync(library,life.Token),life.Token);
            Check();
            foreach (var garment in garments)
                list.Children.Add(Action($"{S(garment,"name")}（{S(garment,"code")}）\n胚衫/底图", () => OpenGarment(garment), canDevelop));
        }
        // Ticking or unticking refetches the list. Failures go to the notice instead of escaping
        // an async void handler.
        includeTrash.IsCheckedChanged += async (_, _) =>
        {
            try { await populate(); } catch (Exception ex) { notice.Text = ex.Message; }
        };
        _ = populate();
        Footer(Action("从胚衫库开始开发", async () => await CreateStyleFromBlank(), canDevelop));
        return Scroll(Stack(includeTrash, list));
    }
    private Task OpenStyle(JsonElement selected)
    {
        // Loads the saved style into the editor fields. Blank and design are matched by the IDs
        // stored in the snapshot, and stay null when no loaded item matches.
        style = selected; JsonElement snapshot = P(style);
        blank = blanks.FirstOrDefault(b => S(b, "id") == S(snapshot, "blank_id"));
        design = designs.FirstOrDefault(d => S(d, "id") == S(snapshot, "design_id"));
        colors.Clear();
        // Each stored colour entry may expand into several names through
        // BlankImportWorkflow.Colors.
        foreach (JsonElement item in A(snapshot, "colors")) foreach (string name in BlankImportWorkflow.Colors(item.ToString())) colors.Add(name);
        width = D(snapshot, "width_cm", 24); offset = D(snapshot, "offset_cm", 8); horizontal = D(snapshot, "center_offset_cm", 0);
        // Any side value other than "back" is treated as front.
        side = S(snapshot, "side") == "back" ? "back" : "front"; process = S(snapshot, "process"); styleName = S(snapshot, "name"); styleCode = S(snapshot, "code"); faces.Clear();
        JsonElement saved = F(snapshot, "faces");
        // Each saved face becomes a FaceDraft. Its design is rebuilt from the face's design_id and
        // its design_snapshot.
        if (saved.ValueKind == JsonValueKind.Object) foreach (var face in saved.EnumerateObject())
        {
            JsonElement faceDesign = JsonSerializer.SerializeToElement(new { design_id = S(face.Value, "design_id"), file_id = F(face.Value, "design_snapshot") });
            faces[face.Name] = new(faceDesign, D(face.Value, "width_cm", 24), D(face.Value, "offset_cm", 8), D(face.Value, "center_offset_cm", 0), S(face.Value, "process"));
        }
        // When a face exists for the current side, its values replace the style-level ones loaded
        // above.
        if (faces.TryGetValue(side, out FaceDraft current)) { design = current.Design; width = current.Width; offset = current.Offset; horizontal = current.Center; process = current.Process; }
        // A confirmed style opens on the export step, and any other status opens on the confirm
        // step.
        return Show(S(style, "status") == "confirmed" ? "export" : "confirm");
    }
    private Control StyleSummary()
    {
        JsonElement s = P(style);
        JsonElement[] previews = A(s, "previews");
        // The first preview is the hero. With no previews, FirstOrDefault returns a default
        // element.
        Image hero = Photo(S(previews.FirstOrDefault(), "file_id"), 320);
        WrapPanel thumbnails = new();
        foreach (JsonElement preview in previews)
        {
            // Clicking a thumbnail reloads the hero with that file. renderGeneration is passed at
            // click time.
            Button item = Action("", () => { LoadPhoto(hero, S(preview, "file_id"), renderGeneration); return Task.CompletedTask; });
            item.Content = Stack(Photo(S(preview, "file_id"), 72), Label(S(preview, "color") + " · " + (S(preview, "side") == "back" ? "背面" : "正面"), 12));
            item.Width = 120; item.Margin = new(0, 0, 8, 8); thumbnails.Children.Add(item);
        }
        return Stack(Label(S(s, "name"), 20), Label("款号：" + S(s, "code")), hero, thumbnails);
    }
    private Control Review(bool exporting)
    {
        // This message is shown until a style object has been loaded.
        if (style.ValueKind != JsonValueKind.Object) return Label("请先保存草稿，再确认款式。");
        JsonElement s = P(style); StackPanel right = Stack(Label(exporting ? "商品资料" : "确认款式", 20));
        // The name can only be edited on the export step, and its text names the exported ZIP.
        TextBox name = Field("商品名称", S(s, "name")); name.IsReadOnly = !exporting; right.Children.Add(name);
        right.Children.Add(Label("胚衫：" + S(F(s, "blank_snapshot"), "name") + " · " + S(F(s, "blank_snapshot"), "code")));
        right.Children.Add(Label("颜色：" + string.Join("、", A(s, "colors").Select(c => c.ToString()))));
        right.Children.Add(Label("尺码：" + S(F(s, "blank_snapshot"), "sizes")));
        JsonElement faces = F(s, "faces");
        if (faces.ValueKind == JsonValueKind.Object) foreach (var face in faces.EnumerateObject())
            right.Children.Add(Card(Stack(Label(face.Name == "front" ? "正面印花" : "背面印花", 16),
            Photo(S(F(face.Value, "design_snapshot"), "file_id"), 100),
            Label(S(F(face.Value, "design_snapshot"), "name")),
            Label($"宽 {D(face.Value, "width_cm", 0):0.##} cm · 距领口 {D(face.Value, "offset_cm", 0):0.##} cm · 水平偏移 {D(face.Value, "center_offset_cm", 0):0.##} cm"),
            Label(S(face.Value, "process") == "dark" ? "深色白墨打底" : "浅色直喷"))));
        // The generation and style id are captured while the page renders. An export that starts
        // after switching styles is refused instead of writing another style's files.
        long exportGeneration=renderGeneration; string exportStyle=S(style,"id");
        // A click picks the folder; a dropped or pasted folder goes the same guarded way.
        Func<IReadOnlyList<string>, Task> exportTo = async folder => { if (exportGeneration!=renderGeneration || exportStyle!=S(style,"id")) { notice.Text="当前款已切换，请回到原款式后重新下载。"; return; } await ExportBinary(exportStyle,Path.Combine(folder[0],Safe(name.Text??"")+".zip")); };
        Button export = Action("下载生产 PNG 与参数单（ZIP）", async () => { if (await PickFolder() is { } picked) await exportTo([picked]); }, true);
        FileInput(export, FileInputKind.Folder, exportTo, null, () => $"{Safe(name.Text??"")} 生产 ZIP.zip", true);
        right.Children.Add(export);
        if (exporting)
        {
            // The first entry, with an empty tag, is the default group. Loaded groups are appended
            // after it asynchronously.
            ComboBox groups = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
            groups.Items.Add(new ComboBoxItem { Content = "默认分组", Tag = "" });
            groups.SelectedIndex = 0;
            _ = LoadGroups(groups, renderGeneration);
            right.Children.Add(Label("商品分组")); right.Children.Add(groups);
            right.Children.Add(Action("新建商品分组", async () =>
            {
                TextBox displayName = new(){Text = name.Text}, productCode = new(){Watermark = "商品款号"}, parent = new(){Watermark = "父级路径"};
                CheckBox website = new(){Content = "上架海外网站", IsChecked = true};
                Window dialog = null!;
                dialog = new()
                {
                    Title = "新建商品分组", CanResize = false, SizeToContent = SizeToContent.WidthAndHeight,
                    Content = new StackPanel{Margin=new Avalonia.Thickness(24),Spacing=12,Children=
                    {
                        Label("商品分组名称"), displayName, Label("商品款号"), productCode,
                        Label("父级路径"), parent, Label("默认在线；海外网站可按商品独立上下架。",13), website,
                        Row(Action("取消",() => { dialog.Close(); return Task.CompletedTask; },true),
                            Action("创建",() => { var ok=displayName.Text is {Length:>0}; if(ok) dialog.Close(new GarmentGroupCreateSpec(displayName.Text!,productCode.Text??"",parent.Text,website.IsChecked==true,true,true,"")); return Task.CompletedTask; },true))
                    }}
                };
                if((await dialog.ShowDialog<GarmentGroupCreateSpec?>(owner) is {} values))
                    await CreateGarmentGroup(values,groups);},canDevelop));
            // One line per colour, listing which sides have previews ready.
            foreach (var colorGroup in A(s, "previews").GroupBy(v => S(v, "color")))
                right.Children.Add(Label(colorGroup.Key + " · " + string.Join(" / ", colorGroup.Select(v => S(v, "side") == "front" ? "正面已就绪" : "背面已就绪"))));
            right.Children.Add(Label("随款保留：胚衫版本、印花原稿、每面参数与工艺、颜色和尺码资料。"));
            Footer(Action("上一步", () => Show("confirm"), true), Action("确认存入商品中心 →", () => Confirm(groups), canDevelop && S(style, "status") == "confirmed"));
        }
        else
        {
            Footer(Action("返回调整", ReturnAdjust, canDevelop), Action("确认并继续 →", Export, canDevelop));
        }
        return ResponsiveColumns(StyleSummary(), right);
    }
    private Control ResponsiveColumns(Control first, Control second, string firstTitle = "款式预览", string secondTitle = "资料核对", bool scrollSecond = true)
    {
        // Switches between two stacked columns and a side-by-side grid depending on the host
        // width.
        ContentControl host=new();
        ScrollViewer a=Scroll(first);Control b=scrollSecond?Scroll(second):second;
        Grid grid=new(){ColumnDefinitions=new("*,*"),ColumnSpacing=16};
        bool? compact=null;
        void apply(double usable)
        {
            // Layout is rebuilt only when crossing 1000 pixels. Resizes on the same side of the
            // threshold return early.
            bool next=usable<1000;if(next==compact) return;compact=next;
            (a.Parent as Panel)?.Children.Remove(a);(b.Parent as Panel)?.Children.Remove(b);
            StackPanel leftShell=new(){Children={Label(firstTitle,20),a}}, rightShell=new(){Children={Label(secondTitle,20),b}};
            host.Content=next?Stack(leftShell,rightShell):grid;
            if(next) return;
            grid.Children.Clear();leftShell.Margin=new(0,0,0,0);rightShell.Margin=new(0,0,0,0);
            Grid.SetRow(leftShell,0);Grid.SetColumn(rightShell,1);grid.Children.Add(leftShell);grid.Children.Add(rightShell);
        }
        // The first layout uses at least 500, so a host not yet measured starts in the stacked
        // mode.
        host.SizeChanged += (_, e) => apply(e.NewSize.Width);apply(Math.Max(500,Bounds.Width));return host;
    }
    private async Task LoadGroups(ComboBox groups, long generation)
    {
        try
        {
            List<JsonElement> loaded = await new CloudGarmentClient(AIVideoStudio.App.Services.HttpClient, Endpoint, Token, null, null).ListAsync("garment-groups", life.Token);
            // A result that arrives after the page has been re-rendered is dropped, so groups are
            // not added to a combo that is no longer shown.
            Check(); if (generation != renderGeneration) return;
            foreach (JsonElement group in loaded) groups.Items.Add(new ComboBoxItem { Content = S(group, "name"), Tag = S(group, "group_id") });
        }
        catch (OperationCanceledException) { } catch (Exception ex) { if (!life.IsCancellationRequested && generation == renderGeneration) notice.Text = "商品分组加载失败：" + ex.Message; }
    }

    private void UpdateEditHistoryControls()
    {
        if (undoDevelopment is not null) undoDevelopment.IsEnabled = canDevelop && editUndo.Count > 0;
        if (redoDevelopment is not null) redoDevelopment.IsEnabled = canDevelop && editRedo.Count > 0;
    }
    /// <summary>
    /// The colours and the face dictionary are copied, so later edits to the live collections do
    /// not change the history entry.
    /// </summary>
    private EditSnapshot Snapshot()
    {
        return new(design, side, process, width, offset, horizontal, styleName, styleCode,
            previewColor, colors.ToArray(), new Dictionary<string, FaceDraft>(faces, StringComparer.Ordinal));
    }
    private void RememberEdit()
    {
        // SaveFace runs first, so the current side's values are included in the snapshot.
        SaveFace(); editUndo.Add(Snapshot());
        // History is capped at 100 entries by dropping the oldest. Any new edit makes the redo
        // history invalid.
        if (editUndo.Count > 100) editUndo.RemoveAt(0);
        editRedo.Clear(); UpdateEditHistoryControls();
    }
    /// <summary>
    /// Undo and redo share this code with the two lists swapped. The current state is pushed onto
    /// the opposite list before the latest entry of the source list is restored.
    /// </summary>
    private Task UndoDevelopment(bool redo = false)
    {
        List<EditSnapshot> source = redo ? editRedo : editUndo, target = redo ? editUndo : editRedo;
        if (source.Count == 0) return Task.CompletedTask;
        SaveFace(); target.Add(Snapshot());
        EditSnapshot restored = source[^1]; source.RemoveAt(source.Count - 1);
        design = restored.Design; side = restored.Side; process = restored.Process;
        width = restored.Width; offset = restored.Offset; horizontal = restored.Center;
        styleName = restored.Name; styleCode = restored.Code; previewColor = restored.Preview;
        colors.Clear(); foreach (string value in restored.Colors) colors.Add(value);
        faces.Clear(); foreach (var face in restored.Faces) faces[face.Key] = face.Value;
        invalidLayoutInput = false; // 正反/款式快照可能合法性不同；历史回退不能复用上一帧失败标记。
        // Clearing style before Render shows the restored state as an unsaved draft.
        style = default; Render(); return Task.CompletedTask;
    }
    private void ResetDevelopmentHistory()
    {
        // History is kept while the same blank stays selected, and cleared only when the blank id
        // changes.
        if (historyBlank == S(blank, "id")) return;
        historyBlank = S(blank, "id"); editUndo.Clear(); editRedo.Clear(); invalidLayoutInput = false;
    }
}
