/*
 * Builds a draft LPrintCalibrationState from the image size, garment dimensions and two reference
 * lines, then writes a derived printable box into it. The dimensions are set and both lines
 * measured before the scales are checked; if either scale is not positive, the state comes back
 * without a box. SizeChartHash makes a lowercase hex fingerprint of a length and chest pair.
 */
using System.Security.Cryptography;
using System.Text;

namespace AIVideoStudio.Core.Services;

/// <summary>衣长衣宽 + 两条标定线 -> 草稿标定（平台无关）。
/// 中心线与颈部线取调用方给的值；可印区上边 = 颈部线下 6 cm，下边 = 衣长线末端；
/// 左右边按千分比（相对图宽）给出，没给或越界时取胸宽线两端各内缩 胸宽 的 15%。</summary>
public static class PrintCalibrationDefaults
{
    public const double NeckOffsetCm = 6.0;
    public const double SideInsetRatio = 0.15;

    public static LPrintCalibrationState CreateDraft(
        double width, double height, double lengthCm, double chestCm, double centerX, double neckY,
        LPrintReference chest, LPrintReference length,
        double? leftRatio = null, double? rightRatio = null)
    {
        LPrintCalibrationState state = new LPrintCalibrationState(width, height);
        state.SetDimensions(lengthCm, chestCm);
        state.MeasureChest(chest.X1, chest.Y1, chest.X2, chest.Y2);
        state.MeasureLength(length.X1, length.Y1, length.X2, length.Y2);
        // The negated comparison also rejects NaN scales.
        if (!(state.PixelsPerCm > 0) || !(state.PixelsPerCmY > 0))
            return state;
        // Bottom is at least 1, so the top range from 0 to bottom-1 is never empty.
        double bottom = Math.Clamp(length.Y2, 1, height);
        // With neckY 200 and 10 px/cm vertically, top is 260.
        double top = Math.Clamp(neckY + NeckOffsetCm * state.PixelsPerCmY, 0, bottom - 1);
        double chestPixels = Math.Max(1, Math.Abs(chest.X2 - chest.X1));
        double left;
        // Ratios are per mille of the image width; 250 on an 800 px image gives 200.
        if (leftRatio is double l && l > 0 && l < 1000)
            left = l / 1000 * width;
        else
            left = Math.Min(chest.X1, chest.X2) + SideInsetRatio * chestPixels;
        double right;
        if (rightRatio is double r && r > 0 && r < 1000)
            right = r / 1000 * width;
        else
            right = Math.Max(chest.X1, chest.X2) - SideInsetRatio * chestPixels;
        left = Math.Clamp(left, 0, width - 1);
        // The lower bound left+1 keeps the box at least 1 px wide even when the ratios cross.
        right = Math.Clamp(right, left + 1, width);
        state.Change(value => value with { CenterX = centerX, NeckY = neckY, Left = left, Top = top, Right = right, Bottom = bottom }, false);
        return state;
    }

    /// <summary>衣长/衣宽 -> 指纹：两个数按不变区域性写成十进制（最多三位小数、不带单位），
    /// 用 "|" 连接后取 SHA-256，输出小写十六进制。</summary>
    public static string SizeChartHash(double lengthCm, double chestCm)
    {
        // "0.###" drops trailing zeros, so 72.5 and 60 hash the text "72.5|60".
        string value = lengthCm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                       chestCm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }
}
