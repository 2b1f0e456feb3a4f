using AIVideoStudio.Core.Models;
using SkiaSharp;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// A real face/head crop from a customer photo is a much more precise identity
/// reference for Doubao than a whole outfit photo. It is derived only from the
/// user's own supplied images; no external or generated identity is introduced.
public static class VideoHeadReference
{
    public const string Role = "dedicated identity and hair reference cropped directly from the customer-supplied identity or outfit photo. Match this person's facial outline, jaw and chin, eye shape and spacing, nose, lips, hairline, parting, hair color and the visible hairstyle; preserve its visible length and shape. Preserve those specific proportions in every visible frame, including turns and occlusions. Do not blend the reference-video face, beautify into another face, shorten or redesign the hair. Identity only: do not copy this crop's clothing, static pose or background. The full customer outfit photos govern outfit, fit, silhouette, colors and accessories; product photos govern product construction only. The reference video governs motion, expression, lip-sync, gaze, timing and camera, never the replacement identity. Write these identity and hairstyle constraints explicitly into the COMPLETE generation_prompt using this actual @Image index.";

    public static bool UsesDedicatedHead(JobRecord job) =>
        job.OutfitImagePaths.Count == 1 &&
        !string.IsNullOrWhiteSpace(job.VideoHeadReferencePath) &&
        job.VideoPresentation is not (VideoPresentationMode.RealPerson or VideoPresentationMode.Generic) &&
        (string.IsNullOrWhiteSpace(job.AppearanceImagePath) ||
         (job.SelectedLibraryModel is null && HeadWasDerivedFromAppearance(job)));

