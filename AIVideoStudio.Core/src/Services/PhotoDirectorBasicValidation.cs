/*
 * Checks a finished basic-contract plan against the spec and the role bindings. Validate checks
 * the director block: assignment order, that scene anchors cover the same sources the shots use,
 * and anchor element IDs. It then runs ValidateShot for each shot and checks that the shot kept
 * its assignment. ValidateShot recomputes the expected source binding for a shot and checks
 * wearing decisions, existing scene elements and gaze against it. Both use Elements to read the
 * allowed element IDs from a scene source. Any breach throws through
 * PhotoCreativeValidator.Invalid.
 */
using AIVideoStudio.Core.Models;
using System.Text.Json;
using static AIVideoStudio.Core.Services.ImagePromptMaster;

namespace AIVideoStudio.Core.Services;

public static partial class PhotoDirectorBasicValidation
{
    internal static void Validate(PhotoCreativePlan plan,ModelPhotoGenerationSpec spec,Roles roles)
    {
        var director=plan.Brief.Director;
        if(director is null||!Assignments(director.ShotAssignments,spec.Count)||director.SceneAnchors is null)
            throw PhotoCreativeValidator.Invalid("Missing director source bindings or ordered assignment indices.");
        // Compared as sets, so repeats are ignored: shots using scenes {0,0,2} need anchors
        // covering exactly 0 and 2.
        if(!plan.Shots.Select(s=>s.SceneSource).ToHashSet().SetEquals(director.SceneAnchors.Select(a=>a.Source)))
            throw PhotoCreativeValidator.Invalid("Scene anchor IDs must match selected sources.");
        foreach(var anchor in director.SceneAnchors)
        {
            var ids=Elements(spec,anchor.Source);
            // An anchor's element IDs must be unique and must exist in that anchor's scene.
            if(anchor.ElementIds is null||anchor.ElementIds.Distinct().Count()!=anchor.ElementIds.Count||anchor.ElementIds.Any(id=>!ids.Contains(id)))
                throw PhotoCreativeValidator.Invalid("Unknown or duplicate scene element ID.");
        }
        for(int index=0;index<plan.Shots.Count;index++)
        {
            var shot=plan.Shots[index];
            if(shot is null||shot.Index!=index+1)
                throw PhotoCreativeValidator.Invalid("Ordered unique shot indices required.");
            ValidateShot(shot,spec,roles);
            var assignment=director.ShotAssignments[index];
            // Action, framing and gaze decision must equal the director assignment at the same
            // position.
            if(shot.ActionFamily!=assignment.ActionFamily||shot.FramingScale!=assignment.FramingScale||shot.GazeDecision!=assignment.GazeDecision)
                throw PhotoCreativeValidator.Invalid("Shot fields must retain their ordered director assignment.");
        }
    }

    internal static void ValidateShot(PhotoCreativeShot shot,ModelPhotoGenerationSpec spec,Roles roles)
    {
        // Sources are recomputed from the spec and roles for this shot, and the stored lists must
        // match them in order.
        var binding=PhotoCreativeReferenceSelector.Select(spec,roles,shot.Index);
        var expected=PhotoCreativeValidator.ExpectedSources(spec,shot.Index,binding);
        if(shot.SceneSource!=binding.SceneSource||
           shot.IdentitySource!=binding.IdentitySource||
           shot.SourceIndices is null||!shot.SourceIndices.SequenceEqual(expected)||
           shot.StyleSources is null||!shot.StyleSources.SequenceEqual(binding.StyleSources))
            throw PhotoCreativeValidator.Invalid("Shot sources differ from the fixed binding.");
        if(shot.Wearing is null||shot.ExistingElements is null)
            throw PhotoCreativeValidator.Invalid("Missing source reference arrays.");
        // Keys pair source with part, compared ordinally. "2:top" twice is rejected, but "2:top"
        // and "3:top" are both allowed.
        var parts=new HashSet<string>(StringComparer.Ordinal);
        foreach(var decision in shot.Wearing)
        {
            // A wearing source must be a valid asset index and appear in the shot's sources. Its
            // asset must have role garment, outfit or detail, and part and state must be
            // non-blank.
            if(decision is null||decision.Source<0||decision.Source>=spec.Assets.Count||!shot.SourceIndices.Contains(decision.Source)||
               spec.Assets[decision.Source].Role is not ("garment" or "outfit" or "detail")||
               string.IsNullOrWhiteSpace(decision.Part)||string.IsNullOrWhiteSpace(decision.State)||
               !parts.Add($"{decision.Source}:{decision.Part}"))
                throw PhotoCreativeValidator.Invalid("Invalid wearing source or duplicate part.");
        }
        var ids=Elements(spec,shot.SceneSource);
        if(shot.ExistingElements.Distinct().Count()!=shot.ExistingElements.Count||shot.ExistingElements.Any(id=>!ids.Contains(id)))
            throw PhotoCreativeValidator.Invalid("Unknown existing scene element ID.");
        var gaze=shot.GazeDecision;
        // The target must be a defined enum value and ElementId must be non-null. A non-empty ID
        // must name a scene element, and a SceneElement target requires one.
        if(gaze is null||!Enum.IsDefined(gaze.Target)||gaze.ElementId is null||
           gaze.ElementId.Length>0&&!ids.Contains(gaze.ElementId)||
           gaze.Target==PhotoCreativeGazeTarget.SceneElement&&gaze.ElementId.Length==0)
            throw PhotoCreativeValidator.Invalid("Invalid gaze target or unknown scene element ID.");
    }

    private static HashSet<string> Elements(ModelPhotoGenerationSpec spec,int source)
    {
        var scene=PhotoCreativeReferenceSelector.Scene(spec,source);
        // Every scene must have an "elements" array whose items have an "id" property; otherwise
        // GetProperty throws KeyNotFoundException.
        var elements=scene.GetProperty("elements").EnumerateArray()
            .Select(e=>e.GetProperty("id").GetString()!);
        return new(elements,StringComparer.Ordinal);
    }
}
