/*
 * Immutable record pairing an item name with its position, compared by value.
 */
namespace AIVideoStudio.Core.Services;

public sealed record LookReferenceItem(string Name, string Position);
