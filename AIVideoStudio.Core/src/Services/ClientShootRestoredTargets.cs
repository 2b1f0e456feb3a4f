/*
 * Carries restored output paths with two flags about the restored target.
 */
namespace AIVideoStudio.Core.Services;

public sealed record ClientShootRestoredTargets(IReadOnlyList<string> Paths, bool CompleteOutfit, bool LookBoard);
