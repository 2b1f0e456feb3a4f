/*
 * Pairs each batch shape with a title and detail for display, and tells per shape whether images
 * or videos come as a folder.
 */
using AIVideoStudio.Core.Batch;

namespace AIVideoStudio.App.ViewModels;

/// <summary>
/// 一种批量形状的选项（图/视是多还是单），自带给用户看的「标题—说明」。
/// </summary>
public sealed record BatchShapeOption(BatchShape Shape, string Title, string Detail)
{
    /// <summary>「标题—说明」一行式的值（给只展示不操作的辅显，如弹窗里的挑选摘要）。</summary>
    public string Display => $"{Title}　—　{Detail}";
}

internal static class BatchShapeExtensions
{
    /// <summary>这一形状下，图是不是「一组」（输入要一个文件夹）。</summary>
    public static bool ImagesAreMany(this BatchShape shape) =>
        shape is BatchShape.ManyPairs or BatchShape.ManyFromOne;

    /// <summary>这一形状下，视频是不是「一组」（输入要一个文件夹）。</summary>
    public static bool VideosAreMany(this BatchShape shape) =>
        shape is BatchShape.ManyPairs or BatchShape.OneImageManyDubbing;
}
