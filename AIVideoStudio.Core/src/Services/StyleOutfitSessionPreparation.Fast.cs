using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

// The retained record of an accepted fast plan (StyleOutfitFastPreparation.PrepareAsync), in the
// same layout RestoreAccepted reads back: request.json, attempt-1 files, transport.json and
// completed.json under scope-{scopeHash}/{cacheKey}, at retained author version 15.
public sealed partial class StyleOutfitSessionPreparation
{
    /// <summary>The fast plans' retained author version (SupportsRetainedVersion accepts it).</summary>
    internal const int FastAuthorVersion = 15;

    /// <summary>The record folder of one fast request; RestoreAccepted recomputes the same hashes.</summary>
    internal static (string Folder, string RequestHash, string CacheKey) FastFolder(string cacheDirectory, string accountScope,
        StyleOutfitInputs inputs, string savedStyleEvidence, StyleOutfitAuthorRequest request)
    {
        var scopeHash = TextDigest(accountScope);
        var requestHash = Digest((FastAuthorVersion, inputs, TextDigest(savedStyleEvidence), request));
        var cacheKey = TextDigest(scopeHash + "\n" + requestHash);
        return (Path.Combine(Path.GetFullPath(cacheDirectory), "scope-" + scopeHash, cacheKey), requestHash, cacheKey);
    }

    /// <summary>
    /// Writes the accepted fast session once and reads it back through the same checks a restart
    /// uses (Load validates the raw session again), so an invalid assembly is never returned.
    /// </summary>
    internal static StyleOutfitPreparedSession RetainFast(string folder, string accountScope, StyleOutfitInputs inputs,
        string savedStyleEvidence, StyleOutfitAuthorRequest request, StyleOutfitSession session, string receipt,
        IReadOnlyList<StyleOutfitMediaBinding> transport, int fastPlanVersion)
    {
        var scopeHash = TextDigest(accountScope);
        var evidenceHash = TextDigest(savedStyleEvidence);
        var requestHash = Digest((FastAuthorVersion, inputs, evidenceHash, request));
        var cacheKey = TextDigest(scopeHash + "\n" + requestHash);
        Directory.CreateDirectory(folder);
        var provenance = JsonSerializer.Serialize(new Provenance(CacheFormat, FastAuthorVersion, scopeHash, requestHash,
            inputs, evidenceHash, request), StyleOutfitAuthoring.JsonOptions);
        var raw = JsonSerializer.Serialize(session, StyleOutfitAuthoring.JsonOptions);
        var stem = Path.Combine(folder, "attempt-1");
        WriteNew(Path.Combine(folder, "request.json"), provenance);
        WriteNew(stem + ".request.json", JsonSerializer.Serialize(request, StyleOutfitAuthoring.JsonOptions));
        WriteNew(stem + ".response.json", JsonSerializer.Serialize(new ResponseProvenance(Digest(request), TextDigest(raw),
            TextDigest(receipt)), StyleOutfitAuthoring.JsonOptions));
        WriteNew(stem + ".raw.json", raw);
        WriteNew(stem + ".receipt.txt", receipt);
        WriteNew(Path.Combine(folder, "transport.json"), JsonSerializer.Serialize(transport, StyleOutfitAuthoring.JsonOptions));
        WriteNew(Path.Combine(folder, "fast-plan.txt"), fastPlanVersion.ToString());
        var parsed = ParseAndValidate(inputs, raw, request with { TransportMedia = transport });
        if (parsed.Failures.Count != 0 || parsed.Session is null)
        {
            WriteNew(stem + ".failures.json", JsonSerializer.Serialize(parsed.Failures, StyleOutfitAuthoring.JsonOptions));
            throw new StyleOutfitFastPlanException("fast_plan_invalid",
                "The fast plan did not validate: " + string.Join("; ", parsed.Failures.Take(8)));
        }
        WriteNew(Path.Combine(folder, "completed.json"), JsonSerializer.Serialize(new Completion(CacheFormat,
            FastAuthorVersion, requestHash, cacheKey, 1, StyleOutfitValidation.OutfitHash(parsed.Session), TextDigest(raw),
            TextDigest(receipt), Digest(request)), StyleOutfitAuthoring.JsonOptions));
        var loaded = Load(folder, inputs, request with { TransportMedia = transport }, provenance, requestHash, cacheKey, FastAuthorVersion);
        return loaded with { Request = loaded.Request with { TransportMedia = transport } };
    }
}
