/*
 * Builds the Avalonia controls for the main window's account management pages, plus the outline
 * icons, bound input helpers and photo tiles that other pages reuse. Photo tiles decode their file
 * off the UI thread with SkiaSharp when shown and release the bitmap when hidden. ManagementPage
 * checks the caller's identity, stores a new view model in the shared management field, and lays
 * out a header, an account list and a detail panel. It then hands the panels to
 * ResponsiveManagementWorkspace, which returns through an out parameter the callback that list
 * selection uses to switch tabs in the narrow layout. RenderManagedDetail redraws the shared
 * managementDetail column after selection or deletion.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using static AIVideoStudio.App.Services;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia.Data;
using Avalonia.Interactivity;
using SkiaSharp;
using System.Text.Json;
using System.Net.Http.Json;
using System.IO.Compression;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    // 画笔宽 ≥1 的图标线条总一致，避免不同图标视觉粗细不一
    private static PathIcon OutlineIcon(string name)
    {
        // Each name maps to path mini-language data drawn in a 24-unit box, and any name not
        // listed falls back to the default glyph in the last arm.
        string data = name switch
        {
            "风格拍摄场" => "M5,6 L9,6 L10,3 L14,3 L15,6 L19,6 A2,2 0 0 1 21,8 L21,20 L3,20 L3,8 A2,2 0 0 1 5,6 Z M12,9 A4,4 0 1 1 12,17 A4,4 0 1 1 12,9",
            "操作引导" => "M12,2 A10,10 0 1 1 12,22 A10,10 0 1 1 12,2 M9,8 A3,3 0 0 1 15,8 C15,10 12,10 12,13 M12,17 L12,18",
            "联系我" => "M4,14 L4,11 A8,8 0 0 1 20,11 L20,17 L16,17 L16,11 L20,11 M4,11 L8,11 L8,17 L4,17 M20,17 C20,21 16,21 12,21",
            "关闭" => "M5,5 L19,19 M19,5 L5,19",
            "更多" => "M4,12 A1,1 0 1 1 6,12 A1,1 0 1 1 4,12 M11,12 A1,1 0 1 1 13,12 A1,1 0 1 1 11,12 M18,12 A1,1 0 1 1 20,12 A1,1 0 1 1 18,12",
            "新建任务" => "M5,2 L14,2 L19,7 L19,22 L5,22 Z M14,2 L14,8 L19,8 M8,14 L16,14 M12,10 L12,18",
            "批量任务" => "M8,3 L21,3 L21,18 L8,18 Z M3,7 L3,22 L16,22",
            "任务历史" => "M3,6 A10,10 0 1 1 2,13 M3,2 L3,7 L8,7 M12,6 L12,13 L16,16",
            "设置" => "M12,3 L14,6 L18,6 L18,10 L21,12 L18,14 L18,18 L14,18 L12,21 L10,18 L6,18 L6,14 L3,12 L6,10 L6,6 L10,6 Z M12,9 A3,3 0 1 1 12,15 A3,3 0 1 1 12,9",
            // 拍摄入口（视频 = 摄像机；照片 = 图框 + 山）
            "拍视频" or "视频" => "M2,5 L16,5 L16,19 L2,19 Z M16,10 L22,6 L22,18 L16,14",
            "拍照片" or "图片" => "M2,3 L22,3 L22,21 L2,21 Z M3,18 L9,11 L14,16 L18,12 L22,16 M16,7 L17,7",
            "模特库" => "M12,3 A4,4 0 1 1 12,11 A4,4 0 1 1 12,3 M4,22 L4,20 A8,8 0 0 1 20,20 L20,22 M3,3 L5,3 M19,3 L21,3",
            "印花中心" => "M8,3 L4,5 L1,10 L5,12 L6,9 L6,21 L18,21 L18,9 L19,12 L23,10 L20,5 L16,3 C15,7 9,7 8,3 Z M9,11 L15,11 L15,16 L9,16 Z",
            "风格库" => "M4,3 L20,3 L20,21 L4,21 Z M8,7 L16,7 M8,11 L16,11 M8,15 L12,15 M16,14 L19,17 L16,20 L13,17 Z",
            "商品库" => "M3,8 L21,8 L21,22 L3,22 Z M2,8 L5,2 L19,2 L22,8 M8,8 L8,13 L16,13 L16,8 M8,22 L8,17 L16,17 L16,22",
            // 下载
            "视频下载" => "M12,2 L12,16 M7,11 L12,16 L17,11 M3,17 L3,22 L21,22 L21,17",
            // 上传
            "上传" => "M6,18 L4,18 A4,4 0 0 1 4,10 A7,7 0 0 1 18,9 A4,4 0 0 1 20,18 L18,18 M12,21 L12,11 M8,15 L12,11 L16,15",
            // 折叠/展开侧边栏
            "收起侧栏" => "M3,3 L21,3 L21,21 L3,21 Z M9,3 L9,21 M16,8 L12,12 L16,16",
            "展开侧栏" => "M3,3 L21,3 L21,21 L3,21 Z M9,3 L9,21 M13,8 L17,12 L13,16",
            // 账号菜单
            "账户菜单" => "M7,14 L12,9 L17,14",
            "修改密码" => "M6,10 L18,10 L18,21 L6,21 Z M9,10 L9,7 A3,3 0 0 1 15,7 L15,10 M12,14 L12,17",
            "充值" => "M3,6 L21,6 L21,19 L3,19 Z M3,10 L21,10 M12,12 L12,17 M9.5,14.5 L14.5,14.5",
            "刷新余额" => "M19,7 A8,8 0 1 0 20,15 M19,3 L19,8 L14,8",
            "切换账号" => "M4,8 L18,8 M15,5 L18,8 L15,11 M20,16 L6,16 M9,13 L6,16 L9,19",
            "退出登录" => "M10,4 L4,4 L4,20 L10,20 M13,8 L17,12 L13,16 M8,12 L17,12",
            "登录" => "M14,4 L20,4 L20,20 L14,20 M11,8 L15,12 L11,16 M4,12 L15,12",
            "注册" => "M9,3 A4,4 0 1 1 9,11 A4,4 0 1 1 9,3 M2,21 A7,7 0 0 1 16,21 M19,10 L19,18 M15,14 L23,14",
            _ => "M12,2 A5,5 0 1 1 12,12 A5,5 0 1 1 12,2 M3,22 A9,9 0 0 1 21,22 Z",
        };

        // Widening turns the open strokes into a filled outline 1.4 units thick, because PathIcon
        // fills its Data with Foreground. The pen only shapes that outline, so its white brush
        // never shows.
        return new PathIcon
        {
            Data = Geometry.Parse(data).GetWidenedGeometry(new Pen(Brushes.White, 1.4, null, PenLineCap.Flat, PenLineJoin.Miter)),
            Width = 19,
            Height = 19,
            Foreground = Brush.Parse("#D9DDF1"),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Disabling horizontal scrolling makes the child measure at the viewport's width, so text
    /// inside wraps and only vertical scrolling remains.
    /// </summary>
    private static ScrollViewer Scroll(Control child)
    {
        var scroll = new ScrollViewer { Content = child };
        scroll.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        return scroll;
    }

    /// <summary>
    /// The indexer form attaches a two-way binding, so edits write back to the named property on
    /// source and changes from source update the box.
    /// </summary>
    private static TextBox Input(object source, string path) => new()
    {
        MinWidth = 200,
        [!TextBox.TextProperty] = new Binding(path) { Source = source, Mode = BindingMode.TwoWay },
    };

    /// <summary>
    /// Value is decimal-typed, so the binding converts to the integer property, and the "0" format
    /// hides any fractional part.
    /// </summary>
    private static NumericUpDown Number(object source, string path, int min, int max) => new()
    {
        Minimum = min,
        Maximum = max,
        Increment = 1,
        FormatString = "0",
        Width = 110,
        [!NumericUpDown.ValueProperty] = new Binding(path) { Source = source, Mode = BindingMode.TwoWay },
    };

    private static CheckBox Check(string text, object source, string path) => new()
    {
        Content = text,
        [!CheckBox.IsCheckedProperty] = new Binding(path) { Source = source, Mode = BindingMode.TwoWay },
    };

    /// <summary>
    /// SelectedItem is set in the initializer before the handler is attached, so the starting value
    /// never invokes changed; only later user or code changes do.
    /// </summary>
    private static ComboBox Choice(string[] choices, string selected, Action<string> changed)
    {
        var box = new ComboBox { ItemsSource = choices, SelectedItem = selected, MinWidth = 105 };
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedItem is string value)
                changed(value);
        };
        return box;
    }

    /// <summary>
    /// Builds a fixed-size dark tile for a file. Only non-video files get an image; video files
    /// keep the empty background but still get the tooltip and double-tap action.
    /// </summary>
    private Control Preview(string path, double width, double height)
    {
        var picture = new Image { Width = width, Height = height, Stretch = Stretch.Uniform };
        // The extension is lowercased so ".MOV" and ".mov" both count as video.
        bool video = new[] { ".mp4", ".mov", ".m4v" }.Contains(Path.GetExtension(path).ToLowerInvariant());
        var host = new Border
        {
            Child = picture,
            Width = width,
            Height = height,
            Background = Brush.Parse("#17191E"),
            Margin = new Thickness(4),
            CornerRadius = new CornerRadius(6),
        };
        Avalonia.Media.Imaging.Bitmap? bitmap = null;
        bool attached = false;
        // The file check and decode run on every attach, because detaching disposes the bitmap and
        // a tile shown again must decode it anew.
        host.AttachedToVisualTree += async (_, _) =>
        {
            attached = true;
            string? media = File.Exists(path) ? path : null;
            if (media is not null)
            {
                if (!video && bitmap is null)
                {
                    try
                    {
                        // Decoding at twice the display width keeps detail on high-density
                        // screens: a 120-wide tile asks for 240 pixels. A decode failure is
                        // swallowed and the tile stays blank.
                        bitmap = await Task.Run(() => DecodePhotoPreview(media, (int)Math.Ceiling(width * 2), false));
                        if (bitmap is not null && attached)
                            picture.Source = bitmap;
                    }
                    catch
                    {
                    }
                }
            }
        };
        // Clearing Source before the next layout and disposing the bitmap frees the decoded pixels
        // as soon as the tile leaves the visual tree.
        host.DetachedFromVisualTree += (_, _) =>
        {
            attached = false;
            bitmap?.Dispose();
            bitmap = null;
            picture.Source = null;
        };
        ToolTip.SetTip(host, Path.GetFileName(path));
        // Double-tap hands the file path to MacShell.Reveal.
        host.DoubleTapped += (_, _) => AIVideoStudio.Mac.Platform.MacShell.Reveal(path);
        return host;
    }

    /// <summary>
    /// The order matters: the old session is cancelled before it is disposed, and a fresh one is
    /// created so later previews get a live token. The download map is cleared along with it, and
    /// the account-job view is turned off.
    /// </summary>
    // A photo decoded at most decodeWidth pixels wide, upright by its EXIF orientation unless
    // ignoreRotation; fill crops to the given box, fillParent stretches over the parent. The
    // bitmap is decoded off the UI thread when the control is shown and released when it leaves.
    internal Control PhotoPreview(string path, int decodeWidth, double? width = null, double? height = null,
        bool fill = false, bool ignoreRotation = false, bool fillParent = false)
    {
        var image = new Image { Stretch = fill ? Stretch.UniformToFill : Stretch.Uniform };
        if (width is { } w) image.Width = w;
        if (height is { } h) image.Height = h;
        var host = new Border { Child = image, ClipToBounds = true, CornerRadius = new CornerRadius(6), Background = Brush.Parse("#17191E") };
        if (fillParent) { host.HorizontalAlignment = HorizontalAlignment.Stretch; host.VerticalAlignment = VerticalAlignment.Stretch; }
        Avalonia.Media.Imaging.Bitmap? bitmap = null;
        var attached = false;
        host.AttachedToVisualTree += async (_, _) =>
        {
            attached = true;
            // A bitmap left from an earlier attach without a detach is reused rather than decoded
            // twice.
            if (bitmap is not null) return;
            try
            {
                var decoded = await Task.Run(() => DecodePhotoPreview(path, decodeWidth, ignoreRotation));
                // After the await the tile may have been detached, or a second attach may have
                // finished first. In either case this result is disposed so only one bitmap is
                // kept.
                if (!attached || bitmap is not null) { decoded?.Dispose(); return; }
                bitmap = decoded;
                image.Source = bitmap;
            }
            catch
            {
                // An unreadable file leaves the dark tile empty.
            }
        };
        host.DetachedFromVisualTree += (_, _) =>
        {
            attached = false;
            image.Source = null;
            bitmap?.Dispose();
            bitmap = null;
        };
        return host;
    }

    /// <summary>
    /// Returns null when Skia cannot open or decode the file. Otherwise it scales down, applies the
    /// EXIF orientation and converts the result into an Avalonia bitmap.
    /// </summary>
    private static Avalonia.Media.Imaging.Bitmap? DecodePhotoPreview(string path, int decodeWidth, bool ignoreRotation)
    {
        using var codec = SKCodec.Create(path);
        if (codec is null) return null;
        using var source = SKBitmap.Decode(codec);
        if (source is null) return null;
        // The scale is capped at 1 so small photos are never enlarged. For example, a 4000-wide
        // photo with decodeWidth 480 gets scale 0.12, giving 480 by 0.12 times its height. The
        // Max(1, …) guard keeps a zero width from dividing by zero.
        var scale = Math.Min(1d, decodeWidth / (double)Math.Max(1, source.Width));
        var info = new SKImageInfo(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)));
        // If Resize returns null the full-size copy is drawn instead.
        using var scaled = source.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)) ?? source.Copy();
        var origin = ignoreRotation ? SKEncodedOrigin.TopLeft : codec.EncodedOrigin;
        // These four orientations swap the axes, so the target canvas takes the scaled height as
        // its width.
        var turned = origin is SKEncodedOrigin.RightTop or SKEncodedOrigin.LeftBottom or SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightBottom;
        using var upright = new SKBitmap(turned ? scaled.Height : scaled.Width, turned ? scaled.Width : scaled.Height);
        using (var canvas = new SKCanvas(upright))
        {
            // TopLeft needs no transform. Each other case maps the stored pixels onto the upright
            // canvas: mirror, 180° turn, transpose (x′ = y, y′ = x), a 90° turn either way, or
            // anti-transpose (x′ = W − y, y′ = H − x).
            switch (origin)
            {
                case SKEncodedOrigin.TopRight: canvas.Scale(-1, 1, upright.Width / 2f, 0); break;
                case SKEncodedOrigin.BottomRight: canvas.RotateDegrees(180, upright.Width / 2f, upright.Height / 2f); break;
                case SKEncodedOrigin.BottomLeft: canvas.Scale(1, -1, 0, upright.Height / 2f); break;
                case SKEncodedOrigin.LeftTop: canvas.SetMatrix(new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1)); break;
                // Rotating 90° moves (x, y) to (−y, x), and the translate by the width brings it
                // back to (W − y, x), inside the canvas.
                case SKEncodedOrigin.RightTop: canvas.Translate(upright.Width, 0); canvas.RotateDegrees(90); break;
                case SKEncodedOrigin.RightBottom: canvas.SetMatrix(new SKMatrix(0, -1, upright.Width, -1, 0, upright.Height, 0, 0, 1)); break;
                // Rotating 270° moves (x, y) to (y, −x), and the translate by the height brings it
                // to (y, H − x).
                case SKEncodedOrigin.LeftBottom: canvas.Translate(0, upright.Height); canvas.RotateDegrees(270); break;
            }
            canvas.DrawBitmap(scaled, 0, 0);
        }
        // The Skia bitmap is handed to Avalonia by encoding it to lossless PNG in memory and
        // decoding that stream into an Avalonia Bitmap.
        using var data = upright.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(data.ToArray());
        return new Avalonia.Media.Imaging.Bitmap(stream);
    }

    private void CancelManagedPreviews()
    {
        previewSession.Cancel();
        previewSession.Dispose();
        previewSession = new();
        previewDownloads.Clear();
        showAccountJobs = false;
    }

    /// <summary>
    /// With global true this is the site-wide task page and needs the owner sign-in. Otherwise it
    /// is the team page and needs the main account. Any other identity gets only a message.
    /// </summary>
    private Control ManagementPage(bool global)
    {
        if (!(global ? CloudAdmin.IsSignedInAsOwner(Settings) : CloudIdentity.IsUsingMainAccount(Settings)))
            return Text("当前身份无权访问。", 20, "#F2F3F5");
        // The view model is stored in the management field as well, so RenderManagedDetail and
        // EditAccount work on this same instance.
        var m = management = new SubaccountManagementViewModel { GlobalTasks = global };
        var root = new DockPanel();
        Grid header = new() { ColumnDefinitions = new("*,Auto"), RowDefinitions = new("Auto,Auto"), Margin = new(0, 0, 0, 20) };
        var introduction = Text(global ? "查看全站账号的任务执行情况，统一管理任务状态与生成结果。" : "管理团队账号、分配额度与查看任务。", 13, "#AAB2C3");
        header.Children.Add(Column(Text(global ? "全站任务" : "子账号管理", 28, "#F2F3F5"), introduction));
        // This no-op stands in until ResponsiveManagementWorkspace assigns the real callback
        // through its out parameter. The selection lambda reads the variable when it runs, so it
        // gets the assigned callback.
        Action<int> selectPanel = _ => { };
        // The balance card is the header's second child, added below with the primary action.
        Control BalanceCard() => (Control)header.Children[^1];
        // Below 900 pixels the header turns into one column and the action bar moves under the
        // title with a top gap. At 900 or more it returns to the right-hand column.
        root.SizeChanged += (_, _) =>
        {
            if (root.Bounds.Width > 0)
            {
                header.ColumnDefinitions = root.Bounds.Width < 900 ? new("*") : new("*,Auto");
                if (root.Bounds.Width < 900)
                {
                    Grid.SetColumn(BalanceCard(), 0);
                    Grid.SetRow(BalanceCard(), 1);
                    BalanceCard().Margin = new(0, 8, 0, 0);
                }
                else
                {
                    Grid.SetColumn(BalanceCard(), 1);
                    Grid.SetRow(BalanceCard(), 0);
                    BalanceCard().Margin = new(0);
                }
                // The introduction's width is clamped to 280–680: a 600-wide page gives 560, a
                // 1000-wide page gives 680 and a 300-wide page gives 280.
                introduction.MaxWidth = Math.Max(280, Math.Min(680, root.Bounds.Width - 40));
                introduction.TextWrapping = TextWrapping.Wrap;
            }
        };
        // On the team page the new-account button reloads the current page before opening the
        // editor with true for a new account.
        var action = global
            ? Button("刷新任务", () => m.RefreshGlobalTasksAsync())
            : Button("＋ 新建子账号", async () =>
            {
                await m.LoadAsync(m.Page);
                await EditAccount(m, true);
            });
        if (!global) action.Classes.Add("primary");
        // The global page shows a fixed refresh-interval label above its button, while the team
        // page shows the balance text bound to the window's view model.
        var actionBar = Column(
            global ? (Control)Text("◷  30 秒自动刷新", 12, "#ADB4C7") : BoundText(vm, nameof(vm.BalanceText), 12, "#A2A7B0"),
            action);
        Grid.SetColumn(actionBar, 1);
        header.Children.Add(actionBar);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var message = BoundText(m, nameof(m.Message), 11, "#A2A7B0");
        message.Margin = new(0, 8, 0, 0);
        DockPanel.SetDock(message, Dock.Bottom);
        root.Children.Add(message);
        // This placeholder column is the shared managementDetail that RenderManagedDetail fills
        // once something is selected.
        managementDetail = Column(Text(global ? "选择任务查看详情" : "选择子账号进行管理", 16, "#F2F3F5"));
        managementDetail.Spacing = 8;
        var accounts = new ListBox { ItemsSource = m.Accounts, BorderThickness = new(0), Background = Brushes.Transparent, Padding = new(0) };
        // Global rows show the avatar, name and email; team rows are table rows of the account's
        // quota. Selecting a row loads the account, see SelectionChanged below.
        accounts.ItemTemplate = new FuncDataTemplate<SubaccountRow>((row, _) => row is null ? new Border() : global ? ManagedAccountRow(row) : SubaccountTableRow(row));
        var accountSearch = new TextBox { Watermark = global ? "搜索账号或邮箱" : "搜索名称或邮箱" };
        // Search copies the box text into the view model and always restarts at page 1, so a new
        // query never opens on a stale page number.
        var search = Button("搜索", async () =>
        {
            m.Search = accountSearch.Text;
            await m.LoadAsync(1);
        });
        // Raising Click on the button makes Enter in the box do whatever a click on the search
        // button does.
        accountSearch.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) search.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent)); };
        var paging = Text("", 11, "#ADB4C7");
        void RefreshPaging() => paging.Text = m.AccountPaging;
        // AccountPaging can change from a background continuation, so the label update is posted
        // to the UI thread.
        m.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(m.AccountPaging) or nameof(m.Page) or nameof(m.Total)) Dispatcher.UIThread.Post(RefreshPaging); };
        // The pager bounds are checked before loading, so clicks at either end do nothing instead
        // of loading an out-of-range page.
        var pager = Row(Button("‹", async () => { if (m.Page > 1) await m.LoadAsync(m.Page - 1); }), paging,
            Button("›", async () => { if (m.HasNext) await m.LoadAsync(m.Page + 1); }));
        var accountList = new DockPanel();
        DockPanel.SetDock(pager, Dock.Bottom);
        accountList.Children.Add(pager);
        Grid searchBar = new() { ColumnDefinitions = new("*,Auto"), Margin = new(0, 0, 0, 12) };
        searchBar.Children.Add(accountSearch);
        Grid.SetColumn(search, 1);
        search.Margin = new(8, 0, 0, 0);
        searchBar.Children.Add(search);
        // The global page has three columns (accounts 250, jobs taking the rest, detail 350). The
        // team page has two (list taking the rest, detail 340). The panels are added in that
        // column order, which the responsive workspace relies on.
        Grid panels = new() { ColumnDefinitions = new(global ? "250,*,350" : "*,340") };
        if (global)
        {
            var accountsPanel = Column(Text("全站账号", 20, "#F2F3F5"), searchBar);
            DockPanel.SetDock(accountsPanel, Dock.Top);
            accountList.Children.Add(accountsPanel);
            accountList.Children.Add(accounts);
            panels.Children.Add(ManagementPanel(accountList));
            // Choosing from the job list sets showAccountJobs before redrawing, so the detail
            // panel shows the account's jobs view.
            var jobs = ManagedJobList(m, () => { showAccountJobs = true; RenderManagedDetail(); });
            jobs.Margin = new(14, 0);
            Grid.SetColumn(jobs, 1);
            panels.Children.Add(jobs);
        }
        else
        {
            // Selection is set to -2 before reloading, which is below the >= 0 check in the
            // selection handler, so refreshing the list does not jump to the detail tab. The quick
            // filters also clear the stored search text and query with an empty one.
            async Task Filter(string? state, bool deleted, bool clearSearch)
            {
                accounts.SelectedIndex = -2;
                m.State = state;
                m.Deleted = deleted;
                if (clearSearch) accountSearch.Text = "";
                m.Search = accountSearch.Text;
                await m.LoadAsync(1);
            }
            // The chosen state is shared by the drop-down and the apply button: "全部状态" maps to
            // null, and the other two map to "enabled" and "disabled". The apply button rereads
            // the same value with the current search text.
            string? chosenState = null;
            var toolbar = Row(
                Choice(new[] { "全部状态", "已启用", "已停用" }, "全部状态", status =>
                {
                    chosenState = status == "已启用" ? "enabled" : status == "已停用" ? "disabled" : null;
                    Safe(() => Filter(chosenState, false, false));
                }),
                Button("应用筛选", () => Filter(chosenState, false, false)),
                Button("使用中", () => Filter("enabled", false, true)),
                Button("已删除", () => Filter(null, true, true))
            );
            var controls = Column(searchBar, toolbar);
            DockPanel.SetDock(controls, Dock.Top);
            accountList.Children.Add(controls);
            // The table keeps at least 680 pixels: in a 900-wide viewport it widens to 900, and in
            // a 500-wide viewport it stays 680 and scrolls sideways.
            DockPanel table = new() { MinWidth = 680, Width = 680 };
            var tableHeader = SubaccountTableHeader();
            DockPanel.SetDock(tableHeader, Dock.Top);
            table.Children.Add(tableHeader);
            table.Children.Add(accounts);
            var tableScroll = new ScrollViewer { Content = table, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
            tableScroll.SizeChanged += (_, _) => table.Width = Math.Max(680, tableScroll.Bounds.Width);
            accountList.Children.Add(tableScroll);
            panels.Children.Add(ManagementPanel(accountList));
        }
        var detail = new DockPanel();
        if (!global)
        {
            // One button serves both deletion and restoring. After the view model call the detail
            // panel is redrawn to show the new state.
            Button delete = Button("删除子账号", async () => { await m.DeleteOrRestoreAsync(); RenderManagedDetail(); });
            delete.Foreground = Brush.Parse("#FF888D");
            delete.HorizontalAlignment = HorizontalAlignment.Stretch;
            delete.Margin = new(0, 10, 0, 0);
            // The handler runs on every property change, so the delete button stays in sync: in
            // the deleted list it restores, and it is enabled only while idle with a selection.
            m.PropertyChanged += (_, _) =>
            {
                delete.Content = m.Deleted ? "恢复子账号" : "删除子账号";
                delete.IsEnabled = !m.Busy && m.Selected != null;
            };
            DockPanel.SetDock(delete, Dock.Bottom);
            detail.Children.Add(delete);
        }
        // managementDetail was assigned above, so the null-forgiving operator holds here.
        detail.Children.Add(Scroll(managementDetail!));
        var right = ManagementPanel(detail);
        // Only the team page's detail gets a left gap, because the global jobs panel already
        // carries a 14-pixel side margin.
        right.Margin = new(global ? 0 : 16, 0, 0, 0);
        Grid.SetColumn(right, global ? 2 : 1);
        panels.Children.Add(right);
        // Any real selection asks for panel 1 and then panel 2. Select clamps to the last panel,
        // so the team page (two panels) lands on its detail at index 1, and the global page ends
        // on task details at index 2.
        accounts.SelectionChanged += (_, _) =>
        {
            if (accounts.SelectedIndex >= 0)
            {
                selectPanel(1);
                selectPanel(2);
            }
            // The selected account is loaded with its jobs and audit, then the detail panel shows
            // it.
            if (accounts.SelectedItem is SubaccountRow row && !ReferenceEquals(row, m.Selected))
                Safe(async () => { await m.SelectAsync(row); RenderManagedDetail(); });
        };
        // The grid's children are captured inside this call, so every panel has to be added before
        // it runs.
        root.Children.Add(ResponsiveManagementWorkspace(panels, global, out selectPanel));
        // The first page loads after the page is built, through Safe, without awaiting.
        Safe(() => m.LoadAsync());
        return root;
    }

    /// <summary>
    /// Switches between side-by-side columns at 900 pixels or wider and a tabbed one-panel view
    /// below that, keeping the selected panel index across switches.
    /// </summary>
    private static ContentControl ResponsiveManagementWorkspace(Grid columns, bool global, out Action<int> selectPanel)
    {
        var host = new ContentControl { Name = "ManagementResponsiveHost", MinWidth = 0, MinHeight = 0 };
        // Panels and their wide-mode margins are taken once here, so Layout can restore each
        // panel's own margin when leaving compact mode.
        var panels = columns.Children.ToArray();
        var margins = panels.Select(x => x.Margin).ToArray();
        // Headings named ManagementJobHeading are hidden in compact mode, where the tab title
        // already names the panel.
        var repeatedHeadings = panels.SelectMany(x => x.GetLogicalDescendants()).OfType<TextBlock>().Where(x => x.Name == "ManagementJobHeading").ToArray();
        var titles = global ? new[] { "账号", "任务列表", "任务详情" } : new[] { "子账号列表", "账号详情" };
        ListBox? tabs = null;
        // While compact is null no mode has been applied yet, and Layout does nothing.
        bool? compact = null;
        // The global page starts on the task list and the team page on its account list.
        var selected = global ? 1 : 0;
        void Select(int target)
        {
            // Clamping keeps out-of-range requests on a real panel: −1 becomes 0, and 2 on a
            // two-panel page becomes 1.
            selected = Math.Clamp(target, 0, panels.Length - 1);
            Layout();
        }
        selectPanel = Select;
        void Layout()
        {
            if (compact is not bool value)
                return;
            // Syncing the tab when the selection comes from code raises TabSelectionChanged once.
            // The second Layout finds the indexes equal, so it does not loop.
            if (value && tabs is not null && tabs.SelectedIndex != selected)
                tabs.SelectedIndex = selected;
            // In compact mode only the selected panel is visible, spanning every column from
            // column 0 with no margin. In wide mode each panel returns to column i with its saved
            // margin.
            for (int i = 0; i < panels.Length; i++)
            {
                panels[i].IsVisible = !value || i == selected;
                panels[i].Margin = value ? new Thickness(0) : margins[i];
                Grid.SetColumn(panels[i], value ? 0 : i);
                Grid.SetColumnSpan(panels[i], value ? panels.Length : 1);
            }
            foreach (var heading in repeatedHeadings)
                heading.IsVisible = !value;
        }
        void Update(double width)
        {
            bool next = width < 900;
            // Returning when the mode is unchanged keeps ordinary resizes from rebuilding the tab
            // strip.
            if (compact == next) return;
            compact = next;
            if (next)
            {
                tabs = new()
                {
                    ItemsSource = titles,
                    SelectedIndex = selected,
                    Margin = new(0, 0, 0, 10),
                    Padding = new(2),
                    Background = Surface("#222736", "#1B202C"),
                    BorderThickness = new(1),
                    BorderBrush = Brush.Parse("#343B4D"),
                    MinWidth = 0,
                    MinHeight = 38,
                    Height = 38,
                    ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal }),
                    ItemTemplate = new FuncDataTemplate<string>((value, _) => new Border { Width = 98, Height = 32, CornerRadius = new(999), Child = new TextBlock { Text = value, FontSize = 12, FontWeight = FontWeight.Medium, Foreground = Brush.Parse("#E4E7F2"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } }),
                };
                tabs.SelectionChanged += TabSelectionChanged;
                DockPanel.SetDock(tabs, Dock.Top);
                // Content is cleared first so the grid leaves the host before it is placed in the
                // new DockPanel, because a control can have only one parent.
                host.Content = null;
                host.Content = new DockPanel { Children = { tabs, columns } };
            }
            else
            {
                // Going wide, the grid is removed from the compact DockPanel before it becomes the
                // host's content again, for the same single-parent reason.
                if (columns.Parent is DockPanel compactHost)
                    compactHost.Children.Remove(columns);
                tabs = null;
                host.Content = columns;
            }
            Layout();
        }
        void TabSelectionChanged(object? _, SelectionChangedEventArgs __) { if (tabs is not null) Select(tabs.SelectedIndex); }
        host.SizeChanged += (_, _) => Update(host.Bounds.Width);
        // Calling with 1200 applies the wide layout before the first real measurement, so the grid
        // is shown straight away.
        Update(1200);
        return host;
    }

    /// <summary>
    /// A rounded card with zero minimum size and clipping, so it can shrink inside a star column or
    /// a compact tab without spilling over its neighbours.
    /// </summary>
    private static Border ManagementPanel(Control content) => new()
    {
        Child = content,
        MinWidth = 0,
        MinHeight = 0,
        ClipToBounds = true,
        Padding = new(14),
        Background = Surface("#222736", "#1B202C"),
        CornerRadius = new(12),
        BorderBrush = Brush.Parse("#343B4D"),
        BorderThickness = new(1)
    };

    /// <summary>
    /// The text stays on one line and is cut with an ellipsis, with the full value kept in a
    /// tooltip.
    /// </summary>
    private static TextBlock SingleLine(string value, double size = 12, string color = "#ADB4C7")
    {
        var text = Text(value, size, color);
        text.TextWrapping = TextWrapping.NoWrap;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTip.SetTip(text, value);
        return text;
    }

    /// <summary>
    /// Decimal division keeps cents exact: 12345 gives "123.45" and -5 gives "-0.05". The decimal
    /// separator follows the current culture.
    /// </summary>
    private static string Money(int cents) => $"{cents / 100m:0.00}";
}
