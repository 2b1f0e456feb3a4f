/*
 * Validates and saves a blank garment record, and copies an approved calibration from the current
 * color to the other colors. SaveBlank checks the busy flags, commits the editor, and validates
 * the colors and the size chart. It then copies the form fields into node and posts or puts it.
 * AiAll scales the current face's chest and length reference lines to each other variant's image
 * and stores them in states as unapproved drafts; the controls stay disabled while it runs.
 * Closing sets closed, increments epoch and cancels modalLife.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

internal sealed partial class PrintCenterView : UserControl
{
    private async Task SaveBlank()
    {
        if (loading || uploading || calibrating) throw new InvalidOperationException("请等待底图读取、上传或 AI 预标定完成。");
        // Runs before any check, so the checks and the serialized variants reflect the editor's
        // current values.
        CommitCalibrationEditor();
        if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(code.Text)) throw new InvalidOperationException("请在胚衫资料填写名称和款号。");
        string[] colors = variants.Select(v => v?["color"]?.ToString()?.Trim() ?? "").ToArray();
        // Each color must be non-empty, must parse to exactly one entry through
        // BlankImportWorkflow.Colors, and must be unique ignoring case, so "Black" and "black"
        // together fail.
        if (colors.Any(c => c.Length == 0 || BlankImportWorkflow.Colors(c).Count != 1) || colors.Distinct(StringComparer.OrdinalIgnoreCase).Count() != variants.Count) throw new InvalidOperationException("每个颜色必须独立命名且不能重复；集合颜色请拆分为真实原图。");
        var hs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in chart)
        {
            string s = r?["size"]?.ToString()?.Trim() ?? "";
            if (s.Length == 0 || !hs.Add(s)) throw new InvalidOperationException("尺码不能为空或重复。");
            // A missing value is skipped, so sizes that were not measured stay blank. A present
            // value is parsed with NaN as the fallback, so an unparseable value fails the IsFinite
            // check; 0.05 is rejected and 72 passes.
            foreach (string k in new[] { "length_cm", "chest_width_cm" }) if (r?[k] is not null) { double x = N(r[k], double.NaN); if (!double.IsFinite(x) || x < .1 || x > 300) throw new InvalidOperationException("实测尺寸须为0.1至300厘米，未测量请留空。"); }
        }
        node["name"] = name.Text; node["code"] = code.Text; node["fabric"] = fabric.Text; node["weight"] = weight.Text;
        node["sizes"] = sizes.Text; node["supplier"] = supplier.Text; node["target_scope"] = scopes[category.SelectedIndex];
        // Every variant's size is forced to "L" to match print_reference_size.
        foreach (JsonNode? v in variants) v!["size"] = "L";
        node["calibration_defaults"] = calibrationDefaults.DeepClone();
        node["variants"] = variants.DeepClone(); node["size_chart"] = chart.DeepClone(); node["print_reference_size"] = "L";
        // The revision from original is sent only when updating an existing record.
        if (existing) node["revision"] = (int)D(original, "revision");
        // An existing blank is sent with PUT to its id path, a new one with POST; the response
        // replaces owner.blank.
        owner.blank = await owner.Api(existing ? "blanks/l-size/" + S(original, "id") : "blanks/l-size", node, existing ? HttpMethod.Put : HttpMethod.Post);
    }
    async Task AiAll()
    {
        if (loading || uploading || calibrating || state is null || !state.Value.Approved) throw new InvalidOperationException("请先核对并确认当前面的标定。");
        CommitCalibrationEditor();
        // The state and face are captured before the awaits, so later UI changes don't alter the
        // source for the remaining variants.
        var source = state;
        string side = face;
        calibrating = true;
        if (calibrationTabs is not null) calibrationTabs.IsEnabled = false;
        toolsPanel.IsEnabled = editor.IsEnabled = false;
        try
        {
            int changed = 0;
            for (int i = 0; i < variants.Count; i++)
            {
                // Skips the current color, variants with no object for this face, and those
                // without a file_id.
                if (i == current) continue;
                if (variants[i]?[side] is not JsonObject item) continue;
                string id = item["file_id"]?.ToString() ?? "";
                if (id.Length == 0) continue;
                byte[] bytes = await owner.client.FileAsync(id, modalLife.Token); owner.Check();
                // Returns early if the view closed during the download; the finally block still
                // clears calibrating.
                if (!IsOpen()) return;
                using var stream = new MemoryStream(bytes);
                using var image = new Bitmap(stream);
                // These ratios map source pixels to target pixels. With a source width of 1000 and
                // a target width of 2000, sx is 2, so a reference X1 of 200 becomes 400.
                double sx = image.PixelSize.Width / source.Width, sy = image.PixelSize.Height / source.Height;
                var st = new LPrintCalibrationState(image.PixelSize.Width, image.PixelSize.Height);
                st.SetDimensions(lLength, lChest);
                st.MeasureChest(source.ChestReference.X1 * sx, source.ChestReference.Y1 * sy, source.ChestReference.X2 * sx, source.ChestReference.Y2 * sy);
                st.MeasureLength(source.LengthReference.X1 * sx, source.LengthReference.Y1 * sy, source.LengthReference.X2 * sx, source.LengthReference.Y2 * sy);
                // Each draft is marked unapproved, so every copied color must be confirmed on its
                // own.
                st.Change(v => v with { Approved = false }, false);
                Write(item, st, id);
                // The key combines the variant index, the face and the file id.
                states[i + "/" + side + "/" + id] = st; changed++;
            }
            aiStatus.Text = $"已应用到 {changed} 个颜色的{(side == "front" ? "正面" : "背面")}草稿，请逐张核对底图后确认。保存后生效。";
        }
        finally
        {
            calibrating = false;
            if (calibrationTabs is not null) calibrationTabs.IsEnabled = true;
            // The tools and the editor are re-enabled only while the view is still open.
            if (IsOpen()) { toolsPanel.IsEnabled = editor.IsEnabled = true; }
        }
    }
    void ZoomIn() => editor.Zoom(1.25);
    /// <summary>
    /// 0.8 is the reciprocal of 1.25, so zooming in and then out restores the scale.
    /// </summary>
    void ZoomOut() => editor.Zoom(0.8);
    void EditorUndo() { state?.Undo(); RefreshCalibration(); CommitCalibrationEditor(); }
    void EditorRedo() { state?.Redo(); RefreshCalibration(); CommitCalibrationEditor(); }
    void Add()
    {
        // The new row starts with an empty size, which SaveBlank rejects until it is filled in.
        chart.Add(new JsonObject { ["size"] = "" }); RenderSizeChart();
    }
    void Closing()
    {
        closed = true;
        ++epoch;
        // Cancels modalLife.Token, which AiAll passes to each file download.
        modalLife.Cancel();
    }
}
