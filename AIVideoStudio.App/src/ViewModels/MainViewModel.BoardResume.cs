/*
 * Two async operations on the main view model. The first re-fetches a client board job's result
 * from the cloud by querying only, never resubmitting. While it runs, the job id is held in
 * _running and its cancellation source in _cancellations, and ReleaseRunning frees both at the
 * end. Every outcome is written back to the record, refreshed on its item and persisted. The
 * second refreshes the account balance with a token chosen by identity, applies the result on the
 * dispatcher thread, and retries once after a delay when it fails.
 */
using System;
using System.Linq;
using System.Net.Mail;

using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace AIVideoStudio.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {

        private async Task ResumeBoardFromCloudAsync(JobItemViewModel item)
        {
            var record = item.Record;
            // A record without a client board, or one whose id is already running, is skipped, so
            // repeated clicks cannot start two recoveries for the same job.
            if (record.ClientBoard == null || _running.Contains(record.Id)) return;

            // The token source is registered under the job id before the id joins _running, so
            // anything that sees the job as running can also find its cancellation.
            var cts = new CancellationTokenSource();
            _cancellations[record.Id] = cts;
            _running.Add(record.Id);
            RefreshCounts();

            try
            {
                record.StatusDetail = "正在从云端取回已生成的搭配图（只查询，不会重新提交）…";
                item.Refresh();
                // The "querying" detail is persisted before the network await, so the saved record
                // shows a query is in progress while it waits.
                PersistJobs();

                // ConfigureAwait(true) resumes on the captured context, which the following
                // item.Refresh and StatusBar updates rely on.
                var outcome = await Core.Services.ClientBoardCloudRecovery.TryResumeAsync(
                    record, Services.HttpClient, Services.Settings, Services.Billing,
                    Services.Logger.Write, cts.Token).ConfigureAwait(true);

                // On completion only the status bar changes here; the record's fields stay as the
                // recovery call left them.
                if (outcome.Complete)
                {
                    StatusBar = "已从云端取回搭配图并归档（未重新提交，也没有再次扣费）。";
                }
                else if (outcome.StillRunning)
                {
                    // A result that is still running is marked ResultInvalid but with ErrorMessage
                    // cleared and no NoteResumeFailed, so it reads as pending and can be queried
                    // again rather than counting as a failed resume.
                    record.Status = JobStatus.ResultInvalid;
                    record.StatusDetail = $"结果待确认（可续查）：{outcome.Message}";
                    record.ErrorMessage = null;
                    StatusBar = outcome.Message;
                }
                else
                {
                    // A definite failure sets ErrorMessage and calls NoteResumeFailed, unlike the
                    // still-running branch.
                    record.Status = JobStatus.ResultInvalid;
                    record.StatusDetail = $"搭配图未能取回：{outcome.Message}";
                    record.ErrorMessage = outcome.Message;
                    record.NoteResumeFailed();
                    StatusBar = outcome.Message;
                }

                item.Refresh();
                PersistJobs();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any exception other than cancellation is recorded the same way as a failed
                // outcome, using the exception message. Cancellation leaves the record untouched.
                record.Status = JobStatus.ResultInvalid;
                record.StatusDetail = $"取回搭配图失败：{ex.Message}";
                record.ErrorMessage = ex.Message;
                record.NoteResumeFailed();
                item.Refresh();
                PersistJobs();
                StatusBar = record.StatusDetail;
            }
            finally
            {
                // This runs on success, failure and cancellation alike, so the job id never stays
                // stuck in _running.
                ReleaseRunning(record.Id);
            }
        }


        private async Task RefreshBalanceAsync()
        {
            var s = Services.Settings;
            // A main-account identity prefers the subaccount token and falls back to the account
            // token when that is blank. Any other identity uses only the subaccount token. For
            // example, a main identity with an empty subaccount token uses CloudAccountToken.
            var token = IsMainAccountIdentity
                ? (string.IsNullOrWhiteSpace(s.CloudSubaccountToken) ? s.CloudAccountToken : s.CloudSubaccountToken)
                : s.CloudSubaccountToken;
            // Without a token, nothing is queried and the displayed texts keep their current
            // values.
            if (string.IsNullOrWhiteSpace(token)) return;

            try
            {
                // ConfigureAwait(false) may continue on a pool thread, which is why Show is posted
                // to the dispatcher when the thread has no access.
                var (sub, email, balanceCent) = await new CloudAccountClient(Services.HttpClient, Services.Logger.Write)
                    .VerifySubaccountAsync(s.CloudBaseUrl, token).ConfigureAwait(false);
                // The balance arrives in cents and is divided by the decimal 100, so 12345
                // displays as ¥123.45.
                void Show() { s.CloudSubaccountEmail = email; AccountQuotaText = sub.Display(); BalanceText = $"¥{balanceCent / 100m:0.00}"; BalanceErrorText = null; }
                if (_dispatcher.HasThreadAccess) Show(); else _dispatcher.Post(Show);
            }
            catch (Exception ex)
            {
                BalanceErrorText = ex.Message;
                Services.Logger.Write("账户余额刷新失败：" + ex);

                // 开机后不能只试这一次：没网或服务器没起来时，开一次窗口就永远是“点此重试”，余额就再也不自己出来了。
                if (Interlocked.Increment(ref _balanceRefreshRetry) == 1)
                {
                    // Only the failure that brings the counter to 1 schedules a retry. That retry
                    // runs four seconds later and calls this method again. If it fails too, the
                    // counter passes 1 and the else branch runs instead.
                    _ = Task.Run(async () => { await Task.Delay(4000).ConfigureAwait(false); await RefreshBalanceAsync().ConfigureAwait(false); });
                }
                else
                {
                    // Later failures blank the quota and balance texts but keep BalanceErrorText,
                    // so only the error shows.
                    void Clear() { AccountQuotaText = string.Empty; BalanceText = string.Empty; }
                    if (_dispatcher.HasThreadAccess) Clear(); else _dispatcher.Post(Clear);
                }
            }
        }
    }
}
