using System.Reflection;
using System.Text.Json.Nodes;
using AIVideoStudio.App.Platform;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// OOTD video: the planner's own pick (PickWithWow, the local step PlanAsync takes before
/// any cloud call; private, so reached by reflection) draws each look's plan from the base library
/// embedded in the program: every id it picks is a library entry.
/// </summary>
public class OotdPlannerTests
{
    [Fact]
    public void PlansArePickedFromTheBaseLibrary()
    {
        var flags = BindingFlags.Static | BindingFlags.NonPublic;
        var library = typeof(OotdPlanner).GetField("Library", flags)!.GetValue(null)!;
        var value = library.GetType().GetProperty("Value")!.GetValue(library);
        object?[] args = [value, 15, 42, new List<JsonObject>(), 3, null, false];

        var plans = (List<OotdPlan>)typeof(OotdPlanner).GetMethod("PickWithWow", flags)!.Invoke(null, args)!;

        Assert.Equal(3, plans.Count);
        Assert.Equal(100, ((OotdNovelty)args[5]!).Score);
        foreach (var plan in plans)
        {
            Assert.Contains(plan.FormatId, new[] { "F01", "F02", "F03", "F04" });
            Assert.Equal(6, plan.Actions.Count);
            foreach (var id in plan.Actions.Concat(plan.TextOverlay).Append(plan.FormatId).Append(plan.SceneId).Append(plan.HookId).Append(plan.AudioId))
                Assert.NotEqual(id, OotdPlanner.Describe(id));
        }
    }

    /// <summary>
    /// The first-frame kind follows the choreography the prompt builder picks: a blank format id is
    /// F02 there, and a fixed-scene recipe hashes scene S00 (here F02-close, then F02-stand).
    /// </summary>
    [Fact]
    public void FirstFrameKindFollowsThePromptBuildersChoreography()
    {
        static JsonObject Recipe(string formatId, bool fixedScene) => new()
        {
            ["fixed_scene"] = fixedScene,
            ["looks"] = new JsonArray(new JsonObject
            {
                ["persona"] = "通勤女生", ["pose"] = "正面站定",
                ["video_plan"] = new JsonObject { ["format_id"] = formatId, ["scene_id"] = "S11" },
            }),
        };

        Assert.Equal("near", OotdVideoPlanner.FirstFrameKind(Recipe("", false), 1, 10));
        Assert.Equal("", OotdVideoPlanner.FirstFrameKind(Recipe("F02", true), 1, 10));
    }

    /// <summary>
    /// Neighbouring looks end differently: at 15 s an earlier F13 look is played as F02, and the
    /// variety pass compares against the ending that look really gets.
    /// </summary>
    [Fact]
    public void NeighbouringLooksEndDifferentlyWhenAnEarlierLookIsF13()
    {
        static JsonObject Look(string formatId) => new()
        {
            ["persona"] = "通勤女生", ["pose"] = "侧身",
            ["video_plan"] = new JsonObject { ["format_id"] = formatId, ["scene_id"] = "S02" },
        };
        var recipe = new JsonObject { ["looks"] = new JsonArray(Look("F13"), Look("F02")) };
        var pick = typeof(OotdVideoPlanner).GetMethod("PickEndingWithVariety", BindingFlags.Static | BindingFlags.NonPublic)!;
        string Ending(int look) { var ending = pick.Invoke(null, [recipe, look, 15, "F02", "S02", "侧身", null])!; return (string)ending.GetType().GetProperty("Id")!.GetValue(ending)!; }

        Assert.NotEqual(Ending(1), Ending(2));
    }
}
