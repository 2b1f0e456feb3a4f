/*
 * Runs the attribute editor's busy state, turns color rows into JSON-ready data, and loads
 * thumbnails and original-image previews for a garment library view. User actions go through
 * Start, which counts the operation, disables the inputs, runs the work and writes a notice on
 * failure, chosen by how far saving got. Thumbnail loads and previews raise the same operations
 * counter and re-check Guard, Current and the photos map after each await before touching any
 * control. Loaded bitmaps are kept in photos keyed by their Image, so a load whose image has been
 * released stops without assigning its bitmap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        private sealed partial class AttributeEditor
        {
            private Task Start(Func<Task> action)
            {
                // Controls are disabled before Run starts, so the buttons cannot start a second
                // action while this one is pending; operations is paired with the decrement in
                // Run's finally even when the action throws.
                operations++; working = true;
                fields.IsEnabled = save.IsEnabled = recognize.IsEnabled = false;
                return Run();

                // In the finally block, save comes back only when no picker cancel callback is
                // pending, and recognize only when there are original images to recognize from.
                async Task Run()
                {
                    // Guard sits inside the try, so anything it throws is reported through the
                    // same notice text as a failed action.
                    try { Guard(); await action(); }
                    catch (OperationCanceledException)
                    {
                        // The text follows how far saving got: attributesSaved warns not to
                        // resend, while metadataSaved alone says image classification stuck but
                        // the attributes need checking before a retry.
                        if (Current) notice.Text = attributesSaved
                            ? "商品属性已保存，但资料刷新未完成，请关闭后刷新核对；不会自动重发保存。"
                            : metadataSaved
                                ? "图片分类已保存，商品属性未收到保存确认，请先刷新检查是否已生效再重试。"
                                : "操作未收到确认。请先刷新检查保存结果再重试。";
                    }
                    catch (Exception ex) { if (Current) notice.Text = (attributesSaved ? $"商品属性已保存，但资料刷新未完成：{ex.Message}。请关闭后刷新核对；不会自动重发保存。" : metadataSaved ? $"图片分类已保存，商品属性保存未完成：{ex.Message}。保留了当前草稿，可重试。" : $"操作未完成：{ex.Message}。保留了当前草稿，可重试。"); }
                    finally { operations--; working = false; if (Current) { fields.IsEnabled = true; save.IsEnabled = cancelPicker == null; recognize.IsEnabled = originals.Length != 0; } }
                }
            }
            /// <summary>
            /// A new ordinal set is built from Sources, so later edits to the field's own
            /// collection do not change the returned tuple.
            /// </summary>
            private static (string Name, HashSet<string> Sources, JsonElement Original) Data(ColorField c) => (c.Name.Text.Trim(), new HashSet<string>(c.Sources, StringComparer.Ordinal), c.Original);
            /// <summary>
            /// Keys of the original object are kept and only name and source_ids are overwritten; a
            /// default JsonElement has kind Undefined, so a new color starts from an empty
            /// dictionary.
            /// </summary>
            private static Dictionary<string, JsonElement> Object((string Name, HashSet<string> Sources, JsonElement Original) c) { var properties = c.Original.ValueKind == JsonValueKind.Object ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(c.Original.GetRawText())! : new Dictionary<string, JsonElement>(); properties["name"] = JsonSerializer.SerializeToElement(c.Name); properties["source_ids"] = JsonSerializer.SerializeToElement(c.Sources.ToArray()); return properties; }

            private static bool IsProductSource(GarmentSourceReview r) => r.Kind == "PRODUCT_SOURCE";
            private static string? ColorName(JsonElement c) => S(c, "name");
            private static bool HasText(string n) => n.Length > 0;
            private static string SourceFilterLabel(string t) => t.Length == 0 ? "全部资料" : SourceLabel(t);
            private static bool IsReviewedSource(JsonElement r, GarmentSourceReview review) => Id(r) == review.SourceId;
            private static bool IsReviewedColor((string Name, HashSet<string> Sources, JsonElement Original) c, GarmentSourceReview review) => c.Name == review.Colors[0];

            /// <summary>
            /// Duplicate records are dropped, size charts come first, and the rest follow
            /// GarmentMaterialPresentation.Order; OrderBy and ThenBy are stable, so ties keep their
            /// input order.
            /// </summary>
            private IEnumerable<JsonElement> ReviewSources(IEnumerable<JsonElement> records) => records
                .Where(r => !view.DisplayDuplicate(r))
                .OrderBy(r => view.SourceDisplayType(r) == "SIZE_CHART" ? 0 : 1)
                .ThenBy(r => GarmentMaterialPresentation.Order(view.SourceDisplayType(r)));

            private GarmentSourceReview Review(JsonElement r)
            {
                string sourceId = Id(r);
                string? type = S(P(r), "source_material_type");
                // Used only when the record has no source_material_type: for example, PRODUCT_BACK
                // becomes PRODUCT_SOURCE and WEAR_REFERENCE becomes WORN, while any other display
                // type is kept as it is.
                if (string.IsNullOrEmpty(type))
                    type = view.SourceDisplayType(r) switch
                    {
                        "PRODUCT_FRONT" or "PRODUCT_BACK" or "PRODUCT_UNKNOWN" or "PRODUCT_MULTI" => "PRODUCT_SOURCE",
                        "WEAR_REFERENCE" => "WORN",
                        var other => other
                    };
                return new GarmentSourceReview(sourceId, type, view.SourceView(r), view.SourceColors(Id(r)));
            }

            private void AddEmptyColor()
            {
                // Colors are capped at 16, and the notice explains why nothing was added.
                if (colors.Count >= 16) { notice.Text = "颜色最多16个。"; return; }
                AddColor("", Array.Empty<string>(), default(JsonElement));
            }
            private void RecognizeClicked() => _ = Start(Recognize);
            private void FillDraftClicked()
            {
                if (draftReport is { } report && FillRecognized(report))
                    notice.Text = "已填入识别草稿，可以继续修改；点击保存才更新商品。";
            }
            private void SaveClicked() => _ = Start(Save);
            private void CancelClicked()
            {
                // While a picker is open, cancel runs the picker's callback instead of closing the
                // editor.
                if (cancelPicker is { } cancel) { cancel(); return; }
                Close();
            }
            private void RevokeClicked(object? sender, EventArgs e) => Revoke();

            private void RemoveColor(ColorField field, StackPanel row)
            {
                // Images in the row are released before the row leaves the panel and the field
                // leaves colors.
                ReleaseImages(row);
                colors.Remove(field);
                colorPanel.Children.Remove(row);
            }

            private void ShowAssigned(WrapPanel selection, Button pictures, HashSet<string> assigned, int index)
            {
                ReleaseImages(selection);
                selection.Children.Clear();
                // Counts assigned ids that match no current original: with 3 assigned and 1
                // absent, the button reads "已选 3 张 · 更换（1张不可用）".
                int missing = assigned.Count(s => !originals.Any(r => Id(r) == s));
                pictures.Content = assigned.Count != 0
                    ? $"已选 {assigned.Count} 张 · 更换" + (missing > 0 ? $"（{missing}张不可用）" : "")
                    : "选择对应图片";
                // No more than four thumbnails are shown, taken in the order of originals, not the
                // order of assignment.
                foreach (var record in originals.Where(r => assigned.Contains(Id(r))).Take(4))
                {
                    var thumbnail = Thumbnail(record, $"GarmentAttributeColorThumbnail-{index}-{Id(record)}", 70, 70);
                    // The click action does nothing; the original opens on double tap, and the
                    // event is marked handled.
                    var preview = Button($"GarmentAttributeColorPreview-{index}-{Id(record)}", "查看原图", () => { }, false);
                    preview.Content = thumbnail;
                    preview.DoubleTapped += (_, e) => { e.Handled = true; PreviewOriginal(record); };
                    selection.Children.Add(preview);
                }
                if (missing > 0) selection.Children.Add(MainWindow.Text($"{missing}张历史图片不可用", 12, "#ADB4C7"));
            }

            private Image Thumbnail(JsonElement record, string name, double width, double height = double.NaN)
            {
                var image = new Image { Name = name, Width = width, Height = height };
                // A null entry marks the image as wanted; Load checks this key after every await
                // and gives up once the image is gone.
                photos[image] = null;
                operations++;
                _ = Load();
                return image;

                async Task Load()
                {
                    // entered records whether photoGate was acquired, so the finally block
                    // releases it only after a successful wait.
                    bool entered = false;
                    Bitmap? bitmap = null;
                    try
                    {
                        await view.photoGate.WaitAsync(lifetime.Token);
                        entered = true;
                        Guard();
                        if (!photos.ContainsKey(image)) return;
                        string path = await view.BrowsingThumbnail(id, record, lifetime.Token);
                        Guard();
                        if (!photos.ContainsKey(image)) return;
                        using (var stream = File.OpenRead(path))
                        {
                            // Always decodes to a width of 400, whatever width the Image is given.
                            bitmap = Bitmap.DecodeToWidth(stream, 400, BitmapInterpolationMode.HighQuality);
                            Guard();
                            if (!photos.ContainsKey(image)) return;
                            image.Source = bitmap;
                            photos[image] = bitmap;
                            // Clearing the local hands the bitmap over to photos, so the finally
                            // block does not dispose the one now on screen.
                            bitmap = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures become a tooltip on the thumbnail instead of a notice.
                        if (Current && photos.ContainsKey(image)) ToolTip.SetTip(image, $"缩略图暂不可用：{ex.Message}。可点击查看原图重试。");
                    }
                    finally
                    {
                        bitmap?.Dispose();
                        if (entered) view.photoGate.Release();
                        operations--;
                    }
                }
            }

            private void PreviewOriginal(JsonElement record)
            {
                operations++;
                _ = Open();

                async Task Open()
                {
                    try
                    {
                        Guard();
                        var records = originals.ToArray();
                        int index = Array.FindIndex(records, x => Id(x) == Id(record));
                        // If the record is no longer among the originals, the preview shows just
                        // that record.
                        if (index < 0) { records = new[] { record }; index = 0; }
                        var entries = records.Select(x => new ImagePreviewEntry(view.SourceDescription(x), ct => view.Original(id, x, ct))).ToArray();
                        await view.owner.ShowImagePreviewAsync(entries, index, () => Current, window);
                    }
                    catch (Exception ex)
                    {
                        // Cancellation is silent; other failures ask the user to retry.
                        if (Current && ex is not OperationCanceledException) notice.Text = $"原图未完成：{ex.Message}，请重试。";
                    }
                    finally { operations--; }
                }
            }

            /// <summary>
            /// True only while the editor is active and current and the center area still shows
            /// this picker grid.
            /// </summary>
            private bool PickerShown(bool active, Grid picker) => active && Current && ReferenceEquals(center.Content, picker);
            private static void ShowPickedCount(TextBlock count, HashSet<string> selected) => count.Text = $"已选 {selected.Count} 张；勾选图片关联到当前颜色。";
        }
    }
}
