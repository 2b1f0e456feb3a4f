namespace AIVideoStudio.Core.Providers;

/// <summary>A provider definition as the settings page lists it.</summary>
public sealed record ProviderChoice(string Id, string DisplayName, bool Enabled);
