/*
 * Drives the outfit workflow in the main window: generating look images from a planned recipe,
 * filling in missing ones, replanning, turning selected images into videos with optional music,
 * keeping a history record for each video run, and clearing all state. The image and video runs
 * follow one pattern: a fresh cancellation source, a gate of three concurrent workers, per-card
 * status updates sent to the UI dispatcher, and a finally block that resets the busy flag, hides
 * progress, writes history and saves the project. The flags ootdPlanning, ootdSceneGenerating and
 * ootdVideoGenerating are checked by the entry points so runs do not overlap. Paid steps go
 * through OotdConfirmAsync first. StartOotdVideoHistory must run before UpdateOotdVideoHistory,
 * because it captures the cards and existing video paths that the update compares against.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AIVideoStudio.App.Platform;
using AIVideoStudio.Core.Models;
using System.Text.Json.Nodes;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    /// <summary>
    /// lookIndexes holds 1-based look numbers, for example [2, 5] to redo the second and fifth
    /// looks.
    /// </summary>
    async Task OotdGenerateImagesAsync(IReadOnlyList<int> lookIndexes)
    {
        // Returning here touches no progress, history or cancellation state.
        if (ootdRecipe == null || ootdPlans.Count == 0 || lookIndexes.Count == 0) return;
        // In existing-scenes mode nothing is generated or billed: the cards are filled from the
        // existing scenes and the project is saved, with no history entry.
        if (OotdUseExistingScenes)
        {
            ApplyOotdExistingScenes(lookIndexes);
            OotdSaveProject();
            return;
        }
        // 补单张/补失败时只追加缺失卡，保留既有成图
        while (ootdScenes.Count < ootdPlans.Count)
            ootdScenes.Add(new OotdSceneCard { Number = ootdScenes.Count + 1, Status = "等待生成" });
        ootdSceneGenerating = true;
        if (ootdProgress != null)
        {
            ootdProgress.IsVisible = true;
            ootdProgress.IsIndeterminate = false;
            ootdProgress.Maximum = Math.Max(1, lookIndexes.Count);
            ootdProgress.Value = 0;
        }
        // A previous scene run is cancelled and disposed before it is replaced. The local copy
        // keeps this run tied to its own token even if the field is replaced later.
        ootdSceneCts?.Cancel();
        ootdSceneCts?.Dispose();
        ootdSceneCts = new CancellationTokenSource();
        var cancellation = ootdSceneCts;
        // The recipe, identity and at most four asset paths are snapshotted so the concurrent
        // workers read values fixed at the start of the run.
        var recipe = ootdRecipe;
        string identity = OotdPlanningIdentity;
        var skuPaths = ootdAssets.Select(item => item.Path).Take(4).ToList();
        // Each run gets a new folder named by its start time to the second; the video run later
        // uses this folder as its output parent.
        ootdSceneDirectory = Path.Combine(AIVideoStudio.Core.Services.AppPaths.RootDirectory, "ootd", "scenes",
            DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(ootdSceneDirectory);
        string sceneDirectory = ootdSceneDirectory;
        int completed = 0;
        RefreshOotdUi();
        // At most three looks generate at once. The gate is disposed only after WhenAll has
        // finished, so no worker still holds it.
        using var gate = new SemaphoreSlim(3);
        try
        {
            await Task.WhenAll(lookIndexes.Select(async index =>
            {
                // WaitAsync sits outside the inner try. If cancellation happens while waiting, the
                // card keeps its old status and the exception reaches the outer catch through
                // WhenAll.
                await gate.WaitAsync(cancellation.Token);
                try
                {
                    // Look numbers are 1-based, while ootdScenes is 0-based. The padding loop above
                    // guarantees a card exists for every planned look.
                    var card = ootdScenes[index - 1];
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        card.Status = "生成中…";
                        RefreshOotdUi();
                    });
                    // The result supplies the image path and the persona that are stored on the
                    // card below.
                    var result = await OotdSceneGenerator.GenerateLookAsync(recipe, index, identity, skuPaths,
                        sceneDirectory, text => AIVideoStudio.App.Services.Logger.Write("[OOTD image] " + text),
                        cancellation.Token);
                    // The counter is incremented atomically because the looks run concurrently;
                    // done is captured so each UI update shows its own count.
                    int done = Interlocked.Increment(ref completed);
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        card.Path = result.Path;
                        card.Persona = result.Persona;
                        card.Status = "已出图";
                        card.IsSelected = true;
                        if (ootdProgress != null) ootdProgress.Value = done;
                        ootdSummary.Text = $"正在生成搭配图，已完成 {done}/{lookIndexes.Count} 张…";
                        // The project is saved after every finished image, so completed looks
                        // persist even if later ones fail or are cancelled.
                        OotdSaveProject();
                        RefreshOotdUi();
                    });
                }
                catch (OperationCanceledException)
                {
                    // The exception is swallowed here, so a look cancelled during generation does
                    // not fault WhenAll.
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ootdScenes[index - 1].Status = "已取消";
                        RefreshOotdUi();
                    });
                }
                catch (Exception ex)
                {
                    // Other failures are recorded on the card and swallowed, so one failed look
                    // does not stop the rest.
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ootdScenes[index - 1].Status = "失败：" + ex.Message;
                        RefreshOotdUi();
                    });
                }
                finally
                {
                    // Release runs only after WaitAsync succeeded, which keeps the semaphore count
                    // balanced.
                    gate.Release();
                }
            }));
        }
        catch (OperationCanceledException) { }
        finally
        {
            ootdSceneGenerating = false;
            if (ootdProgress != null)
            {
                ootdProgress.IsVisible = false;
                ootdProgress.IsIndeterminate = false;
            }
            // generated counts every card with an image, including earlier runs, while completed
            // counts only this run. Example: 5 cards, 3 already done, 2 requested, 1 fails:
            // completed = 1, generated = 4, and the partial message shows 1/2 and 4.
            int generated = ootdScenes.Count(card => card.HasImage);
            OotdStatus(completed == lookIndexes.Count
                ? $"已生成 {generated} 张搭配图，勾选后出视频。"
                : $"本次完成 {completed}/{lookIndexes.Count} 张，共 {generated} 张；失败/取消的图片没有扣费。");
            // History is marked succeeded when at least one image came out of this run.
            UpdateOotdHistory(completed > 0
                ? JobStatus.Succeeded : JobStatus.Failed,
                completed > 0 ? null : "搭配图没有生成成功");
            OotdSaveProject();
            RefreshOotdUi();
        }
    }

    async Task OotdGenerateMissingAsync()
    {
        if (ootdSceneGenerating || ootdPlanning || ootdVideoGenerating) return;
        // Card numbers serve directly as look numbers for OotdGenerateImagesAsync.
        var missing = ootdScenes.Where(card => !card.HasImage).Select(card => card.Number).ToList();
        if (missing.Count == 0) { OotdStatus("没有缺失的搭配图。"); return; }
        if (OotdUseExistingScenes)
        {
            ApplyOotdExistingScenes(missing);
            OotdSaveProject();
            return;
        }
        // The estimate is 0.5 per image, for example 3 missing gives ¥1.50.
        if (!await OotdConfirmAsync("补出搭配图",
            $"将补出 {missing.Count} 张搭配图，预计 ¥{missing.Count * 0.5m:0.00}。", "开始补图")) return;
        await OotdGenerateImagesAsync(missing);
    }

    async Task OotdReplanAsync()
    {
        if (ootdPlanning || ootdSceneGenerating || ootdVideoGenerating) return;
        bool hasImages = ootdScenes.Any(card => card.HasImage);
        // Confirmation is asked only when images exist; an unplanned project is replanned right
        // away.
        if (hasImages && !await OotdConfirmAsync("重新规划", "会重新生成搭配方案并替换当前搭配图；已生成的文件仍保留在磁盘，但不再显示在本项目中。", "重新规划")) return;
        // All plan state is dropped before OotdPlanAndImagesAsync runs, so it starts from an empty
        // recipe and plan list.
        ootdScenes.Clear();
        ootdRecipe = null;
        ootdPlans = [];
        ootdNovelty = null;
        RefreshOotdUi();
        await OotdPlanAndImagesAsync();
    }

    async Task OotdGenerateVideosAsync()
    {
        if (ootdRecipe == null || ootdVideoGenerating || ootdSceneGenerating || ootdPlanning) return;
        // Called before ootdResolution and ootdDuration are read below.
        ReadOotdSettings();
        var selected = ootdScenes.Where(card => card.HasImage && card.IsSelected).ToList();
        if (selected.Count == 0) { OotdStatus("先勾选要出视频的搭配图。"); return; }
        // Only exactly 1080 selects 1080P; any other resolution falls back to 720P.
        string tier = ootdResolution == 1080 ? "1080P" : "720P";
        int cents = OotdVideoGenerator.PricePerSecondCent(tier);
        // The estimate multiplies in integer cents before dividing by 100m. Example: 2 cards × 10
        // s × 50 cents = 1000 cents, shown as ¥10.00 at ¥0.50 per second.
        if (!await OotdConfirmAsync("生成视频",
            $"将为勾选的 {selected.Count} 条搭配图各生成 1 条 {ootdDuration}s {tier} 视频，预计 ¥{(selected.Count * ootdDuration * cents) / 100m:0.00}（¥{cents / 100m:0.00}/秒）。每条独立计费，失败只退失败那条。", "开始生成")) return;
        // The history job is created only after confirmation, so a declined dialog leaves no
        // record.
        StartOotdVideoHistory(selected, ootdDuration, tier);
        ootdVideoGenerating = true;
        if (ootdProgress != null)
        {
            ootdProgress.IsVisible = true;
            // Progress stays indeterminate until the first video finishes, when the worker
            // switches it to a count.
            ootdProgress.IsIndeterminate = true;
            ootdProgress.Maximum = Math.Max(1, selected.Count);
            ootdProgress.Value = 0;
        }
        ootdVideoCts?.Cancel();
        ootdVideoCts?.Dispose();
        ootdVideoCts = new CancellationTokenSource();
        var cancellation = ootdVideoCts;
        var recipe = ootdRecipe;
        var failures = new System.Collections.Concurrent.ConcurrentQueue<string>();
        int completed = 0;
        // Videos are written into a videos subfolder of the current scene folder.
        string sceneDirectory = ootdSceneDirectory;
        Directory.CreateDirectory(Path.Combine(sceneDirectory, "videos"));
        RefreshOotdUi();
        using var gate = new SemaphoreSlim(3);
        try
        {
            // Unlike the image run, each card runs in Task.Run on the thread pool, so UI changes
            // are posted to the dispatcher. If the token is already cancelled, Task.Run never
            // starts the body and WhenAll throws into the outer catch.
            await Task.WhenAll(selected.Select(card => Task.Run(async () =>
            {
                await gate.WaitAsync(cancellation.Token);
                try
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => { card.VideoStatus = "生成中…"; RefreshOotdUi(); });
                    // 音乐：为这条视频挑曲，并算出卡点切点（计算失败则不用切点）。
                    var music = OotdResolveMusic(card, ootdDuration);
                    // cuts stays null when no track is chosen or planning throws; the prompt is
                    // then built without cut points.
                    IReadOnlyList<double> cuts = null;
                    if (music != null)
                    {
                        try
                        {
                            string musicFormat = OotdVideoPlanner.FormatIdFor(recipe, card.Number);
                            int musicShots = OotdVideoPlanner.ShotCountFor(musicFormat, ootdDuration);
                            // Formats F03 and F04 pass 3.0 instead of 2.0 as the fourth argument.
                            cuts = OotdMusicPlanner.PlanCuts(music.Bpm, ootdDuration, musicShots,
                                musicFormat is "F03" or "F04" ? 3.0 : 2.0, 1.5);
                        }
                        catch (Exception ex) { AIVideoStudio.App.Services.Logger.Write("[OOTD music] 切点计算失败：" + ex.Message); }
                    }

                    string prompt = await OotdVideoPlanner.BuildPromptAsync(recipe, card.Number, ootdDuration, card.Path,
                        message => AIVideoStudio.App.Services.Logger.Write("[OOTD video-prompt] " + message),
                        cancellation.Token, cuts);
                    // Example name: look-3-10s-720P-143005.mp4. The time suffix keeps reruns from
                    // overwriting earlier files.
                    string output = Path.Combine(sceneDirectory, "videos",
                        $"look-{card.Number}-{ootdDuration}s-{tier}-{DateTime.Now:HHmmss}.mp4");

                    // 线路切换：只有线路整体不可用时才换一条重试；其他失败照旧直接报告。
                    string firstFrameKind = OotdVideoPlanner.FirstFrameKind(recipe, card.Number, ootdDuration);
                    // 首帧裁切写到任务工作目录。
                    string firstFramePath = firstFrameKind switch
                    {
                        "near" => AIVideoStudio.Core.Services.OotdFirstFrameCrop.EnsureNear(card.Path, sceneDirectory,
                            message => AIVideoStudio.App.Services.Logger.Write("[OOTD video] " + message)),
                        "far" => AIVideoStudio.Core.Services.OotdFirstFrameCrop.EnsureFar(card.Path, sceneDirectory,
                            message => AIVideoStudio.App.Services.Logger.Write("[OOTD video] " + message)),
                        _ => null
                    };
                    string path = null;
                    string preferredLine = null;
                    // tried records each line id reported by a switchable failure. Example: A
                    // fails, then B fails, then A is reported again: Add returns false and that
                    // exception is rethrown to the per-card handler.
                    var tried = new HashSet<string>(StringComparer.Ordinal);
                    // At most five attempts. Only switchable failures that carry a line id loop
                    // again; any other exception leaves the loop at once.
                    for (int attempt = 0; attempt < 5; attempt++)
                    {
                        try
                        {
                            path = await OotdVideoGenerator.GenerateAsync(prompt, card.Path,
                                ootdAssets.Select(item => item.Path).Take(4).ToList(), ootdDuration, tier, output,
                                message => AIVideoStudio.App.Services.Logger.Write("[OOTD video] " + message),
                                cancellation.Token,
                                identityPath: string.IsNullOrWhiteSpace(ootdIdentityPath) ? null : ootdIdentityPath,
                                preferredLine: preferredLine, firstFramePath: firstFramePath,
                                firstFrameFit: firstFrameKind,
                                musicPath: music?.FilePath, musicStart: music == null ? 0 : OotdMusicPlanner.StartFor(music, ootdDuration),
                                musicVolume: 1.0, musicDucking: music != null);
                            break;
                        }
                        catch (OotdVideoGenerationException ex) when (ex.SwitchLine && !string.IsNullOrWhiteSpace(ex.LineId))
                        {
                            if (!tried.Add(ex.LineId)) throw;
                            // The reported line id is passed as preferredLine on the next attempt.
                            preferredLine = ex.LineId;
                            AIVideoStudio.App.Services.Logger.Write($"[OOTD video] LOOK {card.Number} 线路 {ex.LineId} 失败，切换：{ex.Message}");
                        }
                    }
                    // Reached when all five attempts ended in switchable failures without
                    // producing a file.
                    if (path == null) throw new InvalidOperationException("所有可用线路都没有产出成片。");
                    // Only successful videos are counted; this count also decides the history
                    // status and the final message.
                    int done = Interlocked.Increment(ref completed);
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        card.VideoPath = path;
                        card.VideoStatus = "";
                        // The card is unchecked after success, so a second run skips it unless the
                        // user checks it again.
                        card.IsSelected = false;
                        if (ootdProgress != null)
                        {
                            ootdProgress.IsIndeterminate = false;
                            ootdProgress.Value = done;
                        }
                        ootdSummary.Text = $"正在生成视频，已完成 {done}/{selected.Count} 条…";
                        OotdSaveProject();
                        RefreshOotdUi();
                    });
                }
                catch (OperationCanceledException)
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => { card.VideoStatus = "已取消"; RefreshOotdUi(); });
                }
                catch (Exception ex)
                {
                    // The concurrent queue is used because failures are added from several
                    // thread-pool workers; the first three go into the history error.
                    failures.Enqueue($"LOOK {card.Number}：{ex.Message}");
                    AIVideoStudio.App.Services.Logger.Write($"[OOTD video] LOOK {card.Number} 失败：{ex}");
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => { card.VideoStatus = "失败：" + ex.Message; RefreshOotdUi(); });
                }
                finally
                {
                    gate.Release();
                }
            }, cancellation.Token)));
        }
        catch (OperationCanceledException) { }
        finally
        {
            ootdVideoGenerating = false;
            if (ootdProgress != null)
            {
                ootdProgress.IsVisible = false;
                ootdProgress.IsIndeterminate = false;
            }
            int generated = completed;
            // error is null when any video succeeded. Otherwise it is the generic text, plus up to
            // three failure messages joined when there are any.
            string error = generated > 0 ? null : failures.IsEmpty ? "视频没有生成成功" : "视频没有生成成功：" + string.Join("；", failures.Take(3));
            UpdateOotdVideoHistory(generated > 0
                ? JobStatus.Succeeded : JobStatus.Failed, error);
            OotdStatus(generated == selected.Count ? $"已生成 {generated} 条视频。" : $"完成 {generated}/{selected.Count} 条；失败的不结算。");
            OotdSaveProject();
            RefreshOotdUi();
        }
    }

    void StartOotdVideoHistory(IReadOnlyList<OotdSceneCard> cards, int seconds, string tier)
    {
        // The run's cards and their earlier video paths are captured, so the history lists only
        // videos made in this run.
        ootdVideoRunCards = [..cards];
        ootdVideoBaseline = cards.Select(card => card.VideoPath).Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        string suffix = $" · 视频 {cards.Count} 条 · {seconds}s {tier}";
        string title = string.IsNullOrWhiteSpace(ootdTaskName) ? "OOTD 拍视频" : ootdTaskName;
        // The title is kept to 50 characters with the suffix. Example: a 40-character name plus a
        // 20-character suffix is cut to 30. Math.Max keeps at least one character when the suffix
        // is 50 or longer.
        if (title.Length + suffix.Length > 50) title = title[..Math.Max(1, 50 - suffix.Length)];
        ootdVideoHistoryJob = new JobRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            Title = title + suffix,
            TaskKind = JobTaskKind.Ootd,
            Status = JobStatus.Running,
            CreatedAt = DateTimeOffset.Now,
            WorkDirectory = string.IsNullOrWhiteSpace(ootdSceneDirectory) ? null : ootdSceneDirectory
        };
        UpdateOotdVideoHistory(JobStatus.Running);
    }

    /// <summary>
    /// Does nothing unless StartOotdVideoHistory has created the job.
    /// </summary>
    void UpdateOotdVideoHistory(JobStatus status, string error = null)
    {
        if (ootdVideoHistoryJob == null) return;
        ootdVideoHistoryJob.Status = status;
        ootdVideoHistoryJob.ErrorMessage = error;
        ootdVideoHistoryJob.WorkDirectory = string.IsNullOrWhiteSpace(ootdSceneDirectory) ? null : ootdSceneDirectory;
        // Only cards from this run whose video path is new are listed, without case-insensitive
        // duplicates.
        ootdVideoHistoryJob.OotdVideoPaths = [.. ootdVideoRunCards
            .Where(card => card.HasVideo && !ootdVideoBaseline.Contains(card.VideoPath))
            .Select(card => card.VideoPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)];
        // CompletedAt is set only for final states; Running leaves it unset.
        if (status is JobStatus.Succeeded or JobStatus.Failed or JobStatus.Cancelled)
            ootdVideoHistoryJob.CompletedAt = DateTimeOffset.Now;
        // Registration is posted to the UI dispatcher because this method is also called from the
        // finally blocks after background work.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            vm.RegisterOrUpdateOotdJob(ootdVideoHistoryJob));
    }

    void LoadOotdMusicLibrary()
    {
        try
        {
            string dir = Path.Combine(AIVideoStudio.Core.Services.AppPaths.RootDirectory, "ootd", "music");
            // Any failure to read the manifest leaves an empty library and logs the error, so the
            // panel still loads.
            ootdMusicTracks = [.. OotdMusicPlanner.LoadManifest(Path.Combine(dir, "music.json"))];
        }
        catch (Exception ex)
        {
            ootdMusicTracks = [];
            AIVideoStudio.App.Services.Logger.Write("[OOTD music] 读取曲库失败：" + ex.Message);
        }
        if (ootdMusicBox != null)
        {
            var items = new List<string> { "自动匹配" };
            items.AddRange(ootdMusicTracks.Select(track => track.Title));
            ootdMusicBox.ItemsSource = items;
            // Entry 0 is automatic matching and track i sits at entry i + 1. A saved id that is
            // not found gives FindIndex -1, which maps back to entry 0.
            ootdMusicBox.SelectedIndex = string.IsNullOrWhiteSpace(ootdMusicTrackId)
                ? 0 : Math.Max(0, ootdMusicTracks.FindIndex(track => track.Id == ootdMusicTrackId) + 1);
            if (ootdMusicBox.SelectedIndex < 0) ootdMusicBox.SelectedIndex = 0;
        }
        RefreshOotdMusic();
    }

    void RefreshOotdMusic()
    {
        if (ootdMusicCheck == null) return;
        ootdMusicCheck.IsChecked = ootdMusicEnabled;
        // The track picker is usable only when music is on and the library has tracks.
        if (ootdMusicBox != null) ootdMusicBox.IsEnabled = ootdMusicEnabled && ootdMusicTracks.Count > 0;
        if (ootdMusicHint != null)
            ootdMusicHint.Text = ootdMusicTracks.Count == 0 ? "未找到曲库 · 把音乐放进音乐目录并生成 music.json"
                : $"{ootdMusicTracks.Count} 首可用";
    }

    OotdMusicPlanner.Track OotdResolveMusic(OotdSceneCard card, int seconds)
    {
        if (!ootdMusicEnabled || ootdMusicTracks.Count == 0) return null;
        // A chosen track id returns that track, or null if it is not in the library; it does not
        // fall back to automatic selection.
        if (!string.IsNullOrWhiteSpace(ootdMusicTrackId))
            return ootdMusicTracks.FirstOrDefault(track => track.Id == ootdMusicTrackId);
        if (ootdRecipe == null) return null;
        // Automatic selection picks a track from the look's scene id, format id, look number and
        // duration.
        return OotdMusicPlanner.SelectTrack(ootdMusicTracks,
            OotdVideoPlanner.SceneIdFor(ootdRecipe, card.Number),
            OotdVideoPlanner.FormatIdFor(ootdRecipe, card.Number), card.Number, seconds);
    }

    async Task ClearOotdAsync()
    {
        // Clearing is refused during any run, because the workers still write to the cards and
        // folders being reset.
        if (ootdPlanning || ootdSceneGenerating || ootdVideoGenerating)
        {
            OotdStatus("正在生成中，完成或取消后再清空。");
            return;
        }
        if (!await OotdConfirmAsync("清空配置", "清空当前 OOTD 的商品、身份、方案和结果；已生成的文件不会删除。", "清空")) return;
        ootdAssets.Clear();
        ootdScenes.Clear();
        ootdPlans.Clear();
        ootdRecipe = null;
        ootdNovelty = null;
        ootdSelectedAsset = "";
        ootdIdentityPath = "";
        ootdIdentityLabel = "未选择身份";
        ootdKeepOriginal = false;
        ootdInputMode = 0;
        ootdMusicTrackId = "";
        ootdSceneDirectory = "";
        ootdHistoryJob = null;
        ootdVideoHistoryJob = null;
        ootdMode0!.IsChecked = true;
        ootdSpecifiedRadio!.IsChecked = true;
        // Stored project data is cleared along with the in-memory state; generated files stay on
        // disk.
        OotdProjectStore.Clear();
        RefreshOotdUi();
        OotdStatus("已清空配置；已生成的文件仍保留在磁盘。");
    }

    /// <summary>
    /// Returns true only when the primary button closes the dialog. The cancel button is also the
    /// cancel action, and closing the window without a result yields false.
    /// </summary>
    async Task<bool> OotdConfirmAsync(string title, string message, string primary)
    {
        var dialog = new Window { Name = "OotdConfirmDialog", Title = title, Width = 480, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#181B20") };
        var ok = Button(primary, () => dialog.Close(true)); ok.Classes.Add("primary");
        var cancel = Button("取消", () => dialog.Close(false)); cancel.IsCancel = true;
        dialog.Content = DialogLayout.WithFooter(Column(Text(title, 20, "#F2F3F5"), Text(message, 13, "#C7CBD4")),
            DialogLayout.Actions(cancel, ok), new Thickness(20), 12);
        // The dialog is fitted to this window before it is shown modally over it.
        DialogLayout.Fit(dialog, this);
        return await dialog.ShowDialog<bool>(this);
    }
}
