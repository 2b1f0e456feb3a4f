namespace AIVideoStudio.Core.Services;

/// <summary>处理图覆盖层的标定值：人体中心线与颈部线、四条可印区边线、每厘米像素数、
/// 「确认这样对齐」的标记，以及一条测量线（两端坐标与已知长度）。</summary>
public readonly record struct PrintCalibrationValue(double CenterX, double NeckY, double Left, double Top, double Right, double Bottom, double PixelsPerCm, bool Approved,
    double MeasureX1 = 0, double MeasureY1 = 0, double MeasureX2 = 0, double MeasureY2 = 0, double KnownCm = 0);
