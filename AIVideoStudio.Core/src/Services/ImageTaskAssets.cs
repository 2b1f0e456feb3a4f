/*
 * Copies a job's reference images into its work directory, saves the copied paths on the
 * JobRecord, and then prepares face handling and the identity reference according to the capture
 * mode and identity source. Import is the main flow. It copies the model, style, product and
 * background images, makes per-style identity copies, and masks or head-safes the images that will
 * be sent through IsolateIdentityReferences. It then stores the paths and settles the appearance
 * image, which for contract versions below 2 falls back to a head crop or the model image itself.
 * Every copy passes through ImageCompressor and is named by role and a 1-based number.
 */
using System.Security.Cryptography;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class ImageTaskAssets
{
    /// <summary>复制单张参考图到任务工作目录（按需压缩），命名为 <paramref name="nameWithoutExtension"/>。</summary>
    public static string CopyOne(string source, string directory, string nameWithoutExtension)
    {
        // The name is passed without an extension, and the returned path is whatever the
        // compressor actually wrote.
        return ImageCompressor.CompressIfNeeded(source, Path.Combine(directory, nameWithoutExtension)).Path;
    }

    /// <summary>
    /// Blank paths are skipped without using up a number, so ["a", "", "b"] become prefix-1 and
    /// prefix-2. Numbering follows non-blank order, not slot position.
    /// </summary>
    public static List<string> CopyImages(IEnumerable<string> paths, string directory, string prefix)
    {
        var result = new List<string>();
        var index = 0;
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            index++;
            result.Add(CopyOne(path, directory, $"{prefix}-{index}"));
        }

        return result;
    }

    public static void Import(JobRecord record,
                              IReadOnlyList<string> modelImagePaths,
                              IReadOnlyList<string> styleImagePaths,
                              IReadOnlyList<string> productImagePaths,
                              string? appearanceImagePath,
                              string? preparedHeadCrop,
                              int count,
                              Action<string>? log = null,
                              string? resolution = null,
                              IReadOnlyList<string>? styleDisplayPaths = null)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Falls back to the jobs directory plus the job id when the record has no work directory.
        var workDirectory = record.WorkDirectory ?? JobStoreWorkDirectory(record.Id);
        Directory.CreateDirectory(workDirectory);

        var copiedModels = CopyImages(modelImagePaths, workDirectory, "model");
        // 空的风格图槽位不复制。
        var copiedStyles = CopyImages(styleImagePaths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList(),
                                      workDirectory,
                                      "style");
        // A null product list is treated as empty.
        var copiedProducts = CopyImages(productImagePaths ?? Array.Empty<string>(), workDirectory, "product");
        // 多背景：按槽位顺序复制。
        var copiedBackgrounds = new List<string>();
        var backgroundPaths = record.PhotoBackgroundPaths ?? new List<string>();
        // Backgrounds keep their slot number in the file name, so slots 1 and 3 with slot 2 blank
        // give background-1 and background-3. A missing file, or a copy failure that is not
        // already a VideoStudioException, throws PhotoBackgroundMissing.
        for (var slot = 0; slot < backgroundPaths.Count; slot++)
        {
            var backgroundPath = backgroundPaths[slot];
            if (string.IsNullOrWhiteSpace(backgroundPath))
            {
                continue;
            }

            if (!File.Exists(backgroundPath))
            {
                throw new VideoStudioException($"背景参考「{Path.GetFileName(backgroundPath)}」已不存在，请重新选择背景。",
                    "PhotoBackgroundMissing");
            }

            try
            {
                copiedBackgrounds.Add(CopyOne(backgroundPath, workDirectory, $"background-{slot + 1}"));
            }
            catch (Exception ex) when (ex is not VideoStudioException)
            {
                throw new VideoStudioException($"背景参考「{Path.GetFileName(backgroundPath)}」读取失败：{ex.Message}",
                    "PhotoBackgroundMissing");
            }
        }

        // The record now points at the work-directory copies, with blank slots removed, so the
        // list can be shorter than it was.
        record.PhotoBackgroundPaths = copiedBackgrounds;
        // 每张风格图各自复制一份身份副本。
        var styleIdentity = new List<string>();
        // 发给模型的身份副本：只露主脸，其余人脸遮挡。
        var styleIdentitySend = new List<string>();
        // These identity copies are taken from the unmasked style copies before
        // IsolateIdentityReferences changes them at the next step. style-identity keeps every
        // face, and only the send copy is masked down to the primary face.
        if (record.PhotoCaptureMode == PhotoCaptureMode.Model &&
            (record.ImageIdentitySource == ModelPhotoIdentitySource.Photography || record.ImageIdentityPerReference))
        {
            for (var i = 0; i < copiedStyles.Count; i++)
            {
                var identityStyle = CopyOne(copiedStyles[i], workDirectory, $"style-identity-{i + 1}");
                styleIdentity.Add(identityStyle);
                var sendStyle = CopyOne(identityStyle, workDirectory, $"style-identity-send-{i + 1}");
                StyleReferenceFaceBlur.MaskAllButPrimaryFaceInPlace(sendStyle, log);
                styleIdentitySend.Add(sendStyle);
            }
        }

        // Replaces entries of copiedModels and copiedStyles with the processed paths, so ImagePath
        // and StyleReferenceImagePaths below hold the face-processed versions.
        IsolateIdentityReferences(record, copiedModels, copiedStyles, workDirectory, log);

        record.StyleReferenceIdentityPaths = styleIdentity;
        record.StyleReferenceIdentitySendPaths = styleIdentitySend;

        // The first model image becomes the main image and the rest go to ExtraImagePaths. With no
        // model images, ImagePath is null.
        record.ImagePath = copiedModels.Count > 0 ? copiedModels[0] : null;
        record.ExtraImagePaths.Clear();
        if (copiedModels.Count > 1)
        {
            record.ExtraImagePaths.AddRange(copiedModels.Skip(1));
        }

        record.StyleReferenceImagePaths = copiedStyles;

        // 预览图：把显示槽位另拷一份进任务目录。没传就留空串，与风格图一一对应。
        var displayPaths = new List<string>(copiedStyles.Count);
        for (var i = 0; i < copiedStyles.Count; i++)
        {
            // A missing or nonexistent display path adds an empty string, which keeps this list
            // the same length as the style list.
            var display = styleDisplayPaths is not null && i < styleDisplayPaths.Count
                ? styleDisplayPaths[i]
                : null;
            displayPaths.Add(string.IsNullOrWhiteSpace(display) || !File.Exists(display)
                ? string.Empty
                : CopyOne(display, workDirectory, $"style-preview-{i + 1}"));
        }

        record.StyleReferenceDisplayPaths = displayPaths;
        record.ProductImagePaths = copiedProducts;
        // An appearance image is copied only in Model capture mode, when a path was given, and
        // when identity does not come from the reference photo. For v2 that means the identity
        // source is not Photography. For v1 it means the reference portrait is not preserved.
        record.AppearanceImagePath = record.PhotoCaptureMode == PhotoCaptureMode.Product ||
                                     (record.ImageGenerationContractVersion >= 2
                                         ? record.ImageIdentitySource == ModelPhotoIdentitySource.Photography
                                         : record.ImagePreserveReferencePortrait) ||
                                     string.IsNullOrWhiteSpace(appearanceImagePath)
            ? null
            : CopyOne(appearanceImagePath, workDirectory, "appearance");
        // Clamped to the same 1 to 30 range as ImageShotRequest.ClampCount.
        record.ImageGenerationCount = Math.Clamp(count, 1, 30);
        record.ImageResolution = QualityTiers.NormalizeImage(resolution ?? "2K");
        record.VideoPath = null;
        record.ReferenceSeconds = 0;
        record.ReferenceWidth = 0;
        record.ReferenceHeight = 0;
        // Product capture clears every identity setting and stops here.
        if (record.PhotoCaptureMode == PhotoCaptureMode.Product)
        {
            record.AppearanceImagePath = null;
            record.ImagePreserveReferencePortrait = false;
            record.IdentityFromModelImage = false;
            return;
        }

        // For v2, both flags follow the identity source, and only the Specified source keeps and
        // requires an appearance image.
        if (record.ImageGenerationContractVersion >= 2)
        {
            record.ImagePreserveReferencePortrait =
                record.ImageIdentitySource == ModelPhotoIdentitySource.Photography;
            record.IdentityFromModelImage = record.ImageIdentitySource == ModelPhotoIdentitySource.Outfit;
            // 非指定身份时不需要形象图。
            if (record.ImageIdentitySource != ModelPhotoIdentitySource.Specified)
            {
                record.AppearanceImagePath = null;
                return;
            }

            if (string.IsNullOrWhiteSpace(record.AppearanceImagePath))
            {
                throw new VideoStudioException("请从模特库选择模特或上传形象图。", "ImageIdentityMissing");
            }

            if (record.PhotoCaptureMode == PhotoCaptureMode.Model)
            {
                // 六视图整图：同一身份的多角度参考，不遮挡。
                if (HeadCrop.IsLikelySixViewSheet(record.AppearanceImagePath))
                {
                    log?.Invoke("身份隔离：形象图是六视图整图（同一个人多角度），其余视图不遮挡，整图发给模型。");
                }
                else
                {
                    record.AppearanceImagePath = StyleReferenceFaceBlur.MaskAllButPrimaryFaceInPlace(
                        record.AppearanceImagePath, log);
                }
            }
            return;
        }

        // For v1, preserving the reference portrait turns off identity-from-model-image.
        if (record.ImagePreserveReferencePortrait)
        {
            record.IdentityFromModelImage = false;
        }

        // 不保留参考脸又没有形象图时，从模特图解析身份参考。
        if (!record.ImagePreserveReferencePortrait && string.IsNullOrWhiteSpace(record.AppearanceImagePath))
        {
            HeadCrop.FaceReference identity = ResolveIdentityReference(
                record.ImagePath,
                workDirectory,
                preparedHeadCrop,
                log);
            if (string.IsNullOrWhiteSpace(identity.Path))
            {
                throw new VideoStudioException(
                    "没选形象图，模特图本身也读不出来（文件不存在或不是图片）。" +
                    "请重新选一张模特图 —— 它决定成图里是谁；这次**没有提交、也没有扣费**。",
                    "ImageIdentityMissing");
            }

            record.IdentityFromModelImage = identity.FromModelImage;
            // 直接用模特图当身份时不再另拷一份。
            record.AppearanceImagePath = identity.FromModelImage
                ? identity.Path
                : CopyOne(identity.Path, workDirectory, "appearance");
            log?.Invoke(identity.FromModelImage
                ? $"模特照：没传形象图，直接用模特图本身当身份参考 → {record.AppearanceImagePath}"
                : $"模特照：没传形象图，用头部特写当身份参考 → {record.AppearanceImagePath}");
        }
    }

    /// <summary>按身份来源处理发给模型的风格图与模特图中的人脸。</summary>
    private static void IsolateIdentityReferences(
        JobRecord record,
        List<string> modelPaths,
        List<string> stylePaths,
        string workDirectory,
        Action<string>? log)
    {
        // Precedence: Random first, then replicating pose with a non-Photography source, then
        // Photography. Any other case masks every face. PrepareHeadSafe writes into
        // head-safe-references, while the mask calls change the file in place and return its path.
        var stylePhotography = record.PhotoCaptureMode == PhotoCaptureMode.Model &&
                               record.ImageIdentitySource == ModelPhotoIdentitySource.Photography;
        var replicateStyle = record.PhotoCaptureMode == PhotoCaptureMode.Model &&
                             record.ImageReplicatePose &&
                             record.ImageIdentitySource != ModelPhotoIdentitySource.Photography;
        var specified = record.ImageIdentitySource == ModelPhotoIdentitySource.Specified;
        var random = record.ImageIdentitySource == ModelPhotoIdentitySource.Random;
        var prepareDir = Path.Combine(workDirectory, "head-safe-references");

        for (var i = 0; i < stylePaths.Count; i++)
        {
            // 发给模型的风格图：随机/同款风格 → 头部安全处理；摄影 → 只露主脸；其它 → 全打码。
            stylePaths[i] = random
                ? StyleReferenceFaceBlur.PrepareHeadSafe(stylePaths[i], prepareDir, log, true, false)
                : replicateStyle
                    ? StyleReferenceFaceBlur.PrepareHeadSafe(stylePaths[i], prepareDir, log, true, specified)
                    : stylePhotography
                        ? StyleReferenceFaceBlur.MaskAllButPrimaryFaceInPlace(stylePaths[i], log)
                        : StyleReferenceFaceBlur.MaskAllFacesInPlace(stylePaths[i], log);
        }

        // In product mode, or with no model images, the model images are left as they are.
        if (record.PhotoCaptureMode != PhotoCaptureMode.Model || modelPaths.Count == 0)
        {
            return;
        }

        // Example: an index of 5 with 3 model images becomes 2, and a negative index becomes 0.
        var outfitIndex = Math.Clamp(record.ImageOutfitIdentityIndex, 0, modelPaths.Count - 1);
        for (var i = 0; i < modelPaths.Count; i++)
        {
            // 模特图：随机 → 头部安全处理；服装身份那张只露主脸；其余全打码。
            modelPaths[i] = random
                ? StyleReferenceFaceBlur.PrepareHeadSafe(modelPaths[i], prepareDir, log, true, false)
                : record.ImageIdentitySource == ModelPhotoIdentitySource.Outfit && i == outfitIndex
                    ? StyleReferenceFaceBlur.MaskAllButPrimaryFaceInPlace(modelPaths[i], log)
                    : StyleReferenceFaceBlur.MaskAllFacesInPlace(modelPaths[i], log);
        }
    }

    /// <summary>
    /// 解析身份参考：优先用预先裁好的头部特写；否则交给 HeadCrop 重新判定。
    /// </summary>
    public static HeadCrop.FaceReference ResolveIdentityReference(
        string? modelImagePath,
        string targetDirectory,
        string? preparedHeadCrop = null,
        Action<string>? log = null)
    {
        // The prepared crop is used only when it exists and its full path differs from the model
        // image's path, compared without regard to case. It is marked as not coming from the model
        // image.
        if (!string.IsNullOrWhiteSpace(preparedHeadCrop)
            && File.Exists(preparedHeadCrop)
            && !string.Equals(Path.GetFullPath(preparedHeadCrop), Path.GetFullPath(modelImagePath!),
                              StringComparison.OrdinalIgnoreCase))
        {
            return new HeadCrop.FaceReference(preparedHeadCrop, false);
        }

        // HeadCrop 出错时按「用模特图本身」处理；模特图文件不存在才返回空身份。
        try
        {
            return HeadCrop.ResolveFaceReference(modelImagePath, targetDirectory, log);
        }
        catch (Exception ex)
        {
            log?.Invoke($"模特照：解析身份参考时抛了异常（按「用模特图本身」处理）：{ex.Message}");
            // On any exception, the model image is used as the identity if the file exists.
            // Otherwise the result is an empty reference, which Import turns into
            // ImageIdentityMissing.
            return File.Exists(modelImagePath!) ? new HeadCrop.FaceReference(modelImagePath, true) : new HeadCrop.FaceReference(null, false);
        }
    }

    /// <summary>
    /// Returns the head crop from HeadCrop.DeriveFromStandardSheet, or null when it throws, so one
    /// failure does not stop a batch.
    /// </summary>
    public static string? PrepareIdentity(string? modelImagePath, string targetDirectory, Action<string>? log = null)
    {
        try
        {
            return HeadCrop.DeriveFromStandardSheet(modelImagePath, targetDirectory, log);
        }
        catch (Exception ex)
        {
            // 裁头意外失败时按「裁不出来」处理，不让整批失败。
            log?.Invoke($"模特照：裁头部特写时抛了异常（按裁不出来处理）：{ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Resolves into the directory HeadCrop chooses for the model image, without a prepared crop.
    /// </summary>
    public static HeadCrop.FaceReference ResolveIdentityForBatch(string? modelImagePath, Action<string>? log = null) =>
        ResolveIdentityReference(modelImagePath, HeadCrop.DirectoryFor(modelImagePath), log: log);

    /// <summary>
    /// The default work directory is the jobs directory joined with the job id.
    /// </summary>
    private static string JobStoreWorkDirectory(string jobId) => Path.Combine(AppPaths.JobsDirectory, jobId);
}
