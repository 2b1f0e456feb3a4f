/*
 * Builds the detail pane for one style in the style library and swaps it into the body. ShowDetail
 * resets the previous detail state and bumps detailVersion. It then assembles an action row with
 * an overflow flyout, a left column with the chosen photo, a thumbnail strip and the photo roles,
 * and a results column, all inside one scroll viewer. The local version copy goes to the preview,
 * opener, hero and scroll callbacks. DetailCurrent compares such a copy against the current
 * selection so that work started for an older pane can tell it is stale. PhotoStatus turns photo
 * status codes into display labels.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Core.Models;
using System.Text.Json;
using Avalonia.Data;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    sealed partial class StyleLibraryView
    {
        void ShowDetail(StyleLibraryStyle style)
        {
            Check();
            RevokeBatchOperation();
            selected = style;
            // Each call raises detailVersion. For example, opening style A makes it 5 and opening
            // style B afterwards makes it 6, so callbacks captured with 5 no longer pass
            // DetailCurrent.
            detailVersion++;
            ReleaseGenerated();
            ReleaseImages();
            gallery = null;
            filters.IsVisible = false;
            back.IsVisible = true;
            foreach (var top in tabButtons.Values) top.IsEnabled = true;
            // The previously chosen photo is kept only if this style contains it. Otherwise
            // selection falls back to StyleHeroPhoto.Primary, which can give null, for instance
            // when the style has no photos.
            photoId = style.Photos.Any(p => p.PhotoId == photoId) ? photoId : StyleHeroPhoto.Primary(style)?.PhotoId;
            // photo stays null when photoId is null or matches nothing, and every later
            // photo-specific part checks for that.
            var photo = style.Photos.FirstOrDefault(p => p.PhotoId == photoId);
            // Copying the field into a local lets the lambdas hold this build's number rather than
            // reading detailVersion after a later call has raised it.
            var version = detailVersion;
            var actions = new WrapPanel { Orientation = Orientation.Horizontal };
            // The analysis action is also kept in detailAnalysisAction, and UpdateAnalysisAction
            // sets its initial state with false.
            var analysis = detailAnalysisAction = B("提取风格", "StyleLibraryAnalyze", () => PaidSampleFromDetail(style));
            analysis.Classes.Add("primary");
            UpdateAnalysisAction(analysis, style, false);
            actions.Children.Add(analysis);
            var batch = B("批量搭配", "StyleLibraryBatchApply", () => IntrinsicGradeBatch(style));
            batch.IsEnabled = StyleLightweightPresentation.Ready(style);
            actions.Children.Add(batch);
            var match = B("商品匹配分析", "StyleLibraryMatchAnalyze", () => AnalyzeMatchesFromDetail(style));
            // Match analysis shares the batch readiness check, so both are enabled or disabled
            // together.
            match.IsEnabled = batch.IsEnabled;
            actions.Children.Add(match);
            // The public cover action is added only for a signed-in admin, so the row can hold one
            // button fewer.
            if (CloudAdmin.IsSignedInAsAdmin(App.Services.Settings))
            {
                var cover = B("公共封面管理", "StyleLibraryPublicCover", () => ManageCoverFromDetail(style));
                cover.Classes.Add("secondary");
                actions.Children.Add(cover);
            }
            var moreItems = new StackPanel { Spacing = 6 };
            var more = new Flyout { Content = moreItems };
            // The menu actions receive the flyout instance they were opened from.
            moreItems.Children.Add(B("匹配分析记录", "StyleLibraryMatchRecords", () => ShowMatchesFromMenu(style, more)));
            moreItems.Children.Add(B("搭配品设置", "StyleLibraryPolicy", () => EditPolicyFromMenu(style, more)));
            actions.Children.Add(B("背景管理", "StyleLibraryBackgrounds", () => ShowBackgroundsFromDetail(style)));
            actions.Children.Add(B("固定妆发", "StyleLibraryMakeup", () => ShowFixedMakeupFromDetail(style)));
            actions.Children.Add(CreateBatchProgressButton(style));
            moreItems.Children.Add(new Separator());
            moreItems.Children.Add(B("编辑风格", "StyleLibraryEdit", () => EditStyleFromMenu(style, more)));
            // Both the label and the enabled state compare the style's hero id with the shown
            // photo. The entry is disabled when no photo is shown or the shown photo is already
            // the hero.
            var hero = B(style.HeroPhotoId == photo?.PhotoId ? "当前照片已是 Hero 图" : "将当前照片设为 Hero 图", "StyleLibrarySetHero", () => SetFullHeroFromMenu(style, photo, version, more));
            hero.IsEnabled = photo is not null && style.HeroPhotoId != photo.PhotoId;
            moreItems.Children.Add(hero);
            moreItems.Children.Add(B("提取搭配品", "StyleLibraryExtract", () => PaidModelFromMenu(style, more)));
            // The V4 extraction entry appears only when the style's target depth version is
            // exactly 4.
            if (style.AnalysisTargetDepthVersion == 4)
                moreItems.Children.Add(B("旧版详细提取（V4）", "StyleLibraryAnalyzeV4", () => PaidWorkFromMenu(style, more)));
            moreItems.Children.Add(B("完整方案搭配记录", "StyleLibraryRecipeRecords", () => RecipeRecordsFromMenu(style, more)));
            moreItems.Children.Add(new Separator());
            var delete = B("删除风格", "StyleLibraryDelete", () => ChangeTrashFromMenu(style, more));
            delete.Foreground = Brush.Parse("#F1706F");
            moreItems.Children.Add(delete);
            // The click action does nothing. This button opens the menu through its Flyout
            // property.
            var overflow = B("更多", "StyleLibraryMore", () => Task.CompletedTask);
            overflow.Flyout = more;
            actions.Children.Add(overflow);
            // Only Button children of the action row get the shared margin, height and padding.
            foreach (var button in actions.Children.OfType<Button>())
            {
                button.Margin = new Thickness(0, 0, 8, 0);
                button.Height = button.MinHeight = 36;
                button.FontSize = 14;
                button.Padding = new Thickness(12, 6);
            }
            var original = new Image
            {
                Name = "StyleLibraryOriginal",
                Height = 440,
                Stretch = Stretch.Uniform,
                Focusable = true
            };
            ToolTip.SetTip(original, "双击查看原图，滚轮缩放、拖动平移");
            AutomationProperties.SetName(original, "参考照片原图，双击或按回车查看");
            // Without a photo the large image gets no preview loader and no opener, so it stays
            // empty.
            if (photo is not null)
            {
                AttachPreview(original, ct => LoadPhoto(style, photo, ct), true);
                // A tap, Enter or Space opens the original in the viewer, once at a time.
                AttachOriginalOpener(original, style, photo, version);
            }
            var strip = new WrapPanel { Orientation = Orientation.Horizontal };
            // One thumbnail is built per photo. Only the shown photo gets the coloured border, and
            // the rest get a transparent one of the same width, so the layout does not shift.
            foreach (var p in style.Photos)
            {
                var image = new Image { Width = 60, Height = 76, Stretch = Stretch.Uniform };
                AttachPreview(image, ct => LoadThumbnail(style, p, ct));
                var thumb = B("", "StyleLibraryPhoto-" + p.PhotoId, () => SelectPhoto(style, p));
                thumb.Content = image;
                thumb.Padding = new Thickness(4);
                thumb.Margin = new Thickness(0, 0, 8, 8);
                thumb.BorderThickness = new Thickness(2);
                thumb.CornerRadius = new CornerRadius(6);
                thumb.BorderBrush = p.PhotoId == photo?.PhotoId ? Brush.Parse("#B7A6F9") : Brushes.Transparent;
                var number = StyleLightweightPresentation.Number(style, p.PhotoId);
                // The label prefixes the number only when one exists, and the position is 1-based.
                // A third photo with no number and status SUCCEEDED reads "照片 3 · 已提取".
                var label = (number is null ? "" : number + " · ")
                    + $"照片 {style.Photos.ToList().IndexOf(p) + 1} · {PhotoStatus(p)}";
                AutomationProperties.SetName(thumb, label);
                ToolTip.SetTip(thumb, label);
                strip.Children.Add(thumb);
            }
            var left = Col([
                new Border { Child = original, Background = Brush.Parse("#339C8DF6"), CornerRadius = new CornerRadius(10) },
                T("参考照片", 12),
                strip,
                T($"{(photo is null ? "没有照片" : PhotoStatus(photo))} · 照片 {(photo is null ? 0 : style.Photos.ToList().IndexOf(photo) + 1)} / {style.Photos.Count}", 12),
                T("完整保留原照片比例，生成时使用原图。", 12)
            ]);
            if (photo is not null)
            {
                // Known role codes are shown as Chinese names and unknown codes appear unchanged.
                left.Children.Add(T("图片用途：" + string.Join("、", photo.EffectiveReferenceRoles.Select(role => role switch
                {
                    "outfit" => "穿搭",
                    "item" => "单品",
                    "mood" => "摄影氛围",
                    "layout" => "版式",
                    _ => role
                })), 12));
                left.Children.Add(B("设置图片用途", "StyleLibraryPhotoScope", () => EditPhotoScopeFromDetail(style, photo)));
                left.Children.Add(T("生成时只借鉴选定用途，不继承广告文字、Logo 或人物身份。", 12));
            }
            // The reuse line is added only when the style has linked items.
            if (style.LinkedItems.Count > 0)
                left.Children.Add(T("已复用：" + string.Join("、", style.LinkedItems.Select(i => i.Name)), 14));
            var right = new StackPanel();
            // Generated content goes into a separate panel that sits below the grid, not inside a
            // column.
            AddGenerated(right, style);
            left.VerticalAlignment = VerticalAlignment.Top;
            var results = BuildDetailResults(style, photo);
            results.VerticalAlignment = VerticalAlignment.Top;
            // The grid and both column references are set before ArrangeDetail runs, which happens
            // only once both columns are children.
            detailGrid = new Grid { ColumnSpacing = 24, RowSpacing = 20 };
            detailLeft = left;
            detailRight = results;
            detailGrid.Children.Add(left);
            detailGrid.Children.Add(results);
            ArrangeDetail();
            var title = T(style.Name, 24);
            title.FontWeight = FontWeight.SemiBold;
            var detailScroll = new ScrollViewer
            {
                Name = "StyleLibraryDetailScroll",
                Content = Col([
                title,
                T(StyleItemPolicy.Summary(style.ItemPolicy), 12),
                T($"{style.Photos.Count} 张参考照片 · {StyleStatus(style)} · 已提取搭配品 {style.Photos.Count(p => p.Status == "SUCCEEDED")} 张", 12),
                actions,
                detailGrid,
                right
            ])
            };
            // The left column's translate transform is shared with the scroll handler, which
            // receives this build's version along with it.
            var sticky = new TranslateTransform();
            left.RenderTransform = sticky;
            // The left column is pinned by this build's sticky rule (MainWindow.StyleDetailActions.cs UpdateStickyDetail).
            detailScroll.ScrollChanged += (_, _) => UpdateStickyDetail(version, detailScroll, original, left, sticky);
            // Width changes rearrange the columns through Root.SizeChanged (MainWindow.StyleLibrarySetup.cs Resized).
            body.Content = detailScroll;
        }
        /// <summary>
        /// True only while this owner is active, no newer pane has been built, the same style
        /// object is selected and the photo id still matches. A null photo matches only when
        /// photoId is null.
        /// </summary>
        bool DetailCurrent(StyleLibraryStyle style, StyleLibraryPhoto photo, int version)
            => Owns() && version == detailVersion && ReferenceEquals(selected, style) && photoId == photo?.PhotoId;
        /// <summary>
        /// Any status not listed, including null, falls through to the default in-progress label.
        /// </summary>
        static string PhotoStatus(StyleLibraryPhoto p) => p.Status switch
        {
            "SUCCEEDED" => "已提取",
            "PENDING" => "待提取",
            "FAILED" => "提取失败",
            "PROCESSING_FAILED" => "图片已生成，分析待恢复",
            "RESULT_UNKNOWN" => "原任务结果待确认",
            "PROCESSING" => "正在整理风格与单品",
            _ => "正在提取"
        };
    }
}
