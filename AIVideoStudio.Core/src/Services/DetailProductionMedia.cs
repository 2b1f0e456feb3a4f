/*
 * Stores logo, footer and background settings for detail production media, keeping them within
 * fixed ranges and saving them as indented JSON. Load returns defaults when the file is missing or
 * cannot be read or parsed, normalizes what it reads, and drops a logo path whose file no longer
 * exists. Save normalizes before writing to a temporary file that is then moved over the target.
 * Two further records describe source files and documents, with some fields left out of the JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

public sealed record DetailProductionMediaSettings(
    string? LogoPath = null,
    double LogoX = 0.5,
    double LogoY = 0.5,
    int LogoHeight = 79,
    string? FooterText = null,
    string MainBackground = DetailProductionMediaSettings.DefaultMainBackground,
    long UpdatedAt = 0,
    string? LogoSha256 = null)
{
    public const string DefaultMainBackground = "#EEEEEC";

    public DetailProductionMediaSettings Normalized()
    {
        // Clamps logo position to 0–1 and height to 20–300, so LogoHeight 500 becomes 300 and
        // LogoX -0.2 becomes 0; blank strings become null so callers only need to test for null.
        return this with
        {
            LogoX = Math.Clamp(LogoX, 0, 1),
            LogoY = Math.Clamp(LogoY, 0, 1),
            LogoHeight = Math.Clamp(LogoHeight, 20, 300),
            LogoPath = string.IsNullOrWhiteSpace(LogoPath) ? null : LogoPath,
            FooterText = string.IsNullOrWhiteSpace(FooterText) ? null : FooterText.Trim(),
            MainBackground = NormalizeMainBackground(MainBackground)
        };
    }

    public static string NormalizeMainBackground(string? value)
        => TryNormalizeMainBackground(value, out var normalized)
            ? normalized
            : DefaultMainBackground;

    /// <summary>Validates a <c>#RGB</c> or <c>#RRGGBB</c> color and returns it as
    /// the uppercase six-hex canonical form.</summary>
    public static bool TryNormalizeMainBackground(string? value, out string normalized)
    {
        var color = (value ?? string.Empty).Trim();
        if (color.Length == 4 && color[0] == '#')
            color = "#" + string.Concat(color.Skip(1).Select(ch => new string(ch, 2)));
        if (color.Length == 7 && color[0] == '#' &&
            color.Skip(1).All(char.IsAsciiHexDigit))
        {
            normalized = "#" +
                color[1..].ToUpperInvariant();
            return true;
        }
        // NormalizeMainBackground replaces this empty result with DefaultMainBackground.
        normalized = string.Empty;
        return false;
    }
}

public static class DetailProductionMediaSettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static DetailProductionMediaSettings Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new();
            var settings = JsonSerializer.Deserialize<DetailProductionMediaSettings>(
                File.ReadAllText(path), Options) ?? new();
            settings = settings.Normalized();
            // File.Exists returns false for a null path, so a missing LogoPath stays null.
            return File.Exists(settings.LogoPath) ? settings : settings with { LogoPath = null };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    public static void Save(string path, DetailProductionMediaSettings settings)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A unique temporary name in the same folder means a failed write leaves the existing
        // settings file untouched and concurrent saves do not share a temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(settings.Normalized(), Options));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone, so this only deletes it when writing
            // or moving threw.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}

/// <summary>
/// FullPath and LastWriteUtcTicks are not serialized, so they hold their defaults after
/// deserialization.
/// </summary>
public sealed record DetailProductionSourceFile(
    string FileId,
    string RelativePath,
    long LengthBytes,
    string? Sha256,
    string Kind,
    string State,
    string? Error,
    IReadOnlyList<string> ImageIds,
    bool WasRead,
    [property: JsonIgnore]
    string? FullPath = null,
    [property: JsonIgnore]
    long LastWriteUtcTicks = 0);

/// <summary>
/// Only Text and Sha256 are serialized; FileId and RelativePath are left out of the JSON.
/// </summary>
public sealed record DetailProductionDocument(
    [property: JsonIgnore]
    string FileId,
    [property: JsonIgnore]
    string RelativePath,
    string Text,
    string Sha256);
