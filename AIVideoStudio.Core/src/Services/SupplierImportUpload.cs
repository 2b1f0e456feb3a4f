/*
 * Produces an uploadable path for one supplier import image. A file of up to 8 MiB is used in
 * place. A larger one is compressed into a fresh per-call folder under the system temp path, and
 * Dispose removes that folder. Callers should dispose the result after uploading so the temporary
 * copy does not linger.
 */
using System.IO;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// An uploadable copy of one supplier import image. Files over the upload
/// ceiling are compressed into a disposable temporary copy; the original file
/// is left unchanged.
/// </summary>
public sealed class SupplierImportUpload : IDisposable
{
    /// <summary>
    /// Null when the original file is used directly; otherwise the per-call folder that Dispose
    /// deletes recursively.
    /// </summary>
    private readonly string? _temporaryDirectory;

    public string Path { get; private set; }

    private SupplierImportUpload(string path, string? directory = null)
    {
        Path = path;
        _temporaryDirectory = directory;
    }

    public static SupplierImportUpload Prepare(SupplierImportImage image,
        CancellationToken ct, Action<string>? progress = null)
    {
        ct.ThrowIfCancellationRequested();
        SupplierImportPlan.Verify(image);
        // 8L * 1024 * 1024 is 8,388,608 bytes, so a file of exactly that size is returned as is,
        // with no temporary directory.
        if (new FileInfo(image.Path).Length <= 8L * 1024 * 1024)
            return new SupplierImportUpload(image.Path);

        // The GUID in "N" form gives each call its own folder, so concurrent uploads don't collide
        // and Dispose can delete the whole folder.
        string directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            "AVIDEO-supplier-upload", Guid.NewGuid().ToString("N"));
        // The object is created before the directory so the catch block can dispose it and remove
        // anything written if a later step throws.
        var upload = new SupplierImportUpload(image.Path, directory);
        try
        {
            Directory.CreateDirectory(directory);
            progress?.Invoke(
                $"正在自动压缩 {System.IO.Path.GetFileName(image.Path)}，原图保留");
            var result = ImageCompressor.CompressIfNeeded(image.Path,
                System.IO.Path.Combine(directory, "upload"), progress, 120_000_000L, 4096);
            ct.ThrowIfCancellationRequested();
            GarmentUploadLimits.ValidateFile(result.Path, "PRODUCT_SOURCE");
            // Path switches to the compressed output only after validation passes; until then it
            // still points at the original.
            upload.Path = result.Path;
            return upload;
        }
        catch
        {
            upload.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        if (_temporaryDirectory == null)
            return;
        // Deletion errors are swallowed so Dispose never throws, which can leave a locked folder
        // behind.
        try { Directory.Delete(_temporaryDirectory, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
