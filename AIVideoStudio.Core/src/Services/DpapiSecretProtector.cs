/*
 * Encrypts and decrypts strings with Windows DPAPI scoped to the current user, storing the
 * ciphertext as Base64. Both directions return null for empty input or when not running on
 * Windows. Decryption also returns null when the Base64 is malformed or DPAPI cannot decrypt it.
 */
using System.Security.Cryptography;
using System.Text;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 基于 Windows DPAPI（当前用户范围）的加密实现。非 Windows 平台返回 null，
/// 由上层决定如何处理。
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
	/// <summary>
	/// The same extra entropy is passed to both Protect and Unprotect, so data protected with
	/// different entropy fails to decrypt and yields null.
	/// </summary>
	private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AIVideoStudio.v1");

	public string? Protect(string plain)
	{
		if (string.IsNullOrEmpty(plain))
		{
			return null;
		}
		if (!OperatingSystem.IsWindows())
		{
			return null;
		}
		var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
		return Convert.ToBase64String(bytes);
	}

	public string? Unprotect(string? protectedBase64)
	{
		if (string.IsNullOrEmpty(protectedBase64))
		{
			return null;
		}
		if (!OperatingSystem.IsWindows())
		{
			return null;
		}
		try
		{
			var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), Entropy, DataProtectionScope.CurrentUser);
			return Encoding.UTF8.GetString(bytes);
		}
		catch (CryptographicException)
		{
			return null;
		}
		catch (FormatException)
		{
			return null;
		}
	}
}
