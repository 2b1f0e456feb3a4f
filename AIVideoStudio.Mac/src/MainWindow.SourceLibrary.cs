/*
 * Reads garment-source JSON records into strings, arrays, display types, labels and color lists,
 * and builds the source-library side panel around a set of shared controls. SourceLibraryPanel
 * re-parents those controls, wires filters, preview, cover, delete and upload actions, then calls
 * RenderSourceLibrary to fill them. Long-running preview work is tied to counters (detailRevision,
 * sourcePhotoVersion, selectedPhotoVersion) and to selectedSource, so clearing photos or changing
 * selection makes stale work cancel itself. ResetSourceLibrary and ClearSourcePhotos bring the
 * shared state back to an empty library before another garment is shown.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SkiaSharp;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Avalonia.Markup.Xaml.Styling;
using System.IO.Compression;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Anything other than an array gives an empty sequence, and ToArray makes the result a
        /// snapshot rather than a lazy enumeration over the document.
        /// </summary>
        static IEnumerable<JsonElement> ArrayValue(JsonElement value, string key)
        {
            var element = AttributeValue(value, key);
            return element.ValueKind == JsonValueKind.Array ? element.EnumerateArray().ToArray() : [];
        }
        /// <summary>
        /// Keeps only non-empty string items, so ["red", 3, "", "blue"] yields ["red", "blue"].
        /// </summary>
        static string[] StringArray(JsonElement value, string key) =>
            ArrayValue(value, key).Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!)
            .Where(x => x.Length > 0).ToArray();
        /// <summary>
        /// A missing or non-string value reads as null.
        /// </summary>
        static string? StringValue(JsonElement value, string key)
        {
            var element = AttributeValue(value, key);
            return element.ValueKind == JsonValueKind.String ? element.GetString() : null;
        }
        /// <summary>
        /// Rebuilt on every read by serializing a fresh object of the form {colors: [{name,
        /// source_ids}]}. Only color entries that are objects with a string name survive, and their
        /// source_ids pass through StringArray.
        /// </summary>
        JsonElement PresentationAttributes => JsonSerializer.SerializeToElement(new
        {
            colors = ArrayValue(basicAttributes, "colors").Where(x => x.ValueKind == JsonValueKind.Object && AttributeValue(x, "name").ValueKind == JsonValueKind.String)
                .Select(x => new { name = S(x, "name"), source_ids = StringArray(x, "source_ids") }).ToArray()
        });
        /// <summary>
        /// Null while basicAttributeReport holds no value. Otherwise keeps only material entries
        /// with a string source_id, each reduced to its id and its string types.
        /// </summary>
        JsonElement? PresentationReport => basicAttributeReport is JsonElement value
            ? JsonSerializer.SerializeToElement(new
            {
                materials = ArrayValue(value, "materials").Where(x => x.ValueKind == JsonValueKind.Object && AttributeValue(x, "source_id").ValueKind == JsonValueKind.String)
                    .Select(x => new { source_id = S(x, "source_id"), types = StringArray(x, "types") }).ToArray()
            })
            : null;
        string SourceView(JsonElement r) => GarmentMaterialPresentation.View(
            S(P(r), "source_view"), Id(r), PresentationReport);
        /// <summary>
        /// Stored MATERIAL_INFO records bypass the presentation helper and become
        /// LEGACY_MATERIAL_INFO, which SourceLabel turns into its fixed legacy label.
        /// </summary>
        string SourceDisplayType(JsonElement r) => S(P(r), "asset_type") == "MATERIAL_INFO"
            ? "LEGACY_MATERIAL_INFO"
            : GarmentMaterialPresentation.DisplayType(
                S(P(r), "asset_type"), Id(r), S(P(r), "source_view"),
                S(P(r), "source_material_type"), PresentationReport);

        static string SourceLabel(string type) => type == "LEGACY_MATERIAL_INFO"
            ? "历史面料资料 · 未归类（不用于生成）"
            : GarmentMaterialPresentation.Label(type);

        /// <summary>
        /// True only for an undeleted ASSET that is not prepared and has no parent_id and no
        /// source_ids. For example, a record whose parent_id is set counts as derived and is
        /// excluded.
        /// </summary>
        static bool OriginalSource(JsonElement r) => S(r, "kind") == "ASSET" && !Deleted(r) &&
            !Prepared(r) && S(r, "parent_id").Length == 0 && !ArrayValue(r, "source_ids").Any();
        /// <summary>
        /// A source_duplicate_of value counts only when it names an undeleted ASSET in records. A
        /// pointer to a deleted or absent record reads as not a duplicate.
        /// </summary>
        bool DisplayDuplicate(JsonElement r)
        {
            var preferred = S(P(r), "source_duplicate_of");
            return preferred is { Length: > 0 } && records.Any(x => Id(x) == preferred && S(x, "kind") == "ASSET" && !Deleted(x));
        }
        /// <summary>
        /// The single-argument form serves as a method group and judges the view through
        /// SourceView, which is report-aware. Passing false uses the raw stored source_view
        /// instead.
        /// </summary>
        bool PrimaryMaterial(JsonElement r) => PrimaryMaterial(r, true);
        bool PrimaryMaterial(JsonElement r, bool currentProduct) => OriginalSource(r) &&
            GarmentMaterialPresentation.IsPrimaryReference(S(P(r), "asset_type"), S(P(r), "reference_role"), S(P(r), "source_material_type"), currentProduct ? SourceView(r) : S(P(r), "source_view"), S(P(r), "source_duplicate_of"));
        /// <summary>
        /// Attribute color names come first, followed by the record's own source_color_names, with
        /// blanks dropped and repeats removed. For example, attribute "Black" plus record ["Black",
        /// "White"] gives ["Black", "White"].
        /// </summary>
        string[] SourceColors(string id) => ArrayValue(PresentationAttributes, "colors")
            .Where(c => StringArray(c, "source_ids").Contains(id)).Select(c => S(c, "name"))
            .Concat(records.Where(r => Id(r) == id).SelectMany(r => StringArray(P(r), "source_color_names")))
            .Where(x => x.Length > 0).Distinct().ToArray();
        /// <summary>
        /// Every id passed in comes from sourceLibraryRecords, so the First lookup in the view
        /// callback always finds its record.
        /// </summary>
        HashSet<string> SourceColorCovers() => [.. GarmentMaterialPresentation.ColorCovers(
            PresentationAttributes,
            sourceLibraryRecords.Where(PrimaryMaterial).Select(Id),
            id => SourceView(sourceLibraryRecords.First(r => Id(r) == id)))];
        /// <summary>
        /// Produces, for example, "label · Black / White", or the label alone when no colors are
        /// found.
        /// </summary>
        string SourceDescription(JsonElement r)
        {
            var type = SourceLabel(SourceDisplayType(r));
            var colors = SourceColors(Id(r));
            return type + (colors.Length > 0 ? " · " + string.Join(" / ", colors) : "");
        }
        /// <summary>
        /// Bumping both counters makes a running PreviewSource check throw
        /// OperationCanceledException. The replacement token source stays linked to lifetime, so
        /// later reads still stop when the window's lifetime ends.
        /// </summary>
        void ClearSourcePhotos()
        {
            sourcePhotoVersion++;
            selectedPhotoVersion++;
            sourcePhotoReads.Cancel();
            sourcePhotoReads.Dispose();
            sourcePhotoReads = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // Each Image is detached before its bitmap is disposed, so no visible control is left
            // holding a disposed bitmap.
            foreach (var (image, bitmap) in sourcePhotos)
            {
                image.Source = null;
                bitmap.Dispose();
            }
            sourcePhotos.Clear();
        }
        /// <summary>
        /// Photos are cleared before selection and records, and the visible limit returns to the
        /// same first page of 12 that a filter change uses.
        /// </summary>
        void ResetSourceLibrary()
        {
            ClearSourcePhotos();
            sourceLibraryGarment = null;
            productColorName = selectedSource = explicitPrimarySource = null;
            sourceVisibleLimit = 12;
            sourceLibraryRecords.Clear();
        }
        Control SourceLibraryPanel(string id, bool archived)
        {
            // Captured when the panel is built; SourceOwned and OnSetSourceCover compare against
            // it, so actions from a superseded panel are rejected.
            var panelVersion = detailRevision;
            // The panel's actions check, when they run, that this panel still owns the detail.
            Func<Task> SourceOwned(Func<Task> work) => Owned(id, panelVersion, work);
            // Opens the selected source's original, as a double-tap, Enter or Space asks.
            async void OpenDetail(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await owner.Safe(SourceOwned(() => PreviewSelectedSource(id)));
            // The shared controls may still sit in an earlier panel, and an Avalonia control can
            // have only one parent, so they are detached before being added to the new column.
            foreach (var control in new Control[] { sourceTypeFilter, sourceColorFilter, sourceCount, sourceImage, sourceDescription, sourceTiles }) Detach(control);
            var title = new Grid { ColumnDefinitions = new("*,Auto") };
            var heading = Text("商品资料", 18, "#F2F3F5");
            heading.FontWeight = FontWeight.SemiBold;
            title.Children.Add(heading);
            var collapse = Action("GarmentSourceCollapse", "收起", SourceOwned(Refresh));
            collapse.Padding = new(6, 2); collapse.FontSize = 12;
            Grid.SetColumn(collapse, 1); title.Children.Add(collapse);
            // At most two distinct non-empty compatibility texts from the latest style batch are
            // shown.
            var latestBatch = CloudGarmentClient.LatestStyleBatch(records);
            var styleAttributes = latestBatch
                .Select(x => S(P(x), "garment_compatibility"))
                .Where(x => x.Length > 0).Distinct().Take(2).ToArray();
            var productScope = Scope(product);
            // AUTO is replaced only when the latest batch agrees on exactly one recognised scope.
            // For example, UPPER and LOWER together leave AUTO unchanged.
            if (productScope == "AUTO")
            {
                var scopes = latestBatch.Select(x => S(P(x), "target_scope"))
                    .Where(x => x is "UPPER" or "LOWER" or "FULL_BODY" or "SET").Distinct().ToArray();
                if (scopes.Length == 1) productScope = scopes[0];
            }
            sourceCount.Name ??= "GarmentSourceLibraryCount";
            sourceDescription.Name ??= "GarmentSourceSelectionLabel";
            // The click action does nothing; the original opens only on double-tap, Enter or
            // Space, through OpenDetail.
            sourcePreviewButton = Action("GarmentSourcePreview", "查看原图", () => Task.CompletedTask);
            sourcePreviewButton.DoubleTapped += OpenDetail;
            sourcePreviewButton.KeyDown += (_, e) =>
            {
                if (e.Key is not (Key.Enter or Key.Space)) return;
                e.Handled = true; OpenDetail(this, new());
            };
            // Hiding the selected source (confirmation, then the delete) stands in DeleteSelectedSource/HideSource (MainWindow.ProductEditor.cs).
            sourceDeleteButton = Action("GarmentSourceDelete", "删除", SourceOwned(() => DeleteSelectedSource(id)));
            sourceCoverButton = new Button { Name = "GarmentSourceCover", Content = "设为商品封面" };
            var coverButton = sourceCoverButton;
            // The cover click (guards, SetSelectedSourceCover, status) stands in OnSetSourceCover (MainWindow.GarmentLibraryView.cs).
            coverButton.Click += (_, _) => OnSetSourceCover(id, panelVersion, coverButton);
            foreach (var button in new[] { sourcePreviewButton, sourceDeleteButton, sourceCoverButton }) SourceActionTokens(button);
            sourceCoverButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Removing the handler before adding it keeps repeated panel builds from stacking
            // duplicate handlers on these shared combo boxes.
            sourceTypeFilter.SelectionChanged -= SourceFilterChanged;
            sourceTypeFilter.SelectionChanged += SourceFilterChanged;
            sourceColorFilter.SelectionChanged -= SourceFilterChanged;
            sourceColorFilter.SelectionChanged += SourceFilterChanged;
            // The image now sits inside the preview button, so removing its own handler leaves the
            // button's OpenDetail as the only double-tap response.
            sourceImage.DoubleTapped -= SourceImageDoubleTapped;
            sourcePreviewButton.Content = new Border
            {
                Background = Brushes.White,
                CornerRadius = new(8),
                Padding = new(6),
                Child = sourceImage
            };
            sourcePreviewButton.Classes.Add("media-action");
            sourcePreviewButton.Padding = new();
            sourcePreviewButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            AutomationProperties.SetName(sourcePreviewButton, "双击查看当前商品资料原图");
            ToolTip.SetTip(sourcePreviewButton, "双击图片查看原图");
            AutomationProperties.SetName(sourceTypeFilter, "图片类型");
            AutomationProperties.SetName(sourceColorFilter, "颜色");
            var actions = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 6 };
            actions.Children.Add(sourceDescription);
            var actionMenu = ActionMenu("GarmentSourceActions", "当前资料更多操作",
                sourceCoverButton, sourceDeleteButton);
            Grid.SetColumn(actionMenu, 1); actions.Children.Add(actionMenu);
            var targetTitle = Text("目标商品：" + ScopeLabel(productScope), 15, "#F2F3F5");
            targetTitle.FontWeight = FontWeight.SemiBold;
            var sharedProduct = Column(title,
                Text("团队共享商品", 12, "#ADB4C7"),
                targetTitle,
                Text(styleAttributes.Length > 0 ? "最新分析属性\n" + string.Join("\n\n", styleAttributes) : "尚无分析属性",
                    12, "#ADB4C7"),
                BasicAttributesPanel(),
                Text("图片类型", 12, "#F2F3F5"),
                sourceTypeFilter,
                Text("颜色", 12, "#F2F3F5"),
                sourceColorFilter,
                sourceCount,
                sourcePreviewButton,
                actions,
                sourceTiles);
            sharedProduct.Spacing = 14;
            var addSource = Action("GarmentUpload", "添加资料", SourceOwned(() => UploadUnlessArchived(id)));
            SourceActionTokens(addSource);
            addSource.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Archived products keep the button visible but disabled.
            addSource.IsEnabled = !archived;
            sharedProduct.Children.Add(addSource);
            sharedProduct.Children.Add(Text("原图、背面、细节或穿版图均可上传。", 12, "#ADB4C7"));
            // The shared controls are filled before the column is returned to the caller.
            RenderSourceLibrary();
            return sharedProduct;
        }
        static void SourceActionTokens(Button button)
        {
            button.FontSize = 14; button.MinHeight = 40;
            button.Padding = new(12, 8); button.Margin = new(); button.MinWidth = 0;
        }
        void SourceFilterChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised while filters are being loaded, or after the view becomes
            // inactive, do not re-render the grid.
            if (sourceFiltersLoading || !Active) return;
            sourceVisibleLimit = 12;
            RenderSourceGrid();
        }

        /// <summary>
        /// Being async void, the handler catches everything itself. Cancellation stays silent, and
        /// other errors reach the status text only while the view is active.
        /// </summary>
        async void SourceImageDoubleTapped(object? sender, TappedEventArgs e)
        {
            e.Handled = true;
            try { if (Active && garment is { } id) await PreviewSelectedSource(id); }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (Active) status.Text = error.Message + " 可重试。"; }
        }
        Task PreviewSelectedSource(string id)
        {
            // With no selection or no match, FirstOrDefault gives a default element whose
            // ValueKind is Undefined, so nothing is previewed.
            var r = sourceLibraryRecords.FirstOrDefault(x => Id(x) == selectedSource);
            return r.ValueKind == JsonValueKind.Object ? PreviewSource(id, r) : Task.CompletedTask;
        }
        async Task PreviewSource(string id, JsonElement r)
        {
            // Acts as a reentrancy guard: a second preview requested while one is running returns
            // at once.
            if (sourcePreviewOperations != 0) return;
            var version = detailRevision;
            var grid = sourcePhotoVersion;
            var photo = selectedPhotoVersion;
            var selected = selectedSource;
            sourcePreviewOperations++;
            try
            {
                // The callback passed to Preview fails if detail ownership moved, photos were
                // cleared, or the selection changed since the preview started.
                await Preview(id, r, () =>
                {
                    CheckOwnership(id, version);
                    if (grid != sourcePhotoVersion || photo != selectedPhotoVersion ||
                        selected != selectedSource) throw new OperationCanceledException();
                });
            }
            finally
            {
                // The counter is released even on failure or cancellation. Action buttons are
                // refreshed only if the same garment and detail revision are still shown.
                sourcePreviewOperations--;
                if (Active && garment == id && detailRevision == version) RefreshSourceActions();
            }
        }
        Task DeleteSelectedSource(string id)
        {
            var r = sourceLibraryRecords.FirstOrDefault(x => Id(x) == selectedSource);
            // Does nothing when no source is selected or the product is archived.
            return r.ValueKind == JsonValueKind.Object && !Archived(product) ? HideSource(id, r) : Task.CompletedTask;
        }
    }
}
