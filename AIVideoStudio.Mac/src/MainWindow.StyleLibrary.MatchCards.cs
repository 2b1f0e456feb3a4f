/*
 * Builds the Avalonia views for style-library matching: a V5 lightweight style summary with
 * clickable representative reference photos, and per-garment match report cards drawn from batch
 * JSON rows. AddLightweightResults fills a caller's panel from the style's current analysis layer
 * and reports whether it took over that panel. Small static helpers turn batch status and grade
 * codes into labels, and turn JSON arrays into metric grids and bullet sections. BuildMatchCard
 * composes a card from one batch item and waits to load its cover until the image enters the
 * visual tree. That load uses a semaphore shared by the caller and is added to the caller's task
 * list.
 */
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Text.Json;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// Returns false only when the lightweight presentation does not apply, so the caller can
        /// draw another view. True means this method has handled the panel, even when it only added
        /// a notice.
        /// </summary>
        private bool AddLightweightResults(StackPanel panel, StyleLibraryStyle style, StyleLibraryPhoto photo)
        {
            if (!StyleLightweightPresentation.Applies(style))
            {
                // The V5 notice is added on the non-applicable path, yet false is still returned,
                // so the caller's fallback view appears below it.
                if (NeedsV5(style))
                    panel.Children.Add(T("此风格需要重新提取 V5 分析后用于新版搭配。不会自动分析或扣费，请点击“提取风格”确认费用。", 13));
                return false;
            }
            var layer = StyleLightweightPresentation.Current(style);
            // A null current layer gets a notice asking for re-extraction and still counts as
            // handled, so no other analysis is drawn.
            if (layer is null)
            {
                panel.Children.Add(T("参考图已变化或分析资料不完整，请重新提取整组风格；提交前会确认费用。", 14));
                return true;
            }
            var analysis = layer.Analysis;
            var content = Col(T("整组风格摘要 · V5", 20), T(analysis.Summary, 14));
            // The sections object and the detail version are shared by every callback built below.
            // The detail version holds detailVersion as it stands at build time, and
            // representative matches receive it through match.
            var sections = new DetailSections { content = content, view = this, style = style, photo = photo };
            var detail = new DetailVersion { version = detailVersion, sections = sections };
            sections.AddSection("风格关键词", analysis.StyleKeywords);
            sections.AddSection("配色关系", analysis.ColorRelationships);
            sections.AddSection("廓形与穿法", analysis.SilhouetteAndWearing);
            sections.AddSection("关键元素", analysis.KeyElements);
            // Single-value fields are wrapped in one-element collections so they go through the
            // same AddSection path as the list fields.
            sections.AddSection("妆发与气质", [analysis.HairMakeupAndMood]);
            sections.AddSection("摄影语言", [analysis.Photography]);
            if (analysis.Branches is { Count: > 0 })
                sections.AddSection("风格分支", analysis.Branches.Select(b => $"{b.Name}：{b.Features}（{string.Join("、", b.Photos)}）"));
            if (analysis.RepresentativePhotos is { Count: > 0 })
            {
                var representations = Col(T("代表照片", 16));
                foreach (var representative in analysis.RepresentativePhotos)
                {
                    var match = new RepresentativeMatch { representative = representative, detail = detail };
                    var source = layer.References.Single(match.IsRepresentative);
                    var referencePhoto = new ReferencePhoto { source = source, match = match };
                    // The chained assignment stores the matched style photo on referencePhoto
                    // before its thumbnail, preview and select callbacks are wired.
                    var reference = referencePhoto.reference = style.Photos.Single(referencePhoto.IsSource);
                    var thumbnail = new Image { Width = 72, Height = 96, Stretch = Stretch.Uniform };
                    AttachPreview(thumbnail, referencePhoto.ThumbnailAsync, false, null, referencePhoto.PhotoAsync);
                    var button = B("查看代表参考图 " + source.Number, "StyleLibraryRepresentative-" + source.Number, referencePhoto.SelectAsync);
                    button.HorizontalAlignment = HorizontalAlignment.Stretch;
                    button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                    // The button's content becomes a two-column grid: the thumbnail takes its
                    // natural width and the number and reason text fill the rest.
                    button.Content = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 12 };
                    // The cast reads back the grid that was just assigned, so children can be
                    // added to it.
                    var buttonGrid = (Grid)button.Content!;
                    buttonGrid.Children.Add(thumbnail);
                    var copy = Col(T(source.Number, 15), T(representative.Reason, 13));
                    Grid.SetColumn(copy, 1);
                    buttonGrid.Children.Add(copy);
                    representations.Children.Add(button);
                }
                content.Children.Add(representations);
            }
            // Legacy analysis appears only when the stored JSON is an object. It reuses
            // AddAnalysisOverview on a copy of the style whose Analysis is swapped for the legacy
            // data, with the unchanged style passed alongside.
            if (style.LegacyAnalysis.ValueKind == JsonValueKind.Object)
            {
                var legacy = Col();
                AddAnalysisOverview(legacy, style with { Analysis = style.LegacyAnalysis }, style);
                content.Children.Add(new Expander { Header = "历史详细分析（V3/V4）", Name = "StyleLibraryLegacyAnalysis", Content = legacy });
            }
            // photo.PhotoId is asserted non-null here. The footer states the current photo's
            // number within the group.
            content.Children.Add(T("当前参考图 " + StyleLightweightPresentation.Number(style, photo.PhotoId!) + " · 生成使用整组原图和综合摘要。", 12));
            content.Name = "StyleLibraryLightweightOverview";
            panel.Children.Add(content);
            return true;
        }

        /// <summary>
        /// Each access creates a new journal rooted at style-library-cache, then the current
        /// batchTeamScope, then match-confirmations under the app root.
        /// </summary>
        private GroupStyleBatchJournal MatchJournal => new(Path.Combine(AppPaths.RootDirectory, "style-library-cache", batchTeamScope, "match-confirmations"));

        /// <summary>
        /// True only when the value is an object and the property is the JSON literal true. A
        /// string "true", a number or a missing key all give false.
        /// </summary>
        private static bool MatchFlag(JsonElement value, string key) =>
            value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Synonym codes share one label, and any unknown code is shown as it stands rather than
        /// hidden.
        /// </summary>
        private static string MatchState(string state) => state switch
        {
            "QUEUED" => "等待分析",
            "PREPARING" => "准备中",
            "GENERATING" or "RUNNING" => "分析中",
            "RESPONSE_RECEIVED" => "保存结果中",
            "RECOVERING" => "恢复中",
            "SUCCEEDED" or "COMPLETED" => "已完成",
            "FAILED" => "失败",
            "PARTIAL" => "部分完成",
            "COMPLETED_WITH_ERRORS" => "部分失败",
            _ => state
        };

        /// <summary>
        /// Any code other than the four known grades, including an empty one, shows as a dash.
        /// </summary>
        private static string MatchGrade(string grade) => grade switch { "HIGH" => "高", "MEDIUM" => "中", "LOW" => "低", "INSUFFICIENT" => "资料不足", _ => "—" };

        private static bool MatchTerminal(JsonElement batch)
        {
            var state = BatchText(batch, "status");
            // PARTIAL is not terminal, while COMPLETED_WITH_ERRORS and FAILED are.
            return state is "SUCCEEDED" or "COMPLETED" or "COMPLETED_WITH_ERRORS" or "FAILED";
        }

        private static string MatchShortId(JsonElement row)
        {
            var id = BatchText(row, "batch_id");
            // Keeps at most the first 12 characters, and shorter ids are returned whole. For
            // example, a 36-character id shows as its first 12 characters.
            return id[..Math.Min(12, id.Length)];
        }

        // (Another build's ReviewMatches stood here, on operation.Job, GarmentBatchFormStates and
        // MatchReviewChoice, which exist nowhere; the match review is ChooseMatchProducts,
        // MainWindow.MatchProducts.cs.)

        private static Control MatchMetric(string label, string grade)
        {
            var value = T(MatchGrade(grade), 17);
            value.FontWeight = FontWeight.SemiBold;
            // The colour is chosen from the raw grade code, so LOW and INSUFFICIENT share one
            // highlight and unknown codes use the neutral colour.
            value.Foreground = Brush.Parse(grade switch { "HIGH" => "#77D6A0", "LOW" or "INSUFFICIENT" => "#F6BC70", _ => "#F2F3F5" });
            return Col(T(label, 12), value);
        }

        private static Control MatchDetailSection(JsonElement result, string key, string title, string empty)
        {
            var panel = new StackPanel { Spacing = 7 };
            var heading = T(title, 15);
            heading.FontWeight = FontWeight.SemiBold;
            panel.Children.Add(heading);
            // A missing key or a non-array value both count as empty, and the given empty text is
            // shown in that case.
            var values = result.TryGetProperty(key, out var nested) && nested.ValueKind == JsonValueKind.Array ? nested.EnumerateArray().ToArray() : [];
            if (values.Length == 0) panel.Children.Add(T(empty, 13));
            // Strings are shown without JSON quotes, while other kinds fall back to their raw JSON
            // text.
            foreach (var value in values) panel.Children.Add(T("• " + (value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString()), 13));
            return panel;
        }

        private static Grid MatchMetricsPanel(JsonElement result, bool color)
        {
            // Both modes read the same three JSON keys. The colour variant only tightens spacing
            // and changes the labels.
            var grid = new Grid { ColumnDefinitions = new("*,*,*"), ColumnSpacing = color ? 12 : 16 };
            var entries = color
                ? new[] { ("此色契合度", "intrinsic_grade"), ("搭配后契合度", "styling_grade"), ("判断把握", "confidence") }
                : new[] { ("款式契合度", "intrinsic_grade"), ("款式搭配后契合度", "styling_grade"), ("判断把握", "confidence") };
            for (var index = 0; index < entries.Length; index++)
            {
                var metric = MatchMetric(entries[index].Item1, BatchText(result, entries[index].Item2));
                Grid.SetColumn(metric, index);
                grid.Children.Add(metric);
            }
            return grid;
        }

        /// <summary>
        /// The card uses the form's cancellation token. The gate and the loads list belong to the
        /// caller, so covers across all cards share one limit and one list of pending tasks.
        /// </summary>
        private MatchCard BuildMatchCard(BatchOperation operation, OwnedForm form, JsonElement item, bool wide, string metric, string grade, string signature, SemaphoreSlim gate, List<Task> loads)
        {
            var card = new MatchCard(signature, form.Cancellation.Token);
            var garment = BatchText(item, "garment_id");
            // When wide, the cover sits in a fixed 156-wide left column with the text beside it in
            // a single row. When narrow, both stack in one column across two rows.
            var layout = new Grid
            {
                Name = "StyleMatchCardLayout-" + garment,
                ColumnDefinitions = new(wide ? "156,*" : "*"),
                RowDefinitions = new(wide ? "Auto" : "Auto,Auto"),
                ColumnSpacing = 20,
                RowSpacing = 14
            };
            var cover = new Image { Name = "StyleMatchReportCover-" + garment, Stretch = Stretch.Uniform };
            card.Image = cover;
            var coverHost = new Grid { Height = wide ? 180 : 160, Background = Brush.Parse("#151920") };
            var placeholder = T("正在加载款图…", 12);
            placeholder.HorizontalAlignment = HorizontalAlignment.Center;
            placeholder.VerticalAlignment = VerticalAlignment.Center;
            coverHost.Children.Add(placeholder);
            // The cover is added after the placeholder in the same cell, so it draws over the
            // loading text once it has an image.
            coverHost.Children.Add(cover);
            var assetsStatus = T("正在读取商品资产…", 12);
            assetsStatus.Name = "StyleMatchReportAssetCounts-" + garment;
            layout.Children.Add(Col(coverHost, T("商品库当前款图", 12), assetsStatus));
            var text = new StackPanel { Spacing = 12 };
            Grid.SetColumn(text, wide ? 1 : 0);
            Grid.SetRow(text, wide ? 0 : 1);
            layout.Children.Add(text);
            var name = T(BatchText(item, "name"), 18);
            name.FontWeight = FontWeight.SemiBold;
            text.Children.Add(name);
            var state = BatchText(item, "status");
            // A cached item always shows the free label first. SUCCEEDED shows price_cent divided
            // by 100, so 50 becomes ¥0.50. FAILED shows not charged, and any other state shows the
            // fixed charge on success.
            text.Children.Add(T(MatchState(state) + " · " + (MatchFlag(item, "cached")
                ? "免费读取已有记录"
                : state == "SUCCEEDED"
                    ? $"已收费 ¥{(decimal)BatchNumber(item, "price_cent") / 100m:0.00}"
                    : state == "FAILED" ? "未收费" : "成功后收费 ¥0.50"), 12));
            text.Children.Add(T(StyleMatchPresentation.Coverage(item), 12));
            // A result object takes precedence over the state, so a row that has a result is drawn
            // as a report whatever its status.
            if (item.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object)
            {
                text.Children.Add(MatchMetricsPanel(result, false));
                text.Children.Add(T(BatchText(result, "summary"), 14));
                var details = Col(
                    MatchDetailSection(result, "evidence", "匹配依据", "未提供分析依据。"),
                    MatchDetailSection(result, "mismatches", "需要留意", "未列出明显不匹配点。"),
                    MatchDetailSection(result, "suggestions", "怎么搭配", "未提供额外搭配建议。"));
                details.Spacing = 18;
                text.Children.Add(new Expander
                {
                    Name = "StyleMatchEvidence-" + garment,
                    Header = "查看分析依据与搭配建议",
                    Content = details,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch
                });
                var colors = StyleMatchPresentation.FilteredColors(item, metric, grade);
                if (colors.Count > 0)
                {
                    // The heading counts filtered colours only when a color_ metric is filtered to
                    // a specific grade. Otherwise it is the general per-colour heading.
                    text.Children.Add(T(metric.StartsWith("color_", StringComparison.Ordinal) && grade != "ALL" ? $"符合当前筛选的颜色 · {colors.Count} 色" : "逐色匹配与搭配建议", 15));
                    foreach (var color in colors)
                    {
                        var colorName = BatchText(color, "name");
                        var heading = T(colorName, 15);
                        heading.FontWeight = FontWeight.SemiBold;
                        var colorPanel = Col(heading, MatchMetricsPanel(color, true), T(BatchText(color, "summary"), 13), MatchDetailSection(color, "suggestions", "怎么搭配", "未提供额外搭配建议。"));
                        colorPanel.Spacing = 8;
                        colorPanel.Children.Add(new Expander
                        {
                            Name = "StyleMatchColorEvidence-" + garment + "-" + colorName,
                            Header = "查看此色依据",
                            Content = Col(
                                MatchDetailSection(color, "evidence", "此色匹配依据", "未提供分析依据。"),
                                MatchDetailSection(color, "mismatches", "此色需要留意", "未列出明显不匹配点。")),
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch
                        });
                        text.Children.Add(new Border
                        {
                            Name = "StyleMatchColorResult-" + garment + "-" + colorName,
                            Child = colorPanel,
                            Padding = new(12),
                            CornerRadius = new(10),
                            BorderThickness = new(1),
                            BorderBrush = Brush.Parse("#526071"),
                            Background = Brush.Parse("#151920")
                        });
                    }
                }
                else
                {
                    // Shown when a result exists but no colour passes the current filter.
                    text.Children.Add(T("没有符合当前筛选的逐色结果；历史未逐色结果不能直接扩展为当前颜色。", 12));
                }
            }
            else if (state is "QUEUED" or "PREPARING" or "GENERATING" or "RUNNING" or "RESPONSE_RECEIVED" or "RECOVERING")
            {
                text.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 3 });
                text.Children.Add(T(state == "RECOVERING" ? "正在确认费用恢复状态，请稍后刷新。" : "完成后将在此展示匹配结论与搭配建议。", 13));
            }
            else if (state != "FAILED")
            {
                text.Children.Add(T("尚未提供匹配结论，请查询原批次。", 13));
            }
            // An error is shown in any state. Only FAILED uses the stronger colour.
            var error = BatchText(item, "error");
            if (error.Length > 0)
            {
                var errorText = T(error, 13);
                errorText.Foreground = Brush.Parse(state == "FAILED" ? "#F1706F" : "#B8C0CC");
                text.Children.Add(errorText);
            }
            card.Root = new Border
            {
                Name = "StyleMatchReportCard-" + garment,
                Child = layout,
                Padding = new(18),
                CornerRadius = new(12),
                BorderThickness = new(1),
                BorderBrush = Brush.Parse("#526071"),
                Background = Brush.Parse("#20262F")
            };
            // The started flag lets the cover load begin once, even if the image is detached and
            // attached again. Disposed cards never start a load.
            var started = false;
            cover.AttachedToVisualTree += (_, _) =>
            {
                if (started || card.Disposed) return;
                started = true;
                // The task is stored on the card and added to the shared list so the caller can
                // track every cover load.
                card.Load = LoadMatchCover(operation, form, card, item, placeholder, assetsStatus, gate);
                loads.Add(card.Load);
            };
            // The card is returned before any load starts, and Load stays unset until the cover is
            // first attached.
            return card;
        }
    }
}
