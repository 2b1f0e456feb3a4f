/*
 * Drives a print-design composer dialog and its follow-up check of a saved submission. Composer
 * uploads up to six reference images, fetches a quote, analyzes the first reference once its fee
 * is confirmed, and submits one batch for one to three brands. Submission stores the exact request
 * body as a pending job before sending it, so VerifyDialog can later re-send that same body under
 * the same batch id and merge the returned job ids. Every await is followed by an IsOpen check, so
 * results that arrive after the dialog closes are dropped. The small helper classes hold the state
 * that individual button and checkbox handlers need.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

internal sealed partial class PrintCenterView : UserControl
{
    private sealed partial class Composer
    {
        /// <summary>
        /// The uploading flag blocks overlapping uploads, and nothing is uploaded once six
        /// references exist or analysis is running. An id that is already listed is ignored, so the
        /// list holds no duplicates.
        /// </summary>
        internal async Task Upload(string? suppliedPath = null)
        {
            if (uploading || analyzing || referenceIds.Count >= 6) return;
            uploading = true;
            try
            {
                var path = suppliedPath ?? await view.PickImage();
                // Picking a file is awaited, so the dialog may have closed in the meantime; a null
                // path means nothing was chosen.
                if (!IsOpen() || path is null) return;
                var upload = await view.client.UploadAsync(path, modal.Token); view.Check();
                if (!IsOpen()) return;
                var id = S(upload, "id"); if (id.Length == 0) throw new InvalidOperationException("上传响应缺少图片编号。");
                if (!referenceIds.Contains(id)) { referenceIds.Add(id); RenderRefs(); Config(); }
            }
            finally { uploading = false; }
        }
        internal Task PickAndUpload() => Upload();
        /// <summary>
        /// Only the first dropped path is uploaded; the other paths are ignored.
        /// </summary>
        internal Task UploadDropped(IReadOnlyList<string> paths) => Upload(paths[0]);
        internal bool CanEdit() => IsOpen() && !analyzing && !uploading;
        /// <summary>
        /// With no body the request is a GET, otherwise a POST. The modal's token ties the request
        /// to this dialog, so Close cancels it.
        /// </summary>
        internal async Task<JsonElement> Api(string path, object? body = null)
        {
            view.Check();
            var result = await view.client.SendAsync(path, body == null ? HttpMethod.Get : HttpMethod.Post, body, modal.Token);
            view.Check();
            return result;
        }
        internal async Task Quote()
        {
            // Both consent boxes are cleared on every quote, so the user must confirm again
            // against the new prices. The revision is captured so a quote can be matched to the
            // inputs it was requested for.
            if (uploading || analyzing) throw new InvalidOperationException("请等待上传或分析完成。"); var quoteVersion = revision; consent.IsChecked = analysisConsent.IsChecked = false;
            var q = await Api("quote"); if (!IsOpen() || quoteVersion != revision) return;
            // The -1 defaults make a missing price field fail this check, whereas a real price of
            // zero passes.
            if (D(q, "price_cent", -1) < 0 || D(q, "analysis_cent", -1) < 0 || S(q, "model").Length == 0) throw new InvalidOperationException("报价不完整，请刷新。");
            // quoteRevision is set only here, and Submit requires it to equal the current
            // revision. Example: price_cent 1500 with two brands shows 15.00 per image and 30.00
            // in total.
            quote = q; quoteRevision = quoteVersion; price.Text = $"参考分析 ¥{D(quote, "analysis_cent", 0) / 100:0.00}（单独收取） · 生成 {selectedBrands.Count} 张 × ¥{D(quote, "price_cent", 0) / 100:0.00} = ¥{selectedBrands.Count * D(quote, "price_cent", 0) / 100:0.00}"; analysisConsent.Content = $"确认参考图分析费用 ¥{D(quote, "analysis_cent", 0) / 100:0.00}（缓存命中不重复扣费）";
        }
        internal async Task Analyze()
        {
            if (analyzing || uploading) return;
            // Failed preconditions throw, while a busy state just returns. Analysis requires a
            // quote and a fresh consent tick.
            if (referenceIds.Count == 0 || quote.ValueKind != JsonValueKind.Object || analysisConsent.IsChecked != true) throw new InvalidOperationException("请上传参考图、获取报价并确认分析费用。");
            var refereeVersion = referenceRevision;
            var referenceId = referenceIds[0];
            // Consent is cleared before the call, so each paid analysis needs its own
            // confirmation. Only the first reference is sent.
            analyzing = true; analysisConsent.IsChecked = false;
            try
            {
                status.Text = "正在分析参考图…"; var r = await Api("analyze", new { ids = new[] { referenceId } }); if (!IsOpen() || refereeVersion != referenceRevision) return;
                // Submit rejects an empty analysisId, so this value gates submission.
                analysisId = S(r, "analysisId"); if (analysisId.Length == 0) throw new InvalidOperationException("分析结果缺少编号，请核对原分析。"); var a = F(r, "analysis");
                // Only a recommendation of "innovate" shows the innovate label; any other value
                // shows replicate.
                analysis.Text = "花型：" + S(F(a, "motif"), "description") + "\n风格：" + string.Join("、", A(a, "style").Select(x => x.ToString())) + "\n配色：" + string.Join(" ", A(a, "palette").Select(x => S(x, "hex"))) + "\n建议：" + (S(a, "mode_recommendation") == "innovate" ? "创新模式" : "复刻模式") + "\n可提取性：" + S(F(a, "extractability"), "level"); status.Text = Yes(r, "cached") ? "已复用分析缓存。" : "参考图分析完成。";
            }
            finally { analyzing = false; }
        }
        internal async Task Submit()
        {
            // A pending record from an earlier submission blocks new batches until it has been
            // checked.
            if (uploading || analyzing || view.ReadPending() is not null) throw new InvalidOperationException("请等待当前操作完成并核对原任务。");
            if (referenceIds.Count == 0 || analysisId.Length == 0 || selectedBrands.Count is < 1 or > 3 || string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(prompt.Text)) throw new InvalidOperationException("请填写名称和描述、分析参考图并选择 1 至 3 个品牌。");
            if (quoteRevision != revision || consent.IsChecked != true) throw new InvalidOperationException("请获取当前要求的报价并确认生成费用。");
            // A new batch id per submission; PendingLookup and VerifyDialog match on it.
            var batch = Guid.NewGuid().ToString();
            // Every brand gets the same deformation style and strength. Math.Max turns an
            // unselected index of -1 into the first entry.
            var body = JsonSerializer.Serialize(new
            {
                batch_id = batch,
                mode = mode.SelectedIndex == 0 ? "replicate" : "innovate",
                analysis_id = analysisId,
                reference_ids = referenceIds.ToArray(),
                requirements = prompt.Text.Trim(),
                name = name.Text.Trim(),
                model = S(quote, "model"),
                unit_price_cent = (int)D(quote, "price_cent", 0),
                resolution = "2048x2048",
                brands = selectedBrands.Select(b => new
                {
                    brand_id = b,
                    deformation_style = DeformationStyles[Math.Max(0, deform.SelectedIndex)],
                    deformation_strength = DeformationStrengths[Math.Max(0, strength.SelectedIndex)]
                }).ToArray(),
                structure = new { theme_structure = theme.Text, design_direction = direction.Text, print_craft = craft.Text }
            });
            var pending = new PendingPrintJob(batch, body, "jobs/batch", null, null);
            // The request is persisted before it is sent, so the exact body survives a lost
            // response.
            view.Persist(pending);
            try
            {
                // The body is sent from the saved string, so the request matches the stored one.
                var response = await Api(pending.Endpoint, JsonSerializer.Deserialize<JsonElement>(pending.Body));
                // Empty ids are dropped and duplicates removed; the record is rewritten only when
                // at least one id came back.
                var ids = A(response, "items").Select(j => S(j, "id")).Where(x => x.Length > 0).Distinct().ToArray();
                if (ids.Length > 0) view.Persist(pending with { JobIds = ids });
                view.notice.Text = "品牌版本已提交，请查询原任务；原批次与报价已保存。";
            }
            catch { view.notice.Text = "提交结果尚未确认，原批次号和请求已保存，请核对原提交。"; throw; }
        }
        /// <summary>
        /// Clearing open and cancelling the token makes IsOpen false, so in-flight continuations
        /// stop.
        /// </summary>
        internal void Close() { open = false; modal.Cancel(); }
    }

    /// <summary>
    /// Pairs an action with its composer; Start hands the action to composer.Run.
    /// </summary>
    private sealed class GuardedAction
    {
        public Func<Task> action = null!;
        public Composer composer = null!;

        internal Task Start() => composer.Run(action);
    }

    private sealed class ReferenceRemoval
    {
        public string id = "";
        public Composer composer = null!;

        internal Task Remove()
        {
            // References cannot be removed while analysis is running.
            if (composer.analyzing) return Task.CompletedTask;
            composer.referenceIds.Remove(id);
            composer.RenderRefs();
            composer.Config();
            return Task.CompletedTask;
        }
    }

    private sealed class BrandToggle
    {
        public CheckBox check = null!;
        public string id = "";
        public Composer composer = null!;

        internal void OnToggled(object? sender, RoutedEventArgs e)
        {
            if (check.IsChecked == true)
            {
                // At three brands a new one is refused and its checkbox is unticked again, which
                // runs this handler once more through the else branch.
                if (composer.selectedBrands.Count >= 3 && !composer.selectedBrands.Contains(id))
                {
                    check.IsChecked = false;
                    composer.status.Text = "最多选择 3 个品牌。";
                    return;
                }
                composer.selectedBrands.Add(id);
            }
            else composer.selectedBrands.Remove(id);
            composer.BrandsChanged();
        }
    }

    private sealed class PendingLookup
    {
        public PrintCenterView view = null!;
        public PendingPrintJob original = null!;

        /// <summary>
        /// A job matches if its batch_id equals the original, either at the top level or inside its
        /// request object.
        /// </summary>
        internal bool Matches(JsonElement j) => S(j, "batch_id") == original.Id || S(F(j, "request"), "batch_id") == original.Id;
    }

    private sealed partial class VerifyDialog
    {
        public bool open;
        public CancellationTokenSource modal = null!;
        /// <summary>
        /// Collects the tasks started by WorkButton.
        /// </summary>
        public List<Task> work = null!;
        public StackPanel rows = null!;
        public int expected;
        public TextBlock note = null!;
        public PendingLookup scope = null!;

        /// <summary>
        /// Also requires the view's session to still equal Session.
        /// </summary>
        internal bool IsOpen() => open && !modal.IsCancellationRequested && scope.view.session == Session;

        /// <summary>
        /// Records each started task in work before awaiting it; IsOpen is passed to LocalAction
        /// alongside the action.
        /// </summary>
        internal Button WorkButton(string text, Func<Task> action) =>
            scope.view.LocalAction(text, async () =>
            {
                var task = action();
                work.Add(task);
                await task;
            }, IsOpen);

        internal async Task Verify()
        {
            await Reload();
            // Stops if the stored pending job has changed since this dialog was opened for it.
            if (!IsOpen() || scope.view.ReadPending()?.Id != scope.original.Id) return;
            if (!await scope.view.Confirm("核对原批次", "使用原批次号和原报价核对提交，不创建新批次。请先检查已找到的任务。")) return;
            if (!IsOpen()) return;
            // The pending record is read again after the confirmation, because it may have changed
            // while the prompt was shown.
            var pendingVersion = scope.view.ReadPending();
            if (pendingVersion?.Id != scope.original.Id) return;
            // Re-sends the original body and batch id rather than creating a new batch.
            var response = await Api(pendingVersion.Endpoint, JsonSerializer.Deserialize<JsonElement>(pendingVersion.Body));
            // Returned ids are merged with those already stored and de-duplicated before saving.
            var ids = A(response, "items").Select(j => S(j, "id")).Where(x => x.Length > 0).Concat(pendingVersion.JobIds ?? []).Distinct().ToArray();
            scope.view.Persist(pendingVersion with { JobIds = ids });
            await Reload();
        }

        internal void Close() { open = false; modal.Cancel(); }
    }
}
