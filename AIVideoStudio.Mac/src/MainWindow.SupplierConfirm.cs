/*
 * Runs a confirmed supplier import from the garment library dialog as a background activity that
 * keeps going after the dialog closes. StartSupplierConfirm does nothing while an earlier activity
 * is still running, disposes a finished one, turns off the analyse and confirm buttons and hands
 * ImportSupplierPlanAsync to the new activity. That method copies the supplier fields into the
 * plan, checks the chosen styles and resolves or creates the target group. It then verifies every
 * chosen style in one pass and imports them in a second pass. Progress, plan saves and the final
 * summary reach the UI through Dispatcher posts, and the buttons are turned back on however the
 * method exits.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Starts the confirmed import as a new supplier activity, so it runs on after the dialog
        /// closes; the analyse and confirm buttons stay off until it ends.
        /// </summary>
        private void StartSupplierConfirm(SupplierImportPlan plan, string targetProduct, CloudGarmentClient client,
            TextBox supplier, TextBox prefix, ComboBox groupPicker, TextBox newGroup, TextBlock notice, TextBlock error,
            Button analyze, Button confirm, Action refresh, Action updateButtons)
        {
            // A running import is left alone rather than replaced; a finished one is disposed
            // before the new activity takes the field.
            if (supplierActivity?.Running == true) return;
            supplierActivity?.Dispose();
            var activity = supplierActivity = new SupplierImportActivity();
            // The buttons go off before Run so a second click cannot start another import; the
            // finally block in ImportSupplierPlanAsync turns them back on.
            analyze.IsEnabled = confirm.IsEnabled = false;
            error.Text = "";
            // The returned task is not awaited; ImportSupplierPlanAsync catches its own
            // cancellation and errors and reports them in the notice and error blocks.
            _ = activity.Run(() => ImportSupplierPlanAsync(client, plan, targetProduct, refresh, updateButtons, activity,
                owner.supplierImportLifetime.Token, supplier, prefix, groupPicker, newGroup, notice, error, analyze, confirm));
            updateButtons();
        }

        private async Task ImportSupplierPlanAsync(CloudGarmentClient client, SupplierImportPlan plan,
            string? targetProduct, Action refresh, Action updateButtons, SupplierImportActivity activity, CancellationToken sessionToken,
            TextBox supplier, TextBox prefix, ComboBox groupPicker, TextBox newGroup, TextBlock notice, TextBlock error,
            Button verifyButton, Button confirmButton)
        {
            // The work stops if either the window-wide import lifetime or this activity's own
            // cancellation fires; the linked source is disposed when the method returns.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(sessionToken, activity.Cancellation.Token);
            var token = linked.Token;
            try
            {
                plan.Supplier = supplier.Text?.Trim() ?? "";
                plan.Prefix = prefix.Text?.Trim() ?? "";
                ValidateName(plan.Supplier, 100);
                var chosen = plan.Styles.Where(s => s.Selected).ToArray();
                if (chosen.Length == 0) throw new InvalidOperationException("请至少勾选一张已分类的云端商品资料。");
                if (chosen.Any(s => s.Name.Trim().Length == 0)) throw new InvalidOperationException("请填写导入商品的款号或名称。");
                // Any review issue blocks the whole import; the message gives the total count and
                // names only the first issue.
                var reviewIssues = SupplierImportPlan.ReviewIssues(chosen);
                if (reviewIssues.Count > 0) throw new InvalidOperationException($"还有 {reviewIssues.Count} 张资料需要先核对：{reviewIssues[0].Style.StyleNo} · 第 {reviewIssues[0].ImageNumber} 张 · {reviewIssues[0].Message}");
                // A group is resolved only for a library import with no target product, and only
                // if the plan has no group yet; a group id already on the plan is reused.
                if (targetProduct == null && plan.GroupId.Length == 0)
                {
                    var selected = groupPicker.SelectedItem as ComboBoxItem;
                    if (selected?.Tag?.ToString() == "NEW")
                    {
                        ValidateName(newGroup.Text, 100);
                        // An existing group whose name equals the trimmed new name is reused
                        // instead of creating a duplicate; only a match that is a JSON object
                        // counts.
                        var createdGroup = groups.FirstOrDefault(g => S(g, "name") == (newGroup.Text ?? "").Trim()) is { ValueKind: JsonValueKind.Object } existing
                            ? existing
                            : await client.CreateGroupAsync(newGroup.Text!.Trim(), token);
                        token.ThrowIfCancellationRequested();
                        // After this await and each later one, the token is checked and
                        // CheckOwnership is called before the result is used.
                        CheckOwnership(null, null);
                        plan.GroupId = S(createdGroup, "group_id");
                    }
                    else plan.GroupId = selected?.Tag?.ToString() ?? "";
                }
                if (plan.GroupId.Length == 0) throw new InvalidOperationException("请选择导入分组。");
                // First pass: every chosen style is checked before the second pass imports
                // anything. Counters are 1-based, so with three styles the second reports 2 of 3.
                foreach (var style in chosen)
                {
                    await SupplierImportRunner.VerifySourcesAsync(
                        style, progress => Dispatcher.UIThread.Post(() => notice.Text = progress.Message), token,
                        Array.IndexOf(chosen, style) + 1, chosen.Length);
                    token.ThrowIfCancellationRequested();
                    CheckOwnership(null, null);
                    // A style with no product id but a stored legacy request is finished by
                    // replaying that request, not by creating a new product.
                    if (style.ProductId.Length == 0 && style.LegacyImportRequest is { } legacy)
                    {
                        // Every front hash named in the legacy request must match a local image
                        // hash, compared without regard to case; one missing hash stops the
                        // import.
                        var expectedFronts = legacy.GetProperty("front_hashes")
                            .EnumerateArray().Select(x => x.GetString() ?? "")
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                        if (expectedFronts.Any(x => !style.Images.Any(i => i.Sha256.Equals(x, StringComparison.OrdinalIgnoreCase))))
                            throw new InvalidOperationException("原导入的原图校验信息不完整，请保留草稿后核对。");
                        // Hashing runs on the thread pool; each image named by the request is
                        // hashed again and must still equal its recorded hash.
                        await Task.Run(() =>
                        {
                            foreach (var image in style.Images.Where(i => expectedFronts.Contains(i.Sha256)))
                            {
                                token.ThrowIfCancellationRequested();
                                if (!FileFingerprint.Sha256(image.Path).Equals(image.Sha256, StringComparison.OrdinalIgnoreCase))
                                    throw new InvalidOperationException("原导入商品图已变化，请恢复原图后核对；不会另建商品。");
                            }
                        }, token);

                        JsonElement result;
                        try
                        {
                            result = await client.SendAsync(HttpMethod.Post,
                                "supplier-import/merge-confirm", JsonContent.Create(legacy), token);
                        }
                        catch (HttpRequestException ex)
                        {
                            throw new InvalidOperationException("原导入确认结果尚未确认，请保留草稿后重试原请求；不会换身份或另建商品。", ex);
                        }
                        var garmentId = S(result, "garment_id");
                        if (garmentId.Length == 0)
                            throw new InvalidOperationException("原导入确认结果尚未返回，请保留草稿后重试原请求；不会另建商品。");
                        // The returned garment id turns the style into an EXISTING import. The
                        // plan is saved at once, so a later failure does not lose that id.
                        style.ProductId = garmentId;
                        style.ImportMode = "EXISTING";
                        style.Name = legacy.GetProperty("name").GetString() ?? style.Name;
                        PersistSupplierPlan(plan, targetProduct);
                        token.ThrowIfCancellationRequested(); CheckOwnership(null, null);
                    }
                    if (style.ProductId.Length > 0)
                    {
                        var detail = await client.GetAttributesAsync(style.ProductId, token);
                        token.ThrowIfCancellationRequested(); CheckOwnership(null, null);
                        // If the product's stored attributes conflict with the style, the user is
                        // asked; declining returns before the second pass, so no chosen style is
                        // uploaded.
                        var conflicts = SupplierImportRunner.AttributeConflicts(
                            detail.GetProperty("attributes"), style);
                        if (conflicts.Count > 0)
                        {
                            var keep = await owner.Confirm("保留已有商品资料",
                                string.Join("\n", conflicts) + "\n\n继续后保留已有资料，仅补充缺失内容。成分冲突需要先修改输入。是否继续？");
                            token.ThrowIfCancellationRequested(); CheckOwnership(null, null);
                            if (!keep)
                            {
                                notice.Text = "已取消，尚未上传新图片。请核对商品资料后继续。";
                                return;
                            }
                        }
                    }
                }
                // Second pass: a failure in one style is stored in its Error field and saved, and
                // the loop moves on; cancellation is rethrown to the outer handler.
                foreach (var style in chosen)
                {
                    try
                    {
                        await SupplierImportRunner.ImportWithProgressAsync(client, plan, style,
                            progress => Dispatcher.UIThread.Post(() => notice.Text = progress.Message),
                            () => Dispatcher.UIThread.Post(() => PersistSupplierPlan(plan, targetProduct)),
                            token, Array.IndexOf(chosen, style) + 1, chosen.Length);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        style.Error = ex.Message;
                        PersistSupplierPlan(plan, targetProduct);
                    }
                }
                // The summary counts Completed styles among the chosen ones; for example, three
                // chosen with one failed gives 2 done and 1 not done, plus an error hint.
                Dispatcher.UIThread.Post(() =>
                {
                    refresh();
                    updateButtons();
                    notice.Text = $"本次导入完成 {chosen.Count(s => s.Completed)} 款，未完成 {chosen.Count(s => !s.Completed)} 款。";
                    error.Text = chosen.Any(s => !s.Completed) ? "部分款式未完成，可修复后重新确认。" : "";
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation only sets the notice; the error text is left as it was.
                Dispatcher.UIThread.Post(() => { if (notice != null) notice.Text = "已取消，没有保存尚未进入商品资料的内容。"; });
            }
            catch (Exception ex)
            {
                Dispatcher.UIThread.Post(() => error.Text = ex.Message);
            }
            finally { Dispatcher.UIThread.Post(() => { if (verifyButton != null) verifyButton.IsEnabled = true; if (confirmButton != null) confirmButton.IsEnabled = true; }); }
        }
    }
}
