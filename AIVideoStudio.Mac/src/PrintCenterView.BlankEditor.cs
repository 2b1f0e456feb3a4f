/*
 * Opens a modal workspace that creates or edits a blank garment record. One tab holds the profile
 * with its L-size measurements, and the other calibrates each colour's front or back photo,
 * optionally starting from a paid AI draft, then confirms it. Edits stay in a parsed JSON copy, in
 * local variant, chart and defaults nodes and in a per-file state cache until save writes them
 * back and sends POST or PUT. Closures share the current colour index, the face, a load epoch and
 * a busy flag. Collect runs before each switch so no draft is lost. Cleanup asks for a
 * transparent-background copy of the selected design.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Services;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;

namespace AIVideoStudio.Mac;

// The blank editor (profile, L-size chart, colour photos and their L-size calibration) and the
// transparency clean-up of a print. The first commit holds only other builds' pieces of both
// (PrintCenterView.BlankSave.cs, PrintCenterView.AiCalibration.cs, PrintCenterView.TransparentEditor.cs, PrintCenterView.BlankDialog.cs, DesktopStudioView.PrintCenter.cs, all left out); this is
// written from the view's callers, with their routes, fields and checks.
internal sealed partial class PrintCenterView : UserControl
{
    /// <summary>
    /// A JSON object in original means editing that blank, and any other kind starts a new one. The
    /// method finishes only after Form returns, then reloads and re-renders the view.
    /// </summary>
    private async Task EditBlank(JsonElement original)
    {
        // The rights check runs before any control is built.
        if (!canManage) throw new InvalidOperationException("当前账号不能管理胚衫。");
        var existing = original.ValueKind == JsonValueKind.Object;
        // The raw text is reparsed into a mutable JsonObject, so all edits go to a new tree.
        var node = existing ? JsonNode.Parse(P(original).GetRawText())!.AsObject() : new JsonObject();
        // An existing array is node's own child, so edits here also change node until save
        // replaces it with a clone.
        var variants = node["variants"] as JsonArray ?? new JsonArray();
        // A blank with no variants still gets one white L entry, so the colour list always has an item.
        if (variants.Count == 0) variants.Add(new JsonObject { ["color"] = "白色", ["size"] = "L" });
        // L is the fixed print base size, so the chart always holds an L row.
        var chart = (node["size_chart"] as JsonArray)?.DeepClone() as JsonArray ?? new JsonArray();
        if (!chart.Any(r => r?["size"]?.ToString() == "L")) chart.Add(new JsonObject { ["size"] = "L" });
        // lRow is a live child of chart, so DimensionsChanged writes the L length and chest into
        // chart directly and the saved size_chart carries them.
        var lRow = chart.First(r => r?["size"]?.ToString() == "L")!;
        // Holds the per-face box edges that confirm stores and that AI drafts reuse.
        var calibrationDefaults = (node["calibration_defaults"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
        var name = Field("胚衫名称", node["name"]?.ToString() ?? ""); name.Name = "PrintBlankName";
        var code = Field("款号", node["code"]?.ToString() ?? ""); code.Name = "PrintBlankCode";
        var fabric = Field("面料成分", node["fabric"]?.ToString() ?? ""); var weight = Field("克重", node["weight"]?.ToString() ?? "");
        var sizes = Field("尺码范围", node["sizes"]?.ToString() ?? ""); var supplier = Field("供应商", node["supplier"]?.ToString() ?? "");
        string[] scopes = { "UPPER", "LOWER", "FULL_BODY", "SET" };
        // scopes and the labels share one order. IndexOf gives -1 for an unknown or missing scope,
        // and Math.Max turns that into 0, so the category falls back to the upper garment.
        var category = Select("上装", "下装", "连身服装", "套装"); category.SelectedIndex = Math.Max(0, Array.IndexOf(scopes, node["target_scope"]?.ToString() ?? "UPPER"));
        var length = Number(N(lRow["length_cm"], 0), 0, 300); length.Name = "PrintLLength";
        var chest = Number(N(lRow["chest_width_cm"], 0), 0, 300); chest.Name = "PrintLChest";
        var choices = new ComboBox { Name = "PrintCalibrationColor", HorizontalAlignment = HorizontalAlignment.Stretch };
        var color = Field("独立颜色名称", "");
        var faceSelect = Select("正面", "背面（可选）"); faceSelect.Name = "PrintCalibrationSide";
        // Index 5 starts on the pan tool, and each label's own text becomes editor.Tool.
        var tools = Select("中线", "领口", "可印区", "胸宽尺线", "衣长尺线", "平移"); tools.Name = "PrintCalibrationTool"; tools.SelectedIndex = 5;
        var editor = new PrintCenterCalibration { Name = "PrintCalibrationCanvas", MinHeight = 420 };
        var status = Label("选择原始底图开始标定。", 14); status.Name = "PrintCalibrationStatus";
        var error = Label("", 14);
        var imageConfirmed = new CheckBox { Name = "PrintLImageConfirmed", Content = "已核对当前原始底图确为 L 码" };
        var aiConsent = new CheckBox { Name = "PrintCalibrationAiConsent", Content = "确认本次全部底图 AI 预标定，分析费用 ¥0.20；草稿须逐张核对" };
        // States are cached under colour index, face and file id, so returning to a colour keeps
        // its unsaved line edits instead of rebuilding them from JSON.
        var states = new Dictionary<string, LPrintCalibrationState>(StringComparer.Ordinal);
        // switching mutes the selection and checkbox handlers while code sets controls. busyEditor
        // blocks switching and the actions while a load, upload or AI run is pending.
        int current = 0; string face = "front"; bool switching = false, busyEditor = false, closed = false; long epoch = 0;
        LPrintCalibrationState? state = null;
        // Linked to the view's life token. The finally below cancels it, so closing either the
        // view or this form cancels requests made here.
        using var modalLife = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
        // Checked after every await. False means the form has closed, the token is cancelled or
        // Session no longer equals session, and any late result is then dropped.
        bool Open() => !closed && !modalLife.IsCancellationRequested && Session == session;
        double LLength() => N(lRow["length_cm"], 0);
        double LChest() => N(lRow["chest_width_cm"], 0);
        // A face with no data gets a detached empty object, so a write to it is kept only when
        // Collect assigns it back.
        JsonObject Geo() => variants[current]![face] as JsonObject ?? new JsonObject();
        string Key(string file) => current + "/" + face + "/" + file;

        // The list is rebuilt and reselected under switching, so the colour handler does not take
        // it for a user choice.
        void Refill()
        {
            switching = true;
            choices.ItemsSource = variants.Select(v => v?["color"]?.ToString() ?? "新颜色").ToArray();
            choices.SelectedIndex = current; color.Text = variants[current]?["color"]?.ToString();
            switching = false;
        }
        void Show()
        {
            if (state is null) return;
            var v = state.Value;
            switching = true; imageConfirmed.IsChecked = state.ImageConfirmed; switching = false;
            // Shows the pixel size, the approval stage and both scales. For example, X 40 and Y 32
            // px/cm give a ratio of 1.25, which adds the perspective warning below.
            status.Text = $"原图 {state.Width:0} × {state.Height:0} px · {(v.Approved ? "已确认标定" : state.CanConfirm ? "待确认" : "待填写 L 码尺寸、核对底图并绘制双尺线")} · X {state.PixelsPerCm:0.###} / Y {state.PixelsPerCmY:0.###} px/cm";
            // A scale on one axis more than 20% off the other points at a wrong line or perspective.
            if (state.PixelsPerCm > 0 && state.PixelsPerCmY > 0 && Math.Max(state.PixelsPerCm / state.PixelsPerCmY, state.PixelsPerCmY / state.PixelsPerCm) > 1.2)
                status.Text += "。横纵尺度差异显著，请核对测点、L码和照片透视；明显透视照片不能保证生产精度。";
            editor.InvalidateVisual();
        }
        // The editor's state goes back into the colour's face row as an (unapproved until confirmed) calibration draft.
        void Collect()
        {
            // The name and size L are written even without a photo, so a colour named before
            // upload is kept.
            variants[current]!["color"] = color.Text?.Trim(); variants[current]!["size"] = "L";
            var geo = Geo(); var file = geo["file_id"]?.ToString() ?? "";
            // With no loaded state or no file there is nothing to draft, and the face row is left
            // as it is.
            if (state is null || file.Length == 0) return;
            ApplyCalibrationDraft(geo, state, file);
            // geo is usually already this row's child, and a JsonNode that has a parent cannot be
            // added again, so a clone is stored.
            variants[current]![face] = geo.DeepClone();
        }
        // Clears the editor first so an old image never appears under the new status. It then
        // reuses the cached state for this key or builds one from the saved geometry.
        async Task LoadImage()
        {
            // Each load takes a new epoch; an older load that finishes late drops its result.
            var token = ++epoch; state = null; editor.Clear(); error.Text = "";
            var geo = Geo(); var file = geo["file_id"]?.ToString() ?? "";
            if (file.Length == 0) { status.Text = "此颜色此面缺少底图，请上传原图。"; return; }
            // Only the newest load clears busyEditor in its finally, so an older load that ends
            // late cannot unlock the controls.
            status.Text = "正在读取原始底图和真实像素尺寸…"; busyEditor = true;
            try
            {
                var bitmap = await ReadBitmap(file);
                // A closed form or a newer epoch makes this load return without touching state,
                // the editor or the cache.
                if (!Open() || token != epoch) return;
                if (!states.TryGetValue(Key(file), out state))
                {
                    var box = geo["printable_box"] as JsonArray; double w = bitmap.PixelSize.Width, h = bitmap.PixelSize.Height;
                    state = new LPrintCalibrationState(w, h, new PrintCalibrationValue(N(geo["center_x"], w / 2), N(geo["neck_y"], 0),
                        N(box?.ElementAtOrDefault(0), 0), N(box?.ElementAtOrDefault(1), 0), N(box?.ElementAtOrDefault(2), w), N(box?.ElementAtOrDefault(3), h), 0, false));
                    state.SetDimensions(LLength(), LChest());
                    // A saved confirmation holds only for calibration version 3 of this exact file and pixel size, at the current L sizes.
                    var saved = N(geo["calibration_version"], 0) == 3 && geo["source_file_id"]?.ToString() == file && N(geo["image_width"], 0) == w && N(geo["image_height"], 0) == h
                        && N(geo["reference_length_cm"], 0) == LLength() && N(geo["reference_chest_width_cm"], 0) == LChest();
                    // captured is a separate tree, serialized and reparsed from geo, so the row
                    // itself is not what the references are read from.
                    var captured = JsonNode.Parse(geo.ToJsonString());
                    // Without a match for saved, the reference lines still come back, but image
                    // confirmation and approval start false.
                    state.Restore(CalibrationReference("chest_reference", captured), CalibrationReference("length_reference", captured),
                        saved && geo["l_image_confirmed"]?.ToString() == "true", saved && geo["approved"]?.ToString() == "true");
                    states[Key(file)] = state;
                }
                // The editor gets the same state object the cache holds, so canvas edits change
                // the cached state directly.
                editor.SetImage(bitmap, state); Show();
            }
            finally { if (token == epoch) busyEditor = false; }
        }
        // Errors never leave the event handlers. Cancellation is ignored, and any other exception
        // becomes the error text, but only while the form is still open.
        async Task Guard(Func<Task> work)
        {
            try { if (Open()) await work(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (Open()) error.Text = ex.Message; }
        }

        choices.SelectionChanged += async (_, _) =>
        {
            // Ignored while Refill runs, while busy, or when the same colour is picked again.
            // Otherwise the old colour's draft is collected before current moves.
            if (switching || busyEditor || choices.SelectedIndex < 0 || choices.SelectedIndex == current) return;
            Collect(); current = choices.SelectedIndex; color.Text = variants[current]?["color"]?.ToString(); await Guard(LoadImage);
        };
        // Index 1 is the back, and any other index, including none, is the front. Picking the same
        // face again still reloads.
        faceSelect.SelectionChanged += async (_, _) => { if (switching || busyEditor) return; Collect(); face = faceSelect.SelectedIndex == 1 ? "back" : "front"; await Guard(LoadImage); };
        // With no selection the tool falls back to pan.
        tools.SelectionChanged += (_, _) => editor.Tool = tools.SelectedItem?.ToString() ?? "平移";
        // Each canvas edit refreshes the status and writes the draft into the variant row at once.
        editor.Changed = () => { Show(); Collect(); };
        // Changes made by Show run under switching and are ignored, so only a user click changes
        // the state's confirmation.
        imageConfirmed.IsCheckedChanged += (_, _) => { if (switching || state is null) return; state.SetImageConfirmed(imageConfirmed.IsChecked == true); Show(); Collect(); };
        // A change to the L length or chest invalidates every colour and side: approval, image
        // confirmation and the confirmed file are all cleared.
        void DimensionsChanged()
        {
            // A zero, negative or empty value is stored as JSON null rather than 0.
            lRow["length_cm"] = length.Value is { } l && l > 0 ? (double)l : null;
            lRow["chest_width_cm"] = chest.Value is { } c && c > 0 ? (double)c : null;
            // Every cached state gets the new sizes, not just the visible one.
            foreach (var s in states.Values) s.SetDimensions(LLength(), LChest());
            foreach (var variant in variants)
                foreach (var side in new[] { "front", "back" })
                    if (variant?[side] is JsonObject g) { g["approved"] = false; g["l_image_confirmed"] = false; g["confirmed_file_id"] = ""; }
            Show(); Collect();
        }
        length.ValueChanged += (_, _) => DimensionsChanged(); chest.ValueChanged += (_, _) => DimensionsChanged();
        var upload = LocalAction("上传此面底图", () => Guard(async () =>
        {
            // row and side are captured after the pick, and the editor reloads only if they are
            // still the colour and face on screen.
            var path = await PickImage(); if (path is null || !Open()) return;
            int row = current; string side = face; busyEditor = true;
            try
            {
                var uploaded = await UploadBlank(client, path, modalLife.Token); Check();
                if (!Open()) return;
                // A new photo always starts unapproved.
                variants[row]![side] = new JsonObject { ["file_id"] = S(uploaded, "id"), ["image_width"] = D(uploaded, "width"), ["image_height"] = D(uploaded, "height"), ["approved"] = false };
            }
            finally { busyEditor = false; }
            // The whole face row is replaced, lines included. The new file id makes a new cache
            // key, so the old state no longer applies.
            if (row == current && side == face) await LoadImage();
        }), () => Open() && !busyEditor);
        upload.Name = "PrintCalibrationUpload";
        var addColor = LocalAction("添加独立颜色", () => Guard(async () =>
        {
            // Collect keeps the current colour's draft first. The new colour takes the typed name,
            // or a placeholder when it is blank, and as it has no photo, LoadImage shows the
            // missing-image status.
            Collect(); variants.Add(new JsonObject { ["color"] = string.IsNullOrWhiteSpace(color.Text) ? "独立颜色" : color.Text.Trim(), ["size"] = "L" });
            current = variants.Count - 1; Refill(); await LoadImage();
        }), () => Open() && !busyEditor);
        var removeColor = LocalAction("移除此颜色", () => Guard(async () =>
        {
            // Removal stops at one remaining colour, the same minimum the load step guarantees.
            if (variants.Count <= 1) throw new InvalidOperationException("至少保留一个颜色。");
            if (!await Confirm("移除颜色", $"移除「{variants[current]?["color"]}」会删除该颜色在本胚衫中的底图和标定草稿。")) return;
            // Removing a colour shifts the indexes after it, so the cached states are dropped.
            variants.RemoveAt(current); states.Clear(); current = 0; Refill(); await LoadImage();
        }), () => Open() && !busyEditor);
        var confirm = LocalAction("核对完成，确认此面标定", () => Guard(() =>
        {
            if (state is null || busyEditor) throw new InvalidOperationException("请等待原图读取完成。");
            // Confirm runs before the edges are read. For example, a box from 500 to 1500 px on a
            // 2000 px wide photo stores left 250 and right 750, tagged with the hash of the
            // current L sizes.
            state.Confirm();
            // The box edges are stored per mille of the image width, so the defaults fit other resolutions.
            calibrationDefaults[face] = new JsonObject
            {
                ["left"] = state.Value.Left / state.Width * 1000d,
                ["right"] = state.Value.Right / state.Width * 1000d,
                ["size_chart_hash"] = PrintCalibrationDefaults.SizeChartHash(LLength(), LChest()),
            };
            // The approved draft goes into the variant row but reaches the server only when the
            // blank is saved.
            Collect(); Show(); return Task.CompletedTask;
        }), () => Open() && !busyEditor);
        confirm.Name = "PrintCalibrationConfirm";
        var automation = LocalAction("AI 预标定全部颜色", () => Guard(async () =>
        {
            // Both L sizes and a ticked consent box are required before anything is sent.
            if (LLength() <= 0 || LChest() <= 0) throw new InvalidOperationException("请先在胚衫资料填写 L 码实测衣长和平铺胸宽。");
            if (aiConsent.IsChecked != true) throw new InvalidOperationException("请先确认本次 ¥0.20 分析费用。");
            // Collect first, so the loop sees the current face's latest file id.
            Collect();
            // One request per distinct file; its result applies to every colour and side using that file.
            var requests = new JsonArray(); var targets = new Dictionary<string, List<(int Variant, string Side)>>(StringComparer.Ordinal);
            for (var v = 0; v < variants.Count; v++)
                foreach (var side in new[] { "front", "back" })
                {
                    var file = variants[v]?[side]?["file_id"]?.ToString() ?? ""; if (file.Length == 0) continue;
                    // The first colour and side that use a file name its request. Later uses only
                    // add targets.
                    if (!targets.TryGetValue(file, out var list)) { targets[file] = list = []; requests.Add(new JsonObject { ["fileId"] = file, ["color"] = variants[v]?["color"]?.ToString(), ["side"] = side }); }
                    list.Add((v, side));
                }
            // For example, seven colours with both sides uploaded give 14 requests and are refused
            // unless some share a file.
            if (requests.Count is < 1 or > 12) throw new InvalidOperationException("请上传 1 至 12 张底图（最多 6 个颜色正背面）。");
            // Consent is cleared before the paid request, so every run needs a fresh confirmation.
            aiConsent.IsChecked = false; busyEditor = true; var before = status.Text; status.Text = "AI 尺线分析中…";
            try
            {
                var result = await client.SendAsync("calibration/analyze", HttpMethod.Post, new JsonObject { ["items"] = requests }, modalLife.Token); Check();
                if (!Open()) return;
                int accepted = 0; var rejected = new List<string>();
                // Results are matched back by fileId, and an item for a file that was not
                // requested is skipped.
                foreach (var item in A(result, "items"))
                {
                    if (!targets.TryGetValue(S(item, "fileId"), out var list)) continue;
                    var chestLine = A(item, "chestLine"); var lengthLine = A(item, "lengthLine"); double w = D(item, "width"), h = D(item, "height");
                    // An item is rejected when ok is false, when its width or height is below 1,
                    // or when either line lacks exactly four entries. Its own error text or a
                    // default message is kept.
                    if (F(item, "ok").ValueKind == JsonValueKind.False || w < 1 || h < 1 || chestLine.Length != 4 || lengthLine.Length != 4) { rejected.Add(S(item, "error").Length > 0 ? S(item, "error") : "AI 坐标不完整"); continue; }
                    // Entries alternate x and y, so even positions scale with the width and odd
                    // ones with the height.
                    var chestRef = new LPrintReference(RatioToPixel(chestLine[0], w), RatioToPixel(chestLine[1], h), RatioToPixel(chestLine[2], w), RatioToPixel(chestLine[3], h));
                    var lengthRef = new LPrintReference(RatioToPixel(lengthLine[0], w), RatioToPixel(lengthLine[1], h), RatioToPixel(lengthLine[2], w), RatioToPixel(lengthLine[3], h));
                    foreach (var (v, side) in list)
                    {
                        var defaults = calibrationDefaults[side];
                        // Positive per-mille edges stored by confirm for that side become the
                        // draft's box edges. Zero or missing passes null.
                        double leftRatio = N(defaults?["left"], 0), rightRatio = N(defaults?["right"], 0);
                        var draft = PrintCalibrationDefaults.CreateDraft(w, h, LLength(), LChest(), RatioToPixel(F(item, "centerX"), w), RatioToPixel(F(item, "neckY"), h), chestRef, lengthRef,
                            leftRatio > 0 ? leftRatio : null, rightRatio > 0 ? rightRatio : null);
                        // The negated comparisons also reject NaN scales, which a plain <= 0 test
                        // would let through.
                        if (!(draft.PixelsPerCm > 0) || !(draft.PixelsPerCmY > 0)) { rejected.Add("AI 尺线不可用"); continue; }
                        // A target is skipped unless its row still holds the requested file.
                        if (variants[v]?[side] is not JsonObject row || row["file_id"]?.ToString() != S(item, "fileId")) continue;
                        ApplyCalibrationDraft(row, draft, S(item, "fileId"));
                        // Cached under the key LoadImage builds, so the final reload shows this
                        // draft instead of rebuilding from JSON.
                        states[v + "/" + side + "/" + S(item, "fileId")] = draft; accepted++;
                    }
                }
                // accepted counts colour-and-side targets, not requests, so one shared file can
                // add several.
                status.Text = $"已生成 {accepted} 张未确认草稿{(Yes(result, "cached") ? "（复用缓存）" : "（分析费 ¥0.20）")}；逐张核对后确认，再保存胚衫。";
                // At most three rejection messages are shown.
                error.Text = string.Join("；", rejected.Take(3));
            }
            // A refused analysis (the billing gate) puts back the status it replaced.
            catch { status.Text = before; throw; }
            finally { busyEditor = false; }
            // Reached only on success, since the catch rethrows. A failed run leaves the previous
            // image and state on screen.
            await LoadImage();
        }), () => Open() && !busyEditor);
        automation.Name = "PrintCalibrationAi";
        // The zoom steps 1.25 and 0.8 are reciprocal, so one step in and one out return to the
        // same scale. Undo and redo are followed by Show and Collect to keep the JSON in step.
        var zoom = Row(LocalAction("适合窗口", () => { editor.Fit(); return Task.CompletedTask; }), LocalAction("100%", () => { editor.ActualPixels(); return Task.CompletedTask; }),
            LocalAction("＋", () => { editor.Zoom(1.25); return Task.CompletedTask; }), LocalAction("－", () => { editor.Zoom(0.8); return Task.CompletedTask; }),
            LocalAction("撤销", () => { state?.Undo(); Show(); Collect(); return Task.CompletedTask; }), LocalAction("重做", () => { state?.Redo(); Show(); Collect(); return Task.CompletedTask; }));
        var toolsPanel = Stack(Label("颜色与视角", 17), choices, color, Row(addColor, removeColor), Label("印花基准尺码：L", 14), faceSelect, upload, tools,
            Label("拖动中线和领口；拖动可印区内部移动，角部手柄缩放。胸宽：左右腋下平铺单面宽度（非胸围）；衣长：肩部最高测量点至下摆。选择尺线工具，分别点击起点和终点。", 12),
            imageConfirmed, confirm, aiConsent, automation);
        var canvas = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 8 };
        canvas.Children.Add(zoom); Grid.SetRow(editor, 1); canvas.Children.Add(editor); var info = Stack(status, error); Grid.SetRow(info, 2); canvas.Children.Add(info);
        var profile = Stack(Label("胚衫资料", 20), name, code, category, fabric, weight, sizes, supplier, Label("L 码实测衣长 · cm（固定印花基准）", 14), length, Label("L 码平铺胸宽 · cm", 14), chest);
        var tabs = new TabControl { Name = "PrintCalibrationTabs", ItemsSource = new[] { new TabItem { Header = "可视化标定", Content = ResponsiveColumns(toolsPanel, canvas, "标定工具", "原图标定", false) }, new TabItem { Header = "胚衫资料", Content = Scroll(profile) } } };
        // The first load is started without awaiting. Guard absorbs its errors, and a later load's
        // epoch overrides it.
        Refill();
        _ = Guard(LoadImage);
        try
        {
            await Form(existing ? "胚衫标定工作区" : "新增胚衫", tabs, "保存胚衫（含未完成草稿）", async () =>
            {
                // Saving is refused while a load, upload or AI run is pending.
                if (busyEditor) throw new InvalidOperationException("请等待底图读取、上传或 AI 预标定完成。");
                Collect();
                if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(code.Text)) throw new InvalidOperationException("请在胚衫资料填写名称和款号。");
                // Names are trimmed and compared ignoring case, so "Black" and " black" count as a
                // duplicate.
                var names = variants.Select(v => v?["color"]?.ToString()?.Trim() ?? "").ToArray();
                // Each colour must be one real colour, and no two may share a name.
                if (names.Any(c => c.Length == 0 || BlankImportWorkflow.Colors(c).Count != 1) || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != variants.Count)
                    throw new InvalidOperationException("每个颜色必须独立命名且不能重复；集合颜色请拆分为真实原图。");
                node["name"] = name.Text; node["code"] = code.Text; node["fabric"] = fabric.Text; node["weight"] = weight.Text;
                node["sizes"] = sizes.Text; node["supplier"] = supplier.Text; node["target_scope"] = scopes[Math.Max(0, category.SelectedIndex)];
                foreach (var v in variants) v!["size"] = "L";
                // Clones are assigned because a local tree may still be attached, as variants can
                // be node's own child.
                node["calibration_defaults"] = calibrationDefaults.DeepClone();
                node["variants"] = variants.DeepClone(); node["size_chart"] = chart.DeepClone(); node["print_reference_size"] = "L";
                // Updates send the revision read from the original record; a new blank goes by POST.
                if (existing) node["revision"] = (int)D(original, "revision");
                // The returned record replaces blank, and an update's route carries the original
                // id.
                blank = await Api(existing ? "blanks/l-size/" + S(original, "id") : "blanks/l-size", node, existing ? HttpMethod.Put : HttpMethod.Post);
            }, () => closed = true, true, false);
        }
        finally { closed = true; modalLife.Cancel(); }
        // Runs after the finally has set closed and cancelled modalLife, so no pending load can
        // update the dialog during the reload.
        await Reload(); Render();
    }

    /// <summary>Makes the print's background transparent on the server and adopts the cleaned copy as the design.</summary>
    private async Task Cleanup()
    {
        // A design must be selected first.
        if (design.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("请先选择印花。");
        var remove = new CheckBox { Content = "去除纯色背景（透明底）", IsChecked = true };
        var tolerance = Number(12, 0, 100);
        // original is fixed before the form opens, so the request uses the design shown in the
        // form.
        var original = design;
        await Form("透明底处理", Stack(Photo(S(P(original), "file_id"), 260), remove, Label("颜色容差", 14), tolerance), "生成透明底印花", async () =>
        {
            // An empty tolerance is sent as 0, and no mask is sent.
            var cleaned = await Api("designs", new { name = S(P(original), "name") + " · 清理", file_id = S(P(original), "file_id"), remove_background = remove.IsChecked ?? false, tolerance = (double)(tolerance.Value ?? 0), mask_file_id = (string?)null });
            // design becomes the server's cleaned copy and style is reset to default before
            // SaveFace runs.
            RememberEdit(); design = cleaned; style = default; SaveFace();
        }, null, false, true);
        // Reload and Render run once Form returns, unless it threw.
        await Reload(); Render();
    }
}
