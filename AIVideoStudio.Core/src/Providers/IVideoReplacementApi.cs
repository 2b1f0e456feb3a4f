using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Providers;

/// <summary>
/// One upload job for the replacement service. Image and video lists are built fresh on every
/// property read from these fields, so callers see the current order rules rather than a cached
/// copy.
/// </summary>
public sealed record ReplacementRequest(
    string ImagePath,
    string VideoPath,
    ServiceMode Mode,
    bool CheckImage,
    bool Watermark,
    string Prompt,
    string OutputVideoPath,
    bool AutoDownload,
    int ReferenceWidth = 0,
    int ReferenceHeight = 0,
    string? AspectRatioOverride = null,
    double ReferenceSeconds = 0,
    IReadOnlyList<string>? ExtraImagePaths = null,
    IReadOnlyList<string>? ExtraVideoPaths = null,
    string? AppearanceImagePath = null,
    GenerationMode GenerationMode = GenerationMode.Edit,
    string? FirstFramePath = null,
    IReadOnlyList<string>? KeyframePaths = null,
    /// <summary>Gửi kèm lớp ảnh tham chiếu về ngoại hình nhân vật (<see cref="AppearanceImagePath"/>).</summary>
    bool SendSubjectPhotos = true,
    /// <summary>Danh sách đường dẫn file ảnh ngoại hình sản phẩm (luôn gửi).</summary>
    IReadOnlyList<string>? ProductImagePaths = null,
    /// <summary>Gửi kèm lớp video tham chiếu (<see cref="VideoPath"/> + <see cref="ExtraVideoPaths"/>).</summary>
    bool SendReferenceVideo = true,
    /// <summary>Override output duration in seconds.</summary>
    int? OutputSeconds = null,
    /// <summary>Đường dẫn ảnh nền mới kèm theo (background).</summary>
    string? BackgroundImagePath = null,
    /// <summary>Danh sách nhân vật kèm ảnh (hệ nhiều đối tượng).</summary>
    IReadOnlyList<JobSubject>? Subjects = null)
{
    /// <summary>Every reference video clip (<c>VideoPath</c> first, then <c>ExtraVideoPaths</c>).</summary>
    public IReadOnlyList<string> AllVideoPaths
    {
        get
        {
            // VideoPath comes first, so with two clips A and extras [B, "", C] the list is [A, B,
            // C].
            var list = new List<string>();
            if (!string.IsNullOrWhiteSpace(VideoPath)) list.Add(VideoPath);
            if (ExtraVideoPaths is not null)
                foreach (var v in ExtraVideoPaths)
                    if (!string.IsNullOrWhiteSpace(v)) list.Add(v);
            return list;
        }
    }

    /// <summary>Ảnh trang phục/ngoại hình gốc (accessories) — KHÔNG bao gồm ảnh mặt.</summary>
    public IReadOnlyList<string> OutfitImagePaths
    {
        get
        {
            // This never includes AppearanceImagePath, which AllImagePaths adds separately just
            // before these.
            var list = new List<string>();
            if (!string.IsNullOrWhiteSpace(ImagePath)) list.Add(ImagePath);
            if (ExtraImagePaths is not null)
                foreach (var i in ExtraImagePaths)
                    if (!string.IsNullOrWhiteSpace(i)) list.Add(i);
            return list;
        }
    }

    /// <summary>Every reference image sent with the request (key frames, appearance, outfit, products, subjects, background).</summary>
    public IReadOnlyList<string> AllImagePaths
    {
        get
        {
            // Order matters: key frames (Original mode only), then appearance and outfit photos,
            // then products, per-subject photos, and background last. Blank entries are dropped at
            // each step, and duplicates are kept.
            var list = new List<string>();
            // Original: key frames represent the subject and precede the generic appearance sheets.
            if (GenerationMode == GenerationMode.Original && !string.IsNullOrWhiteSpace(FirstFramePath))
            {
                // Key frames are added only when a first frame exists. KeyframePaths alone, or any
                // mode other than Original, adds nothing.
                list.Add(FirstFramePath);
                if (KeyframePaths is not null)
                    foreach (var k in KeyframePaths) if (!string.IsNullOrWhiteSpace(k)) list.Add(k);
            }
            // Turning off SendSubjectPhotos drops the appearance and outfit photos, but products,
            // subjects and background are still sent.
            if (SendSubjectPhotos)
            {
                if (!string.IsNullOrWhiteSpace(AppearanceImagePath)) list.Add(AppearanceImagePath);
                list.AddRange(OutfitImagePaths);
            }
            if (ProductImagePaths is not null)
                foreach (var p in ProductImagePaths)
                    if (!string.IsNullOrWhiteSpace(p)) list.Add(p);
            // Per-subject reference photos (multi-subject system)
            if (Subjects is not null)
                foreach (var s in Subjects)
                    foreach (var img in s.ImagePaths)
                        if (!string.IsNullOrWhiteSpace(img)) list.Add(img);
            if (!string.IsNullOrWhiteSpace(BackgroundImagePath)) list.Add(BackgroundImagePath);
            return list;
        }
    }

    /// <summary>Đúng mảng video được gửi (rỗng khi <see cref="SendReferenceVideo"/> = false).</summary>
    public IReadOnlyList<string> SubmittedVideoPaths => SendReferenceVideo ? AllVideoPaths : Array.Empty<string>();

    /// <summary>Alias cũ — đúng mảng ảnh phục trang/ngoại hình gốc.</summary>
    public IReadOnlyList<string> SubmittedOutfitImagePaths => OutfitImagePaths;
}

/// <summary>
/// DurationSeconds is nullable, so it can be null when no length is known, and DownloadSkipped
/// defaults to false.
/// </summary>
public sealed record ReplacementResult(
    string RemoteTaskId,
    string RemoteVideoUrl,
    string LocalVideoPath,
    double? DurationSeconds,
    string RequestJson,
    bool DownloadSkipped = false);
