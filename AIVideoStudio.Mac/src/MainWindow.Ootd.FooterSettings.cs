/*
 * Builds the fixed footer of the outfit page and keeps the page's widgets in step with the ootd*
 * fields shared across the MainWindow partial class. Control events in the footer follow one
 * pattern: read the combo boxes and title into fields (ReadOotdSettings), rebuild the dependent
 * views (RefreshOotdUi), then save the project. RefreshOotdUi redraws the asset strip, the
 * identity preview, the price line and the primary button's label and enabled state, and finishes
 * by calling RefreshOotdResult. RefreshOotdResult redraws the result area in one of three states:
 * no recipe yet, a list of planned looks, or a gallery of scene tiles. Prices are worked out in
 * cents by OotdQuoteNumbers.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AIVideoStudio.App.Platform;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    // 搭配右侧独立页脚。它的配置完全放进左侧输入区，右侧卡片区只允许滚动；右下角保留主按钮。
    private Control OotdFooter()
    {
        // Five columns hold the title, resolution, duration, look count and a fixed 9:16 label.
        // The title gets the widest star share.
        var fields = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.4*,0.75*,0.7*,0.75*,0.6*"),
            ColumnSpacing = 10
        };

        ootdTitleBox = new TextBox
        {
            Name = "OotdTitle",
            Watermark = "例如：棕色麂皮夹克 OOTD",
            MaxLength = 50,
            MinHeight = 34
        };
        // Every edit re-reads all the settings, not just the title, and saves the project straight
        // away.
        ootdTitleBox.TextChanged += (_, _) => { ReadOotdSettings(); OotdSaveProject(); };
        ootdResolutionBox = new ComboBox
        {
            Name = "OotdResolution",
            ItemsSource = new[] { "720P", "1080P" },
            SelectedIndex = 0,
            MinHeight = 34,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        ootdDurationBox = new ComboBox
        {
            Name = "OotdDuration",
            ItemsSource = new[] { "10秒", "15秒", "30秒" },
            SelectedIndex = 0,
            MinHeight = 34,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Index 2 is the default. ReadOotdSettings maps it to 5 looks.
        ootdCountBox = new ComboBox
        {
            Name = "OotdLookCount",
            ItemsSource = new[] { "1 套", "3 套", "5 套", "10 套" },
            SelectedIndex = 2,
            MinHeight = 34,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        foreach (var combo in new[] { ootdResolutionBox, ootdDurationBox, ootdCountBox })
        {
            // Settings are read before the refresh, so the price and button state use the new
            // selection.
            combo.SelectionChanged += (_, _) => { ReadOotdSettings(); RefreshOotdUi(); OotdSaveProject(); };
        }

        // The title field is added without this helper because a Grid child with no column set
        // stays in column 0.
        void AddOotdField(Grid grid, Control field, int column)
        {
            Grid.SetColumn(field, column);
            grid.Children.Add(field);
        }
        fields.Children.Add(OotdField("任务名称", ootdTitleBox));
        AddOotdField(fields, OotdField("清晰度", ootdResolutionBox), 1);
        AddOotdField(fields, OotdField("时长", ootdDurationBox), 2);
        AddOotdField(fields, OotdField("生成套数", ootdCountBox), 3);
        AddOotdField(fields, OotdField("画幅", Text("9:16", 13, "#F2F3F5")), 4);
        // A blank task name gets a default built from the current look count and the local time.
        // For example, 5 looks at 14:30 on 3 March gives "OOTD-5套-0303-1430".
        if (string.IsNullOrWhiteSpace(ootdTaskName)) { ootdTaskName = $"OOTD-{ootdLookCount}套-{DateTime.Now:MMdd-HHmm}"; ootdTitleBox.Text = ootdTaskName; }

        // 左侧逻辑报价；右侧只放动作按钮。
        var quote = Column(Text("预计合计", 12, "#A2A7B0"), ootdQuote = Text("搭配图 5 张 = ¥2.50", 13, "#F2F3F5"));
        ootdQuote.Name = "OotdQuote";
        ootdPrimary = Button("生成搭配图", () => OotdPrimaryAsync());
        ootdPrimary.Name = "OotdPrimary";
        ootdPrimary.MinWidth = 168;
        ootdPrimary.Height = 36;
        ootdPrimary.Classes.Add("primary");
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto"), ColumnSpacing = 14, VerticalAlignment = VerticalAlignment.Bottom };
        actions.Children.Add(quote);
        Grid.SetColumn(ootdPrimary, 1);
        actions.Children.Add(ootdPrimary);

        var main = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 14 };
        main.Children.Add(fields);
        Grid.SetColumn(actions, 1);
        main.Children.Add(actions);

        ootdMusicCheck = new CheckBox { Name = "OotdMusicEnabled", Content = "卡点配乐", IsChecked = true };
        // Only an explicit true enables music. An indeterminate check state counts as off.
        ootdMusicCheck.IsCheckedChanged += (_, _) => { ootdMusicEnabled = ootdMusicCheck.IsChecked == true; RefreshOotdUi(); OotdSaveProject(); };
        ootdMusicBox = new ComboBox
        {
            Name = "OotdMusicTrack",
            MinWidth = 260,
            MaxWidth = 380,
            MinHeight = 32
        };
        ootdMusicBox.SelectionChanged += (_, _) =>
        {
            // Index 0 and no selection (-1) both clear the track id. Index n maps to
            // ootdMusicTracks[n - 1], so index 3 picks the third track. An index past the end of
            // the list leaves the previous id in place.
            if (ootdMusicBox.SelectedIndex <= 0) ootdMusicTrackId = "";
            else if (ootdMusicBox.SelectedIndex - 1 < ootdMusicTracks.Count) ootdMusicTrackId = ootdMusicTracks[ootdMusicBox.SelectedIndex - 1].Id;
            OotdSaveProject();
        };
        var musicOpen = Button("音乐目录", () =>
        {
            var dir = Path.Combine(AppPaths.RootDirectory, "ootd", "music");
            // The folder is created first, so the shell is always given a directory that exists.
            Directory.CreateDirectory(dir);
            AIVideoStudio.Mac.Platform.MacShell.Open(dir);
        });
        musicOpen.Name = "OotdMusicFolder";
        musicOpen.Height = 30;
        ootdMusicHint = Text("未找到曲库", 11, "#AAB2C3");
        ootdMusicHint.Name = "OotdMusicHint";

        // 音乐放到输入区下方。
        var music = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 8, 0, 0) };
        music.Children.Add(ootdMusicCheck); music.Children.Add(ootdMusicBox); music.Children.Add(musicOpen); music.Children.Add(ootdMusicHint);
        var footer = Card(Column(main, music, ootdStatus));
        footer.Name = "OotdFixedFooter";
        footer.Padding = new Thickness(14, 8);
        // The music library is loaded only after ootdMusicBox and ootdMusicHint have been assigned
        // above.
        LoadOotdMusicLibrary();
        return footer;
    }

    private static StackPanel OotdField(string label, Control control)
    {
        // A MinWidth of 0 lets the star-sized grid columns shrink the control below its natural
        // width instead of overflowing.
        control.MinWidth = 0;
        control.HorizontalAlignment = HorizontalAlignment.Stretch;
        var panel = new StackPanel { Spacing = 0 }; panel.Children.Add(Text(label, 12, "#A2A7B0")); panel.Children.Add(control);
        return panel;
    }

    private void OotdSetInputMode(int mode)
    {
        ootdInputMode = mode;
        // If the new mode does not allow keeping the original model, an earlier keep-original
        // choice is dropped and the "specified" radio is checked instead.
        if (!OotdCanKeepOriginal && ootdKeepOriginal) { ootdKeepOriginal = false; if (ootdSpecifiedRadio is not null) ootdSpecifiedRadio.IsChecked = true; }
        RefreshOotdUi();
    }

    private void ReadOotdSettings()
    {
        // Stores pixel height. Index 1 gives 1080, and any other index, including -1, gives 720.
        if (ootdResolutionBox is not null) ootdResolution = ootdResolutionBox.SelectedIndex == 1 ? 1080 : 720;
        if (ootdDurationBox is not null) ootdDuration = ootdDurationBox.SelectedIndex switch { 1 => 15, 2 => 30, _ => 10 };
        // The mapping is not positional on the fallback: index 2 and any unlisted index give 5. So
        // 0 gives 1, 1 gives 3, 2 gives 5 and 3 gives 10.
        if (ootdCountBox is not null) ootdLookCount = ootdCountBox.SelectedIndex switch { 0 => 1, 1 => 3, 3 => 10, _ => 5 };
        if (ootdTitleBox is not null) ootdTaskName = ootdTitleBox.Text?.Trim() ?? "";
    }

    private void RefreshOotdUi()
    {
        int lookCount;
        if (ootdAssetStrip is not null)
        {
            // The strip is rebuilt from scratch on every refresh, so the handlers below capture
            // the current item each time.
            ootdAssetStrip.Children.Clear();
            foreach (var item in ootdAssets)
            {
                var root = new Grid { Width = 66, Height = 76 };
                var thumb = new Button
                {
                    Name = "OotdAsset-" + item.Name,
                    Padding = new Thickness(1),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                ToolTip.SetTip(thumb, item.Name);
                // Clicking a thumbnail makes it the large preview at width 420, then refreshes so
                // the rest of the UI follows the new selection.
                thumb.Click += (_, _) => { ootdSelectedAsset = item.Path; LoadOotdPreviewAsync(ootdAssetPreview, item.Path, 420); RefreshOotdUi(); };
                var img = new Image { Stretch = Stretch.Uniform };
                thumb.Content = img;
                root.Children.Add(thumb);

                // 每张图有独立 ×，删除后再同步主图、计价、保存。
                var remove = new Button
                {
                    Content = "×",
                    Width = 18,
                    Height = 18,
                    MinWidth = 18,
                    MinHeight = 18,
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top
                };
                remove.Click += (_, _) =>
                {
                    ootdAssets.Remove(item);
                    // Deleting the selected image clears the selection. The refresh on the next
                    // line then falls back to the first remaining asset.
                    if (ootdSelectedAsset == item.Path) ootdSelectedAsset = "";
                    RefreshOotdUi();
                    OotdSaveProject();
                };
                root.Children.Add(remove);

                ootdAssetStrip.Children.Add(root);
                LoadOotdPreviewAsync(img, item.Path, 120);
            }
            var add = new Button
            {
                Content = "+",
                Width = 66,
                Height = 76,
                MinWidth = 66,
                MinHeight = 76,
                FontSize = 20
            };
            add.Click += (_, _) => OotdPickAssetsAsync();
            ootdAssetStrip.Children.Add(add);
            ootdAssetCount.Text = $"已添加 {ootdAssets.Count} 张商品/搭配图";
            // A selection that is blank or whose file no longer exists falls back to the first
            // asset's path, or to "" when the list is empty.
            if (string.IsNullOrWhiteSpace(ootdSelectedAsset) || !File.Exists(ootdSelectedAsset)) ootdSelectedAsset = ootdAssets.FirstOrDefault()?.Path ?? "";
            LoadOotdPreviewAsync(ootdAssetPreview, ootdSelectedAsset, 700);
        }
        if (ootdKeepOriginalRadio is not null)
        {
            // Keep-original can only be chosen when the mode allows it and at least one asset
            // exists.
            ootdKeepOriginalRadio.IsEnabled = OotdCanKeepOriginal && ootdAssets.Count > 0;
            ootdKeepOriginalRadio.IsChecked = ootdKeepOriginal;
            // The code assumes ootdSpecifiedRadio exists whenever ootdKeepOriginalRadio does.
            ootdSpecifiedRadio!.IsChecked = !ootdKeepOriginal;
        }
        if (ootdIdentityPreview is not null)
        {
            // An explicit identity image wins. Without one, keep-original mode shows the first
            // asset, and otherwise the path is empty.
            var identitySrc = !string.IsNullOrWhiteSpace(ootdIdentityPath) ? ootdIdentityPath : (ootdKeepOriginal && ootdAssets.Count > 0 ? ootdAssets[0].Path : "");
            LoadOotdPreviewAsync(ootdIdentityPreview, identitySrc, 260);
            ootdIdentityLabelText.Text = !string.IsNullOrWhiteSpace(ootdIdentityPath) ? ootdIdentityLabel : (ootdKeepOriginal && ootdAssets.Count > 0 ? "沿用原图模特" : "未选择身份");
        }
        (lookCount, var usd, _) = OotdQuoteNumbers();
        if (ootdQuote is not null)
        {
            var existing = ootdScenes.Where(card => card.HasImage).ToList();
            // Once any scene has an image, the line shows the video price for the selected cards
            // only. For example, 2 selected cards × 15 s at 1080 (¥1.60 per second) gives ¥48.00.
            // Otherwise an image charge of zero cents gives the no-fee text, and a non-zero charge
            // is shown as cents divided by 100.
            var quoteText = existing.Count > 0
                ? $"视频 {existing.Count(card => card.IsSelected)} 条 · ¥{existing.Count(card => card.IsSelected) * ootdDuration * (ootdResolution == 1080 ? 1.60m : 1.20m):0.00}"
                : (usd == 0
                    ? "已有场景图 · 无出图费"
                    : $"搭配图 {lookCount} 张 = ¥{usd / 100m:0.00}");
            ootdQuote.Text = quoteText;
        }
        if (ootdPrimary is not null)
        {
            var pendingScenes = ootdScenes.Any(card => card.HasImage);
            var busy = ootdPlanning || ootdSceneGenerating || ootdVideoGenerating;
            // The primary button switches from generating outfit images to generating video as
            // soon as any scene has an image.
            ootdPrimary.Content = busy ? "处理中…" : (pendingScenes ? "生成视频" : "生成搭配图");
            // The button needs an idle state and at least one asset. In video mode it also needs
            // at least one selected card that has an image.
            ootdPrimary.IsEnabled = !busy && ootdAssets.Count > 0 && (pendingScenes ? ootdScenes.Any(card => card.HasImage && card.IsSelected) : (!string.IsNullOrWhiteSpace(OotdPlanningIdentity) || ootdAssets.Count > 0));
        }
        if (ootdMissingButton is not null)
            ootdMissingButton.IsVisible = !ootdPlanning && !ootdSceneGenerating && !ootdVideoGenerating && ootdScenes.Count > 0 && ootdScenes.Any(card => !card.HasImage);
        RefreshOotdResult();
    }

    // 计价单位是分：720P=1.20/秒、1080P=1.60/秒、搭配图=0.50/张。
    private (int looks, int imageCents, int videoCents) OotdQuoteNumbers()
    {
        var usingExisting = OotdUseExistingScenes;
        var looks = usingExisting ? ootdLookCount : ootdLookCount;
        // When existing scene images are reused, the image count drops to zero, so the image
        // charge is zero as well.
        var images = usingExisting ? 0 : ootdLookCount * OotdImagesPerLook; // 已有场景图时不出搭配图
        var usd = images * 50;
        // For example, 5 looks × 10 s × 120 cents = 6000 cents. The image charge is 50 cents per
        // image.
        var videoUsd = ootdLookCount * ootdDuration * (ootdResolution == 1080 ? 160 : 120);
        return (looks, usd, videoUsd);
    }

    private void RefreshOotdResult()
    {
        // Without a result host there is nothing to draw, so this method does nothing.
        if (ootdResultHost is null) return;
        ootdResultHost.Children.Clear();
        if (ootdRecipe is null)
        {
            ootdSummary.Text = ootdPlanning ? "正在生成搭配方案…通常 20–60 秒，可切页，方案会在后台继续。" : "生成后显示结果";
            ootdResultHost.Children.Add(new Border { Background = Brush.Parse("#211E31"), CornerRadius = new CornerRadius(8), Padding = new Thickness(18), MinHeight = 140, Child = Column(Text("先选好左侧商品图和出镜人物，再点底部「生成搭配图」。", 12, "#AAB2C3"), Text("生成后会显示搭配方案、搭配图和视频进度。", 11, "#AAB2C3")) });
            return;
        }
        if (ootdScenes.Count > 0)
        {
            ootdSummary.Text = ootdSceneGenerating ? "正在生成搭配图…" : ootdVideoGenerating ? "正在生成视频…" : $"已生成 {ootdScenes.Count(card => card.HasImage)} 张搭配图，勾选后出视频。";
        }
        else ootdSummary.Text = $"已生成 {ootdPlans.Count} 套搭配方案，正在出图。";
        var novelty = ootdNovelty;
        // Shows up to four non-blank highlights, taken from new scenes first, then new formats,
        // then new hooks.
        var chips = novelty is null ? [] : novelty.NewScenes.Concat(novelty.NewFormats).Concat(novelty.NewHooks).Where(x => !string.IsNullOrWhiteSpace(x)).Take(4).ToArray();
        if (chips.Length > 0) ootdResultHost.Children.Add(new Border { Background = Brush.Parse("#2B2540"), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 6), Child = Column(Text("本次新鲜点", 11, "#F2F3F5"), Text(string.Join(" · ", chips), 10, "#BDB7D8")) });
        var looks = ootdRecipe["looks"] as JsonArray;
        if (ootdScenes.Count == 0)
        {
            foreach (var (plan, index) in ootdPlans.Select((plan, index) => (plan, index)))
            {
                // Plans and recipe looks are paired by index. A plan with no matching look object
                // gets an empty persona.
                var look = looks is not null && index < looks.Count ? looks[index] as JsonObject : null;
                var persona = look is null ? "" : OotdLeaf(look, "persona");
                // The index is formatted with two digits, so the first plan shows as "01".
                ootdResultHost.Children.Add(new Border { Background = Brush.Parse("#211E31"), BorderBrush = Brush.Parse("#3D3852"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8), Child = Column(Text($"{index + 1:00}  {persona}", 13, "#F2F3F5"), Text(OotdPlanner.Describe(plan.FormatId) + " · " + OotdPlanner.Describe(plan.SceneId), 11, "#BDB7D8"), Text(OotdPlanner.ResolvePlanText(plan), 11, "#AAB2C3")) });
            }
        }
        else
        {
            var gallery = new WrapPanel { ItemSpacing = 10, LineSpacing = 10 };
            foreach (var card in ootdScenes) gallery.Children.Add(OotdSceneTile(card));
            ootdResultHost.Children.Add(gallery);
        }
        // The replan and fill-missing buttons are left out while a video is generating.
        if (!ootdVideoGenerating)
        {
            var row = new WrapPanel { ItemSpacing = 8, LineSpacing = 6 };
            var replan = Button("重新规划", () => OotdReplanAsync()); replan.Name = "OotdReplan"; row.Children.Add(replan);
            var rebuild = Button("补出缺失图", () => OotdGenerateMissingAsync());
            rebuild.Name = "OotdRegenerateMissing";
            row.Children.Add(rebuild);
            ootdResultHost.Children.Add(row);
        }
    }
}
