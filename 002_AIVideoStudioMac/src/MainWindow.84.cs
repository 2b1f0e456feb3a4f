using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AIVideoStudio.Core.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
#region GarmentLibraryView
private sealed partial class GarmentLibraryView
{
    internal sealed partial class StylePickerScope
    {
        internal void toToken()
        {
            // Runs first, so the frozen gender, model and sources are compared only after ihp has
            // run.
            ihp();
            // Throwing OperationCanceledException lets callers treat a changed gender, styling
            // model or source list as a cancellation rather than an error.
            if (ihl.Gender != frozenGender || ihl.stylingModel != frozenModel || !ihl.primarySources.SequenceEqual(frozenSources))
                throw new OperationCanceledException();
        }
    }

    internal sealed class PrivateStylePreview
    {
        public StyleLibraryStyle style;
        public int version;
        public StylePickerScope scope;

        internal IReadOnlyList<ImagePreviewEntry> Entries()
        {
            return style.Photos.Select(ToEntry).ToArray();
        }

        internal ImagePreviewEntry ToEntry(StyleLibraryPhoto p)
        {
            return new ImagePreviewEntry(style.Name, ct => scope.stylesClient.PhotoAsync(style.StyleId, p, false, ct));
        }

        internal bool IsCurrent()
        {
            // A preview is current only while the scope is open, iho holds and no newer preview
            // has bumped previewVersion; late loads compare against this.
            return !scope.closed && scope.iho() && scope.previewVersion == version;
        }
    }

    internal sealed class PhotoIndexLookup
    {
        public StyleLibraryPhoto photo;
        public PrivateStylePreview preview;

        internal int IndexOf()
        {
            // Returns -1 when the photo is no longer in the style; matching is by PhotoId, not by
            // reference.
            return preview.style.Photos.ToList().FindIndex(Matches);
        }

        internal bool Matches(StyleLibraryPhoto p)
        {
            return p.PhotoId == photo.PhotoId;
        }
    }

    internal sealed class PublicStylePreview
    {
        public PublicStyle style;
        public int version;
        public CancellationToken token;
        public StylePickerScope scope;

        internal void AddImage(string name, Func<CancellationToken, Task<string>> thumbnail, Func<CancellationToken, Task<string>> original)
        {
            PublicImageLoad load = new PublicImageLoad
            {
                preview = this,
                original = original,
                thumbnail = thumbnail,
            };
            load.image = new Image
            {
                Name = name,
                Width = 80,
                Height = 106,
                Stretch = Stretch.Uniform,
            };
            scope.images.Children.Add(new Border
            {
                Width = 80,
                Height = 106,
                Child = load.image,
            });
            // The visibility check captures this preview's version, so a viewer opened from an old
            // thumbnail can tell once a newer preview replaces it.
            scope.ihl.owner.AttachImagePreview(load.image, load.Entries, () => scope.ihu(version), null);
            // The load starts right away; the task is kept in previewTasks so the scope can track
            // outstanding loads.
            scope.previewTasks.Add(load.LoadAsync());
        }

        internal Task<string> BackgroundThumbnail(CancellationToken ct)
        {
            return scope.stylesClient.PublicBackgroundAsync(style, true, ct);
        }

        internal Task<string> BackgroundOriginal(CancellationToken ct)
        {
            return scope.stylesClient.PublicBackgroundAsync(style, false, ct);
        }

        internal Task<string> CoverThumbnail(CancellationToken ct)
        {
            return scope.stylesClient.PublicCoverAsync(style, true, ct);
        }

        internal Task<string> CoverOriginal(CancellationToken ct)
        {
            return scope.stylesClient.PublicCoverAsync(style, false, ct);
        }

        internal Task<string> ReferenceThumbnail(CancellationToken ct)
        {
            return scope.stylesClient.PublicReferenceAsync(style, true, ct);
        }

        internal Task<string> ReferenceOriginal(CancellationToken ct)
        {
            return scope.stylesClient.PublicReferenceAsync(style, false, ct);
        }
    }

    internal sealed class PublicImageLoad
    {
        public Func<CancellationToken, Task<string>> original;
        public Func<CancellationToken, Task<string>> thumbnail;
        public Image image;
        public PublicStylePreview preview;

