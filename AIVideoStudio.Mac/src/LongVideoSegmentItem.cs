/*
 * A bindable view model for one segment of a long-video plan. Every setter returns early on an
 * unchanged value, using ordinal text, a small tolerance for doubles and case-insensitive paths.
 * On a change it raises the property plus each derived label or flag that reads it, so the UI
 * refreshes those too. The constructor takes values from a LongVideoIntentSegment, removes
 * duplicate supplied images and adds one sub-look spanning the whole range when none are given.
 * IsSubmitted and Status together drive CanSelect, CanRetry and CanRegenerate. Plan edits go
 * through InvalidateAnalysis, which clears the analysis and feeds the edited-plan hint.
 */
using System.ComponentModel;
using System.IO;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>
/// One immutable time slice of a segment, with its own look name and reference images.
/// </summary>
public sealed class LongVideoSubLook
{
    public double Start { get; init; }
    public double End { get; init; }
    public bool IsProductOnly { get; init; }
    public string Look { get; init; } = "";
    public IReadOnlyList<int> ImageNumbers { get; init; } = Array.Empty<int>();
    public IReadOnlyList<string> ImagePaths { get; init; } = Array.Empty<string>();
}

public sealed class LongVideoSegmentItem : INotifyPropertyChanged
{
    private bool _isSelected = true;
    private bool _isSubmitted;
    private bool _planEdited;
    private string _status = "待生成";
    private int _index;
    private string _look;
    private string _type;
    private double _start;
    private double _end;
    private double _generateSeconds;
    private List<int> _suppliedImageNumbers;
    private List<string> _suppliedImagePaths;
    private List<LongVideoSubLook> _subLooks;
    private bool _isProductOnly;
    private bool _isMerged;
    private string? _generatedOutputPath;
    private double _editStartSeconds;
    private double _editEndSeconds;
    private string _planPrompt = "";
    private string _analyzedPrompt = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public LongVideoSegmentItem(
        LongVideoIntentSegment segment,
        IReadOnlyList<int>? suppliedImageNumbers = null,
        IReadOnlyList<string>? suppliedImagePaths = null,
        bool productOnly = false,
        string? identityImagePath = null,
        IReadOnlyList<LongVideoSubLook>? subLooks = null,
        string planInventoryJson = "")
    {
        _index = segment.Index;
        // A blank look or type falls back to "look"; TypeLabel also shows unknown types as "look".
        _look = string.IsNullOrWhiteSpace(segment.Look) ? "look" : segment.Look;
        _type = string.IsNullOrWhiteSpace(segment.Type) ? "look" : segment.Type;
        _start = segment.Start;
        _end = segment.End;
        _generateSeconds = segment.GenerateSeconds;
        // Duplicates are removed and first-seen order is kept; paths are compared without regard
        // to case.
        _suppliedImageNumbers = (suppliedImageNumbers ?? Array.Empty<int>()).Distinct().ToList();
        _suppliedImagePaths = (suppliedImagePaths ?? Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _isProductOnly = productOnly;
        _subLooks = subLooks?.ToList() ?? new List<LongVideoSubLook>();
        if (_subLooks.Count == 0)
        {
            // This default sub-look holds the same list objects as the supplied-image fields.
            // SetSuppliedImages later assigns new lists and leaves sub-looks alone, so this
            // sub-look keeps the construction-time images unless SetSubLooks replaces it.
            _subLooks.Add(new LongVideoSubLook
            {
                Look = _look,
                Start = _start,
                End = _end,
                ImageNumbers = _suppliedImageNumbers,
                ImagePaths = _suppliedImagePaths,
                IsProductOnly = _isProductOnly
            });
        }
        IdentityImagePath = identityImagePath;
        Reason = segment.Reason;
        PlanPrompt = segment.GenerationPrompt;
        PlanInventoryJson = planInventoryJson;
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            Notify(nameof(IsSelected));
        }
    }

    public bool IsSubmitted
    {
        get => _isSubmitted;
        set
        {
            if (_isSubmitted == value) return;
            _isSubmitted = value;
            Notify(nameof(IsSubmitted), nameof(CanSelect), nameof(CanRetry), nameof(CanRegenerate));
        }
    }

    public bool CanSelect => !IsSubmitted;
    /// <summary>
    /// Retry is offered only before submission and only for the failed or cancelled status strings;
    /// CanRegenerate needs a submitted segment whose status is the completed string.
    /// </summary>
    public bool CanRetry => !IsSubmitted && Status is "失败" or "已取消";
    public bool CanRegenerate => IsSubmitted && Status == "完成";

    public string Status
    {
        get => _status;
        set
        {
            if (string.Equals(_status, value, StringComparison.Ordinal)) return;
            _status = value;
            // CanRetry and CanRegenerate also depend on Status, so they are raised here as well as
            // from IsSubmitted.
            Notify(nameof(Status), nameof(CanRetry), nameof(CanRegenerate));
        }
    }

    public string PlanInventoryJson { get; set; } = "";
    public string AnalyzedSignature { get; set; } = "";

