using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 本地人台：按数字人参数（身高、头身比、肩/胸/腰/臀宽与内缝腿长，见 <see cref="DigitalHumanMeasurements"/>）
/// 画一张正面比例示意 PNG。工作区用它做不收费的预览；没有身体参考时，它随制作请求作为身体比例参考。
/// 所有身高按同一比例尺绘制，所以不同身高的示意可以直接比较。
/// </summary>
public static class DigitalHumanBodyGuide
{
    private const int Width = 600, Height = 900, Floor = 860;
    private const float PixelsPerCm = 800f / 210f;

    /// <summary>Writes the guide to outputPath (a new temporary file when none is given) and returns the path.</summary>
    public static async Task<string> RenderAsync(DigitalHumanSpec spec, CancellationToken cancellationToken, string? outputPath = null)
    {
        var m = DigitalHumanMeasurements.FromSpec(spec);
        byte[] png;
        using (var surface = SKSurface.Create(new SKImageInfo(Width, Height, SKColorType.Rgba8888, SKAlphaType.Premul)))
        {
            var canvas = surface.Canvas;
            canvas.Clear(SKColor.Parse("#1E2230"));
            cancellationToken.ThrowIfCancellationRequested();
            Draw(canvas, spec.HeightCm, m);
            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            png = data.ToArray();
        }
        var path = outputPath ?? Path.Combine(Path.GetTempPath(), "aivideo-digital-guide", Guid.NewGuid().ToString("N") + ".png");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written beside the target and moved over it, so a cancelled render never leaves half a PNG.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, png, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return path;
    }

    private static void Draw(SKCanvas canvas, double heightCm, DigitalHumanMeasurements m)
    {
        const float center = Width / 2f;
        float Y(double cmFromFloor) => Floor - (float)(cmFromFloor * PixelsPerCm);
        float Half(double widthCm) => (float)(widthCm * PixelsPerCm / 2);
        // A girth is turned into a front width as an ellipse about three quarters as deep as wide.
        double Front(double girthCm) => girthCm / 2.75;

        var top = Y(heightCm);
        var chin = top + (float)(m.HeadCm * PixelsPerCm);
        var shoulderY = chin + (float)(heightCm * 0.045 * PixelsPerCm);
        var bustY = Y(heightCm * 0.72);
        var waistY = Y(heightCm * 0.615);
        var hipY = Y(heightCm * 0.52);
        var crotchY = Y(m.InseamCm);
        var kneeY = Y(m.InseamCm * 0.55);
        var ankleY = Y(heightCm * 0.04);

        var shoulder = Half(m.ShoulderCm);
        var bust = Half(Front(m.BustCm));
        var waist = Half(Front(m.WaistCm));
        var hip = Half(Front(m.HipCm));
        var thigh = hip * 0.98f;
        var knee = hip * 0.55f;
        var ankle = hip * 0.35f;
        var gap = Math.Max(2f, hip * 0.06f);

        // Height ruler: the floor, the top of the head and every 10 cm between them.
        using var rulerPaint = new SKPaint { Color = SKColor.Parse("#3A4052"), StrokeWidth = 1, IsAntialias = true };
        using var labelPaint = new SKPaint { Color = SKColor.Parse("#ADB4C7"), IsAntialias = true };
        using var font = new SKFont(SKTypeface.Default, 16);
        for (var cm = 0; cm <= heightCm; cm += 10)
            canvas.DrawLine(40, Y(cm), 70, Y(cm), rulerPaint);
        canvas.DrawLine(40, top, Width - 40, top, rulerPaint);
        canvas.DrawLine(40, Floor, Width - 40, Floor, rulerPaint);
        canvas.DrawText($"{heightCm:0} cm", 40, top - 8, SKTextAlign.Left, font, labelPaint);
        foreach (var (label, y) in new[] { ("shoulder", shoulderY), ("bust", bustY), ("waist", waistY), ("hip", hipY), ("inseam", crotchY) })
        {
            canvas.DrawLine(center + hip + 40, y, Width - 40, y, rulerPaint);
            canvas.DrawText(label, Width - 40, y - 4, SKTextAlign.Right, font, labelPaint);
        }

        using var body = new SKPaint { Color = SKColor.Parse("#C9CEDB"), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var outline = new SKPaint { Color = SKColor.Parse("#F2F3F5"), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2 };

        // Torso and legs as one outline: down the right side to the right foot, up the inside of
        // both legs through the crotch, down to the left foot and back up the left side.
        using var figure = new SKPath();
        figure.MoveTo(center - shoulder * 0.35f, shoulderY - 6);
        figure.LineTo(center + shoulder * 0.35f, shoulderY - 6);
        figure.QuadTo(center + shoulder, shoulderY - 4, center + shoulder, shoulderY + 10);
        figure.QuadTo(center + bust * 1.02f, (shoulderY + bustY) / 2, center + bust, bustY);
        figure.QuadTo(center + waist * 1.02f, (bustY + waistY) / 2, center + waist, waistY);
        figure.QuadTo(center + hip * 1.02f, (waistY + hipY) / 2, center + hip, hipY);
        figure.QuadTo(center + thigh, (hipY + crotchY) / 2, center + thigh * 0.95f, crotchY);
        figure.LineTo(center + knee + gap, kneeY);
        figure.LineTo(center + ankle + gap, ankleY);
        figure.LineTo(center + ankle + gap + 6, Floor);
        figure.LineTo(center + gap, Floor);
        figure.LineTo(center + gap, crotchY + 6);
        figure.QuadTo(center, crotchY - 4, center - gap, crotchY + 6);
        figure.LineTo(center - gap, Floor);
        figure.LineTo(center - ankle - gap - 6, Floor);
        figure.LineTo(center - ankle - gap, ankleY);
        figure.LineTo(center - knee - gap, kneeY);
        figure.LineTo(center - thigh * 0.95f, crotchY);
        figure.QuadTo(center - thigh, (hipY + crotchY) / 2, center - hip, hipY);
        figure.QuadTo(center - hip * 1.02f, (waistY + hipY) / 2, center - waist, waistY);
        figure.QuadTo(center - waist * 1.02f, (bustY + waistY) / 2, center - bust, bustY);
        figure.QuadTo(center - bust * 1.02f, (shoulderY + bustY) / 2, center - shoulder, shoulderY + 10);
        figure.QuadTo(center - shoulder, shoulderY - 4, center - shoulder * 0.35f, shoulderY - 6);
        figure.Close();
        canvas.DrawPath(figure, body);
        canvas.DrawPath(figure, outline);

        // Arms hang from the shoulders to mid-thigh, a little away from the torso.
        using var arm = new SKPaint { Color = SKColor.Parse("#C9CEDB"), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(8f, shoulder * 0.16f), StrokeCap = SKStrokeCap.Round };
        var handY = (crotchY + kneeY) / 2;
        foreach (var side in new[] { -1f, 1f })
            canvas.DrawLine(center + side * (shoulder - arm.StrokeWidth / 2), shoulderY + 10, center + side * (hip + arm.StrokeWidth * 0.9f), handY, arm);

        // Neck and head: the head is an ellipse one head-height tall.
        var headHeight = chin - top;
        canvas.DrawRect(center - headHeight * 0.14f, chin - 4, headHeight * 0.28f, shoulderY - chin + 2, body);
        var head = new SKRect(center - headHeight * 0.36f, top, center + headHeight * 0.36f, chin);
        canvas.DrawOval(head, body);
        canvas.DrawOval(head, outline);
    }
}
