/*
 * Loads the user agreement once, on first use of the class, from an embedded assembly resource and
 * trims it. If the resource is missing, Text holds a fixed fallback message instead of throwing.
 */
using System.IO;

namespace AIVideoStudio.Mac;

internal static class UserAgreement
{
    public const string Version = "1.0";

    private const string ResourceName =
        "AIVideoStudio.App.Legal.UserAgreement.txt";

    public static string Text { get; } = Load();

    private static string Load()
    {
        using var stream = typeof(UserAgreement).Assembly
            .GetManifestResourceStream(ResourceName);
        if (stream is null)
        {
            return "用户协议加载失败。请更新客户端后重试，或联系客服获取协议文本。";
        }
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd().Trim();
    }
}