        internal IReadOnlyList<ImagePreviewEntry> Entries()
        {
            return new dh<ImagePreviewEntry>(new ImagePreviewEntry(preview.style.DisplayTitle, original));
        }

        internal async Task LoadAsync()
        {
            StylePickerScope scope = preview.scope;
            bool entered = false;
            // Set only after WaitAsync returns, so the finally block releases the gate only when
            // this load actually holds a slot; a wait cancelled by the token must not release.
            try
            {
                await scope.gate.WaitAsync(preview.token);
                entered = true;
                // Re-checked after each await, because the picker may have moved to another style
                // or closed while this load waited for a gate slot or a download.
                if (!scope.ihu(preview.version))
                    return;
                string path = await thumbnail(preview.token);
                if (!scope.ihu(preview.version) || preview.token.IsCancellationRequested)
                    return;
                Bitmap bitmap = await Task.Run(() =>
                {
                    // Decoding runs off the UI thread and targets 160 px wide, twice the 80 px
                    // cell, so the thumbnail stays sharp on 2x displays.
                    using (FileStream stream = File.OpenRead(path))
                        return Bitmap.DecodeToWidth(stream, 160, BitmapInterpolationMode.HighQuality);
                }, preview.token);
                // A bitmap decoded for a stale or cancelled preview is disposed here, since it is
                // never added to scope.bitmaps and nothing else would free it.
                if (!scope.ihu(preview.version) || preview.token.IsCancellationRequested)
                {
                    bitmap.Dispose();
                    return;
                }
                // Recorded with its image so the scope can dispose every shown bitmap later; only
                // bitmaps that reach the screen are added.
                scope.bitmaps.Add((image, bitmap));
                image.Source = bitmap;
            }
            catch (OperationCanceledException)
            {
                // A timeout message is shown only when the preview is still current and the token
                // was not cancelled, so leaving the style or closing the picker cancels silently.
                if (scope.ihu(preview.version) && !preview.token.IsCancellationRequested)
                    scope.error.Text = "公共风格预览超时，请检查连接后重试。";
            }
            catch (Exception)
            {
                // Other failures show a generic message, but only for the preview that is still
                // current.
                if (scope.ihu(preview.version))
                    scope.error.Text = "公共风格预览暂不可用，请检查连接后重试。";
            }
            finally
            {
                if (entered)
                    scope.gate.Release();
            }
        }
    }