    /// <summary>
    /// This is true only when the stored source hash matches the current appearance file. Any read
    /// or hash failure counts as not derived.
    /// </summary>
    static bool HeadWasDerivedFromAppearance(JobRecord job)
    {
        if (string.IsNullOrWhiteSpace(job.AppearanceImagePath) ||
            string.IsNullOrWhiteSpace(job.VideoHeadReferenceSourceHash) ||
            !File.Exists(job.AppearanceImagePath))
            return false;
        try
        {
            return string.Equals(job.VideoHeadReferenceSourceHash,
                ModelPhotoSpecFactory.HashFile(job.AppearanceImagePath),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The checks are ordered. Preserving the video identity suppresses every appearance image, and
    /// with subject photos off the original appearance is sent unchanged.
    /// </summary>
    public static string? AppearanceForSend(JobRecord job)
    {
        if (job.PreserveVideoIdentity) return null;
        if (!job.SendSubjectPhotos) return job.AppearanceImagePath;
        if (!UsesDedicatedHead(job) || string.IsNullOrWhiteSpace(job.VideoHeadReferencePath))
            return string.IsNullOrWhiteSpace(job.AppearanceImagePath) ? null : job.AppearanceImagePath;
        return job.VideoHeadReferencePath;
    }

    public static string? DeriveIdentityCrop(string imagePath, string directory,
        Action<string>? log = null, IFaceBoxLocator? faces = null)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath)) return null;
        var locator = faces ?? HeadCrop.Faces;
        if (locator is null) return null;
        try
        {
            var boxes = locator.Locate(imagePath);
            // Zero faces or several faces both stop the crop, because a single person cannot be
            // picked from them.
            if (boxes.Count != 1)
            {
                log?.Invoke($"视频头部参考：检测到 {boxes.Count} 张脸，无法唯一确定人物，没有裁出头像。");
                return null;
            }

            var box = boxes[0];
            using var bitmap = SKBitmap.Decode(imagePath);
            // The ratio test runs before the box checks. A wide image such as 1600×1200 (1600 ≥
            // 1500) is never cropped, whatever face was found.
            if (bitmap is not null && bitmap.Width >= bitmap.Height * 1.25)
            {
                // Six-view packs are not a single portrait. They already receive
                // the full pack and explicit view requirements.
                log?.Invoke("视频头部参考：横版/疑似六视图拼图，不裁头。");
                return null;
            }
            // The box must lie inside the image. Its shorter side must be at least 32 px, or 3% of
            // the shorter image side if that is larger. For a 2000×3000 photo the minimum is 60
            // px.
            if (bitmap is null || box.Left < 0 || box.Top < 0 ||
                box.Right > bitmap.Width || box.Bottom > bitmap.Height ||
                Math.Min(box.Width, box.Height) < Math.Max(32, Math.Min(bitmap.Width, bitmap.Height) * 0.03))
            {
                log?.Invoke("视频头部参考：人脸区域无效或过小，没有裁出头像。");
                return null;
            }

            // The reusable identity target is face + full head + visible neck/hair,
            // deliberately excluding outfit and body pose.
            var x0 = Math.Max(0, box.Left - (int)Math.Round(box.Width * 0.55));
            var y0 = Math.Max(0, box.Top - (int)Math.Round(box.Height * 0.75));
            var x1 = Math.Min(bitmap.Width,
                box.Right + (int)Math.Round(box.Width * 0.55));
            var y1 = Math.Min(bitmap.Height,
                box.Bottom + (int)Math.Round(box.Height * 0.05));
            var crop = new SKRectI(x0, y0, x1, y1);
            using var cropped = new SKBitmap(crop.Width, crop.Height, false);
            // ExtractSubset fails rather than throwing when the rectangle cannot be taken from the
            // bitmap, and then no file is written.
            if (!bitmap.ExtractSubset(cropped, crop)) return null;

            Directory.CreateDirectory(directory);
            var hash = ModelPhotoSpecFactory.HashFile(imagePath);
            // The same source image always maps to one reusable file name.
            var outputPath = Path.Combine(directory, $"video-head-{hash[..16]}.png");
            // Writing to a unique temp file and then moving it means readers never see a partly
            // written PNG. Concurrent runs on the same source cannot clash on the temp name
            // either.
            var temp = outputPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using var image = SKImage.FromBitmap(cropped);
                using var png = image.Encode(SKEncodedImageFormat.Png, 100);
                using (var stream = File.Create(temp)) png.SaveTo(stream);
                File.Move(temp, outputPath, overwrite: true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            log?.Invoke($"视频头部参考：已裁出脸/头/发（不含衣服），裁剪 {crop.Width}×{crop.Height}。");
            return outputPath;
        }
        catch (Exception ex)
        {
            log?.Invoke("视频头部参考：检测或裁剪不可用，沿用原流程。" + ex.GetType().Name);
            return null;
        }
    }

    /// Shared analysis gets the same identity decision and failure behavior as a
    /// direct submission. Payload construction must not special-case the source.
    public static string? AnalysisAppearance(JobRecord job, string directory,
        Action<string>? log = null, IFaceBoxLocator? faces = null)
    {
        if (job.TaskKind != JobTaskKind.ReferenceVideoRedo) return job.AppearanceImagePath;
        Ensure(job, directory, log, faces);
        if (job.GenerationMode == GenerationMode.OmniReference &&
            !job.IsCompilation &&
            !job.PreserveVideoIdentity && job.SendSubjectPhotos && job.OutfitImagePaths.Count == 1 &&
            job.VideoPresentation is not (VideoPresentationMode.RealPerson or VideoPresentationMode.Generic) &&
            job.SelectedLibraryModel is null &&
            HeadWasDerivedFromAppearance(job))
        {
            // The original photo is visibly presented in the user-facing detail,
            // while its face/hair crop is the inference target. This also keeps
            // re-analysis deterministic instead of deriving a grandchild crop.
            job.AppearanceImagePath = job.VideoHeadReferencePath;
            // The hash now names the crop itself. Later calls then see the appearance as derived,
            // and Ensure's video-head- name check stops a second crop.
            job.VideoHeadReferenceSourceHash = ModelPhotoSpecFactory.HashFile(job.AppearanceImagePath!);
        }
        return AppearanceForSend(job);
    }

    public static bool Ensure(JobRecord job, string directory,
        Action<string>? log = null, IFaceBoxLocator? faces = null)
    {
        if (job.TaskKind != JobTaskKind.ReferenceVideoRedo || !job.SendSubjectPhotos ||
            job.IsCompilation ||
            job.OutfitImagePaths.Count != 1 || job.VideoPresentation is VideoPresentationMode.RealPerson or VideoPresentationMode.Generic ||
            job.SelectedLibraryModel is not null)
            return false;
        // The identity appearance is generated once and reused for every retry.
        // This deliberately avoids random per-run model differences.
        var hasAppearance = !string.IsNullOrWhiteSpace(job.AppearanceImagePath) && File.Exists(job.AppearanceImagePath);
        // A job with its own appearance image is cropped only in omni-reference mode. Other modes
        // keep the full photo as sent.
        if (hasAppearance && job.GenerationMode != GenerationMode.OmniReference) return false;
        // Old queued jobs without the current execution contract keep their image
        // roles unchanged. Jobs with an appearance anchor are self-contained.
        if (job.VideoExecutionContractVersion != 1 && !hasAppearance) return false;
        if (DirectVideoReplication.HasPlan(job) && !hasAppearance) return false;
        // The appearance anchor is preferred as the crop source, with the job image used only when
        // no appearance file exists.
        var source = hasAppearance ? job.AppearanceImagePath! : job.ImagePath;
        if ((faces ?? HeadCrop.Faces) is null || string.IsNullOrWhiteSpace(source) || !File.Exists(source)) return false;
        // Re-deriving a crop from our own derived file would make the role and
        // source unstable. Only user-supplied appearance anchors are cropped.
        if (!string.IsNullOrWhiteSpace(job.AppearanceImagePath) &&
            Path.GetFileName(job.AppearanceImagePath).StartsWith("video-head-", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            var hash = ModelPhotoSpecFactory.HashFile(source);
            // An unchanged source with its crop still on disk needs no work. Returning false here
            // means nothing was changed.
            if (job.VideoHeadReferenceSourceHash == hash && File.Exists(job.VideoHeadReferencePath)) return false;
            var path = DeriveIdentityCrop(source, directory, log, faces);
            if (path is null) return false;
            job.VideoHeadReferencePath = path;
            job.VideoHeadReferenceSourceHash = hash;
            // An existing reviewed result is execution history, not a reusable
            // anchor after the immutable submitted roles change.
            if (job.VideoExecutionContractVersion == 1) job.VideoExecutionPrepared = false;
            log?.Invoke(source == job.AppearanceImagePath
                ? "视频头部参考：已从用户上传形象图裁出头肩/长发，原形象图保留作服装/体型参考。"
                : "视频头部参考：按实际素材顺序复核提示词。");
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke("视频头部参考：检测或裁剪不可用，沿用原流程。" + ex.GetType().Name);
            return false;
        }
    }

    public static JointVideoResult ParseExecution(JobRecord job, string raw, int count,
        double seconds, int videos)
    {
        var parsed = JointVideoAnalysis.ParseExecution(raw, count, seconds, videos);
        if (!job.SendSubjectPhotos || !UsesDedicatedHead(job)) return parsed;
        var submitted = ReviewedVideoExecution.SubmittedImages(job);
        // IndexOf is zero-based and @Image indices are one-based. If the crop path is not among
        // the submitted images, index becomes 0, and Single finds no matching role and throws.
        var index = submitted.ToList().IndexOf(job.VideoHeadReferencePath!) + 1;
        using var document = JsonDocument.Parse(parsed.RawJson);
        // Single throws when no input role or more than one input role carries this index. An
        // ambiguous binding therefore stops the job before submission, as the explicit check below
        // does.
        var role = document.RootElement.GetProperty("input_roles").EnumerateArray()
            .Single(x => x.GetProperty("image_index").GetInt32() == index);
        // The crop's role must be declared as containing a person, and the prompt must cite it.
        // The (?!\d) lookahead keeps @Image1 from matching inside @Image12.
        if (!role.GetProperty("contains_person").GetBoolean() ||
            !Regex.IsMatch(parsed.Prompt, $@"@Image{index}(?!\d)", RegexOptions.IgnoreCase))
            throw new VideoStudioException("人物参考的素材角色或编号绑定不一致，请核对；尚未提交生成。",
                "VideoHeadReferenceBinding");
        return parsed;
    }
}
