using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

/// <summary>
/// What one outfit preparation runs against (ClientStyleOutfitPreparation.CreateRuntime): the cache
/// folder and account scope, the product catalog and style library clients, and the two model
/// authors (the full one and the fast observation one).
/// </summary>
public sealed record ClientStyleOutfitRuntime(
    string CacheDirectory,
    string AccountScope,
    CloudGarmentClient Catalog,
    CloudStyleLibraryClient StyleLibrary,
    Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>> Author,
    Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>>? ObservationAuthor);
