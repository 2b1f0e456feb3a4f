using System.Collections.Generic;

namespace AIVideoStudio.Core.Video;

/// <summary>
/// Record equality compares list members such as SourceImages by reference, so equal contents in
/// separate lists do not make two records equal.
/// </summary>
public sealed record VideoMarkContract(
    string Description,
    int Count,
    string Location,
    string Color,
    string Text,
    IReadOnlyList<int> SourceImages);

public sealed record VideoItemContract(
    string Role,
    IReadOnlyList<int> SourceImages,
    VideoItemMode Mode,
    IReadOnlyList<VideoMarkContract> Marks);

public sealed record VideoSceneContract(
    bool ReferenceVideoAuthority,
    string Evidence);

public sealed record VideoOutputContract(string CleanupRule);

/// <summary>
/// Either time bound may be null, leaving an overlay untimed or open at one end.
/// </summary>
public sealed record VideoOverlayContract(
    string Text,
    string Location,
    double? StartSeconds,
    double? EndSeconds,
    string Kind);

/// <summary>
/// Inner values default to empty strings and Extras defaults to null, so readers must handle a null
/// Extras.
/// </summary>
public sealed record VideoWardrobeSegment(
    double StartSeconds,
    double EndSeconds,
    string ReferenceOuter,
    string TargetOuter,
    string ReferenceInner = "",
    string TargetInner = "",
    IReadOnlyDictionary<string, string>? Extras = null);

public sealed record VideoSourceView(
    int ImageIndex,
    string View);
