/*
 * Handles the product create/edit form: a group choice whose NEW option reveals a name box, an
 * initial image list, and Save. Save validates the input, creates the group if needed, and updates
 * or creates the product. It then uploads each picked file as a product source image, collecting
 * per-file errors in failures instead of stopping.
 */
using Avalonia.Controls;
using Avalonia.Media;
using System.Text.Json;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class GarmentLibraryView
    {
        internal sealed partial class wn
        {
            internal bool IsCurrentGroup(ComboBoxItem x)
                => x.Tag?.ToString() == (existing.HasValue
                    ? S(existing.Value, "group_id")
                    : (hvt.group.SelectedItem as ComboBoxItem)?.Tag?.ToString());

            internal void UpdateNewGroupVisibility()
                => newGroup.IsVisible = (gp.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "NEW";

            internal void OnGroupSelectionChanged(object s, SelectionChangedEventArgs e) => UpdateNewGroupVisibility();

            internal async Task Append(IReadOnlyList<string>? supplied = null)
            {
                var picked = await hvt.PickImages(supplied);
                // Skips paths already listed, so picking the same file twice keeps a single entry.
                foreach (var p in picked) if (!files.Contains(p)) files.Add(p);
                hvt.CheckOwnership(null, null);
                hvt.RenderPicked(files, initial, "GarmentInitialRemove-");
            }

            internal Task Add() => Append();
            internal Task AddPicked(IReadOnlyList<string> paths) => Append(paths);
            internal Task AddDropped(IReadOnlyList<string> paths) => Append(paths);

            internal async Task Save()
            {
                hvt.CheckOwnership(expected, version);
                ValidateName(name.Text, 200);
                var sel = gp.SelectedItem as ComboBoxItem;
                var groupChoice = sel?.Tag?.ToString() ?? "";
                // An empty or missing tag means no group has been chosen.
                if (groupChoice.Length == 0) throw new InvalidOperationException("请选择商品分组。");
                if (groupChoice == "NEW")
                {
                    ValidateName(newGroup.Text, 100);
                    var created = await hvt.client.CreateGroupAsync(newGroup.Text!.Trim(), hvt.lifetime.Token);
                    hvt.CheckOwnership(expected, version);
                    groupChoice = S(created, "group_id");
                    // Added to the view's groups so later reads include the new group.
                    hvt.groups.Add(created);
                }
                JsonElement result;
                if (existing.HasValue)
                    result = await hvt.client.UpdateProductAsync(S(existing.Value, "garment_id"), name.Text!.Trim(), scopes[scope.SelectedIndex], groupChoice, hvt.lifetime.Token);
                else
                    result = await hvt.client.CreateAsync(name.Text!.Trim(), Guid.NewGuid().ToString(), scopes[scope.SelectedIndex], groupChoice, hvt.lifetime.Token);
                // Set before the ownership check so the result is kept even if that check then
                // throws.
                saved = result;
                hvt.CheckOwnership(expected, version);
                foreach (var f in files)
                {
                    try
                    {
                        await hvt.Upload(S(saved, "garment_id"), f, "PRODUCT_SOURCE");
                        hvt.CheckOwnership(expected, version);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception e) { failures.Add(Path.GetFileName(f) + "：" + e.Message); }
                }
            }

            /// <summary>
            /// Matches by garment_id against the last saved product.
            /// </summary>
            internal bool IsSaved(JsonElement x) => S(x, "garment_id") == S(saved, "garment_id");
        }
    }
}
