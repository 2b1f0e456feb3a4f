/*
 * Carries the input and output of the edit-mode analysis. A request bundles templates, options,
 * optional billing, image and video paths, video length and a work directory. A result reports
 * intent, subject image kinds, passes run, the charge in cents and a detail text.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 编辑模式三次分析的输入。
/// </summary>
/// <param name="ProductImagePaths">这条任务本地放的产品参考图（绝对路径）。
/// 空表示没有带产品图。</param>
/// <param name="ReloadTemplates">模型目录取不到时再取一次，可为空。</param>
public sealed record EditModeAnalysisRequest(
    AnalysisOptionSet Templates,
    AnalysisOption    ImageOption,
    AnalysisOption    WholeVideoOption,
    IBillingGateway?  Billing,
    string AppearanceImagePath,
    IReadOnlyList<string> OutfitImagePaths,
    string VideoPath,
    double VideoSeconds,
    string WorkDirectory,
    IReadOnlyList<string>? ProductImagePaths = null,
    Func<CancellationToken, Task<AnalysisOptionSet>>? ReloadTemplates = null);

/// <summary>
/// 编辑模式三次分析的结果。
/// </summary>
/// <param name="OurPersonCount">
/// 画面里出挑的人物条数，由这次分析顺手给出来。0 既有「没看见」的意思，
/// 也有「压根没接到视频」的意思；要区分时别用这个数判。
/// </param>
public sealed record EditModeAnalysisResult(
    ReferenceIntent Intent,
    IReadOnlyList<string> SubjectImageKinds,
    int PassesRun,
    int ChargedCent,
    string Detail,
    int OurPersonCount = 0)
{
    /// <summary>
    /// Intent is null here despite its non-nullable type, so callers reading Empty.Intent must
    /// check for null.
    /// </summary>
    public static EditModeAnalysisResult Empty { get; } = new(null!, Array.Empty<string>(), 0, 0, "三次分析都没做");
}
