/*
 * Holds per-unit identity image paths keyed by unit index, plus the units that keep the video's
 * own person, and looks both up by a batch item's unit index. Disposing deletes the crops
 * directory recursively.
 */
using System.IO;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Batch;

namespace AIVideoStudio.App.ViewModels;

public sealed class VideoBatchIdentity : IDisposable
{
    private readonly string? _crops;

    internal VideoBatchIdentity(
        IReadOnlyDictionary<int, string> byUnit,
        IReadOnlySet<int> keepVideoPerson,
        string? crops)
    {
        ByUnit = byUnit;
        KeepVideoPerson = keepVideoPerson;
        _crops = crops;
    }

    public IReadOnlyDictionary<int, string> ByUnit { get; }

    public IReadOnlySet<int> KeepVideoPerson { get; }

    /// <summary>
    /// Returns null when the item's unit has no identity image.
    /// </summary>
    public string? AppearanceFor(SingleVideoBatchItem item)
        => ByUnit.TryGetValue(item.UnitIndex, out var path) ? path : null;

    public bool KeepsVideoPerson(SingleVideoBatchItem item)
        => KeepVideoPerson.Contains(item.UnitIndex);

    public void Dispose()
    {
        // A null crops path means there is no directory to delete.
        if (_crops is null)
            return;
        try
        {
            if (Directory.Exists(_crops))
                Directory.Delete(_crops, recursive: true);
        }
        catch (Exception ex)
        {
            // Delete failures are logged instead of being thrown out of Dispose.
            Services.Logger.Write($"清理批量视频头像缓存失败：{ex.Message}");
        }
    }
}
