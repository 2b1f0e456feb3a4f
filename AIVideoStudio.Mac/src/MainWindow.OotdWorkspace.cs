/*
 * Builds the OOTD workspace of the main window and its dialog for picking garment images from the
 * cloud catalogue. The dialog pages through garments, lists each garment's usable image records
 * with thumbnails cached on disk, and, once confirmed, downloads the chosen originals into a cache
 * folder for the account and hands their paths to AddOotdAssetPaths. Static helpers read fields
 * from the catalogue JSON records. Derived properties turn the input mode and identity choice into
 * values for planning. The page builder lays out a header, mode segments, three cards and a
 * footer, and its attach and detach handlers restore and save the project.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using AppPaths = AIVideoStudio.Core.Services.AppPaths;
using static AIVideoStudio.App.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Needs a cloud token, or it only posts a status message. The dialog's local functions share
    /// the lists, offset and garment id declared below, and the download step after the dialog
    /// closes reads the same checkbox list the dialog filled.
    /// </summary>
    private async Task OotdPickCatalogAsync()
    {
        var token = Settings.CloudAccountToken;
        if (string.IsNullOrWhiteSpace(token)) { OotdStatus("请先登录客户端。"); return; }
        // The environment variable wins over the saved setting, and the built-in address is used
        // only when both are missing.
        var baseUrl = Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL") ?? Settings.CloudBaseUrl ?? "https://studio-cloud.example:18444/cloud";
        // Its token goes to every catalogue request and download in this method, and it is
        // disposed when the method returns.
        using var lifetime = new CancellationTokenSource();
        // The cache folder is keyed by the first 24 hex characters of a SHA-256 over base URL and
        // token. Each server and account pair gets its own folder without the token itself
        // appearing in the path.
        var scope = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(baseUrl + "\n" + token))).Substring(0, 24);
        var root = Path.Combine(AppPaths.RootDirectory, "ootd-catalog", scope);
        Directory.CreateDirectory(root);
        var client = new CloudGarmentClient(AIVideoStudio.App.Services.HttpClient, baseUrl, token, root);
        var products = new List<JsonElement>();
        var assets = new List<(CheckBox CheckBox, JsonElement Source)>();
        // offset counts the products held so far and is the next page start. garment keeps the id
        // of the last selected product, which the downloads after the dialog closes still use.
        var offset = 0; var garment = "";
        var status = Text("正在加载商品…", 12, "#AAB2C3");
        var productList = new ListBox { Height = 420 };
        var assetList = new ListBox { Height = 420 };
        // The empty action is a placeholder; loading is wired through the Click handler attached
        // further down.
        var more = Button("加载更多商品", () => { }); more.Height = 30;
        var search = new TextBox { Watermark = "搜索已加载的商品", MinHeight = 32 };
        var dialog = new Window { Name = "OotdCatalogDialog", Title = "从商品库选择商品图", Width = 900, Height = 660, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#181B20") };
        var ok = Button("加入所选", () => OotdConfirm()); ok.Classes.Add("primary");
        var cancel = Button("取消", () => dialog.Close());
        // The catalogue fields this dialog shows: the garment id, its name, and the style code
        // (falling back to the name when a product has none).
        string Summary(JsonElement product, string field) => field switch
        {
            "id" => OotdText(product, "garment_id"),
            "code" => OotdText(product, "style_no") is { Length: > 0 } code ? code : OotdText(product, "name"),
            _ => OotdText(product, field)
        };
        // Product images, wear references, details, look boards and model photos can seed OOTD;
        // deleted assets are left out.
        static bool OotdSupportedAsset(JsonElement record) => OotdText(record, "kind") == "ASSET" && !OotdDeleted(record)
            && OotdAssetType(record) is "PRODUCT_SOURCE" or "WEAR_REFERENCE" or "DETAIL" or "LOOK_BOARD" or "MODEL_PHOTO";
        Grid MakePage()
        {
            var page = new Grid { ColumnDefinitions = new ColumnDefinitions("0.9*,1.5*"), ColumnSpacing = 14, Margin = new Thickness(18) };
            page.Children.Add(Card(Column(search, productList, more)));
            var assetPage = Card(Column(Text("选择商品图 / 搭配图（可多选）", 12, "#F2F3F5"), assetList, status));
            page.Children.Add(assetPage);
            Grid.SetColumn(assetPage, 1);
            return page;
        }
        void ShowLoading()
        {
            productList.ItemsSource = Enumerable.Range(0, 6).Select(_ => new Border { Height = 60, CornerRadius = new CornerRadius(6), Background = Brush.Parse(MacDesignTokens.TextMuted), Opacity = .45 }).ToArray();
        }
        async Task LoadProducts(bool append)
        {
            // Pages hold 20 products and start at offset when appending, so products 0–19 are
            // followed by a request at 20.
            var page = await client.ListAsync($"garments?limit=20&offset={(append ? offset : 0)}", lifetime.Token);
            products.AddRange(page);
            offset = products.Count;
            // Only a full page suggests more remain: with 45 products the pages return 20, 20 and
            // 5, and the button hides after the third.
            more.IsVisible = page.Count == 20;
        }
        void UpdateFilter()
        {
            var query = search.Text?.Trim() ?? "";
            // An empty query shows every loaded product. Otherwise a product matches when its name
            // or its code (style number, else name) contains the text, ignoring case.
            var filtered = string.IsNullOrWhiteSpace(query) ? products.ToArray() : products.Where(product => Summary(product, "name").Contains(query, StringComparison.OrdinalIgnoreCase) || Summary(product, "code").Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Each row carries its product JSON in Tag, which the SelectionChanged handler reads
            // back to load that garment's records.
            productList.ItemsSource = filtered.Select(product => new TextBlock { Text = Summary(product, "code"), Tag = product, [ToolTip.TipProperty] = Summary(product, "name"), Margin = new Thickness(4,8,4,8) }).ToArray();
        }
        void ShowMessage(Control message) => assetList.ItemsSource = new[] { message };
        async Task LoadMore()
        {
            // Placeholder bars fill the product list until UpdateFilter replaces them, and the
            // button and search box are disabled so no second page request starts meanwhile.
            try { ShowLoading(); more.IsEnabled = false; search.IsEnabled = false; status.Text = "正在加载商品…"; await LoadProducts(true); UpdateFilter(); }
            catch (Exception exception)
            {
                // The retry button goes in the asset list and runs the same load again.
                var retry = Button("加载失败，点击重试", () => LoadMore());
                ShowMessage(retry);
                status.Text = exception.Message;
            }
            finally { if (dialog.IsVisible) { more.IsEnabled = true; search.IsEnabled = true; } }
        }
        void ShowError(Exception exception)
        {
            var retry = Button($"{exception.Message}\n点击重试", () => LoadMore());
            ShowMessage(retry);
            status.Text = exception.Message;
        }
        // async void because it is started from the selection handler; its failures are caught
        // here and shown through ShowError. The asset list is cleared first, so the confirm step
        // only sees checkboxes for the product picked last.
        async void SelectProduct(JsonElement product)
        {
            assetList.ItemsSource = null;
            assets.Clear();
            try
            {
                // Set before the request, so garment stays pointed at this product even when
                // loading its records fails.
                garment = Summary(product, "id");
                var records = await client.ListAsync($"garments/{Uri.EscapeDataString(garment)}/records", lifetime.Token);
                // Each listed image gets a cached thumbnail; a record id that is not a plain file
                // name is skipped.
                var listed = new List<(string Path, JsonElement Source)>();
                foreach (var record in records.Where(OotdSupportedAsset))
                {
                    var recordId = OotdText(record, "record_id");
                    // Keeps ids such as "abc1" but skips "../x" or "a/b", whose file name part
                    // differs from the whole id, so the thumbnail path stays inside the thumbnails
                    // folder.
                    if (recordId.Length == 0 || Path.GetFileName(recordId) != recordId) continue;
                    var thumbnail = Path.Combine(root, "thumbnails", recordId + ".jpg");
                    // A thumbnail already on disk is reused; only missing ones are downloaded.
                    if (!File.Exists(thumbnail))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(thumbnail)!);
                        await File.WriteAllBytesAsync(thumbnail, await client.DownloadThumbnailAsync(garment, recordId, lifetime.Token), lifetime.Token);
                    }
                    listed.Add((thumbnail, record));
                }
                // Each checkbox is tagged with its record, and the tuple keeps the record so
                // checked items can be mapped back after the dialog closes.
                assets.AddRange(listed.Select(asset => (new CheckBox { Content = new StackPanel { Spacing = 6, Children = { new Border { Height = 126, Child = new Image { Source = AIVideoStudio.Mac.Platform.MacShell.Bitmap(asset.Path), Stretch = Avalonia.Media.Stretch.Uniform } }, Text(OotdTypeLabel(OotdAssetType(asset.Source)), 11) } }, Tag = asset.Source }, asset.Source)));
                assetList.ItemsSource = assets.Select(item => item.CheckBox).ToArray();
                status.Text = assets.Count == 0 ? "该商品暂无可选商品图或搭配图。" : $"已加载 {assets.Count} 张图片";
            }
            catch (Exception exception) { ShowError(exception); }
        }
        void OotdConfirm()
        {
            // With nothing checked the dialog stays open; it returns true only when at least one
            // image is selected.
            var selected = assets.Where(item => item.CheckBox.IsChecked == true).Select(item => item.Source).ToArray();
            if (selected.Length == 0) return;
            dialog.Close(true);
        }
        search.TextChanged += (_, _) => UpdateFilter();
        productList.SelectionChanged += (_, _) => { if (productList.SelectedItem is TextBlock block && block.Tag is JsonElement product) SelectProduct(product); };
        more.Click += async (_, _) => await LoadMore();
        dialog.Opened += async (_, _) => await LoadMore();
        dialog.Content = DialogLayout.WithFooter(MakePage(), DialogLayout.Actions(cancel, ok), margin: default, spacing: 8);
        DialogLayout.Fit(dialog, this);
        // Cancel and closing the window close without a result, which ShowDialog returns as false.
        if (!await dialog.ShowDialog<bool>(this)) return;
        // The checkboxes keep their state after the dialog closes, so the selection is read again
        // here.
        var selected = assets.Where(item => item.CheckBox.IsChecked == true).Select(item => item.Source).ToArray();
        if (selected.Length == 0) return;
        try
        {
            var added = new List<string>();
            var originals = Path.GetFullPath(Path.Combine(root, "originals"));
            // The workspace holds at most four assets: with one present and five selected, only
            // the first three are downloaded. With four or more present, nothing is taken.
            foreach (var source in selected.Take(4 - ootdAssets.Count))
            {
                var assetId = OotdText(source, "record_id");
                // The file extension follows the payload content type; an unknown or missing type
                // falls back to .jpg.
                var extension = OotdPayloadText(source, "content_type") switch { "image/jpeg" => ".jpg", "image/webp" => ".webp", "image/gif" => ".gif", "image/png" => ".png", _ => ".jpg" };
                var destination = Path.GetFullPath(Path.Combine(originals, assetId + extension));
                // Skips any id that resolves outside the originals folder. The trailing separator
                // also rejects a sibling such as "originals2".
                if (!destination.StartsWith(originals + Path.DirectorySeparatorChar, StringComparison.Ordinal)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // An original already downloaded under this id is reused rather than fetched
                // again.
                if (!File.Exists(destination)) await File.WriteAllBytesAsync(destination, await client.DownloadAsync(garment, assetId, lifetime.Token), lifetime.Token);
                added.Add(destination);
            }
            // An exception during any download jumps to the catch before this call, so none of the
            // batch is added, although files already written stay in the cache.
            AddOotdAssetPaths(added);
        }
        catch (Exception exception) { OotdStatus("加入商品图失败：" + exception.Message); }
    }
    /// <summary>
    /// Returns "" for non-objects and missing fields. Strings come back as their value, and numbers
    /// and booleans as their JSON text.
    /// </summary>
    private static string OotdText(JsonElement element, string name) { return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value.ToString() : ""; }
    /// <summary>
    /// A missing payload gives a default JsonElement, whose Undefined kind makes OotdPayloadText
    /// return "".
    /// </summary>
    private static JsonElement OotdPayload(JsonElement element) { return element.ValueKind == JsonValueKind.Object && element.TryGetProperty("payload", out var value) ? value : default; }
    private static string OotdPayloadText(JsonElement element, string name) { var payload = OotdPayload(element); return payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value) ? value.ToString() : ""; }
    /// <summary>
    /// A JSON true reads back as "True" through ToString, so boolean and textual flags both count
    /// as deleted.
    /// </summary>
    private static bool OotdDeleted(JsonElement element) { var value = OotdPayloadText(element, "deleted"); return value is "1" or "2" or "true" or "True"; }
    private static string OotdAssetType(JsonElement element) { return OotdPayloadText(element, "asset_type"); }
    private static string OotdTypeLabel(string type) => type switch { "PRODUCT_SOURCE" => "商品图", "WEAR_REFERENCE" => "穿着参考", "DETAIL" => "细节图", "LOOK_BOARD" => "搭配图", "MODEL_PHOTO" => "模特图", _ => "图片" };
    /// <summary>
    /// Only mode 3 with the original model kept reuses the given scenes as they are.
    /// </summary>
    private bool OotdUseExistingScenes { get { return ootdInputMode == 3 && ootdKeepOriginal; } }
    private bool OotdCanKeepOriginal { get { return ootdInputMode is 2 or 3; } }
    /// <summary>
    /// An explicit identity photo wins. Without one, keeping the original model uses the first
    /// asset's path; otherwise the identity is empty.
    /// </summary>
    private string OotdPlanningIdentity { get { return string.IsNullOrWhiteSpace(ootdIdentityPath) ? ootdKeepOriginal && ootdAssets.Count > 0 ? ootdAssets[0].Path : "" : ootdIdentityPath; } }
    /// <summary>
    /// Mode 2 needs 1 image per look when keeping the original model and 2 otherwise. Mode 3 needs
    /// 0 or 1 the same way, and every other mode needs 1.
    /// </summary>
    private int OotdImagesPerLook { get { return ootdInputMode switch { 2 => ootdKeepOriginal ? 1 : 2, 3 => ootdKeepOriginal ? 0 : 1, _ => 1 }; } }
    /// <summary>
    /// Rows are header, mode segments, the three cards and the footer. The mode handlers are
    /// attached before mode 0 is checked, so building the page already calls OotdSetInputMode(0).
    /// </summary>
    private Control OotdWorkspacePage()
    {
        var root = new Grid {Name="OotdPageLayout",RowDefinitions=new RowDefinitions("Auto,Auto,*,Auto"),RowSpacing=10,Margin=new Thickness(4,0)};
        var header=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto")};
        header.Children.Add(Column(Text("OOTD 拍视频",24),Text("1 张身份照 + 1 个真实 SKU，客户选套数，生成多套可审搭配和对应短视频。",12,"#AAB2C3")));
        var clear=Button("清空配置",()=>ClearOotdAsync()); clear.Name="OotdClearButton"; clear.Padding=new Thickness(12,6); clear.VerticalAlignment=VerticalAlignment.Top; Grid.SetColumn(clear,1); header.Children.Add(clear); root.Children.Add(header);
        var modes = new StackPanel { Orientation=Orientation.Horizontal, Spacing=6, HorizontalAlignment=HorizontalAlignment.Left };
        // One segment per input mode; checking one switches the workspace to that mode.
        RadioButton OotdModeButton(string name, string label, int mode, string tip)
        {
            var button = new RadioButton { Name = name, Content = label, GroupName = "OotdInputMode", MinHeight = 32, Padding = new Thickness(10, 5) };
            button.Classes.Add("photo-segment");
            ToolTip.SetTip(button, tip);
            // Only the newly checked button acts; the unchecking of the old one in the same group
            // is ignored.
            button.IsCheckedChanged += (_, _) => { if (button.IsChecked == true) OotdSetInputMode(mode); };
            modes.Children.Add(button);
            return button;
        }
        ootdMode0=OotdModeButton("OotdModeFlat","平铺商品",0,"单件或少量商品平铺，缺下装/鞋/包，需要先搭配");
        ootdMode1=OotdModeButton("OotdModeStyledFlat","整套平铺",1,"整套搭配平铺，跳过搭配，直接上身+场景图");
        ootdMode2=OotdModeButton("OotdModeModel","模特全身",2,"搭配已经穿在模特身上，跳过搭配，只换场景");
        ootdMode3=OotdModeButton("OotdModeScene","已有场景图",3,"已经是真实场景成片，跳过搭配和场景图，直接出视频");
        ootdMode0.IsChecked=true;
        Grid.SetRow(modes,1);root.Children.Add(modes);
        var columns=new Grid{Name="OotdColumns",ColumnDefinitions=new ColumnDefinitions("1.05*,180,1*"),ColumnSpacing=14};
        columns.Children.Add(OotdAssetsCard());
        var identity=OotdIdentityCard();Grid.SetColumn(identity,1);columns.Children.Add(identity);
        var outputs=OotdResultCard();Grid.SetColumn(outputs,2);columns.Children.Add(outputs);
        Grid.SetRow(columns,2);root.Children.Add(columns);
        // The tooltip copies the initial text so a long message can still be read when clipped.
        ootdStatus=Text("先添加商品图，再生成搭配图。",12,"#AAB2C3");ootdStatus.Name="OotdStatus";ToolTip.SetTip(ootdStatus,ootdStatus.Text);
        var footer=OotdFooter();Grid.SetRow(footer,3);root.Children.Add(footer);
        // Each attach restores the project and may resume deferred scene work; each detach saves
        // it.
        root.AttachedToVisualTree+=OotdWorkspaceAttached;
        root.DetachedFromVisualTree+=OotdWorkspaceDetached;
        RefreshOotdUi();
        // Posted so the settings are read after the page has been built and returned.
        Dispatcher.UIThread.Post(OotdEnsureEditionWasReset);
        return root;
    }
    // The saved project is restored on the first attach. Image work deferred while the page was
    // away (or still pending when the program closed) resumes when it is shown again; leaving the
    // page saves the project.
    private void OotdWorkspaceAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        ootdAttached = true;
        RestoreOotdProject();
        // The flag is cleared before starting, so a later attach does not start the same pending
        // work a second time, and nothing starts while scenes are already generating.
        if (ootdPendingSceneGeneration && !ootdSceneGenerating)
        {
            ootdPendingSceneGeneration = false;
            _ = OotdResumePendingScenesAsync();
        }
    }

    // The page is built with the 720P edition selected (the project does not save it), while
    // ootdResolution lives on with the window: the tier used for prices and videos follows the
    // fresh box again.
    private void OotdEnsureEditionWasReset()
    {
        ReadOotdSettings();
        RefreshOotdUi();
    }

    private void OotdWorkspaceDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Cleared before saving so other code can tell the page is no longer shown.
        ootdAttached = false;
        OotdSaveProject();
    }

    private Control OotdAssetsCard()
    {
        var stack=new StackPanel{Spacing=8};stack.Children.Add(Text("01  展示什么",18));stack.Children.Add(Text("商品图/搭配图；正面、背面、细节可一起传，会自动识别为同一件。",11,"#AAB2C3"));
        var actions=new Grid{ColumnDefinitions=new ColumnDefinitions("*,*,Auto"),ColumnSpacing=8};
        var picker=Button("从文件夹选择",()=>OotdPickAssetsAsync());picker.Name="OotdPickAssets";picker.Height=34;
        var catalog=Button("从商品库选择",()=>OotdPickCatalogAsync());catalog.Name="OotdPickCatalog";catalog.Height=34;
        // Clearing assets also drops the selection and saves the project at once, so a later
        // restore does not bring them back.
        var clear=Button("清空",()=>{ootdAssets.Clear();ootdSelectedAsset="";OotdSaveProject();RefreshOotdUi();});clear.Height=34;Grid.SetColumn(catalog,1);Grid.SetColumn(clear,2);actions.Children.Add(picker);actions.Children.Add(catalog);actions.Children.Add(clear);stack.Children.Add(actions);
        ootdAssetPreview=new Image{Stretch=Avalonia.Media.Stretch.Uniform,Height=330,HorizontalAlignment=HorizontalAlignment.Stretch};var previewBorder=new Border{Child=ootdAssetPreview,MinHeight=330,Background=Brush.Parse("#211E31"),BorderBrush=Brush.Parse("#4D426C"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8)};
        // A double tap opens the selected image in the system viewer, but only while the file
        // still exists.
        previewBorder.DoubleTapped += (_,_) => { if (File.Exists(ootdSelectedAsset)) MacShell.Open(ootdSelectedAsset); };
        stack.Children.Add(previewBorder);
        ootdAssetStrip=new WrapPanel{Name="OotdAssetStrip",ItemSpacing=6,LineSpacing=6};stack.Children.Add(ootdAssetStrip);
        ootdAssetCount=Text("0 张",11,"#AAB2C3");ootdAssetCount.Name="OotdAssetCount";stack.Children.Add(ootdAssetCount);
        return new ScrollViewer{Content=Card(stack),VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled};
    }
    private Control OotdIdentityCard()
    {
        var stack=new StackPanel{Spacing=8};stack.Children.Add(Text("02  出镜人物",16));stack.Children.Add(Text("只取脸和发型；模特全身/已有场景图可沿用原图人物。",10,"#AAB2C3"));
        ootdKeepOriginalRadio=new RadioButton{Name="OotdKeepOriginal",Content="沿用原图模特",GroupName="OotdIdentity",FontSize=11};
        // The specified identity is the default; the two radios in the OotdIdentity group drive
        // ootdKeepOriginal through the handlers below.
        ootdSpecifiedRadio=new RadioButton{Name="OotdSpecifiedIdentity",Content="指定人物（只取脸/发型）",GroupName="OotdIdentity",FontSize=11,IsChecked=true};
        ootdKeepOriginalRadio.IsCheckedChanged += (_,_) => { if (ootdKeepOriginalRadio.IsChecked==true){ootdKeepOriginal=true;RefreshOotdUi();}};
        ootdSpecifiedRadio.IsCheckedChanged += (_,_) => { if (ootdSpecifiedRadio.IsChecked==true){ootdKeepOriginal=false;RefreshOotdUi();}};
        stack.Children.Add(ootdKeepOriginalRadio);stack.Children.Add(ootdSpecifiedRadio);
        var select=Button("从模特库选择",()=>OotdPickIdentityAsync());select.Name="OotdPickIdentity";select.Height=32;stack.Children.Add(select);
        var upload=Button("上传人物照片",()=>OotdUploadIdentityAsync());upload.Name="OotdUploadIdentity";upload.Height=32;stack.Children.Add(upload);
        ootdIdentityPreview=new Image{Stretch=Avalonia.Media.Stretch.Uniform,Height=180,HorizontalAlignment=HorizontalAlignment.Stretch};stack.Children.Add(new Border{Child=ootdIdentityPreview,Height=180,Background=Brush.Parse("#211E31"),BorderBrush=Brush.Parse("#4D426C"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(6)});
        ootdIdentityLabelText=Text("未选择身份",11,"#AAB2C3");ootdIdentityLabelText.Name="OotdIdentityLabel";stack.Children.Add(ootdIdentityLabelText);
        // Clearing the person also turns off keeping the original model and checks the
        // specified-identity radio, whose handler refreshes the UI.
        var clear=Button("清除人物",()=>{ootdIdentityPath="";ootdIdentityLabel="未选择身份";ootdKeepOriginal=false;ootdSpecifiedRadio.IsChecked=true;RefreshOotdUi();});clear.Name="OotdClearIdentity";stack.Children.Add(clear);
        return new ScrollViewer{Content=Card(stack),VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled};
    }
    private Control OotdResultCard()
    {
        ootdResultHost=new StackPanel{Name="OotdResultHost",Spacing=8};
        ootdSummary=Text("生成后显示结果",12,"#AAB2C3");ootdSummary.Name="OotdResultSummary";
        // Hidden when the card is built.
        ootdMissingButton=Button("补齐缺失搭配图",()=>OotdGenerateMissingAsync());ootdMissingButton.Name="OotdMissingImages";ootdMissingButton.IsVisible=false;
        var header=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto")};header.Children.Add(Text("03  生成结果",18));Grid.SetColumn(ootdMissingButton,1);header.Children.Add(ootdMissingButton);
        ootdProgress=new ProgressBar{Name="OotdProgress",Height=5,MinHeight=5,IsVisible=false};
        return new ScrollViewer{Content=Card(Column(header,ootdSummary,ootdProgress,ootdResultHost)),VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled};
    }
}
