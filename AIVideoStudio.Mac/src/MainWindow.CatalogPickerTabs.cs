/*
 * Supports a catalog image picker controller with helpers that run async work, react to tab
 * toggles, product expand and collapse, and SKU focus. Failures from guarded work go to a status
 * label only while the controller is not stopped. Category, expansion and focused SKU state
 * changes are followed by refreshing the product and board views.
 */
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
        private async Task RunGuardedAsync(Func<Task> action)
        {
            // Cancellation ends silently; any other exception becomes status text.
            try { await action(); }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                if (!stopped) status.Text = "读取失败：" + e.Message;
            }
        }

        private async Task ForgetWhenDoneAsync(Task task)
        {
            // If the task throws, the removal below is skipped and the task stays in work.
            await task;
            work.Remove(task);
        }

        private void ToggleCategoryTab(ToggleButton tab, string label)
        {
            // A null check state counts as unchecked, so the label is removed.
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
            // Expansion events raised while products are being rebuilt are ignored.
            if (rebuildingProducts) return;
            // Add runs first, so gid is always recorded; loading happens for a new expansion, or
            // when materials are neither cached nor already requested.
            if (expandedProducts.Add(gid) || !materialCache.ContainsKey(gid) && !materialRequests.ContainsKey(gid))
                Run(() => LoadMaterials(product, selectionEpoch, default));
        }

        private void CollapseProduct(string gid)
        {
            if (!rebuildingProducts) expandedProducts.Remove(gid);
        }

        private static bool MatchesSku(JsonElement row, CatalogSkuSelection.Sku sku)
        {
            // Rows match by SKU key alone.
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
