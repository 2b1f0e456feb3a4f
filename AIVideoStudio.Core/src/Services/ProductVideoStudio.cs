/*
 * Holds the data shapes for producing a product video (images, frame failures, cost, editable
 * script, session state), a local store for session drafts, and the script rules checked before
 * submission. ProductVideoSessionStore hashes the service address and token into a per-account
 * folder. In that folder it keeps one current draft, a copy per project id and a list of hidden
 * project ids, all as JSON. Every read treats a missing or unreadable file as empty, and most
 * deletes and hidden-list writes swallow IO errors. ProductVideoScriptRules throws
 * InvalidOperationException with a user-facing message at the first broken rule.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AIVideoStudio.Core;

namespace AIVideoStudio.Core.Services;

/// <summary>起手图里的一张产品图。</summary>
public sealed class ProductVideoImage
{
    /// <summary>图序（与 [图1]… 一致）。</summary>
    [JsonPropertyName("index")]
    public int Index { get; set; }
    [JsonPropertyName("imageId")]
    public string ImageId { get; set; } = "";
    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
    [JsonPropertyName("captionCn")]
    public string CaptionCn { get; set; } = "";
    /// <summary>这张图的上传状态。</summary>
    [JsonPropertyName("state")]
    public string State { get; set; } = "";
}

/// <summary>一张起手图的失败记录。</summary>
public sealed class ProductVideoFrameFailure
{
    [JsonPropertyName("index")]
    public int Index { get; set; }
    [JsonPropertyName("error")]
    public string Error { get; set; } = "";
}

/// <summary>一次生成花的钱，出现在日志与 UI 上。</summary>
public sealed record ProductVideoCost(string Label, int Cent)
{
    /// <summary>人民币字符串，例如 <c>¥0.34</c>。</summary>
    public string AmountText => $"¥{Cent / 100m:0.00}";

    /// <summary>日志里一行能直接读的样子；<c>Cent</c> 不大于 0 时只有标签。</summary>
    public string Caption => Cent > 0 ? $"{Label} · {AmountText}" : Label;
}

/// <summary>提交前可修改的脚本：每个镜头、总时长、方向全部亮给人看。</summary>
public sealed record ProductVideoScriptEdit(
    string Title,
    string Angle,
    string VideoSummaryCn,
    string SceneCn,
    IReadOnlyList<ProductVideoShot> Shots,
    int DurationSeconds);

/// <summary><see cref="ProductVideoSessionStore"/> 存的会话状态。</summary>
public sealed class ProductVideoSessionState
{
    public bool UseFirstFrame { get; set; }
    public string? IdentityPhoto { get; set; }
    /// <summary>用户指定的参考视频绝对路径。</summary>
    public string? ReferenceVideo { get; set; }
    public bool ReplicateReference { get; set; }
    /// <summary>
    /// Unix seconds, stamped by Save just before writing, so any value set by the caller is
    /// overwritten.
    /// </summary>
    public long SavedAt { get; set; }
    /// <summary>与当前草稿绑定的项目 id。</summary>
    public string ProjectId { get; set; } = "";
    /// <summary>兼容旧设置：一张主图。</summary>
    public string ProductImage { get; set; } = "";
    /// <summary>
    /// List form of the images; the single ProductImage stays only so older saved files still load.
    /// </summary>
    public List<string> ProductImages { get; set; } = new();
    public List<string> Materials { get; set; } = new();
    public string Theme { get; set; } = "";
    /// <summary>贯穿始终的统一场景。</summary>
    public string Scene { get; set; } = "";
    /// <summary>
    /// Defaults to 15, one of the values ProductVideoScriptRules.Durations accepts.
    /// </summary>
    public int Duration { get; set; } = 15;
    public string IdentityMode { get; set; } = "auto";
    public string ScriptStyle { get; set; } = "creator";
    public string VideoMode { get; set; } = "real";
    /// <summary>起手图的面部动作，默认 <c>look</c>。</summary>
    public string FirstFrameFace { get; set; } = "look";
    public string LocalTitle { get; set; } = "";
}

/// <summary>产品成片页面的输入缓存。
/// 按账号分目录存在本机，换账号就用另一个目录。</summary>
public sealed partial class ProductVideoSessionStore
{
    /// <summary>
    /// One compact options instance serves both writing and reading, so files this store writes
    /// deserialize with the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };
    private readonly string _directory;
    private readonly string _path;

    public ProductVideoSessionStore(string dataRoot, string baseUrl, string token)
    {
        // 取 SHA-256 前 24 位：同账号同目录，换账号换目录
        using var sha = System.Security.Cryptography.SHA256.Create();
        // The trailing '/' is trimmed so "host/" and "host" land in the same folder, and a null
        // baseUrl counts as empty; the newline keeps the address and token from running together.
        var digest = sha.ComputeHash(Encoding.UTF8.GetBytes((baseUrl ?? "").TrimEnd('/') + "\n" + token));
        // SHA-256 gives 32 bytes, which is 64 hex characters; only the first 24 are kept,
        // lower-cased, as the folder name.
        var name = Convert.ToHexString(digest)[..24].ToLowerInvariant();
        _directory = Path.Combine(dataRoot, "product-video", name);
        _path = Path.Combine(_directory, "session.json");
    }

    public string SessionPath => _path;

    public ProductVideoSessionState? Load()
    {
        // Reads session.json, the current draft; returns null when the file is absent or not valid
        // JSON.
        return Read(_path);
    }

    /// <summary>按项目 id 读它存的草稿；id 不对、读不到或项目 id 不符都返回 null。</summary>
    public ProductVideoSessionState? Load(string projectId)
    {
        // Ids must be hex only, so an id can never carry a path separator or ".." into
        // ProjectPath.
        if (!IsProjectId(projectId)) return null;
        var state = Read(ProjectPath(projectId));
        // The file name is lower-cased, so the id stored inside is compared ignoring case before
        // the draft is returned.
        return state is not null && string.Equals(state.ProjectId, projectId, StringComparison.OrdinalIgnoreCase)
            ? state
            : null;
    }

    public void Save(ProductVideoSessionState state)
    {
        // Stamped once, so the current draft and the project copy carry the same time.
        state.SavedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The current draft is written first; if this throws, the project copy is not written at
        // all.
        SettingsStore.WriteAtomic(_path, stream => JsonSerializer.Serialize(stream, state, Options));
        // 当前草稿存一份；有项目 id 的同一份也存进项目文件
        if (IsProjectId(state.ProjectId))
            SettingsStore.WriteAtomic(ProjectPath(state.ProjectId), stream => JsonSerializer.Serialize(stream, state, Options));
    }

    public void Clear()
    {
        try
        {
            // Removes only session.json; project copies and the hidden list stay.
            if (File.Exists(_path)) File.Delete(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 缓存清不掉只是不便，不能拖垮生成流程
        }
    }

    /// <summary>只删这个项目的磁盘记录（项目文件、当前会话里指向它的那份）。</summary>
    public void Forget(string projectId)
    {
        if (!IsProjectId(projectId)) return;
        var path = ProjectPath(projectId);
        try
        {
            // If deleting the project file throws, the current draft is left as it is and the
            // error is swallowed.
            if (File.Exists(path)) File.Delete(path);
            // The current draft is cleared only when it belongs to the forgotten project, so
            // another project's draft survives.
            var current = Read(_path);
            if (current is not null
                && string.Equals(current.ProjectId, projectId, StringComparison.OrdinalIgnoreCase))
                Clear();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 记录删不掉只是不便，不能拖垮界面
        }
    }

    /// <summary>本机隐藏的项目 id 集合（文件坏了或读不到就当没有隐藏项）。</summary>
    public IReadOnlyCollection<string> Hidden()
    {
        try
        {
            if (!File.Exists(HiddenPath)) return Array.Empty<string>();
            var ids = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(HiddenPath), Options)
                      ?? new List<string>();
            // Drops non-hex entries and duplicates that differ only in case, keeping the first,
            // e.g. ["AB","ab","x"] gives ["AB"].
            return ids.Where(IsProjectId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>藏起来——只记在这台机器上，不删任何数据。</summary>
    public void Hide(string projectId)
    {
        if (!IsProjectId(projectId)) return;
        // A corrupt hidden file reads as empty here, so hiding replaces it with a list holding
        // only this id.
        var ids = Hidden().ToList();
        if (ids.Any(id => string.Equals(id, projectId, StringComparison.OrdinalIgnoreCase))) return;
        ids.Add(projectId);
        WriteHidden(ids);
    }

    /// <summary>取消藏起来。</summary>
    public void Unhide(string projectId)
    {
        if (!IsProjectId(projectId)) return;
        // Rewrites the file even when the id was not hidden.
        var ids = Hidden().Where(id => !string.Equals(id, projectId, StringComparison.OrdinalIgnoreCase)).ToList();
        WriteHidden(ids);
    }

    private string HiddenPath => Path.Combine(_directory, "hidden-projects.json");

    private void WriteHidden(List<string> ids)
    {
        try
        {
            // Write failures are swallowed; the id simply stays visible or hidden as before.
            SettingsStore.WriteAtomic(HiddenPath, stream => JsonSerializer.Serialize(stream, ids, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 隐藏不成不影响任何功能
        }
    }

    /// <summary>
    /// Lower-casing maps "AB12" and "ab12" to the same project file.
    /// </summary>
    private string ProjectPath(string projectId) => Path.Combine(_directory, "projects", projectId.ToLowerInvariant() + ".json");

    /// <summary>读一份存档；文件不在、读不了或内容坏了都返回 null。</summary>
    private static ProductVideoSessionState? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<ProductVideoSessionState>(File.ReadAllText(path), Options);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null, empty or whitespace ids fail; "ab12" passes, "ab-12" fails on the dash.
    /// </summary>
    private static bool IsProjectId(string? projectId) => !string.IsNullOrWhiteSpace(projectId) && projectId.All(Uri.IsHexDigit);
}

/// <summary>
/// Local limits for the editable script; each check throws InvalidOperationException with a message
/// meant for the user.
/// </summary>
public static class ProductVideoScriptRules
{
    /// <summary>
    /// Shot count and per-shot seconds bound the total: 2 to 9 shots of 2 to 8 seconds allows 4 to
    /// 72 seconds, which covers every value in Durations.
    /// </summary>
    public const int MinShots = 2;
    public const int MaxShots = 9;
    public const int MinShotSeconds = 2;
    public const int MaxShotSeconds = 8;
    public const int SceneMinLength = 2;
    public const int SceneMaxLength = 80;
    public const int MaxDialogueLength = 200;
    public const int MaxSpeakerLength = 20;

    /// <summary>目标时长只能选 10 / 15 / 30 秒。</summary>
    public static readonly int[] Durations = { 10, 15, 30 };

    /// <summary>成片模式：real / brand / demo。</summary>
    public static readonly string[] VideoModes = { "real", "brand", "demo" };

    public static void ValidateDuration(int duration)
    {
        if (!Durations.Contains(duration)) throw new InvalidOperationException("视频时长只能选 10、15 或 30 秒。");
    }

    public static void ValidateIdentityMode(string mode)
    {
        if (mode is not ("auto" or "custom" or "none"))
            throw new InvalidOperationException("出镜人物模式不合法。");
    }

    public static void ValidateVideoMode(string mode)
    {
        if (!VideoModes.Contains(mode)) throw new InvalidOperationException("成片模式不合法。");
    }

    /// <summary>提交前的本地规则。</summary>
    public static void ValidateEdit(ProductVideoScriptEdit edit)
    {
        // Whitespace-only counts as empty for title, angle and summary.
        if (string.IsNullOrWhiteSpace(edit.Title) || string.IsNullOrWhiteSpace(edit.Angle)
                                                  || string.IsNullOrWhiteSpace(edit.VideoSummaryCn))
            throw new InvalidOperationException("标题、主张和概述不能为空。");

        // Lengths count UTF-16 characters, and the text is not trimmed first.
        if (edit.Title.Length > 60) throw new InvalidOperationException("标题不能超过 60 字。");
        if (edit.Angle.Length > 120) throw new InvalidOperationException("主张不能超过 120 字。");
        if (edit.VideoSummaryCn.Length > 300) throw new InvalidOperationException("概述不能超过 300 字。");

        // The scene is trimmed before measuring and null counts as empty, so a null or
        // one-character scene fails the 2-80 range.
        var scene = (edit.SceneCn ?? "").Trim();
        if (scene.Length is < SceneMinLength or > SceneMaxLength)
            throw new InvalidOperationException($"请填写统一场景（{SceneMinLength}-{SceneMaxLength} 字）。");

        // Null shots fail here instead of throwing later in the loop.
        if (edit.Shots is null || edit.Shots.Count is < MinShots or > MaxShots)
            throw new InvalidOperationException($"镜头数必须在 {MinShots}-{MaxShots} 之间。");

        var total = 0;
        var hasDialogue = false;
        for (var i = 0; i < edit.Shots.Count; i++)
        {
            var shot = edit.Shots[i];
            var shotNo = i + 1;
            // Shots are checked in order and the first bad one stops validation, with its number
            // reported from 1.
            if (shot.Seconds is < MinShotSeconds or > MaxShotSeconds)
                throw new InvalidOperationException($"第 {shotNo} 个镜头的秒数必须是 {MinShotSeconds}-{MaxShotSeconds} 的整数。");
            total += shot.Seconds;

            (string value, string label)[] required =
            {
                (shot.VisualCn, "画面"),
                (shot.ActionCn, "动作"),
                (shot.CameraCn, "机位"),
                (shot.ProductFocusCn, "产品重点")
            };
            foreach (var (value, label) in required)
                if (string.IsNullOrWhiteSpace(value))
                    throw new InvalidOperationException($"第 {shotNo} 个镜头的{label}不能为空。");

            // Null dialogue or speaker counts as length 0 and passes.
            if ((shot.DialogueCn ?? "").Length > MaxDialogueLength)
                throw new InvalidOperationException($"第 {shotNo} 个镜头的台词不能超过 {MaxDialogueLength} 字。");
            if ((shot.SpeakerCn ?? "").Length > MaxSpeakerLength)
                throw new InvalidOperationException($"第 {shotNo} 个镜头的说话人不能超过 {MaxSpeakerLength} 字。");
            // Whitespace-only dialogue passes the length check but does not satisfy the rule that
            // at least one line must exist.
            if (!string.IsNullOrWhiteSpace(shot.DialogueCn)) hasDialogue = true;
        }

        // Checked after the loop, so a per-shot error is always reported before a missing-dialogue
        // error.
        if (!hasDialogue) throw new InvalidOperationException("至少要有 1 句台词（对话或旁白）。");
        // The sum must match exactly, e.g. shots of 4, 5 and 6 pass for 15 but fail for 10;
        // DurationSeconds itself is not checked against Durations here.
        if (total != edit.DurationSeconds)
            throw new InvalidOperationException($"镜头总时长是 {total} 秒，必须等于 {edit.DurationSeconds} 秒。");
    }

    /// <summary>
    /// Duration minus the summed shot seconds, e.g. 15 with shots of 4 and 5 gives 6; the result
    /// goes negative once the shots exceed the duration.
    /// </summary>
    public static int SecondsRemaining(int duration, IEnumerable<ProductVideoShot> shots) => duration - shots.Sum(shot => shot.Seconds);
}

/// <summary>参考视频分析出的提示词、用到的图和帧数。</summary>
public sealed record PromptAnalysisResult(
    string Prompt,
    IReadOnlyList<string> UsedImages,
    int FrameCount,
    bool UsedWholeVideo = false);
