using System.Text.Json;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>A print fitted into a face's printable box: its pixel rect and the centimetre values it ends up at.</summary>
internal readonly record struct PrintLayoutResult(PrintPlacement.Rect Rect, double Width, double Offset, double Center);

/// <summary>Why one colour and face of a blank cannot carry a placed print.</summary>
internal sealed record PrintLayoutIssue(string Color, string Side, string Reason);

/// <summary>
/// Layout arithmetic of the print center on a calibrated L-size garment photo: a width in cm, an
/// offset of the print's top edge below the neckline and a horizontal shift of its centre from the
/// centre line, mapped through the face's px/cm scales into its printable box.
/// </summary>
internal static class PrintLayoutRules
{
    /// <summary>
    /// Places the print and pulls it back inside the box: first its size shrinks (keeping the
    /// artwork's aspect) until it fits, then it slides inside. The values returned are those of the
    /// fitted rect, so a draft that fits comes back unchanged.
    /// </summary>
    public static PrintLayoutResult FitAxes(double width, double offset, double center, double aspect,
        double pixelsPerCmX, double pixelsPerCmY, double centerX, double neckY, PrintPlacement.Bounds safe)
    {
        var px = Math.Max(.001, pixelsPerCmX);
        var py = Math.Max(.001, pixelsPerCmY);
        aspect = double.IsFinite(aspect) && aspect > 0 ? aspect : 1;
        var w = Math.Max(0, width) * px;
        var h = Math.Max(0, width) * aspect * py;
        var boxWidth = Math.Max(0, safe.Right - safe.Left);
        var boxHeight = Math.Max(0, safe.Bottom - safe.Top);
        // One factor keeps the printed proportions when either side is too large for the box.
        var shrink = Math.Min(1, Math.Min(w > 0 ? boxWidth / w : 1, h > 0 ? boxHeight / h : 1));
        w *= shrink; h *= shrink;
        var rect = new PrintPlacement.Rect(centerX + center * px - w / 2, neckY + offset * py, w, h);
        rect = PrintPlacement.Move(rect, 0, 0, safe);
        return new PrintLayoutResult(rect, rect.Width / px, (rect.Top - neckY) / py, (rect.Left + rect.Width / 2 - centerX) / px);
    }

    /// <summary>
    /// Checks each requested colour and face of a blank's payload against its L-size calibration:
    /// the colour must exist, the face must have a photo, and the calibration (calibration_version
    /// 3, written by the calibration editor) must be approved for that same photo, confirmed as the
    /// L size, with both scales and a printable box of positive area inside the photo.
    /// </summary>
    public static IReadOnlyList<PrintLayoutIssue> CheckL(JsonElement blank, IEnumerable<string> colors, IEnumerable<string> faces)
    {
        var issues = new List<PrintLayoutIssue>();
        var sides = faces.ToArray();
        var variants = blank.ValueKind == JsonValueKind.Object && blank.TryGetProperty("variants", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().ToArray() : [];
        foreach (var color in colors)
        {
            var variant = variants.FirstOrDefault(v => BlankImportWorkflow.Colors(Text(v, "color")).Contains(color, StringComparer.OrdinalIgnoreCase));
            foreach (var side in sides)
            {
                if (variant.ValueKind != JsonValueKind.Object) { issues.Add(new(color, side, "胚衫没有此颜色")); continue; }
                var geo = variant.TryGetProperty(side, out var g) ? g : default;
                var reason = Reason(geo);
                if (reason is not null) issues.Add(new(color, side, reason));
            }
        }
        return issues;
    }

    private static string? Reason(JsonElement geo)
    {
        if (geo.ValueKind != JsonValueKind.Object || Text(geo, "file_id").Length == 0) return "缺少底图";
        if (Number(geo, "calibration_version") < 3) return "尚未按 L 码重新标定";
        if (Text(geo, "reference_size") != "L") return "标定尺码不是 L 码";
        if (!Flag(geo, "l_image_confirmed")) return "尚未核对底图为 L 码";
        if (!Flag(geo, "approved") || Text(geo, "confirmed_file_id") != Text(geo, "file_id")) return "标定尚未确认";
        if (Number(geo, "reference_length_cm") <= 0 || Number(geo, "reference_chest_width_cm") <= 0) return "缺少 L 码实测衣长或胸宽";
        if (Number(geo, "px_per_cm_x") <= 0 || Number(geo, "px_per_cm_y") <= 0) return "缺少尺线比例";
        double width = Number(geo, "image_width"), height = Number(geo, "image_height");
        if (width <= 0 || height <= 0) return "缺少底图像素尺寸";
        var box = geo.TryGetProperty("printable_box", out var b) && b.ValueKind == JsonValueKind.Array
            ? b.EnumerateArray().Select(x => x.TryGetDouble(out var v) ? v : double.NaN).ToArray() : [];
        if (box.Length != 4 || !box.All(double.IsFinite) || box[2] <= box[0] || box[3] <= box[1]
            || box[0] < 0 || box[1] < 0 || box[2] > width || box[3] > height) return "可印区无效";
        return null;
    }

    private static string Text(JsonElement x, string key) =>
        x.ValueKind == JsonValueKind.Object && x.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : "";
    private static double Number(JsonElement x, string key) =>
        double.TryParse(Text(x, key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : 0;
    private static bool Flag(JsonElement x, string key) => Text(x, key) is "true" or "True" or "1";
}