    public string PlanPrompt
    {
        get => _planPrompt;
        set
        {
            var text = value ?? "";
            if (string.Equals(_planPrompt, text, StringComparison.Ordinal)) return;
            _planPrompt = text;
            Notify(nameof(PlanPrompt), nameof(PlanEditedHint), nameof(HasPlanEditedHint));
        }
    }

    public bool IsPlanEdited
    {
        get => _planEdited;
        set
        {
            if (_planEdited == value) return;
            _planEdited = value;
            Notify(nameof(IsPlanEdited), nameof(PlanEditedHint), nameof(HasPlanEditedHint));
        }
    }

    public string AnalyzedPrompt
    {
        get => _analyzedPrompt;
        set
        {
            var text = value ?? "";
            if (string.Equals(_analyzedPrompt, text, StringComparison.Ordinal)) return;
            _analyzedPrompt = text;
            Notify(nameof(AnalyzedPrompt), nameof(PlanEditedHint), nameof(HasPlanEditedHint));
        }
    }

    /// <summary>
    /// Shows the hint only when the plan was edited and no analyzed prompt exists yet. Once
    /// re-analysis fills AnalyzedPrompt the hint disappears, while IsPlanEdited stays true.
    /// </summary>
    public string PlanEditedHint => !IsPlanEdited || !string.IsNullOrWhiteSpace(AnalyzedPrompt)
        ? ""
        : "分段已修改 · 提交时重新分析本段（平台承担，不额外扣费）";

    public bool HasPlanEditedHint => PlanEditedHint.Length > 0;

    /// <summary>
    /// With edited false, the analysis is still cleared but the edited flag is not set; a flag that
    /// is already true is never reset here.
    /// </summary>
    public void InvalidateAnalysis(bool edited)
    {
        if (edited) IsPlanEdited = true;
        AnalyzedPrompt = "";
        AnalyzedSignature = "";
    }

    public int Index
    {
        get => _index;
        set
        {
            if (_index == value) return;
            _index = value;
            Notify(nameof(Index), nameof(IndexLabel), nameof(Title));
        }
    }

    public string Look
    {
        get => _look;
        set
        {
            if (string.Equals(_look, value, StringComparison.Ordinal)) return;
            _look = value;
            Notify(nameof(Look), nameof(Title), nameof(LookStatusLabel));
        }
    }

    public string Type
    {
        get => _type;
        set
        {
            if (string.Equals(_type, value, StringComparison.Ordinal)) return;
            _type = value;
            Notify(nameof(Type), nameof(TypeLabel));
        }
    }

    public double Start
    {
        get => _start;
        set
        {
            // A change under 0.0005 s is dropped entirely and is not stored, so tiny drifts cause
            // no notifications.
            if (Math.Abs(_start - value) < 0.0005) return;
            _start = value;
            Notify(nameof(Start), nameof(Detail));
        }
    }

    public double End
    {
        get => _end;
        set
        {
            if (Math.Abs(_end - value) < 0.0005) return;
            _end = value;
            Notify(nameof(End), nameof(Detail));
        }
    }

    public double GenerateSeconds
    {
        get => _generateSeconds;
        set
        {
            if (Math.Abs(_generateSeconds - value) < 0.0005) return;
            _generateSeconds = value;
            Notify(nameof(GenerateSeconds), nameof(Detail));
        }
    }

    /// <summary>
    /// Start is clamped to at least 0, and End to at least the clamped Start. Without an explicit
    /// value, GenerateSeconds is the duration limited to 0.5–15. For example, (-2, 20) gives 0, 20
    /// and 15, and (3, 3.2) gives a GenerateSeconds of 0.5.
    /// </summary>
    public void SetRange(double start, double end, double? generateSeconds = null)
    {
        Start = Math.Max(0d, start);
        End = Math.Max(Start, end);
        GenerateSeconds = generateSeconds ?? Math.Min(15d, Math.Max(0.5, End - Start));
    }

