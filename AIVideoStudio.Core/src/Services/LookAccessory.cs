/*
 * Immutable record pairing an accessory name with a kind label, compared by value.
 */
namespace AIVideoStudio.Core.Services;

public sealed record LookAccessory(string Name, string Kind);
