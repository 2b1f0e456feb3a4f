/*
 * Builds the print development screen: a panel for choosing the blank, colours and designs, front
 * and back placement canvases, and numeric layout fields, all reading and writing the view's
 * shared fields (blank, colors, previewColor, faces, side, width, offset, horizontal, process,
 * style). Canvas drags and numeric edits both update the per-face FaceDraft in faces, and
 * LoadPlacement fills each canvas asynchronously but drops its result if a newer render or a
 * different draft has replaced it. SaveStyle validates the drafts for every chosen colour before
 * posting a style, UploadDesign adds a design from a file, and Recommendations can replace the
 * blank, colours and layout defaults wholesale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
namespace AIVideoStudio.Mac;

internal sealed partial class PrintCenterView : UserControl
{
    // 开发画布
    private Control Develop()
    {
        // Without a blank object the screen shows only a prompt and a button for choosing a blank,
        // and none of the state below is touched.
        if (blank.ValueKind != JsonValueKind.Object)
            return Stack(Label("先选择一件真实胚衫并核对可印区域。", 20), Action("选择胚衫", CreateStyleFromBlank, true));
        ResetDevelopmentHistory();
        SaveFace();
        ColorOption[] options = ColorOptions(P(blank));
        // When no colour is chosen yet, every colour the blank offers starts out selected.
        if (colors.Count == 0) foreach (ColorOption option in options) colors.Add(option.Color);
        // A preview colour the blank doesn't offer falls back to its first option, or to an empty
        // string when it offers none.
        if (!options.Any(o => o.Color == previewColor))
            previewColor = options.FirstOrDefault()?.Color ?? "";
        if (styleName.Length == 0) styleName = S(P(blank), "name") + " · 印花款";
        if (styleCode.Length == 0) styleCode = S(P(blank), "code");
        StackPanel left = Stack(Label("当前胚衫 · " + S(P(blank), "name"), 17), Action("更换胚衫", CreateStyleFromBlank, true));
        ComboBox colorSelect = Select(options.Select(x => x.Color).ToArray());
        colorSelect.Name = "PrintPreviewColor";
        colorSelect.SelectedIndex = Array.FindIndex(options, o => o.Color == previewColor);
        // The current face is saved before the preview colour switches, and Render rebuilds the
        // canvases with that colour's base images.
        colorSelect.SelectionChanged += (_, _) => { SaveFace(); if (colorSelect.SelectedIndex >= 0) previewColor = options[colorSelect.SelectedIndex].Color; Render(); };
        left.Children.Add(Label("预览颜色", 14)); left.Children.Add(colorSelect);
        WrapPanel colorsPanel = new();
        int colorIndex = 0;
        foreach (ColorOption option in options)
        {
            ColorOption choice = option;
            CheckBox check = new()
            {
                Name = "PrintColor" + colorIndex++,
                Content = choice.Color,
                IsChecked = colors.Contains(choice.Color),
                Margin = new Avalonia.Thickness(0, 0, 12, 0)
            };
            check.IsCheckedChanged += (_, _) =>
            {
                // Add and Remove return true only when membership really changes, and any real
                // change discards every face draft.
                bool changed = check.IsChecked == true ? colors.Add(choice.Color) : colors.Remove(choice.Color);
                if (changed && faces.Count > 0) faces.Clear();
                // If the preview colour was just unticked, preview moves to the first remaining
                // colour and the combo follows. With no colours left it stays unchanged.
                if (!colors.Contains(previewColor) && colors.Count > 0)
                {
                    previewColor = colors.First();
                    colorSelect.SelectedIndex = Array.FindIndex(options, o => o.Color == previewColor);
                }
                Render();
            };
            colorsPanel.Children.Add(check);
        }
        left.Children.Add(Label("用于此款式的颜色", 14)); left.Children.Add(colorsPanel);
        left.Children.Add(Action("标定当前胚衫 / L码尺寸", Calibrate, canManage));
        Button upload = Action("上传印花", async () => await UploadDesign(), canDevelop);
        // A picked or dropped file is taken only while the upload button is effectively enabled,
        // and only the first path is used.
        FileInput(upload, FileInputKind.Image, async paths => { if (paths.Count > 0) await UploadDesign(paths[0]); }, () => upload.IsEffectivelyEnabled);
        left.Children.Add(Row(upload, Action("AI 开发", AiDevelopment, canDevelop), Action("已有 AI 任务 / 候选", Jobs, true)));
        WrapPanel designs = new();
        foreach (JsonElement d in this.designs.Where(UsableDesign))
        {
            // Picking a design records an undo point and clears the confirmed style, so the next
            // confirm posts a new style.
            Button b = Action(S(P(d), "name"), async () => { RememberEdit(); design = d; style = default; SaveFace(); await Reload(); Render(); }, canDevelop);
            b.Content = Stack(Photo(S(P(d), "file_id"), 76), Label(S(P(d), "name"), 12)); b.Width = 110; b.Margin = new Avalonia.Thickness(0, 0, 8, 8);
            designs.Children.Add(b);
        }
        left.Children.Add(designs);
        if (design.ValueKind == JsonValueKind.Object)
            left.Children.Add(Action("透明底处理 / 局部擦除", Cleanup, canDevelop));
        left.Children.Add(Action("自动配色与胚衫推荐", Recommendations, canDevelop && design.ValueKind == JsonValueKind.Object));
        // Only the draft of the side being edited is removed, and the other face keeps its print.
        left.Children.Add(Action("移除当前面印花", async () => { faces.Remove(side); Render(); }, canDevelop));

        NumericUpDown w = Number(width, 0.1, 100); w.Name = "PrintWidth"; NumericUpDown o = Number(offset, 0, 100); o.Name = "PrintOffset"; NumericUpDown cbox = Number(horizontal, -100, 100); cbox.Name = "PrintCenter";
        ComboBox craft = Select(["浅色直喷", "深色白墨打底"]); craft.SelectedIndex = process == "dark" ? 1 : 0;
        TextBox name = Field("款式名称", styleName); name.Name = "PrintStyleName"; TextBox code = Field("成品款号", styleCode); code.Name = "PrintStyleCode";
        WatchText(name, () => { styleName = name.Text?.Trim() ?? ""; SaveFace(); });
        WatchText(code, () => { styleCode = code.Text?.Trim() ?? ""; SaveFace(); });
        Grid stage = new() { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10 };
        // The generation is captured once per build, and LoadPlacement compares it with
        // renderGeneration to discard loads from an older render.
        Dictionary<string, PrintCenterPlacement> surfaces = []; bool updating = false; long generation = renderGeneration;
        foreach (string face in new[] { "front", "back" })
        {
            // draft is null for a face with no print. The Changed callback reassigns this captured
            // variable so later comparisons use the latest values.
            faces.TryGetValue(face, out var draft);
            var canvas = new PrintCenterPlacement { Name = face == "front" ? "PrintFrontCanvas" : "PrintBackCanvas", MinHeight = 330, MinWidth = 180, Height = 390 }; surfaces[face] = canvas;
            canvas.Editing = RememberEdit;
            AttachPreview(canvas, () => [], () => false);
            canvas.Changed = (layoutWidth, layoutOffset, center) =>
            {
                // This is worked out before the draft is overwritten. A value counts as moved only
                // when it differs by more than 0.0001, and only on the side being edited.
                bool placementChanged = draft != null && face == side
                    && (Math.Abs(draft.Width - layoutWidth) > .0001
                        || Math.Abs(draft.Offset - layoutOffset) > .0001
                        || Math.Abs(draft.Center - center) > .0001);
                if (draft != null)
                {
                    // The record copy keeps the draft's design and process and replaces only the
                    // three layout values.
                    faces[face] = draft = draft with { Width = layoutWidth, Offset = layoutOffset, Center = center };
                    if (face == side)
                    {
                        // Only the active side mirrors canvas values into the numeric fields, and
                        // a canvas-driven value is treated as valid, so the invalid flag and
                        // highlights are cleared.
                        w.Value = (decimal)layoutWidth;
                        o.Value = (decimal)layoutOffset;
                        cbox.Value = (decimal)center;
                        invalidLayoutInput = false;
                        w.ClearValue(NumericUpDown.BackgroundProperty);
                        o.ClearValue(NumericUpDown.BackgroundProperty);
                        cbox.ClearValue(NumericUpDown.BackgroundProperty);
                    }
                    if (placementChanged) JobInput(-1);
                }
            };
            // The load runs without being awaited. Its errors are caught inside LoadPlacement.
            _ = LoadPlacement(canvas, face, draft, generation);
            var card = Card(Stack([ Row(Label(face == "front" ? "正面" : "背面", 17), Action(side == face ? "正在编辑" : "编辑此面", () => { RememberEdit(); side = face; process = faces.GetValueOrDefault(face)?.Process ?? process; Render(); return Task.CompletedTask; }, true)), canvas,
            Label(F(Variant(P(blank), previewColor), face) is { ValueKind: JsonValueKind.Object } ? "拖动定位；右下角缩放；双击查看布局。" : "当前颜色未提供此面的底图。", 12) ]));
            Grid.SetColumn(card, face == "front" ? 0 : 1); stage.Children.Add(card);
        }
        // Width must be finite and within (0, 100]. An invalid entry sets the flag SaveStyle
        // checks and keeps the previous width, but the canvas for the active side is still
        // refreshed with the current values.
        w.ValueChanged += (_, e) => { RememberEdit(); invalidLayoutInput = !e.NewValue.HasValue || !double.IsFinite((double)e.NewValue.Value) || e.NewValue.Value <= 0 || e.NewValue.Value > 100; if (!invalidLayoutInput) width = (double)e.NewValue!; if (surfaces.TryGetValue(side, out var placement)) placement.Parameters(width, offset, horizontal, true); JobInput(); };
        // Offset allows 0 to 100, so the print may start right at the neck line.
        o.ValueChanged += (_, e) => { RememberEdit(); invalidLayoutInput = !e.NewValue.HasValue || !double.IsFinite((double)e.NewValue.Value) || e.NewValue.Value < 0 || e.NewValue.Value > 100; if (!invalidLayoutInput) offset = (double)e.NewValue!; if (surfaces.TryGetValue(side, out var placement)) placement.Parameters(width, offset, horizontal, true); JobInput(); };
        // Horizontal offset allows -100 to 100 around the centre line. Like the canvas callback,
        // this handler passes -1 to JobInput.
        cbox.ValueChanged += (_, e) => { RememberEdit(); invalidLayoutInput = !e.NewValue.HasValue || !double.IsFinite((double)e.NewValue.Value) || e.NewValue.Value < -100 || e.NewValue.Value > 100; if (!invalidLayoutInput) horizontal = (double)e.NewValue!; if (surfaces.TryGetValue(side, out var placement)) placement.Parameters(width, offset, horizontal, true); JobInput(-1); };
        // Index 0 maps to "light" and every other index to "dark". The process is applied to every
        // face draft, not just the active one.
        craft.SelectionChanged += (_, _) => { RememberEdit(); process = craft.SelectedIndex == 0 ? "light" : "dark"; foreach (var key in faces.Keys.ToArray()) faces[key] = faces[key] with { Process = process }; SaveFace(); Render(); JobInput(); };
        undoDevelopment = Action("撤销", () => UndoDevelopment(), true);
        undoDevelopment.Name = "PrintUndo";
        redoDevelopment = Action("重做", RedoDevelopment, true);
        redoDevelopment.Name = "PrintRedo";
        UpdateEditHistoryControls();
        StackPanel props = Stack([ Row(undoDevelopment, redoDevelopment),
        Label("编辑" + (side == "front" ? "正面" : "背面") + "印花", 17), Label("宽度 · cm", 14), w, Label("距领口 · cm", 14), o, Label("水平偏移 · cm", 14), cbox, Row(Action("水平居中", () => { RememberEdit(); horizontal = 0; cbox.Value = 0; SaveFace(); return Task.CompletedTask; }, canDevelop), Action("自动大小布局", AutoLayout, canDevelop && design.ValueKind == JsonValueKind.Object)), Label("工艺预览", 14), craft, name, code ]);
        // Confirming saves the face and the style first, and the cabinet opens only if SaveStyle
        // didn't throw.
        Footer(Action("保存草稿 / 生成看款", async () => { SaveFace(); await Save(); }, canDevelop), Action("确认款式 →", async () => { SaveFace(); await SaveStyle(); Status("已确认并保存款式"); Cabinet(); }, canDevelop));
        // Index 1 opens the narrow layout on the canvas tab.
        TabControl tabs = new() { ItemsSource = new[] {
                new TabItem { Header = "胚衫与印花", Content = new ScrollViewer() },
                new TabItem { Header = "设计画布", Content = new ScrollViewer() },
                new TabItem { Header = "布局参数", Content = new ScrollViewer() } }, SelectedIndex = 1 };
        TabControl tab = tabs;
        // The side panels have fixed widths of 230 and 240, and the canvas column takes the rest.
        Grid wide = new Grid { ColumnDefinitions = new ColumnDefinitions("230,*,240"), ColumnSpacing = 12 };
        wide.Children.Add(new ScrollViewer());
        var canvasHost = new ScrollViewer(); Grid.SetColumn(canvasHost, 1); wide.Children.Add(canvasHost);
        var propertyHost = new ScrollViewer(); Grid.SetColumn(propertyHost, 2); wide.Children.Add(propertyHost);
        ContentControl host = new ContentControl();
        bool? compact = null;
        // The freshly created column viewers are emptied so that Lay alone decides where each
        // panel lives.
        foreach (ScrollViewer viewer in wide.Children.OfType<ScrollViewer>()) viewer.Content = null;
        void Lay(double available)
        {
            // Below 1050 the three panels move into tabs; otherwise they sit side by side in the
            // wide columns. Returning when the mode is unchanged avoids rebuilding on every size change.
            var narrow = available < 1050d;
            if (compact == narrow) return;
            compact = narrow;
            host.Content = null;
            foreach (var column in wide.Children.OfType<ScrollViewer>()) column.Content = null;
            // A control can have only one parent, so every old host is emptied before the panels
            // are placed again.
            foreach (var item in tab.ItemsSource!.Cast<TabItem>()) if (item.Content is ScrollViewer viewer) viewer.Content = null;
            var panels = new Control[] { left, stage, props };
            var hosts = narrow ? tab.ItemsSource!.Cast<TabItem>().Select(t => (ScrollViewer)t.Content!).ToArray() : wide.Children.OfType<ScrollViewer>().ToArray();
            // Panels and hosts pair up by position: the left panel, then the canvases, then the
            // properties.
            for (var i = 0; i < panels.Length; i++) hosts[i].Content = panels[i];
            host.Content = narrow ? tab : wide;
        }
        // Width comes from the view's own Bounds with a floor of 600. Any width under 1050,
        // including that floor, gives the tabbed layout.
        host.SizeChanged += (_, _) => Lay(Math.Max(600, Bounds.Width));
        Lay(Math.Max(600, Bounds.Width));
        return host;
    }

    /// <summary>
    /// Loads the base image and cropped design for one face, then configures the canvas unless the
    /// result is stale by the time the downloads finish.
    /// </summary>
    private async Task LoadPlacement(PrintCenterPlacement surface, string face, FaceDraft? draft, long generation)
    {
        try
        {
            // Geometry comes from the preview colour's variant, so each colour can have its own
            // base image and calibration.
            JsonElement geo = F(Variant(P(blank), previewColor), face);
            string garmentId = S(geo, "file_id");
            // Without a base image file the canvas is left empty, and its label already says this
            // colour has no image for the face.
            if (garmentId.Length == 0)
                return;
            // The requested ids are kept so the draft can be compared again after the awaits.
            string requestedDesignId = S(draft?.Design ?? default, "id");
            string requestedFileId = S(P(draft?.Design ?? default), "file_id");
            Bitmap? garment = await ReadBitmap(garmentId);
            Bitmap? art = null;
            if (draft != null)
            {
                var bytes = await client.FileAsync(requestedFileId, life.Token); Check();
                using var source = SKBitmap.Decode(bytes) ?? throw new InvalidOperationException("印花原稿无法读取。");
                // The bounds start inverted and widen to cover every pixel with non-zero alpha.
                // For example, opaque pixels at x 10–29 and y 5–14 give left 10, right 30, top 5
                // and bottom 15, which is a 20×10 crop.
                int left = source.Width, top = source.Height, right = 0, bottom = 0;
                for (int y = 0; y < source.Height; y++)
                    for (int x = 0; x < source.Width; x++)
                        if (source.GetPixel(x, y).Alpha > 0) { left = Math.Min(left, x); top = Math.Min(top, y); right = Math.Max(right, x + 1); bottom = Math.Max(bottom, y + 1); }
                // A fully transparent image leaves right at 0 and left at the width, so art stays
                // null.
                if (right > left && bottom > top)
                {
                    using var visible = new SKBitmap(right - left, bottom - top, false);
                    source.ExtractSubset(visible, new SKRectI(left, top, right, bottom));
                    using var image = SKImage.FromBitmap(visible);
                    using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
                    using var stream = new MemoryStream(encoded.ToArray());
                    art = new Bitmap(stream);
                }
            }
            Check();
            // A newer render has replaced this canvas, so the decoded art is released rather than
            // shown.
            if (generation != renderGeneration) { art?.Dispose(); return; }
            FaceDraft? currentDraft = null;
            // The face's draft was removed or now points at a different design or file, so this
            // result is dropped.
            if (draft != null && (!faces.TryGetValue(face, out currentDraft) || S(currentDraft.Design, "id") != requestedDesignId || S(P(currentDraft.Design), "file_id") != requestedFileId)) { art?.Dispose(); return; }
            // The face had no print when the load started but has one now, so a newer load owns
            // the canvas.
            if (draft == null && faces.ContainsKey(face)) { art?.Dispose(); return; }
            if (art != null)
            {
                // The key includes the generation and the face, so art from different renders and
                // faces never shares an entry.
                string key = "placement:" + generation + ":" + face;
                images[key] = art;
            }
            JsonElement[] box = A(geo, "printable_box");
            // Placement counts as ready only when the L-size rules report no problem for this
            // colour and face and the base image's pixel size matches the calibrated image size.
            bool ready = PrintLayoutRules.CheckL(P(blank), [previewColor], [face]).Count == 0
                && garment.PixelSize.Width == D(geo, "image_width") && garment.PixelSize.Height == D(geo, "image_height");
            // Without calibration the whole image is the printable area, and the design is not
            // shown on it.
            PrintPlacement.Bounds printable = ready
                ? new PrintPlacement.Bounds(box[0].GetDouble(), box[1].GetDouble(), box[2].GetDouble(), box[3].GetDouble())
                : new PrintPlacement.Bounds(0, 0, garment.PixelSize.Width, garment.PixelSize.Height);
            // Pixel-per-cm scales default to 1 when the geometry leaves them out.
            surface.SetImages(garment, ready ? art : null, ready, D(geo, "center_x"), D(geo, "neck_y"), D(geo, "px_per_cm_x", 1), printable, D(geo, "px_per_cm_y", 1));
            // Without a current draft the canvas gets the defaults of 24 cm width, 8 cm offset and
            // centre 0.
            surface.Parameters(currentDraft?.Width ?? 24, currentDraft?.Offset ?? 8, currentDraft?.Center ?? 0, surface.HasParameterEdits);
            if (!ready) notice.Text = "底图可浏览；请先在胚衫资料中确认标定，再定位和生成看款。";
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (!life.IsCancellationRequested && generation == renderGeneration) notice.Text = "画布加载失败：" + exception.Message; }
    }
    private async Task SaveStyle()
    {
        if (!canDevelop) throw new InvalidOperationException("当前账号没有印花开发权限。");
        SaveFace();
        // A style that was already confirmed is left as it is, and nothing is posted again.
        if (style.ValueKind == JsonValueKind.Object) return;
        if (colors.Count == 0 || faces.Count == 0) throw new InvalidOperationException("请至少选择一个颜色和一面印花。");
        if (invalidLayoutInput) throw new InvalidOperationException("请填写有效的印花尺寸与位置数值。");
        // Every selected colour is checked for every face that has a print, not just the preview
        // colour.
        var invalidPlacement = PrintLayoutRules.CheckL(P(blank), colors, faces.Keys);
        if (invalidPlacement.Count > 0) throw new InvalidOperationException(string.Join("；", invalidPlacement.Select(i => $"{i.Color} · {(i.Side == "front" ? "正面" : "背面")}：{i.Reason}")));
        // The design id of each face is recorded before ForgetMissingTrashedDesigns, which may
        // drop or change face drafts.
        var selectedFaces = faces.ToDictionary(f => f.Key, f => S(f.Value.Design, "id"));
        await ForgetMissingTrashedDesigns();
        // Any face lost, or any design id changed, means a chosen design went to the trash. The
        // screen is redrawn and saving stops.
        if (selectedFaces.Count != faces.Count || selectedFaces.Any(f => !faces.TryGetValue(f.Key, out var d) || S(d.Design, "id") != f.Value))
        {
            Render();
            throw new InvalidOperationException("所选印花已移入回收站，请重新选择后保存。");
        }
        await ValidatePlacementForAllColors();
        // Layout values are sent in the cm units shown in the fields, together with the design id
        // and process of each face.
        JsonElement result = await Api("styles", new { name = styleName, code = styleCode, blank_id = S(blank, "id"), colors = ServerColors(), faces = faces.ToDictionary(f => f.Key, f => (object)new { design_id = S(f.Value.Design, "id"), width = f.Value.Width, offset = f.Value.Offset, center = f.Value.Center, process = f.Value.Process }) });
        // Storing the result makes a second confirm return early until something resets style.
        style = result; await Reload();
    }
    private async Task UploadDesign(string? suppliedPath = null)
    {
        // A cancelled picker returns null, and nothing is uploaded.
        string? path = suppliedPath ?? await PickImage(); if (path == null) return;
        JsonElement file = await client.UploadAsync(path, life.Token); Check();
        // The design takes its name from the file name without the extension.
        JsonElement result = await Api("designs", new { name = Path.GetFileNameWithoutExtension(path), file_id = S(file, "id"), @private = false });
        // The undo point is recorded before the current design is replaced.
        RememberEdit();
        design = result; style = default; SaveFace(); await Reload(); Render();
    }
    private async Task Recommendations()
    {
        // The description joins the design name and the style name with a space.
        JsonElement[] recommendations = A(await Api("recommendations", new { design_id = S(design, "id"), description = S(P(design), "name") + " " + styleName }), "recommendations");
        StackPanel container = Stack([Label("综合版型、底色、工艺和近期使用情况推荐。", 14)]);
        JsonElement selected = default;
        foreach (JsonElement item in recommendations)
        {
            RadioButton pick = new() { GroupName = "recommendation", Content = Stack([Photo(S(item, "file_id"), 100),Label(S(item, "name") + " / " + S(item, "color"), 14),Label(string.Join("；", A(item, "reasons").Select(x => x.ToString())), 14), Label(S(item, "width_cm") + " cm · " + S(item, "process"), 14)]) };
            // Only the checked radio button updates selected, and the apply action reads it when
            // the form is confirmed.
            pick.IsCheckedChanged += (_, _) => { if (pick.IsChecked == true) selected = item; };
            container.Children.Add(pick);
        }
        // Applying replaces the blank, the colours (parsed from the recommendation's colour text)
        // and the layout defaults, and clears every face draft and the confirmed style. Width and
        // offset fall back to 24 and 8 cm. First throws if no loaded blank has the recommended id.
        await Form("自动配色与胚衫推荐", container, "应用所选推荐", () => { if (selected.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("请先选择推荐。"); blank = blanks.First(b => S(b, "id") == S(selected, "blank_id")); colors.Clear(); foreach (string color in BlankImportWorkflow.Colors(S(selected, "color"))) colors.Add(color); previewColor = colors.First(); faces.Clear(); width = D(selected, "width_cm", 24); offset = D(selected, "offset_cm", 8); horizontal = 0; process = S(selected, "process"); style = default; SaveFace(); return Task.CompletedTask; });
        Render();
    }
}
