namespace AIVideoStudio.Core.Services;

/// <summary>Content type of a media file from its extension (with or without the dot).</summary>
public static class MediaNaming
{
    /// <summary>Unrecognised extensions give "application/octet-stream".</summary>
    public static string GuessContentType(string extension) =>
        (extension ?? "").TrimStart('.').ToLowerInvariant() switch
        {
            "jpg" or "jpeg" => "image/jpeg",
            "png" => "image/png",
            "webp" => "image/webp",
            "gif" => "image/gif",
            "bmp" => "image/bmp",
            "mp4" => "video/mp4",
            "mov" => "video/quicktime",
            "webm" => "video/webm",
            "m4v" => "video/x-m4v",
            "mp3" => "audio/mpeg",
            "m4a" => "audio/mp4",
            "wav" => "audio/wav",
            "aac" => "audio/aac",
            _ => "application/octet-stream",
        };
}
