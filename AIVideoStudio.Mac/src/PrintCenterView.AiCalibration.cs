/*
 * Runs AI-assisted calibration of shirt base images and loads the calibration editor for the
 * selected colour and face. AiCalibrateAsync collects each variant's front and back file ids and
 * sends one analysis request per distinct file. For each returned item it downloads the original
 * image to check its pixel size, builds a calibration draft for every variant side using that
 * file, and saves the results. LoadEditorAsync uses the shared epoch counter and SelectionKey to
 * drop loads that were overtaken by a newer selection. The rest wraps event handlers so that
 * exceptions appear in error.Text, and builds and binds size-chart rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

internal sealed partial class PrintCenterView : UserControl
{
    private async Task AiCalibrateAsync()
    {
        // Returns silently while another calibration, editor load or upload is in progress.
        if (calibrating | loading | uploading) return;
        // The L-size length and chest must be positive, because CreateDraft converts pixels to
        // centimetres from them.
        if (lLength <= 0 || lChest <= 0) throw new InvalidOperationException("请先在胚衫资料填写 L 码实测衣长和平铺胸宽。");
        // The consent box is cleared once the run starts, so every paid analysis needs fresh
        // consent.
        if (!aiConsent.IsChecked.GetValueOrDefault()) throw new InvalidOperationException("请先确认本次 ¥0.20 分析费用。");
        RefreshSelectors();
        var count = variants.Count; var requests = new JsonArray();
        // Maps each file id to every (variant, side) that uses it. Only the first occurrence adds
        // a request, so an image shared by two variants is analysed once and its result is applied
        // to both.
        var fileSides = new Dictionary<string, List<(int Variant, string Side)>>();
        for (var v = 0; v < count; v++)
            foreach (var side in new[] { "front", "back" })
            {
                var file = variants[v]?[side]?["file_id"]?.ToString() ?? "";
                if (file.Length == 0) continue;
                if (!fileSides.TryGetValue(file, out var sides))
                {
                    fileSides[file] = sides = new List<(int, string)>();
                    requests.Add(new JsonObject { ["fileId"] = file, ["color"] = variants[v]?["color"]?.ToString(), ["side"] = side });
                }
                sides.Add((v, side));
            }
        // Counts distinct files, not variant sides; for example, six colours with separate front
        // and back images gives 12.
        if (requests.Count is < 1 or > 12) throw new InvalidOperationException("请上传 1 至 12 张底图（最多 6 个颜色正背面）。");
        calibrating = true;
        if (calibrationTabs != null) calibrationTabs.IsEnabled = false;
        aiConsent.IsChecked = false;
        toolsPanel.IsEnabled = false;
        editor.IsEnabled = false;
        aiProgress.IsVisible = true;
        var started = DateTimeOffset.UtcNow;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Refreshes the elapsed-seconds status once a second until the finally block stops it.
        timer.Tick += (_, _) => aiStatus.Text = $"AI 尺线分析中… {Math.Max(0, (DateTimeOffset.UtcNow - started).Seconds)} 秒";
        timer.Start();
        try
        {
            var result = await web.client.SendAsync("calibration/analyze", HttpMethod.Post, new ItemsRequest<JsonArray>(requests), modalLife.Token);
            web.Check();
            // Stops if the view's input lifetime ended during the request; the finally block still
            // restores the UI flags.
            if (!InputLifetime()) return;
            var accepted = 0; var rejected = new List<string>();
            foreach (var item in A(result, "items"))
            {
                var file = S(item, "fileId"); if (!fileSides.TryGetValue(file, out var targets)) continue;
                var left = A(item, "chestLine"); var right = A(item, "lengthLine");
                var width = D(item, "width", 0); var height = D(item, "height", 0);
                // Rejects an item when ok is explicitly false, either reported dimension is below
                // 1, or either line lacks exactly four values. The server's error text is used
                // when it has one.
                if (F(item, "ok").ValueKind == JsonValueKind.False || width < 1 || height < 1 || left.Length != 4 || right.Length != 4) { rejected.Add(S(item, "error").Length > 0 ? S(item, "error") : "AI 坐标不完整"); continue; }
                var original = await web.client.FileAsync(file, modalLife.Token); web.Check();
                if (!InputLifetime()) return;
                using var stream = new MemoryStream(original); using var bitmap = new Bitmap(stream);
                // The AI coordinates are relative to the reported size, so a mismatch with the
                // real bitmap would misplace both lines.
                if (bitmap.PixelSize.Width != width || bitmap.PixelSize.Height != height) { rejected.Add("AI 坐标尺寸与原始底图不一致，请重新分析。"); continue; }
                // The four line values are paired with width, height, width, height, so they are
                // read as x, y, x, y.
                var chest = new LPrintReference(Avalon(left[0], width), Avalon(left[1], height), Avalon(left[2], width), Avalon(left[3], height));
                var length = new LPrintReference(Avalon(right[0], width), Avalon(right[1], height), Avalon(right[2], width), Avalon(right[3], height));
                foreach (var (variant, side) in targets)
                {
                    var defaults = calibrationDefaults[side];
                    // Per-side default left and right values of zero or less are passed as null.
                    var left95 = N(defaults?["left"], 0); var right95 = N(defaults?["right"], 0);
                    var draft = PrintCalibrationDefaults.CreateDraft(width, height, lLength, lChest, Avalon(F(item, "centerX"), width), Avalon(F(item, "neckY"), height), chest, length, left95 > 0 ? left95 : null, right95 > 0 ? right95 : null);
                    // The negated comparisons also reject NaN scales.
                    if (!(draft.PixelsPerCm > 0) || !(draft.PixelsPerCmY > 0)) { rejected.Add("AI 尺线不可用"); continue; }
                    // Skips without rejecting when the row was replaced or its file changed during
                    // the awaits above.
                    if (variants[variant][side] is not JsonObject row || row["file_id"]?.ToString() != file) continue;
                    ApplyCalibration(row, draft, file);
                    row["ai_confidence"] = D(item, "confidence", 0);
                    row["ai_warnings"] = JsonSerializer.SerializeToNode(A(item, "warnings").Select(x => x.ToString()).ToArray());
                    // The draft is kept in states under a variant/side/file key, and accepted
                    // counts sides, not files.
                    states[$"{variant}/{side}/{file}"] = draft; accepted++;
                }
            }
            await UpdatePrintCalibrationAsync();
            if (!InputLifetime()) return;
            aiStatus.Text = $"已生成 {accepted} 张未确认草稿{(Yes(result, "cached") ? "（复用缓存）" : "（分析费 ¥0.20）")}；逐张核对后确认，再保存胚衫。";
            // Shows at most the first three rejection messages.
            error.Text = string.Join("；", rejected.Take(3));
        }
        finally
        {
            timer.Stop(); calibrating = false; if (calibrationTabs != null) calibrationTabs.IsEnabled = true; aiProgress.IsVisible = false;
            // Editor and tools are re-enabled only if the view is still live; the other flags are
            // reset unconditionally.
            if (InputLifetime()) editor.IsEnabled = toolsPanel.IsEnabled = true;
        }
    }
    private async Task LoadEditorAsync()
    {
        // The incremented epoch is this load's token; any later call makes it stale.
        var token = ++epoch; state = null; editor.Clear(); loading = true; error.Text = "";
        // Works on a deep copy, so the editor does not change the variant's row directly.
        geo = (variants[current][face] as JsonObject)?.DeepClone().AsObject() ?? new JsonObject();
        var key = SelectionKey(); var captured = geo; var file = captured["file_id"]?.ToString() ?? "";
        status.Text = file.Length == 0 ? "此颜色此面缺少底图，请上传原图。" : "正在读取原始底图和真实像素尺寸…";
        try
        {
            if (file.Length == 0) return;
            var bytes = await web.client.FileAsync(file, modalLife.Token); web.Check();
            using var stream = new MemoryStream(bytes); var bitmap = new Bitmap(stream);
            // Drops the bitmap if the view closed, a newer load started, or the selection changed
            // while downloading.
            if (!InputLifetime() || token != epoch || key != SelectionKey()) { bitmap.Dispose(); return; }
            var width = bitmap.PixelSize.Width; var height = bitmap.PixelSize.Height;
            web.images[$"calibration:{Guid.NewGuid()}"] = bitmap;
            if (!states.TryGetValue(key, out state))
            {
                var safe = captured["printable_box"] as JsonArray;
                // Missing values default to a centre at half the width, a neck at 0, and a
                // printable box covering the whole image.
                state = new LPrintCalibrationState(width, height, new PrintCalibrationValue(N(captured["center_x"], width / 2d), N(captured["neck_y"], 0),
                    N(safe?.ElementAtOrDefault(0), 0), N(safe?.ElementAtOrDefault(1), 0),
                    N(safe?.ElementAtOrDefault(2), width), N(safe?.ElementAtOrDefault(3), height),
                    0, false, 0, 0, 0, 0, 0));
                state.Change(v => v, false);
                state.SetDimensions(lLength, lChest);
                // Trusted L also requires the stored image size to match the bitmap just loaded.
                var trustedL = PrintLayoutRules.TrustedL(JsonSerializer.SerializeToElement(captured), lLength, lChest) &&
                               N(captured["image_width"], 0) == width && N(captured["image_height"], 0) == height;
                // The stored L calibration counts only for version 3, the same source file, the
                // same pixel size and the same L measurements. It is confirmed only if
                // l_image_confirmed is also "true".
                var hasL = N(captured["calibration_version"], 0) == 3 && captured["reference_size"]?.ToString() == "L" && captured["source_file_id"]?.ToString() == file &&
                           N(captured["image_width"], 0) == width && N(captured["image_height"], 0) == height && N(captured["reference_length_cm"], 0) == lLength && N(captured["reference_chest_width_cm"], 0) == lChest;
                state.Restore(Ref(captured, "chest_reference"), Ref(captured, "length_reference"), hasL && captured["l_image_confirmed"]?.ToString() == "true", trustedL);
                states[key] = state;
                if (!trustedL) error.Text = "此面尚未通过 L 码实测标定，请核对原图与双尺线后确认。";
            }
            editor.SetImage(bitmap, state); RefreshDimensions(); RefreshSelectors();
        }
        finally { if (token == epoch) loading = false; }
    }
    /// <summary>
    /// Cancellations are swallowed. Other errors are shown only while the view is still live.
    /// </summary>
    private Func<Task> GuardAsync(Func<Task> action) => async () =>
    {
        try
        {
            if (InputLifetime()) await action();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (InputLifetime()) error.Text = ex.Message;
        }
    };
    /// <summary>
    /// Synchronous version: errors are written to error.Text even if the lifetime has ended.
    /// </summary>
    private EventHandler<RoutedEventArgs> Click(Action action) => (_, _) =>
    {
        try
        {
            if (InputLifetime()) action();
        }
        catch (Exception ex) { error.Text = ex.Message; }
    };
    /// <summary>
    /// A missing field leaves the control empty. Input is limited to 0.1–300 in steps of 0.1.
    /// </summary>
    private NumericUpDown ChartNumber(JsonNode row, string field) => new NumericUpDown
    {
        Value = row?[field] != null ? (decimal)N(row[field], 0) : null,
        Minimum = 0.1m, Maximum = 300, Increment = 0.1m, FormatString = "0.##",
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
    private void RemoveChartRow(JsonNode row)
    {
        chart.Remove(row);
        // Re-renders so the controls match the remaining rows.
        RenderChart();
    }
    private void BindChartRow(JsonNode row, TextBox size, NumericUpDown length, NumericUpDown chest, bool fixedL)
    {
        size.TextChanged += (_, _) => row["size"] = size.Text?.Trim();
        // Either control's change rewrites both fields, and a cleared value becomes null. The
        // fixed L row also calls ApplyLRow.
        EventHandler<NumericUpDownValueChangedEventArgs> changed = (_, _) =>
        {
            row["length_cm"] = length.Value is { } l ? JsonValue.Create((double)l) : null;
            row["chest_width_cm"] = chest.Value is { } c ? JsonValue.Create((double)c) : null;
            if (fixedL) ApplyLRow();
        };
        length.ValueChanged += changed; chest.ValueChanged += changed;
    }
}
