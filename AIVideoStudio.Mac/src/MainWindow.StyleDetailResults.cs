/*
 * Builds the detail panel for one style in the style library and runs the actions it offers:
 * extracting accessories from a photo, showing analysis progress, editing the group summary,
 * moving a style to or from the trash, and saving chosen accessories. BuildDetailResults stacks
 * its sections in a fixed order, and its buttons call the library client. Each reply passes
 * through Update into the styles or trash list before the view is shown again. Refresh, Track and
 * Watch re-read server state. The detailVersion captured when a panel is built decides whether a
 * later Watch call still runs a Track pass.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Services;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;
public sealed partial class MainWindow : Window
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// Builds a new panel on every call. With no photo it holds only a hint, and nothing about
        /// the style is shown.
        /// </summary>
        private StackPanel BuildDetailResults(StyleLibraryStyle style, StyleLibraryPhoto? photo)
        {
            StackPanel results = new() { Name = "StyleLibraryDetailResults", Spacing = 16 };
            if (photo is null)
            {
                results.Children.Add(T("还没有照片。点击“编辑风格”添加穿搭参考图。", 14));
                return results;
            }

            // Handlers below run long after this panel is built, so they carry this snapshot.
            // Watch compares it with detailVersion and skips polling once another detail view has
            // been built.
            int version = detailVersion;
            if (photo.Status != "SUCCEEDED")
            {
                // The extract button shows for any photo that has not succeeded, unless an
                // extraction is pending with a known job. Examples: PENDING or FAILED gives an
                // enabled button; RUNNING with no JobId gives the button disabled by the check
                // below.
                if (!Pending(photo) || string.IsNullOrWhiteSpace(photo.JobId))
                {
                    Button extract = B(
                        "提取搭配品",
                        "StyleLibraryExtractCurrent",
                        () =>
                        {
                            // The handler returns a completed task at once, and the extraction
                            // itself goes through Run. The style and photo used are the ones
                            // captured when the panel was built.
                            Run(async () =>
                            {
                                StyleLibraryStyle submitted = await client.ExtractAsync(style.StyleId, photo.PhotoId, lifetime.Token);
                                Check();
                                Update(submitted);
                                await Watch(submitted.StyleId, version);
                            });
                            return Task.CompletedTask;
                        });
                    extract.Classes.Add("primary");
                    extract.HorizontalAlignment = HorizontalAlignment.Right;
                    extract.IsEnabled = !Pending(photo);
                    results.Children.Add(extract);
                }
            }

            // Looks at every photo in the style, not only the current one, so the banner reports
            // the whole group's analysis.
            StyleLibraryPhoto[] analyzingPhotos = [.. style.Photos.Where(AnalysisPending)];
            if (analyzingPhotos.Length > 0)
            {
                // A single RESULT_UNKNOWN photo turns the whole banner into the interrupted
                // wording and drops the progress bar. Example: three analysing photos, one
                // unknown, gives the interrupted title with no photo count.
                bool unknown = analyzingPhotos.Any(p => p.AnalysisStatus == "RESULT_UNKNOWN");
                TextBlock progressTitle = T(
                    unknown
                        ? "分析中断 · 未收到上游结果"
                        : $"正在分析风格 · {analyzingPhotos.Length} 张照片",
                    18);
                progressTitle.FontWeight = Avalonia.Media.FontWeight.SemiBold;
                StackPanel progressText = Col(
                    progressTitle,
                    T(
                        unknown
                            ? "上游响应超时或连接中断，当前请求已停止等待，费用尚未结算。"
                            : "正在分析穿搭内容、拍摄与背景风格，完成后自动显示结果。",
                        13),
                    T(
                        unknown
                            ? "请联系管理员确认原请求后重试，避免重复计费。"
                            : "离开页面仍会继续处理，无需再次点击或付费。",
                        12));
                progressText.Spacing = 6;
                Grid progressRow = new()
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 14,
                };
                if (!unknown)
                {
                    progressRow.Children.Add(new ProgressBar
                    {
                        Name = "StyleLibraryAnalysisProgress",
                        IsIndeterminate = true,
                        Width = 30,
                        MinWidth = 30,
                        MaxWidth = 30,
                        Height = 6,
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                }
                // The text always sits in the star column. Without the progress bar, the Auto
                // column has no content and takes no width.
                Grid.SetColumn(progressText, 1);
                progressRow.Children.Add(progressText);
                Border progress = new()
                {
                    Name = "StyleLibraryAnalysisBanner",
                    Child = progressRow,
                    Padding = new Thickness(18),
                    CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(1),
                    Background = Brush.Parse("#339C8DF6"),
                    BorderBrush = Brush.Parse("#B7A6F9"),
                };
                // A polite live region lets screen readers announce banner changes without
                // interrupting the user.
                AutomationProperties.SetLiveSetting(progress, AutomationLiveSetting.Polite);
                results.Children.Add(progress);
            }

            // A true result from the lightweight section suppresses both the aggregate analysis
            // and the per-photo analysis below.
            bool addedLightweight = AddLightweightResults(results, style, photo);
            // The aggregate section needs Analysis to be a JSON object. Summary and traits are
            // each optional and are rendered only when present.
            if (!addedLightweight && style.Analysis.ValueKind == JsonValueKind.Object)
            {
                AddAnalysisOverview(results, style);
                results.Children.Add(T($"整组风格分析 · {style.Photos.Count} 张参考图", 20));
                if (style.Analysis.TryGetProperty("summary", out JsonElement aggregateSummary))
                {
                    AddMeaningful(results, aggregateSummary);
                }
                if (style.Analysis.TryGetProperty("traits", out JsonElement aggregateTraits))
                {
                    AddMeaningful(results, aggregateTraits);
                }
                results.Children.Add(T("新款引用时使用整组原图与综合分析。下方为当前照片的单图细节。", 12));
            }

            // The per-photo section is also skipped when the V4 projection applies to the style's
            // analysis.
            if (!addedLightweight && !StyleAnalysisV4Projection.Applies(style.Analysis))
            {
                results.Children.Add(T("当前照片分析", 20));
                if (!string.IsNullOrWhiteSpace(photo.AnalysisError))
                {
                    results.Children.Add(T(photo.AnalysisError, 14));
                }
                if (!string.IsNullOrWhiteSpace(photo.Summary))
                {
                    results.Children.Add(T(photo.Summary, 14));
                    if (photo.Traits.ValueKind == JsonValueKind.Array)
                    {
                        // String traits are grouped by the text before the full-width bar. Text
                        // without a bar goes under a default heading. Example: "A｜B" and "A｜C"
                        // give heading "A" with lines "B" and "C". Blank and null strings are
                        // dropped first.
                        foreach (IGrouping<string, string> group in photo.Traits
                            .EnumerateArray()
                            .Where(t => t.ValueKind == JsonValueKind.String)
                            .Select(t => t.GetString() ?? "")
                            .Where(t => !string.IsNullOrWhiteSpace(t))
                            .GroupBy(t => t.Contains('｜') ? t[..t.IndexOf('｜')] : "风格细节"))
                        {
                            TextBlock heading = T(group.Key, 17);
                            heading.FontWeight = Avalonia.Media.FontWeight.SemiBold;
                            results.Children.Add(heading);
                            foreach (string item in group)
                            {
                                results.Children.Add(T(item.Contains('｜') ? item[(item.IndexOf('｜') + 1)..] : item, 14));
                            }
                        }

                        // Non-string trait entries are rendered recursively after all grouped
                        // strings, so they never appear under a heading.
                        foreach (JsonElement trait in photo.Traits.EnumerateArray().Where(t => t.ValueKind != JsonValueKind.String))
                        {
                            AddMeaningful(results, trait);
                        }
                    }
                    else
                    {
                        AddMeaningful(results, photo.Traits);
                    }

                    results.Children.Add(T("这张参考图与风格分析可在商品的搭配方案中选用。", 12));
                }
                else if (!AnalysisPending(photo))
                {
                    // Shown only when the photo has no summary and its analysis is not pending.
                    // Prices of 0 or 50 cents are quoted exactly; any other value gets the wording
                    // that asks the user to confirm the quote.
                    results.Children.Add(T(
                        style.LightweightAnalysisPriceCent is 0 or 50
                            ? $"点击“提取风格”，一起分析穿搭内容、拍摄风格与背景风格。本次整组共 {style.LightweightAnalysisPriceCent} 分，多张照片不加收。"
                            : "点击“提取风格”，确认当前整组报价后分析穿搭、拍摄与背景风格。",
                        14));
                }
            }

            if (!string.IsNullOrWhiteSpace(style.Summary))
            {
                results.Children.Add(T("整组风格描述", 16));
                results.Children.Add(T(style.Summary, 14));
            }
            results.Children.Add(B("编辑风格描述", "StyleLibraryEditSummary", () => EditSummary(style)));

            // Extraction status heading. Succeeded photos skip it and go straight to the accessory
            // list.
            if (photo.Status != "SUCCEEDED")
            {
                results.Children.Add(T("搭配品 · " + PhotoStatus(photo), 18));
            }
            if (!string.IsNullOrWhiteSpace(photo.Error))
            {
                results.Children.Add(T(photo.Error, 14));
            }

            // A pending photo with a job id gets a query button. It passes the job to Watch, which
            // recovers it from the server instead of submitting again.
            bool recovering = false;
            if (Pending(photo))
            {
                string? job = photo.JobId;
                if (!string.IsNullOrEmpty(job))
                {
                    results.Children.Add(T("原任务会继续处理。查询进度不会重新提交图片，也不会再次扣费。", 14));
                    results.Children.Add(B("查询原任务", "StyleLibraryRecover", () => Run(async () =>
                    {
                        await Watch(style.StyleId, version, job);
                    })));
                    recovering = true;
                }
            }
            // The saved-photo hint appears only for unfinished photos where no recovery button was
            // offered.
            if (!recovering && photo.Status != "SUCCEEDED")
            {
                results.Children.Add(T("照片已保存。选择需要的照片提取，提交前确认张数和费用。", 14));
            }

            // Accessory selection exists only for succeeded photos. Every other status ends the
            // panel here.
            if (photo.Status != "SUCCEEDED")
            {
                return results;
            }

            results.Children.Add(T("照片中的搭配品", 20));
            // Pairs each check box with its item. Both the save handler and every box's change
            // handler read this list.
            List<(CheckBox Box, StyleLibraryItem Item)> selections = [];
            bool submitting = false;
            // The action passed here does nothing. Saving is attached through the Click handler
            // below, and the button starts disabled until a box is ticked.
            Button save = B("保存到我的搭配品 · 免费", "StyleLibrarySaveAccessories", () => Task.CompletedTask);
            save.Classes.Add("primary");
            save.IsEnabled = false;
            save.Click += async (_, _) =>
            {
                // The flag stops a second click from submitting again while the first save is
                // still awaited.
                if (submitting)
                {
                    return;
                }
                // Items already saved are left out even if their box is ticked. If nothing
                // remains, a message is shown and nothing is sent.
                StyleLibraryItem[] chosen = [.. selections.Where(p => p.Box.IsChecked == true && !p.Item.Saved).Select(p => p.Item)];
                if (chosen.Length == 0)
                {
                    status.Text = "选择一个尚未保存的搭配品。";
                    return;
                }
                submitting = true;
                save.IsEnabled = false;
                owner.vm.StatusBar = "正在保存搭配品…";
                try
                {
                    StyleLibraryStyle updated = await client.SaveAccessoriesAsync(
                        style.StyleId,
                        chosen.Select(i => i.ItemId),
                        Guid.CreateVersion7().ToString("D"),
                        lifetime.Token);
                    Check();
                    Update(updated);
                    owner.vm.StatusBar = $"已保存 {chosen.Length} 件搭配品到风格库。";
                }
                catch (Exception ex) when (Owns())
                {
                    // Errors are reported only while Owns() holds. The button is re-enabled from
                    // the current ticks. After a success it stays disabled until a box changes.
                    status.Text = "保存搭配品失败。" + ex.Message;
                    save.IsEnabled = selections.Any(p => p.Box.IsChecked == true && !p.Item.Saved);
                }
                finally
                {
                    submitting = false;
                }
            };

            WrapPanel choices = new() { Orientation = Orientation.Horizontal };
            // One card per candidate item. The image is fed by the accessory photo loader, with a
            // thumbnail loader also supplied.
            foreach (StyleLibraryItem item in StyleAccessoryCandidates.ForPhoto(style, photo))
            {
                Image image = new() { Name = "StyleLibraryResultImage-" + item.ItemId, Width = 148, Height = 148, Stretch = Avalonia.Media.Stretch.Uniform };
                AttachPreview(
                    image,
                    c => client.AccessoryPhotoAsync(item, false, c),
                    false,
                    null,
                    c => client.ThumbnailAsync(item, c));
                // Items already saved keep a disabled, unticked box, and their caption says so
                // instead of naming the category.
                CheckBox box = new()
                {
                    Name = "StyleLibrarySaveChoice-" + item.ItemId,
                    Content = item.Name,
                    IsEnabled = !item.Saved,
                    IsChecked = false,
                    MaxWidth = 170,
                };
                selections.Add((box, item));
                // Each toggle rescans every pair, so the save button reflects the whole selection,
                // not only this box.
                box.IsCheckedChanged += (_, _) =>
                    save.IsEnabled = selections.Any(p => p.Box.IsChecked == true && !p.Item.Saved);
                StackPanel card = new() { Name = "StyleLibraryResultCard-" + item.ItemId, Width = 170, Spacing = 6, Margin = new Thickness(0, 0, 8, 12) };
                card.Children.Add(new Border { Child = image, Background = Brushes.White, CornerRadius = new CornerRadius(8) });
                card.Children.Add(box);
                card.Children.Add(T(item.Saved ? "已在我的搭配品" : AccessoryPickerState.CategoryLabel(item.Category), 12));
                choices.Children.Add(card);
            }
            // With no candidates a message is added, and the empty wrap panel and disabled save
            // button still follow.
            if (StyleAccessoryCandidates.ForPhoto(style, photo).Count == 0)
            {
                results.Children.Add(T("这张照片没有可保存的搭配品。", 14));
            }
            results.Children.Add(choices);
            results.Children.Add(save);
            results.Children.Add(T("保存已有提取结果不额外收费，可在其他风格中复用。", 12));
            return results;
        }

        /// <summary>
        /// Walks a JSON value depth-first and adds one line per non-blank string. Property names
        /// are dropped; numbers, booleans and nulls add nothing. Example: {"a":["x",""],"b":3} adds
        /// only "x".
        /// </summary>
        private static void AddMeaningful(StackPanel panel, JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.String)
            {
                if (!string.IsNullOrWhiteSpace(value.GetString()))
                {
                    panel.Children.Add(T(value.GetString()!, 14));
                }
            }
            else if (value.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement child in value.EnumerateArray()) AddMeaningful(panel, child);
            }
            else if (value.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty property in value.EnumerateObject()) AddMeaningful(panel, property.Value);
            }
        }

        private async Task EditSummary(StyleLibraryStyle style)
        {
            using OwnedForm dialog = new(this, "编辑风格描述", "StyleLibrarySummaryDialog");
            // The text is capped at 4000 characters and starts from the current summary.
            TextBox input = new()
            {
                Name = "StyleLibrarySummaryInput",
                Text = style.Summary,
                MaxLength = 4000,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 220,
            };
            dialog.Form.Children.Add(input);
            // The saved text is trimmed, and a null text becomes empty. After the patch the dialog
            // closes and the detail view is rebuilt from the server's copy.
            dialog.Form.Children.Add(B("保存描述", "StyleLibrarySummarySave", () => dialog.Run(async () =>
            {
                dialog.Check();
                StyleLibraryStyle updated = await client.PatchAsync(style.StyleId, null, input.Text?.Trim() ?? "", dialog.Cancellation.Token);
                dialog.Check();
                Update(updated);
                dialog.Window.Close();
                ShowDetail(updated);
            })));
            // The dialog is disposed by the using declaration once Show returns, whether the user
            // saved or cancelled.
            await dialog.Show(null, null, null, "取消");
        }

        private async Task ChangeTrash(StyleLibraryStyle style)
        {
            // A style already in the trash is restored at once, with no confirmation, and the list
            // view is shown.
            if (style.DeletedAt > 0)
            {
                Check();
                StyleLibraryStyle restored = await client.RestoreAsync(style.StyleId, lifetime.Token);
                Check();
                Update(restored);
                ShowList();
                return;
            }
            AppDialogResult result = await AppDialogs.ShowAsync(owner, new AppDialogRequest(
                "删除风格",
                $"将“{style.Name}”移入回收站？照片与分析会保留，可以恢复。已保存的搭配品和已有成图不受影响。",
                AppDialogKind.Danger,
                "移入回收站", null, "取消", null, null,
                "StyleLibraryTrashDialog", "StyleLibraryTrashConfirm", "StyleLibraryTrashDialogCancel"), Owns, lifetime.Token);
            Check();
            // Any result other than the primary button, such as cancel, leaves the style
            // untouched.
            if (result is not AppDialogResult.Primary)
            {
                return;
            }
            StyleLibraryStyle deleted = await client.DeleteAsync(style.StyleId, lifetime.Token);
            Check();
            Update(deleted);
            ShowList();
        }

        // Puts the server's copy of a style in place of the listed one; a style with a positive
        // DeletedAt moves to the trash list, any other to the styles list.
        private void Update(StyleLibraryStyle style)
        {
            // The index is looked up in the destination list before removal, so a style that stays
            // in the same list keeps its position. Example: an active style at index 2 returns to
            // index 2. A style moving to trash has no index there and is inserted at the front.
            var index = (style.DeletedAt > 0 ? trash : styles).FindIndex(s => s.StyleId == style.StyleId);
            // Removing from both lists keeps a style from ever appearing in both.
            styles.RemoveAll(s => s.StyleId == style.StyleId);
            trash.RemoveAll(s => s.StyleId == style.StyleId);
            if (index >= 0) (style.DeletedAt > 0 ? trash : styles).Insert(index, style);
            else (style.DeletedAt > 0 ? trash : styles).Insert(0, style);
        }

        // A photo whose extraction was submitted and has not settled: every status but succeeded,
        // failed and not yet extracted, as PhotoStatus reads an unrecognised status as extracting.
        private static bool Pending(StyleLibraryPhoto photo) => photo.Status is not ("SUCCEEDED" or "FAILED" or "PENDING");

        // A photo whose analysis is still in flight or unconfirmed: the same states that keep
        // StyleLightweightPresentation.Ready from reporting a style ready.
        private static bool AnalysisPending(StyleLibraryPhoto photo)
            => photo.AnalysisStatus is "QUEUED" or "RUNNING" or "PREPARING" or "GENERATING" or "RESULT_UNKNOWN" or "RESPONSE_RECEIVED";

        // A style analysed before version 5: it holds an analysis, but not the V5 lightweight one.
        private static bool NeedsV5(StyleLibraryStyle style)
            => !StyleLightweightPresentation.Applies(style) && style.Analysis.ValueKind == JsonValueKind.Object;

        // Reads the library again: owned styles (a positive DeletedAt puts one in the trash tab),
        // saved items and public styles, then rebuilds the header count and the list.
        internal Task Refresh() => Run(async () =>
        {
            // The three reads run one after another, with Check after each, before any list is
            // replaced.
            var all = await client.ListAsync(lifetime.Token);
            Check();
            var accessories = await client.AccessoriesAsync(lifetime.Token);
            Check();
            var shared = await client.PublicListAsync(lifetime.Token);
            Check();
            // A DeletedAt of zero or less counts as active.
            styles = all.Where(s => s.DeletedAt <= 0).ToList();
            trash = all.Where(s => s.DeletedAt > 0).ToList();
            items = accessories.ToList();
            publicStyles = shared.ToList();
            counts.Text = $"{styles.Count} 个风格 · {items.Count} 件搭配品";
            ShowList();
        });

        // One polling pass: re-reads each style with a photo still extracting or analysing, then
        // shows the list or the selected style again with the server's copies.
        private async Task Track()
        {
            // The flag stays set for the whole pass, including when it fails.
            trackingBusy = true;
            try
            {
                // The snapshot is needed because Update edits styles during the loop, and changing
                // a List while enumerating it throws. Only active styles are polled; trashed ones
                // are not.
                foreach (var style in styles.Where(s => s.Photos.Any(p => Pending(p) || AnalysisPending(p))).ToArray())
                {
                    var latest = await client.GetAsync(style.StyleId, lifetime.Token);
                    Check();
                    Update(latest);
                    // Keeps the selected style pointing at the fresh copy, so the redraw below
                    // shows server state.
                    if (selected?.StyleId == latest.StyleId) selected = latest;
                }
                // Redraws once after all styles are re-read.
                if (selected is null) ShowList(); else ShowDetail(selected);
            }
            catch (OperationCanceledException) when (!Owns()) { }
            catch (Exception exception) { if (Owns()) status.Text = TaskDiagnostics.Redact(exception.Message); }
            finally { trackingBusy = false; }
        }

        // Follows an extraction: a known job is recovered from the server (nothing is submitted
        // again), then the pending photos are read again by Track, which the tracking timer
        // repeats until they settle.
        private async Task Watch(string styleId, int version, string? job = null)
        {
            // Recovery runs only with a job id; a plain extraction goes straight to the version
            // check.
            if (!string.IsNullOrEmpty(job))
            {
                var recovered = await client.RecoverAsync(styleId, job, lifetime.Token);
                Check();
                Update(recovered);
            }
            // Polls only if no newer detail view was built since the panel that started this call.
            if (detailVersion == version) await Track();
        }

        // The error line takes room only while it holds text.
        private void UpdateStatusVisible(AvaloniaPropertyChangedEventArgs e)
        {
            // Reacts only to changes of the text, ignoring every other property change.
            if (e.Property == TextBlock.TextProperty) status.IsVisible = !string.IsNullOrEmpty(status.Text);
        }
    }
}
