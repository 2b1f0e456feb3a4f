namespace AIVideoStudio.Core.Batch;

/// <summary>
/// 图片/视频侧各自是"多张/多段"还是"只有一张/一段"的组合。两侧都只有一个时
/// 是普通的单条生成，不走批量，所以这里只有三种。
/// 这里不记关系，只记形状，方便调用方和测试各自读出自己关心的那一面。
/// </summary>
public enum BatchShape
{
    /// <summary>1 张图 ↔ N 段视频 —— 同一张图套不同风格的动作。</summary>
    OneImageManyVideos,

    /// <summary>N 张图 ↔ 1 段视频 —— 不同套装/角度拆成多条任务。</summary>
    ManyImagesOneVideo,

    /// <summary>N 张图 ↔ N 段视频 —— 按序配对，短的一侧从头循环。</summary>
    ManyImagesManyVideos,

    /// <summary>Names the batch page uses for the same shapes.</summary>
    SingleImageManyVideos = OneImageManyVideos,
    OneImageManyDubbing = OneImageManyVideos,
    ManyImagesSingleVideo = ManyImagesOneVideo,
    ManyFromOne = ManyImagesOneVideo,
    ManyPairs = ManyImagesManyVideos
}
