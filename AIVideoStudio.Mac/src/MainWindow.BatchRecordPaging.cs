/*
 * Loads one style batch record and shows its items in pages of fifty, with a retry action on each
 * failed item. Resume, Reload, RecentBatches and the page buttons all end in LoadRows. Shared
 * flags (loading, submitting, armed, actionsFresh) and two counters decide whether a call may run.
 * revision marks which load owns the current target, and rowOperation marks which set of rows owns
 * the retry buttons. A retry that is submitted is recorded in ownPending, and the next LoadRows
 * refreshes that batch before it clears the entry.
 */
using Avalonia;
using Avalonia.Controls;
using System.Text.Json;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using AIVideoStudio.Core.Services;
using System.Security.Cryptography;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// The true flag lets a local record accept the next start, and for server batches it also
        /// makes LoadRows call ResumeBatchAsync.
        /// </summary>
        async void Resume() => await form.Run(() => LoadRows(true));

        async void Reload() => await form.Run(() => LoadRows(false));

        async Task RecentBatches()
        {
            // Does nothing while a retry is armed or being submitted, or when no batch is selected
            // in the picker.
            if (!form.Window.IsVisible || form.Cancellation.IsCancellationRequested || !operation.Current || armed != null || submitting || picker.SelectedIndex < 0) return;
            // Raising revision makes any load still in flight stale, so its EnsureTarget checks
            // and its finally block no longer touch the page.
            ++revision;
            // Raising rowOperation stops every retry handler on the old rows, because each handler
            // compares its captured rowGeneration with this counter.
            ++rowOperation;
            // A fresh refreshState makes the next Update report a change, so the new batch's rows
            // are always built.
            timer.Stop(); rows.Children.Clear(); retryButtons.Clear(); refreshState = new();
            proceed.Tag = false;
            // loading is cleared here because the superseded load's finally block skips it once
            // the revisions differ.
            summary.Text = "正在查询原批次…"; loading = false; page = 0;
            selectedBatch = BatchText(batches[picker.SelectedIndex], "batch_id");
            await LoadRows();
        }

        async Task PreviousPage()
        {
            if (!form.Window.IsVisible || !operation.Current || loading || armed != null || submitting) return;
            // Math.Max keeps the page at zero or above, and LoadRows clamps the upper end.
            page = Math.Max(0, page - 1); await LoadRows();
        }

        async Task NextPage()
        {
            if (!form.Window.IsVisible || !operation.Current || loading || armed != null || submitting) return;
            // page can pass the last page here, and LoadRows clamps it back, e.g. with 3 pages a
            // page of 3 becomes 2.
            page++; await LoadRows();
        }

        async Task LoadRows(bool explicitResume = false)
        {
            if (loading || submitting || armed != null || !operation.Current || form.Cancellation.IsCancellationRequested || !form.Window.IsVisible) return;
            // Setting actionsFresh to false makes retry clicks ignored until this load has
            // published fresh state.
            loading = true; actionsFresh = false; Row();
            // Snapshots of the target and revision let each check after an await detect that the
            // page was retargeted meanwhile.
            var batch = selectedBatch; var version = revision;
            try
            {
                var localBatch = IsClientBatchId(batch);
                var item = localBatch
                    // 只有用户明确点击“继续生成”时，本地记录才允许接受下一次启动；
                    // 普通查看、重试、刷新和管理器重建页面都走无副作用读取。
                    ? await main.ReadClientBatch(batch, explicitResume, form.Cancellation.Token, () => version == revision)
                    : await main.client.BatchAsync(batch, form.Cancellation.Token);
                EnsureTarget(version, batch);
                // Rejects a record that belongs to another style or carries another batch id, so
                // rows are never shown under the wrong batch.
                if (!BatchIsStyle(item, main.style.StyleId) || BatchText(item, "batch_id") != batch)
                    throw new InvalidOperationException("原批次身份不一致，请重新打开记录。");
                // ownPending holds batches this session has retried, and the entry is removed only
                // after a refresh completes for the same target.
                if (ownPending.ContainsKey(batch))
                {
                    var token = form.Cancellation.Token;
                    // 后台刷新批次文件不能修改页内变量；只由 UI 线程发布后，再清除本会话的启动占位。
                    await Task.Run(() => main.client.RefreshBatchAsync(batch, token), token);
                    EnsureTarget(version, batch); ownPending.Remove(batch);
                }
                // Server batches are resumed only on an explicit resume, while local batches got
                // the same choice through ReadClientBatch.
                if (explicitResume && !localBatch)
                {
                    item = await main.client.ResumeBatchAsync(batch, form.Cancellation.Token);
                    EnsureTarget(version, batch);
                    if (!BatchIsStyle(item, main.style.StyleId) || BatchText(item, "batch_id") != batch)
                        throw new InvalidOperationException("原批次身份不一致。");
                }
                var progress = GroupStyleBatchProgress.From(item);
                // The processing count is Active minus queued minus unknown, floored at zero, e.g.
                // 10−4−2 gives 4, and 3−4−0 gives 0.
                summary.Text = $"完成 {BatchNumber(item, "succeeded")} · 失败 {BatchNumber(item, "failed")} · 排队 {BatchNumber(item, "queued")} · 处理中 {Math.Max(0, progress.Active - BatchNumber(item, "queued") - BatchNumber(item, "unknown"))} · 待确认 {BatchNumber(item, "unknown")} · 跳过 {BatchNumber(item, "skipped")}\n{BatchProgressNotice(item, progress)}\n{BatchPerson(item)}";
                // 本地失败/跳过颜色已经结算，批次本身仍要由“重试此颜色”手动发起；不要把它改写成继续待生成。
                proceed.Content = localBatch && BatchNumber(item, "unknown") > 0 && !progress.CanContinue ? $"结果待确认（{BatchNumber(item, "unknown")}）" : progress.ButtonText;
                proceed.Tag = progress.CanContinue;
                // Polling runs only while some items are active.
                if (progress.Active > 0) timer.Start(); else timer.Stop();
                // The elements are cloned so they stay valid apart from the JsonElement they came
                // from.
                var entries = item.GetProperty("items").EnumerateArray().Select(i => i.Clone()).ToArray();
                // Ceiling division with at least one page: 0 entries give 1 page, 50 give 1, and
                // 51 give 2.
                pages = Math.Max(1, (entries.Length + 49) / 50); page = Math.Clamp(page, 0, pages - 1);
                actionsFresh = true; pageLabel.Text = $"{page + 1} / {pages} 页";
                // 后台批次刷新只会递增状态版本。相同页面内容跳过重建，
                // 并解决“行越来越多、按钮丢失”的竞争。
                if (!refreshState.Update(item, page)) return;
                // Each rebuild gets a new generation, which the handlers below capture to reject
                // clicks from replaced rows.
                var rowGeneration = ++rowOperation;
                rows.Children.Clear(); retryButtons.Clear();
                foreach (var row in entries.Skip(page * 50).Take(50))
                {
                    var id = GroupStyleSelection.Id(row); var state = BatchText(row, "state");
                    // States other than the five listed are shown as processing.
                    var panel = Col(T($"{BatchText(row, "name")} · {GroupStyleSelection.Color(row)} · {(state == "SUCCEEDED" ? "完成" : state == "FAILED" ? "失败" : state == "SKIPPED" ? BatchReason(BatchText(row, "reason")) : state == "UNKNOWN" ? "结果待确认" : state == "READY" ? "排队等待" : "处理中")}"));
                    panel.Name = "StyleBatchRecordRow-" + id; panel.Spacing = 4;
                    if (BatchText(row, "error") is { Length: > 0 } error) panel.Children.Add(T(error, 12));
                    if (state == "FAILED")
                    {
                        // The action passed here does nothing, and the retry and cancel behaviour
                        // comes from the Click handlers attached below.
                        var retry = main.B("重试此颜色 · ¥0.50", "StyleBatchRetry-" + id, () => Task.CompletedTask);
                        var cancel = main.B("取消重试", "StyleBatchRetryCancel-" + id, () => Task.CompletedTask);
                        // Cancel acts only while this row's retry is the armed target; it disarms
                        // it and reloads the page.
                        cancel.IsVisible = false; cancel.Click += async (_, _) =>
                        {
                            if (!operation.Current || form.Cancellation.IsCancellationRequested || !form.Window.IsVisible) return;
                            // 确认窗口由当前操作拥有；取消按钮永远不替父窗口关闭对话框。
                            if (!ReferenceEquals(armed, retry)) return;
                            ArmTarget(null);
                            await LoadRows();
                        };
                        retry.Click += async (_, _) =>
                        {
                            if (!operation.Current || form.Cancellation.IsCancellationRequested || !form.Window.IsVisible || loading || submitting || !actionsFresh || rowGeneration != rowOperation || !RecentActionTargetCurrent()) return;
                            // Snapshots of the revision, batchId and item id are compared again
                            // after each await inside the confirmation.
                            var targetVersion = revision; var targetBatch = batchId; var targetId = id;
                            // A visible cancel means this row is mid-confirmation, so a further
                            // click only runs ConfirmOnce with a warning toast and submits
                            // nothing.
                            if (cancel.IsVisible)
                            {
                                if (!ReferenceEquals(armed, retry)) return;
                                await ConfirmOnce(() => form.Toast("记录刷新中，已取消本次重试", ToastType.Warning));
                                return;
                            }
                            // 第一次 Click 永远只武装；第二次确认必须仍是同一页面版本、
                            // 同一批次和同一颜色，否则不扫描、不提交、不计费。
                            var ok = await form.Run(() => ConfirmOnce(async () =>
                            {
                                // submitting is set before yielding so other entry points bail out
                                // while the confirmation is running.
                                submitting = true; ArmTarget(retry);
                                await Task.Yield();
                                if (targetVersion != revision || targetBatch != batchId || targetId != id || loading || !actionsFresh || rowGeneration != rowOperation || !RecentActionTargetCurrent())
                                    throw new InvalidOperationException("页面已刷新，请重新点击重试；本次未提交 SORA");
                                // The client version is captured before the usage dialog and
                                // handed to ConfirmVersion together with the submission.
                                var expectedVersion = main.client.Version;
                                if (!await main.ConfirmUnfinishedUsage(form, main.PersistStyleFields)) return;
                                if (targetVersion != revision || targetBatch != batchId || targetId != id || !RecentActionTargetCurrent())
                                    throw new InvalidOperationException("页面已刷新，请重新点击重试；本次未提交 SORA");
                                // 前置拥有者取得本地已保存对话框的正式开闭权。
                                // 独立确认窗口不再凭一次权限打开 Creem，也不能只靠本地版本
                                // 判断候选未变：弹窗期间其他独立 App 可能已经 ROTATE /PUT。
                                if (!await main.BeginCreditCheckout(form)) return;
                                await main.client.ConfirmVersion(expectedVersion, async () => await main.client.RetryBatchItemAsync(form.Window, targetBatch, targetId));
                                ArmTarget(null);
                                // 只有非余额错误明确 committed 才证明 POST 可能已发生；
                                // 明确未接受/余额错误不能锁定后续重试。
                                ownPending.Add(targetBatch, DateTimeOffset.UtcNow);
                                form.Toast("重试已加入该批次", ToastType.Success);
                                // submitting must be cleared first, because LoadRows returns at
                                // once while it is set.
                                submitting = false; await LoadRows();
                            }));
                            // Clears submitting again after Run, also covering the early returns
                            // inside the confirmation.
                            submitting = false; if (ok && operation.Current && form.Window.IsVisible) Row();
                        };
                        retryButtons.Add(retry); panel.Children.Add(retry); panel.Children.Add(cancel);
                    }
                    rows.Children.Add(panel);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // The error is shown only when the failed load still matches the current target.
                if (Target(version, batch)) summary.Text = ex.Message + "；保留原批次，不重复提交。";
            }
            finally
            {
                // Only the load that owns the current revision resets loading, leaving state alone
                // when a newer load has taken over.
                if (version == revision)
                {
                    loading = false;
                    // 只有取消和目标重建会丢弃整轮加载结果；普通文件、JSON 或网络失败
                    // 仍要重新启用逐行重试，否则记录页会在一次临时错误后永久不可操作。
                    if (operation.Current && form.Window.IsVisible)
                    {
                        Row();
                        // &= can only disable the buttons, turning off previous on the first page
                        // and next on the last without re-enabling anything.
                        previous.IsEnabled &= page > 0; next.IsEnabled &= page + 1 < pages;
                    }
                }
            }
        }
    }
}
