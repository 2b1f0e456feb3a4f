using System.Globalization;
using System.Text.Json;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace AIVideoStudio.Mac;

// The print center's state, its lifetime and the small JSON and control helpers every other
// PrintCenterView file calls (written from those callers; the first commit held no copy of them).
internal sealed partial class PrintCenterView : UserControl
{
    private readonly CancellationTokenSource life = new();
    private readonly TextBlock notice = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#B8C0CC"), Margin = new Thickness(0, 6) };
    private readonly WrapPanel footer = new() { Orientation = Orientation.Horizontal };
    private readonly ContentControl body = new();
    private readonly Dictionary<string, Bitmap> images = new(StringComparer.Ordinal);
    private readonly List<Window> dialogs = [];
    private readonly Dictionary<string, FaceDraft> faces = new(StringComparer.Ordinal);
    private readonly HashSet<string> colors = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<EditSnapshot> editUndo = [], editRedo = [];
    private List<JsonElement> blanks = [], designs = [];
    private string screen = "blanks", side = "front", process = "light", previewColor = "", styleName = "", styleCode = "", historyBlank = "";
    private double width = 24, offset = 8;

    public PrintCenterView(Window owner, Action openCatalog)
    {
        this.owner = owner; this.openCatalog = openCatalog; picker = new MacPicker(owner);
        session = Session;
        // The recovery journal of pending paid submissions is kept per account, never shared.
        journalScope = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(session)))[..16];
        client = new CloudPrintCenterClient(App.Services.HttpClient, Endpoint, Token);
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"), Margin = new Thickness(20) };
        root.Children.Add(Navigation());
        Grid.SetRow(notice, 1); root.Children.Add(notice);
        Grid.SetRow(body, 2); root.Children.Add(body);
        Grid.SetRow(footer, 3); root.Children.Add(footer);
        Content = root;
        NormalDesignView.Thumbnail = id => Photo(id, 160);
        _ = Start();
    }

    /// <summary>The signed-in server and account; a page built for one session refuses to act for another.</summary>
    internal static string Session
    {
        get
        {
            var settings = App.Services.Settings;
            return CloudIdentity.IsSignedIn(settings)
                ? settings.CloudBaseUrl.TrimEnd('/') + "\n" + ModelGroomingContext.InnerOwner(settings.CloudAccountToken) + "\n" + ModelGroomingContext.InnerOwner(settings.CloudSubaccountToken)
                : "";
        }
    }
    internal bool HasSessionChanged => Session != session;
    private static string Endpoint => App.Services.Settings.CloudBaseUrl;
    private static string Token => App.Services.Settings.CloudSubaccountToken ?? "";

    /// <summary>Stops every request and callback of this page and releases the decoded images.</summary>
    internal void Stop()
    {
        if (life.IsCancellationRequested) return;
        life.Cancel();
        NormalDesignView.Thumbnail = null;
        foreach (var dialog in dialogs.ToArray()) dialog.Close();
        foreach (var image in images.Values) image.Dispose();
        images.Clear();
    }

    /// <summary>Throws once the page is stopped or the account changed, so late results are dropped.</summary>
    private void Check()
    {
        if (life.IsCancellationRequested || Session != session) throw new OperationCanceledException(life.Token);
    }

    private async Task Start()
    {
        try { await Reload(); Render(); }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (!life.IsCancellationRequested) notice.Text = error.Message; }
    }

    /// <summary>Reads the permissions and the blank and design lists from the server.</summary>
    private async Task Reload()
    {
        var me = await Api("capabilities");
        canDevelop = Yes(me, "can_develop"); canManage = Yes(me, "can_manage"); canDesignTrash = Yes(me, "design_trash");
        canPrintBrands = Yes(me, "brands"); canReferenceAnalysis = Yes(me, "reference_analysis");
        blanks = A(await Api("blanks"), "items").ToList();
        designs = A(await Api("designs?status=active&limit=100&offset=0"), "designs").ToList();
        // A selection that the server no longer lists is replaced by its current row.
        if (blank.ValueKind == JsonValueKind.Object) blank = blanks.FirstOrDefault(b => S(b, "id") == S(blank, "id"));
    }

    private Control Navigation()
    {
        Button Page(string label, string name) { var b = new Button { Content = label, Margin = new Thickness(0, 0, 8, 0) }; b.Click += async (_, _) => { try { await Show(name); } catch (OperationCanceledException) { } catch (Exception e) { notice.Text = e.Message; } }; return b; }
        var catalog = new Button { Content = "商品库" }; catalog.Click += (_, _) => openCatalog();
        return Row(Label("印花中心", 22, true), Page("胚衫库", "blanks"), Page("开发印花", "develop"), Page("开发款式", "styles"), catalog);
    }

    private Task Show(string next)
    {
        Check(); screen = next; Render(); return Task.CompletedTask;
    }

    /// <summary>Rebuilds the current screen; every async load started by an older build sees a newer generation and drops its result.</summary>
    private void Render()
    {
        if (life.IsCancellationRequested) return;
        renderGeneration++;
        footer.Children.Clear();
        body.Content = screen switch
        {
            "develop" => Develop(),
            "styles" => StyleCollection(),
            "confirm" => Review(false),
            "export" => Review(true),
            _ => BlankLibrary(),
        };
    }

    private Control BlankLibrary()
    {
        var search = Field("搜索胚衫", ""); var archived = new CheckBox { Content = "含已归档" }; var category = Select("全部", "上装", "下装", "连身服装", "套装");
        var list = new WrapPanel(); var details = Stack();
        void Refresh() { ShowBlankList(list, search, archived, category); ShowBlankDetails(details); }
        WatchText(search, Refresh); archived.IsCheckedChanged += (_, _) => Refresh(); category.SelectionChanged += (_, _) => Refresh();
        Refresh();
        Footer(Action("新增胚衫", () => EditBlank(default), canManage), Action("导入胚衫 ZIP", () => ImportZip(), canManage), Action("文件夹批量导入", () => ImportFolder(), canManage),
            Action("印花素材管理", ShowDesignLibrary, canDesignTrash), Action("品牌管理", BrandManager, canPrintBrands), Action("开发印花 →", NewDevelop, canDevelop && blank.ValueKind == JsonValueKind.Object));
        return ResponsiveColumns(Stack(Row(search, archived, category), list), details, "胚衫库", "胚衫资料");
    }

    private Task SelectBlank(JsonElement selected)
    {
        blank = selected; design = style = default; faces.Clear(); colors.Clear(); styleName = styleCode = "";
        Render(); return Task.CompletedTask;
    }

    private void Footer(params Control[] actions) { footer.Children.Clear(); foreach (var action in actions) footer.Children.Add(action); }
    private void Status(string message) => notice.Text = message;

    // JSON readers: a missing key or a non-object element reads as empty, never throws.
    private static JsonElement F(JsonElement x, string key) =>
        x.ValueKind == JsonValueKind.Object && x.TryGetProperty(key, out var v) ? v : default;
    private static string S(JsonElement x, string key) =>
        F(x, key) is { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) } v ? v.ToString() : "";
    /// <summary>The record's payload; a local draft without one is its own payload.</summary>
    private static JsonElement P(JsonElement x) => F(x, "payload") is { ValueKind: JsonValueKind.Object } p ? p : x;
    private static JsonElement[] A(JsonElement x, string key) =>
        F(x, key) is { ValueKind: JsonValueKind.Array } v ? v.EnumerateArray().Select(i => i.Clone()).ToArray() : [];
    private static double D(JsonElement x, string key, double fallback = 0) =>
        double.TryParse(S(x, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : fallback;
    private static long Y(JsonElement x, string key) =>
        long.TryParse(S(x, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
    private static bool Yes(JsonElement x, string key) => S(x, key) is "true" or "True" or "1";

    // Controls in the page's own look.
    private static TextBlock Label(string text, double size = 14, bool bold = false) =>
        new() { Text = text, FontSize = size, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
    private static StackPanel Stack(params Control[] children) { var panel = new StackPanel { Spacing = 10 }; foreach (var child in children) panel.Children.Add(child); return panel; }
    private static StackPanel Row(params Control[] children) { var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }; foreach (var child in children) panel.Children.Add(child); return panel; }
    private static Border Card(Control child) => new() { Child = child, Padding = new Thickness(14), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), BorderBrush = Brush.Parse("#343B46"), Background = Brush.Parse("#20252D") };
    private static ScrollViewer Scroll(Control child) => new() { Content = child, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    private static TextBox Field(string watermark, string text) => new() { PlaceholderText = watermark, Text = text, TextWrapping = TextWrapping.Wrap, MinWidth = 180 };
    private static ComboBox Select(params string[] items) => new() { ItemsSource = items, SelectedIndex = items.Length > 0 ? 0 : -1, HorizontalAlignment = HorizontalAlignment.Stretch };
    private static NumericUpDown Number(double value, double minimum, double maximum) =>
        new() { Value = (decimal)value, Minimum = (decimal)minimum, Maximum = (decimal)maximum, Increment = 0.5m, FormatString = "0.##", HorizontalAlignment = HorizontalAlignment.Stretch };
    private static void WatchText(TextBox box, Action changed) => box.TextChanged += (_, _) => changed();

    /// <summary>A thumbnail of a print-center file, loaded for the current render only.</summary>
    private Image Photo(string id, double height = 120)
    {
        var image = new Image { Height = height, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        if (id.Length > 0) _ = LoadPhoto(image, id, renderGeneration);
        return image;
    }

    /// <summary>A page button: disabled without the permission, one run at a time, and a failure shown in the notice line.</summary>
    private Button Action(string label, Func<Task> run, bool allowed = true)
    {
        var button = new Button { Content = label, IsEnabled = allowed, Margin = new Thickness(0, 0, 8, 8) };
        button.Click += async (_, _) =>
        {
            if (!button.IsEffectivelyEnabled || life.IsCancellationRequested) return;
            button.IsEnabled = false;
            try { await run(); }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (!life.IsCancellationRequested) notice.Text = error.Message; }
            finally { button.IsEnabled = allowed; }
        };
        return button;
    }

    /// <summary>A button inside a dialog: it runs only while <paramref name="enabled"/> allows and shows a failure in the notice line.</summary>
    private Button LocalAction(string label, Func<Task> run, Func<bool>? enabled = null)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 0, 8, 8) };
        button.Click += async (_, _) =>
        {
            if (life.IsCancellationRequested || enabled?.Invoke() == false) return;
            button.IsEnabled = false;
            try { await run(); }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (!life.IsCancellationRequested) { notice.Text = error.Message; Busy(false); } }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    /// <summary>Marks the page busy while a long step runs; a message, when given, goes to the notice line.</summary>
    private void Busy(bool value, string? message = null)
    {
        busy = value;
        if (message is not null) notice.Text = message;
        Cursor = value ? new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Wait) : null;
    }
    private void SetBusy(bool value) => Busy(value);

    /// <summary>Picks a blank from the blank library and starts a new style on it.</summary>
    private async Task CreateStyleFromBlank()
    {
        var active = blanks.Where(b => S(b, "status") == "active").ToArray();
        if (active.Length == 0) throw new InvalidOperationException("胚衫库还没有可用胚衫，请先新增或导入胚衫。");
        var list = new ListBox { ItemsSource = active.Select(b => S(P(b), "name") + "（" + S(P(b), "code") + "）").ToArray(), MinHeight = 240 };
        JsonElement picked = default;
        await Form("选择胚衫", list, "选择", () =>
        {
            if (list.SelectedIndex < 0) throw new InvalidOperationException("请先选择胚衫。");
            picked = active[list.SelectedIndex]; return Task.CompletedTask;
        }, null, false, true);
        if (picked.ValueKind != JsonValueKind.Object) return;
        if (S(picked, "id") != S(blank, "id")) await SelectBlank(picked);
        await NewDevelop();
    }

    /// <summary>Develops on the blank of a product-library garment: the blank with the garment's code.</summary>
    private async Task OpenGarment(JsonElement garment)
    {
        var code = S(garment, "code");
        var match = blanks.FirstOrDefault(b => code.Length > 0 && S(P(b), "code") == code);
        if (match.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("胚衫库中没有款号为「" + code + "」的胚衫，请先新增或导入该胚衫。");
        await SelectBlank(match);
        await NewDevelop();
    }

    private void Cabinet() { screen = "confirm"; Render(); }

    /// <summary>Saves the draft; the server renders the look previews of every colour and face.</summary>
    private async Task Save()
    {
        await SaveStyle();
        notice.Text = "草稿及看款已保存。";
        Render();
    }

    /// <summary>An edit to the placement or craft: the saved style no longer matches the inputs.</summary>
    private void JobInput(int change = 0)
    {
        style = default;
        SaveFace();
    }

    private Task UndoDevelopment() => UndoDevelopment(false);
    private Task RedoDevelopment() => UndoDevelopment(true);

    private Task Calibrate() => EditBlank(blank);

    /// <summary>Asks the server for a size and position that fit every chosen colour, and applies it to the face being edited.</summary>
    private async Task AutoLayout()
    {
        var proposal = await Api("layout-proposal", new { blank_id = S(blank, "id"), design_id = S(design, "id"), colors = ServerColors(), side, width_cm = width, offset_cm = offset, center_offset_cm = horizontal });
        RememberEdit();
        width = D(proposal, "width_cm", width); offset = D(proposal, "offset_cm", offset); horizontal = D(proposal, "center_offset_cm", horizontal);
        invalidLayoutInput = false; style = default; SaveFace(); Render();
    }

    // Moved here from PrintCenterView.BlankDialog.cs, which stays out (its EditBlank is another build's).
    private async Task ForgetMissingTrashedDesigns()
    {
        // Nothing is forgotten without trash permission or while on the confirm or export screen.
        if (!canDesignTrash || (screen == "confirm" || screen == "export")) return;

        // Ids come from every face's design plus the current design; empty ids are dropped and
        // duplicates removed so each design is queried once.
        string[] ids = Enumerable.Append(faces.Values.Select(f => S(f.Design, "id")), S(design, "id"))
            .Where(x => x.Length > 0).Distinct().ToArray();
        var missing = new List<string>();
        foreach (var id in ids)
        {
            try
            {
                if (!UsableDesign(await Api($"designs/{Uri.EscapeDataString(id)}")))
                    missing.Add(id);
            }
            catch (CloudPrintRequestException ex) when (ex.StatusCode is 404)
            {
                missing.Add(id);
            }
        }
        ForgetTrashedDesigns(missing);
    }

    /// <summary>Double-clicking a canvas opens its previews, unless the canvas is busy.</summary>
    private void AttachPreview(Control target, Func<IReadOnlyList<ImagePreviewEntry>> entries, Func<bool> busy)
    {
        target.DoubleTapped += async (_, e) =>
        {
            var list = entries();
            if (busy() || list.Count == 0 || life.IsCancellationRequested) return;
            e.Handled = true;
            var parent = dialogs.LastOrDefault(d => d.IsVisible) ?? owner;
            try { await new ImagePreviewWindow(parent, list, 0, () => !life.IsCancellationRequested && Session == session).ShowDialog(parent); }
            catch (Exception error) { notice.Text = error.Message; }
        };
    }

    private static string Safe(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var text = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return text.Length == 0 ? "印花款式" : text;
    }

    /// <summary>Saves the style's production package (print PNGs and parameter sheet) to <paramref name="target"/>; an existing file is never overwritten.</summary>
    private async Task ExportBinary(string styleId, string target)
    {
        var bytes = await client.ProductionPackageAsync(styleId, life.Token); Check();
        if (File.Exists(target)) target = Path.Combine(Path.GetDirectoryName(target)!, Path.GetFileNameWithoutExtension(target) + "-" + Guid.NewGuid().ToString("N")[..6] + ".zip");
        await using (var stream = new FileStream(target, FileMode.CreateNew, FileAccess.Write)) await stream.WriteAsync(bytes, life.Token);
        Check();
        notice.Text = "生产包已保存：" + target;
    }

    private Task ReturnAdjust() => Show("develop");

    /// <summary>Confirms the saved style on the server, then goes on to the product step.</summary>
    private async Task Export()
    {
        style = await Api("styles/" + Uri.EscapeDataString(S(style, "id")) + "/confirm", new { });
        await Show("export");
    }

    /// <summary>Stores the confirmed style in the product library, in the group chosen.</summary>
    private async Task Confirm(ComboBox groups)
    {
        var group = (groups.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        var product = await Api("styles/" + Uri.EscapeDataString(S(style, "id")) + "/product", new { group_id = group });
        notice.Text = "已存入商品库：" + S(product, "name");
        openCatalog();
    }

    /// <summary>Creates a product group and selects it.</summary>
    private async Task CreateGarmentGroup(GarmentGroupCreateSpec values, ComboBox groups)
    {
        var created = await new CloudGarmentClient(App.Services.HttpClient, Endpoint, Token, null, null).CreateGroupAsync(values.Name, life.Token); Check();
        var item = new ComboBoxItem { Content = S(created, "name").Length > 0 ? S(created, "name") : values.Name, Tag = S(created, "group_id") };
        groups.Items.Add(item); groups.SelectedItem = item;
    }

    private static readonly Dictionary<string, long> newest = new(StringComparer.Ordinal);
    /// <summary>Runs a list load; when a newer load with the same key started meanwhile, this one's result is dropped.</summary>
    private static async Task<List<JsonElement>> KeepNewestAsync(string key, Func<Action<string>, Task<List<JsonElement>>> load, CancellationToken ct)
    {
        long ticket;
        lock (newest) ticket = newest[key] = newest.GetValueOrDefault(key) + 1;
        var result = await load(message => App.Services.Logger.Write("印花中心：" + message));
        lock (newest) if (newest[key] != ticket) throw new OperationCanceledException(ct);
        return result;
    }
}

/// <summary>What the new-group dialog of the product step asks for.</summary>
internal sealed record GarmentGroupCreateSpec(string Name, string ProductCode, string? ParentPath, bool Website, bool Online, bool Visible, string Note);
