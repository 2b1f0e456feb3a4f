/*
 * Keeps a per-task diagnostic log and builds single-task debug packages. Append writes redacted,
 * timestamped lines to task.log in a per-job folder under root/task-logs, and rotates that file to
 * task.previous.log once it passes 2 MiB. BeginJob routes a logger's task scope into Append, and
 * RecordState adds a JSON snapshot of the job only when it differs from the last one recorded.
 * ReadLog joins the tails of both files with global-log lines that name the job, and Export zips
 * that text with the snapshot and a manifest after redacting their string content. Writers and
 * ReadLog take the same per-file gate from SettingsStore, and two static dictionaries cache the
 * last snapshots and the probed video summaries.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

public static class TaskDiagnostics {
    /// <summary>
    /// Compared against message.Length, so it counts UTF-16 characters; a longer message is cut to
    /// this length and marked [truncated].
    /// </summary>
    private const int MaxLogBytes = 2 * 1024 * 1024;

    /// <summary>Keep one task's retry history separate from unrelated tasks.</summary>
    private static string Key(string id) => Regex.IsMatch(id, @"\A[A-Za-z0-9_-]{1,128}\z")
        ? id
        : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id)));

    /// <summary>
    /// An id such as job_42 is used as the folder name unchanged; any other id becomes the
    /// uppercase hex SHA-256 of its UTF-8 bytes, so the folder name holds only letters, digits,
    /// underscores and hyphens.
    /// </summary>
    public static string DirectoryFor(string root, string jobId) =>
        Path.Combine(root, "task-logs", Key(jobId));

    /// <summary>
    /// Gives the logger a callback that sends each scoped message to Append for this job.
    /// </summary>
    public static IDisposable BeginJob(FileLogger logger, string root, string jobId) =>
        logger.BeginTaskScope(message => Append(root, jobId, message));

    /// <summary>
    /// Scrubs in a fixed order: the listed secrets, then data URLs, Bearer/Basic values, sk- keys,
    /// cookie headers, key/value credentials, and last every http(s) URL, which is rebuilt from
    /// scheme, host, non-default port and path, so its query, fragment and user info are dropped.
    /// </summary>
    public static string Redact(string text, IReadOnlyList<string>? secrets = null) {
        try {
            // Longest first, so with secrets abc and abcdef the longer one is replaced whole
            // instead of leaving [REDACTED]def.
            if (secrets != null)
                foreach (var secret in secrets.Where(s => !string.IsNullOrWhiteSpace(s)).OrderByDescending(s => s.Length))
                    text = text.Replace(secret, "[REDACTED]", StringComparison.Ordinal);
            // Base64 media runs first, so later patterns do not scan or partly rewrite huge
            // payloads.
            text = ReplacePattern(text, "data:[^;\\s]+;base64,[A-Za-z0-9+/=\\r\\n]+", "[media data omitted]");
            text = ReplacePattern(text, "\\b(Bearer|Basic)\\s+[^\\s\"'<>]+", "$1 [REDACTED]");
            text = ReplacePattern(text, "\\bsk-[A-Za-z0-9_-]{8,}", "[REDACTED]");
            text = ReplacePattern(text, "(\\b(?:set-cookie|cookie)\\s*[:=]\\s*)[^\\r\\n]+", "$1[REDACTED]");
            // Group 1 keeps the key and separator, so token: abc123 becomes token: "[REDACTED]";
            // quoted and bare values are both matched.
            text = ReplacePattern(text, "([\"']?(?:api[_-]?key|access[_-]?token|refresh[_-]?token|cloudAccountToken|protectedCloudAccountToken|authorization|password|passwd|secret|token|signature|credential|key|cookie|set-cookie|session[_-]?id)[\"']?\\s*[:=]\\s*)(?:\"[^\"]*\"|'[^']*'|[^\\s,;}]+)", "$1\"[REDACTED]\"");
            // GET/POST credentials may be embedded in request targets.
            return Regex.Replace(text, @"https?://[^\s""'<>]+", match =>
                Uri.TryCreate(match.Value, UriKind.Absolute, out var uri)
                    ? $"{uri.Scheme}://{uri.Host}{(uri.IsDefaultPort ? "" : ":" + uri.Port)}{uri.AbsolutePath}"
                    : "[url omitted]", RegexOptions.IgnoreCase, PatternTimeout);
        }
        catch {
            // Any exception, including a regex timeout, yields this fixed notice, so unredacted
            // text is never returned.
            return "[Log content omitted because it could not be safely redacted.]";
        }
    }

    /// <summary>
    /// The secrets the settings hold now: every provider API key and the cloud account and
    /// subaccount tokens, in plain and protected form, for Redact and Export.
    /// </summary>
    public static IReadOnlyList<string> CurrentSecrets(AppSettings settings) =>
        settings.ProviderApiKeys.Values
            .Concat([settings.ProtectedProviderApiKeys, settings.CloudAccountToken, settings.ProtectedCloudAccountToken,
                settings.CloudSubaccountToken, settings.ProtectedCloudSubaccountToken])
            .Where(secret => !string.IsNullOrWhiteSpace(secret)).Select(secret => secret!).Distinct().ToArray();

    /// <summary>
    /// Returns false on any failure instead of throwing; RecordState uses the result to decide
    /// whether the snapshot was recorded.
    /// </summary>
    public static bool Append(string root, string jobId, string message) {
        try {
            var file = Path.Combine(DirectoryFor(root, jobId), "task.log");
            // The same gate ReadLog takes, so a reader never sees the file halfway through a
            // rotation.
            lock (SettingsStore.GetFileWriteGate(file)) {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Rotation overwrites any earlier task.previous.log, so a job keeps at most these
                // two files.
                if (File.Exists(file) && new FileInfo(file).Length > 2L * 1024 * 1024)
                    File.Move(file, Path.Combine(Path.GetDirectoryName(file)!, "task.previous.log"), true);
                // Truncation happens before redaction, and no secrets list is passed, so only the
                // pattern rules apply here.
                var scrubbed = Redact(message.Length > MaxLogBytes ? message[..MaxLogBytes] + " [truncated]" : message);
                // The round-trip O format gives each line a local timestamp with its UTC offset.
                File.AppendAllText(file, $"{DateTimeOffset.Now:O} {scrubbed}{Environment.NewLine}", System.Text.Encoding.UTF8);
                return true;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Maps a job's log directory to the last snapshot text that Append accepted.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> LastStates = new();
    /// <summary>
    /// A per-regex match timeout; a timeout throws, and each caller's catch handles it.
    /// </summary>
    private static readonly TimeSpan PatternTimeout = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Keyed by full path, length and write time, so a replaced or edited video gets a new entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object?> VideoDescriptions = new();

    public static string Snapshot(JobRecord job) => JsonSerializer.Serialize(new {
        job.Id, title = Redact(job.Title ?? ""), job.CreatedAt, job.CompletedAt,
        taskKind = job.TaskKind.ToString(), status = job.Status.ToString(),
        statusDetail = Redact(job.StatusDetail ?? ""), provider = Redact(job.ProviderId),
        model = Redact(job.ModelName ?? ""), mode = job.Mode.ToString(), generationMode = job.GenerationMode.ToString(),
        progress = job.Progress, remoteTask = Redact(job.RemoteTaskId ?? ""), cloudUsageId = job.CloudUsageId,
        originalVideoWorkflow = Redact(job.OriginalVideoWorkflow?.WorkflowId ?? ""), originalVideoWorkflowRevision = job.OriginalVideoWorkflow?.Revision,
        error = Redact(job.ErrorMessage ?? ""), imageTasks = job.ImageShotTaskIds.Count, images = job.ImageOutputPaths.Count,
        imageContractVersion = job.ImageGenerationContractVersion,
        videoExecutionContractVersion = job.VideoExecutionContractVersion,
        imageAuthorizationUnconfirmed = job.ImageAuthorizationUnconfirmed,
        // Non-secret technical summary only, never the source media bytes.
        referenceVideo = DescribeReferenceVideo(job.VideoPath)
    }, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>
    /// Returns null when the path is blank or missing, or when inspection or probing throws.
    /// </summary>
    private static object? DescribeReferenceVideo(string? path) {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try {
            var info = new FileInfo(path);
            var key = info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            if (VideoDescriptions.TryGetValue(key, out var cached)) return cached;
            var compatibility = ReferenceVideoCompatibility.Inspect(path);
            var media = MediaProbe.Probe(path);
            // A SHA-256 is computed only up to 64L<<20 = 67,108,864 bytes; larger files report
            // null.
            var candidate = new {
                file = Path.GetFileName(path), bytes = info.Length,
                sha256 = info.Length <= 64L<<20 ? FileFingerprint.Sha256(path) : null,
                compatibility.VideoCodec, compatibility.Width, compatibility.Height,
                duration = Math.Round(media.DurationSeconds, 3), compatibility.NeedsNormalization, compatibility.Reasons,
                compatibility.HasPresentationReorder, compatibility.MaxPresentationOffsetSeconds,
                compatibility.HasVariableFrameDuration, compatibility.MaxFrameDurationSeconds
            };
            // A retry diagnostic often inspects the same long/large source video.
            // This small retained cache avoids repeatedly scanning it each time
            // the task-state snapshot changes.
            if (VideoDescriptions.Count > 64) VideoDescriptions.Clear();
            // Once the count passes 64 the whole cache is cleared before this entry is stored,
            // rather than evicting single entries.
            VideoDescriptions[key] = candidate;
            return candidate;
        }
        catch { return null; }
    }

    public static void RecordState(string root, JobRecord job) {
        // Skip unchanged states. Only a successfully recorded state is
        // remembered, so a transient log failure is retried by the next poll.
        try {
            var snapshot = Snapshot(job);
            var key = DirectoryFor(root, job.Id);
            // The key is the job's directory path, matching what DirectoryFor yields for the same
            // id.
            if (LastStates.TryGetValue(key, out var previous) && previous == snapshot) return;
            if (Append(root, job.Id, "[task state] " + snapshot)) LastStates[key] = snapshot;
        } catch { }
    }

    /// <summary>
    /// Returns the whole file, or only its last 2 MiB, or an empty string if the file does not
    /// exist.
    /// </summary>
    private static string ReadTail(string path) {
        if (!File.Exists(path)) return "";
        // The share flags let Append keep writing and rotating while the file is open here.
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var truncated = source.Length > 2L * 1024 * 1024;
        if (truncated) source.Seek(-2L * 1024 * 1024, SeekOrigin.End);
        // `source` remains under our FileShare.Delete lease while the reader
        // decodes the bounded tail.
        using var reader = new StreamReader(source, System.Text.Encoding.UTF8, true);
        // After seeking, for example to offset 1 MiB of a 3 MiB file, the first line is partial
        // and may start mid UTF-8 sequence, so it is discarded.
        if (truncated) reader.ReadLine();
        return reader.ReadToEnd();
    }

    public static string ReadLog(string root, string jobId, string? globalLog = null) {
        var directory = DirectoryFor(root, jobId);
        var pieces = new List<string>();
        // Read rotation and current log under the same mutex writers use.
        lock (SettingsStore.GetFileWriteGate(Path.Combine(directory, "task.log"))) {
            // The previous file is read first, so the combined text runs oldest to newest.
            foreach (var name in new[] { "task.previous.log", "task.log" }) {
                var text = ReadTail(Path.Combine(directory, name));
                if (text.Length > 0) pieces.Add($"=== {name} ===\n{text}");
            }
        }
        if (globalLog != null && File.Exists(globalLog)) {
            // The lookarounds match the id only as a whole token: a1 matches in "job a1 done" but
            // not in "a12".
            var pattern = $@"(?<![A-Za-z0-9_-]){Regex.Escape(jobId)}(?![A-Za-z0-9_-])";
            var escaped = ReadTail(globalLog).Split('\n').Where(line => Regex.IsMatch(line,
                pattern, RegexOptions.None, PatternTimeout));
            var related = string.Join('\n', escaped);
            if (related.Length > 0) pieces.Add("=== matching historical application log lines ===\n" + related);
        }
        // Only pattern rules apply here; Export redacts again with the caller's secrets.
        return Redact(pieces.Count == 0
            ? "本机尚无该任务的执行日志。旧任务的完整过程无法补录；调试包仍包含当前任务状态。新执行和续查会继续记录。"
            : string.Join("\n", pieces));
    }

    public static string Export(string root, string jobId, string snapshot, string globalLog, string version, IReadOnlyList<string>? secrets = null) {
        // Recurses only through nested objects, replacing each string value with its redacted form
        // using the given secrets.
        void Clean(JsonNode? current) {
            if (current is not JsonObject map) return;
            foreach (var key in map.Select(pair => pair.Key).ToArray()) {
                if (map[key] is JsonValue value && value.TryGetValue<string>(out var text)) map[key] = Redact(text, secrets);
                else if (map[key] is { } child) Clean(child);
            }
        }
        var packageDirectory = Path.Combine(root, "debug-packages");
        Directory.CreateDirectory(packageDirectory);
        var output = Path.Combine(packageDirectory,
            $"AVIDEO-task-{Key(jobId)}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}.zip");
        try {
            using var archive = ZipFile.Open(output, ZipArchiveMode.Create);
            void Add(string name, string content) {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new System.Text.UTF8Encoding(false));
                // Some task fields are themselves JSON text. Clean parsed
                // object values first so signed/CDN URL strings cannot survive
                // as an escaped substring inside a larger JSON value.
                if (name.EndsWith(".json", StringComparison.Ordinal)) {
                    // Content must parse as JSON; a parse error propagates to the catch, which
                    // deletes the partial zip.
                    var node = JsonNode.Parse(content);
                    Clean(node);
                    writer.Write(node!.ToJsonString(new() { WriteIndented = true }));
                    return;
                }
                // Plain-text entries are redacted as one whole string.
                writer.Write(Redact(content, secrets));
            }
            Add("task.json", snapshot);
            // ReadLog's already redacted text is redacted again here, this time including the
            // secrets list.
            Add("task.log", ReadLog(root, jobId, globalLog));
            Add("manifest.json", JsonSerializer.Serialize(new { schemaVersion = 1, exportedAt = DateTimeOffset.Now, appVersion = version, osVersion = Environment.OSVersion.VersionString, jobId }));
            Add("README.txt", "AVIDEO 单任务本地调试包\n包含当前任务的状态快照、任务执行日志及现存全局日志中明确提到该任务号的行。\n已过滤常见凭据和 URL 查询参数，不包含账号配置、输入素材、成片或其他任务记录。日志可能含业务描述，请仅手动发给可信管理员。\n历史日志可能已轮转；本包不表示任务已重新执行，也不会触发生成或计费。\n");
            return output;
        }
        catch {
            // Removes the incomplete archive before the exception is rethrown, so no half-written
            // package is left.
            if (File.Exists(output)) File.Delete(output);
            throw;
        }
    }

    /// <summary>
    /// Every pattern runs case-insensitively under the shared timeout.
    /// </summary>
    private static string ReplacePattern(string text, string pattern, string replacement) {
        return Regex.Replace(
            text,
            pattern,
            replacement,
            RegexOptions.IgnoreCase,
            PatternTimeout);
    }
}
