namespace AIVideoStudio.Core.Services;

/// <summary>
/// 数字人参数换算出的参考尺寸（厘米）：由身高、性别的标准比例加上各项微调（-10 至 10，每档约 1.5%，
/// 腿长每档 1%）与头身比例（百分比）得出。只作比例参考，生成说明与本地人台都用这一组数。
/// </summary>
public sealed record DigitalHumanMeasurements(double ShoulderCm, double BustCm, double WaistCm, double HipCm, double InseamCm, double HeadCm)
{
    public static DigitalHumanMeasurements FromSpec(DigitalHumanSpec spec)
    {
        double height = spec.HeightCm;
        var male = spec.Gender == "MALE";
        // Standard proportions of height; a head is about one seventh and a half of the height.
        double Girth(double ratio, int offset) => Round(height * ratio * (1 + offset * 0.015));
        return new(
            Girth(male ? 0.230 : 0.215, spec.Shoulder),
            Girth(male ? 0.520 : 0.490, spec.Bust),
            Girth(male ? 0.440 : 0.380, spec.Waist),
            Girth(male ? 0.520 : 0.530, spec.Hip),
            Round(height * 0.450 * (1 + spec.Leg * 0.01)),
            Round(height / 7.5 * spec.HeadScale / 100.0));
    }

    /// <summary>The spec with its derived measurements filled in, as sent with the job.</summary>
    public static DigitalHumanSpec WithMeasurements(DigitalHumanSpec spec)
    {
        var m = FromSpec(spec);
        return spec with { ShoulderCm = m.ShoulderCm, BustCm = m.BustCm, WaistCm = m.WaistCm, HipCm = m.HipCm, InseamCm = m.InseamCm, HeadCm = m.HeadCm };
    }

    private static double Round(double value) => Math.Round(value, 1, MidpointRounding.AwayFromZero);
}
