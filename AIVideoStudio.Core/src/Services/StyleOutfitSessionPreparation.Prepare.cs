/*
 * Prepares an outfit session once per account scope and request, keeping every authoring step on
 * disk so later calls and restarts reuse it. PrepareAsync hashes the inputs and serializes callers
 * with equal scope and request hash through a reference-counted semaphore. Inside the gate it
 * works in one folder per request: it restores an accepted session, resumes retained attempts
 * through TryResumeIncomplete, or calls the author delegate for at most two attempts, the second
 * being a repair built from the first attempt's raw output and failures. Each record is written
 * with WriteNew, and completed.json marks the accepted attempt before Load builds the result.
 * RestoreAccepted rechecks provenance, scope, folder names and transport bytes before an accepted
 * session is reused.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Prepares outfit sessions behind a per-request gate, so concurrent callers share one retained
/// author run. Each retained record is written once and can be read again after a restart.
/// </summary>
public sealed partial class StyleOutfitSessionPreparation
{
    /// <summary>
    /// Written into both the provenance and completion records. RestoreAccepted rejects any
    /// request.json whose FormatVersion differs, so changing this value stops every retained folder
    /// from being restored.
    /// </summary>
    private const int CacheFormat = 1;
    /// <summary>
    /// Guards every read and write of Gates and every change to a Gate's Users count.
    /// </summary>
    private static readonly object GatesLock = new();
    /// <summary>
    /// Static, so all instances in the process share it. Keys compare case-insensitively on
    /// Windows, matching the path comparisons used elsewhere in this class.
    /// </summary>
    private static readonly Dictionary<string, Gate> Gates =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>
    /// Pairs the per-key mutex with a count of callers that are waiting on it or holding it. The
    /// dictionary entry is dropped only when that count returns to zero.
    /// </summary>
    private sealed class Gate
    {
        /// <summary>
        /// An initial and maximum count of 1 makes this an awaitable mutex, so only one caller per
        /// key touches the request folder at a time.
        /// </summary>
        public readonly SemaphoreSlim Semaphore = new(1, 1);
        public int Users;
    }
    /// <summary>
    /// Serialized as request.json. TryResumeIncomplete compares this exact text, so the field order
    /// and JsonOptions must stay stable. SavedStyleEvidence receives the evidence digest, not the
    /// evidence text.
    /// </summary>
    private sealed record Provenance(int FormatVersion, int AuthorVersion, string ScopeHash,
        string RequestHash, StyleOutfitInputs Inputs, string SavedStyleEvidence,
        StyleOutfitAuthorRequest Request);
    /// <summary>
    /// Content of completed.json. AcceptedAttempt is 1 or 2, and the hashes tie the accepted outfit
    /// to the raw text, the receipt and the request that produced them.
    /// </summary>
    private sealed record Completion(int FormatVersion, int AuthorVersion, string RequestHash,
        string CacheKey, int AcceptedAttempt, string OutfitHash, string RawHash, string ReceiptHash,
        string AcceptedRequestHash);
    /// <summary>
    /// Stored per attempt as attempt-N.response.json. Replay checks it against the raw, receipt and
    /// request files, so any edit to those files is detected.
    /// </summary>
    private sealed record ResponseProvenance(string RequestHash, string RawHash, string ReceiptHash);

    /// <summary>
    /// Order of precedence: an accepted retained session, then a resumable retained attempt, then
    /// fresh authoring. With allowFreshAfterRejected set, an accepted session is not returned
    /// directly and the call goes on to resume or author. Failures surface as
    /// StyleOutfitPreparationException with a code, or as InvalidDataException from
    /// RestoreAccepted.
    /// </summary>
    public async Task<StyleOutfitPreparedSession> PrepareAsync(
        StyleOutfitInputs inputs, string identityPath, string savedStyleEvidence,
        string cacheDirectory, string accountScope,
        Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>> author,
        CancellationToken ct = default, bool allowFreshAfterRejected = false)
    {
        StyleOutfitAuthorRequest request;
        // Taken before waiting on the gate. It is compared later with the current file to decide
        // whether the identity is unchanged.
        var identityHash = IdentityHash(identityPath);
        // Only this digest reaches request.json and the request hash; the evidence text itself is
        // not stored in provenance.
        var evidenceHash = TextDigest(savedStyleEvidence);
        var authorVersion = StyleOutfitAuthoring.Version;
        var scopeHash = TextDigest(accountScope);
        // The hash is built from the request without transport media, so it is known before media
        // preparation. It is the hash RestoreAccepted recomputes from request.json; the scope
        // enters through the gate key and the cache key. Two callers with equal inputs, evidence,
        // scope and author version get the same hash and therefore the same gate and folder.
        var requestHash = Digest((authorVersion, inputs, evidenceHash, StyleOutfitAuthoring.Build(inputs, identityPath, savedStyleEvidence)));
        try
        {
            // Binding the sources throws InvalidDataException or ArgumentException for unusable
            // ones. Both are reported as one rejection code.
            request = StyleOutfitAuthoring.Build(inputs, identityPath, savedStyleEvidence);
        }
        catch (Exception error) when (error is InvalidDataException or ArgumentException)
        {
            throw new StyleOutfitPreparationException("outfit_source_media_rejected", error.Message, null);
        }
        // Uses the raw scope text, not its hash, with a NUL separator between scope and hash, so
        // different scopes never share a gate even when their request hashes are equal.
        var key = accountScope + "\u0000" + requestHash;
        Gate gate;
        lock (GatesLock)
        {
            // Gets the existing gate or creates one. Users is raised before waiting, so a
            // concurrent finishing caller cannot remove an entry this caller is about to wait on.
            if (!Gates.TryGetValue(key, out gate!)) Gates[key] = gate = new Gate();
            gate.Users++;
        }
        try
        {
            // If cancellation ends the wait, the semaphore was never acquired. The inner finally
            // is then skipped, while the outer finally still lowers Users.
            await gate.Semaphore.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Runs inside the gate, before any cache write, so a changed source file stops the
                // run with no files touched.
                ValidateBytes(request);
            // Layout is cacheDirectory/scope-<scopeHash>/<cacheKey>, with the marker
            // <requestHash>.key placed beside the request folders.
            var cacheScope = Path.Combine(Path.GetFullPath(cacheDirectory), "scope-" + scopeHash);
            // Example: the folder name is the SHA-256 of scopeHash, a newline and requestHash, so
            // each request of a scope has its own folder, named by its marker.
            var cacheKey = TextDigest(scopeHash + "\n" + requestHash);
            var folder = Path.Combine(cacheScope, cacheKey);
            var markerPath = Path.Combine(cacheScope, requestHash + ".key");
            // Containment rule: the scope directory's parent must equal the full cache directory
            // with any trailing separator removed, and the request folder must be distinct from
            // the scope directory.
            if (!Path.GetFullPath(Directory.GetParent(cacheScope)!.FullName)
                .Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(cacheDirectory)), OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                || string.Equals(cacheScope, folder))
                throw new StyleOutfitPreparationException("outfit_cache_containment_invalid", "The outfit cache scope escapes its retained author root.", null);
            // A missing or different marker means the request folder was not written for this
            // request. That folder, not the scope with the other requests' records, is rebuilt
            // from empty before this request writes to it.
            if (!File.Exists(markerPath) || File.ReadAllText(markerPath) != cacheKey)
            {
                // Only this request's folder is deleted, recursively. Other request folders and
                // markers in the scope survive.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                Directory.CreateDirectory(cacheScope);
                // WriteNew fails if the file already exists, so a different marker is removed
                // before this request's marker is written.
                File.Delete(markerPath);
                WriteNew(markerPath, cacheKey);
            }
            var folderExisted = Directory.Exists(folder);
            Directory.CreateDirectory(folder);
            var expectedProvenance = JsonSerializer.Serialize(new Provenance(CacheFormat, authorVersion,
                scopeHash, requestHash, inputs, evidenceHash, request), StyleOutfitAuthoring.JsonOptions);
            // The provenance is written once per folder; resume and restore compare against it.
            var provenancePath = Path.Combine(folder, "request.json");
            // An existing request.json is never overwritten. If its text differs from
            // expectedProvenance, TryResumeIncomplete later returns no session for this folder.
            if (!File.Exists(provenancePath)) WriteNew(provenancePath, expectedProvenance);
            var hadRetainedOutcome = false;
            // True only when the identity file still exists and hashes the same as at the start of
            // the call.
            var identityPersisted = File.Exists(identityPath)
                && IdentityHash(identityPath) == identityHash;
            var outfitPath = Path.Combine(folder, "outfit.session.json");
            if (File.Exists(outfitPath))
            {
                // Any provenance, scope, hash or transport mismatch throws InvalidDataException
                // out of PrepareAsync here.
                var accepted = RestoreAccepted(outfitPath, accountScope);
                // The accepted session is returned unless the caller allows fresh work, or the
                // identity is unchanged and a render-invalidation.json exists. In those cases the
                // call falls through and records that a retained outcome existed.
                if (accepted.AcceptedAt != null && !allowFreshAfterRejected
                    && !(identityPersisted && File.Exists(Path.Combine(folder, "render-invalidation.json"))))
                    return accepted with { HadRetainedOutcome = true };
                hadRetainedOutcome = true;
            }
            var resumed = TryResumeIncomplete(folder, inputs, request, expectedProvenance, requestHash, cacheKey);
            if (resumed.Session != null) return resumed.Session with
            {
                HadRetainedOutcome = hadRetainedOutcome || resumed.HadRetainedOutcome,
            };
            // Uses an OR so a retained outcome already seen is never cleared.
            hadRetainedOutcome |= resumed.HadRetainedOutcome;
            var failures = new List<string>();
            string? priorRaw = null;
            // Trace: attempt 1 sends request; on failures F it writes attempt-1.failures.json and
            // keeps its raw text. Attempt 2 then sends Repair(request, raw, F). If attempt 2 also
            // fails, the call throws outfit_response_invalid.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                var pathStem = Path.Combine(folder, "attempt-" + attempt);
                var rawPath = pathStem + ".raw.json";
                var receiptPath = pathStem + ".receipt.txt";
                var requestPath = pathStem + ".request.json";
                var responsePath = pathStem + ".response.json";
                var failurePath = pathStem + ".failures.json";
                // All four files present means a retained attempt: it is replayed from disk
                // instead of calling the author again.
                if (File.Exists(rawPath) && File.Exists(receiptPath) && File.Exists(requestPath)
                    && File.Exists(responsePath))
                {
                    var retainedRaw = File.ReadAllText(rawPath);
                    var receipt = File.ReadAllText(receiptPath);
                    var responseProvenance = JsonSerializer.Deserialize<ResponseProvenance>(
                        File.ReadAllText(responsePath), StyleOutfitAuthoring.JsonOptions);
                    var retainedRequest = JsonSerializer.Deserialize<StyleOutfitAuthorRequest>(
                        File.ReadAllText(requestPath), StyleOutfitAuthoring.JsonOptions);
                    // The stored hashes must match the current raw and receipt texts, or replay
                    // stops with a provenance error.
                    if (responseProvenance == null || retainedRequest == null
                        || responseProvenance.RawHash != TextDigest(retainedRaw)
                        || responseProvenance.ReceiptHash != TextDigest(receipt))
                        throw new StyleOutfitPreparationException("outfit_response_provenance_invalid",
                            "The retained outfit response provenance no longer matches.", null);
                    // For attempt 2, the repair is rebuilt from attempt 1's retained raw text and
                    // failures, so it matches only if Repair reproduces the stored request
                    // exactly.
                    var expectedRequest = attempt == 1 ? request : StyleOutfitAuthoring.Repair(request, priorRaw, failures);
                    if (Digest(expectedRequest) != Digest(retainedRequest)
                        || responseProvenance.RequestHash != Digest(retainedRequest))
                        throw new StyleOutfitPreparationException("outfit_request_provenance_mismatch",
                            "The retained and current outfit requests are not the same request.", null);
                    // Validation always uses the original request, even when the raw text answers
                    // a repair request.
                    var retainedParsed = ParseAndValidate(inputs, retainedRaw, request);
                    if (retainedParsed.Failures.Count == 0 && retainedParsed.Session != null)
                    {
                        // An attempt accepted by an earlier call already has its completion.
                        if (!File.Exists(Path.Combine(folder, "completed.json"))) WriteNew(Path.Combine(folder, "completed.json"),
                            JsonSerializer.Serialize(new Completion(CacheFormat, authorVersion, requestHash,
                                cacheKey, attempt, StyleOutfitValidation.OutfitHash(retainedParsed.Session),
                                responseProvenance.RawHash, responseProvenance.ReceiptHash, Digest(retainedRequest)),
                                StyleOutfitAuthoring.JsonOptions));
                        return Load(folder, inputs, request, expectedProvenance, requestHash,
                            cacheKey, authorVersion);
                    }
                    if (retainedParsed.Failures.Count == 0)
                        throw new StyleOutfitPreparationException("outfit_retained_response_invalid",
                            "The retained outfit response could not be restored.", null);
                    hadRetainedOutcome = true;
                    // A retained failures file seeds the next attempt's repair. An empty list is
                    // treated as corrupt provenance.
                    if (File.Exists(failurePath))
                    {
                        priorRaw = retainedRaw;
                        failures = JsonSerializer.Deserialize<List<string>>(
                            File.ReadAllText(failurePath), StyleOutfitAuthoring.JsonOptions) ?? [];
                        if (failures.Count == 0) throw new StyleOutfitPreparationException("outfit_retained_response_invalid",
                            "The retained outfit failure provenance was empty.", null);
                        continue;
                    }
                    continue;
                }
                if (attempt == 1 && failures.Count > 0)
                    throw new StyleOutfitPreparationException("outfit_context_invalid", failures[0], null);
                var attemptRequest = attempt == 1 ? request : StyleOutfitAuthoring.Repair(request, priorRaw, failures);
                StyleOutfitAuthorResponse authored;
                try
                {
                    // The author receives the attempt number as well, so it can tell the first
                    // request from the repair.
                    authored = await author(attemptRequest, attempt, ct).ConfigureAwait(false);
                }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested)
                {
                    // With worklist 3 the message reads 600000 / 60000 = 10 minutes and 3 * 10 +
                    // 22 = 52 model calls.
                    const int worklist = 3;
                    throw new StyleOutfitPreparationException(
                        "outfit_author_screening_exceeded_deadline",
                        $"Upload preparation outlasted its retained screening deadline ({600_000 / 60_000} minutes). " +
                        $"{worklist} candidate(s) may require about {worklist * 10 + 22} bounded body-region model calls. " +
                        "Wait for any current outfit screening to finish or close, keep the looks open, then continue; " +
                        "completed candidate screening is retained and a later work list may be larger. " +
                        "The reference run was not modified.",
                        null);
                }
                // Makes sure the folder exists before the attempt files are written.
                Directory.CreateDirectory(folder);
                // Write order is request, response provenance, transport, raw, then receipt.
                // Replay needs raw, receipt, request and response all present, so an attempt
                // without all four is authored again.
                if (!File.Exists(requestPath)) WriteNew(requestPath,
                    JsonSerializer.Serialize(attemptRequest, StyleOutfitAuthoring.JsonOptions));
                if (!File.Exists(responsePath)) WriteNew(responsePath,
                    JsonSerializer.Serialize(new ResponseProvenance(
                        Digest(attemptRequest), TextDigest(authored.Raw), TextDigest(authored.Receipt ?? "retained_receipt_not_proof_bearing")),
                        StyleOutfitAuthoring.JsonOptions));
                // Written once per folder, from attempt 1's request or from the repair on attempt
                // 2. RestoreAccepted later rehashes each binding listed here.
                if (!File.Exists(Path.Combine(folder, "transport.json"))) WriteNew(Path.Combine(folder, "transport.json"), JsonSerializer.Serialize(
                    attempt == 1 ? request.TransportMedia : attemptRequest.TransportMedia, StyleOutfitAuthoring.JsonOptions));
                var raw = authored.Raw;
                if (!File.Exists(rawPath)) WriteNew(rawPath, raw);
                // A missing receipt is stored as a fixed marker text. The response provenance above
                // and the completion hash at the next step use the same text, so all three agree.
                if (!File.Exists(receiptPath)) WriteNew(receiptPath, authored.Receipt ?? "retained_receipt_not_proof_bearing");
                // Validated against the original request, the same as during replay, so the replay
                // and fresh paths accept the same raw text.
                var parsed = ParseAndValidate(inputs, raw, request);
                if (parsed.Failures.Count == 0)
                {
                    // Not guarded by an existence check. A completed.json that already exists
                    // makes WriteNew throw here.
                    WriteNew(Path.Combine(folder, "completed.json"), JsonSerializer.Serialize(
                        new Completion(CacheFormat, authorVersion, requestHash, cacheKey, attempt,
                            StyleOutfitValidation.OutfitHash(parsed.Session!),
                            TextDigest(raw), TextDigest(authored.Receipt ?? "retained_receipt_not_proof_bearing"), Digest(attemptRequest)),
                        StyleOutfitAuthoring.JsonOptions));
                    return Load(folder, inputs, request, expectedProvenance, requestHash, cacheKey,
                        authorVersion);
                }
                // Kept in memory and on disk, so both the second attempt and any later replay can
                // rebuild the same repair request.
                failures = parsed.Failures.ToList();
                StyleOutfitSessionPreparation.WriteNew(failurePath,
                    JsonSerializer.Serialize(failures, StyleOutfitAuthoring.JsonOptions));
                priorRaw = raw;
            }
            throw new StyleOutfitPreparationException("outfit_response_invalid",
                "Soldelix's outfit author did not produce a valid separated sequence after one bounded correction.", null);
            }
            finally
            {
                // Reached only after WaitAsync succeeded, so every release matches one
                // acquisition.
                gate.Semaphore.Release();
            }
        }
        finally
        {
            lock (GatesLock)
            {
                // The entry is removed only by the last user, and only if the dictionary still
                // holds this same gate instance.
                if (--gate.Users == 0 && Gates.TryGetValue(key, out var current) && ReferenceEquals(current, gate))
                    Gates.Remove(key);
            }
        }
    }
    /// <summary>
    /// Replays retained attempts without calling the author. It returns a loaded session after
    /// writing completed.json for the first attempt that validates; otherwise it returns null and
    /// reports whether any retained attempt was found. Unlike PrepareAsync, mismatched provenance
    /// or hashes yield null instead of throwing.
    /// </summary>
    internal static (StyleOutfitPreparedSession? Session, bool HadRetainedOutcome) TryResumeIncomplete(
        string folder, StyleOutfitInputs inputs, StyleOutfitAuthorRequest request,
        string expectedProvenance, string requestHash, string cacheKey)
    {
        // A folder that already has a completion is left to the accepted-session path.
        if (File.Exists(Path.Combine(folder, "completed.json"))) return (null, false);
        var provenancePath = Path.Combine(folder, "request.json");
        // request.json must match the expected provenance byte for byte; any difference ends the
        // resume.
        if (!File.Exists(provenancePath) || File.ReadAllText(provenancePath) != expectedProvenance)
            return (null, false);
        string? priorRaw = null;
        IReadOnlyList<string> failures = [];
        var hadRetainedOutcome = false;
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            var pathStem = Path.Combine(folder, "attempt-" + attempt);
            var rawPath = pathStem + ".raw.json";
            var receiptPath = pathStem + ".receipt.txt";
            var requestPath = pathStem + ".request.json";
            var responsePath = pathStem + ".response.json";
            // Stops at the first attempt that is missing any of its four files.
            if (!File.Exists(rawPath) || !File.Exists(receiptPath) || !File.Exists(requestPath)
                || !File.Exists(responsePath)) break;
            var raw = File.ReadAllText(rawPath);
            var receipt = File.ReadAllText(receiptPath);
            var responseProvenance = JsonSerializer.Deserialize<ResponseProvenance>(
                File.ReadAllText(responsePath), StyleOutfitAuthoring.JsonOptions);
            var retainedRequest = JsonSerializer.Deserialize<StyleOutfitAuthorRequest>(
                File.ReadAllText(requestPath), StyleOutfitAuthoring.JsonOptions);
            if (responseProvenance == null || retainedRequest == null
                || responseProvenance.RawHash != TextDigest(raw)
                || responseProvenance.ReceiptHash != TextDigest(receipt))
                return (null, false);
            var expectedRequest = attempt == 1 ? request : StyleOutfitAuthoring.Repair(request, priorRaw, failures);
            if (Digest(expectedRequest) != Digest(retainedRequest)
                || responseProvenance.RequestHash != Digest(retainedRequest)) return (null, false);
            var parsed = ParseAndValidate(inputs, raw, request);
            if (parsed.Failures.Count == 0 && parsed.Session != null)
            {
                // The completion records author version 15, one of the versions
                // SupportsRetainedVersion accepts.
                WriteNew(Path.Combine(folder, "completed.json"),
                    JsonSerializer.Serialize(new Completion(CacheFormat, 15,
                        requestHash, cacheKey, attempt, StyleOutfitValidation.OutfitHash(parsed.Session),
                        responseProvenance.RawHash, responseProvenance.ReceiptHash, Digest(retainedRequest)),
                        StyleOutfitAuthoring.JsonOptions));
                return (Load(folder, inputs, request, expectedProvenance, requestHash, cacheKey,
                    15), false);
            }
            hadRetainedOutcome = true;
            // An attempt without recorded failures cannot seed a repair.
            var failurePath = pathStem + ".failures.json";
            if (!File.Exists(failurePath)) return (null, hadRetainedOutcome);
            priorRaw = raw;
            failures = JsonSerializer.Deserialize<IReadOnlyList<string>>(
                File.ReadAllText(failurePath), StyleOutfitAuthoring.JsonOptions) ?? [];
            // An empty failure list cannot seed a repair either, so resumption stops here.
            if (failures.Count == 0) return (null, hadRetainedOutcome);
        }
        return (null, hadRetainedOutcome);
    }
    /// <summary>
    /// rawPath is the accepted session file, and its directory is taken as the request folder. All
    /// checks throw InvalidDataException, which PrepareAsync lets propagate.
    /// </summary>
    internal static StyleOutfitPreparedSession RestoreAccepted(string rawPath, string accountScope)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(rawPath))!;
        var provenancePath = Path.Combine(folder, "request.json");
        var provenanceText = File.ReadAllText(provenancePath);
        // The parsed document is kept so the Inputs property can be hashed as a raw JsonElement.
        using var document = JsonDocument.Parse(provenanceText);
        var element = document.RootElement;
        var retained = JsonSerializer.Deserialize<Provenance>(element, StyleOutfitAuthoring.JsonOptions)
            ?? throw new InvalidDataException("Retained author provenance is empty.");
        // Rejects another cache format, an unsupported author version, a different account scope,
        // or a folder whose parent is not named scope- plus the stored scope hash.
        if (retained.FormatVersion != CacheFormat
            || !SupportsRetainedVersion(retained.AuthorVersion)
            || retained.ScopeHash != TextDigest(accountScope)
            || Directory.GetParent(folder)?.Name != "scope-" + retained.ScopeHash)
            throw new InvalidDataException("Retained author version or account scope changed.");
        // Rebuilds the request hash from the same four parts PrepareAsync hashes.
        // SavedStyleEvidence already holds the evidence digest.
        var expectedRequestHash = Digest((retained.AuthorVersion, element.GetProperty("Inputs"),
            retained.SavedStyleEvidence, retained.Request));
        var expectedCacheKey = TextDigest(retained.ScopeHash + "\n" + expectedRequestHash);
        // The folder name must equal the cache key derived from the stored scope hash and the
        // recomputed request hash.
        if (retained.RequestHash != expectedRequestHash || Path.GetFileName(folder) != expectedCacheKey)
            throw new InvalidDataException("Retained author request hash changed.");

        // Audit the retained transport source bytes before they are reused.
        var recordedRequest = retained.Request;
        var transportPath = Path.Combine(folder, "transport.json");
        // Without transport.json, the request recorded in provenance is used as it is.
        if (File.Exists(transportPath))
        {
            var sourceMedia = JsonSerializer.Deserialize<StyleOutfitMediaBinding[]>(
                File.ReadAllText(transportPath), StyleOutfitAuthoring.JsonOptions);
            if (sourceMedia != null)
            {
                foreach (var binding in sourceMedia)
                {
                    // File.OpenRead throws if a recorded transport file is missing; a changed file
                    // fails the hash comparison.
                    using var stream = File.OpenRead(binding.Path);
                    if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(binding.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("A retained transport source changed.");
                }
                // The verified bindings replace the recorded transport media for Load.
                recordedRequest = recordedRequest with { TransportMedia = sourceMedia };
            }
        }
        var session = Load(folder, retained.Inputs, recordedRequest, provenanceText,
            retained.RequestHash, expectedCacheKey, retained.AuthorVersion);
        // The caller's raw path must be the accepted attempt's raw path.
        if (!Path.GetFullPath(session.RawPath).Equals(Path.GetFullPath(rawPath),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("Retained raw path is not the accepted attempt.");
        return session;
    }

    /// <summary>
    /// Lists the author versions whose retained records can be restored.
    /// </summary>
    internal static bool SupportsRetainedVersion(int version)
    {
        // Accepts 10, 11, 12 and 15. For example, 13 returns false.
        return version is >= 10 and <= 12 or 15;
    }
    /// <summary>
    /// Turns parse and validation errors into failure strings instead of exceptions, so they can
    /// feed the repair attempt. An empty failure list means the session is accepted.
    /// </summary>
    private static (StyleOutfitSession? Session, IReadOnlyList<string> Failures) ParseAndValidate(
        StyleOutfitInputs inputs, string raw, StyleOutfitAuthorRequest request)
    {
        try
        {
            var session = JsonSerializer.Deserialize<StyleOutfitSession>(raw, StyleOutfitAuthoring.JsonOptions);
            if (session == null) return (null, ["outfit_response_empty"]);
            // Both normalizations run before validation, so locally resolvable inconsistencies do
            // not count as failures.
            session = NormalizeReferenceBindings(session);
            session = NormalizeCandidateAssessments(session);
            var validation = StyleOutfitValidation.Validate(inputs, session);
            // The session is returned together with its failures, even though it cannot render.
            if (!validation.CanRender) return (session, validation.Failures);
            // Exceptions of the caught types thrown here become a single
            // outfit_response_validation_failed entry.
            StyleOutfitAuthoring.ValidateSubmission(inputs, session, request);
            return (session, []);
        }
        catch (JsonException error)
        {
            return (null, ["outfit_response_json_invalid: " + error.Message]);
        }
        catch (Exception error) when (error is InvalidOperationException or FormatException
            or ArgumentException or NullReferenceException)
        {
            return (null, ["outfit_response_validation_failed: " + error.Message]);
        }
    }

    internal static StyleOutfitSession NormalizeReferenceBindings(StyleOutfitSession session)
    {
        // A null context or an empty element list is returned unchanged.
        if (session.Context?.Elements is not { Count: > 0 } elements) return session;
        // Known piece ids come only from the look plan.
        var identityPieces = session.LookPlan.Pieces.Select(piece => piece.Id)
            .ToHashSet(StringComparer.Ordinal);
        var normalized = new List<StyleOutfitReferenceElement>(elements.Count);
        var adjusted = false;
        foreach (var element in elements)
        {
            var ids = element.PieceIds ?? [];
            // Keeps known ids in their first order without duplicates. Example: ["a","x","a"] with
            // only "a" known becomes ["a"], so the element counts as changed.
            var bound = ids.Where(identityPieces.Contains).Distinct(StringComparer.Ordinal).ToArray();
            var decision = element.Decision;
            // An element that binds no known piece is resolved locally as omitted.
            if (decision != StyleOutfitElementDecision.Omit && bound.Length == 0)
                decision = StyleOutfitElementDecision.Omit;
            // An omitted element keeps no piece bindings.
            if (decision == StyleOutfitElementDecision.Omit && bound.Length > 0) bound = [];
            var changed = decision != element.Decision || !bound.SequenceEqual(ids);
            adjusted |= changed;
            normalized.Add(changed ? element with { Decision = decision, PieceIds = bound } : element);
        }
        // The original instance comes back when no element changed.
        return adjusted ? session with { Context = session.Context with { Elements = normalized } }
            : session;
    }

    /// <summary>
    /// Clears shape and wearing compatibility from candidates whose silhouette comparison cannot
    /// preserve the style; all other candidate assessments are kept unchanged.
    /// </summary>
    internal static StyleOutfitSession NormalizeCandidateAssessments(StyleOutfitSession session)
    {
        // A null or empty assessment list is returned unchanged.
        if (session.CandidateAssessments is not { Count: > 0 } assessments) return session;
        var normalized = new List<StyleOutfitCandidateAssessment>(assessments.Count);
        var adjusted = false;
        foreach (var assessment in assessments)
        {
            var comparison = assessment.Silhouette;
            // Example: a silhouette with CanPreserveStyle false and ShapeCompatible true becomes
            // false/false. Assessments without a silhouette are kept as they are.
            if (comparison != null && !comparison.CanPreserveStyle
                && (assessment.ShapeCompatible || assessment.WearingCompatible))
            {
                adjusted = true;
                normalized.Add(assessment with
                {
                    ShapeCompatible = false,
                    WearingCompatible = false,
                });
            }
            else normalized.Add(assessment);
        }
        // A new session is built only when at least one assessment was cleared.
        return adjusted ? session with { CandidateAssessments = normalized } : session;
    }

    /// <summary>
    /// Rehashes each source file and compares the result in hexadecimal, ignoring case. A missing
    /// file throws from File.OpenRead rather than giving this code.
    /// </summary>
    private static void ValidateBytes(StyleOutfitAuthorRequest request)
    {
        foreach (var media in request.Media)
        {
            using var stream = File.OpenRead(media.Path);
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(media.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new StyleOutfitPreparationException("outfit_source_bytes_changed",
                    "An outfit source no longer matches its supplied hash.", null);
        }
    }
    /// <summary>
    /// Writes a file that must not exist yet: FileMode.CreateNew throws if it does, which keeps
    /// retained records write-once. Flush(true) pushes the bytes to disk before returning, and
    /// FileShare.Read allows reads during the write.
    /// </summary>
    private static void WriteNew(string path, string contents)
    {
        var bytes = Encoding.UTF8.GetBytes(contents);
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        file.Write(bytes);
        file.Flush(true);
    }
}
