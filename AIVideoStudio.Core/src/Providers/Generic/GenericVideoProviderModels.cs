namespace AIVideoStudio.Core.Providers.Generic;

/// <summary>
/// Inherit is zero, so an unset value takes the aspect ratio from the reference.
/// </summary>
public enum AspectRatioMode
{
    InheritFromReference = 0,
    Fixed = 1
}

public enum AssetProvisionKind
{
    Manual = 0,
    MultipartUpload = 1,
    PolicyUpload = 2,
    BodyUpload = 3,
    DataUrl = 4,
    /// <summary>Name the validation uses for Manual: the file is handed on as it is (「不处理」).</summary>
    None = Manual
}

/// <summary>
/// Inherit is zero, so an unset value takes the duration from the reference.
/// </summary>
public enum DurationMode
{
    InheritFromReference = 0,
    Fixed = 1
}

public enum ResultKind
{
    VideoUrl = 0,
    FileId = 1,
    Base64 = 2,
    Response = 3,
    CreateVisionRedirect = 4,
    /// <summary>Names the validation uses for VideoUrl and Base64.</summary>
    DirectUrl = VideoUrl,
    InlineBase64 = Base64
}
