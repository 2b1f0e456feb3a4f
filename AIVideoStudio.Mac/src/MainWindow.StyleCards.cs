/*
 * Builds the style library's gallery cards, the read-only dialog for public styles, the paged grid
 * of generated outfit images, and the analysis overview in a style's detail view. Every image goes
 * through AttachPreview, which ties an Image to its visual-tree attachment, a cancellation token
 * and a bitmap list. That list belongs either to a dialog form or to the view, so bitmaps are
 * released along with their owner. Generated-outfit loading is scoped by generatedLifetime and the
 * captured detailVersion. ReleaseGenerated cancels and clears those cards, and each page load
 * checks the captured version before it touches any control. Card clicks open ShowPublicStyle,
 * ShowDetail or AccessoryDialog, depending on whether the card carries Public, Style or Item.
 */
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// Builds one gallery card with an image area, a name, a subtitle and an optional
        /// batch-progress line. For the user's own styles, a delete or restore control sits over
        /// the bottom-right corner. Cards are checked for Public first, then Style. Item is
        /// dereferenced with ! once the other two are null, so such a card must carry an Item.
        /// </summary>
        private Control Card(GalleryCard card)
        {
            // Below 900 pixels of root width the card is 220 wide instead of 270, and the second
            // image column is 90 instead of 122.
            var compact = Root.Bounds.Width < 900;
            // With a null Style the lifted comparison yields false, so public and accessory cards
            // always get one image column.
            var twoImages = card.Style?.Photos.Count > 1;
            var orderedPhotos = StyleHeroPhoto.Ordered(card.Style);
            var images = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(twoImages ? compact ? "*,90" : "*,122" : "*"),
                ColumnSpacing = 6
            };
            // The placeholder is added before the images, so any loaded image draws over it in
            // column 0.
            var placeholder = MainWindow.OutlineIcon("图片");
            placeholder.Opacity = .3;
            placeholder.HorizontalAlignment = HorizontalAlignment.Center;
            placeholder.VerticalAlignment = VerticalAlignment.Center;
            images.Children.Add(placeholder);
            for (var column = 0; column < (twoImages ? 2 : 1); column++)
            {
                // The for-loop variable is shared across iterations, so the lambda needs this
                // per-iteration copy. Capturing column directly would see 2 in every loader.
                var index = column;
                var image = new Image { Stretch = Stretch.Uniform };
                Grid.SetColumn(image, index);
                images.Children.Add(image);
                // Source order: a public cover if Public is set. Otherwise, with no Style or too
                // few ordered photos for this column, use the item thumbnail or "" (Load ignores
                // an empty path). Otherwise use the ordered photo's thumbnail. For example, a
                // style with 3 photos fills column 0 from orderedPhotos[0] and column 1 from
                // orderedPhotos[1].
                AttachPreview(image, ct => card.Public is { } style ? client.PublicCoverAsync(style, true, ct)
                    : card.Style is not { } value || orderedPhotos.Count <= index ? card.Item is { } item ? client.ThumbnailAsync(item, ct) : Task.FromResult("")
                    : client.ThumbnailAsync(value.StyleId, orderedPhotos[index], ct));
            }
            // The automation name suffix is PublicId, then StyleId, then ItemId, matching the
            // card-kind precedence.
            var button = B(card.Public is not null ? "查看公共风格" : card.Style is null ? "查看与复用" : "查看风格", "StyleLibraryOpen-" + (card.Public?.PublicId ?? card.Style?.StyleId ?? card.Item!.ItemId), () => Run(() =>
            {
                if (card.Public is { } publicStyle) return ShowPublicStyle(publicStyle);
                if (card.Style is { } style)
                {
                    // A style in the trash (DeletedAt not 0) opens nothing when clicked; only its
                    // restore control acts.
                    if (style.DeletedAt == 0) ShowDetail(style);
                    return Task.CompletedTask;
                }
                return AccessoryDialog(card.Item!);
            }));
            var summary = T(card.Public is not null ? "公共风格 · 只读" : card.Style is null ? "查看与复用" : card.Style.DeletedAt > 0 ? "已移入回收站" : "查看风格", 14);
            summary.Foreground = Brush.Parse("#B7A6F9");
            summary.VerticalAlignment = VerticalAlignment.Center;
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), MinHeight = 36 };
            header.Children.Add(summary);
            var name = T(card.Name, 16);
            name.FontWeight = FontWeight.SemiBold;
            name.MaxLines = 1;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTip.SetTip(name, card.Name);
            // Own styles show the photo count and status. Accessory items show the category label
            // and the name of the style they came from.
            var subtitle = T(card.Public is { } shown ? shown.DisplaySubtitle : card.Style is { } detail ? $"{detail.Photos.Count} 张照片 · {StyleStatus(detail)}" : AccessoryPickerState.CategoryLabel(card.Item!.Category) + " · 来自 " + card.Item!.SourceStyleName, 12);
            subtitle.Foreground = Brush.Parse("#A2A7B0");
            // Accessory cards with a source style name get up to 4 untrimmed lines, so longer text
            // stays readable. All other subtitles stop at 2 lines with an ellipsis.
            var includesAdapterError = card.Style is null && !string.IsNullOrWhiteSpace(card.Item?.SourceStyleName);
            subtitle.MaxLines = includesAdapterError ? 4 : 2;
            subtitle.TextTrimming = includesAdapterError ? TextTrimming.None : TextTrimming.CharacterEllipsis;
            ToolTip.SetTip(subtitle, subtitle.Text);
            var body = Col(name, subtitle);
            body.Spacing = 8;
            // The 46-pixel right margin keeps text clear of the management control overlaid at the
            // bottom-right.
            body.Margin = new Thickness(14, 14, 46, 14);
            if (card.Style is { } progressStyle)
            {
                var progress = T(BatchStatus(progressStyle.StyleId), 12);
                progress.Name = "StyleBatchCardProgress-" + progressStyle.StyleId;
                progress.IsVisible = !string.IsNullOrEmpty(progress.Text);
                // Inserted at index 2, after name and subtitle. It stays hidden while BatchStatus
                // returns an empty string, and its Name lets it be found later by style id.
                body.Children.Insert(2, progress);
            }
            var width = compact ? 220 : 270;
            var imageHeight = galleryImageHeight;
            var content = new StackPanel { Spacing = 0 };
            content.Children.Add(new Border { Height = imageHeight, Padding = new Thickness(8), CornerRadius = new(10), Background = Brush.Parse("#151922"), BorderBrush = Brush.Parse("#343B4A"), BorderThickness = new(1), Child = images });
            content.Children.Add(body);
            button.Content = content;
            button.Padding = new Thickness(0);
            button.BorderThickness = new Thickness(0);
            button.Background = Brushes.Transparent;
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.VerticalAlignment = VerticalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.VerticalContentAlignment = VerticalAlignment.Top;
            AutomationProperties.SetName(button, card.Name + "，" + summary.Text);
            // The custom template drops the default button chrome. The ContentPresenter shows the
            // content built above, and a focus border is drawn on top with hit testing off, so
            // clicks pass through to the button.
            button.Template = new FuncControlTemplate<Button>((_, _) => new Grid
            {
                Background = Brushes.Transparent,
                Children =
                {
                    new ContentPresenter
                    {
                        Content = button.Content,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Top,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Top
                    },
                    new Border
                    {
                        Name = "StyleCardFocus",
                        BorderBrush = Brush.Parse("#B39C8DF6"),
                        BorderThickness = new Thickness(2),
                        CornerRadius = new CornerRadius(12),
                        IsHitTestVisible = false
                    }
                }
            });
            // The focus border is invisible by default. The next style raises it to full opacity
            // only under :focus-visible, so keyboard focus shows a ring and pointer clicks do not.
            button.Styles.Add(new Style(gp => gp.OfType<Button>().Template().OfType<Border>().Name("StyleCardFocus"))
            { Setters = { new Setter(Visual.OpacityProperty, 0d) } });
            button.Styles.Add(new Style(id => id.OfType<Button>().Class(":focus-visible").Template().OfType<Border>().Name("StyleCardFocus"))
            { Setters = { new Setter(Visual.OpacityProperty, 1d) } });
            var overlay = new Grid();
            overlay.Children.Add(button);
            if (card.Style is { } manageableStyle)
            {
                var action = B(manageableStyle.DeletedAt > 0 ? "恢复" : "删除", "StyleLibraryTrash-" + manageableStyle.StyleId, () => Run(() => ChangeTrash(manageableStyle)));
                // A trashed style shows the restore button directly. A live style hides the delete
                // button inside an action menu.
                var manage = manageableStyle.DeletedAt > 0 ? action : MainWindow.ActionMenu(
                    "StyleLibraryActions-" + manageableStyle.StyleId,
                    manageableStyle.Name + "的更多操作",
                    action);
                manage.HorizontalAlignment = HorizontalAlignment.Right;
                manage.VerticalAlignment = VerticalAlignment.Bottom;
                manage.Margin = new Thickness(10);
                overlay.Children.Add(manage);
            }
            // ClipToBounds keeps the image area and overlay inside the 12-pixel rounded corners.
            return new Border
            {
                Width = width,
                CornerRadius = new CornerRadius(12),
                Background = Brush.Parse("#1D222C"),
                BorderBrush = Brush.Parse("#343B4A"),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Child = overlay
            };
        }

        /// <summary>
        /// Shows a read-only dialog for a public style with a full-size cover, its title, and
        /// either its summary or its subtitle. It returns at once while any dialog is already open.
        /// The form is disposed when the dialog ends.
        /// </summary>
        private async Task ShowPublicStyle(PublicStyle style)
        {
            if (dialogs.Count > 0) return;
            using var form = new OwnedForm(this, style.DisplayTitle, "StyleLibraryPublicDetail", lifetime.Token);
            Image cover = new() { Name = "StyleLibraryPublicCover", Height = 300, HorizontalAlignment = HorizontalAlignment.Stretch, Stretch = Stretch.Uniform };
            var loading = T("正在加载封面…", 12); loading.HorizontalAlignment = HorizontalAlignment.Center;
            // The loading text is visible only while no image is set.
            cover.PropertyChanged += (_, e) => { if (e.Property != Image.SourceProperty) return; loading.IsVisible = cover.Source is null; };
            // Passing the form makes the cover's bitmap and cancellation belong to the dialog. The
            // same non-thumbnail loader also serves as the enlarge source.
            AttachPreview(cover, ct => client.PublicCoverAsync(style, false, ct), false, form, ct => client.PublicCoverAsync(style, false, ct));
            form.Form.Children.Add(MainWindow.Column(cover, loading));
            form.Form.Children.Add(T(style.DisplayTitle, 20));
            form.Form.Children.Add(T(string.IsNullOrWhiteSpace(style.Summary) ? style.DisplaySubtitle : style.Summary, 13));
            form.Form.Children.Add(T("公共风格 · 只读\n可在风格拍摄场和拍照片页选择使用。", 12));
            // Only the cancel label is supplied; the call completes when the dialog closes.
            await form.Show(null, null, null, "取消");
        }

        /// <summary>
        /// Loads an image path asynchronously each time target joins the visual tree and decodes it
        /// on the thread pool before assigning it. When a form is given, the bitmap list, release
        /// list and token come from the form; otherwise they come from the view. The original flag
        /// is not read here.
        /// </summary>
        private void AttachPreview(Image target, Func<CancellationToken, Task<string>> path, bool original = false, OwnedForm? form = null, Func<CancellationToken, Task<string>>? enlarge = null)
        {
            var owned = form?.Bitmaps ?? bitmaps; var ownedReleases = form?.Releases ?? releases; var token = form?.Cancellation.Token ?? lifetime.Token;
            // generation invalidates in-flight loads. Each Load and each Dispose increments it,
            // and a finished load whose captured version differs is discarded.
            CancellationTokenSource? pending = null; Bitmap? bitmap = null; var generation = 0;
            // Only previews with an enlarge source open the full-size viewer. The viewer stays
            // available while the form window is visible, or while Owns() holds for the library
            // page.
            if (enlarge is not null)
            {
                var entry = new ImagePreviewEntry("图片原图", enlarge);
                // Only previews with an enlarge source open the full-size viewer, while the form
                // (or the library page) is still open.
                owner.AttachImagePreview(target, () => [entry], () => form is null ? Owns() : form.Window.IsVisible, () => 0);
            }
            // Registering Release lets the owner remove the current bitmap from its list and reset
            // the image.
            ownedReleases.Add(Release);
            target.AttachedToVisualTree += (_, _) => _ = Load();
            // Detaching bumps the generation and clears Source, so a load still running when the
            // card scrolls away never assigns its result.
            target.DetachedFromVisualTree += (_, _) => Dispose();
            return;
            async Task Load()
            {
                // Cancels the previous load before starting a new one.
                pending?.Cancel(); pending?.Dispose();
                var version = ++generation;
                var direct = new CancellationTokenSource();
                // attachedLifetime ends when the owner token or direct is cancelled, and pending
                // is linked to it. Cancelling pending in Dispose therefore marks the load stale.
                var attachedLifetime = CancellationTokenSource.CreateLinkedTokenSource(token, direct.Token);
                pending = CancellationTokenSource.CreateLinkedTokenSource(attachedLifetime.Token);
                var detail = await path(attachedLifetime.Token);
                // Worked case: the first attach sets generation 1, a detach sets 2, and a reattach
                // sets 3. The first load then returns with version 1, not 3, and is dropped.
                // Enlargeable previews also drop results that arrive after detachment.
                if (string.IsNullOrEmpty(detail) || token.IsCancellationRequested || direct.IsCancellationRequested || pending.IsCancellationRequested || version != generation || enlarge is not null && !target.IsAttachedToVisualTree()) return;
                try
                {
                    // Decoding from the file runs off the UI thread.
                    var decoded = await Task.Run(() => (Bitmap?)new Bitmap(detail));
                    // A stale decode is disposed at once. A current one is added to the owner's
                    // list, replaces and disposes the previous bitmap, and becomes the Source.
                    if (decoded is null || token.IsCancellationRequested || direct.IsCancellationRequested || pending.IsCancellationRequested || version != generation) decoded?.Dispose();
                    else { owned.Add(decoded); bitmap?.Dispose(); bitmap = decoded; target.Source = decoded; }
                }
                finally { attachedLifetime.Dispose(); }
            }
            // Clears the image and forgets the bitmap reference. The generation bump makes any
            // load still in flight discard its result.
            void Dispose() { generation++; pending?.Cancel(); pending?.Dispose(); pending = null; target.Source = null; bitmap = null; }
            // Removes the current bitmap from the owner's list, then resets like Dispose.
            void Release() { owned.Remove(bitmap); Dispose(); }
        }

        /// <summary>
        /// Bumping card.Generation marks pending results for this card stale before the request is
        /// cancelled and the bitmap disposed.
        /// </summary>
        private void ClearGeneratedImage(GeneratedCard card)
        { card.Generation++; card.Request?.Cancel(); card.Request = null; card.Image.Source = null; card.Bitmap?.Dispose(); card.Bitmap = null; }
        /// <summary>
        /// Cancels every generated-outfit load, hides and clears each card, and empties the list,
        /// so a new detail view starts clean.
        /// </summary>
        private void ReleaseGenerated()
        {
            generatedLifetime?.Cancel(); generatedLifetime?.Dispose(); generatedLifetime = null;
            foreach (var card in generatedCards) { card.Visible = false; ClearGeneratedImage(card); }
            generatedCards.Clear();
        }
        /// <summary>
        /// Appends the generated-outfits section to left and loads the first page right away. Later
        /// pages load through the load-more button. detailVersion is captured so that results
        /// arriving after another detail is shown are ignored.
        /// </summary>
        private void AddGenerated(StackPanel left, StyleLibraryStyle style)
        {
            var version = detailVersion;
            // Linked to the view's lifetime, so closing the view also stops these loads. It is
            // stored in generatedLifetime so that ReleaseGenerated can cancel it.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            generatedLifetime = cancellation;
            var token = cancellation.Token;
            var (apiBaseUrl, accessToken, _, _) = MainWindow.PhotoBatchSession();
            var generatedClient = new StyleGeneratedOutfitsClient(owner.StyleLibraryHttpClient ?? AIVideoStudio.App.Services.HttpClient, apiBaseUrl,
                accessToken ?? "", AppPaths.RootDirectory);
            var heading = T("生成的搭配图", 20);
            heading.Name = "StyleGeneratedHeading";
            heading.FontWeight = FontWeight.SemiBold;
            var grid = new Grid
            {
                Name = "StyleGeneratedGrid",
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                ColumnSpacing = 12,
                RowSpacing = 12
            };
            var state = T("正在加载搭配图…", 13);
            state.Name = "StyleGeneratedState";
            // The no-op handler is a placeholder; the Click event wired below does the real
            // paging.
            var action = B("加载更多", "StyleGeneratedMore", () => Task.CompletedTask);
            action.IsVisible = false;
            var section = Col(heading, grid, state, action);
            section.Name = "StyleGeneratedSection";
            section.Margin = new Thickness(0, 14, 0, 0);
            left.Children.Add(section);
            // The key is (GarmentId, AssetId). An outfit returned again on a later page is skipped
            // instead of being shown twice.
            var seen = new HashSet<(string, string)>();
            // offset is where the next page starts. loading stays true after the last page or an
            // early return, and becomes false only when more pages remain.
            var offset = 0;
            var loading = false;
            action.Click += (_, _) => _ = Run(() => LoadPage());
            _ = Run(async () =>
            {
                await LoadPage();
                // The final message is written only when loading is still true and the section is
                // current. While more pages remain, the loading text and the load-more button
                // stay.
                if (!loading || version != detailVersion || token.IsCancellationRequested || !section.IsAttachedToVisualTree()) return;
                state.Text = seen.Count == 0 ? "此风格的最新分析还没有可预览的搭配图。" : "真实账户的生成搭配图已下载完毕；每个本地文件都可以打开原图。";
            }, () => version != detailVersion || token.IsCancellationRequested || !section.IsAttachedToVisualTree());
            return;

            async Task LoadPage()
            {
                // Disabling the button while a page is fetched stops a second click from
                // requesting the same offset twice.
                loading = true; action.IsEnabled = false; action.Content = "正在加载…";
                StyleGeneratedOutfitsPage? page = null;
                await Run(async () => page = await generatedClient.PageAsync(style.StyleId, offset, token), () =>
                    version != detailVersion || token.IsCancellationRequested || !state.IsAttachedToVisualTree());
                // Without a page, or once stale, no controls are updated.
                if (version != detailVersion || token.IsCancellationRequested || !state.IsAttachedToVisualTree() || page is null) return;
                foreach (var outfit in page.Items)
                    if (seen.Add((outfit.GarmentId, outfit.AssetId)))
                    {
                        var card = new GeneratedCard(outfit);
                        generatedCards.Add(card);
                        var image = card.Image;
                        var imageHeight = galleryImageHeight;
                        var fallback = MainWindow.OutlineIcon("剪贴簿检查");
                        fallback.Opacity = .35;
                        fallback.HorizontalAlignment = HorizontalAlignment.Center;
                        fallback.VerticalAlignment = VerticalAlignment.Center;
                        var cardContent = new Grid { Children = { fallback, image } };
                        // The original is fetched (or read from the cache) and opened in the
                        // system viewer. The continuation runs on the UI context and rechecks
                        // version and token both before and after awaiting the fetch.
                        var button = B(null, null, () => generatedClient.OriginalAsync(outfit, token).ContinueWith(async task =>
                        {
                            if (version != detailVersion || token.IsCancellationRequested) return;
                            var result = await task;
                            if (version != detailVersion || token.IsCancellationRequested || string.IsNullOrWhiteSpace(result)) return;
                            AIVideoStudio.Mac.Platform.MacShell.Open(result);
                        }, TaskScheduler.FromCurrentSynchronizationContext()));
                        button.Tag = $"{outfit.GarmentId}/{outfit.AssetId}";
                        button.Name = "StyleGeneratedImage-" + outfit.GarmentId + "-" + outfit.AssetId;
                        button.Padding = new Thickness(0);
                        button.BorderThickness = new Thickness(0);
                        button.Background = Brushes.Transparent;
                        button.Content = new Border
                        {
                            Height = imageHeight,
                            Padding = new Thickness(8),
                            CornerRadius = new(10),
                            Background = Brush.Parse("#151922"),
                            BorderBrush = Brush.Parse("#343B4A"),
                            BorderThickness = new(1),
                            Child = cardContent
                        };
                        button.HorizontalAlignment = HorizontalAlignment.Stretch;
                        button.VerticalAlignment = VerticalAlignment.Top;
                        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                        button.VerticalContentAlignment = VerticalAlignment.Stretch;
                        AutomationProperties.SetName(button, "搭配图，在系统查看器中打开");
                        grid.Children.Add(button);
                        // Placement uses the child count after adding, since the grid holds only
                        // these buttons. With n children, odd n goes in column 0 and even n in
                        // column 1, on row (n-1)/2. For example, the third button goes to column
                        // 0, row 1, and adds a second Auto row.
                        Grid.SetColumn(button, grid.Children.Count % 2 == 1 ? 0 : 1);
                        Grid.SetRow(button, (grid.Children.Count - 1) / 2);
                        if (grid.RowDefinitions.Count <= (grid.Children.Count - 1) / 2) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                        // The card shows the thumbnail; the enlarged view reads the original.
                        AttachPreview(image, ct => generatedClient.ThumbnailAsync(outfit, ct), false, null, ct => generatedClient.OriginalAsync(outfit, ct));
                    }
                // The offset advances only when NextOffset is greater than it. A missing or
                // non-increasing value is treated as the last page, which prevents refetching the
                // same page forever.
                if (page.HasMore && page.NextOffset is { } nextOffset && nextOffset > offset)
                {
                    offset = nextOffset;
                    loading = false; action.IsEnabled = true; action.Content = "加载更多"; action.IsVisible = true;
                }
                else
                {
                    action.IsVisible = false;
                    state.Text = seen.Count == 0 ? "此风格的最新分析还没有可预览的搭配图。" : "真实账户的生成搭配图已下载完毕；每个本地文件都可以打开原图。";
                }
            }
        }

        /// <summary>
        /// Adds a summary and three collapsible note groups built by StyleAnalysisOverview. For V4
        /// analyses it also adds detailed sections and one button per source photo. navigationStyle
        /// is the style reopened when such a button is pressed; it defaults to style.
        /// </summary>
        private void AddAnalysisOverview(StackPanel panel, StyleLibraryStyle style, StyleLibraryStyle? navigationStyle = null)
        {
            var sourceStyle = navigationStyle ?? style;
            var overview = StyleAnalysisOverview.Build(style);
            var content = Col(T("风格概览", 20), T(overview.Summary, 14));
            foreach (var (title, notes) in new[] { ("核心穿搭", overview.Core), ("搭配关系", overview.Coordination), ("摄影与背景", overview.Photography) })
            {
                var sectionContent = Col();
                foreach (var note in notes) sectionContent.Children.Add(T(note.Label + " · " + note.FullText, 13));
                // An empty group still shows a line, so its expander never opens to blank space.
                if (notes.Count == 0) sectionContent.Children.Add(T("没有已保存的观察资料。", 13));
                content.Children.Add(new Expander { Header = title, Content = sectionContent });
            }
            if (overview.IsV4)
            {
                var detailContent = Col();
                foreach (var section in StyleAnalysisV4Presentation.Sections(style.Analysis, style.Photos))
                {
                    detailContent.Children.Add(new Expander
                    {
                        Header = section.Title,
                        Content = Col(section.Lines.Select(line => T(line, 13)).Cast<Control>().ToArray())
                    });
                }
                foreach (var photo in style.Photos)
                    detailContent.Children.Add(B("查看来源照片 " + (style.Photos.ToList().IndexOf(photo) + 1), "StyleLibraryEvidencePhoto-" + photo.PhotoId, () => { Check(); if (ReferenceEquals(selected, sourceStyle)) { photoId = photo.PhotoId; ShowDetail(sourceStyle); } return Task.CompletedTask; }));
                content.Children.Add(new Expander { Header = "详细分析与来源证据", Name = "StyleLibraryDetailedEvidence", Content = detailContent });
            }
            panel.Children.Add(content);
        }
    }
}
