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

        private enum MaterialResult { Success, Canceled, Timeout, Error }
    }

    private sealed partial record CatalogSnapshot(
        JsonElement[] Rows,
        CatalogPickerTarget Target,
        bool Single,
        int Capacity,
        string Scope,
        int Trimmed)
    {
    }
}
