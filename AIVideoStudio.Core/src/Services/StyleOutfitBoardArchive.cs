/*
 * Archives a finalized outfit board PNG together with byte copies of the accepted author response
 * and receipt it was rendered from, in a folder named from digests of the account scope and asset
 * id. SaveAsync re-renders the prepared session and revalidates its on-disk original through
 * ValidateOriginalAsync. It then builds a hashed manifest and either returns a matching existing
 * association or stages files in a pending directory that it moves into place. LoadAsync reverses
 * this: it checks the envelope hash, the versions, the scope, the asset, the board file hash and
 * the archived copies, then reruns validation and rendering. Both methods share the Folder layout
 * and the digest helpers, and a saver that loses the move race accepts the winner only if the
 * bindings match.
 */
using AIVideoStudio.Core.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

// Binds a finalized board PNG to the exact non-pending author-response
// artifacts from which it was rendered. The account-scoped association
// directory publishes last and every existing association must match it
// byte-for-byte and semantically.
public static class StyleOutfitBoardArchive
{
    /// <summary>
    /// Stored in each manifest; LoadAsync throws when a stored value differs, so a change makes
    /// earlier associations fail to load instead of returning null.
    /// </summary>
    private const int FormatVersion = 1;
    /// <summary>
    /// The authenticated record. It holds full paths to the original raw response and receipt plus
    /// hashes of their archived copies, so LoadAsync can check both sets of files.
    /// </summary>
    private sealed record Manifest(
        int FormatVersion,
        int AuthorVersion,
        string ScopeHash,
        string GarmentId,
        string LookId,
        string AssetId,
        string BoardSha256,
        StyleOutfitInputs Inputs,
        AIVideoStudio.Core.Models.StyleOutfitSession Session,
        StyleOutfitAuthorRequest Request,
        string IdentityPath,
        string OutfitHash,
        string RawPath,
        string ReceiptPath,
        string RawHash,
        string ReceiptHash,
        string CacheKey
    );
    /// <summary>
    /// Carries the manifest as a JSON string plus the TextDigest of that exact string, so LoadAsync
    /// checks the hash before deserializing and never depends on re-serialization producing
    /// identical text.
    /// </summary>
    private sealed record Envelope(string ManifestJson, string ManifestHash);

