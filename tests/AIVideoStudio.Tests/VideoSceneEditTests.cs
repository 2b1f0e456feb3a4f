using AIVideoStudio.Core.Models;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>The scene plan editor of the original-content dialog (a chosen scene of the reference video).</summary>
public class VideoSceneEditTests
{
    [Fact]
    public void OfferedScenePlanSavesAndItsActionReachesThePrompt()
    {
        var scene = new VideoSceneEdit { Mode = "background", RecommendationId = "scene1", Title = "海边木栈道", OriginalScene = "室内客厅", TargetScene = "海边木栈道", Adaptation = "沿木栈道慢慢行走。" };
        // The editor opens with the content it offers; the user changes only the action and saves.
        var saved = scene.WithRecommendationEdit(scene.CreateRecommendationEdit() with { Action = "走到栏杆旁回头看镜头。" });
        Assert.Contains("走到栏杆旁回头看镜头。", VideoSceneEdit.Injection(saved));
    }
}
