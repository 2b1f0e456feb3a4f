using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Video;

/// <summary>
/// One inventory row = ONE POSITION + ONE MODE + SourceImages[], together with its SourceViews,
/// Evidence and Marks.
/// <para><c>BaseLook</c> (default false): marks the row as the position's base look.</para>
/// <para><c>States</c>: optional ordered list of state windows for a continuous source; null for
/// cut/discrete rows.</para>
/// <para><c>ItemName</c>: simple string id; empty by default.</para>
/// </summary>
public sealed record VideoInventoryItem(
    string Position, string Mode, IReadOnlyList<int> SourceImages,
    IReadOnlyList<VideoSourceView> SourceViews, string Evidence, string Marks,
    bool BaseLook = false, IReadOnlyList<VideoItemState>? States = null,
    string ItemName = "");

/// <summary>One continuous state = a [START,END) window in seconds with a label.</summary>
public sealed record VideoItemState([property: JsonPropertyName("start")] double StartSeconds,
    [property: JsonPropertyName("end")] double EndSeconds, [property: JsonPropertyName("state")] string State);
