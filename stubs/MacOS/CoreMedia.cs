// Stands in for macOS CoreMedia: CMTime, a rational time value (Value / TimeScale seconds).
namespace CoreMedia;

public readonly record struct CMTime(long Value, int TimeScale, bool IsNumeric = true)
{
    public static readonly CMTime Zero = new(0, 1);
    public static readonly CMTime Invalid = new(0, 0, false);
    public static readonly CMTime Indefinite = new(0, 0, false);

    public double Seconds => IsNumeric && TimeScale > 0 ? (double)Value / TimeScale : double.NaN;

    public static CMTime FromSeconds(double seconds, int preferredTimeScale)
        => double.IsFinite(seconds) ? new CMTime((long)Math.Round(seconds * preferredTimeScale), preferredTimeScale) : Invalid;
}
