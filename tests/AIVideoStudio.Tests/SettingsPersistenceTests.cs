/*
 * A module initializer points the program's data root at a fresh temp folder before any test runs.
 * The test then saves settings through the Services hub and reads them back with a separate
 * SettingsStore, so the values must have reached the file under that root.
 */
using System.Runtime.CompilerServices;
using AIVideoStudio.App;
using AIVideoStudio.Core.Services;
using Xunit;

namespace AIVideoStudio.Tests;

internal static class TestDataRoot
{
    /// <summary>Every test in this assembly keeps its data in a fresh folder, never the user's own.</summary>
    [ModuleInitializer]
    internal static void Use()
    {
        // The override is set only if the environment has none, so a root chosen outside the tests
        // is kept.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(AppPaths.RootOverrideVariable)))
            Environment.SetEnvironmentVariable(AppPaths.RootOverrideVariable,
                Path.Combine(Path.GetTempPath(), "aivideo-tests-" + Guid.NewGuid().ToString("N")));
    }
}

[Collection("Services hub")]
public class SettingsPersistenceTests
{
    [Fact]
    public void SettingsSavedThroughTheHubComeBackOnTheNextLoad()
    {
        var next = Services.CloneCurrentSettings();
        next.DefaultVideoResolution = "1080P";
        next.MaxConcurrentJobs = 4;
        next.OutputDirectory = Path.Combine(AppPaths.RootDirectory, "成片");

        Services.SaveSettings(next);

        // A new store reads the file from disk, not the hub's in-memory copy.
        var reloaded = new SettingsStore(AppPaths.SettingsFile).Load();
        // This checks that the settings file lies under the temporary root and not in the user's
        // own data.
        Assert.StartsWith(Environment.GetEnvironmentVariable(AppPaths.RootOverrideVariable)!, AppPaths.SettingsFile);
        Assert.Equal("1080P", reloaded.DefaultVideoResolution);
        Assert.Equal(4, reloaded.MaxConcurrentJobs);
        Assert.Equal(next.OutputDirectory, reloaded.OutputDirectory);
    }
}