    /// <summary>
    /// The returned association is re-read through LoadAsync rather than built from the in-memory
    /// manifest, so callers only receive a record that passes every load check.
    /// </summary>
    public static async Task<StyleOutfitBoardAssociation> SaveAsync(
        string cacheRoot,
        string accountScope,
        string garmentId,
        string lookId,
        string assetId,
        string boardPath,
        StyleOutfitPreparedSession prepared,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        ValidateArguments(cacheRoot, accountScope, assetId, boardPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(garmentId);
        ArgumentException.ThrowIfNullOrWhiteSpace(lookId);
        ct.ThrowIfCancellationRequested();

        // Binds exactly the review board composited from the session being saved.
        prepared.RenderBoard();
        // The canonical session is restored from prepared.RawPath on disk, so the digest
        // comparison below rejects an in-memory session or outfit hash that no longer matches the
        // accepted response.
        var canonical = await ValidateOriginalAsync(
            prepared.Inputs, prepared.Request, prepared.RawPath,
            prepared.CacheKey, accountScope, ct).ConfigureAwait(false);
        if (Digest(prepared.Session) != Digest(canonical.Session) ||
            prepared.OutfitHash != canonical.OutfitHash)
            throw Invalid("The supplied board session differs from its accepted author response.");

        // The raw and receipt text read here is hashed into the manifest and also written to
        // staging, so the archived copies and their hashes always describe the same bytes.
        var raw = await File.ReadAllTextAsync(canonical.RawPath, ct).ConfigureAwait(false);
        // Throws when the raw path does not end in ".raw.json", before anything is written.
        var receiptPath = ReceiptPath(canonical.RawPath);
        var receipt = await File.ReadAllTextAsync(receiptPath, ct).ConfigureAwait(false);
        // AuthorVersion is written as 15 while LoadAsync compares it with
        // StyleOutfitAuthoring.Version, so a saved record reloads only while that constant
        // equals 15.
        var manifest = new Manifest(FormatVersion, 15,
            TextDigest(accountScope), garmentId, lookId, assetId, FileHash(boardPath),
            canonical.Inputs, canonical.Session, canonical.Request,
            IdentityPath(canonical.Inputs, canonical.Request), canonical.OutfitHash,
            Path.GetFullPath(canonical.RawPath), Path.GetFullPath(receiptPath),
            TextDigest(raw), TextDigest(receipt), canonical.CacheKey);

        // Resolves to cacheRoot/scope-<scope digest>/asset-<asset digest>, the same path LoadAsync
        // reads.
        var folder = Folder(cacheRoot, accountScope, assetId);
        if (Directory.Exists(folder))
        {
            // Repeating a save with identical bindings returns the stored association. LoadAsync
            // throws on a corrupt or mismatched record, and it returns null only if the folder
            // disappears between the Exists check and the load.
            var existing = await LoadAsync(cacheRoot, accountScope, assetId, boardPath, ct)
                .ConfigureAwait(false) ??
                throw Invalid("The existing board association is incomplete.");
            // Board hash and asset id are not compared here because LoadAsync has already enforced
            // both against boardPath and assetId.
            if (existing.GarmentId != garmentId || existing.LookId != lookId ||
                existing.OutfitHash != canonical.OutfitHash ||
                existing.RawPath != manifest.RawPath ||
                Digest(existing.Inputs) != Digest(canonical.Inputs) ||
                Digest(existing.Request) != Digest(canonical.Request) ||
                Digest(existing.Session) != Digest(canonical.Session))
            {
                throw Invalid("An existing board asset cannot be rebound to another outfit or author response.");
            }
            return existing;
        }

        var parent = Path.GetDirectoryName(folder)!;
        Directory.CreateDirectory(parent);
        // Staging shares the final folder's parent so the move is a rename within one directory.
        // The GUID keeps concurrent savers apart, and the prefix never matches the "asset-" names
        // that LoadAsync reads.
        var staging = Path.Combine(parent, ".pending-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            // Serialized once, so the string embedded in the envelope is exactly the string that
            // was hashed.
            var manifestJson = JsonSerializer.Serialize(manifest, StyleOutfitAuthoring.JsonOptions);
            // Keep a byte-level copy of the exact originals just validated,
            // so later ownership and renderer changes cannot affect provenance.
            WriteNew(Path.Combine(staging, "accepted.raw.json"), raw);
            WriteNew(Path.Combine(staging, "accepted.receipt.txt"), receipt);
            WriteNew(Path.Combine(staging, "association.json"),
                JsonSerializer.Serialize(new Envelope(manifestJson, TextDigest(manifestJson)),
                    StyleOutfitAuthoring.JsonOptions));

            // Validation and hashing are repeated after the writes, right before publication. A
            // board, raw response or receipt that changed meanwhile aborts the save, and the
            // finally block removes the staging directory.
            ct.ThrowIfCancellationRequested();
            await ValidateOriginalAsync(canonical.Inputs, canonical.Request, canonical.RawPath,
                canonical.CacheKey, accountScope, ct).ConfigureAwait(false);
            if (FileHash(boardPath) != manifest.BoardSha256 ||
                TextDigest(await File.ReadAllTextAsync(canonical.RawPath, ct).ConfigureAwait(false)) != manifest.RawHash ||
                TextDigest(await File.ReadAllTextAsync(receiptPath, ct).ConfigureAwait(false)) != manifest.ReceiptHash)
            {
                throw Invalid("Board or accepted author proof changed while archiving.");
            }

            // Only an IOException while the destination exists is treated as a lost race; any
            // other failure propagates after staging cleanup.
            try
            { Directory.Move(staging, folder); }
            catch (IOException) when (Directory.Exists(folder))
            {
                // The winner must load successfully and bind the same garment, look, raw path,
                // outfit and author data, otherwise this save fails.
                var racy = await LoadAsync(cacheRoot, accountScope, assetId, boardPath, ct)
                    .ConfigureAwait(false);
                if (racy is null || racy.GarmentId != garmentId || racy.LookId != lookId ||
                    racy.RawPath != manifest.RawPath || racy.OutfitHash != manifest.OutfitHash ||
                    Digest(racy.Inputs) != Digest(manifest.Inputs) ||
                    Digest(racy.Session) != Digest(manifest.Session) ||
                    Digest(racy.Request) != Digest(manifest.Request))
                {
                    throw Invalid("Another association already owns this board asset.");
                }
                return racy;
            }
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); }

        // After a successful move the staging directory no longer exists, so the finally block
        // does nothing and the published folder is read back from disk.
        return await LoadAsync(cacheRoot, accountScope, assetId, boardPath, ct).ConfigureAwait(false)
            ?? throw Invalid("The board association was not published.");
    }

