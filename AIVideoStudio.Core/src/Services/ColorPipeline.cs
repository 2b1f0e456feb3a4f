/*
 * Finalizes a client shoot's colour by matching every existing output image to one style reference
 * image, then records what was done. The reference is chosen from the shoot's input groups or its
 * public style preview. A light-studio reference is matched by white point, or by a tone profile
 * when no white point can be read. Each output is backed up once under the metadata directory and
 * every run rebuilds the output from that backup, so repeated runs give the same result instead of
 * stacking corrections. The run ends by writing a contract JSON whose hash covers the version, the
 * reference content, the method, the target numbers and the output file names.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 颜色收尾的合同：按哪张风格参考、用哪种统一方式、把哪些成片拉到同一个色调上。
/// ContractHash 覆盖参考图内容、目标色调和成片清单。
/// </summary>
public sealed record ColorContract(
    int Version,
    string ReferencePath,
    string ReferenceSha256,
    string Method,
    ToneProfile? Target,
    WhitePoint? WhitePoint,
    IReadOnlyList<string> Outputs,
    string ContractHash);

/// <summary>
/// 客户拍摄的颜色收尾：以拍摄的风格 / 摄影参考为目标，把本次成片的色调（浅色棚拍时按白点）
/// 统一到参考上。原图第一次处理前备份在工作目录里，再次收尾总从备份重做，不会越调越偏；
/// 合同写在工作目录的 color-contract.json。
/// </summary>
public static class ColorPipeline
{
    private const string ContractFile = "color-contract.json";
    /// <summary>
    /// Backups are keyed by file name only, inside this folder under the metadata directory.
    /// </summary>
    private const string OriginalsFolder = "tone-originals";

    /// <summary>
    /// Runs the synchronous work on the thread pool. The token stops it before it starts and is
    /// checked again before each output.
    /// </summary>
    public static Task<ColorContract> FinalizeAsync(JobRecord job, string metadataDirectory, Action<string>? log,
        CancellationToken cancellationToken) =>
        Task.Run(() => Finalize(job, metadataDirectory, log, cancellationToken), cancellationToken);

    private static ColorContract Finalize(JobRecord job, string metadataDirectory, Action<string>? log,
        CancellationToken cancellationToken)
    {
        var shoot = job.ClientShoot ?? throw new InvalidOperationException("不是客户拍摄任务。");
        var reference = StyleReference(shoot)
            ?? throw new InvalidOperationException("拍摄没有可读的风格参考图。");
        // Output paths that no longer exist are dropped silently, so the contract lists only the
        // files that were actually processed.
        var outputs = job.ImageOutputPaths.Where(File.Exists).ToArray();
        if (outputs.Length == 0) throw new InvalidOperationException("没有可收尾的成片。");

        var lightStudio = ToneHarmonizer.IsLightStudio(reference);
        // The white point is analysed only for a light-studio reference. If that analysis returns
        // null, the next line falls back to a tone profile, so a light reference can still end up
        // on the "tone" method.
        var whitePoint = lightStudio ? ToneHarmonizer.AnalyzeWhitePoint(reference) : null;
        var target = whitePoint is null ? ToneHarmonizer.Analyze(reference) : null;
        if (whitePoint is null && target is null)
            throw new InvalidOperationException("读不出风格参考的色调。");

        var originals = Path.Combine(metadataDirectory, OriginalsFolder);
        Directory.CreateDirectory(originals);
        foreach (var output in outputs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The first run keeps the untouched output; every later run starts again from it.
            var original = Path.Combine(originals, Path.GetFileName(output));
            if (!File.Exists(original)) File.Copy(output, original, false);
            bool done;
            if (whitePoint is not null)
            {
                // The white-point pass rewrites the file in place, so the output is first reset
                // from its backup. Without this reset, a second run would correct an already
                // corrected image.
                File.Copy(original, output, true);
                done = ToneHarmonizer.NormalizeWhiteStudioInPlace(output, whitePoint, originals, log);
            }
            else
            {
                // The tone pass reads the backup and writes the output itself, so no reset copy is
                // needed here.
                done = ToneHarmonizer.NormalizeFile(original, target!, output, 1, log);
            }
            // A false result only logs a message; the loop moves on and the file still appears in
            // the contract's output list.
            if (!done) log?.Invoke($"颜色收尾：{Path.GetFileName(output)} 保持原样。");
        }

        var referenceSha = FileFingerprint.Sha256(reference);
        var method = whitePoint is not null ? "white-point" : "tone";
        // The record is built with an empty hash first because Hash reads the other fields and
        // never reads ContractHash.
        var unsigned = new ColorContract(ToneHarmonizer.Version, reference, referenceSha, method, target, whitePoint,
            outputs, "");
        var contract = unsigned with { ContractHash = Hash(unsigned) };
        // Overwrites any earlier contract in the metadata directory.
        File.WriteAllText(Path.Combine(metadataDirectory, ContractFile),
            JsonSerializer.Serialize(contract, new JsonSerializerOptions { WriteIndented = true }));
        return contract;
    }

    /// <summary>风格参考组优先，其次摄影参考组，再其次客户拍摄写下的风格/摄影参考组，最后公开风格的预览图。</summary>
    private static string? StyleReference(ClientShootJobSpec shoot)
    {
        // Searches groups in their listed order whose label starts with the prefix, and returns
        // the first of their paths that exists on disk. A null Paths list counts as empty.
        string? First(string label) => shoot.InputGroups
            .Where(group => group.Label.StartsWith(label, StringComparison.Ordinal))
            .SelectMany(group => group.Paths ?? [])
            .FirstOrDefault(File.Exists);
        // Falls through the prefixes in priority order; the preview path is used only when it is
        // non-blank and exists.
        return First("风格参考") ?? First("摄影参考") ?? First("风格/摄影参考")
            ?? (!string.IsNullOrWhiteSpace(shoot.PublicStylePreviewPath) && File.Exists(shoot.PublicStylePreviewPath)
                ? shoot.PublicStylePreviewPath : null);
    }

    /// <summary>
    /// Builds a newline-separated text of the contract fields and hashes its UTF-8 bytes. Numbers
    /// are rounded to three decimals, so a MeanLuma of 0.41234 and one of 0.41201 both give "0.412"
    /// and the same hash. Output names are hashed without folders and in list order.
    /// </summary>
    private static string Hash(ColorContract contract)
    {
        var text = new StringBuilder()
            .Append("color-v").Append(contract.Version).Append('\n')
            .Append(contract.ReferenceSha256).Append('\n')
            .Append(contract.Method).Append('\n')
            .Append(contract.Target is { } t ? $"{t.MeanLuma:0.###}/{t.StdLuma:0.###}" : "")
            .Append(contract.WhitePoint is { } w ? $"{w.R:0.###}/{w.G:0.###}/{w.B:0.###}" : "")
            .Append('\n');
        foreach (var output in contract.Outputs)
            text.Append(Path.GetFileName(output)).Append('\n');
        // Convert.ToHexString gives uppercase hex.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
