using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace AIVideoStudio.App.Platform;

/// <summary>One look's plan: structure, scene, hook, actions, text overlays and sound, by library id.</summary>
public sealed record OotdPlan(
    string FormatId,
    string SceneId,
    string HookId,
    IReadOnlyList<string> Actions,
    IReadOnlyList<string> TextOverlay,
    string AudioId);

/// <summary>What a batch of plans brings that the recent history did not have; Score runs 0-100.</summary>
public sealed record OotdNovelty(
    int Score,
    IReadOnlyList<string> NewScenes,
    IReadOnlyList<string> NewFormats,
    IReadOnlyList<string> NewHooks);

/// <summary>Input of <see cref="OotdPlanner.PlanAsync"/>.</summary>
public sealed record OotdPlanningRequest(
    string IdentityPath,
    IReadOnlyList<string> SkuPaths,
    int DurationSeconds,
    int LookCount,
    int Seed,
    string SkuNote,
    string IdentityNote,
    IReadOnlyList<string>? AvoidPersonas,
    bool FixedScene,
    bool PreserveOutfit);

/// <summary>Result of <see cref="OotdPlanner.PlanAsync"/>: the recipe, the picked plans and the planning log.</summary>
public sealed record OotdPlanningResult(
    JsonObject Recipe,
    IReadOnlyList<OotdPlan> Plans,
    OotdNovelty Novelty,
    string Raw,
    IReadOnlyList<string> Log);

public static partial class OotdPlanner
{
    /// <summary>
    /// Novelty of picked plans against the recent history (the same window the weighting reads):
    /// the scenes, formats and hooks no recent record used, and the share of the plans' scene,
    /// format and hook slots that are new, as 0-100. With no history every slot is new.
    /// </summary>
    static OotdNovelty NoveltyReport(IReadOnlyList<OotdPlan> plans, IReadOnlyList<JsonObject> history)
    {
        var recentScenes = RecentCounts(history, "scene_id");
        var recentFormats = RecentCounts(history, "format_id");
        var recentHooks = RecentCounts(history, "hook_id");
        var newScenes = plans.Select(plan => plan.SceneId).Where(id => id.Length > 0 && !recentScenes.ContainsKey(id)).Distinct().ToList();
        var newFormats = plans.Select(plan => plan.FormatId).Where(id => id.Length > 0 && !recentFormats.ContainsKey(id)).Distinct().ToList();
        var newHooks = plans.Select(plan => plan.HookId).Where(id => id.Length > 0 && !recentHooks.ContainsKey(id)).Distinct().ToList();
        var slots = plans.Count * 3;
        var fresh = plans.Count(plan => !recentScenes.ContainsKey(plan.SceneId))
                    + plans.Count(plan => !recentFormats.ContainsKey(plan.FormatId))
                    + plans.Count(plan => !recentHooks.ContainsKey(plan.HookId));
        var score = slots == 0 ? 0 : (int)Math.Round(fresh * 100.0 / slots);
        return new OotdNovelty(score, newScenes, newFormats, newHooks);
    }
}

/// <summary>One generated look image: its 1-based look number, the saved file and the look's persona.</summary>
public sealed record OotdSceneResult(int LookIndex, string Path, string Persona);