    // Returns null only when no association exists. Presence requires a
    // complete, authenticated record attached to the same account scope.
    public static async Task<StyleOutfitBoardAssociation?> LoadAsync(
        string cacheRoot,
        string accountScope,
        string assetId,
        string boardPath,
        CancellationToken ct = default)
    {
        // Blank arguments yield null here, whereas SaveAsync throws for them.
        if (string.IsNullOrWhiteSpace(cacheRoot) || string.IsNullOrWhiteSpace(accountScope) ||
            string.IsNullOrWhiteSpace(assetId) || string.IsNullOrWhiteSpace(boardPath))
        { return null; }
        var folder = Folder(cacheRoot, accountScope, assetId);
        // A missing folder is the only other null case; a folder without association.json makes
        // the read throw.
        if (!Directory.Exists(folder)) return null;

        var envelope = JsonSerializer.Deserialize<Envelope>(
            await File.ReadAllTextAsync(Path.Combine(folder, "association.json"), ct).ConfigureAwait(false),
            StyleOutfitAuthoring.JsonOptions)
            ?? throw Invalid("The board association is unreadable.");
        if (TextDigest(envelope.ManifestJson) != envelope.ManifestHash)
            throw Invalid("The board association was changed.");
        var manifest = JsonSerializer.Deserialize<Manifest>(envelope.ManifestJson, StyleOutfitAuthoring.JsonOptions)
            ?? throw Invalid("The board association is unreadable.");
        // FileHash throws if boardPath does not exist, so a missing board is an error rather than
        // "no association".
        if (manifest.FormatVersion != FormatVersion ||
            manifest.AuthorVersion != StyleOutfitAuthoring.Version ||
            manifest.ScopeHash != TextDigest(accountScope) || manifest.AssetId != assetId ||
            manifest.BoardSha256 != FileHash(boardPath))
        { throw Invalid("The board association belongs to another account or asset."); }

        var rawAccepted = Path.Combine(folder, "accepted.raw.json");
        var receiptAccepted = Path.Combine(folder, "accepted.receipt.txt");
        // These are the archived copies inside the folder; the originals at manifest.RawPath are
        // checked separately by ValidateOriginalAsync, so both sets must still exist.
        if (!File.Exists(rawAccepted) || !File.Exists(receiptAccepted) ||
            TextDigest(await File.ReadAllTextAsync(rawAccepted, ct).ConfigureAwait(false)) != manifest.RawHash ||
            TextDigest(await File.ReadAllTextAsync(receiptAccepted, ct).ConfigureAwait(false)) != manifest.ReceiptHash)
        { throw Invalid("The accepted board proof is missing or changed."); }

        var prepared = await ValidateOriginalAsync(manifest.Inputs, manifest.Request, manifest.RawPath,
            manifest.CacheKey, accountScope, ct).ConfigureAwait(false);
        prepared.RenderBoard();
        // Comparing the rendered session digest requires that the current originals and renderer
        // still reproduce the stored session exactly.
        if (Digest(prepared.Session) != Digest(manifest.Session))
            throw Invalid("The accepted author provenance no longer reproduces this board.");

        // ScopeHash, RawHash, ReceiptHash and the version fields stay internal; the board path is
        // returned as a full path.
        return new StyleOutfitBoardAssociation(
            manifest.GarmentId,
            manifest.LookId,
            assetId,
            manifest.BoardSha256,
            manifest.Inputs,
            manifest.Session,
            manifest.Request,
            manifest.IdentityPath,
            manifest.OutfitHash,
            manifest.RawPath,
            manifest.ReceiptPath,
            manifest.CacheKey,
            Path.GetFullPath(boardPath));
    }

