/*
 * Saves and restores the OOTD project for the main window, and runs the first generation stage.
 * Saving copies the input settings, recipe, plans, novelty data and scene cards into
 * OotdProjectStore. Restoring runs once, clamps the numeric settings to the allowed choices,
 * rebuilds plans and cards, and reconnects a history job. The asset and identity pickers feed the
 * shared lists and save after each change. The primary action either plans looks and then
 * generates images, or moves to video generation once any card has an image, while one JobRecord
 * tracks progress in the job list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.App.Platform;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using static AIVideoStudio.App.Services;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private void OotdSaveProject()
    {
        // With no recipe nothing is written, so asset or identity changes made before any plan
        // exists are not saved.
        if (ootdRecipe == null) return;
        try
        {
            // The recipe is deep-cloned so later edits to ootdRecipe leave the saved state alone.
            // An empty plan list is stored as null. Restore reads plans back by the keys
            // format_id, scene_id, hook_id, actions, text_overlay and audio_id, so PlanJson's
            // output must use those keys. MusicTrackTitle becomes empty when no loaded track
            // matches the id.
            OotdProjectStore.Save(new OotdProjectState
            {
                InputMode = ootdInputMode,
                DurationSeconds = ootdDuration,
                LookCount = ootdLookCount,
                IdentityPath = ootdIdentityPath,
                AssetPaths = ootdAssets.Select(item => item.Path).ToList(),
                MusicEnabled = ootdMusicEnabled,
                MusicTrackId = ootdMusicTrackId,
                MusicTrackTitle = ootdMusicTracks.FirstOrDefault(track => track.Id == ootdMusicTrackId)?.Title ?? "",
                Recipe = ootdRecipe.DeepClone() as JsonObject,
                Plans = ootdPlans.Count == 0 ? null :
                    new JsonArray(ootdPlans.Select(OotdPlanner.PlanJson).ToArray()),
                Novelty = ootdNovelty == null ? null :
                    JsonSerializer.SerializeToNode(ootdNovelty),
                Scenes = ootdScenes.Select(card => new OotdProjectScene
                {
                    Number = card.Number,
                    Persona = card.Persona,
                    ImagePath = card.Path,
                    Status = card.Status,
                    VideoPath = card.VideoPath,
                    VideoStatus = card.VideoStatus
                }).ToList()
            });
        }
        catch (Exception exception)
        {
            // A failed save is only logged; the in-memory state is kept and no status is shown.
            Logger.Write($"[OOTD] 保存项目失败：{exception.Message}");
        }
    }

    private void RestoreOotdProject()
    {
        if (ootdRestored) return;
        // The flag is set before loading, so a failed or empty load is not retried on later calls.
        ootdRestored = true;
        OotdProjectState? state = OotdProjectStore.Load();
        // If the store has nothing or has no recipe, the current defaults stay in place.
        if (state?.Recipe == null) return;
        try
        {
            ootdInputMode = state.InputMode;
            // Any duration other than 15 or 30 becomes 10. For example, a stored 20 becomes 10,
            // and the switch below maps it to index 0.
            ootdDuration = state.DurationSeconds is 15 or 30 ? state.DurationSeconds : 10;
            // Counts outside 1, 3, 5 and 10 become 5. The combo box indexes are 1→0, 3→1, 5→2 and
            // 10→3.
            ootdLookCount = state.LookCount is 1 or 3 or 5 or 10 ? state.LookCount : 5;
            // InputMode itself is not clamped, so a stored value outside 0–3 leaves all four mode
            // buttons unchecked.
            ootdMode0.IsChecked = state.InputMode == 0;
            ootdMode1.IsChecked = state.InputMode == 1;
            ootdMode2.IsChecked = state.InputMode == 2;
            ootdMode3.IsChecked = state.InputMode == 3;
            ootdDurationBox.SelectedIndex = ootdDuration switch { 15 => 1, 30 => 2, _ => 0 };
            ootdCountBox.SelectedIndex = ootdLookCount switch { 1 => 0, 3 => 1, 10 => 3, _ => 2 };
            ootdAssets.Clear();
            // Assets whose files have been deleted since the save are dropped without notice.
            foreach (string path in state.AssetPaths.Where(File.Exists)) ootdAssets.Add(new(path));
            // The identity is restored only if its file still exists; otherwise the current
            // identity is kept.
            if (!string.IsNullOrWhiteSpace(state.IdentityPath) && File.Exists(state.IdentityPath))
            {
                ootdIdentityPath = state.IdentityPath;
                ootdIdentityLabel = "上次使用的人物";
            }
            ootdMusicEnabled = state.MusicEnabled;
            ootdMusicTrackId = state.MusicTrackId ?? "";
            ootdRecipe = state.Recipe;
            ootdPlans = new List<OotdPlan>();
            if (state.Plans != null)
            {
                // Entries that are not objects are skipped. In actions and text_overlay, null
                // items and empty strings are dropped, and a missing array gives an empty list. A
                // non-string element makes GetValue throw, which ends the restore in the outer
                // catch.
                foreach (JsonObject planObject in state.Plans.OfType<JsonObject>())
                {
                    ootdPlans.Add(new OotdPlan(
                        OotdLeaf(planObject, "format_id"),
                        OotdLeaf(planObject, "scene_id"),
                        OotdLeaf(planObject, "hook_id"),
                        (planObject["actions"] as JsonArray)?
                            .Select(item => item?.GetValue<string>() ?? "")
                            .Where(text => text.Length > 0)
                            .ToList() ?? [],
                        (planObject["text_overlay"] as JsonArray)?
                            .Select(item => item?.GetValue<string>() ?? "")
                            .Where(text => text.Length > 0)
                            .ToList() ?? [],
                        OotdLeaf(planObject, "audio_id")));
                }
            }
            // Novelty JSON that no longer fits OotdNovelty is dropped instead of failing the whole
            // restore.
            try
            {
                ootdNovelty = state.Novelty?.Deserialize<OotdNovelty>();
            }
            catch (JsonException)
            {
                ootdNovelty = null;
            }
            ootdScenes.Clear();
            foreach (OotdProjectScene scene in state.Scenes)
            {
                // A card with no image that was saved during one of the three in-progress statuses
                // is marked as interrupted and points to the fill-missing action. Cards that
                // already have a video clear their video status and start unselected; all other
                // cards start selected.
                ootdScenes.Add(new OotdSceneCard
                {
                    Number = scene.Number,
                    Persona = scene.Persona,
                    Path = scene.ImagePath,
                    Status = string.IsNullOrWhiteSpace(scene.ImagePath) &&
                        scene.Status is "等待生成" or "生成中…" or "正在生成搭配方案…"
                        ? "已中断 · 点「补出缺失图」" : scene.Status,
                    VideoPath = scene.VideoPath,
                    VideoStatus = string.IsNullOrWhiteSpace(scene.VideoPath) ? scene.VideoStatus : "",
                    IsSelected = string.IsNullOrWhiteSpace(scene.VideoPath)
                });
            }
            // The scene directory comes from the first card with an image, and is empty when no
            // card has one.
            ootdSceneDirectory = ootdScenes.FirstOrDefault(card => card.HasImage)?.Path is { Length: > 0 } image
                ? Path.GetDirectoryName(image) ?? "" : "";
            // First choice is the newest OOTD generation job that has an image output whose path
            // matches a card path, ignoring case. If there is none, the fallback is the newest job
            // of any kind that has OOTD videos.
            ootdHistoryJob = JobList.OrderByDescending(job => job.CreatedAt)
                .Where(job => job.TaskKind == JobTaskKind.OotdGenerate && job.ImageOutputPaths.Count > 0)
                .FirstOrDefault(job => job.ImageOutputPaths.Any(path =>
                    ootdScenes.Any(scene => !string.IsNullOrWhiteSpace(scene.Path)
                        && string.Equals(scene.Path, path, StringComparison.OrdinalIgnoreCase))))
                ?? JobList.OrderByDescending(job => job.CreatedAt)
                    .FirstOrDefault(job => job.OotdVideoPaths.Count > 0);
            // The pending-generation flag is cleared only when that job has finished, has videos,
            // and every card has a video.
            if (ootdHistoryJob?.Status is JobStatus.Failed or JobStatus.Cancelled or JobStatus.Succeeded
                && ootdHistoryJob.OotdVideoPaths.Count > 0
                && ootdScenes.All(scene => scene.HasVideo))
                ootdPendingSceneGeneration = false;
            LoadOotdMusicLibrary();
            RefreshOotdUi();
            OotdStatus(ootdScenes.Count == 0 ? "已恢复上次项目，可继续生成搭配图。" :
                $"已恢复上次项目：{ootdScenes.Count(card => card.HasImage)} 张搭配图。");
        }
        catch (Exception exception)
        {
            OotdStatus($"恢复上次 OOTD 项目失败：{exception.Message}");
        }
    }

    private async Task OotdPickAssetsAsync()
    {
        try { AddOotdAssetPaths(await picker.PickImagesAsync()); }
        catch (Exception exception) { OotdStatus($"选择图片失败：{exception.Message}"); }
    }

    private void AddOotdAssetPaths(IReadOnlyList<string> paths)
    {
        // An empty pick returns with no status update and no refresh.
        if (paths.Count == 0) return;
        var screening = ComposerViewModel.ScreenImagePaths(paths);
        int added = 0;
        foreach (string path in screening.Accepted)
        {
            // The list holds at most four assets in total, and accepted paths beyond that are
            // ignored without notice. With three assets already present and three new picks, only
            // the first new pick is added, so added is 1.
            if (ootdAssets.Count >= 4) break;
            if (ootdAssets.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
            ootdAssets.Add(new OotdAssetItem(path));
            added++;
        }
        // Rejection and warning texts are joined and added to the status whether or not anything
        // was added.
        string[] notices = screening.Rejected.Concat(screening.Warnings)
            .Where(text => !string.IsNullOrWhiteSpace(text)).ToArray();
        OotdStatus(added > 0
            ? $"已加入 {added} 张商品/搭配图。{(notices.Length == 0 ? "" : " " + string.Join("；", notices))}"
            : "没有加入新图片。" + (notices.Length == 0 ? "" : " " + string.Join("；", notices)));
        if (added > 0)
        {
            // The last asset in the list becomes selected, and the project is saved only when
            // something was added.
            ootdSelectedAsset = ootdAssets[^1].Path;
            OotdSaveProject();
        }
        RefreshOotdUi();
    }

    private async Task OotdPickIdentityAsync()
    {
        try
        {
            (LibraryModel Model, string Path)? result =
                await PickLibraryModelAsync(settingsLifetime.Token, true, true);
            // A cancelled library pick gives null and changes nothing.
            if (result is not { } value) return;
            SetOotdIdentity(value.Path, value.Model.Name);
        }
        catch (Exception exception) { OotdStatus($"选择出镜人物失败：{exception.Message}"); }
    }

    private async Task OotdUploadIdentityAsync()
    {
        try
        {
            string? path = await picker.PickImageAsync();
            if (!string.IsNullOrWhiteSpace(path)) SetOotdIdentity(path, "上传的人物照片");
        }
        catch (Exception exception) { OotdStatus($"选择人物照片失败：{exception.Message}"); }
    }

    private void SetOotdIdentity(string path, string label)
    {
        // Choosing a specific identity turns off keeping the original model and checks the
        // matching radio button.
        ootdIdentityPath = PersistOotdIdentity(path);
        ootdIdentityLabel = label;
        ootdKeepOriginal = false;
        ootdSpecifiedRadio.IsChecked = true;
        OotdSaveProject();
        RefreshOotdUi();
    }

    /// <summary>
    /// Copies the photo into ootd/identity under the app root. The file name uses the first 16 hex
    /// characters of the SHA-256 of its contents, so picking the same photo twice reuses one copy.
    /// Paths already in that folder are returned unchanged, and any I/O error falls back to the
    /// original path.
    /// </summary>
    private static string PersistOotdIdentity(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return path;
            string folder = Path.Combine(AppPaths.RootDirectory, "ootd", "identity");
            if (path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return path;
            Directory.CreateDirectory(folder);
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256
                .HashData(File.ReadAllBytes(path)))[..16];
            string target = Path.Combine(folder, "identity-" + hash + Path.GetExtension(path));
            // An existing target with the same hash prefix is kept and not overwritten.
            if (!File.Exists(target)) File.Copy(path, target);
            return target;
        }
        catch { return path; }
    }

    private async Task OotdPrimaryAsync()
    {
        // Does nothing while planning, scene generation or video generation is running.
        if (ootdPlanning || ootdSceneGenerating || ootdVideoGenerating) return;
        if (ootdScenes.Any(card => card.HasImage))
            await OotdGenerateVideosAsync();
        else
            await OotdPlanAndImagesAsync();
    }

    private async Task OotdPlanAndImagesAsync()
    {
        ReadOotdSettings();
        if (ootdAssets.Count == 0) { OotdStatus("先添加商品图，再生成搭配图。"); return; }
        if (string.IsNullOrWhiteSpace(OotdPlanningIdentity)) { OotdStatus("先在 02 选择出镜人物，或选择「沿用原图模特」。"); return; }
        int count = ootdLookCount;
        var cost = OotdQuoteNumbers();
        // Item2 is divided by 100 for display, so 500 shows as ¥5.00. Confirmation is asked only
        // when the cost is positive, and declining returns before any state changes.
        if (cost.Item2 > 0 && !await OotdConfirmAsync("生成搭配图",
            $"将自动生成 {count} 套搭配方案（分析不额外收费），再出 {count * OotdImagesPerLook} 张 2K 搭配图。\n" +
            $"预计 ¥{cost.Item2 / 100M:0.00}（¥0.50/张）；失败只退失败的那张。", "开始生成"))
            return;
        ootdPendingSceneGeneration = false;
        StartOotdHistory(count);
        // Placeholder cards are numbered from 1, so a count of 3 gives cards 1, 2 and 3.
        ootdScenes.Clear(); for (int index = 1; index <= count; index++) ootdScenes.Add(new OotdSceneCard { Number = index, Status = $"正在生成 {count} 套搭配方案…通常 20–60 秒" });
        ootdPlanning = true;
        if (ootdProgress != null) { ootdProgress.IsVisible = true; ootdProgress.IsIndeterminate = true; }
        // Any earlier planning run is cancelled and its source disposed. The local copy keeps this
        // run checking its own token even if ootdPlanCts is replaced later.
        ootdPlanCts?.Cancel();
        ootdPlanCts?.Dispose();
        ootdPlanCts = new CancellationTokenSource();
        var cancellation = ootdPlanCts;
        RefreshOotdUi();
        try
        {
            var identityPathForPlan = OotdPlanningIdentity;
            // At most the first four assets are sent, and planner progress goes only to the log.
            var result = await OotdPlanner.PlanAsync(new(
                identityPathForPlan,
                ootdAssets.Select(item => item.Path).Take(4).ToList(),
                ootdDuration,
                count,
                0,
                "",
                "",
                null,
                OotdUseExistingScenes,
                false), progress =>
                {
                    Logger.Write($"[OOTD plan] {progress}");
                }, cancellation.Token);
            // A cancellation that arrives after the planner returned throws its result away; the
            // finally block still resets the planning flag.
            if (cancellation.IsCancellationRequested) return;
            ootdRecipe = result.Recipe;
            ootdPlans = result.Plans.ToList();
            ootdNovelty = result.Novelty;
            // Personas are copied onto the cards before saving, so the saved scenes include them.
            ApplyOotdPersonas();
            OotdSaveProject();
            RefreshOotdUi();
            // In existing-scenes mode the asset images become the scenes and no images are
            // generated.
            if (OotdUseExistingScenes)
            {
                ApplyOotdExistingScenes(ootdScenes.Select(card => card.Number).ToList());
                UpdateOotdHistory(JobStatus.Succeeded);
                RefreshOotdUi();
                OotdStatus("已使用现有场景图，勾选后即可生成视频。");
                return;
            }
            // When the page is detached, image generation is deferred and the pending flag is set
            // so it can continue later.
            if (!ootdAttached)
            {
                ootdPendingSceneGeneration = true;
                UpdateOotdHistory(JobStatus.Queued, "方案已生成，切回 OOTD 页面后自动继续出图");
                OotdStatus("搭配方案已生成；切回本页后自动继续出图。");
                return;
            }
        }
        catch (OperationCanceledException)
        {
            // Clearing the cards makes the primary action go back to planning on the next click.
            ootdScenes.Clear();
            UpdateOotdHistory(JobStatus.Cancelled, "已取消");
            OotdStatus("已取消。");
            return;
        }
        catch (Exception exception)
        {
            ootdScenes.Clear();
            UpdateOotdHistory(JobStatus.Failed, exception.Message);
            OotdStatus($"生成搭配图失败：{exception.Message}");
            return;
        }
        finally { ootdPlanning = false; RefreshOotdUi(); }
        await OotdGenerateImagesAsync(Enumerable.Range(1, count).ToList());
    }

    private async Task OotdResumePendingScenesAsync()
    {
        // Only cards without an image are regenerated; if cards 2 and 4 are missing, the list is
        // [2, 4].
        if (ootdRecipe == null || ootdPlans.Count == 0) return;
        var indexes = ootdScenes.Where(card => !card.HasImage).Select(card => card.Number).ToList();
        if (indexes.Count == 0) return;
        await OotdGenerateImagesAsync(indexes);
    }

    private void StartOotdHistory(int count)
    {
        string title = string.IsNullOrWhiteSpace(ootdTaskName) ? "OOTD 拍视频" : ootdTaskName;
        // A new job with a fresh id replaces any earlier history job, and it is registered right
        // away as running.
        ootdHistoryJob = new JobRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            Title = $"{title} · {count} 套",
            TaskKind = JobTaskKind.OotdGenerate,
            Status = JobStatus.Running,
            CreatedAt = DateTimeOffset.Now
        };
        UpdateOotdHistory(JobStatus.Running);
    }

    private void UpdateOotdHistory(JobStatus status, string? error = null)
    {
        if (ootdHistoryJob == null) return;
        ootdHistoryJob.Status = status;
        ootdHistoryJob.ErrorMessage = error;
        // StatusDetail is cleared only for queued or running updates with no error; otherwise the
        // previous detail stays.
        if (error == null && status is JobStatus.Queued or JobStatus.Running) ootdHistoryJob.StatusDetail = "";
        ootdHistoryJob.WorkDirectory = string.IsNullOrWhiteSpace(ootdSceneDirectory) ? null : ootdSceneDirectory;
        // Output paths are rebuilt from the cards on every update, without duplicates and ignoring
        // case.
        ootdHistoryJob.ImageOutputPaths = ootdScenes.Where(card => card.HasImage).Select(card => card.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        ootdHistoryJob.OotdVideoPaths = ootdScenes.Where(card => card.HasVideo).Select(card => card.VideoPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (status is JobStatus.Succeeded or JobStatus.Failed or JobStatus.Cancelled)
            ootdHistoryJob.CompletedAt = DateTimeOffset.Now;
        // Registration is queued on the UI thread and runs later, not inside this call.
        Dispatcher.UIThread.Post(() =>
        {
            vm.RegisterOrUpdateOotdJob(ootdHistoryJob);
        });
    }

    private void ApplyOotdPersonas()
    {
        // Looks are matched to cards by position, and extra items on either side are ignored.
        if (ootdRecipe?["looks"] is not JsonArray looks) return;
        for (int index = 0; index < ootdScenes.Count && index < looks.Count; index++)
            ootdScenes[index].Persona = OotdLeaf(looks[index] as JsonObject, "persona");
    }

    private void ApplyOotdExistingScenes(IReadOnlyList<int> indexes)
    {
        var images = ootdAssets.Select(item => item.Path).Where(File.Exists).ToList();
        if (images.Count == 0) { OotdStatus("没有可用的现有场景图。"); return; }
        foreach (int number in indexes)
        {
            // Numbers outside the card range are skipped. Images repeat in a cycle: with two
            // images, cards 1, 2 and 3 get images 1, 2 and 1, with matching numbered labels.
            if (number < 1 || number > ootdScenes.Count) continue;
            var card = ootdScenes[number - 1];
            card.Path = images[(number - 1) % images.Count];
            card.Status = images.Count == 1 ? "已有场景图" : $"已有场景图 {(number - 1) % images.Count + 1}";
            card.IsSelected = true;
        }
        // The scene directory is the first asset's folder, even when the assets are in different
        // folders.
        ootdSceneDirectory = Path.GetDirectoryName(images[0]) ?? "";
        RefreshOotdUi();
    }
}
