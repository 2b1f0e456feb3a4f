/*
 * Derives a working directory for one account and one folder under the data root, naming it by a
 * hash of the folder's full path.
 */
using System.Text;

namespace AIVideoStudio.Core.Services;

public static class DetailProductionWorkspace
{
    public static string ForFolder(string dataRoot, string accountScope, string folderPath)
    {
        if (!Path.IsPathFullyQualified(dataRoot) || !Path.IsPathFullyQualified(folderPath)) throw new ArgumentException("商品资料工作目录需要绝对路径。");
        if (string.IsNullOrWhiteSpace(accountScope)) throw new ArgumentException("商品资料账号范围不能为空。", nameof(accountScope));
        // Upper-casing first lets paths that differ only in letter case share a workspace; the id
        // keeps the first 24 of the 64 hex characters.
        var identity = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(folderPath).ToUpperInvariant()))).ToLowerInvariant()[..24];
        return Path.Combine(Path.GetFullPath(dataRoot), "detail-production", accountScope, identity);
    }
}
