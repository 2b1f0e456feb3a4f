using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Color-distribution profile: per-channel mean and standard deviation
/// (RGB order), luma mean and standard deviation, and the sample count.
/// </summary>
public sealed record ToneProfile(double MeanR, double MeanG, double MeanB,
    double StdR, double StdG, double StdB,
    double MeanLuma, double StdLuma, int Samples);

/// <summary>
/// White-point estimate in RGB with the number of samples behind it.
/// </summary>
public sealed record WhitePoint(double R, double G, double B, int Samples);