    // Reloading binds the scoped accepted files to the requested cache-key and
    // only then reruns the normal independently authored outfit validator.
    private static Task<StyleOutfitPreparedSession> ValidateOriginalAsync(
        StyleOutfitInputs inputs,
        StyleOutfitAuthorRequest request,
        string rawPath,
        string cacheKey,
        string accountScope,
        CancellationToken ct)
    {
        // Expects rawPath at root/scope-<scope digest>/<cacheKey>/name.raw.json with
        // completed.json beside it. For /c/scope-X/k1/a.raw.json, the directory is /c/scope-X/k1,
        // which must be named k1, and the scope directory is /c/scope-X, which must have a parent.
        ct.ThrowIfCancellationRequested();
        var directory = Path.GetDirectoryName(Path.GetFullPath(rawPath)) ??
            throw Invalid("Accepted author source has no directory.");
        var scopeDirectory = Directory.GetParent(directory) ??
            throw Invalid("Accepted author source has no scope.");
        if (scopeDirectory.Parent is null)
            throw Invalid("Accepted author source has no cache root.");
        if (scopeDirectory.Name != "scope-" + TextDigest(accountScope) ||
            Path.GetFileName(directory) != cacheKey ||
            !File.Exists(Path.Combine(directory, "completed.json")))
        { throw Invalid("The accepted author source is missing or belongs to another account."); }

        // Validate the supplied raw response against the caller's retained
        // author bindings.
        var prepared = StyleOutfitSessionPreparation.RestoreAccepted(rawPath, accountScope);
        // The restored preparation must carry the caller's inputs, request and cache key, so
        // manifest or caller values cannot be swapped for another response's.
        if (Digest(prepared.Inputs) != Digest(inputs) ||
            Digest(prepared.Request) != Digest(request) || prepared.CacheKey != cacheKey)
            throw Invalid("The retained author bindings or original inputs changed.");
        // Comparison follows the platform's usual path case rules and rejects a restored attempt
        // whose raw path differs from the supplied one.
        if (!string.Equals(Path.GetFullPath(prepared.RawPath), Path.GetFullPath(rawPath),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw Invalid("The supplied source is not the accepted author attempt.");
        prepared.RenderBoard();
        // The work is synchronous and is wrapped in a completed task.
        return Task.FromResult(prepared);
    }

    /// <summary>
    /// Returns an empty string for headless or generated identities. Otherwise exactly one media
    /// item with SourceId "identity" and Authority "identity only" must exist, or Single throws.
    /// </summary>
    private static string IdentityPath(StyleOutfitInputs inputs, StyleOutfitAuthorRequest request) =>
        !inputs.Headless && !inputs.GeneratedIdentity
            ? request.Media.Single(m => m.SourceId == "identity" && m.Authority == "identity only").Path
            : "";

    // Matches the accepted raw attempt’s same-stem receipt companion.
    // Fail closed if that invariant is absent.
    private static string ReceiptPath(string rawPath)
    {
        // For example, "d/a1.raw.json" becomes "d/a1.receipt.txt".
        if (!rawPath.EndsWith(".raw.json", StringComparison.Ordinal))
            throw Invalid("The accepted raw source has an invalid suffix.");
        return rawPath[..^".raw.json".Length] + ".receipt.txt";
    }

    /// <summary>
    /// Hashing scope and asset keeps arbitrary ids out of path segments; GetFullPath resolves a
    /// relative root against the current directory.
    /// </summary>
    private static string Folder(string root, string scope, string asset) =>
        Path.Combine(Path.GetFullPath(root), "scope-" + TextDigest(scope), "asset-" + TextDigest(asset));
    private static void ValidateArguments(string root, string scope, string asset, string board)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(scope);
        ArgumentException.ThrowIfNullOrWhiteSpace(asset);
        ArgumentException.ThrowIfNullOrWhiteSpace(board);
    }
    /// <summary>
    /// Uppercase hex SHA-256 of the file bytes; every comparison is ordinal string equality, so
    /// this format must stay the same everywhere it is stored and checked.
    /// </summary>
    private static string FileHash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
    private static string TextDigest(string text) => StyleOutfitSessionPreparation.TextDigest(text);
    private static string Digest<T>(T value) => StyleOutfitSessionPreparation.Digest(value);
    /// <summary>
    /// Every failure here shares the code "outfit_board_association_invalid", and only the message
    /// differs.
    /// </summary>
    private static StyleOutfitPreparationException Invalid(string message, Exception? ex = null) =>
        new("outfit_board_association_invalid", message, ex);
    // Never silently overwrite an archived original during promotion.
    private static void WriteNew(string path, string text)
    {
        // CreateNew throws if the file already exists. Encoding.UTF8.GetBytes adds no byte-order
        // mark, so reading the file back yields the same text and TextDigest still matches.
        // Flushing to disk happens before the directory is moved.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        stream.Write(Encoding.UTF8.GetBytes(text));
        stream.Flush(flushToDisk: true);
    }
}
