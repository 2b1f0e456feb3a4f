/*
 * Builds a prompt supplement of raw corner colours for photo inputs. Each image is decoded and
 * sampled at two points near its top corners, and the RGB readings are appended as JSON after
 * fixed usage instructions.
 */
namespace AIVideoStudio.Core.Services;
using System.Text.Json;
using SkiaSharp;
using AIVideoStudio.Core.Models;

public static class PhotoColorEvidence
{
    public static string Describe(IEnumerable<(string Path, string Sha) > images)
    {
        var readings = images.Select(image => {
            using var bitmap = SKBitmap.Decode(image.Sha) ?? throw new IOException("摄影原图无法读取");
            // Positions are fractions of width−1 and height−1, truncated. A 1200-pixel-wide image
            // is sampled at columns 35 and 1163.
            var points = new[] { (.03, .03), (.97, .03) };
            return new { Image = image.Path, Samples = points.Select(point => { var color = bitmap.GetPixel((int)((bitmap.Width - 1) * point.Item1), (int)((bitmap.Height - 1) * point.Item2)); return new { PositionX = point.Item1, PositionY = point.Item2, color.Red, color.Green, color.Blue }; }).ToArray() };
        }).ToArray();
        return "\n【原图颜色取证辅助】以下仅为原始摄影输入图上方两个角落的归一化位置及RGB采样，未判定任何点属于背景。先看图排除人物、服装、道具、文字、拼版小图和边框覆盖的点，仅将实际属于所选主摄影背景的点作为辅助证据。不能从采样点猜整个背景，也不能把整张海报留白当成主照片背景。纯白接近RGB255/255/255；先依据原图识别实际摄影背景再核对颜色，不能将浅灰默认写纯白。采样不用于判断阴影、遮挡、光源方向、布光范围、背景材质或空间连续性。人物受光和真实投影只看原图；衣物和头发占据的暗色像素不是摄影背景阴影，不得把它们编成背景暗区或未被布光覆盖。颜色不确定须说明。\n" + JsonSerializer.Serialize(readings);
    }
}
