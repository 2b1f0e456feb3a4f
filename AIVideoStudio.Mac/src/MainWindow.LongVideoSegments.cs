/*
 * Runs the long-video panel of the main window. A dialog picks which accessories to remove, then
 * saves that choice to settings and to the composer. A billed cloud analysis turns the reference
 * video and images into a segment plan, and local snapshots of past analyses can be reopened
 * without a new charge. Segments can be split, re-bounded, merged or regenerated one at a time.
 * The methods share the longVideo state, the longVideoAnalysisVersion counter and two cancellation
 * fields. Each analysis result is checked against that counter and dropped if a newer analysis or
 * an opened project has moved it on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Av = Avalonia.Controls;
using Input = Avalonia.Input;
using Media = Avalonia.Media;
using System.Security.Cryptography;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds one check box per VideoAccessory value, ticked from the composer's current removal
    /// set, plus a text box for custom names. On confirm the choice goes into settings and back
    /// into the composer, and the summary label is refreshed.
    /// </summary>
    private async Task ConfigureLongVideoAccessoriesAsync()
    {
        // A set makes each IsChecked lookup below a membership test, and duplicate kinds collapse.
        var selected = vm.Composer.CaptureVideoAccessoryRemoval().ToHashSet();
        var boxes = Enum.GetValues<VideoAccessory>().Select(kind =>
        {
            var box = new CheckBox
            {
                Content = kind switch
                {
                    VideoAccessory.Hat => "帽子",
                    VideoAccessory.Glasses => "眼镜",
                    VideoAccessory.Earrings => "耳饰",
                    VideoAccessory.Necklace => "项链",
                    VideoAccessory.Scarf => "围巾",
                    VideoAccessory.Bag => "包",
                    _ => kind.ToString()
                },
                IsChecked = selected.Contains(kind)
            };
            // Each box stays paired with its enum value, so the confirm handler maps ticked boxes
            // back to kinds without reading their labels.
            return (kind, box);
        }).ToList();
        var custom = new TextBox
        {
            Watermark = "其它要移除的配饰，用顿号或逗号分隔",
            Text = string.Join("、", vm.Composer.CaptureVideoAccessoryRemovalCustom())
        };
        await Form("长视频配饰", boxes.Select(item => (Control)item.box).Append(custom), async () =>
        {
            // IsChecked is a nullable bool, so comparing to true leaves out both unticked and
            // indeterminate boxes.
            var kinds = boxes.Where(item => item.box.IsChecked == true).Select(item => item.kind).ToList();
            var extras = VideoAccessoryRemoval.ParseCustom(custom.Text ?? "");
            // The edits are made on the object from CloneCurrentSettings and reach the app only
            // through SaveSettings.
            var settings = App.Services.CloneCurrentSettings();
            settings.RemovedVideoAccessories = kinds.ToList();
            settings.RemovedVideoAccessoriesCustom = extras;
            App.Services.SaveSettings(settings);
            vm.Composer.RestoreVideoAccessoryRemoval(kinds, extras);
            UpdateLongVideoAccessoriesSummary();
            // The handler has no real asynchronous work, and awaiting a completed task keeps it an
            // async delegate.
            await Task.CompletedTask;
        });
    }

    /// <summary>
    /// Uses the same label mapping as the dialog and puts custom names after the enum names. For
    /// example, Hat plus a custom name gives "移除：帽子、" followed by that name, and an empty list
    /// gives the keep-original text.
    /// </summary>
    private void UpdateLongVideoAccessoriesSummary()
    {
        var names = vm.Composer.CaptureVideoAccessoryRemoval().Select(kind => kind switch
        {
            VideoAccessory.Hat => "帽子",
            VideoAccessory.Glasses => "眼镜",
            VideoAccessory.Earrings => "耳饰",
            VideoAccessory.Necklace => "项链",
            VideoAccessory.Scarf => "围巾",
            VideoAccessory.Bag => "包",
            _ => kind.ToString()
        }).Concat(vm.Composer.CaptureVideoAccessoryRemovalCustom()).ToArray();
        longVideo.SetAccessoriesSummary(names.Length == 0 ? "保留原片配饰" : "移除：" + string.Join("、", names));
        RefreshLongVideoUi();
    }

    /// <summary>
    /// Guards, confirms the charge, then runs the joint video preparation off the UI thread, parses
    /// the intent plan, saves a project snapshot and applies the plan.
    /// </summary>
    private async Task AnalyzeLongVideoAsync()
    {
        if (!longVideo.CanAnalyze) return;
        // A reference longer than 180.5 seconds is rejected before any billed call, and the
        // message takes its limit text from LongVideoLimits.
        if (longVideo.ReferenceDuration.TotalSeconds > 180.5)
        {
            await ShowLongVideoMessageAsync("参考视频太长",
                $"长视频目前最多支持 {LongVideoLimits.MaxReferenceLabel}，当前参考视频是 {longVideo.ReferenceVideoDurationLabel}。");
            return;
        }
        if (!await Confirm("开始分析长视频",
            $"会调用云端视觉模型读取整段参考视频和当前参考素材，按接口计费；只生成结构、角色识别和分段计划，不生成视频。继续？"))
            return;
        longVideo.BeginAnalysis();
        // Captures this run's number. The checks after each await compare it, so results from an
        // analysis replaced by a newer one or by an opened project are thrown away.
        var version = ++longVideoAnalysisVersion;
        try
        {
            var settings = App.Services.Settings;
            var http = App.Services.HttpClient;
            var log = (Action<string>)App.Services.Logger.Write;
            var billing = new CloudBillingClient(http, () => settings, log);
            // The analysis is capped at 20 minutes, and the same source is exposed through
            // longVideoAnalysisCts so it can be cancelled from outside.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(20));
            longVideoAnalysisCts = timeout;
            var options = await billing.GetAnalysisOptionsAsync(timeout.Token);
            // Prefers a whole-video route and otherwise falls back to the option chosen by
            // settings.AnalysisOptionId.
            var option = options.ResolveWholeVideo() ?? options.ResolveForUsage(false, settings.AnalysisOptionId);
            if (option == null) throw new InvalidOperationException("云端还没有可用的整段视频分析线路，请先在后台配置分析模型。");
            var analysisIdentityPath = longVideo.IdentityImagePath;
            var identityIncluded = !string.IsNullOrWhiteSpace(analysisIdentityPath);
            var images = new List<string>();
            var roles = new List<string>();
            // The identity portrait, when present, always comes first. The roles list is kept
            // parallel to images, one description per path.
            if (!string.IsNullOrWhiteSpace(analysisIdentityPath))
            {
                images.Add(analysisIdentityPath);
                roles.Add("explicit identity portrait; face and hair only; not a look");
            }
            foreach (var image in longVideo.Images)
            {
                images.Add(image.Path);
                roles.Add("supplied reference image; role unknown; classify by content");
            }
            if (images.Count == 0) throw new InvalidOperationException("至少添加一张参考图。");
            // Counts identity and reference images before the background is added.
            // backgroundImageCount becomes the background's 1-based position, so one identity
            // image plus two references gives 3 and 4, and it stays 0 without a background.
            var identityImageCount = images.Count;
            var backgroundImageCount = 0;
            if (!string.IsNullOrWhiteSpace(longVideo.BackgroundImagePath) && File.Exists(longVideo.BackgroundImagePath))
            {
                images.Add(longVideo.BackgroundImagePath);
                roles.Add("target background plate; replaces the scene in every segment; never a garment, look or identity");
                backgroundImageCount = images.Count;
            }
            var removed = vm.Composer.CaptureVideoAccessoryRemoval();
            var removedCustom = vm.Composer.CaptureVideoAccessoryRemovalCustom();
            var prompt = LongVideoIntentPrompt.Build(identityImageCount, longVideo.HasIdentity, removed, removedCustom, backgroundImageCount);
            var ffmpeg = BundledFfmpeg.Locate() ?? throw new InvalidOperationException("客户端缺少随包 ffmpeg，无法读取参考视频。");
            var frameSource = new FfmpegVideoFrameSource(ffmpeg);
            var preparation = new JointVideoPreparation(http, billing, frameSource, log);
            var directory = LongVideoAnalysisStore.NewDirectory(AppPaths.RootDirectory);
            // Status text is posted back to the UI thread because this runs on the thread pool.
            // The result factory extracts the plan JSON from the raw reply and tags each of count
            // inputs as "image".
            var prepared = await Task.Run(() => preparation.RunAsync(
                options.FailoverCandidates(option), images,
                longVideo.ReferenceVideoPath, longVideo.ReferenceDuration.TotalSeconds, longVideo.HasIdentity,
                null, directory, settings.AnalysisVideoContentType,
                text => Dispatcher.UIThread.Post(() => longVideo.SetAnalysisStatus(text)),
                timeout.Token, null, null,
                prompt, null, true,
                roles, roles,
                (raw, count, _, _) => new JointVideoResult(
                    LongVideoIntentPlan.ExtractJson(raw), string.Empty,
                    Enumerable.Repeat("image", count).ToList()),
                removedAccessories: removed,
                removedAccessoriesCustom: removedCustom), timeout.Token);
            // A newer analysis or project open bumped the counter while this one ran, so its
            // result is discarded.
            if (version != longVideoAnalysisVersion) return;
            var intent = LongVideoIntentPlan.Parse(prepared.Plan.RawJson);
            // A failed snapshot save is only logged, and the analysis is still applied.
            try
            {
                LongVideoAnalysisStore.SaveProject(directory, new LongVideoAnalysisProject
                {
                    ReferenceVideoPath = longVideo.ReferenceVideoPath,
                    IdentityImagePath = longVideo.IdentityImagePath,
                    IdentityIncluded = identityIncluded,
                    ImagePaths = longVideo.Images.Select(image => image.Path).ToList()
                });
            }
            catch (Exception error)
            {
                App.Services.Logger.Write("保存长视频分析项目快照失败：" + error.Message);
            }
            // Checked again because the snapshot save sits between the first check and applying
            // the plan.
            if (version != longVideoAnalysisVersion) return;
            DetachLongVideoWatch();
            longVideo.ApplyPlan(intent, identityIncluded, analysisIdentityPath, directory);
            longVideoAnalysisCts = null;
            App.Services.Logger.Write($"长视频分析完成：{intent.Summary}，扣 {prepared.ChargedCent} 分。");
            // The charge is appended to the status bar only when it is greater than zero.
            vm.StatusBar = "长视频分析完成：" + intent.Summary +
                (prepared.ChargedCent > 0 ? $"，扣 {prepared.ChargedCent} 分" : "");
            RefreshLongVideoUi();
        }
        catch (OperationCanceledException)
        {
            longVideoAnalysisCts = null;
            if (version == longVideoAnalysisVersion) longVideo.FailAnalysis("分析超时或已取消，请重试。");
        }
        catch (Exception error)
        {
            longVideoAnalysisCts = null;
            if (version != longVideoAnalysisVersion) return;
            longVideo.FailAnalysis(error.Message);
            App.Services.Logger.Write("长视频分析失败：" + error);
            vm.StatusBar = "长视频分析失败：" + error.Message;
            await ShowLongVideoMessageAsync("长视频分析失败", error.Message);
        }
        finally { RefreshLongVideoUi(); }
    }

    /// <summary>
    /// Looks up the unit price for the active provider, model and normalized default resolution.
    /// Any earlier lookup is cancelled first.
    /// </summary>
    private async Task RefreshLongVideoPriceAsync()
    {
        try
        {
            longVideoPriceCts?.Cancel();
            // Cancelling the previous source means a slow earlier reply cannot overwrite the price
            // from this newer request.
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)); longVideoPriceCts = cts;
            var settings = App.Services.Settings;
            var providerId = settings.ActiveProviderId; if (string.IsNullOrWhiteSpace(providerId)) return;
            // Leaves the price unchanged when no model is set, including the placeholder "(未设置)".
            var model = App.Services.ResolveModelId(providerId); if (string.IsNullOrWhiteSpace(model) || model == "(未设置)") return;
            var resolution = QualityTiers.NormalizeVideo(settings.DefaultVideoResolution);
            var billing = App.Services.Billing ?? new CloudBillingClient(App.Services.HttpClient, () => App.Services.Settings, App.Services.Logger.Write);
            var price = await billing.GetUnitPriceAsync(providerId, model, cts.Token, resolution);
            if (!cts.IsCancellationRequested) longVideo.SetVideoPrice(price);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { App.Services.Logger.Write("长视频查价失败：" + error.Message); }
    }

    /// <summary>
    /// Lists saved analysis snapshots, reopens the chosen one without billing, and restores the
    /// video, images, plan and generation watch.
    /// </summary>
    private async Task OpenLongVideoProjectAsync()
    {
        var snapshots = LongVideoAnalysisStore.List(AppPaths.RootDirectory);
        if (snapshots.Count == 0)
        {
            await ShowLongVideoMessageAsync("打开项目", "还没有可打开的长视频项目。"); return;
        }
        var labels = snapshots.Select(item =>
        {
            // Counts only segments whose output file still exists on disk.
            var generated = LongVideoGenerationStore.Load(item.Directory).Segments.Count(segment =>
                !string.IsNullOrWhiteSpace(segment.OutputPath) && File.Exists(segment.OutputPath));
            // Negative durations are clamped to zero. Minutes use TotalMinutes, so 125 seconds
            // shows as 02:05.
            var length = TimeSpan.FromSeconds(Math.Max(0, item.Plan.DurationSeconds));
            return $"{item.CreatedAt:MM-dd HH:mm} · {item.Plan.Segments.Count} 段 · {(int)length.TotalMinutes:00}:{length.Seconds:00} · 已生成 {generated}/{item.Plan.Segments.Count}";
        }).ToArray();
        var list = new ListBox { ItemsSource = labels, SelectedIndex = 0, Height = 320, MinWidth = 520 };
        var window = DialogLayout.Fit(new Window { Title = "打开本地长视频项目", Width = 660, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#21252B") }, this);
        // With no selection SelectedIndex is -1, which is clamped so the first snapshot opens.
        var openButton = Button("打开", () => window.Close(snapshots[Math.Max(0, list.SelectedIndex)]));
        var cancelButton = Button("取消", () => window.Close(null)); cancelButton.IsCancel = true;
        window.Content = DialogLayout.WithFooter(Column(
            Text("不会重新计费；打开后恢复该项目参考视频、素材、分段和成片。", 12, "#A2A7B0"), list),
            DialogLayout.Actions(cancelButton, openButton), new Thickness(22), 16);
        var snapshot = await window.ShowDialog<LongVideoAnalysisSnapshot?>(this);
        if (snapshot == null) return;
        var video = snapshot.Project.ReferenceVideoPath; var note = "";
        // When the snapshot's video is missing, the current reference video is reused if it
        // exists; otherwise a note asks the user to pick it again.
        if (string.IsNullOrWhiteSpace(video) || !File.Exists(video))
        {
            var current = longVideo.ReferenceVideoPath;
            if (!string.IsNullOrWhiteSpace(current) && File.Exists(current))
            {
                video = current; note = "上次分析没有记录原视频路径，已沿用当前参考视频。";
            }
            else note = "上次分析的参考视频不在本机，请重新选择同一视频。";
        }
        // Bumping the counter makes any analysis still running discard its result before this
        // project's state replaces it.
        ++longVideoAnalysisVersion; DetachLongVideoWatch(); longVideo.ResetForLoadedAnalysis();
        if (!string.IsNullOrWhiteSpace(video) && File.Exists(video))
        {
            longVideo.SetReferenceVideo(video);
            try
            {
                // Probing runs off the UI thread. Negative width or height is clamped to zero
                // before the unsigned cast.
                var info = await Task.Run(() => MediaProbe.Probe(video));
                longVideo.SetReferenceDuration(TimeSpan.FromSeconds(info.DurationSeconds),
                    (uint)Math.Max(0, info.Width), (uint)Math.Max(0, info.Height));
            }
            catch (Exception error) { note += " 无法读取参考视频信息：" + error.Message; }
        }
        if (!string.IsNullOrWhiteSpace(snapshot.Project.IdentityImagePath) && File.Exists(snapshot.Project.IdentityImagePath))
            longVideo.SetIdentity(snapshot.Project.IdentityImagePath, "上次分析的身份图");
        // Only images still on disk are added, and missing ones are counted separately for the
        // status note.
        longVideo.AddImages(snapshot.Project.ImagePaths.Where(File.Exists));
        longVideo.ApplyPlan(snapshot.Plan, snapshot.Project.IdentityIncluded, snapshot.Project.IdentityImagePath, snapshot.Directory);
        var missing = snapshot.Project.ImagePaths.Count(path => !File.Exists(path));
        if (missing > 0) note += $" 有 {missing} 张素材不在本机，已跳过。";
        vm.StatusBar = "已打开本地长视频项目（未重新计费）。" + note;
        longVideo.SetAnalysisStatus($"已打开 {snapshot.CreatedAt:MM-dd HH:mm} 的项目");
        // The watch is resumed only after the plan and its directory have been applied.
        ResumeLongVideoWatch(); RefreshLongVideoUi();
    }
    private async Task EditLongVideoSegmentAsync(LongVideoSegmentItem segment)
    {
        int index = longVideo.Segments.IndexOf(segment); if (index < 0) return;
        // The split point stays at least 0.5 s inside the segment and defaults to its midpoint.
        // For a 10–20 s segment the range is 10.5–19.5 with 15 preselected.
        var cut = new NumericUpDown { Minimum = (decimal)(segment.Start + .5), Maximum = (decimal)Math.Max(segment.Start + .5, segment.End - .5),
            Value = (decimal)((segment.Start + segment.End) / 2), Increment = .5m, FormatString = "0.0" };
        // For the last segment the boundary can go no further than its own end. Otherwise it can
        // reach 0.5 s before the next segment ends, so for 10–20 followed by a segment ending at
        // 30 the range is 10.5–29.5.
        var boundaryLimit = index + 1 < longVideo.Segments.Count ? longVideo.Segments[index + 1].End - .5 : segment.End;
        var boundary = new NumericUpDown { Minimum = (decimal)(segment.Start + .5), Maximum = (decimal)Math.Max(Math.Max(segment.Start + .5, segment.End), boundaryLimit),
            Value = (decimal)segment.End, Increment = .5m, FormatString = "0.0" };
        var mode = new ComboBox { ItemsSource = new[] { "拆分这一段", "移动这一段结束边界", "与下一段合并" }, SelectedIndex = 0, MinWidth = 220 };
        await Form($"编辑第 {segment.Index:000} 段", new Control[] { mode, Text("拆分点 / 新边界（秒）", 12, "#A2A7B0"), cut, boundary }, async () =>
        {
            string error;
            var changed = mode.SelectedIndex switch
            {
                0 => longVideo.SplitSegment(index, (double)cut.Value.GetValueOrDefault(), out error),
                1 => longVideo.MoveSegmentBoundary(index + 1, (double)boundary.Value.GetValueOrDefault(), out error),
                2 => longVideo.MergeAdjacentSegments(index, out error),
                _ => throw new InvalidOperationException("无法编辑这一段。")
            };
            // A false result becomes an exception carrying the error text from the edit method.
            if (!changed) throw new InvalidOperationException(error);
            RefreshLongVideoUi(); await Task.CompletedTask;
        }); RefreshLongVideoUi();
    }

    private async Task ShowLongVideoMessageAsync(string title, string message)
    {
        // No dialog is opened while the window is hidden.
        if (!IsVisible) return;
        await AppDialogs.ShowAsync(CurrentDialogOwner(), new AppDialogRequest(title, message,
            AppDialogKind.Warning, Primary: "知道了"));
    }

    /// <summary>
    /// Marks only this segment as selected, resets its submit state, and hands off to the shared
    /// generation path with confirmation skipped, since the rebilling prompt was already shown
    /// here.
    /// </summary>
    private async Task RegenerateLongVideoSegmentAsync(LongVideoSegmentItem segment)
    {
        if (!segment.CanRegenerate || longVideo.IsSubmittingSegments) return;
        if (!await Confirm("再次生成这一段", "这一段已经生成过。再次生成会重新分析、重新生成并重新计费。继续？")) return;
        // Every other segment is deselected, so the generation run covers only this one.
        foreach (var item in longVideo.Segments) item.IsSelected = ReferenceEquals(item, segment);
        segment.IsSubmitted = false;
        segment.Status = "待生成";
        await StartLongVideoGenerationAsync(regenerate: true, skipConfirmation: true);
    }
}
