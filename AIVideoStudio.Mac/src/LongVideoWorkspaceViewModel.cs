/*
 * Holds the state of a long-video workspace for a bound view: the reference video, the pool of
 * material images, the identity and background choices, an analysis plan split into segments, and
 * the generation progress of each segment. ApplyPlan turns an analysis result into
 * LongVideoSegmentItem rows. RestoreGenerationState then overlays what LongVideoGenerationStore
 * saved for the same analysis directory, or falls back to matching finished jobs from JobSource by
 * title. Editing methods validate first, rewrite the segment list, renumber Index from 1 and save.
 * State changes raise PropertyChanged for the derived properties that read them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed class LongVideoWorkspaceViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Upper bound in seconds for a segment's span and its generate seconds. Range edits, merges
    /// and splits check or cap against it, with a 0.001 s tolerance on the checks.
    /// </summary>
    private const double MaxSegmentSeconds = 15d;

    /// <summary>
    /// Callback that supplies the current job list. Restore and history recovery use it to find
    /// jobs by id or by title. When it is null, restore treats every saved segment as having no
    /// job, and history recovery does nothing.
    /// </summary>
    public Func<IReadOnlyList<JobItemViewModel>>? JobSource { get; set; }
    private LongVideoImageTile? _selectedImage;
    private string? _referenceVideoPath;
    /// <summary>
    /// Text shown when no identity image is chosen. SetIdentity puts this same text back whenever
    /// the path is blank.
    /// </summary>
    private string _identityLabel = "未指定（由分析从素材池识别）";
    private string? _identityImagePath;
    private TimeSpan _referenceDuration;
    private uint _referenceWidth;
    private uint _referenceHeight;
    private string _accessoriesLabel = "保留原片配饰";
    /// <summary>
    /// Set once the user reshapes the plan by a range edit, split, merge or delete. It is saved
    /// with the state, so a later restore rebuilds segments from the saved table instead of keeping
    /// the analysis layout.
    /// </summary>
    private bool _segmentsEdited;
    /// <summary>
    /// Identity image number the analysis chose. Zero or less means none, which
    /// AnalysisIdentityLabel reports.
    /// </summary>
    private int _analysisIdentityNumber;
    /// <summary>
    /// Whether the chosen identity was sent as image 1 ahead of the pool at analysis time. This
    /// shifts how image numbers map onto Images.
    /// </summary>
    private bool _analysisIdentityIncluded;
    /// <summary>
    /// Path of the identity used by the analysis. It is compared with IdentityImagePath to warn
    /// when the person picked now differs from the one analyzed.
    /// </summary>
    private string? _analysisIdentityPath;
    private bool _isAnalyzing;
    private bool _isSubmittingSegments;
    private bool _isGenerating;
    private string _generationStatus = "";
    /// <summary>
    /// Price captured by SetVideoPrice, in cents, either per call or per second. Until that call
    /// the flag stays false and the estimate is 0.
    /// </summary>
    private bool _hasVideoPrice;
    private bool _videoPricePerCall;
    private int _videoPricePerSecondCent;
    private int _videoPricePerCallCent;
    /// <summary>
    /// Final output path. ApplyFinalOutput keeps it only when the file exists and otherwise stores
    /// null.
    /// </summary>
    private string? _finalOutputPath;

    /// <summary>
    /// Custom background path, or null when the reference scene is kept. It is persisted with the
    /// generation state.
    /// </summary>
    private string? _backgroundImagePath;

    public LongVideoImageTile? SelectedImage
    {
        get => _selectedImage;
        // Moves the IsSelected flag from the old tile to the new one, so the tile held here is the
        // marked one. A null value leaves no tile marked by this setter.
        set
        {
            if (ReferenceEquals(_selectedImage, value)) return;
            if (_selectedImage is not null) _selectedImage.IsSelected = false;
            _selectedImage = value;
            if (_selectedImage is not null) _selectedImage.IsSelected = true;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedImagePath));
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(SelectedImageRole));
        }
    }

    public string? SelectedImagePath => _selectedImage?.Path;

    public bool HasSelection => _selectedImage is not null;

    public string SelectedImageRole => _selectedImage?.Role ?? "";

    public ObservableCollection<LongVideoImageTile> Images { get; } = new();
    public ObservableCollection<LongVideoSegmentItem> Segments { get; } = new();

    public bool HasImages => Images.Count > 0;
    public string ImageCountLabel => $"{Images.Count} 张";

    public string SegmentCountLabel => $"分段 {Segments.Count}";

    public bool HasPlan => Segments.Count > 0;

    public string PlanSummary
    {
        get
        {
            if (!HasPlan)
            {
                return "还没有分段计划";
            }
            // Sums each segment's GenerateSeconds, not its Start–End span. For example, 8 and 6.5
            // generate seconds give a summary of 2 segments and 14.5 seconds.
            var seconds = Segments.Sum(s => s.GenerateSeconds);
            return $"{Segments.Count} 段 · {seconds:0.#} 秒";
        }
    }

    /// <summary>
    /// Counts distinct look ids, ignoring case and filler names: looks A, a, intro and B count 2. A
    /// merged look such as "A + B" counts as an id of its own.
    /// </summary>
    public int TotalLookCount => Segments.Where(s => IsLookId(s.Look)).Select(s => s.Look).Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>
    /// Same distinct count, limited to segments flagged HasSuppliedLook. A look counts as supplied
    /// if any of its segments has supply images.
    /// </summary>
    public int SuppliedLookCount =>
        Segments.Where(s => IsLookId(s.Look) && s.HasSuppliedLook)
            .Select(s => s.Look)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

    /// <summary>
    /// Example: TotalLookCount 3 and SuppliedLookCount 2 make this true, and LookWarningText then
    /// reports 1 look without supply images.
    /// </summary>
    public bool HasMissingLook => HasPlan && SuppliedLookCount < TotalLookCount;

    public string LookWarningText
    {
        get
        {
            if (!HasMissingLook)
            {
                return "";
            }
            return $"本次有 {TotalLookCount - SuppliedLookCount} 个 look 没有绑定供给图，生成时会保留参考原穿搭。给这些 look 补充完整 look 图或对应商品图后重新分析才能换装。";
        }
    }

    public string PromptStatusLabel
    {
        get
        {
            if (!HasPlan)
            {
                return "";
            }
            return $"提示词 0/{Segments.Count}：分析阶段只出分段计划，逐段提示词编译器还没接。";
        }
    }

    /// <summary>
    /// 提交前必须让用户看清楚本次分析真正绑定的身份图。
    /// </summary>
    public string AnalysisIdentityLabel
    {
        // Built from the analysis snapshot fields, not from the identity chosen now. Example:
        // number 2, not included, with images in the pool and a path ending in p.png. This gives
        // @Image2 with the reference-image-2 role, followed by " · p.png".
        get
        {
            if (!HasPlan)
            {
                return "";
            }
            if (_analysisIdentityNumber <= 0)
            {
                return "分析身份：未指定（可能保留参考人物）";
            }
            // An included identity shows as the on-camera person. Otherwise the number shows as a
            // reference image when the pool has images, or as a bare @Image tag when the pool is
            // empty.
            var role = _analysisIdentityIncluded
                ? "出镜人物"
                : HasImages
                    ? $"参考图 {_analysisIdentityNumber}"
                    : $"@Image{_analysisIdentityNumber}";
            var path = string.IsNullOrWhiteSpace(_analysisIdentityPath)
                ? ""
                : Path.GetFileName(_analysisIdentityPath);
            return $"分析身份：@Image{_analysisIdentityNumber}（{role}）" + (path.Length > 0 ? $" · {path}" : "");
        }
    }

    public string IdentityWarningText
    {
        // Checks in order: neither side has an identity; only the analysis side has one; only the
        // current side has one; both exist but their paths differ. Matching paths, or no plan,
        // return "", so HasIdentityWarning is false.
        get
        {
            if (!HasPlan)
            {
                return "";
            }
            var selected = IdentityImagePath;
            var analyzed = _analysisIdentityPath;
            if (string.IsNullOrWhiteSpace(analyzed) && string.IsNullOrWhiteSpace(selected))
            {
                return "本次分析没有身份图，生成时可能保留参考人物。建议指定出镜人物后重新分析。";
            }
            if (string.IsNullOrWhiteSpace(selected))
            {
                return $"本次分析使用 {AnalysisIdentityLabel.Replace("分析身份：", "")} 作为身份；当前未指定出镜人物。若要换成指定人物，请重新分析。";
            }
            if (string.IsNullOrWhiteSpace(analyzed))
            {
                return "本次分析没有身份图，当前出镜人物不会被带入；请重新分析，确保全片统一。";
            }
            if (!SamePath(selected, analyzed))
            {
                return "当前出镜人物与本次分析使用的身份不一致；开始生成前请重新分析，确保全片统一。";
            }
            return "";
        }
    }

    public bool HasIdentityWarning => IdentityWarningText.Length > 0;

    /// <summary>
    /// Resolves both paths to full form and compares them ignoring case, so relative and absolute
    /// spellings of one file match. A blank side never matches.
    /// </summary>
    private static bool SamePath(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }
        try
        {
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // GetFullPath throws on malformed paths; in that case fall back to a plain
            // case-insensitive text compare.
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Raises the three identity-dependent properties together. Call it after changing the current
    /// identity or any of the analysis identity fields.
    /// </summary>
    private void RaiseAnalysisIdentity()
    {
        OnPropertyChanged(nameof(AnalysisIdentityLabel));
        OnPropertyChanged(nameof(IdentityWarningText));
        OnPropertyChanged(nameof(HasIdentityWarning));
    }

    /// <summary>
    /// Blank looks and the filler names intro, prologue, outro and bridge, in any case, are not
    /// counted as looks. They therefore never trigger the missing-look warning.
    /// </summary>
    private static bool IsLookId(string look)
    {
        var value = look.Trim();
        return value.Length > 0
            && !value.Equals("intro", StringComparison.OrdinalIgnoreCase)
            && !value.Equals("prologue", StringComparison.OrdinalIgnoreCase)
            && !value.Equals("outro", StringComparison.OrdinalIgnoreCase)
            && !value.Equals("bridge", StringComparison.OrdinalIgnoreCase);
    }

    public bool IsAnalyzing
    {
        get => _isAnalyzing;
        private set
        {
            // Analysis state gates CanAnalyze, the analyze button text, the badge and IsBusy, so
            // each of these is re-raised here.
            if (_isAnalyzing == value) return;
            _isAnalyzing = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanAnalyze));
            OnPropertyChanged(nameof(AnalyzeButtonText));
            OnPropertyChanged(nameof(AnalysisBadgeText));
            OnPropertyChanged(nameof(IsBusy));
        }
    }

    /// <summary>
    /// Analysis needs a reference video and at least one pool image. It is blocked while analyzing,
    /// generating or submitting.
    /// </summary>
    public bool CanAnalyze => HasReferenceVideo && Images.Count > 0 && !IsAnalyzing && !IsGenerating && !IsSubmittingSegments;

    public string AnalyzeButtonText => IsAnalyzing ? "分析中…" : "开始分析";

    public bool IsSubmittingSegments
    {
        get => _isSubmittingSegments;
        private set
        {
            if (_isSubmittingSegments == value) return;
            _isSubmittingSegments = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanAnalyze));
            OnPropertyChanged(nameof(CanGenerate));
            OnPropertyChanged(nameof(GenerateButtonText));
            OnPropertyChanged(nameof(IsBusy));
        }
    }

    /// <summary>
    /// Busy covers only analysis and submission. A run that is generating but not submitting does
    /// not count as busy.
    /// </summary>
    public bool IsBusy => IsAnalyzing || IsSubmittingSegments;

    /// <summary>
    /// Paired with EndSegmentSubmission. While the flag is set, both CanAnalyze and CanGenerate are
    /// false.
    /// </summary>
    public void BeginSegmentSubmission()
    {
        IsSubmittingSegments = true;
    }

    public void EndSegmentSubmission()
    {
        IsSubmittingSegments = false;
    }

    /// <summary>
    /// Generation state blocks new analysis. It also switches GenerateButtonText between the start,
    /// in-progress and submit-selected wording.
    /// </summary>
    public bool IsGenerating
    {
        get => _isGenerating;
        private set
        {
            if (_isGenerating == value) return;
            _isGenerating = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanAnalyze));
            OnPropertyChanged(nameof(CanGenerate));
            OnPropertyChanged(nameof(GenerateButtonText));
        }
    }

    /// <summary>
    /// Needs a plan, no analysis or submission in progress, and at least one ticked segment not yet
    /// submitted. IsGenerating is not checked, so more segments can be submitted while a run is
    /// going.
    /// </summary>
    public bool CanGenerate =>
        HasPlan
        && !IsAnalyzing
        && !IsSubmittingSegments
        && Segments.Any(segment => segment.IsSelected && !segment.IsSubmitted);

    /// <summary>
    /// Checks run in priority order. Example: generating, submission finished and one unsubmitted
    /// segment ticked gives the submit-selected text with the price. With nothing ticked, the
    /// in-progress text shows instead.
    /// </summary>
    public string GenerateButtonText
    {
        get
        {
            // The price suffix converts cents to yuan with two decimals: 200 cents gives " ·
            // ¥2.00". A zero estimate adds nothing.
            var cost = EstimatedGenerationCent;
            var priceText = cost > 0 ? $" · ¥{cost / 100d:0.00}" : "";
            if (IsSubmittingSegments) return "提交中…";
            if (IsAnalyzing) return "分析中…";
            if (!IsGenerating) return "开始生成" + priceText;
            if (!CanGenerate) return "生成中…";
            return "提交选中分段" + priceText;
        }
    }

    public string GenerationStatus
    {
        get => _generationStatus;
        private set
        {
            if (_generationStatus == value) return;
            _generationStatus = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Stores the price and refreshes the estimate and the button text. A later call replaces the
    /// earlier price.
    /// </summary>
    public void SetVideoPrice(UnitPrice price)
    {
        _hasVideoPrice = true;
        _videoPricePerCall = price.IsPerCall;
        _videoPricePerSecondCent = price.PricePerSecondCent;
        _videoPricePerCallCent = price.PricePerCallCent;
        OnPropertyChanged(nameof(EstimatedGenerationCent));
        OnPropertyChanged(nameof(GenerateButtonText));
    }

    /// <summary>
    /// Only ticked, unsubmitted segments are billed. Per call: 150 cents × 2 segments = 300. Per
    /// second: 4.2 + 5.5 = 9.7 s rounds up to 10, so 20 cents per second gives 200. Negative
    /// generate seconds count as 0 before summing.
    /// </summary>
    public int EstimatedGenerationCent
    {
        get
        {
            if (!_hasVideoPrice)
            {
                return 0;
            }

            var selected = Segments.Where(segment => segment.IsSelected && !segment.IsSubmitted).ToList();
            if (selected.Count == 0)
            {
                return 0;
            }

            var multiplier = _videoPricePerCall
                ? selected.Count
                : (int)Math.Ceiling(selected.Sum(segment => Math.Max(0d, segment.GenerateSeconds)));
            return _videoPricePerCall
                ? _videoPricePerCallCent * multiplier
                : _videoPricePerSecondCent * multiplier;
        }
    }

    /// <summary>
    /// Starts a run. Both flags go up, so editing and analysis lock, and each ticked unsubmitted
    /// segment is marked pending. IsGenerating is cleared only by FailGeneration,
    /// CompleteGeneration, ApplyPlan, ResetForNewProject or ResetForReferenceVideoChange.
    /// </summary>
    public void BeginGeneration()
    {
        IsSubmittingSegments = true;
        IsGenerating = true;
        GenerationStatus = "准备分段任务…";
        foreach (var segment in Segments.Where(segment => segment.IsSelected && !segment.IsSubmitted))
        {
            segment.Status = "待提交";
        }
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(GenerateButtonText));
    }

    /// <summary>
    /// Blank text is ignored, so the previous status stays visible.
    /// </summary>
    public void SetGenerationStatus(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            GenerationStatus = text;
        }
    }

    /// <summary>
    /// Clears both flags. A blank message falls back to the generic failure text. Per-segment state
    /// is left as it is.
    /// </summary>
    public void FailGeneration(string text)
    {
        IsSubmittingSegments = false;
        IsGenerating = false;
        GenerationStatus = string.IsNullOrWhiteSpace(text) ? "生成失败" : text;
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(GenerateButtonText));
    }

    /// <summary>
    /// Clears both flags and shows the text as given, even when it is blank.
    /// </summary>
    public void CompleteGeneration(string text)
    {
        IsSubmittingSegments = false;
        IsGenerating = false;
        GenerationStatus = text;
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(GenerateButtonText));
    }

    /// <summary>
    /// Finds the segment by its Index value, not its list position. An unknown index is ignored.
    /// </summary>
    public void SetSegmentStatus(int index, string status)
    {
        var segment = Segments.FirstOrDefault(item => item.Index == index);
        if (segment is not null)
        {
            segment.Status = status;
        }
    }

    /// <summary>
    /// Updates the status of the matching segment. A segment that is still unsubmitted keeps its
    /// tick. A submitted one is unticked and reset, so the user must tick it again to resubmit.
    /// </summary>
    public void MarkSegmentFailed(int index, string status)
    {
        var segment = Segments.FirstOrDefault(item => item.Index == index);
        if (segment is null) return;
        segment.Status = status;
        if (segment.IsSubmitted)
        {
            // 已提交的段失败后退回未提交状态，允许重新提交。
            segment.IsSelected = false;
            segment.IsSubmitted = false;
        }
    }

    /// <summary>
    /// Records a successful submission. The segment is unticked, so it leaves the estimate, and a
    /// blank job id keeps the old one. State is saved at once so a later restore can match the job.
    /// </summary>
    public void MarkSegmentSubmitted(int index, string? jobId = null)
    {
        var segment = Segments.FirstOrDefault(item => item.Index == index);
        if (segment is null) return;
        segment.IsSelected = false;
        segment.IsSubmitted = true;
        if (!string.IsNullOrWhiteSpace(jobId))
        {
            segment.JobId = jobId;
        }
        segment.Status = "已提交";
        RaiseGenerationState();
        SaveGenerationState();
    }

    /// <summary>
    /// Attaches a job's output to a segment. A different non-blank path, compared ignoring case,
    /// resets both trim points to 0, so trims from an earlier clip are not applied to the new one.
    /// A non-blank path also marks the segment submitted; a blank one only updates the status and
    /// job id.
    /// </summary>
    public void SetGeneratedOutput(int index, string jobId, string outputPath, string status)
    {
        var segment = Segments.FirstOrDefault(item => item.Index == index);
        if (segment is null) return;
        if (!string.IsNullOrWhiteSpace(jobId))
        {
            segment.JobId = jobId;
        }

        var pathChanged = !string.Equals(segment.GeneratedOutputPath, outputPath, StringComparison.OrdinalIgnoreCase);
        segment.GeneratedOutputPath = outputPath;
        if (pathChanged && !string.IsNullOrWhiteSpace(outputPath))
        {
            segment.EditStartSeconds = 0;
            segment.EditEndSeconds = 0;
        }

        segment.Status = status;
        if (!string.IsNullOrWhiteSpace(outputPath))
        {
            segment.IsSubmitted = true;
            segment.IsSelected = false;
        }

        RaiseGenerationState();
        SaveGenerationState();
    }

    /// <summary>
    /// Restores progress for the current analysis from the saved state. It must run after Segments
    /// holds the fresh plan and AnalysisDirectory is set, because matching compares counts and
    /// Index values with that plan. Saved records apply only when their job is missing or belongs
    /// to this analysis; if none apply, finished jobs are looked up in history instead.
    /// </summary>
    private void RestoreGenerationState()
    {
        var state = LongVideoGenerationStore.Load(AnalysisDirectory);
        if (!string.IsNullOrWhiteSpace(state.BackgroundImagePath))
        {
            ApplyBackground(state.BackgroundImagePath);
        }
        // Restore the edited flag before any rebuild, so the next save keeps it.
        _segmentsEdited = state.SegmentsEdited;
        // The saved segment table replaces the analysis layout only when the user edited it or
        // merged segments; otherwise the fresh plan stays.
        if (state.Segments.Count > 0 && (state.SegmentsEdited || state.Segments.Any(segment => segment.IsMerged)))
        {
            RebuildSegmentsFromState(state.Segments);
        }

        var matchedGenerations = new List<(LongVideoSegmentGeneration Saved, JobRecord? Job)>();
        // Saved records are used only when the counts match. After a rebuild they always match; a
        // fresh plan with a different number of segments leaves them unmatched.
        if (state.Segments.Count == Segments.Count)
        {
            foreach (var saved in state.Segments)
            {
                // Looks the job up by id. An id with no job yields null, which is still accepted
                // below.
                var job = JobSource?.Invoke().FirstOrDefault(item => item.Record.Id == saved.JobId)?.Record;
                if (job is null || LongVideoAnalysisStore.JobBelongsToAnalysis(job, AnalysisDirectory))
                {
                    matchedGenerations.Add((saved, job));
                }
            }
        }
        // If saved segments exist but none could be matched, the saved final output is not
        // restored either.
        var hasUnrecoverableState = state.Segments.Count > 0 && matchedGenerations.Count == 0;
        ApplyFinalOutput(hasUnrecoverableState ? null : state.FinalOutputPath);

        if (matchedGenerations.Count > 0)
        {
            foreach (var (saved, job) in matchedGenerations)
            {
                var segment = Segments.FirstOrDefault(item => item.Index == saved.Index);
                if (segment is null) continue;
                // 先恢复用户本地调整过的区间。
                if (saved.End > saved.Start + 0.01)
                {
                    // The 0.01 s tolerance skips ranges that were never set. Null is passed when
                    // no positive generate seconds were saved.
                    segment.SetRange(saved.Start, saved.End, saved.GenerateSeconds > 0 ? saved.GenerateSeconds : null);
                }
                if (saved.SuppliedImageNumbers.Count > 0 || saved.SuppliedImagePaths.Count > 0)
                {
                    segment.SetSuppliedImages(saved.SuppliedImageNumbers, saved.SuppliedImagePaths, saved.IsProductOnly);
                }
                // Look text is restored only for merged segments, whose combined name such as "A +
                // B" differs from the plan's.
                segment.IsMerged = saved.IsMerged;
                if (saved.IsMerged && !string.IsNullOrWhiteSpace(saved.Look))
                {
                    segment.Look = saved.Look;
                }
                if (!string.IsNullOrWhiteSpace(saved.PlanPrompt)) segment.PlanPrompt = saved.PlanPrompt;
                segment.IsPlanEdited = saved.PlanEdited;
                segment.AnalyzedPrompt = saved.AnalyzedPrompt;
                segment.AnalyzedSignature = saved.AnalyzedSignature;
                // 有保存值就覆盖分析生成的，没有就保留分析时算的那份。
                if (!string.IsNullOrWhiteSpace(saved.PlanInventoryJson)) segment.PlanInventoryJson = saved.PlanInventoryJson;
                segment.JobId = saved.JobId;
                // A succeeded job whose output file still exists takes priority over any saved
                // status.
                if (job is not null && job.Status == JobStatus.Succeeded && File.Exists(job.OutputVideoPath))
                {
                    segment.GeneratedOutputPath = job.OutputVideoPath;
                    segment.Status = "完成";
                    segment.IsSelected = false;
                    segment.IsSubmitted = true;
                }
                else
                {
                    // Failed or cancelled jobs show as failed, lose their saved output and can be
                    // submitted again. Otherwise a segment counts as submitted when a job id, an
                    // output path or a found job shows that submission had started. Its status
                    // comes from the job's live state, then the saved status, then the submitted
                    // text.
                    var isFailed = job?.Status is JobStatus.Failed or JobStatus.Cancelled;
                    var hasStartedSubmission = !string.IsNullOrWhiteSpace(saved.JobId) || !string.IsNullOrWhiteSpace(saved.OutputPath) || job is not null;
                    segment.GeneratedOutputPath = !isFailed && File.Exists(saved.OutputPath) ? saved.OutputPath : null;
                    segment.EditStartSeconds = saved.EditStartSeconds;
                    segment.EditEndSeconds = saved.EditEndSeconds;
                    segment.Status = isFailed
                        ? "失败"
                        : job?.Status switch
                        {
                            JobStatus.Running => "生成中",
                            JobStatus.Queued => "排队中",
                            JobStatus.Uploading => "上传中",
                            JobStatus.Analyzing => "分析中",
                            _ => string.IsNullOrWhiteSpace(saved.Status) ? "已提交" : saved.Status,
                        };
                    segment.IsSubmitted = !isFailed && hasStartedSubmission;
                    segment.IsSelected = false;
                }
            }
            RaiseGenerationState();
            return;
        }

        // Reached when no saved record matched, including when nothing was saved at all.
        RecoverGenerationFromHistory();
    }

    /// <summary>
    /// Example: a saved segment spanning 0–12 s over analysis segments 0–6 (look A) and 6–12 (look
    /// B) keeps both sub-looks and takes its type from the A segment.
    /// </summary>
    private void RebuildSegmentsFromState(IReadOnlyList<LongVideoSegmentGeneration> savedSegments)
    {
        // 按保存的分段表重建：把原始分析子段按当前时间轴重新绑定；
        // 找不到重叠的子 look 时，用保存的供给图补一个覆盖整段的子 look。
        var analysisSegments = Segments.ToList();
        var rebuilt = new List<LongVideoSegmentItem>();
        foreach (var saved in savedSegments.OrderBy(segment => segment.Index))
        {
            // Overlap uses a 0.01 s tolerance, so an analysis segment that only touches the saved
            // range at an edge is excluded.
            var overlapping = analysisSegments
                .Where(segment => segment.Start < saved.End - 0.01 && segment.End > saved.Start + 0.01)
                .ToList();
            // Sub-looks pass the same overlap test but keep their original bounds; they are not
            // clipped to the saved range.
            var savedSubLooks = overlapping
                .SelectMany(segment => segment.SubLooks)
                .Where(subLook => subLook.End > saved.Start + 0.01 && subLook.Start < saved.End - 0.01)
                .ToList();
            if (savedSubLooks.Count == 0)
            {
                savedSubLooks.Add(new LongVideoSubLook
                {
                    Look = saved.Look,
                    Start = saved.Start,
                    End = saved.End,
                    ImageNumbers = saved.SuppliedImageNumbers,
                    ImagePaths = saved.SuppliedImagePaths,
                    IsProductOnly = saved.IsProductOnly,
                });
            }

            // Type comes from the first overlapping analysis segment, else "look". Generate
            // seconds fall back to the span, with a 0.5 s floor.
            var intent = new LongVideoIntentSegment
            {
                Index = saved.Index,
                Start = saved.Start,
                End = saved.End,
                Look = saved.Look,
                Type = overlapping.FirstOrDefault()?.Type ?? "look",
                GenerateSeconds = saved.GenerateSeconds > 0 ? saved.GenerateSeconds : Math.Max(0.5, saved.End - saved.Start),
                Reason = "",
            };
            // Rows are bound to the analysis identity path, not to the identity picked now.
            var item = new LongVideoSegmentItem(
                intent,
                saved.SuppliedImageNumbers,
                saved.SuppliedImagePaths,
                saved.IsProductOnly,
                _analysisIdentityPath,
                savedSubLooks,
                saved.PlanInventoryJson)
            {
                IsMerged = saved.IsMerged,
                PlanPrompt = string.IsNullOrWhiteSpace(saved.PlanPrompt)
                    ? overlapping.FirstOrDefault()?.PlanPrompt ?? ""
                    : saved.PlanPrompt,
                IsPlanEdited = saved.PlanEdited,
                AnalyzedPrompt = saved.AnalyzedPrompt,
                AnalyzedSignature = saved.AnalyzedSignature,
            };
            // Each rebuilt row needs this subscription, so ticking or a status change refreshes
            // the price and buttons.
            item.PropertyChanged += OnSegmentChanged;
            rebuilt.Add(item);
        }
        // The collection is swapped only after all rows are built, because analysisSegments was
        // copied from it at the start.
        Segments.Clear();
        foreach (var segment in rebuilt) Segments.Add(segment);
    }

    /// <summary>
    /// Fallback when no saved state applies. For each segment, it takes the newest succeeded job of
    /// this analysis whose output file exists and whose title is the three-digit index plus the
    /// look; index 3 and look A give "长视频 003 · A". Newest is by completion time, else creation
    /// time. Segments without a match are left alone.
    /// </summary>
    private void RecoverGenerationFromHistory()
    {
        var jobs = JobSource?.Invoke();
        if (jobs is null)
        {
            return;
        }

        var changed = false;
        foreach (var segment in Segments)
        {
            var job = jobs
                .Where(item => LongVideoAnalysisStore.JobBelongsToAnalysis(item.Record, AnalysisDirectory))
                .Where(item => string.Equals(item.Record.Title, $"长视频 {segment.Index:000} · {segment.Look}", StringComparison.Ordinal))
                .Where(item => item.Record.Status == JobStatus.Succeeded && !string.IsNullOrWhiteSpace(item.Record.OutputVideoPath) && File.Exists(item.Record.OutputVideoPath))
                .OrderByDescending(item => item.Record.CompletedAt ?? item.Record.CreatedAt)
                .FirstOrDefault();
            if (job is null)
            {
                continue;
            }

            segment.JobId = job.Record.Id;
            segment.GeneratedOutputPath = job.Record.OutputVideoPath;
            segment.Status = "完成";
            segment.IsSubmitted = true;
            changed = true;
        }
        // Save only if at least one segment was recovered.
        if (changed)
        {
            RaiseGenerationState();
            SaveGenerationState();
        }
    }

    /// <summary>
    /// Editing is allowed only before any output exists: no segment submitted or holding a
    /// generated video, and no run in progress.
    /// </summary>
    public bool CanEditSegments =>
        HasPlan
        && !IsGenerating
        && Segments.All(segment => !segment.IsSubmitted && !segment.HasGeneratedVideo);

    /// <summary>
    /// Validates every range before writing any. Each range needs start ≥ −0.01, a length of at
    /// least 0.5 s and at most MaxSegmentSeconds, an end within the video, and a start no earlier
    /// than the previous end minus 0.05 s. Gaps between ranges are allowed.
    /// </summary>
    public bool SetSegmentRanges(IReadOnlyList<(double Start, double End)> ranges, out string error)
    {
        error = "";
        if (!CanEditSegments)
        {
            error = "已有提交或生成结果，不能直接改分段；请先重新分析，或在新的项目里调整。";
            return false;
        }
        if (ranges.Count != Segments.Count)
        {
            error = "分段数量不一致，请重试。";
            return false;
        }

        // The upper limit is the reference duration. When the duration is unknown, the last
        // range's end is used instead, which bounds only the earlier ranges.
        var total = ReferenceDuration.TotalSeconds > 0 ? ReferenceDuration.TotalSeconds : (ranges.Count > 0 ? ranges[^1].End : 0d);
        for (var i = 0; i < ranges.Count; i++)
        {
            var (start, end) = ranges[i];
            if (start < -0.01 || end <= start + 0.01)
            {
                error = $"第 {i + 1} 段的开始/结束时间无效。";
                return false;
            }
            if (end - start < 0.5)
            {
                error = $"第 {i + 1} 段只有 {end - start:0.##} 秒，至少需要 0.5 秒。";
                return false;
            }
            if (end - start > MaxSegmentSeconds + 0.001)
            {
                error = $"第 {i + 1} 段 {end - start:0.##} 秒，单段最长 {MaxSegmentSeconds:0.#} 秒。";
                return false;
            }
            if (total > 0 && end > total + 0.05)
            {
                error = $"第 {i + 1} 段超过了参考视频时长（{total:0.##} 秒）。";
                return false;
            }
            // Overlap tolerance is 0.05 s: after (0, 8), a start of 7.96 passes but 7.9 fails.
            if (i > 0 && start < ranges[i - 1].End - 0.05)
            {
                error = $"分段不能重叠：第 {i + 1} 段必须从上一段结束（{ranges[i - 1].End:0.##} 秒）之后开始。";
                return false;
            }
        }

        // 先全量校验，再统一写入，避免中途失败留下半更新的分段
        for (var i = 0; i < ranges.Count; i++)
        {
            var (start, end) = ranges[i];
            var segment = Segments[i];
            // Moves of 0.01 s or less keep the segment's analysis; larger moves invalidate it.
            var changed = Math.Abs(segment.Start - start) > 0.01 || Math.Abs(segment.End - end) > 0.01;
            // Generate seconds follow the new span, capped at MaxSegmentSeconds.
            segment.SetRange(start, end, Math.Min(MaxSegmentSeconds, end - start));
            if (changed)
            {
                segment.InvalidateAnalysis(true);
            }
        }
        // Mark the plan as user-edited, so a restore rebuilds from the saved table.
        _segmentsEdited = true;
        NotifyPlanChanged();
        SaveGenerationState();
        return true;
    }

    /// <summary>
    /// Folds each run of consecutive segments whose looks match, ignoring case, into the run's
    /// first segment. Example: A 0–5, A 5–10, B 10–14, A 14–18 becomes A 0–10, B, A. A gap left by
    /// a deleted segment, or a run longer than 15 s, rejects the whole merge.
    /// </summary>
    public bool MergeSameLookSegments(out string error)
    {
        error = "";
        if (!CanEditSegments)
        {
            error = "已有提交或生成结果，不能直接合并分段。";
            return false;
        }

        var merged = new List<LongVideoSegmentItem>();
        var folds = new List<(LongVideoSegmentItem Target, LongVideoSegmentItem Source)>();
        // End of the previously visited segment. A same-look segment must start within 0.05 s of
        // it to join the run.
        var runEnd = 0d;
        foreach (var segment in Segments)
        {
            // previous is the run's head, whose Start does not change until the folds are applied.
            // The span check therefore measures from the start of the run.
            var previous = merged.LastOrDefault();
            if (previous is not null && string.Equals(previous.Look, segment.Look, StringComparison.OrdinalIgnoreCase))
            {
                if (Math.Abs(segment.Start - runEnd) > 0.05)
                {
                    error = $"「{segment.Look}」中间有已删除的间隔，不能合并这两段。";
                    return false;
                }
                if (segment.End - previous.Start > MaxSegmentSeconds + 0.001)
                {
                    error = $"合并「{segment.Look}」后会超过单段 {MaxSegmentSeconds:0.#} 秒，不能合并。";
                    return false;
                }
                // Folds are only recorded here and applied after every check has passed, so a
                // failing later check leaves the items in Segments untouched.
                folds.Add((previous, segment));
            }
            else
            {
                merged.Add(segment);
            }
            runEnd = segment.End;
        }

        // No folds recorded means there was nothing to merge.
        if (merged.Count == Segments.Count)
        {
            error = "没有可合并的同 look 相邻段。";
            return false;
        }

        // Folds are applied in order, each extending the head to its source's end. A run of three
        // therefore ends at the third segment's end.
        foreach (var (target, source) in folds)
        {
            MergeInto(target, source);
        }

        // Rebuild the list from the heads only and renumber from 1.
        Segments.Clear();
        for (var i = 0; i < merged.Count; i++)
        {
            merged[i].Index = i + 1;
            Segments.Add(merged[i]);
        }
        _segmentsEdited = true;
        NotifyPlanChanged();
        SaveGenerationState();
        return true;
    }

    /// <summary>
    /// boundaryIndex k is the cut between list positions k−1 and k, so valid values run from 1 to
    /// Count−1. Example: k = 1 at 6.0 turns (0,5),(5,12) into (0,6),(6,12). SetSegmentRanges then
    /// validates and applies the result.
    /// </summary>
    public bool MoveSegmentBoundary(int boundaryIndex, double seconds, out string error)
    {
        error = "";
        if (!CanEditSegments)
        {
            error = "已有提交或生成结果，不能直接改分段。";
            return false;
        }
        if (boundaryIndex < 1 || boundaryIndex >= Segments.Count)
        {
            error = "分段边界无效。";
            return false;
        }

        var ranges = Segments.Select(segment => (segment.Start, segment.End)).ToList();
        ranges[boundaryIndex - 1] = (ranges[boundaryIndex - 1].Start, seconds);
        ranges[boundaryIndex] = (seconds, ranges[boundaryIndex].End);
        return SetSegmentRanges(ranges, out error);
    }

    /// <summary>
    /// Merges list positions index and index+1. index is 0-based here, unlike the Index values that
    /// are renumbered afterwards.
    /// </summary>
    public bool MergeAdjacentSegments(int index, out string error)
    {
        error = "";
        if (!CanEditSegments)
        {
            error = "已有提交或生成结果，不能直接合并分段。";
            return false;
        }
        if (index < 0 || index + 1 >= Segments.Count)
        {
            error = "没有可合并的下一段。";
            return false;
        }

        var first = Segments[index];
        var second = Segments[index + 1];
        // A gap of more than 0.05 s means a deleted segment sat between the two.
        if (Math.Abs(second.Start - first.End) > 0.05)
        {
            error = "两段之间有已删除的间隔，不能合并。";
            return false;
        }
        // Example: 0–7 and 7–16 would make a 16 s segment, which is over the 15 s limit.
        if (second.End - first.Start > MaxSegmentSeconds + 0.001)
        {
            error = $"合并后会变成 {second.End - first.Start:0.##} 秒，超过单段 {MaxSegmentSeconds:0.#} 秒，不能合并。";
            return false;
        }

        // The second segment's data goes into the first before the second is removed.
        MergeInto(first, second);
        Segments.RemoveAt(index + 1);
        for (var i = 0; i < Segments.Count; i++)
        {
            Segments[i].Index = i + 1;
        }
        _segmentsEdited = true;
        NotifyPlanChanged();
        SaveGenerationState();
        return true;
    }

    /// <summary>
    /// Removes a segment and leaves its time as a gap; later merges across that gap are refused. At
    /// least one segment must remain.
    /// </summary>
    public bool DeleteSegment(int index, out string error)
    {
        error = "";
        if (!CanEditSegments)
        {
            error = "已有提交或生成结果，不能删除分段。";
            return false;
        }
        if (index < 0 || index >= Segments.Count)
        {
            error = "分段不存在。";
            return false;
        }
        if (Segments.Count <= 1)
        {
            error = "至少要保留一段，不能删掉最后一段。";
            return false;
        }

        Segments.RemoveAt(index);
        // Renumbering keeps Index equal to list position + 1. The status, submit and output
        // methods look segments up by that value.
        for (var i = 0; i < Segments.Count; i++)
        {
            Segments[i].Index = i + 1;
        }
        _segmentsEdited = true;
        NotifyPlanChanged();
        SaveGenerationState();
        return true;
    }

    /// <summary>
    /// Cuts a segment of at least 1 s in two. A cut closer than 0.5 s to either end, or NaN, moves
    /// to the midpoint: 10–14 cut at 10.2 splits at 12.
    /// </summary>
    public bool SplitSegment(int index, double cutSeconds, out string error)
    {
        error = "";
        if (!CanEditSegments)
        {
            error = "已有提交或生成结果，不能拆分分段。";
            return false;
        }
        if (index < 0 || index >= Segments.Count)
        {
            error = "分段不存在。";
            return false;
        }

        var segment = Segments[index];
        var start = segment.Start;
        var end = segment.End;
        if (end - start < 1d)
        {
            error = $"这一段只有 {end - start:0.##} 秒，至少要 1 秒才能拆成两段。";
            return false;
        }

        var cut = cutSeconds;
        if (double.IsNaN(cut) || cut < start + 0.5 || cut > end - 0.5)
        {
            cut = (start + end) / 2d;
        }

        // The second half copies the look, type and reason, with generate seconds capped at
        // MaxSegmentSeconds. Its temporary Index is replaced by the renumbering below.
        var intent = new LongVideoIntentSegment
        {
            Index = index + 2,
            Start = cut,
            End = end,
            Look = segment.Look,
            Type = segment.Type,
            GenerateSeconds = Math.Min(MaxSegmentSeconds, end - cut),
            Reason = segment.Reason,
        };
        // Takes the first half's supply images, identity path and sub-looks, but starts with an
        // empty inventory.
        var second = new LongVideoSegmentItem(
            intent,
            segment.SuppliedImageNumbers,
            segment.SuppliedImagePaths,
            segment.IsProductOnly,
            segment.IdentityImagePath,
            segment.SubLooks,
            "")
        {
            IsMerged = segment.IsMerged,
        };
        segment.SetRange(start, cut, Math.Min(MaxSegmentSeconds, cut - start));
        // The second half reuses the first half's prompt text, flagged as edited. Only the first
        // half has its analysis invalidated.
        second.PlanPrompt = segment.PlanPrompt;
        second.IsPlanEdited = true;
        segment.InvalidateAnalysis(true);
        // Without this subscription, ticking the new half would not refresh the price or the
        // buttons.
        second.PropertyChanged += OnSegmentChanged;
        Segments.Insert(index + 1, second);
        for (var i = 0; i < Segments.Count; i++)
        {
            Segments[i].Index = i + 1;
        }
        _segmentsEdited = true;
        NotifyPlanChanged();
        SaveGenerationState();
        return true;
    }

    /// <summary>
    /// Folds second into first. First keeps its start and takes second's end, and the looks, supply
    /// images and sub-looks are combined. Product-only holds only if both halves were product-only.
    /// </summary>
    private static void MergeInto(LongVideoSegmentItem first, LongVideoSegmentItem second)
    {
        // Looks are joined with " + " and duplicates dropped ignoring case, keeping the first
        // spelling: "A + B" and "b" give "A + B".
        var looks = (first.Look + " + " + second.Look)
            .Split(" + ", StringSplitOptions.RemoveEmptyEntries)
            .Select(value => value.Trim())
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (looks.Length > 0)
        {
            first.Look = string.Join(" + ", looks);
        }

        var imageNumbers = first.SuppliedImageNumbers.Concat(second.SuppliedImageNumbers).Distinct().ToArray();
        var imagePaths = first.SuppliedImagePaths.Concat(second.SuppliedImagePaths).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        first.SetSuppliedImages(imageNumbers, imagePaths, first.IsProductOnly && second.IsProductOnly);
        // Sub-looks are de-duplicated by look and exact bounds, keeping the first of each group.
        first.SetSubLooks(first.SubLooks
            .Concat(second.SubLooks)
            .GroupBy(item => (item.Look, item.Start, item.End))
            .Select(group => group.First())
            .ToList());
        // The new span, capped at MaxSegmentSeconds, becomes the generate seconds. Callers check
        // the span limit before calling.
        first.SetRange(first.Start, second.End, Math.Min(MaxSegmentSeconds, second.End - first.Start));
        first.IsMerged = true;
        first.InvalidateAnalysis(true);
        // The result is a look segment if either side was one.
        if (first.Type != "look" && second.Type == "look")
        {
            first.Type = "look";
        }
    }

    /// <summary>
    /// Raises the plan-derived properties that a structural edit changes.
    /// </summary>
    private void NotifyPlanChanged()
    {
        OnPropertyChanged(nameof(SegmentCountLabel));
        OnPropertyChanged(nameof(PlanSummary));
        OnPropertyChanged(nameof(TotalLookCount));
        OnPropertyChanged(nameof(SuppliedLookCount));
        OnPropertyChanged(nameof(HasMissingLook));
        OnPropertyChanged(nameof(LookWarningText));
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(EstimatedGenerationCent));
        OnPropertyChanged(nameof(GenerateButtonText));
    }

    /// <summary>
    /// Snapshots the plan and each segment's progress for LongVideoGenerationStore. Null paths are
    /// stored as empty strings.
    /// </summary>
    private LongVideoGenerationState BuildGenerationState()
    {
        var state = new LongVideoGenerationState
        {
            SegmentsEdited = _segmentsEdited,
            FinalOutputPath = _finalOutputPath ?? "",
            BackgroundImagePath = _backgroundImagePath ?? "",
        };
        foreach (var segment in Segments)
        {
            state.Segments.Add(new LongVideoSegmentGeneration
            {
                Index = segment.Index,
                Look = segment.Look,
                JobId = segment.JobId,
                OutputPath = segment.GeneratedOutputPath ?? "",
                Status = segment.Status,
                Start = segment.Start,
                End = segment.End,
                GenerateSeconds = segment.GenerateSeconds,
                SuppliedImageNumbers = segment.SuppliedImageNumbers.ToList(),
                SuppliedImagePaths = segment.SuppliedImagePaths.ToList(),
                IsProductOnly = segment.IsProductOnly,
                IsMerged = segment.IsMerged,
                EditStartSeconds = segment.EditStartSeconds,
                EditEndSeconds = segment.EditEndSeconds,
                PlanPrompt = segment.PlanPrompt,
                PlanEdited = segment.IsPlanEdited,
                AnalyzedPrompt = segment.AnalyzedPrompt,
                AnalyzedSignature = segment.AnalyzedSignature,
                PlanInventoryJson = segment.PlanInventoryJson,
            });
        }
        return state;
    }

    public string? FinalOutputPath => _finalOutputPath;

    public bool HasFinalOutput => !string.IsNullOrWhiteSpace(_finalOutputPath) && File.Exists(_finalOutputPath);

    public bool CanPlayFinalOutput => HasFinalOutput;

    public string FinalOutputLabel => HasFinalOutput ? Path.GetFileName(_finalOutputPath!) : "";

    private void ApplyFinalOutput(string? path)
    {
        // A blank path, or a file that does not exist, is stored as null.
        _finalOutputPath = string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? null : path;
        OnPropertyChanged(nameof(FinalOutputPath));
        OnPropertyChanged(nameof(HasFinalOutput));
        OnPropertyChanged(nameof(CanPlayFinalOutput));
        OnPropertyChanged(nameof(FinalOutputLabel));
    }

    public void SetFinalOutput(string path)
    {
        ApplyFinalOutput(path);
        SaveGenerationState();
    }

    /// <summary>
    /// Without an analysis directory there is no place to save, so nothing is written.
    /// </summary>
    public void SaveGenerationState()
    {
        if (string.IsNullOrWhiteSpace(AnalysisDirectory)) return;
        LongVideoGenerationStore.Save(AnalysisDirectory, BuildGenerationState());
    }

    /// <summary>
    /// Row changes that affect billing or button state re-raise CanGenerate, the estimate and the
    /// button text. Other row properties are ignored here.
    /// </summary>
    private void OnSegmentChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(LongVideoSegmentItem.IsSelected)
            or nameof(LongVideoSegmentItem.IsSubmitted)
            or nameof(LongVideoSegmentItem.Status))
        {
            RaiseGenerationState();
        }
    }

    private void RaiseGenerationState()
    {
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(EstimatedGenerationCent));
        OnPropertyChanged(nameof(GenerateButtonText));
    }

    public string AnalysisBadgeText
    {
        // While analyzing, the badge shows the in-progress text whatever value is stored.
        get => IsAnalyzing ? "分析中" : _analysisBadgeText;
        private set
        {
            if (_analysisBadgeText == value) return;
            _analysisBadgeText = value;
            OnPropertyChanged();
        }
    }

    public string AnalysisSummary
    {
        get => _analysisSummary;
        private set
        {
            if (_analysisSummary == value) return;
            _analysisSummary = value;
            OnPropertyChanged();
        }
    }

    public string? ReferenceVideoPath
    {
        get => _referenceVideoPath;
        private set
        {
            // The comparison ignores case, so a change in letter case alone raises nothing.
            if (string.Equals(_referenceVideoPath, value, StringComparison.OrdinalIgnoreCase)) return;
            _referenceVideoPath = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ReferenceVideoLabel));
            OnPropertyChanged(nameof(HasReferenceVideo));
        }
    }

    public string ReferenceVideoLabel => !string.IsNullOrWhiteSpace(_referenceVideoPath)
        ? Path.GetFileName(_referenceVideoPath)
        : "未选择参考视频";
    public bool HasReferenceVideo => !string.IsNullOrWhiteSpace(_referenceVideoPath);
    public TimeSpan ReferenceDuration => _referenceDuration;
    /// <summary>
    /// Shows --:-- until SetReferenceDuration supplies a positive duration.
    /// </summary>
    public string ReferenceVideoDurationLabel => _referenceDuration > TimeSpan.Zero ? FormatDuration(_referenceDuration) : "--:--";
    /// <summary>
    /// Resolution is appended only when both width and height are known.
    /// </summary>
    public string ReferenceVideoMetaLabel => _referenceDuration > TimeSpan.Zero
        ? FormatDuration(_referenceDuration) + (_referenceWidth > 0 && _referenceHeight > 0 ? $" · {_referenceWidth}×{_referenceHeight}" : string.Empty)
        : "选择后显示时长与分辨率";

    public string? IdentityImagePath
    {
        get => _identityImagePath;
        private set
        {
            if (string.Equals(_identityImagePath, value, StringComparison.OrdinalIgnoreCase)) return;
            _identityImagePath = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasIdentity));
        }
    }

    public string IdentityLabel
    {
        get => _identityLabel;
        private set
        {
            if (string.Equals(_identityLabel, value, StringComparison.Ordinal)) return;
            _identityLabel = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IdentitySummary));
        }
    }

    public bool HasIdentity => !string.IsNullOrWhiteSpace(_identityImagePath);
    public string IdentitySummary => HasIdentity ? IdentityLabel : "未指定 · 由分析识别";
    public string IdentityActionLabel => HasIdentity ? "更换" : "选择";

    public string? BackgroundImagePath => _backgroundImagePath;
    public bool HasBackground => !string.IsNullOrWhiteSpace(_backgroundImagePath);
    public string BackgroundSummary => HasBackground
        ? "自定义背景：" + Path.GetFileName(_backgroundImagePath!)
        : "不换背景 · 保留参考视频场景";
    public string BackgroundActionLabel => HasBackground ? "更换" : "选择";

    /// <summary>
    /// 设置自定义背景图；路径不存在时视为不换背景。
    /// </summary>
    public void SetBackground(string? path)
    {
        ApplyBackground(path);
        SaveGenerationState();
    }

    public void ClearBackground()
    {
        SetBackground(null);
    }

    private void ApplyBackground(string? path)
    {
        // A file that does not exist counts as no background. Nothing is raised when the
        // normalized value is unchanged.
        var normalized = string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? null : path;
        if (string.Equals(_backgroundImagePath, normalized, StringComparison.OrdinalIgnoreCase)) return;
        _backgroundImagePath = normalized;
        OnPropertyChanged(nameof(BackgroundImagePath));
        OnPropertyChanged(nameof(HasBackground));
        OnPropertyChanged(nameof(BackgroundSummary));
        OnPropertyChanged(nameof(BackgroundActionLabel));
    }

    public string AccessoriesLabel
    {
        get => _accessoriesLabel;
        private set
        {
            if (string.Equals(_accessoriesLabel, value, StringComparison.Ordinal)) return;
            _accessoriesLabel = value;
            OnPropertyChanged();
        }
    }

    public void AddImages(IEnumerable<string> paths)
    {
        var existing = Images.Select(image => image.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var addedCount = 0;
        foreach (var path in paths.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            if (!existing.Add(path)) continue;
            Images.Add(new LongVideoImageTile(path));
            addedCount++;
        }
        if (addedCount == 0) return;
        if (SelectedImage is null) SelectedImage = Images[0];
        OnPropertyChanged(nameof(HasImages));
        OnPropertyChanged(nameof(ImageCountLabel));
        OnPropertyChanged(nameof(CanAnalyze));
    }

    public void RemoveImage(LongVideoImageTile tile)
    {
        if (!Images.Remove(tile)) return;
        // Removing the selected tile selects the first remaining one, or none. Later tiles each
        // move down one image number.
        if (ReferenceEquals(SelectedImage, tile)) SelectedImage = Images.FirstOrDefault();
        OnPropertyChanged(nameof(HasImages));
        OnPropertyChanged(nameof(ImageCountLabel));
        OnPropertyChanged(nameof(CanAnalyze));
    }

    public void SetReferenceVideo(string path)
    {
        ReferenceVideoPath = path;
        // A new video clears duration and resolution; SetReferenceDuration has to be called again
        // to show them.
        SetReferenceDuration(TimeSpan.Zero, 0, 0);
        OnPropertyChanged(nameof(CanAnalyze));
    }

    public void ClearReferenceVideo()
    {
        ReferenceVideoPath = null;
        SetReferenceDuration(TimeSpan.Zero, 0, 0);
        OnPropertyChanged(nameof(CanAnalyze));
    }

    /// <summary>
    /// Maps a 1-based plan image number to a pool path. With the identity included as image 1,
    /// number 3 maps to Images[1]; without it, number 3 maps to Images[2]. Numbers of zero or less,
    /// or outside the pool, give null.
    /// </summary>
    private string? IdentityPathForNumber(int imageNumber, bool identityIncluded)
    {
        if (imageNumber <= 0) return null;
        // 参考图 1 是可选的出镜人物；其后的编号对应当前素材池索引。
        var offset = identityIncluded ? 1 : 0;
        var libraryIndex = imageNumber - 1 - offset;
        return libraryIndex >= 0 && libraryIndex < Images.Count ? Images[libraryIndex].Path : null;
    }

    /// <summary>
    /// Clears the pool, identity, plan, analysis identity and directory before a saved analysis is
    /// loaded. The reference video and the generation flags are kept.
    /// </summary>
    public void ResetForLoadedAnalysis()
    {
        ApplyFinalOutput(null);
        ApplyBackground(null);
        Images.Clear();
        // The field is written directly, bypassing the setter, so the selection notifications are
        // raised by hand below.
        if (_selectedImage is not null) _selectedImage.IsSelected = false;
        _selectedImage = null;
        OnPropertyChanged(nameof(SelectedImage));
        OnPropertyChanged(nameof(SelectedImagePath));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectedImageRole));
        SetIdentity(null, string.Empty);
        Segments.Clear();
        IsAnalyzing = false;
        AnalysisBadgeText = "未分析";
        AnalysisSummary = "等待素材";
        _analysisIdentityNumber = 0;
        _analysisIdentityIncluded = false;
        _analysisIdentityPath = null;
        AnalysisDirectory = null;
        OnPropertyChanged(nameof(HasImages));
        OnPropertyChanged(nameof(ImageCountLabel));
        OnPropertyChanged(nameof(HasPlan));
        OnPropertyChanged(nameof(SegmentCountLabel));
        OnPropertyChanged(nameof(PlanSummary));
        OnPropertyChanged(nameof(TotalLookCount));
        OnPropertyChanged(nameof(SuppliedLookCount));
        OnPropertyChanged(nameof(HasMissingLook));
        OnPropertyChanged(nameof(LookWarningText));
        OnPropertyChanged(nameof(PromptStatusLabel));
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(GenerateButtonText));
        OnPropertyChanged(nameof(GenerationStatus));
        RaiseAnalysisIdentity();
        OnPropertyChanged(nameof(CanAnalyze));
    }

    /// <summary>
    /// Full reset for a new project. It also clears the reference video, the generation flags and
    /// the edited flag.
    /// </summary>
    public void ResetForNewProject()
    {
        ApplyFinalOutput(null);
        ApplyBackground(null);
        Images.Clear();
        if (_selectedImage is not null) _selectedImage.IsSelected = false;
        _selectedImage = null;
        SetIdentity(null, string.Empty);
        Segments.Clear();
        ClearReferenceVideo();
        IsAnalyzing = false;
        IsGenerating = false;
        GenerationStatus = "";
        AnalysisBadgeText = "未分析";
        AnalysisSummary = "等待素材";
        _analysisIdentityNumber = 0;
        _analysisIdentityIncluded = false;
        _analysisIdentityPath = null;
        AnalysisDirectory = null;
        _segmentsEdited = false;
        OnPropertyChanged(nameof(SelectedImage));
        OnPropertyChanged(nameof(SelectedImagePath));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectedImageRole));
        OnPropertyChanged(nameof(HasImages));
        OnPropertyChanged(nameof(ImageCountLabel));
        OnPropertyChanged(nameof(HasPlan));
        OnPropertyChanged(nameof(SegmentCountLabel));
        OnPropertyChanged(nameof(PlanSummary));
        OnPropertyChanged(nameof(TotalLookCount));
        OnPropertyChanged(nameof(SuppliedLookCount));
        OnPropertyChanged(nameof(HasMissingLook));
        OnPropertyChanged(nameof(LookWarningText));
        OnPropertyChanged(nameof(PromptStatusLabel));
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(GenerateButtonText));
        OnPropertyChanged(nameof(GenerationStatus));
        RaiseAnalysisIdentity();
        OnPropertyChanged(nameof(CanAnalyze));
    }

    /// <summary>
    /// Keeps the pool and the chosen identity. Drops the plan, outputs, background and analysis
    /// results tied to the old video.
    /// </summary>
    public void ResetForReferenceVideoChange()
    {
        Segments.Clear();
        ApplyFinalOutput(null);
        ApplyBackground(null);
        IsAnalyzing = false;
        IsGenerating = false;
        GenerationStatus = "";
        AnalysisBadgeText = "未分析";
        AnalysisSummary = "等待素材";
        _analysisIdentityNumber = 0;
        _analysisIdentityIncluded = false;
        _analysisIdentityPath = null;
        AnalysisDirectory = null;
        OnPropertyChanged(nameof(HasPlan));
        OnPropertyChanged(nameof(SegmentCountLabel));
        OnPropertyChanged(nameof(PlanSummary));
        OnPropertyChanged(nameof(TotalLookCount));
        OnPropertyChanged(nameof(SuppliedLookCount));
        OnPropertyChanged(nameof(HasMissingLook));
        OnPropertyChanged(nameof(LookWarningText));
        OnPropertyChanged(nameof(PromptStatusLabel));
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(GenerateButtonText));
        OnPropertyChanged(nameof(GenerationStatus));
        RaiseAnalysisIdentity();
        OnPropertyChanged(nameof(CanAnalyze));
    }

    /// <summary>
    /// Builds a JSON array with one replace entry per supply image. The role is the plan's position
    /// for that number, else full_body when the number is in the third list; otherwise the number
    /// is skipped. Example: positions {2: top}, numbers [2, 3] and third list [3] give top for 2
    /// and full_body for 3.
    /// </summary>
    private static string BuildPlanInventory(LongVideoIntentPlan plan, IReadOnlyList<int> suppliedNumbers, IReadOnlyList<int> completeLooks)
    {
        // 把分析阶段已经确定的供给图位置落盘；没有位置的编号不进清单。
        var entries = new List<object>();
        foreach (var number in suppliedNumbers)
        {
            string? imageRole;
            var role = plan.ImagePositions.TryGetValue(number, out imageRole) && !string.IsNullOrWhiteSpace(imageRole)
                ? imageRole.Trim()
                : completeLooks.Contains(number) ? "full_body" : "";
            if (role.Length == 0) continue;
            entries.Add(new
            {
                role,
                action = "replace",
                images = new[] { number },
            });
        }
        // No entries give an empty string rather than an empty JSON array.
        return entries.Count == 0 ? "" : JsonSerializer.Serialize(entries);
    }

    /// <summary>
    /// Zero values make the duration and resolution labels fall back to their placeholders.
    /// </summary>
    public void SetReferenceDuration(TimeSpan duration, uint width, uint height)
    {
        _referenceDuration = duration;
        _referenceWidth = width;
        _referenceHeight = height;
        OnPropertyChanged(nameof(ReferenceDuration));
        OnPropertyChanged(nameof(ReferenceVideoDurationLabel));
        OnPropertyChanged(nameof(ReferenceVideoMetaLabel));
    }

    /// <summary>
    /// A blank path resets the label to the unspecified text, whatever label is passed. The
    /// identity warnings are then re-evaluated.
    /// </summary>
    public void SetIdentity(string? path, string label)
    {
        IdentityImagePath = path;
        IdentityLabel = string.IsNullOrWhiteSpace(path) ? "未指定（由分析从素材池识别）" : label;
        OnPropertyChanged(nameof(HasIdentity));
        OnPropertyChanged(nameof(IdentitySummary));
        OnPropertyChanged(nameof(IdentityActionLabel));
        RaiseAnalysisIdentity();
    }

    public void ClearIdentity() => SetIdentity(null, string.Empty);

    /// <summary>
    /// Flags analysis as running. ApplyPlan, FailAnalysis and the reset methods clear the flag.
    /// </summary>
    public void BeginAnalysis()
    {
        IsAnalyzing = true;
        AnalysisBadgeText = "分析中";
        AnalysisSummary = "正在读取参考片结构…";
    }

    public void SetAnalysisStatus(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            AnalysisSummary = text;
        }
    }

    public void FailAnalysis(string message)
    {
        IsAnalyzing = false;
        AnalysisBadgeText = "分析失败";
        AnalysisSummary = string.IsNullOrWhiteSpace(message) ? "分析失败，请重试。" : message;
        OnPropertyChanged(nameof(CanAnalyze));
    }

    /// <summary>
    /// Folder of the current analysis. It locates the saved generation state and decides which jobs
    /// belong to this analysis; when it is null, saving is skipped.
    /// </summary>
    public string? AnalysisDirectory { get; private set; }

    /// <summary>
    /// Order matters here. The analysis identity is resolved against Images before segments are
    /// built. Segments are built before RestoreGenerationState overlays saved progress, and the
    /// combined state is saved last. Images must already hold the pool that was used at analysis
    /// time.
    /// </summary>
    public void ApplyPlan(
        LongVideoIntentPlan plan,
        bool identityIncludedAtAnalysis = false,
        string? analysisIdentityPath = null,
        string? analysisDirectory = null)
    {
        IsAnalyzing = false;
        AnalysisDirectory = analysisDirectory;
        _segmentsEdited = false;
        ApplyFinalOutput(null);
        _analysisIdentityNumber = plan.IdentityImageNumber;
        _analysisIdentityIncluded = identityIncludedAtAnalysis;
        // An included identity keeps the path passed in; otherwise the path is taken from the pool
        // by plan number.
        _analysisIdentityPath = identityIncludedAtAnalysis
            ? analysisIdentityPath
            : IdentityPathForNumber(plan.IdentityImageNumber, identityIncludedAtAnalysis);
        // If no identity was picked and the analysis chose one from the pool, adopt it as the
        // current identity, so the two match and no identity warning shows.
        if (!identityIncludedAtAnalysis
            && string.IsNullOrWhiteSpace(IdentityImagePath)
            && !string.IsNullOrWhiteSpace(_analysisIdentityPath))
        {
            SetIdentity(_analysisIdentityPath, $"分析自动选择（@Image{plan.IdentityImageNumber}）");
        }
        Segments.Clear();
        foreach (var segment in plan.Segments)
        {
            // Both image maps are keyed by look name. A look missing from either map gets an empty
            // list.
            var suppliedNumbers = plan.LookImages.TryGetValue(segment.Look, out var images)
                ? (IReadOnlyList<int>)images
                : Array.Empty<int>();
            var completeLooks = plan.LookProductImages.TryGetValue(segment.Look, out var productImages)
                ? (IReadOnlyList<int>)productImages
                : Array.Empty<int>();
            // Union of both lists. Numbers outside the pool are dropped from the paths but stay in
            // allNumbers.
            var allNumbers = suppliedNumbers.Concat(completeLooks).Distinct().ToList();
            var suppliedPaths = allNumbers
                .Select(number => IdentityPathForNumber(number, identityIncludedAtAnalysis))
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => path!)
                .ToList();
            // Product-only when the look has entries only in LookProductImages.
            var isProductOnly = suppliedNumbers.Count == 0 && completeLooks.Count > 0;
            // The look's LookImages list is passed as the third argument, so those numbers default
            // to full_body.
            var inventory = BuildPlanInventory(plan, allNumbers, suppliedNumbers);
            // Each fresh segment starts with one sub-look covering its own range.
            var subLook = new LongVideoSubLook
            {
                Look = segment.Look,
                Start = segment.Start,
                End = segment.End,
                ImageNumbers = allNumbers,
                ImagePaths = suppliedPaths,
                IsProductOnly = isProductOnly,
            };
            var item = new LongVideoSegmentItem(
                segment,
                allNumbers,
                suppliedPaths,
                isProductOnly,
                _analysisIdentityPath,
                new[] { subLook },
                inventory);
            item.PropertyChanged += OnSegmentChanged;
            Segments.Add(item);
        }
        RestoreGenerationState();
        // Uses the same offset as IdentityPathForNumber: with the identity included, pool image i
        // (0-based) has number i + 2.
        var includedOffset = identityIncludedAtAnalysis ? 1 : 0;
        for (var i = 0; i < Images.Count; i++)
        {
            var imageNumber = i + 1 + includedOffset;
            Images[i].Role = plan.ImageRoles.TryGetValue(imageNumber, out var role) ? LongVideoSegmentItem.RoleLabel(role) : "待分析";
        }
        IsGenerating = false;
        GenerationStatus = "";
        AnalysisBadgeText = "已分析";
        AnalysisSummary = plan.Summary;
        OnPropertyChanged(nameof(SelectedImageRole));
        OnPropertyChanged(nameof(HasPlan));
        OnPropertyChanged(nameof(SegmentCountLabel));
        OnPropertyChanged(nameof(PlanSummary));
        OnPropertyChanged(nameof(TotalLookCount));
        OnPropertyChanged(nameof(SuppliedLookCount));
        OnPropertyChanged(nameof(HasMissingLook));
        OnPropertyChanged(nameof(LookWarningText));
        OnPropertyChanged(nameof(PromptStatusLabel));
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(GenerateButtonText));
        OnPropertyChanged(nameof(GenerationStatus));
        RaiseAnalysisIdentity();
        OnPropertyChanged(nameof(CanAnalyze));
        // Saved after the restore, so the file holds the new plan together with the recovered
        // progress.
        SaveGenerationState();
    }

    public void SetAccessoriesSummary(string label) => AccessoriesLabel = label;

    public event PropertyChangedEventHandler? PropertyChanged;
    private string _analysisBadgeText = "未分析";
    private string _analysisSummary = "等待素材";

    /// <summary>
    /// Minutes are total minutes, so 75 min 5 s prints as 75:05.
    /// </summary>
    private static string FormatDuration(TimeSpan value)
    {
        return $"{(int)value.TotalMinutes:00}:{value.Seconds:00}";
    }

    /// <summary>
    /// CallerMemberName supplies the property name when this is called from a setter without an
    /// argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
