using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

// Moved as-is from StyleOutfitSessionPreparation.Prepare.cs; StyleOutfitSubmission and
// StyleOutfitPreparedSession need only these.
public sealed partial class StyleOutfitSessionPreparation
{
    /// <summary>
    /// The digest depends on JsonOptions and property order. Changing either changes every request
    /// hash and orphans retained folders. Fields are included, so a tuple of request parts hashes
    /// its parts rather than an empty object.
    /// </summary>
    internal static string Digest<T>(T value)
    {
        return TextDigest(JsonSerializer.Serialize(value, new JsonSerializerOptions(StyleOutfitAuthoring.JsonOptions) { IncludeFields = true }));
    }
    /// <summary>
    /// Example: any text gives 64 uppercase hex characters of SHA-256 over its UTF-8 bytes.
    /// </summary>
    internal static string TextDigest(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }
}
