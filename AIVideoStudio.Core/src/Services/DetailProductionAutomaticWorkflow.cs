/*
 * Prepares a complete product folder for automatic analysis. It picks the images to keep out of
 * contact sheets, builds prepared input under an absolute work directory, plans batches from that
 * input and asks the analysis service for a quote. The three results come back together in one
 * preparation record. The work item and result records carry per-task state, and a result needs
 * supplement whenever any missing requirement is listed.
 */
#nullable enable
using System.IO;

namespace AIVideoStudio.Core.Services;

/// <summary>自动分析前的预分析流水线。</summary>
public static class DetailProductionAutomaticWorkflow
{
    /// <summary>
    /// Each hint is matched case-insensitively as a substring of the file name without its
    /// extension, so an image named "Size-Chart.jpg" is sent on its own.
    /// </summary>
    private static readonly string[] IndividualImageNameHints = ["尺码", "尺寸", "测量", "吊牌", "标签", "size", "measurement", "tag"];

    public static async Task<DetailProductionAutomaticPreparation> PrepareAsync(
        DetailProductionAnalysisService analysisService, DetailProductionFolderInput input,
        string workDirectory, CancellationToken token, string? templateId = null)
    {
        ArgumentNullException.ThrowIfNull(analysisService);
        ArgumentNullException.ThrowIfNull(input);
        // An incomplete folder is rejected before anything is written under the work directory.
        if (!input.IsComplete)
        {
            throw new InvalidOperationException("商品文件夹存在未读取或不支持的文件，不能准备自动分析。");
        }

        if (!Path.IsPathFullyQualified(workDirectory))
        {
            throw new ArgumentException("自动分析工作目录必须是绝对路径。", nameof(workDirectory));
        }

        // These are the ordinal-compared image ids that the contact sheet builder receives as
        // images to send individually.
        HashSet<string> individual = input.Images.Where(ShouldSendIndividually)
            .Select(static image => image.ImageId).ToHashSet(StringComparer.Ordinal);
        // Prepared files always go to the same fixed subfolder, so repeated runs with one work
        // directory share a path.
        string analysisInput = Path.Combine(workDirectory, "analysis-input-6");
        DetailProductionPreparedInput prepared = await DetailProductionContactSheetBuilder.PrepareAsync(input,
            analysisInput, 6, individual, token).ConfigureAwait(false);
        DetailProductionAnalysisPlan plan = DetailProductionBatchPlanner.BuildPlan(input, prepared);
        // The quote is priced from the plan, which is built after the individual images have been
        // separated.
        DetailProductionAnalysisQuote quote = await analysisService.QuoteAsync(null, plan, token, templateId)
            .ConfigureAwait(false);
        return new DetailProductionAutomaticPreparation(prepared, plan, quote);
    }

    public static bool ShouldSendIndividually(DetailProductionImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // A page number alone is enough, so the name hints are checked only for images without
        // one.
        if (image.PageNumber != null)
        {
            return true;
        }

        string name = Path.GetFileNameWithoutExtension(image.SourcePath);
        return IndividualImageNameHints.Any(term => name.Contains(term, StringComparison.OrdinalIgnoreCase));
    }
}

public sealed record DetailProductionAutomaticPreparation(
    DetailProductionPreparedInput PreparedInput,
    DetailProductionAnalysisPlan Plan,
    DetailProductionAnalysisQuote Quote);

/// <summary>自动分析工作项。</summary>
public sealed record DetailProductionAutomaticWorkItem(
    string TaskName,
    string WorkDirectory,
    string OutputDirectory,
    string TemplateId,
    string UserAccountScope,
    string AnalysisAccountScope,
    DetailProductionFolderInput Input,
    DetailProductionAnalysisPlan Plan,
    DetailProductionAnalysisQuote Quote,
    DetailProductionTemplate Template,
    DetailProductionFacts? PriorFacts = null,
    string? PreparationError = null,
    string? PriorFactsInputFingerprint = null,
    bool ForceAnalysis = false);

public sealed record DetailProductionAutomaticWorkResult(
    string TaskName,
    string WorkDirectory,
    bool Succeeded,
    DetailProductionFacts? Facts,
    string? Error,
    IReadOnlyList<DetailProductionAutomaticMissingRequirement> MissingRequirements)
{
    /// <summary>
    /// This is true whenever at least one requirement is listed, whatever the value of Succeeded.
    /// </summary>
    public bool NeedsSupplement => MissingRequirements.Count > 0;
}

/// <summary>缺少生产必需素材时记录的待补充项。</summary>
public sealed record DetailProductionAutomaticMissingRequirement(string Key, string Label, string MaterialHint);
