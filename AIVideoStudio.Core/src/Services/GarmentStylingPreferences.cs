/*
 * Keeps a per-customer garment styling gender in the app settings, keyed by a SHA-256 hex hash of
 * the cloud endpoint, account email and subaccount. CustomerScope builds that key. GetGender reads
 * it with FEMALE as the default, and SetGender writes it, both only when signed in with an email.
 */
using System.Security.Cryptography;
using System.Text;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>客户偏好按云端地址与账号区分，只保存本机。</summary>
public static class GarmentStylingPreferences
{
    public static string? CustomerScope(AppSettings settings, string? endpoint = null)
    {
        if (!CloudIdentity.IsSignedIn(settings) || string.IsNullOrWhiteSpace(settings.CloudAccountEmail))
        {
            return null;
        }
        var configured = string.IsNullOrWhiteSpace(endpoint) ? settings.CloudBaseUrl : endpoint;
        if (string.IsNullOrWhiteSpace(configured)) configured = "https://cloud.example:18444/cloud";
        string normalized;
        // A parsed URL keeps only scheme, host, port and path, so a query, fragment or trailing
        // slash does not change the key; text that will not parse is only trimmed.
        normalized = Uri.TryCreate(configured!.Trim(), UriKind.Absolute, out var parsed)
            ? parsed.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path,
                UriFormat.SafeUnescaped).TrimEnd('/')
            : configured!.Trim().TrimEnd('/');
        // Lower-casing maps differently cased emails to one scope; with no subaccount, the main
        // account uses "main".
        var email = settings.CloudAccountEmail!.Trim().ToLowerInvariant();
        var subaccount = settings.CloudSubaccountId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "main";
        // Newline separators keep the fields apart, so moving text from one field to the next
        // gives a different hash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            normalized + "\n" + email + "\n" + subaccount)));
    }

    public static string GetGender(AppSettings settings, string? endpoint = null)
    {
        var scope = CustomerScope(settings, endpoint);
        // No scope, a missing entry, or any value but MALE gives FEMALE.
        return scope is not null &&
            settings.GarmentStylingGenders?.GetValueOrDefault(scope) == "MALE"
            ? "MALE" : "FEMALE";
    }
    public static bool SetGender(AppSettings settings, string gender, string? endpoint = null)
    {
        // Returns true only when the dictionary was actually changed; an unknown gender, no scope,
        // or an unchanged value returns false.
        if (gender is not ("FEMALE" or "MALE") || CustomerScope(settings, endpoint) is not { } scope)
        {
            return false;
        }
        settings.GarmentStylingGenders ??= new(StringComparer.Ordinal);
        if (settings.GarmentStylingGenders.GetValueOrDefault(scope) == gender) return false;
        settings.GarmentStylingGenders[scope] = gender;
        return true;
    }
}
