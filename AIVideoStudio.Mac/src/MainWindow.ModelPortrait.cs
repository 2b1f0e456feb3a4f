/*
 * Drives the AI model portrait panel: it restores any recorded job on open, lets the user pick a
 * photo, confirms the fee before submitting, polls a pending job, lets the user stop waiting, and
 * saves a finished portrait to the library. Each async step rechecks Active after its awaits. The
 * shared working flag keeps the guarded user actions from overlapping, and Track skips its refresh
 * while that flag is set. ShowJob is the single place that adopts a job snapshot and loads its
 * result photo, so Restore, Generate, StopWaiting and Track all route their results through it.
 * Two small classes describe outfit assets and scene cards.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class ModelPortraitPanel
    {
        /// <summary>
        /// Reads the stored job record once. restored is set only if the panel is still active when
        /// the read returns, and a null record means there is no earlier job, so the starting hint
        /// is shown instead. Cancellation is swallowed silently, while other failures are reported
        /// and leave restored false.
        /// </summary>
        private async Task Restore()
        {
            try
            {
                var recovered = await client.ReadAsync(lifetime.Token);
                if (!Active) return;
                restored = true;
                if (recovered != null)
                {
                    // Index 1 stands for the "new" identity mode and 0 for anything else, the same
                    // mapping Generate uses when it submits.
                    mode.SelectedIndex = recovered.IdentityMode == "new" ? 1 : 0;
                    authorized.IsChecked = recovered.PortraitAuthorized;
                    appearance.Text = recovered.AppearancePrompt;
                    await ShowJob(recovered);
                }
                else
                {
                    status.Text = "选择照片和五官模式后，确认50分费用即可制作。";
                    Update();
                }
                // Covers both branches: a pending job found on restore resumes polling, and
                // StartTracking ignores the call if a loop is already running.
                if (job?.IsPending == true) StartTracking();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                if (Active)
                {
                    status.Text = $"{exception.Message} 原记录未确认，请关闭后重试或联系支持。";
                    Update();
                }
            }
        }

        private Task Choose() => ChoosePath();

        private async Task ChoosePath(string? suppliedPath = null)
        {
            // Returns at once while another action runs or a job is pending, so a new photo cannot
            // replace the input of a job in progress.
            if (working || job?.IsPending == true) return;
            working = true;
            Update();
            try
            {
                // A supplied path skips the picker; otherwise the owner's ModelImagePicker is
                // preferred over the default picker. A null path means the user cancelled, and
                // nothing changes.
                var path = suppliedPath ?? await (owner.ModelImagePicker != null ? owner.ModelImagePicker() : owner.picker.PickImageAsync());
                if (!Active || path == null) return;
                // Decoding the file before assigning chosen means an unreadable image throws here
                // and leaves the previous choice in place; the bitmap is disposed when the block
                // ends.
                using var bitmap = new Bitmap(path);
                chosen = path;
                // Authorization is cleared because it applied to the previously chosen photo.
                authorized.IsChecked = false;
                source.Content = owner.Preview(path, 340, 260);
                status.Text = "已选择清晰的单人正面照片，请确认五官模式与授权。";
            }
            finally
            {
                working = false;
                Update();
            }
        }

        private async Task Generate()
        {
            if (working || !generate.IsEnabled || chosen == null) return;
            working = true;
            Update();
            try
            {
                ModelPortraitJob submitted;
                try
                {
                    // Any earlier job, whatever its outcome, makes this a repeat that is charged
                    // again; the flag changes the fee wording and is sent with the request.
                    var terminalRetry = job != null;
                    if (!await ConfirmFee(terminalRetry) || !Active) return;
                    status.Text = "正在提交制作任务…";
                    submitted = await client.BeginAsync(chosen, mode.SelectedIndex == 1 ? "new" : "preserve",
                        authorized.IsChecked == true, terminalRetry, lifetime.Token, appearance.Text);
                    if (!Active) return;
                    await ShowJob(submitted);
                    if (submitted.IsPending) StartTracking();
                }
                catch (Exception exception)
                {
                    if (!Active) return;
                    status.Text = exception.Message;
                    // A failed submission may still have produced a job record, so the record is
                    // reread and, if one exists, shown and tracked instead of leaving the panel
                    // with only the error.
                    try
                    {
                        var recoveredJob = await client.ReadAsync(lifetime.Token);
                        if (Active && recoveredJob != null)
                        {
                            await ShowJob(recoveredJob);
                            if (recoveredJob.IsPending) StartTracking();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception restoreException)
                    {
                        if (Active) status.Text = $"原任务记录恢复失败：{restoreException.Message}";
                    }
                }
            }
            finally
            {
                working = false;
                Update();
            }
        }

        private async Task StopWaiting()
        {
            if (working || !stopWaiting.IsEnabled || job?.IsPending != true) return;
            // The job id is captured so later checks can tell whether the job changed while the
            // dialog was open or while the abandon call was running.
            var expectedJob = job.JobId;
            working = true;
            Update();
            try
            {
                var dialog = AppDialogs.Create(window, new AppDialogRequest("停止等待 AI 模特",
                    "原任务可能仍在后台制作。停止等待后可以重新制作；如果原任务之后完成，结果可能不会自动回来，而且重新制作会再次收取50分。确定停止等待吗？",
                    AppDialogKind.Confirmation, "停止等待", null, "继续等待", null, null,
                    "AppDialog", "PortraitStopConfirm", "PortraitStopCancel"));
                confirmation = dialog;
                var confirmed = await dialog.ShowDialog<AppDialogResult>(window) == AppDialogResult.Primary;
                // Every condition is rechecked after the dialog, since polling may have finished
                // or replaced the job in the meantime.
                if (!confirmed || !Active || job?.JobId != expectedJob || job?.IsPending != true) return;
                var cancelled = await client.AbandonAsync(lifetime.Token);
                if (!Active || job?.JobId != expectedJob) return;
                await ShowJob(cancelled);
                // A failed result after abandoning puts its error text in place of the status
                // message ShowJob just set.
                if (!cancelled.IsPending && cancelled.Status == "FAILED") status.Text = cancelled.Error;
            }
            finally
            {
                confirmation = null;
                working = false;
                Update();
            }
        }

        private async Task<bool> ConfirmFee(bool again)
        {
            var message = again ? "重新制作会再次收取50分（¥0.50）。确认开始新的制作任务？" : "本次制作收取50分（¥0.50），保存到我的模特不额外收费。确认开始？";
            var dialog = AppDialogs.Create(window, new AppDialogRequest("确认制作费用", message,
                AppDialogKind.Confirmation, "确认制作 · 50分", null, "取消", null, null,
                "AppDialog", "PortraitFeeConfirm", "PortraitFeeCancel"));
            confirmation = dialog;
            // The dialog answer counts only if the panel is still active when it closes;
            // confirmation is cleared in every case so the field never points at a closed dialog.
            try { return await dialog.ShowDialog<AppDialogResult>(window) == AppDialogResult.Primary && Active; }
            finally { confirmation = null; }
        }

        private async Task ShowJob(ModelPortraitJob value)
        {
            if (!Active) return;
            // For example, a refresh returning the same succeeded job keeps resultPath, so the
            // check below returns without downloading the photo again; a different job id or any
            // non-succeeded status clears the old result.
            var isNew = job?.JobId != value.JobId;
            job = value;
            status.Text = PortraitMessage(value);
            observe(value);
            if (isNew || value.Status != "SUCCEEDED")
            {
                resultPath = null;
                result.Content = null;
                details.IsVisible = false;
            }
            Update();
            if (value.Status != "SUCCEEDED" || resultPath != null) return;
            try
            {
                var path = await client.PhotoAsync(value, lifetime.Token);
                // The job may have been replaced while the photo downloaded, in which case this
                // result is dropped.
                if (!Active || job?.JobId != value.JobId) return;
                resultPath = path;
                result.Content = owner.Preview(path, 410, 340);
                details.IsVisible = true;
                name.Text = value.Name;
                // Gender index 1 is MALE; any other value shows as index 0, matching the FEMALE
                // default that Save sends.
                gender.SelectedIndex = value.Gender == "MALE" ? 1 : 0;
                status.Text = value.Saved ? "模特已保存到我的模特。" : "制作完成。填写名字和性别，保存即可在任务中选用。";
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                if (Active) status.Text = $"结果原图未载入，点击“重新加载原图”重试，不会重新生成或收费：{exception.Message}";
            }
            Update();
        }

        private void StartTracking()
        {
            // A loop that is still running is reused, so repeated calls never start a second
            // poller.
            if (!Active || tracking is { IsCompleted: false }) return;
            tracking = Track();
        }

        private async Task Track()
        {
            // Polls every five seconds while the job is pending. While working is set, the refresh
            // is skipped but the delay still runs, so polling resumes afterwards. Ordinary errors
            // keep the loop going with a status message, while cancellation of the lifetime token
            // ends it.
            while (Active && job?.IsPending == true)
            {
                try
                {
                    if (!working)
                    {
                        var expectedJob = job?.JobId;
                        var latest = await client.RefreshAsync(lifetime.Token);
                        // Stops if the job changed or finished during the request, so a stale
                        // reply never overwrites a newer job.
                        if (!Active || job?.JobId != expectedJob || job?.IsPending != true) return;
                        await ShowJob(latest);
                        if (!latest.IsPending) return;
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception exception)
                {
                    if (Active)
                    {
                        status.Text = $"原任务正在恢复查询：{exception.Message} 请保留原任务，稍后重新打开重试。";
                        Update();
                    }
                }
                try { await Task.Delay(TimeSpan.FromSeconds(5), lifetime.Token); }
                catch (OperationCanceledException) { return; }
            }
        }

        private async Task Save()
        {
            if (working || !save.IsEnabled) return;
            working = true;
            Update();
            status.Text = "正在保存到我的模特…";
            try
            {
                // A null name is sent as an empty string; index 1 maps to MALE and otherwise to
                // FEMALE.
                var saved = await client.SaveAsync(library, name.Text ?? "",
                    gender.SelectedIndex == 1 ? "MALE" : "FEMALE", lifetime.Token);
                if (!Active) return;
                // The saved snapshot replaces job directly rather than through ShowJob, so the
                // displayed result stays as loaded. The saved callback runs last, and its
                // exceptions are reported like save failures.
                job = saved;
                observe(saved);
                status.Text = "模特已保存到我的模特，可在新建任务中选用。";
                await this.saved();
            }
            catch (Exception exception)
            {
                if (Active) status.Text = $"{exception.Message} 请重试保存，将继续使用原模特编号。";
            }
            finally
            {
                working = false;
                Update();
            }
        }
    }

    private sealed class OotdAssetItem(string path)
    {
        public string Path { get; } = path;
        /// <summary>
        /// The file-name part of the stored path, extension included.
        /// </summary>
        public string Name => System.IO.Path.GetFileName(Path);
    }

    private sealed class OotdSceneCard
    {
        public int Number { get; init; }
        public string Persona { get; set; } = "";
        public string Path { get; set; } = "";
        public string VideoPath { get; set; } = "";
        public string Status { get; set; } = "";
        public string VideoStatus { get; set; } = "";
        public bool IsSelected { get; set; } = true;
        /// <summary>
        /// Both checks touch the file system on every read, so they turn false if the file is
        /// deleted after the card was filled.
        /// </summary>
        public bool HasImage => !string.IsNullOrWhiteSpace(Path) && File.Exists(Path);
        public bool HasVideo => !string.IsNullOrWhiteSpace(VideoPath) && File.Exists(VideoPath);
    }
}