    /// <summary>
    /// Raises one PropertyChanged per name, in the order given.
    /// </summary>
    private void Notify(params string[] names)
    {
        foreach (var name in names)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// These return the current list objects; a reference read before SetSuppliedImages keeps the
    /// old contents, because that method swaps in new lists.
    /// </summary>
    public IReadOnlyList<int> SuppliedImageNumbers => _suppliedImageNumbers;
    public IReadOnlyList<string> SuppliedImagePaths => _suppliedImagePaths;
    public IReadOnlyList<LongVideoSubLook> SubLooks => _subLooks;

    public bool IsProductOnly
    {
        get => _isProductOnly;
        set
        {
            if (_isProductOnly == value) return;
            _isProductOnly = value;
            Notify(nameof(IsProductOnly), nameof(LookStatusLabel));
        }
    }

    public bool IsMerged
    {
        get => _isMerged;
        set
        {
            if (_isMerged == value) return;
            _isMerged = value;
            Notify(nameof(IsMerged), nameof(LookStatusLabel));
        }
    }

    /// <summary>
    /// Writes the fields directly instead of using the IsProductOnly setter, then raises every
    /// dependent property together, even if the values did not change.
    /// </summary>
    public void SetSuppliedImages(IReadOnlyList<int> numbers, IReadOnlyList<string> paths, bool productOnly)
    {
        _suppliedImageNumbers = numbers.Distinct().ToList();
        _suppliedImagePaths = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _isProductOnly = productOnly;
        Notify(nameof(SuppliedImageNumbers), nameof(SuppliedImagePaths), nameof(IsProductOnly), nameof(LookImageNumber),
            nameof(SuppliedImageAliases), nameof(LookImagePath), nameof(HasSuppliedLook), nameof(HasLookImage),
            nameof(SameLookAndIdentity), nameof(LookStatusLabel));
    }

    public void SetSubLooks(IReadOnlyList<LongVideoSubLook> subLooks)
    {
        _subLooks = subLooks.ToList();
        Notify(nameof(SubLooks));
    }

    /// <summary>
    /// Returns 0 when no image numbers are supplied.
    /// </summary>
    public int LookImageNumber => SuppliedImageNumbers.Count > 0 ? SuppliedImageNumbers[0] : 0;

    public string SuppliedImageAliases => string.Join(" ", SuppliedImageNumbers.Select(number => $"@Image{number}"));

    public string? LookImagePath => SuppliedImagePaths.FirstOrDefault();

    public string? IdentityImagePath { get; }
    public string Reason { get; }
    public string? JobId { get; set; }

    public string? GeneratedOutputPath
    {
        get => _generatedOutputPath;
        set
        {
            if (string.Equals(_generatedOutputPath, value, StringComparison.OrdinalIgnoreCase)) return;
            _generatedOutputPath = value;
            Notify(nameof(GeneratedOutputPath), nameof(HasGeneratedVideo));
        }
    }

    /// <summary>
    /// Checks the file system on every read, and is only re-raised when the path changes, not when
    /// the file appears or is deleted.
    /// </summary>
    public bool HasGeneratedVideo => !string.IsNullOrWhiteSpace(GeneratedOutputPath) && File.Exists(GeneratedOutputPath);

    public double EditStartSeconds
    {
        get => _editStartSeconds;
        set
        {
            // The tolerance compares the raw value before clamping; a negative value is stored as
            // 0.
            if (Math.Abs(_editStartSeconds - value) < 0.001) return;
            _editStartSeconds = Math.Max(0d, value);
            Notify(nameof(EditStartSeconds), nameof(EditRangeLabel));
        }
    }

    public double EditEndSeconds
    {
        get => _editEndSeconds;
        set
        {
            if (Math.Abs(_editEndSeconds - value) < 0.001) return;
            _editEndSeconds = Math.Max(0d, value);
            Notify(nameof(EditEndSeconds), nameof(EditRangeLabel));
        }
    }

    /// <summary>
    /// Empty unless the range is longer than 0.05 s; for example, 2 to 7.5 gives a 5.5s label.
    /// </summary>
    public string EditRangeLabel => EditEndSeconds > EditStartSeconds + 0.05
        ? $"剪辑 {EditEndSeconds - EditStartSeconds:0.#}s"
        : "";

    public bool HasSuppliedLook => SuppliedImagePaths.Count > 0;
    public bool HasLookImage => !string.IsNullOrWhiteSpace(LookImagePath);
    public bool SameLookAndIdentity => HasLookImage && SamePath(LookImagePath, IdentityImagePath);

    public string LookStatusLabel
    {
        get
        {
            // Whether a look is supplied depends on image paths, but the aliases in the label come
            // from image numbers.
            if (!HasSuppliedLook) return "参考原穿搭（无供给）";
            var label = IsProductOnly ? "供给单品 " + SuppliedImageAliases : "供给 look " + SuppliedImageAliases;
            return IsMerged ? label + " · 已合并" : label;
        }
    }

    /// <summary>
    /// Pads to three digits, e.g. 7 becomes "007"; larger indexes such as 1234 print in full.
    /// </summary>
    public string IndexLabel => Index.ToString("000");

    public string TypeLabel => Type switch
    {
        "intro_live" => "开场",
        "bridge" => "过渡",
        _ => "look"
    };

    public string Title => IndexLabel + " · " + Look;

    public string Detail => $"{Format(Start)}–{Format(End)} · 生成 {GenerateSeconds:0.#}s";

    public static string RoleLabel(string role) => role switch
    {
        "identity" => "人物身份",
        "complete_look" => "完整 look",
        "product_front" => "商品正面",
        "product_back" => "商品背面",
        "product_detail" => "商品细节",
        "independent_product" => "独立商品",
        "unused" => "未使用",
        _ => "待分析"
    };

    /// <summary>
    /// Compares absolute paths without regard to case. If GetFullPath throws on a malformed path,
    /// it falls back to comparing the raw strings.
    /// </summary>
    private static bool SamePath(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        try
        {
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Minutes are not wrapped at an hour and fractions are dropped: 3725 s gives "62:05", 65.9 s
    /// gives "01:05", and negative input gives "00:00".
    /// </summary>
    private static string Format(double seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0d, seconds));
        return $"{(int)span.TotalMinutes:00}:{span.Seconds:00}";
    }
}
