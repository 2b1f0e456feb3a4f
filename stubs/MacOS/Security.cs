// Stands in for the macOS Keychain (Security.SecKeyChain generic passwords). A plain stand-in,
// no real keychain: the items are kept in one file, keychain-standin.json, beside the data
// folder's contents (AIVIDEO_DATA_ROOT), readable by the owner only.
using System.Text.Json;

namespace Security;

public enum SecStatusCode
{
    Success = 0,
    DuplicateItem = -25299,
    ItemNotFound = -25300,
    IO = -36
}

public static class SecKeyChain
{
    private static readonly object gate = new();

    /// <summary>The file that holds the items; a test may point it elsewhere.</summary>
    public static string StorePath
    {
        get => storePath ?? Path.Combine(
            Environment.GetEnvironmentVariable("AIVIDEO_DATA_ROOT") is { Length: > 0 } root
                ? root
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AIVideoStudio"),
            "keychain-standin.json");
        set => storePath = value;
    }

    private static string? storePath;

    public static SecStatusCode FindGenericPassword(string serviceName, string accountName, out byte[]? password)
    {
        lock (gate)
        {
            password = Read().TryGetValue(Key(serviceName, accountName), out var value) ? Convert.FromBase64String(value) : null;
            return password is null ? SecStatusCode.ItemNotFound : SecStatusCode.Success;
        }
    }

    public static SecStatusCode AddGenericPassword(string serviceName, string accountName, byte[] password)
    {
        lock (gate)
        {
            var items = Read();
            if (!items.TryAdd(Key(serviceName, accountName), Convert.ToBase64String(password))) return SecStatusCode.DuplicateItem;
            return Write(items);
        }
    }

    public static SecStatusCode RemoveGenericPassword(string serviceName, string accountName)
    {
        lock (gate)
        {
            var items = Read();
            return items.Remove(Key(serviceName, accountName)) ? Write(items) : SecStatusCode.ItemNotFound;
        }
    }

    private static string Key(string service, string account) => service + "\n" + account;

    private static Dictionary<string, string> Read()
    {
        if (!File.Exists(StorePath)) return new(StringComparer.Ordinal);
        // A store file that is not valid JSON throws JsonException out of the calls above, where
        // the Keychain functions report a status code instead.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StorePath)) ?? new(StringComparer.Ordinal);
    }

    private static SecStatusCode Write(Dictionary<string, string> items)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            var temp = StorePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(items));
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temp, StorePath, overwrite: true);
            return SecStatusCode.Success;
        }
        catch (IOException)
        {
            return SecStatusCode.IO;
        }
    }
}
