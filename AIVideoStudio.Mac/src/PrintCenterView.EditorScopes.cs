/*
 * Connects the print-center editor's controls to the shared editor state in vuu. Most handlers
 * first record an undo point with RememberEdit, then copy a control value into vuu and clear
 * vuu.style so a stale style is not reused. Layout numbers move both ways: LayoutChanged pushes
 * spinner values into vuu and the current side's placement, and FacePlacement.PlacementChanged
 * writes placement values back into vuu.faces and the spinners. The updating flag keeps those two
 * paths from feeding each other. ApplyLayout moves the three panels between a tab view and a
 * three-column view as the width changes.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using static Avalonia.Controls.Primitives.SelectingItemsControl;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Avalonia.Media.Imaging;
using System.Buffers;
using System.Net.Http;
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

#pragma warning disable MVVMTK0045

namespace AIVideoStudio.Mac;

internal sealed partial class PrintCenterView
{
    private sealed partial class EditorScope
    {
        /// <summary>
        /// Clears the design and this side's saved face, then redraws. It returns an already
        /// completed task.
        /// </summary>
        internal Task ClearDesign()
        {
            vuu.RememberEdit();
            vuu.design = default;
            // With its entry gone, a later PlacementChanged for this side starts again from the
            // FacePlacement's draft.
            vuu.faces.Remove(vuu.side);
            vuu.style = default;
            vuu.Render();
            return Task.CompletedTask;
        }

        internal void StyleNameChanged()
        {
            vuu.RememberEdit();
            vuu.styleName = name.Text ?? "";
            vuu.style = default;
        }

        internal void StyleCodeChanged()
        {
            vuu.RememberEdit();
            vuu.styleCode = code.Text ?? "";
            vuu.style = default;
        }

        /// <summary>
        /// Keys other than "front" also get the back-side title. Each time the loader runs it
        /// writes a new GUID-named PNG under the journal scope's preview folder, so earlier
        /// previews are never overwritten.
        /// </summary>
        internal ImagePreviewEntry PreviewEntry(KeyValuePair<string, PrintCenterPlacement> pair) =>
            new((pair.Key == "front" ? "正面" : "背面") + " · 当前布局预览", _ =>
            {
                var directory = Path.Combine(AppPaths.RootDirectory, "print-center", "preview", vuu.journalScope);
                Directory.CreateDirectory(directory);
                var file = Path.Combine(directory, "layout-" + Guid.NewGuid().ToString("N") + ".png");
                pair.Value.SavePreview(file);
                return Task.FromResult(file);
            });

        /// <summary>
        /// True only while this scope's generation still equals the view's latest render
        /// generation.
        /// </summary>
        internal bool IsCurrentRender() => generation == vuu.renderGeneration;

        internal void LayoutChanged()
        {
            // PlacementChanged sets updating while it writes the spinners. Returning here keeps
            // those writes from adding undo steps or being pushed back into the placement.
            if (updating) return;
            vuu.RememberEdit();
            // True when any of the three spinners is empty.
            vuu.invalidLayoutInput = !w.Value.HasValue || !o.Value.HasValue || !cbox.Value.HasValue;
            vuu.width = Value(w);
            vuu.offset = Value(o);
            vuu.horizontal = Value(cbox);
            vuu.style = default;
            vuu.SaveFace();
            // Only the placement for the side being edited receives the new values.
            if (surfaces.TryGetValue(vuu.side, out var placement))
                placement.Parameters(vuu.width, vuu.offset, vuu.horizontal, true);
        }

        internal void WidthChanged(object? sender, NumericUpDownValueChangedEventArgs e) => LayoutChanged();

        internal void OffsetChanged(object? sender, NumericUpDownValueChangedEventArgs e) => LayoutChanged();

        internal void CenterChanged(object? sender, NumericUpDownValueChangedEventArgs e) => LayoutChanged();

        internal void CraftChanged(object? sender, SelectionChangedEventArgs e)
        {
            vuu.RememberEdit();
            // Index 0 gives "light". Any other index gives "dark", including -1 when nothing is
            // selected.
            vuu.process = craft.SelectedIndex == 0 ? "light" : "dark";
            vuu.SaveFace();
            vuu.style = default;
        }

        /// <summary>
        /// False undoes one step. UndoAll passes true to undo every step.
        /// </summary>
        internal Task UndoStep() => vuu.UndoDevelopment(false);

        internal Task UndoAll() => vuu.UndoDevelopment(true);

        internal Task ResetCenter()
        {
            // Only the spinner is set here. vuu.horizontal changes only through whatever
            // value-changed handler the spinner has.
            cbox.Value = 0m;
            return Task.CompletedTask;
        }

        internal async Task ProposeLayout()
        {
            // Sends the current blank, design, colours, side and centimetre values to the
            // layout-proposal endpoint.
            var proposal = await vuu.Api("layout-proposal", new
            {
                blank_id = S(vuu.blank, "id"),
                design_id = S(vuu.design, "id"),
                colors = vuu.ServerColors(),
                side = vuu.side,
                width_cm = vuu.width,
                offset_cm = vuu.offset,
                center_offset_cm = vuu.horizontal
            }, null);
            // Writes the proposal into the spinners, passing 0 as the fallback to D for any
            // missing key.
            w.Value = (decimal)D(proposal, "width_cm", 0d);
            o.Value = (decimal)D(proposal, "offset_cm", 0d);
            cbox.Value = (decimal)D(proposal, "center_offset_cm", 0d);
        }

        internal async Task SaveDraft()
        {
            // The notice is shown only after SaveStyle finishes without throwing.
            await vuu.SaveStyle();
            vuu.notice.Text = "草稿及看款已保存。";
            vuu.Render();
        }

        internal async Task SaveAndConfirm()
        {
            await vuu.SaveStyle();
            await vuu.Show("confirm");
        }

        internal async Task EditBlankAndRefresh()
        {
            await vuu.EditBlank(vuu.blank);
            // Editing the blank can make the cached style out of date, so it is cleared before the
            // redraw.
            vuu.style = default;
            vuu.Render();
        }

        internal void ApplyLayout(double available)
        {
            // Below 1050 the tab layout is used. For example, 900 gives tabs and 1200 gives
            // columns. The compact check means panels are rebuilt only when the mode actually
            // changes.
            var narrow = available < 1050d;
            if (compact == narrow) return;
            compact = narrow;
            // Every panel is detached from both containers before reattaching, because an Avalonia
            // control can have only one parent at a time.
            host.Content = null;
            foreach (var column in wide.Children.OfType<ScrollViewer>())
                column.Content = null;
            foreach (var item in tab.ItemsSource!.Cast<TabItem>())
            {
                if (item.Content is ScrollViewer viewer)
                    viewer.Content = null;
            }
            if (narrow)
            {
                // Tabs 0, 1 and 2 must each hold a ScrollViewer for the left panel, the stage and
                // the properties panel, in that order.
                var tabs = tab.ItemsSource!.Cast<TabItem>().ToArray();
                ((ScrollViewer)tabs[0].Content!).Content = left;
                ((ScrollViewer)tabs[1].Content!).Content = stage;
                ((ScrollViewer)tabs[2].Content!).Content = props;
                host.Content = tab;
                return;
            }
            // The wide grid's ScrollViewer children must follow the same left, stage, properties
            // order.
            var columns = wide.Children.OfType<ScrollViewer>().ToArray();
            columns[0].Content = left;
            columns[1].Content = stage;
            columns[2].Content = props;
            host.Content = wide;
        }

        internal void HostSizeChanged(object? sender, SizeChangedEventArgs e) => ApplyLayout(e.NewSize.Width);
    }

    /// <summary>
    /// Adds or removes its colour in the shared colour collection when its checkbox changes. A null
    /// IsChecked counts as unchecked.
    /// </summary>
    private sealed class ColorToggle
    {
        public ColorOption option = null!;
        public CheckBox box = null!;
        public EditorScope scope = null!;

        internal void Toggled(object? sender, RoutedEventArgs e)
        {
            scope.vuu.RememberEdit();
            if (box.IsChecked ?? false)
                scope.vuu.colors.Add(option.Color);
            else
                scope.vuu.colors.Remove(option.Color);
            scope.vuu.style = default;
        }
    }

    private sealed class DesignChoice
    {
        public System.Text.Json.JsonElement design;
        public EditorScope scope = null!;

        internal Task Select() => scope.vuu.SelectDesign(design);
    }

    /// <summary>
    /// Previews builds an entry for every surface and puts this tab's own face first. OrderBy is
    /// stable, so the other entries keep their surface order.
    /// </summary>
    private sealed class FaceTab
    {
        public string face = "";
        public EditorScope scope = null!;

        internal IReadOnlyList<ImagePreviewEntry> Previews() =>
            scope.surfaces.Select(scope.PreviewEntry).OrderBy(EntryOrder).ToArray();

        /// <summary>
        /// Matches on the Chinese title prefix that PreviewEntry writes, so the two must stay in
        /// step.
        /// </summary>
        internal int EntryOrder(ImagePreviewEntry entry) =>
            entry.Title.StartsWith(face == "front" ? "正面" : "背面") ? 0 : 1;

        internal Task ChangeSide() => scope.vuu.ChangeSide(face);
    }

    private sealed class FacePlacement
    {
        public FaceDraft? draft;
        public FaceTab faceTab = null!;

        /// <summary>
        /// Stores a placement's width, offset and centre for its face. If that face is the one
        /// being edited, it also mirrors the values into vuu and the spinners.
        /// </summary>
        internal void PlacementChanged(double fw, double fo, double fc)
        {
            // Does nothing until a draft is assigned.
            if (draft is null) return;
            var scope = faceTab.scope;
            var view = scope.vuu;
            var current = view.faces.TryGetValue(faceTab.face, out var saved) ? saved : draft;
            // The 0.0001 tolerance ignores tiny float drift. For example, a width of 10.00005
            // against 10 keeps the cached style.
            if (Math.Abs(current.Width - fw) > 0.0001 || Math.Abs(current.Offset - fo) > 0.0001 || Math.Abs(current.Center - fc) > 0.0001)
                view.style = default;
            // The record with-expression keeps the face's other fields and replaces only the three
            // numbers.
            view.faces[faceTab.face] = current with { Width = fw, Offset = fo, Center = fc };
            if (view.side == faceTab.face)
            {
                // Suppresses LayoutChanged while the spinner values are assigned.
                scope.updating = true;
                view.width = fw;
                view.offset = fo;
                view.horizontal = fc;
                scope.w.Value = (decimal)fw;
                scope.o.Value = (decimal)fo;
                scope.cbox.Value = (decimal)fc;
                scope.updating = false;
            }
        }
    }

    private sealed partial class ImportConsoleController(PrintCenterView view)
    {
        private readonly PrintCenterView view = view;
        private BlankImportSession? active; private Button? command, stop; private TextBlock? status; private ProgressBar? progress; private TextBlock? summary;
        private StackPanel? styleChoices; private SupplierImportStyle? current; private StackPanel? detail; private WrapPanel? images;
        private TextBlock? consoleError;
        private bool running; private BlankImportPhase previousPhase; private readonly List<Bitmap> previewBitmaps = [];

        /// <summary>
        /// True only when the session has stopped, has not errored, and its last run did not end in
        /// Reporting. The active session must already be set.
        /// </summary>
        private bool CurrentTaskVisible() => !active!.Running && active.Phase != BlankImportPhase.Errored && active.LastRunPhase != BlankImportPhase.Reporting;
        private void UpdateConsole()
        {
            // Images are counted only inside selected styles. For example, two selected styles
            // with 3 and 2 selected images show 2 styles and 5 images.
            summary!.Text = $"已选 {active!.Plan.Styles.Count(s => s.Selected)} 款 · {active.Plan.Styles.Where(s => s.Selected).Sum(s => s.Images.Count(i => i.Selected))} 张图片。关闭核对窗口后，已启动任务继续在后台运行。";
        }
    }
}
