/*
 * Works out which existing image files a client-shoot image job used as targets, following them
 * back through earlier jobs. When exactly one client-shoot job produced a target path, it recurses
 * into that job's own targets instead of keeping the path. Recursion stops at maxDepth and is
 * cycle-checked with a set of job ids. Results are de-duplicated case-insensitively, capped at
 * maxTargets, and carry outfit and look-board flags.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class ClientShootTargetRecovery
{
    static readonly ClientShootRestoredTargets Empty = new([], false, false);
    public static ClientShootRestoredTargets Resolve(JobRecord job, IEnumerable<JobRecord> jobs, string ownerKey, int maxTargets = 6, int maxDepth = 4)
    {
        // Invalid arguments give the shared empty result without scanning jobs.
        if (string.IsNullOrWhiteSpace(ownerKey) || maxTargets <= 0 || maxDepth < 0) return Empty;
        // Include the just-completed job even if the caller passed a stale snapshot.
        var producers = jobs.Append(job).Where(x => x.ClientShoot is not null).DistinctBy(x => x.Id)
            .SelectMany(x => x.ImageOutputPaths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => (Path: p, Job: x)))
            .GroupBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.Select(v => v.Job).DistinctBy(v => v.Id).ToArray(), StringComparer.OrdinalIgnoreCase);
        ClientShootRestoredTargets Visit(JobRecord current, int depth, HashSet<string> chain)
        {
            // The root job is checked too, so a job of another kind or owner yields nothing.
            if (current.TaskKind != JobTaskKind.Image || current.CloudOwnerKey != ownerKey || current.ClientShoot is null) return Empty;
            var spec = current.ClientShoot;
            var resolved = new List<string>(); var complete = false; var lookBoard = false;
            foreach (var targetPath in spec.ResolveTargetPaths())
            {
                ClientShootRestoredTargets target;
                if (producers.TryGetValue(targetPath, out var candidates))
                {
                    // A target is dropped entirely, not kept as a raw path, when several jobs
                    // produced it, depth is exhausted or the producer is already on the chain.
                    if (candidates.Length != 1 || depth >= maxDepth || !chain.Add(candidates[0].Id)) continue;
                    target = Visit(candidates[0], depth + 1, chain);
                    // The chain holds only the current path, so sibling targets may still revisit
                    // the same producer.
                    chain.Remove(candidates[0].Id);
                }
                else target = new ClientShootRestoredTargets([targetPath], spec.CompleteOutfitTarget || spec.LookBoardTarget, spec.LookBoardTarget);
                foreach (var path in target.Paths)
                {
                    // Recursed and raw paths alike must exist on disk and be new.
                    if (!File.Exists(path) || resolved.Contains(path, StringComparer.OrdinalIgnoreCase)) continue;
                    resolved.Add(path); complete |= target.CompleteOutfit; lookBoard |= target.LookBoard;
                    if (resolved.Count >= maxTargets) break;
                }
                if (resolved.Count >= maxTargets) break;
            }
            // A look-board result also counts as a complete outfit.
            return resolved.Count == 0 ? Empty : new(resolved, complete || lookBoard, lookBoard);
        }
        return Visit(job, 0, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { job.Id });
    }
}
