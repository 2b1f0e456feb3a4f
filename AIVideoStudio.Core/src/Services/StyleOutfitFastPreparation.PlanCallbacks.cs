using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static partial class StyleOutfitFastPreparation
{
    /// <summary>
    /// The shared state one fast plan's checks read (see StyleOutfitFastPlanContext): the inputs,
    /// the log, the batch shot planner when the plan is batched, every product image binding in
    /// transport order, the author call, and the chosen walking shot.
    /// </summary>
    private sealed class PlanCallbacks
    {
        public StyleOutfitInputs inputs = null!;
        public Action<string>? log;
        public StyleOutfitBatchShotContext? batchShotPlan;
        public StyleOutfitMediaBinding[] allProductBindings = null!;
        public Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>> author = null!;
        public int sceneWalkShot = -1;
        public bool sceneWalkFrameDecided;

        /// <summary>The walking-shot problems of a candidate scene; none when no walking shot was chosen.</summary>
        internal string[] WalkFailures(JsonObject candidate) =>
            SceneWalkShotProblems(candidate, sceneWalkShot, sceneWalkFrameDecided);

        /// <summary>The 1-based transport image numbers a target-piece row names.</summary>
        internal int[] ImageOrdinals(JsonObject row) => ReadImageOrdinals(row, allProductBindings);

        /// <summary>Whether a row names the given transport image; an invalid image list names none.</summary>
        internal bool MentionsImage(JsonObject row, int ordinal) => ReferencesOrdinal(row, ordinal, allProductBindings);
    }
}