    internal sealed partial class StyleChoiceHandler
    {
        public StylePickerScope scope;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            StyleLibraryStyle privateStyle = choice.Private;
            if (privateStyle != null)
            {
                scope.ihx(privateStyle);
                return;
            }
            scope.ihy(choice.Public);
        }
    }

    internal sealed class RecordIdMatch
    {
        public string recordId;

        internal bool Matches(JsonElement x)
        {
            return Id(x) == recordId;
        }
    }

    internal sealed partial class SupplierImportScope
    {
        public SupplierImportPlan plan;
        public TextBox newGroup;
        public ComboBox groupPicker;
        public bool closed;
        public GarmentLibraryView view;
        public CancellationToken previewToken;
        public TextBlock batchCount;
        public HashSet<SupplierImportImage> batchSelected;
        public int page;
        public Action refresh;
        public SupplierImportStyle selected;
        public ComboBox batchKind;
        public string[] batchKinds;
        public ComboBox batchStorage;
        public ComboBox batchView;
        public TextBox batchColor;
        public TextBlock error;
        public IReadOnlyList<SupplierImportBatchChange> batchChanges;
        public string targetProduct;
        public TextBlock notice;
        public WrapPanel gallery;
        public Expander batchEditor;
        public CloudGarmentClient client;
        public Button analyze;
        public Button confirm;
        public Action updateButtons;
        public Expander header;
        public TextBox supplier;
        public TextBox prefix;
        public bool renderingStyles;
        public ListBox styles;
        public int renderVersion;
        public StackPanel attributes;
        public TextBlock reviewWarnings;
        public TextBlock pageText;
        public Button previous;
        public Button next;
        public TextBox search;
        public Button stop;
        public ProgressBar phaseProgress;
        public TextBlock phaseText;
        public DispatcherTimer progressTimer;

        internal bool IsPlanGroup(ComboBoxItem x)
        {
            return x.Tag?.ToString() == plan.GroupId;
        }

        internal void OnGroupChanged(object sender, SelectionChangedEventArgs e)
        {
            newGroup.IsVisible = (groupPicker.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "NEW";
        }

        internal bool CanEdit()
        {
            // Editing is blocked while the dialog is closed, the view is inactive, the preview
            // token is cancelled, or a supplier analyse or confirm run is in progress.
            return !closed && view.Active && !previewToken.IsCancellationRequested && view.supplierActivity?.Running != true;
        }

        internal void UpdateBatchCount()
        {
            batchCount.Text = $"批量已选 {batchSelected.Count} 张；不改变是否导入。";
        }

        internal void PickForBatch(IEnumerable<SupplierImportStyle> stylesToPick, bool currentPage = false)
        {
            if (!CanEdit())
                return;
            // Only images still to upload are picked: the style is not completed, the image has no
            // UploadedId, no error, and a path that counts as an image.
            IEnumerable<SupplierImportImage> images = stylesToPick
                .Where(x => !x.Completed)
                .SelectMany(x =>
                {
                    // With currentPage, pages hold 16 images, so page 2 takes images 32 to 47 of
                    // each style.
                    IEnumerable<SupplierImportImage> source = currentPage
                        ? x.Images.Skip(page * 16).Take(16)
                        : x.Images;
                    return source.Where(i => i.UploadedId.Length == 0 && i.Error.Length == 0 && SupplierImportPolicy.IsImage(i.Path));
                });
            // batchSelected is a set, so picking the same image twice keeps one entry.
            foreach (SupplierImportImage image in images)
                batchSelected.Add(image);
            UpdateBatchCount();
            refresh();
        }

        internal void PickCurrentPage()
        {
            IEnumerable<SupplierImportStyle> picked = selected != null
                ? new dh<SupplierImportStyle>(selected)
                : Array.Empty<SupplierImportStyle>();
            PickForBatch(picked, true);
        }

        internal void PickSelectedStyle()
        {
            IEnumerable<SupplierImportStyle> picked = selected != null
                ? new dh<SupplierImportStyle>(selected)
                : Array.Empty<SupplierImportStyle>();
            PickForBatch(picked, false);
        }

        internal void PickAllStyles()
        {
            PickForBatch(plan.Styles, false);
        }

        internal void ClearBatch()
        {
            if (!CanEdit())
                return;
            batchSelected.Clear();
            UpdateBatchCount();
            refresh();
        }

        internal void UndoBatch()
        {
            if (!CanEdit())
                return;
            // Restores values from the last batch edit; the change list is emptied afterwards, so
            // a second undo restores nothing.
            int restored = SupplierImportBatchEdit.Restore(batchChanges);
            batchChanges = Array.Empty<SupplierImportBatchChange>();
            // The restored plan is saved at once so the undo survives a reopen.
            view.PersistSupplierPlan(plan, targetProduct);
            notice.Text = $"已撤销 {restored} 张资料的批量修改，后续手动修改会保留。";
            refresh();
        }

        internal void OnBatchEditorChanged(object sender, AvaloniaPropertyChangedEventArgs args)
        {
            // Only expand and collapse changes of the batch editor count; other property changes
            // are ignored.
            if (args.Property != Expander.IsExpandedProperty || closed || !view.Active || previewToken.IsCancellationRequested)
                return;
            IEnumerable<CheckBox> picks = gallery.Children
                .OfType<StackPanel>()
                .SelectMany(card => card.Children.OfType<CheckBox>())
                .Where(x => x.Name?.StartsWith("SupplierBatchPick-") ?? false);
            foreach (CheckBox pick in picks)
                pick.IsVisible = batchEditor.IsExpanded;
        }

        internal void PreviousPage()
        {
            // No bounds check here; ilo is left to clamp or re-render the page.
            page--;
            ilo();
        }

        internal void NextPage()
        {
            page++;
            ilo();
        }

        internal Task AnalyzeAsync()
        {
            view.StartSupplierAnalyze(plan, targetProduct, client, notice, error, analyze, confirm, refresh, updateButtons);
            return Task.CompletedTask;
        }

        internal Task ConfirmAsync()
        {
            // A blank new-group name opens the header and focuses the box, but confirm is still
            // handed to StartSupplierConfirm, which gets the same controls.
            if (newGroup.IsVisible && string.IsNullOrWhiteSpace(newGroup.Text))
            {
                header.IsExpanded = true;
                newGroup.Focus();
            }
            view.StartSupplierConfirm(plan, targetProduct, client, supplier, prefix, groupPicker, newGroup, notice, error, analyze, confirm, refresh, updateButtons);
            return Task.CompletedTask;
        }

        internal Task CloseAsync()
        {
            view.supplierWindow?.Close();
            return Task.CompletedTask;
        }

        internal Task StopAsync()
        {
            view.supplierActivity?.Stop();
            notice.Text = "正在停止，已保存的进度会保留。";
            return Task.CompletedTask;
        }

        internal Task SelectAllAsync()
        {
            // Uses the same conditions as CanEdit so selection cannot change during a running
            // analyse or confirm.
            if (closed || !view.Active || previewToken.IsCancellationRequested || (view.supplierActivity?.Running ?? false))
                return Task.CompletedTask;
            foreach (SupplierImportStyle style in plan.Styles)
                style.Selected = true;
            view.PersistSupplierPlan(plan, targetProduct);
            ilo();
            return Task.CompletedTask;
        }

        internal Task SelectNoneAsync()
        {
            if (closed || !view.Active || previewToken.IsCancellationRequested || (view.supplierActivity?.Running ?? false))
                return Task.CompletedTask;
            foreach (SupplierImportStyle style in plan.Styles)
                style.Selected = false;
            view.PersistSupplierPlan(plan, targetProduct);
            ilo();
            return Task.CompletedTask;
        }

        internal void OnSizeChanged(object sender, SizeChangedEventArgs args)
        {
            if (!closed)
                header.IsExpanded = args.NewSize.Height >= 700;
        }

        internal void RenderStyles()
        {
            // The flag stays set while the list is rebuilt, so handlers can ignore selection and
            // check events raised by the rebuild; finally clears it even if a row throws.
            renderingStyles = true;
            try
            {
                styles.Items.Clear();
                foreach (SupplierImportStyle style in plan.Styles.Where(ilq))
                {
                    zx row = new zx
                    {
                        inm = this,
                        style = style,
                    };
                    StackPanel card = new StackPanel { Spacing = 2 };
                    CheckBox pick = new CheckBox
                    {
                        Content = row.style.StyleNo,
                        IsChecked = row.style.Selected,
                        IsEnabled = !row.style.Completed && view.supplierActivity?.Running != true,
                    };
                    card.Children.Add(pick);
                    string status;
                    if (row.style.Completed)
                        status = "已导入";
                    else if (row.style.Error.Length > 0)
                        status = "未完成 · " + row.style.Error;
                    else if (!row.style.Analyzed)
                        status = "待识别";
                    else
                        status = $"已识别 · 保留 {row.style.Images.Count(pv.gip.gwi)} 张";
                    card.Children.Add(MainWindow.Text(status, 11, row.style.Error.Length > 0 ? "#F0A894" : "#ADB4C7"));
                    row.item = new ListBoxItem
                    {
                        Content = card,
                        Tag = row.style,
                    };
                    styles.Items.Add(row.item);
                    // Handlers are attached after IsChecked is set, so building the row does not
                    // fire them.
                    pick.Checked += row.inn;
                    pick.Unchecked += row.ino;
                }
                // When the selected style is gone from the plan, the first style becomes selected,
                // or null when the plan is empty.
                if (selected == null || !plan.Styles.Contains(selected))
                    selected = plan.Styles.FirstOrDefault();
                // Matched by reference to the row's Tag; stays null when the selected style is
                // filtered out by ilq.
                styles.SelectedItem = styles.Items.OfType<ListBoxItem>().FirstOrDefault(IsSelectedItem);
            }
            finally
            {
                renderingStyles = false;
            }
        }

        internal bool IsSelectedItem(ListBoxItem x)
        {
            return ReferenceEquals(x.Tag, selected);
        }
    }
}
#endregion
}
