/*
 * Wraps picked files into display rows. One class turns a list of image paths into a group of
 * tiles named after the first path's folder. The other flattens a core batch item into one image,
 * one video and its reference images, with shortened display names. Properties are set only in the
 * constructors.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace AIVideoStudio.App.ViewModels;

/// <summary>
/// 「关键词-画风」一组人工产出的素材：一整文件夹就是一组。
/// </summary>
public sealed class BatchLookPreview
{
    public BatchLookPreview(IReadOnlyList<string> paths)
    {
        Tiles = paths.Select(p => new LocalImageItem(p, null)).ToList();
        // Only the first path's folder names the group. An empty list, or a path with no folder
        // part, falls back to the unnamed label.
        string? folder = paths.Count > 0 ? Path.GetDirectoryName(paths[0]) : null;
        Name = string.IsNullOrWhiteSpace(folder) ? "（未命名）" : Path.GetFileName(folder);
    }

    /// <summary>这一组的名字——它来自的文件夹的名字。</summary>
    public string Name { get; }

    /// <summary>这一组里的全部图。</summary>
    public IReadOnlyList<LocalImageItem> Tiles { get; }
}

/// <summary>
/// 批量任务里的一条：一张图 + 一条视频，以及附带的参考图。
/// </summary>
public sealed class BatchPairRow
{
    public BatchPairRow(AIVideoStudio.Core.Batch.BatchItem item)
    {
        Ordinal = $"任务 {item.Index}";
        // Only the first image is kept. An item with no images gets an empty string, which
        // HasImage reads as false.
        ImagePath = item.ImagePaths.Count > 0 ? item.ImagePaths[0] : string.Empty;
        VideoPath = item.VideoPath;
        ReferenceImagePaths = item.References.ToArray();
        ImageName = Shorten(ImagePath);
        VideoName = Shorten(VideoPath);
    }

    /// <summary>第几条素材——用来对上「这是哪一条图 + 视频」。</summary>
    public string Ordinal { get; }

    public string ImagePath { get; }
    public string VideoPath { get; }

    /// <summary>文件名——整条太长挤不下，取个能分辨的前头。</summary>
    public string ImageName { get; }
    public string VideoName { get; }

    public bool HasImage => ImagePath.Length > 0;
    public bool HasVideo => VideoPath.Length > 0;

    /// <summary>每条素材附带的参考图（可能为 0 张）。</summary>
    public IReadOnlyList<string> ReferenceImagePaths { get; }

    private static string Shorten(string path)
    {
        if (string.IsNullOrEmpty(path)) return string.Empty;
        string name = Path.GetFileName(path);
        // Names of up to 22 characters pass through unchanged. A 30-character name keeps its first
        // 22 characters plus an ellipsis.
        return name.Length <= 22 ? name : name.Substring(0, 22) + "…";
    }
}
