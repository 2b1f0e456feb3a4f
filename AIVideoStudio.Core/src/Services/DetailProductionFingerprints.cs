/*
 * Reduces a scanned file list to one lowercase hex SHA-256 string that changes when any file's
 * path, size, content hash or state changes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public static class DetailProductionFingerprints
{
    public static string ForFiles(IEnumerable<DetailProductionSourceFile> files)
    {
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Sorting by path, ignoring case, makes the result independent of the order the files
        // arrive in.
        foreach (var file in files.OrderBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            hasher.AppendData(Encoding.UTF8.GetBytes($"{file.RelativePath}\n{file.LengthBytes}\n{file.Sha256}\n{file.State}\n"));
        }
        return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
    }
}
