/*
 * Builds a stable, opaque key for storing guided-tour progress per cloud login, without keeping
 * the session token. ForSettings serialises the normalised endpoint, the account kind, the
 * lower-cased email and the subaccount id as a JSON array. It then hashes that array with SHA-256
 * and prefixes the hex digest with a versioned tag.
 */
using AIVideoStudio.Core.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>Stable identity for a local cloud login without storing the session token.</summary>
public static class GuidedTourScope
{
    public static string ForSettings(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var signedIn = CloudIdentity.IsSignedIn(settings);
        // A signed-in main account and a subaccount with the same email get different kinds, so
        // they map to different keys.
        var kind = signedIn ? (settings.CloudSubaccountId is null ? "main" : "subaccount") : "anonymous";
        var email = signedIn ? CloudIdentity.SignedInEmail(settings).ToLowerInvariant() : string.Empty;
        var subaccount = signedIn && settings.CloudSubaccountId is int id ? id.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        // A JSON array keeps field boundaries unambiguous, so an email containing a separator
        // cannot collide with another combination.
        var payload = JsonSerializer.Serialize(new[] { Endpoint(settings.CloudBaseUrl), kind, email, subaccount });
        return "guided-tour:v1:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    private static string Endpoint(string endpoint)
    {
        // A blank endpoint falls back to a fixed default, so unset and default settings produce
        // the same key.
        var original = string.IsNullOrWhiteSpace(endpoint) ? "https://cloud.example:18444/cloud" : endpoint.Trim();
        return Uri.TryCreate(original, UriKind.Absolute, out var uri)
            ? uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped) + uri.AbsolutePath.TrimEnd('/')
            : original.TrimEnd('/');
    }
}
