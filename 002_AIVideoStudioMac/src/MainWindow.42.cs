using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;
public sealed partial class MainWindow : Window
{
    private sealed partial class CatalogImagePickerController : IAsyncDisposable
    {
        private sealed partial class BulkAddSession
        {
            internal void UpdateSummary()
            {
                if (!eig()) return;
                var rows = eii();
                // Colours and tasks are both counted as distinct SKU keys, so three images across
                // two colours show 2 colours, 3 images, 2 tasks.
                summary.Text = $"将添加 {rows.Select(SkuKey).Distinct().Count()} 个颜色 · {rows.Count} 张{string.Join("、", bulkCategories)} · {rows.Select(SkuKey).Distinct().Count()} 个任务";
                add.IsEnabled = ready && rows.Count > 0;
            }

            internal void CheckAll()
            {
                foreach (var check in checks) check.IsChecked = true;
            }

            internal void UncheckAll()
            {
                foreach (var check in checks) check.IsChecked = false;
            }

            internal void OnPopupClosed(object? sender, EventArgs e)
            {
                // Guards against repeated close events; cancelling current also completes
                // WaitUntilClosedAsync.
                if (closed) return;
                closed = true;
                current.Cancel();
                // Clears the shared reference only if it still points at this popup, not at a
                // newer one.
                if (ReferenceEquals(eif.bulkPopup, popup)) eif.bulkPopup = null;
            }

            internal void OnAddClick(object? sender, RoutedEventArgs e)
            {
                if (!eig() || !ready) return;
                var rows = eii();
                if (rows.Count == 0) return;
                // Selection happens before the focus and category tabs are reset so the refreshed
                // views show the added images.
                CatalogSkuSelection.SelectCategory(eif.selectedBoards, rows, true);
                eif.focusedSku = SkuKey(rows[0]);
                eif.categories.Clear();
                eif.categories.UnionWith(bulkCategories);
                foreach (ToggleButton tab in eif.tabs)
                    tab.IsChecked = eif.categories.Contains(tab.Content?.ToString() ?? "");
                eif.SyncProducts();
                eif.ShowProducts();
                eif.ShowBoards(true);
                hint.Text = $"已添加 {rows.Count} 张{string.Join("、", eif.categories)}，可以继续选择其他类别；添加完后点击关闭。";
                UpdateSummary();
            }

            internal async Task WaitUntilClosedAsync()
            {
                // Continuations run asynchronously so code after the await does not run inline
                // inside the Cancel call.
                var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                using (current.Token.Register(() => completion.TrySetResult()))
                {
                    await completion.Task;
                }
            }

            internal void ToggleCategory(CheckBox check)
            {
                var category = check.Content?.ToString() ?? "";
                if (check.IsChecked.GetValueOrDefault()) bulkCategories.Add(category);
                else bulkCategories.Remove(category);
                UpdateSummary();
            }

            internal void ToggleSku(CheckBox check, CatalogSkuSelection.Sku sku)
            {
                if (check.IsChecked.GetValueOrDefault()) staged.Add(sku.Key);
                else staged.Remove(sku.Key);
                UpdateSummary();
            }
        }

        private async Task RunGuardedAsync(Func<Task> action)
        {
            try { await action(); }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // Errors after the picker has stopped are swallowed so no status is written to a
                // closed window.
                if (!stopped) status.Text = "读取失败：" + e.Message;
            }
        }

        private async Task ForgetWhenDoneAsync(Task task)
        {
            // Awaiting first keeps the task in work until it finishes, so shutdown can still wait
            // on it.
            await task;
            work.Remove(task);
        }

        private void ToggleCategoryTab(ToggleButton tab, string label)
        {
            if (tab.IsChecked.GetValueOrDefault()) categories.Add(label);
            else categories.Remove(label);
            ShowBoards(true);
        }

        private void RestoreProductsOffset(Vector previousOffset)
        {
            if (!stopped) productsScroll.Offset = previousOffset;
        }

        private void ExpandProduct(JsonElement product, string gid)
        {
            // Toggle events raised while the product list is rebuilt are ignored so expansion
            // state survives the rebuild.
            if (rebuildingProducts) return;
            // Re-expanding a product reloads it only when it has neither cached images nor a read
            // in flight; a first expansion always calls the loader, which returns early from the
            // cache.
            if (expandedProducts.Add(gid) || !materialCache.ContainsKey(gid) && !materialRequests.ContainsKey(gid))
                Run(() => LoadMaterials(product, selectionEpoch, default));
        }

        private void CollapseProduct(string gid)
        {
            if (!rebuildingProducts) expandedProducts.Remove(gid);
        }

        private static bool MatchesSku(JsonElement row, CatalogSkuSelection.Sku sku)
        {
            return SkuKey(row) == sku.Key;
        }

        private void FocusSku(CatalogSkuSelection.Sku sku)
        {
            focusedSku = sku.Key;
            ShowProducts();
            ShowBoards(true);
        }

