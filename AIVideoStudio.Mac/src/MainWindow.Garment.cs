/*
 * Builds the garment "style and generation" drawer once and caches it, then handles choosing a
 * styling model and starting a style analysis. GenerationPanel assembles a three-row layout: a
 * header, a scrolling form, and a pinned footer with the fee and generate button. The panel shares
 * many fields with the rest of the view, such as selectedStyles, stylingModel and
 * generationScroll. PickStylingModel and AnalyzeStyles both capture the garment and revision
 * before awaiting, and recheck them after each await so results are not applied to a garment that
 * has since changed. AnalyzeStyles confirms with the user and then queues one ANALYSIS request
 * through StartBatch.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// The first call builds the whole control tree and stores it in generationControls. Later
        /// calls only re-render the style choices and return the same Border, so the event handlers
        /// and Loaded hooks below are attached only once.
        /// </summary>
        private Control GenerationPanel()
        {
            if (generationControls is not null)
            {
                RenderStyleChoices();
                return generationControls;
            }
            generationStage.Name = "GarmentGenerationStage";
            generationFeeDetail.Name = "GarmentGenerationFeeDetail";
            analyzeButton = Action("GarmentAnalyze", "分析风格 · 20分", AnalyzeStyles);
            analyzeButton.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom;
            analyzeButton.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            boardsButton = Action("GarmentGenerateBoards", "生成搭配图", GenerateBoards);
            // Declared as null before the analyze-mode lambda so the lambda can capture it. It is
            // assigned further down, and the null-conditional calls cover a click that arrives
            // before then.
            Button? moreOptions = null;
            analyzeModeButton = Action("GarmentAnalyzeMode", "分析新风格", () =>
            {
                moreOptions?.Flyout?.Hide();
                return UseStyleSourceUploadAsync();
            });
            libraryModeButton = Action("GarmentChooseLibraryStyles", "从风格库选择", ChooseLibraryStyles);
            selectedLibraryStyleName.Name = "GarmentSelectedLibraryStyleName";
            var analysisOptions = new Grid
            {
                Name = "GarmentAnalysisOptions",
                ColumnDefinitions = new("90,*"),
                RowDefinitions = new("Auto,Auto"),
                ColumnSpacing = 10,
                RowSpacing = 8
            };
            // Both spinners get narrower repeat buttons once their template loads, so they fit the
            // 90-wide columns used for them.
            CompactWorkspaceNumber(styleCount);
            CompactWorkspaceNumber(variants);
            styleCount.Width = 90;
            var analysisCount = Column(Text("推荐风格数", 13, color: "#F2F3F5"), styleCount);
            analysisCount.Name = "GarmentAnalysisCount";
            analysisOptions.Children.Add(analysisCount);
            analysisOptions.Children.Add(analyzeButton);
            // Clears the analyze button's margin every time the options grid is resized, so the
            // button stays flush in its grid cell.
            analysisOptions.SizeChanged += (_, _) => { analyzeButton.Margin = new(0); };
            analyzeStyleOptions = analysisOptions;
            // Both the analyze block and the library block are built here. SetStyleSourceMode is
            // called after the rest of the panel exists and receives the current libraryStyleMode.
            libraryStyleOptions = Column(selectedLibraryStylePhoto, selectedLibraryStyleName, Action("GarmentChangeLibraryStyles", "点击更换风格", ChooseLibraryStyles));
            var stylingPicker = Action("GarmentStylingModel", "从模特库选择", PickStylingModel);
            stylingPicker.MinHeight = 64;
            // MinWidth comes from the theme button class and otherwise keeps
            // the model and clear buttons side by side on narrow workspaces.
            stylingPicker.MinWidth = 0;
            stylingPicker.Margin = new(0);
            stylingPicker.HorizontalAlignment = stylingPicker.HorizontalContentAlignment =
                Avalonia.Layout.HorizontalAlignment.Stretch;
            var stylingPickerContent = new Grid
            {
                ColumnDefinitions = new("40,*"),
                ColumnSpacing = 10
            };
            stylingModelPreview.Width = 40;
            stylingModelPreview.Height = 44;
            stylingModelName.FontWeight = FontWeight.SemiBold;
            // stylingModelPreview is a field that may already hold a chosen model's image, so the
            // placeholder icon is set only when no model is selected.
            if (stylingModel is null)
                stylingModelPreview.Content = OutlineIcon("模特库");
            stylingPickerContent.Children.Add(stylingModelPreview);
            var stylingPickerText = Column(stylingModelName, Text("从模特库选择，固定人物形象", 12, color: "#ADB4C7"));
            stylingPickerText.Spacing = 3;
            stylingPickerText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            stylingPicker.Content = stylingPickerText;
            // The preview takes the fixed 40-wide column 0 and the picker button stretches across
            // column 1.
            Grid.SetColumn(stylingPicker, 1);
            stylingPickerContent.Children.Add(stylingPicker);
            owner.AttachImagePreview(stylingModelPreview, StylingModelPreview, StylingModelPreviewOpen, null);
            stylingModelClear = Action("GarmentStylingModelClear", "取消", ResetStylingModelAsync);
            stylingModelClear.FontSize = 12;
            stylingModelClear.Padding = new(10, 8);
            stylingModelClear.Margin = new(0);
            stylingModelClear.VerticalAlignment =
                Avalonia.Layout.VerticalAlignment.Center;
            // The clear button is shown only while a model is set. ResetStylingModel and
            // PickStylingModel keep it in step afterwards.
            stylingModelClear.IsVisible = stylingModel is not null;
            var modelActions = new Grid
            {
                ColumnDefinitions = new("*,Auto"),
                ColumnSpacing = 8
            };
            modelActions.Children.Add(stylingPickerContent);
            Grid.SetColumn(stylingModelClear, 1);
            modelActions.Children.Add(stylingModelClear);
            var sourceActions = new Grid
            {
                ColumnDefinitions = new("*,Auto"),
                ColumnSpacing = 8
            };
            sourceActions.Children.Add(libraryModeButton);
            // Its own action does nothing; the button works only through its flyout, which holds
            // the analyze-mode button.
            moreOptions = Action(
                "GarmentMoreStyleOptions", "更多风格选项",
                () => Task.CompletedTask);
            moreOptions.Flyout = new Flyout { Content = analyzeModeButton };
            // Clicking the analyze-mode button closes this flyout. The flyout is also closed
            // inside that button's own action before the upload begins.
            analyzeModeButton.Click += (_, _) => moreOptions.Flyout?.Hide();
            Grid.SetColumn(moreOptions, 1);
            sourceActions.Children.Add(moreOptions);
            analyzeModeButton.Padding = libraryModeButton.Padding = new(6);
            analyzeModeButton.Margin = libraryModeButton.Margin = new(0);
            analyzeModeButton.HorizontalAlignment = libraryModeButton.HorizontalAlignment =
                Avalonia.Layout.HorizontalAlignment.Stretch;
            analyzeModeButton.MinWidth = libraryModeButton.MinWidth = 0;
            var pairOptions = new Grid
            {
                ColumnDefinitions = new("*,*"),
                ColumnSpacing = 12
            };
            pairOptions.Children.Add(Column(Text("出图颜色", 13, color: "#F2F3F5"), productColorChoice,
                productColorFallback));
            stylingGender.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            stylingGender.MinWidth = 0;
            var genderOption = Column(Text("搭配对象", 13, color: "#F2F3F5"), stylingGender);
            Grid.SetColumn(genderOption, 1);
            pairOptions.Children.Add(genderOption);
            styleSelectedCount.Name = "GarmentStyleSelectedCount";
            styleSelectedCount.VerticalAlignment =
                Avalonia.Layout.VerticalAlignment.Center;
            var chooseStylesHeader = new Grid
            {
                ColumnDefinitions = new("*,Auto"),
                ColumnSpacing = 8
            };
            var chooseStyles = Text("选择出图风格", 14, color: "#F2F3F5");
            chooseStyles.FontWeight = FontWeight.SemiBold;
            chooseStylesHeader.Children.Add(chooseStyles);
            Grid.SetColumn(styleSelectedCount, 1);
            chooseStylesHeader.Children.Add(styleSelectedCount);
            selectAllStyles = Action("GarmentSelectAllStyles", "全选", () =>
            {
                // Unions every rendered card key into the selection, so with 3 cards and 1
                // selected the set grows to 3. styleChoicesSignature is cleared before the
                // re-render, and the fee is recomputed for the larger selection.
                selectedStyles.UnionWith(styleChoiceCards.Keys); styleChoicesSignature = null;
                RenderStyleChoices();
                UpdateGenerationFee();
                return Task.CompletedTask;
            });
            selectAllStyles.FontSize = 12;
            selectAllStyles.Padding = new(8, 6);
            selectAllStyles.MinHeight = 36;
            selectAllStyles.MinWidth = 0;
            selectAllStyles.Margin = new(0);
            styleBatch.MinWidth = 0;
            styleBatch.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            var selectStylesHeader = new Grid
            {
                ColumnDefinitions = new("*,Auto"),
                ColumnSpacing = 8
            };
            selectStylesHeader.Children.Add(styleBatch);
            Grid.SetColumn(selectAllStyles, 1);
            selectStylesHeader.Children.Add(selectAllStyles);
            styleResultStatus.Name = "GarmentStyleResultStatus";
            var styleRequest = Column(
                chooseStylesHeader, selectedStyleChips, styleResultStatus,
                selectStylesHeader, styleChoices);
            styleRequest.Spacing = styleChoices.Spacing = 10;
            // Sections run top to bottom in the order the user works: pairing settings, style
            // source, style request, plan, and progress.
            var panel = Column(
                Text("先选素材，再选风格，最后确认生成。分析方案和生成成图分别计费，关闭确认不会提交。",
                    11, color: "#ADB4C7"),
                Column(Text("搭配设置", 14, color: "#F2F3F5"), pairOptions, stylingGenderHint,
                    modelActions),
                Column(Text("风格来源", 14, color: "#F2F3F5"), sourceActions,
                    analyzeStyleOptions, libraryStyleOptions),
                styleRequest,
                Column(Text("方案规划", 14, color: "#F2F3F5"),
                    Text("可先查看和调整完整搭配方案，再单独确认每张成图。", 11, color: "#ADB4C7"),
                    Action("GarmentDirectorPlan", "先看搭配方案 · 20分", StartDirectorPlanAsync),
                    Action("GarmentDirectorRecords", "查看已保存方案", ShowDirectorRecords)),
                Action("GarmentProgress", "生成进度 / 查询原任务", ShowGenerationProgress));
            panel.Spacing = 18;
            // Keep the right Action Panel away from the left form's
            // scrollbar so the two scroll containers never visually run
            // together on narrow windows.
            panel.Margin = new(0, 0, 16, 0);
            // The journal error is checked only while the panel is built, because later calls
            // return the cached tree.
            if (journalError is not null) panel.Children.Add(Text(journalError, 13, color: "#F0A894"));
            // Row 0 is the drawer header and row 1 the scrolling form. Row 2 is the footer, which
            // stays outside the scroll viewer so the fee and generate button remain visible.
            var style = new Grid { RowDefinitions = new("Auto,*,Auto"), RowSpacing = 12 };
            var drawerHeader = new Grid
            {
                Name = "GarmentGenerationHeader",
                ColumnDefinitions = new("*,Auto,Auto"),
                ColumnSpacing = 8
            };
            var drawerTitle = Text("风格与生成", 18, color: "#F2F3F5");
            drawerTitle.FontWeight = FontWeight.SemiBold;
            drawerHeader.Children.Add(drawerTitle);
            var backToTop = Action("GarmentStyleSettingsTop", "回顶部", () =>
            {
                // generationScroll is assigned below before the panel is returned, so this null
                // check only matters if the button is clicked earlier.
                generationScroll?.ScrollToHome();
                return Task.CompletedTask;
            });
            backToTop.Height = backToTop.MinHeight = 32;
            backToTop.Padding = new(8, 4);
            backToTop.Margin = new(0);
            Grid.SetColumn(backToTop, 1);
            drawerHeader.Children.Add(backToTop);
            drawerClose = Action("GarmentStyleDrawerClose", "关闭", CloseGenerationDrawerAsync);
            drawerClose.Height = drawerClose.MinHeight = 32;
            drawerClose.Padding = new(8, 4);
            drawerClose.Margin = new(0);
            Grid.SetColumn(drawerClose, 2);
            drawerHeader.Children.Add(drawerClose);
            style.Children.Add(drawerHeader);
            generationScroll = new ScrollViewer
            {
                Name = "GarmentStylePanelScroll",
                Content = panel,
                Focusable = true,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            };
            Grid.SetRow(generationScroll, 1);
            style.Children.Add(generationScroll);
            variants.Width = 90;
            var count = new Grid { ColumnDefinitions = new("*,90"), ColumnSpacing = 8 };
            count.Children.Add(Text("每个风格生成几张", 13, color: "#F2F3F5"));
            Grid.SetColumn(variants, 1);
            count.Children.Add(variants);
            generationFee.Name = "GarmentGenerationFeeSummary";
            generationTotalFee.Name = "GarmentGenerationTotalFee";
            generationTotalFee.FontWeight = FontWeight.SemiBold;
            generationFee.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            // The fee summary, detail and total text blocks are fields, so UpdateGenerationFee can
            // change them after the panel is built.
            var fee = owner.SharedFeeSummary(
                "GarmentGenerationFeeSummaryCard", generationFee,
                generationFeeDetail, generationTotalFee);
            var footer = Column(new Border { Height = 1, Background = Avalonia.Media.Brush.Parse("#12FFFFFF") }, count, fee, boardsButton);
            footer.Name = "GarmentGenerationFooter";
            footer.Spacing = 10;
            var footerBar = owner.SharedActionBar("GarmentGenerationFooterBar", footer);
            boardsButton.Classes.Add("primary");
            boardsButton.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            Grid.SetRow(footerBar, 2);
            style.Children.Add(footerBar);
            // Source mode and style choices are applied only after every control they touch has
            // been created.
            SetStyleSourceMode(libraryStyleMode);
            RenderStyleChoices();
            var stageBar = owner.SharedStageBar(
                "GarmentGenerationStageBar", generationStage,
                "素材、风格和费用确认按顺序完成，关闭确认不会提交。");
            // Keep the ribbon inside the scroll host but first in top-to-
            // bottom order.
            panel.Children.Insert(0, stageBar);
            return generationControls = new Border
            {
                Name = "GarmentActionPanel", Child = style, Background = Avalonia.Media.Brush.Parse("#242831"),
                BorderBrush = Avalonia.Media.Brush.Parse("#343B4A"), BackgroundSizing = BackgroundSizing.OuterBorderEdge,
                BorderThickness = new(1), CornerRadius = new(12), Padding = new(14)
            };
        }
        /// <summary>
        /// Template parts such as RepeatButton and PART_TextBox exist only after the control has
        /// loaded, so the resizing waits for Loaded. A template without PART_TextBox just skips the
        /// padding change.
        /// </summary>
        private static void CompactWorkspaceNumber(NumericUpDown number)
        {
            number.Loaded += (_, _) =>
            {
                foreach (var button in number.GetVisualDescendants().OfType<RepeatButton>())
                {
                    button.Width = button.MinWidth = 22;
                    button.Padding = new(3, 4);
                }
                var text = number.GetVisualDescendants().OfType<TextBox>()
                    .FirstOrDefault(textBox => textBox.Name == "PART_TextBox");
                if (text is not null) text.Padding = new(6);
            };
        }
        // Detach the preview first so it never points at a disposed
        // native bitmap.
        private void ClearStylingModelPhoto()
        {
            // The steps run in this order: clear the Image source and the preview content, dispose
            // the bitmap, then forget the path.
            if (stylingModelPreview.Content is Image image) image.Source = null;
            stylingModelPreview.Content = null;
            stylingModelBitmap?.Dispose();
            stylingModelBitmap = null;
            stylingModelPath = null;
        }
        /// <summary>
        /// Returns the picker to its "no model" state. It shows the placeholder icon again, hides
        /// the clear button, and re-enables the gender selector before calling
        /// RestoreStylingGender.
        /// </summary>
        private void ResetStylingModel()
        {
            stylingModel = null;
            ClearStylingModelPhoto();
            stylingModelPreview.Content = OutlineIcon("模特库");
            stylingModelName.Text = "指定模特（可选）";
            if (stylingModelClear is not null) stylingModelClear.IsVisible = false;
            stylingGender.IsEnabled = true;
            RestoreStylingGender();
        }
        /// <summary>
        /// Uses the injected GarmentModelPicker when one is set and otherwise the shared library
        /// picker. Both receive the view's lifetime token.
        /// </summary>
        private async Task PickStylingModel()
        {
            // Captures the garment and its detail revision so CheckOwnership can reject results
            // after the user has moved to another garment or revision.
            var requestedGarment = garment; var version = detailRevision;
            var picked = owner.GarmentModelPicker is null
                ? await owner.PickLibraryModelAsync(lifetime.Token, false, false)
                : await owner.GarmentModelPicker(lifetime.Token);
            // Ownership is checked before the null test, so a cancelled pick on a stale garment
            // still goes through CheckOwnership.
            CheckOwnership(requestedGarment, version); if (picked is null) return;
            await using var stream = File.OpenRead(picked.Value.Path);
            // Hashes the picked file with SHA256. Convert.ToHexString gives uppercase hex, so the
            // comparison with the stored hash ignores case and a lowercase stored value still
            // matches.
            var actual = Convert.ToHexString(
                await SHA256.HashDataAsync(stream, lifetime.Token));
            // Hashing awaited again, so ownership is rechecked before anything is changed.
            CheckOwnership(requestedGarment, version);
            if (!actual.Equals(picked.Value.Model.Sha256,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "模特原图完整性验证失败，请重新选择。");
            // The model and its gender are applied first. The previous bitmap is then released
            // before the new one is loaded, so only one bitmap stays alive.
            stylingModel = picked.Value.Model; ApplyStylingModelGender(); ClearStylingModelPhoto();
            // Do not clip the body/face cue: keep the complete selected
            // model inside the thumbnail while the control remains compact.
            stylingModelBitmap = new Bitmap(picked.Value.Path);
            stylingModelPath = picked.Value.Path;
            var stylingImage = new Image { Source = stylingModelBitmap };
            stylingImage.Width = 40;
            stylingImage.Height = 44;
            // Uniform stretch scales the whole image to fit inside 40 by 44 without cropping it.
            stylingImage.Stretch = Stretch.Uniform;
            stylingModelPreview.Content = stylingImage;
            stylingModelName.Text = stylingModel.Name;
            if (stylingModelClear is not null) stylingModelClear.IsVisible = true;
        }
        /// <summary>
        /// Queues a style analysis for the current garment after the user confirms the 20-point
        /// charge. A second request is blocked while one is being prepared or still running.
        /// </summary>
        private async Task AnalyzeStyles()
        {
            // Any ANALYSIS for this garment whose state is not SUCCEEDED, FAILED or CANCELLED
            // counts as in flight, and the method returns without a message.
            if (generationPreparing || pending.Any(x =>
                x.Garment == garment && x.Kind == "ANALYSIS"
                && x.State is not ("SUCCEEDED" or "FAILED" or "CANCELLED")))
                return;
            // Confirmation may stay open while the grid assets finish
            // loading. Carry the selection into every later check so a
            // returning user cannot upload/pay for an image list that
            // was changed behind an open modal.
            string id = garment; var version = detailRevision;
            // catalogGeneration is captured with the garment and revision so CheckCatalog can
            // detect a changed image list behind the open dialog.
            var selectionVersion = catalogGeneration;
            // An empty spinner falls back to 5. The decimal-to-int cast drops any fraction, so 3.0
            // becomes 3.
            var count = (int)(styleCount.Value ?? 5M);
            // Pair mode index 1 targets primaryRole. Any other index, or no pair mode selector,
            // falls back to Scope(product).
            var target = pairMode?.SelectedIndex == 1 ? primaryRole : Scope(product);
            var gender = Gender;
            // generationPreparing blocks re-entry and is shown through UpdateGenerationFee. The
            // finally block clears it and refreshes the fee only if the view is still Active.
            generationPreparing = true; UpdateGenerationFee();
            try
            {
                // Sources are confirmed only when none have been prepared yet.
                if (primarySources.Length == 0) await ConfirmReferences();
                CheckCatalog(id, version, selectionVersion);
                // The sources are copied and the companions cloned after the check, so later edits
                // cannot change the request that is queued.
                var sources = primarySources.ToArray();
                var companions = CloneCompanions(preparedCompanions);
                // A declined dialog returns here, and the finally block still resets the preparing
                // flag.
                if (!await Dialog("分析搭配风格", Text(
                        $"{count}个风格 · {ScopeLabel(target)} · {(gender == "MALE" ? "男生" : "女生")}\n本次分析20分。", 16, color: "#F2F3F5"),
                        "GarmentAnalyzeConfirm", "确认分析 · 20分"))
                    return;
                // Checked again because the dialog can stay open while the selection changes.
                CheckCatalog(id, version, selectionVersion);
                // Each analysis gets a fresh GUID and starts in the READY state with the captured
                // count, target and gender.
                await StartBatch(new PendingRequest[] { new(id, "ANALYSIS", Guid.NewGuid().ToString(), sources, count,
                    null, null, "READY", target, null, gender, 10, null, 1, 1, companions) });
            }
            finally { generationPreparing = false; if (Active) UpdateGenerationFee(); }
        }
    }
}
