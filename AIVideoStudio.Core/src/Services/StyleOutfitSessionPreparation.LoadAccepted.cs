/*
 * Rebuilds an accepted session from a retained record folder and checks it again before handing it
 * back. IdentityHash reduces an identity file to SHA-256 hex, or "" when there is none. Load reads
 * completed.json to find the accepted attempt. It then re-hashes that attempt's raw output and
 * receipt and parses and validates the raw output once more.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public sealed partial class StyleOutfitSessionPreparation
{
    /// <summary>SHA-256 of the identity file, or "" for a session without one (headless or generated).</summary>
    private static string IdentityHash(string identityPath) =>
        string.IsNullOrWhiteSpace(identityPath) || !File.Exists(identityPath)
            ? ""
            : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(identityPath)));

    /// <summary>
    /// Rebuilds the accepted session from a completed folder: the provenance must be the expected
    /// one, completed.json must name this request, and the accepted attempt's raw output and
    /// receipt must still hash to the recorded values and validate again. Any mismatch throws
    /// InvalidDataException.
    /// </summary>
    private static StyleOutfitPreparedSession Load(string folder, StyleOutfitInputs inputs,
        StyleOutfitAuthorRequest request, string expectedProvenance, string requestHash, string cacheKey, int authorVersion)
    {
        // The comparison is exact text, so any difference in whitespace or property order counts
        // as a changed provenance.
        if (File.ReadAllText(Path.Combine(folder, "request.json")) != expectedProvenance)
            throw new InvalidDataException("Retained author provenance changed.");
        var completedPath = Path.Combine(folder, "completed.json");
        var completion = JsonSerializer.Deserialize<Completion>(File.ReadAllText(completedPath), StyleOutfitAuthoring.JsonOptions)
            ?? throw new InvalidDataException("Retained completion is empty.");
        // Only attempts 1 and 2 exist, so a recorded 0 or 3 is rejected along with a foreign
        // request hash or cache key.
        if (completion.FormatVersion != CacheFormat || completion.AuthorVersion != authorVersion
            || completion.RequestHash != requestHash || completion.CacheKey != cacheKey
            || completion.AcceptedAttempt is < 1 or > 2)
            throw new InvalidDataException("Retained completion belongs to another request.");
        var stem = Path.Combine(folder, "attempt-" + completion.AcceptedAttempt);
        var rawPath = stem + ".raw.json";
        var raw = File.ReadAllText(rawPath);
        var receipt = File.ReadAllText(stem + ".receipt.txt");
        // Both sides come from TextDigest's uppercase hex, so ordinal string equality is enough
        // here.
        if (TextDigest(raw) != completion.RawHash || TextDigest(receipt) != completion.ReceiptHash)
            throw new InvalidDataException("The accepted author response changed.");
        var parsed = ParseAndValidate(inputs, raw, request);
        // The outfit hash is recomputed after normalization, so a change in normalization or
        // validation rules that alters the outfit also fails here.
        if (parsed.Failures.Count != 0 || parsed.Session is not { } session
            || StyleOutfitValidation.OutfitHash(session) != completion.OutfitHash)
            throw new InvalidDataException("The accepted author response no longer validates.");
        // The flag is true only when the attempt's request file is more than one second older than
        // completed.json. For example, a gap of 5 seconds gives true, while files written within
        // the same second give false.
        return new StyleOutfitPreparedSession(inputs, session, request, completion.OutfitHash, cacheKey,
            File.Exists(stem + ".request.json") && File.GetLastWriteTimeUtc(stem + ".request.json") < File.GetLastWriteTimeUtc(completedPath).AddSeconds(-1),
            rawPath)
        {
            InputsDigest = Digest(inputs),
            RequestDigest = Digest(request),
            SessionDigest = Digest(session),
            RawDigest = TextDigest(raw),
            ReceiptDigest = TextDigest(receipt),
            AcceptedAt = File.GetLastWriteTimeUtc(completedPath),
        };
    }
}
