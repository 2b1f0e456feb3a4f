/*
 * Immutable records for the buyer-show feature. One carries the parameters of a pending run, and
 * the other holds a named batch of photo paths with ordering and cloud data, using its first photo
 * as the cover.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Models;

public sealed record BuyerShowPending(string TemplateId, string Name, string ScenePrompt, string Direction, string SceneMode, string SamplePlatePath, string Aspect, string Gender, string StylingNotes, int Shots, string ToneKey = "", string TonePrompt = "", bool AutoStyle = false, string ActionMode = "keep");

public sealed record BuyerShowPhotoBatch(string Id, string Name, IReadOnlyList<string> Photos, bool AutoStyle = false, bool BuiltIn = false, int SortOrder = 0, DateTimeOffset CreatedAt = default, string ActionMode = "keep", bool Public = false, string? CloudPackId = null, int CloudVersion = 0, bool Remote = false, string? OwnerKey = null)
{
    /// <summary>一批最多 12 张。</summary>
    public const int MaxPhotos = 12;
    /// <summary>
    /// Returns an empty string when the batch has no photos.
    /// </summary>
    public string CoverPath => Photos.Count > 0 ? Photos[0] : "";
}
