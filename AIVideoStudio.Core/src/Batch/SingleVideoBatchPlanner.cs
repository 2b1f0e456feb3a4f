using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Batch;

/// <summary>
/// Pairs the selected outfit units of a video batch with the reference videos, and turns one
/// pair into a job record from the batch's frozen template.
/// </summary>
public static class SingleVideoBatchPlanner
{
    /// <summary>
    /// A self-directed batch (or one without videos) gets one task per outfit with no video;
    /// otherwise the two sides are paired as <see cref="CreateRoundRobin"/> does, one task per
    /// entry of the longer side.
    /// </summary>
    public static IReadOnlyList<SingleVideoBatchItem> Create(
        IReadOnlyList<PhotoBatchUnit> outfits, IReadOnlyList<string> videos, bool selfDirected = false)
        => selfDirected || videos.Count == 0
            ? outfits.Select((unit, index) => new SingleVideoBatchItem(unit, null, index)).ToArray()
            : CreateRoundRobin(outfits, videos, Math.Max(outfits.Count, videos.Count));

    /// <summary>
    /// Task i takes outfit i and video i, the shorter side starting over from its first entry, the
    /// same pairing <see cref="BatchPlanner.Plan"/> uses: 3 outfits and 5 videos give outfits
    /// 0,1,2,0,1 against videos 0..4.
    /// </summary>
    public static IReadOnlyList<SingleVideoBatchItem> CreateRoundRobin(
        IReadOnlyList<PhotoBatchUnit> outfits, IReadOnlyList<string> videos, int count)
    {
        if (outfits.Count == 0) throw new InvalidOperationException("请先勾选需要生成的商品。");
        if (videos.Count == 0) throw new InvalidOperationException("请先在右侧选择参考视频。");
        if (count > BatchPlanner.MaxItems)
            throw new InvalidOperationException(
                $"这一次会生成 {count} 个任务，超过上限 {BatchPlanner.MaxItems} 个 —— 每个任务都会真实生成并计费，请把范围缩小一些再试。");
        var items = new SingleVideoBatchItem[Math.Max(0, count)];
        for (var i = 0; i < items.Length; i++)
            items[i] = new SingleVideoBatchItem(outfits[i % outfits.Count], videos[i % videos.Count], i % outfits.Count);
        return items;
    }

    /// <summary>
    /// A fresh job for one pair: a copy of the frozen template (its JSON), with its own id and
    /// creation time, the unit's photos as the outfit images, the unit's catalog source, the
    /// paired video and the batch's appearance image.
    /// </summary>
    public static JobRecord CreateRecord(string templateJson, SingleVideoBatchItem item, int index, int count, string? appearance)
    {
        var record = JsonSerializer.Deserialize<JobRecord>(templateJson)
                     ?? throw new InvalidOperationException("批量视频模板无法读取。");
        record.Id = Guid.NewGuid().ToString("N");
        record.CreatedAt = DateTimeOffset.Now;
        record.Title = $"批量视频 {index + 1}/{count} · {item.Unit.Name}";
        record.ImagePath = item.Unit.Paths.FirstOrDefault();
        record.ExtraImagePaths = item.Unit.Paths.Skip(1).ToList();
        record.CatalogSource = item.Unit.CatalogSource!;
        record.VideoPath = item.VideoPath;
        record.AppearanceImagePath = string.IsNullOrWhiteSpace(appearance) ? null : appearance;
        record.Status = JobStatus.Queued;
        return record;
    }
}
