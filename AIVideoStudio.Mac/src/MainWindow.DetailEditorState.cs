/*
 * Turns the detail editor's current control values into saved production records and into a draft
 * snapshot. Image roles, colours and main-image orders are built from the live selections. A
 * main-image order is flagged as changed when it differs, ignoring case, from the automatic order
 * under the same key. StoreDraft records every input, selection, order list and expanded section
 * header in the row's EditorDraft.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AIVideoStudio.Core.Services;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.IO.Compression;
namespace AIVideoStudio.Mac;
public sealed partial class MainWindow : Window
{
    private sealed partial class DetailProductionView
    {
        internal sealed partial class EditorState
        {
            /// <summary>
            /// Copies the list to an array; the flag is true only if the order differs from
            /// automaticOrders for that key, so [A, b] against [a, B] counts as unchanged.
            /// </summary>
            internal DetailProductionMainImageOrder ToSavedMainImageOrder(KeyValuePair<string, List<string>> x) => new(x.Key, x.Value.ToArray(), !x.Value.SequenceEqual(automaticOrders[x.Key], StringComparer.OrdinalIgnoreCase));

            internal Task SubmitWithoutFlagAsync() => SubmitAsync(false);

            internal Task SubmitWithFlagAsync() => SubmitAsync(true);

            internal DetailProductionImageRole CreateImageRole(DetailProductionImage image, int index)
            {
                var previous = facts.ImageRoles.FirstOrDefault(x => x.ImageId == image.ImageId);
                // The selected index indexes roles directly, so the combo box must have a
                // selection within roles' range.
                var selected = roles[roleInputs[image.ImageId].SelectedIndex];
                // The order is resolved from the one-based position, so index 0 gives 1; colour
                // and evidence carry over from the earlier role, with fixed text replacing blank
                // evidence.
                return new DetailProductionImageRole(image.ImageId, selected, DetailProductionImageRole.ResolveEditorOrder(previous, index + 1), previous?.ColorName, string.IsNullOrWhiteSpace(previous?.Evidence) ? "用户确认图片用途" : previous.Evidence, true);
            }

            /// <summary>
            /// This check keeps CreateColor's imageList lookup within range.
            /// </summary>
            internal bool IsCompleteColorInput((TextBox Name, ComboBox Image, CheckBox Paid) x) => !string.IsNullOrWhiteSpace(x.Name.Text) && x.Image.SelectedIndex >= 0 && x.Image.SelectedIndex < imageList.Length;

            /// <summary>
            /// Paid is true only for a checked box, not an indeterminate one.
            /// </summary>
            internal DetailProductionColor CreateColor((TextBox Name, ComboBox Image, CheckBox Paid) x) => new(new DetailProductionValue(x.Name.Text.Trim(), [new DetailProductionEvidence("USER", "用户确认颜色")], true), imageList[x.Image.SelectedIndex].ImageId, x.Paid.IsChecked == true);

            /// <summary>
            /// Same changed rule as ToSavedMainImageOrder, but it passes the live list rather than
            /// a copy.
            /// </summary>
            internal DetailProductionMainImageOrder CreateMainImageOrder(KeyValuePair<string, List<string>> x) => new(x.Key, x.Value, !x.Value.SequenceEqual(automaticOrders[x.Key], StringComparer.OrdinalIgnoreCase));

            internal void StoreDraft(object? a, VisualTreeAttachmentEventArgs b)
            {
                // Order lists are copied with ToList, so later edits leave the draft unchanged; a
                // null header is stored as an empty string.
                row.EditorDraft = new FactsDraft(context, fields.ToDictionary(x => x.Key, x => x.Value.Text), sizeRows.Select(x => new SizeDraft(x.Value.Text, x.Sizes.ToDictionary(v => v.Key, v => v.Value.Text))).ToList(), saleSizes.Text, attributeInputs.Select(x => (x.Key.Text, x.Value.Text)).ToList(), colorInputs.Select(x => new ColorDraft(x.Name.Text, x.Image.SelectedIndex, x.Paid.IsChecked == true)).ToList(), roleInputs.ToDictionary(x => x.Key, x => x.Value.SelectedIndex), orders.ToDictionary(x => x.Key, x => x.Value.ToList()), body.Children.OfType<Expander>().Where(x => x.IsExpanded).Select(x => x.Header?.ToString() ?? "").ToHashSet(StringComparer.Ordinal));
            }
        }
    }
}
