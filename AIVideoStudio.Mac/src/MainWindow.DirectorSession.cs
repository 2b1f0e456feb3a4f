/*
 * Resumes or creates a remote director planning session from a saved draft, and records and sends
 * a batch of priced requests. Both methods save local state to disk before and after each network
 * step, so an interrupted run can pick up from the saved key or operation id. Ownership is
 * re-checked after every await, so results for a garment the view no longer owns are dropped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using static AIVideoStudio.App.Services;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        private async Task CreateDirectorSessionAsync(DirectorSessionDraft draft, long version)
        {
            CheckOwnership(draft.Garment, version);
            try
            {
                // A draft without an operation id is looked up by its key; once an id is known,
                // the session is fetched by that id.
                JsonElement? remoteState = string.IsNullOrWhiteSpace(draft.Operation)
                    ? await client.FindOperationAsync(draft.Garment, draft.Key, lifetime.Token).ConfigureAwait(true)
                    : await client.GetDirectorSessionAsync(draft.Garment, draft.Operation, lifetime.Token).ConfigureAwait(true);
                CheckOwnership(draft.Garment, version);
                if (remoteState == null)
                {
                    // A new session is created only for workflow version 2 drafts that have not
                    // yet been sent. RequestSubmitted is saved before the create call, so a run
                    // that stops after sending never creates the session a second time.
                    if (draft.WorkflowVersion != 2 || draft.RequestSubmitted)
                        throw new InvalidOperationException("云端尚未确认原规划编号。原记录已保留，请继续查询；不会自动重做或扣费。");
                    draft = draft with
                    {
                        RequestSubmitted = true
                    };
                    SaveDirectorDraft(draft);
                    remoteState = await client.CreateDirectorSessionAsync(
                        draft.Garment,
                        draft.Style,
                        draft.Key,
                        draft.Count,
                        draft.Sources,
                        draft.Gender,
                        draft.ModelReference,
                        draft.SavedItemIds,
                        lifetime.Token).ConfigureAwait(true);
                }
                CheckOwnership(draft.Garment, version);
                // A missing or empty operation_id leaves the draft without an id, so it still
                // holds only the key to search by.
                if (remoteState == null || S(remoteState.Value, "operation_id").Length == 0)
                    throw new InvalidOperationException("原方案响应不完整，请保留编号继续查询。");
                JsonElement remote = remoteState.Value;
                draft = draft with
                {
                    // 服务端状态始终覆盖任何本地猜测。
                    Operation = S(remote, "operation_id"),
                    State = S(remote, "state"),
                    Error = (S(remote, "message") + " " + S(remote, "error")).Trim()
                };
                SaveDirectorDraft(draft);
                // Any state other than PLANNED ends here, with the id and message shown. Only
                // PLANNED goes on to ShowDirectorSession.
                if (draft.State != "PLANNED")
                {
                    status.Text = $"搭配方案：{draft.State}。{draft.Error} 原编号已保存，可稍后查询。";
                    return;
                }
            }
            catch (Exception ex)
            {
                // The error is written to the draft only while the view is still Active, and the
                // exception is always rethrown.
                if (Active) SaveDirectorDraft(draft with { Error = ex.Message });
                throw;
            }
            await ShowDirectorSession(draft, version).ConfigureAwait(true);
        }

        private async Task SubmitRequestsAsync(PendingRequest[] drafts)
        {
            CheckProductGeneration();
            CheckOwnership();
            if (journalError != null) throw new InvalidOperationException(journalError);
            string output = Settings.OutputDirectory ?? AppPaths.DefaultOutputDirectory;
            drafts = drafts.Select(x => x with
            {
                OutputDirectory = output,
                PriceCent = x.PriceCent > 0 ? x.PriceCent :
                    x.Kind == "ANALYSIS" ? 20 :
                    x.Kind == "VIDEO" ? throw new InvalidOperationException("视频报价尚未确认。") : 50
            }).ToArray();
            pending.AddRange(drafts);
            try
            {
                SavePending();
                boardOrder.AddBatch(drafts.Where(x => x.Kind is "BOARD" or "CLIENT_BOARD" or "DIRECTOR_LOOK" or "MATERIAL_REUSE").Select(x => x.Key));
            }
            catch
            {
                // If saving or queuing board order fails, the batch's entries are removed from
                // memory by key, so pending matches the last good save.
                foreach (PendingRequest draft in drafts) pending.RemoveAll(x => x.Key == draft.Key);
                throw;
            }
            // Entries are marked as sent with state UNKNOWN only after the journal holds them.
            foreach (PendingRequest draft in drafts) ReplacePending(draft with
            {
                SendAttempt = true,
                State = "UNKNOWN"
            });
            SavePending();
            status.Text = $"已记录{drafts.Length}项独立任务，正在提交。";
            RenderGeneratedGallery();
            // The entries are read back from pending so that the replaced records are sent.
            await SendBatch(drafts.Select(x => pending.Single(p => p.Key == x.Key)).ToArray()).ConfigureAwait(true);
        }
    }
}