        private async Task<MaterialResult> LoadMaterials(JsonElement product, int epoch, CancellationToken external)
        {
            var request = new hp { ege = this };
            Check();
            request.gid = T(product, "garment_id");
            if (materialCache.ContainsKey(request.gid))
            {
                ShowBoards(true);
                return MaterialResult.Success;
            }
            // A pending read for this garment is reused unless its token is already cancelled; a
            // cancelled one is replaced so a retry or bulk add starts a fresh 30-second read.
            if (!materialRequests.TryGetValue(request.gid, out request.operation) || request.operation.Cancellation.IsCancellationRequested)
            {
                request.operation = new MaterialRead
                {
                    Cancellation = CancellationTokenSource.CreateLinkedTokenSource(browsing.Token),
                    MainInterested = !external.CanBeCanceled
                };
                materialRequests[request.gid] = request.operation;
                request.operation.Cancellation.CancelAfter(TimeSpan.FromSeconds(30));
                request.operation.BulkCancellation = external.Register(request.egg);
                request.operation.Work = ReadMaterials(product, epoch, request.operation);
                work.Add(request.operation.Work);
                request.egi();
            }
            else if (!external.CanBeCanceled)
            {
                request.operation.MainInterested = true;
            }
            // Cancelling the external token ends only this caller's wait; the shared read keeps
            // running for other waiters unless its own token is cancelled.
            return await request.operation.Work.WaitAsync(external);
        }

        private async Task<MaterialResult> ReadMaterials(JsonElement product, int epoch, MaterialRead operation)
        {
            var scope = new MaterialReadScope
            {
                owner = this,
                epoch = epoch,
                operation = operation,
                gid = T(product, "garment_id")
            };
            // The read owns its token source and disposes it when done, which is why a cancelled
            // entry is never reused above.
            using var cancellation = scope.operation.Cancellation;
            UpdateTotals();
            var hasStyle = StyleId().Length > 0;
            var entered = false;
            try
            {
                // The wait takes the read's token, so a timeout or browse cancel while queued
                // skips the read; entered records whether Release is owed.
                await materialGate.WaitAsync(cancellation.Token);
                entered = true;
                Check();
                var records = client.ListPagesAsync("garments/" + Uri.EscapeDataString(scope.gid) + "/records", 100, null, cancellation.Token);
                var attributes = client.GetAttributesAsync(scope.gid, cancellation.Token);
                // Both requests run together and share one token, so either timing out cancels the
                // pair.
                await Task.WhenAll(records, attributes);
                Check();
                cancellation.Token.ThrowIfCancellationRequested();
                if (!edv(ref scope)) return MaterialResult.Canceled;
                materialCache[scope.gid] = CatalogSkuSelection.Prepare(product, await records, await attributes, hasStyle).ToList();
                ShowProducts();
                ShowBoards(true);
                status.Text = T(product, "name") + "：请选择颜色 SKU，再勾选需要的图片。";
                return MaterialResult.Success;
            }
            catch (OperationCanceledException)
            {
                // A timeout is reported only when the browse is still active and no bulk cancel
                // asked for it; otherwise the caller treats it as a plain cancellation.
                if (edv(ref scope) && !browsing.IsCancellationRequested && !scope.operation.BulkCanceled)
                {
                    status.Text = "图片读取超时，请点击重新读取。";
                    retry.IsVisible = true;
                    return MaterialResult.Timeout;
                }
                return MaterialResult.Canceled;
            }
            catch (Exception e)
            {
                if (edv(ref scope) && !browsing.IsCancellationRequested && !scope.operation.BulkCanceled)
                {
                    status.Text = "图片读取失败：" + e.Message;
                    retry.IsVisible = true;
                    return MaterialResult.Error;
                }
                return MaterialResult.Canceled;
            }
            finally
            {
                if (entered) materialGate.Release();
                // Only the operation still registered for this garment removes the entry, so a
                // newer read started after a cancel is not dropped by the old one finishing.
                if (materialRequests.TryGetValue(scope.gid, out var current) && ReferenceEquals(current, scope.operation))
                {
                    var stillCurrent = edv(ref scope);
                    materialRequests.Remove(scope.gid);
                    if (stillCurrent) UpdateTotals();
                }
                // Drops the external registration so the bulk token no longer holds this read.
                scope.operation.BulkCancellation.Dispose();
            }
        }

        private struct MaterialReadScope
        {
            public CatalogImagePickerController owner;
            public int epoch;
            public string gid;
            public MaterialRead operation;
        }

        private enum MaterialResult { Success, Canceled, Timeout, Error }
    }

    private sealed record CatalogSnapshot(
        JsonElement[] Rows,
        CatalogPickerTarget Target,
        bool Single,
        int Capacity,
        string Scope,
        int Trimmed)
    {
    }
}
