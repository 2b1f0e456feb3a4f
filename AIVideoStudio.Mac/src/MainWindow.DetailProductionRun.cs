/*
 * Manages a batch of product folders for building product detail pages: it restores and saves the
 * product list, reads each folder's files into inputs and stored facts, analyzes and generates
 * through the analysis service, and handles pending billing records. Every long-running action
 * goes through Owned, which allows only one operation at a time. Owned hands each action the
 * current epoch and a cancellation token, and the action passes both to Check between its awaited
 * steps. If the epoch moves while an operation runs, Owned reloads the saved session when that
 * operation ends. Product rows keep their own work directory holding the input copy, the
 * supplemental files and facts.json.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System.Diagnostics;
using System.Text.Json;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class DetailProductionView
    {
        private async Task Restore()
        {
            DetailBrandSettingsSync.SyncAsync();
            // The saved session is only used when it belongs to the current account scope, so
            // products from another login are never shown.
            var saved = DetailProductionSessionStore.Load(SessionPath);
            if (saved is null || saved.AccountScope != scope) return;
            await Owned(async (version, token) =>
            {
                foreach (var item in saved.Products)
                {
                    Check(version, token);
                    // Folders that have vanished since the session was saved are skipped, not
                    // reported.
                    if (!Directory.Exists(item.Folder)) continue;
                    var row = NewProduct(item.Folder, DetailProductionWorkspace.ForFolder(AppPaths.RootDirectory, scope, item.Folder));
                    row.TemplateId = item.TemplateId;
                    // Restore runs inside Owned, so operation is set here and the IsCheckedChanged
                    // handler from NewProduct does not rewrite the session while checked states
                    // are being restored.
                    row.Selected.IsChecked = item.Selected;
                    products.Add(row);
                    await Read(row, version, token);
                }
                // Restoring only rereads local files, and the status tells the user that nothing
                // was sent for analysis.
                status.Text = "已恢复商品列表与匹配的本机资料，没有自动提交分析。";
                Render();
            });
        }

        private async Task Owned(Func<long, CancellationToken, Task> work)
        {
            // A second request while an operation is running, or after disposal, is dropped
            // silently rather than queued.
            if (operation is not null || disposed) return;
            var running = new CancellationTokenSource();
            try
            {
                operation = running;
                // The epoch is captured before the work starts, so results and errors from an
                // older epoch can be recognised and kept out of the status text.
                var version = epoch;
                busyChanged();
                try { await work(version, running.Token); }
                catch (OperationCanceledException) { if (!disposed && version == epoch) status.Text = "已停止，已完成的资料和成品已保留。"; }
                catch (Exception error) { if (!disposed && version == epoch) status.Text = "未能完成：" + error.Message; }
                finally
                {
                    // The operation is cleared only if it is still this one, and it is cleared
                    // before the restore below, because Restore's own Owned call would otherwise
                    // be rejected as busy.
                    if (ReferenceEquals(operation, running)) operation = null;
                    busyChanged();
                    // When the epoch changed during the run and the view is still attached to a
                    // window, the saved session is reloaded so the list matches the new state.
                    if (!disposed && version != epoch && Root.GetVisualRoot() is not null) { restored = true; Restore(); }
                }
            }
            finally { running?.Dispose(); }
        }
        private async Task AddFolders()
        {
            var version = epoch;
            IReadOnlyList<string> folders;
            // A picker hook on the owner takes precedence, and the platform storage picker is used
            // only when none is set. Picked items without a local path are dropped.
            if (owner.DetailFolderPicker is not null) folders = await owner.DetailFolderPicker();
            else
            {
                var picked = await owner.StorageProvider.OpenFolderPickerAsync(new() { Title = "选择商品文件夹", AllowMultiple = true });
                folders = picked.Select(x => x.TryGetLocalPath()).OfType<string>().ToArray();
            }
            if (version != epoch || disposed) return;
            await Owned(async (ticket, token) =>
            {
                foreach (var folder in folders)
                {
                    Check(ticket, token);
                    // Duplicates are detected by full path, so picking the same folder twice, or
                    // through a relative path, adds it only once.
                    if (products.Any(x => x.Folder == Path.GetFullPath(folder))) continue;
                    // The 200-product cap throws inside Owned, so the message appears in the
                    // status. Rows added before the limit was reached stay in the list.
                    if (products.Count >= 200) throw new InvalidOperationException("最多添加 200 款商品。");
                    var row = NewProduct(Path.GetFullPath(folder), DetailProductionWorkspace.ForFolder(AppPaths.RootDirectory, scope, folder));
                    row.TemplateId = SelectedTemplate;
                    products.Add(row);
                    Render();
                    await Read(row, ticket, token);
                    // The session is saved after every folder, so a cancel or failure part-way
                    // still keeps the products that were already read.
                    SaveSession();
                    Render();
                }
            });
        }

        /// <summary>
        /// Rereads one product: first the main folder, then, if the work directory's supplemental
        /// folder has any files, those files merged into the same input. It then loads the stored
        /// facts against the new input.
        /// </summary>
        private async Task Read(Product row, long version, CancellationToken token)
        {
            status.Text = "正在读取 " + Path.GetFileName(row.Folder) + "…";
            row.Input = await reader.ReadAsync(row.Folder, Path.Combine(row.Work, "input"), token, row.Input); Check(version, token);
            var supplemental = Path.Combine(row.Work, "supplemental");
            if (Directory.Exists(supplemental) && Directory.EnumerateFiles(supplemental).Any())
            {
                var extra = await reader.ReadAsync(supplemental, Path.Combine(row.Work, "supplemental-input"), token);
                Check(version, token);
                row.Input = DetailProductionInputCombiner.Combine(row.Input, extra);
            }
            row.Facts = await DetailProductionFactsStore.ReadAsync(Path.Combine(row.Work, "facts.json"), row.Input, token); Check(version, token);
            // A complete input shows image and document counts, for example "3 张图片 · 1 份文档". An
            // incomplete input shows its problems joined with "；".
            row.Message = row.Input.IsComplete ? $"{row.Input.Images.Count} 张图片 · {row.Input.Documents.Count} 份文档" : string.Join("；", row.Input.Problems);
            status.Text = row.Message;
        }
        private DetailProductionAnalysisService Service()
        {
            // A factory hook on the owner replaces the real service. Otherwise the settings lambda
            // applies MainWindow.ModelBaseUrl as CloudBaseUrl on the settings returned by
            // CloneCurrentSettings each time it is invoked.
            return owner.DetailAnalysisFactory?.Invoke(Data)
                ?? new DetailProductionAnalysisService(App.Services.HttpClient, () => { var settings = App.Services.CloneCurrentSettings(); settings.CloudBaseUrl = MainWindow.ModelBaseUrl; return settings; }, Data, log: App.Services.Logger.Write);
        }

        private async Task Run(bool analyzeOnly, Product? product = null)
        {
            await Owned(async (version, token) =>
            {
                if (scope == "local") throw new InvalidOperationException("请先登录原账号，再识别详情资料。");
                // Runs either one product from its row button or every checked product.
                var service = Service(); var targets = product is null ? products.Where(x => x.Selected.IsChecked == true).ToArray() : [product];
                foreach (var row in targets)
                {
                    Check(version, token); row.RunId++;
                    row.Input = await reader.ReadAsync(row.Folder, Path.Combine(row.Work, "input"), token, row.Input);
                    var supplemental = Path.Combine(row.Work, "supplemental");
                    // OutputDirectory is cleared on every pass, so the row hides its output
                    // buttons until this run produces a new validated output.
                    if (Directory.Exists(supplemental) && Directory.EnumerateFiles(supplemental).Any()) row.Input = DetailProductionInputCombiner.Combine(row.Input, await reader.ReadAsync(supplemental, Path.Combine(row.Work, "supplemental-input"), token)); row.OutputDirectory = null;
                    var template = ResolveTemplate(row.TemplateId); if (analyzeOnly) template = DetailProductionTemplateCatalog.Analyzer;
                    // Analysis runs when there is no template, no facts, or a stored fingerprint
                    // that differs from the current input. With facts null the lifted expression
                    // becomes null, and null != false is true. With equal fingerprints it becomes
                    // false, so the facts are reused.
                    if (template is null || !row.Facts?.Fingerprint.Equals(DetailProductionAnalysisService.FingerprintFor(row.Input, Path.Combine(row.Work, "facts.json")), StringComparison.Ordinal) != false)
                        row.Facts = await service.AnalyzeAsync(scope, row.Input, Path.Combine(row.Work, "facts.json"), Guid.NewGuid().ToString("N"), token);
                    // Image roles are pruned to those still supported by evidence in the current
                    // input, and then saved back to facts.json.
                    if (row.Facts is not null) { row.Facts = row.Facts.WithImageRoles(row.Input.WithoutUnusedRoleEvidence(row.Facts.ImageRoles)); await DetailProductionFactsStore.SaveAsync(Path.Combine(row.Work, "facts.json"), row.Input, row.Facts, token); }
                    if (template is null) { row.Message = analyzeOnly ? "资料已识别，请确认材料和图片内容表"
                            : row.Facts is null ? "请开启「自动识别」或为每张细节图选择角色" : "已识别资料，模板将在服务端映射与校核"; Render(); continue; }
                    if (template.Availability == DetailProductionTemplateAvailability.ComingSoon) { row.Message = "该模板暂未开放"; Render(); continue; }
                    // These throws abort the whole batch, so later selected rows are not processed
                    // in that run.
                    if (row.Facts is null) throw new InvalidOperationException("请先生成图片角色、材料和基础资料表。");
                    if (!row.Facts.ProcessingConsent) throw new InvalidOperationException("请先确认资料后进行生产。");
                    // Analyze-only runs stop here, after the facts and consent checks but before
                    // any generation.
                    if (analyzeOnly) continue;
                status.Text = row.Message = "正在生成并强制校核…";
                var request = DetailProductionRequestBuilder.Create(template, row.Input, row.Facts); request.SessionKey = Guid.NewGuid().ToString("N");
                // The output folder is named from the source folder name with invalid characters
                // replaced, plus the first 10 characters of the work directory name.
                var output = Path.Combine(App.Services.ResolveOutputDirectory(), "详情制作", SafeName(Path.GetFileName(row.Folder)) + "-" + Path.GetFileName(row.Work)[..10]);
                var run = await service.GenerateAsync(scope, request, output, token); Check(version, token);
                // Validation progress is written into the row message as "step/total message".
                var validation = await service.ValidateAsync(scope, output, new Progress<DetailProductionProgress>(p => row.Message = $"{p.CurrentStep}/{p.TotalSteps} {p.Message}"), token); Check(version, token);
                row.OutputDirectory = output; row.Message = validation.IsValid ? $"已校核：{validation.Width}×{validation.TotalHeight} · {validation.SliceCount} 切片" : validation.Issues.FirstOrDefault()?.Message ?? "校核未通过"; Render();
                }
            });
        }
        /// <summary>
        /// Uses the same path rule as Run when the row has no recorded output directory.
        /// </summary>
        private string OutputRoot(Product row) => row.OutputDirectory ?? Path.Combine(App.Services.ResolveOutputDirectory(), "详情制作", SafeName(Path.GetFileName(row.Folder)) + "-" + Path.GetFileName(row.Work).Substring(0, 10));
        /// <summary>
        /// Each character that is invalid in a file name becomes '-'. On macOS, "a/b" becomes
        /// "a-b".
        /// </summary>
        private static string SafeName(string value) => new string(value.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch).ToArray());
        private Task SaveFacts(Product row, CancellationToken token) => DetailProductionFactsStore.SaveAsync(Path.Combine(row.Work, "facts.json"), row.Input, row.Facts, token);
        private async Task TrimOverLimit() => await Owned(async (version, token) =>
        {
            // Selects checked rows with a resolvable, non-blank template and facts that hold more
            // than 4 detail-type roles or more than 4 "look" roles. For example, 6 roles of
            // "fabric" or "zipper" qualify.
            var rows = products.Where(d => d.Selected.IsChecked == true && d.TemplateId != "blank-detail-v1" && ResolveTemplate(d.TemplateId) is not null && d.Facts is not null && (d.Facts.ImageRoles.Count(role => IsDetailRole(role.Role)) > 4 || d.Facts.ImageRoles.Count(role => role.Role == "look") > 4)).ToArray();
            if (rows.Length == 0) { status.Text = "选中的商品里没有细节图或搭配图超限。"; return; }
            var trimmed = 0; var demoted = 0;
            foreach (var row in rows)
            {
                Check(version, token);
                // Trims the roles to at most 4 and demotes the surplus images. The new facts are
                // saved without any new analysis.
                var result = DetailProductionAutomaticRecipeBuilder.AutoTrimImageRoles(row.Facts, 4);
                row.Facts = result.Facts; await SaveFacts(row, token);
                row.Message = $"已自动整理图片角色（改为其他资料 {result.Demoted.Count} 张）";
                trimmed++; demoted += result.Demoted.Count;
            }
            status.Text = $"批量处理超限完成：{trimmed} 款，{demoted} 张改为其他资料；未重新分析。"; Render();
        });

        private async Task ExportBlank() => await Owned(async (version, token) =>
        {
            // The blank export runs on a worker thread with the same token, so it can be
            // cancelled.
            var result = await Task.Run(() => DetailProductionBlankExporter.Export(Blank, App.Services.ResolveOutputDirectory(), token), token);
            Check(version, token); status.Text = "空白详情已导出（免费）：" + result.OutputDirectory;
        });
        private async Task Supplemental(Product row)
        {
            var ticket = epoch;
            IReadOnlyList<string> paths;
            if (owner.DetailSupplementPicker is not null) paths = await owner.DetailSupplementPicker();
            else
            {
                var picked = await owner.StorageProvider.OpenFilePickerAsync(new() { Title = "补充图片或商品文档", AllowMultiple = true });
                paths = picked.Select(x => x.TryGetLocalPath()).OfType<string>().ToArray();
            }
            // The import is abandoned if nothing was picked, the epoch changed, the view was
            // disposed, or the row was removed while the picker was open.
            if (paths.Count == 0 || ticket != epoch || disposed || !products.Contains(row)) return;
            await Owned(async (version, token) =>
            {
                await DetailProductionSupplementalStore.ImportAsync(paths, Path.Combine(row.Work, "supplemental"), token);
                Check(version, token); await Read(row, version, token);
                // New supplemental material can contradict values the user confirmed, so those
                // values are kept but flagged for review.
                if (row.Facts is not null) row.Facts = DetailProductionAnalysisMerger.MarkUserEditsForReview(row.Facts);
                if (row.Facts is not null) await SaveFacts(row, token);
                row.Message = "资料已更新，请重新识别；手动确认值已保留并标记待复核。"; Render();
            });
        }

        private Control BuildProductContent(Product row)
        {
            // The row's checkbox is reused across renders, so it is removed from its old panel
            // first, because an Avalonia control can have only one parent.
            var title = Path.GetFileName(row.Folder); row.Selected.Content = title; if (row.Selected.Parent is Panel panel) panel.Children.Remove(row.Selected);
            var label = row.TemplateId == "blank-detail-v1" ? "空白详情" : ResolveTemplate(row.TemplateId)?.Name ?? "未知模板";
            var column = Column(row.Selected, Text(label, 12, "#B9A9F5"), Text(row.Message, 13));
            if (row.Input is not null) column.Children.Add(new Expander { Header = $"原始资料 · {row.Input.Files.Count} 个文件", Content = Column(row.Input.Files.Select(x => Text(x.RelativePath + " · " + x.State, 12, "#ADB4C7")).ToArray()) });
            var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
            // Each button gets an automation name from the row's current index in the list.
            if (row.TemplateId != "blank-detail-v1") actions.Children.Add(B(row.Facts is null ? "识别资料" : "重新识别", $"DetailReanalyze-{products.IndexOf(row)}", () => Run(true, row)));
            actions.Children.Add(B("补充资料", $"DetailSupplement-{products.IndexOf(row)}", async () => await Supplemental(row)));
            actions.Children.Add(B("生成主图", $"DetailMainImages-{products.IndexOf(row)}", async () => await MainImages(row)));
            var output = row.OutputDirectory;
            // The preview collects every .png, .jpg or .jpeg under the output, sorts the paths
            // ordinally, and opens the first one with the whole list.
            if (output is not null) { actions.Children.Add(B("打开成品文件夹", $"DetailOpenOutput-{products.IndexOf(row)}", async () => Process.Start(new ProcessStartInfo(output) { UseShellExecute = true }))); actions.Children.Add(B("预览切片", $"DetailPreviewOutput-{products.IndexOf(row)}", () => { var slices = Directory.EnumerateFiles(output, "*", SearchOption.AllDirectories).Where(path => Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg").Order(StringComparer.Ordinal).ToArray(); if (slices.Length > 0) owner.OpenImagePreview(slices[0], slices); return Task.CompletedTask; })); }
            // Removing a row bumps RunId. If the row had unread or failed files or a missing
            // folder, Restore is called after the session is saved.
            actions.Children.Add(B("移除", $"DetailRemove-{products.IndexOf(row)}", async () => await Owned(async (version, _) => { row.RunId++; var recovering = row.Input is null || row.Input.Files.Any(f => f.State == DetailProductionFileStates.Failed || !f.WasRead) || !Directory.Exists(row.Folder); products.Remove(row); SaveSession(); Render(); if (recovering) Restore(); })));
            column.Children.Add(actions);
            if (row.Facts is not null) column.Children.Add(FactsEditor(row));
            return column;
        }
        private Product NewProduct(string folder, string work)
        {
            // OwnerEpoch ties the row to the epoch it was created in. The handler below saves the
            // session only when the view is idle, the epoch and scope still match, the row is
            // still listed and its checkbox is shown in the owner window.
            var row = new Product(folder, work) { OwnerEpoch = epoch };
            row.Selected.IsCheckedChanged += (_, _) => { if (operation is null && !disposed && row.OwnerEpoch == epoch && scope == Scope() && products.Contains(row) && row.Selected.GetVisualRoot() == owner) SaveSession(); };
            return row;
        }
        /// <summary>
        /// Matching ignores case and surrounding spaces, so " Fabric " counts as a detail role.
        /// </summary>
        private static bool IsDetailRole(string role) { var value = role.Trim().ToLowerInvariant(); return value is "detail" or "fabric" or "hood" or "zipper" or "edge"; }
        private void RefreshPending()
        {
            // The button is hidden first, so it stays hidden on early return or when the pending
            // list cannot be read.
            resumePending.IsVisible = false;
            if (disposed || scope == "local" || scope != Scope()) return;
            try
            {
                var pending = Service().ListPendingSettlement(scope); resumePending.IsVisible = pending.Count > 0; resumePending.IsEnabled = operation is null;
                // The label follows a priority: authorization states first, then authorized or
                // saved-result states, then a generic label.
                resumePending.Content = pending.Any(x => x.Status is "AUTHORIZING" or "AUTHORIZATION_UNKNOWN") ? "核对计费记录"
                    : pending.Any(x => x.Status is "AUTHORIZED" or "RESPONSE_SAVED" or "SETTLED_NO_RESULT") ? "查看待处理记录" : "处理待结算记录";
            }
            catch (Exception error) { App.Services.Logger.Write("详情待处理记录读取失败：" + error.Message); }
        }
        private async Task ResumePending()
        {
            await Owned(async (version, token) =>
            {
                if (scope == "local") throw new InvalidOperationException("请先登录原账号，再处理计费记录。");
                var service = Service(); var account = scope; var messages = new List<string>();
                // Each pending journal entry is handled in order by status. Statuses without a
                // resume action are only listed with their error text.
                foreach (var entry in service.ListPendingSettlement(account))
                {
                    Check(version, token);
                    switch (entry.Status)
                    {
                        case "SETTLEMENT_PENDING": await service.ResumeSettlementAsync(account, entry.JournalId, token); messages.Add(entry.JournalId + " · 已续结算"); break;
                        case "VOID_PENDING": await service.ResumeVoidAsync(account, entry.JournalId, token); messages.Add(entry.JournalId + " · 已续作废"); break;
                        case "AUTHORIZING": case "AUTHORIZATION_UNKNOWN": var result = await service.ReconcileUnknownAsync(account, entry.JournalId, token); messages.Add(entry.JournalId + " · " + result.Message); break;
                        default: messages.Add(entry.JournalId + " · " + entry.Status + " · " + entry.Error); break;
                    }
                    Check(version, token);
                }
                status.Text = messages.Count == 0 ? "没有待处理的计费记录。" : string.Join("\n", messages);
            });
        }
    }
}
