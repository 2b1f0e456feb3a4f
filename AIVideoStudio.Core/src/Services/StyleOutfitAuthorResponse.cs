/*
 * Immutable record holding two strings, Raw and Receipt, compared by value.
 */
namespace AIVideoStudio.Core.Services;

public sealed record StyleOutfitAuthorResponse(string Raw, string Receipt);
