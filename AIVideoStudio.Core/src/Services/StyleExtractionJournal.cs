/*
 * Keeps at most one pending extraction submission per account and style as a JSON file, so a
 * submission can be recorded, looked up and cleared once confirmed. Records live under
 * root/style-extraction-journal/<SHA-256 hex of the account scope>/<style guid>.json. Each public
 * operation first holds an exclusive lock file beside the record, then reads and validates any
 * existing record. Writing an identical submission again is a no-op, and a different one is
 * refused until the stored one is cleared.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public sealed record StyleExtractionSubmission(
    string StyleId,
    string[] PhotoIds,
    string Key,
    int DepthVersion = 3,
    int? ExpectedPriceCent = null,
    string? RetryFromJobId = null);

public sealed partial class StyleExtractionJournal
{
    /// <summary>
    /// The constructor only accepts 8 or 20 here, and Validate uses it as the upper photo count.
    /// </summary>
    private readonly int _maxPhotos;
    private readonly string _folder;

    public StyleExtractionJournal(string root, string accountScope, int maxPhotos = 8)
    {
        if (maxPhotos is not (8 or 20)) throw new ArgumentOutOfRangeException(nameof(maxPhotos));
        _maxPhotos = maxPhotos;
        // Hashing the account scope gives a fixed-length hex folder name whatever characters the
        // scope holds. A blank scope throws before any path is built.
        _folder = Path.Combine(root, "style-extraction-journal", Scope(accountScope));
    }

    private static string Scope(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("请先登录，再保存提取任务。");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// The all-zero GUID is rejected along with unparsable text.
    /// </summary>
    private static Guid Identifier(string value)
    {
        if (!Guid.TryParse(value, out var identifier) || identifier == Guid.Empty)
            throw new InvalidOperationException("提取任务标识必须为有效UUID。");
        return identifier;
    }

    /// <summary>
    /// A submission needs UUID style id and key, one to the journal's photo limit of distinct,
    /// non-blank photo ids, a non-negative expected price and a non-blank retry job id when given.
    /// </summary>
    private void Validate(StyleExtractionSubmission submission)
    {
        Identifier(submission.StyleId);
        Identifier(submission.Key);
        var photos = submission.PhotoIds ?? [];
        if (photos.Length == 0 || photos.Length > _maxPhotos)
            throw new InvalidOperationException($"提取任务照片数量须为 1–{_maxPhotos} 张。");
        if (photos.Any(string.IsNullOrWhiteSpace) || photos.Distinct(StringComparer.Ordinal).Count() != photos.Length)
            throw new InvalidOperationException("提取任务照片标识无效或重复。");
        if (submission.DepthVersion < 1 || submission.ExpectedPriceCent is < 0)
            throw new InvalidOperationException("提取任务参数无效。");
        if (submission.RetryFromJobId is { } retry && string.IsNullOrWhiteSpace(retry))
            throw new InvalidOperationException("重试任务标识无效。");
    }

    /// <summary>
    /// Reformatting with "D" maps differently written forms of one GUID, braced or plain, to the
    /// same file.
    /// </summary>
    private string RecordPath(string styleId) => Path.Combine(_folder, Identifier(styleId).ToString("D") + ".json");

    /// <summary>
    /// Locks by opening a ".lock" file with FileShare.None, so a second holder's open throws
    /// IOException. It retries every 25 ms; the 401st failure (about 10 s) propagates. Disposing
    /// the returned stream releases the lock, and the lock file is left in place.
    /// </summary>
    private async Task<FileStream> AcquireAsync(string path, CancellationToken ct)
    {
        Directory.CreateDirectory(_folder);
        for (var attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 400) { await Task.Delay(25, ct); }
        }
    }

    /// <summary>
    /// A missing file gives null. Null JSON, malformed JSON, a record failing validation, or one
    /// whose style GUID differs from the requested one all throw and leave the file untouched.
    /// </summary>
    private async Task<StyleExtractionSubmission?> ReadRecordAsync(string path, string styleId, CancellationToken ct)
    {
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var value = await JsonSerializer.DeserializeAsync<StyleExtractionSubmission>(stream, cancellationToken: ct)
                ?? throw new InvalidOperationException("待确认提取任务记录为空，请保留记录并检查任务状态。");
            Validate(value);
            if (Identifier(value.StyleId) != Identifier(styleId))
                throw new InvalidOperationException("待确认提取任务与风格不匹配，请保留记录并检查任务状态。");
            return value;
        }
        catch (FileNotFoundException) { return null; }
        catch (JsonException ex) { throw new InvalidOperationException("待确认提取任务记录损坏，请保留记录并检查任务状态。", ex); }
    }

    public async Task<StyleExtractionSubmission?> ReadAsync(string styleId, CancellationToken ct = default)
    {
        var path = RecordPath(styleId);
        await using var gate = await AcquireAsync(path, ct);
        return await ReadRecordAsync(path, styleId, ct);
    }

    public async Task WriteAsync(StyleExtractionSubmission submission, CancellationToken ct = default)
    {
        Validate(submission);
        // ToArray copies the photo ids, so later changes to the caller's array cannot alter what
        // is compared and written.
        submission = submission with { PhotoIds = submission.PhotoIds.ToArray() };
        var path = RecordPath(submission.StyleId);
        await using var gate = await AcquireAsync(path, ct);
        var existing = await ReadRecordAsync(path, submission.StyleId, ct);
        // Fields are compared by ordinal string equality and element order. StyleId is compared as
        // text here, so a stored id in another GUID format counts as a different submission.
        if (existing is not null &&
            (existing.StyleId != submission.StyleId ||
             existing.Key != submission.Key ||
             !existing.PhotoIds.SequenceEqual(submission.PhotoIds) ||
             existing.DepthVersion != submission.DepthVersion ||
             existing.ExpectedPriceCent != submission.ExpectedPriceCent ||
             existing.RetryFromJobId != submission.RetryFromJobId))
            throw new InvalidOperationException("此风格有待确认的提取任务，请先查询或重试原任务。");
        if (existing is not null) return;

        // The record is written to a uniquely named temporary file and flushed to disk before
        // being moved into place, so readers see either no record or a complete one. The finally
        // block removes the temporary file when cancellation or failure stops the move.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, submission, cancellationToken: ct);
                await stream.FlushAsync(ct);
                stream.Flush(flushToDisk: true);
            }
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Deletes the record only when its stored key matches; a missing record or another key leaves
    /// nothing changed. The key is checked as a GUID first.
    /// </summary>
    public async Task ClearAsync(string styleId, string key, CancellationToken ct = default)
    {
        Identifier(key);
        var path = RecordPath(styleId);
        await using var gate = await AcquireAsync(path, ct);
        var existing = await ReadRecordAsync(path, styleId, ct);
        if (existing is not null && existing.Key == key) File.Delete(path);
    }

    /// <summary>
    /// Returns true only when a stored record matches every compared field and is deleted. StyleId
    /// is checked through the path and the GUID match in ReadRecordAsync rather than as text.
    /// </summary>
    public async Task<bool> ClearAsync(StyleExtractionSubmission expected, CancellationToken ct = default)
    {
        Validate(expected);
        var path = RecordPath(expected.StyleId);
        await using var gate = await AcquireAsync(path, ct);
        var existing = await ReadRecordAsync(path, expected.StyleId, ct);
        if (existing is null ||
            existing.Key != expected.Key ||
            existing.DepthVersion != expected.DepthVersion ||
            existing.ExpectedPriceCent != expected.ExpectedPriceCent ||
            existing.RetryFromJobId != expected.RetryFromJobId ||
            !existing.PhotoIds.SequenceEqual(expected.PhotoIds)) return false;
        File.Delete(path);
        return true;
    }
}
