/*
 * Turns a director's JSON reply into a checked PhotoCreativePlan for the basic director contract.
 * Compile starts from the skeleton plan built from the spec and roles, so fixed source bindings
 * come from the skeleton and the reply may only repeat them. Free-text fields come from the reply,
 * while per-shot action, framing and gaze come from the director's ordered assignments. The small
 * JSON helpers make any missing property read as empty instead of throwing, except integer IDs.
 * The finished plan goes to PhotoCreativeValidator.Validate before it is returned.
 */
using System.Text.Json;
using AIVideoStudio.Core.Models;
using static AIVideoStudio.Core.Services.ImagePromptMaster;

namespace AIVideoStudio.Core.Services;

public static partial class PhotoDirectorBasicValidation
{
    public const int ContractVersion=7;
    /// <summary>
    /// Only plans with creative version 1 and this output contract version, no style execution and
    /// no reference style take this basic path.
    /// </summary>
    public static bool Applies(ModelPhotoGenerationSpec spec)=>
        spec.PhotoCreativeVersion==1&&
        spec.CreativeOutputContractVersion==ContractVersion&&
        spec.StyleExecutionVersion==0&&
        spec.ReferenceStyle is null;

    internal static void Text(string value){}
    /// <summary>
    /// Needs a non-null list of exactly count items, each non-null and numbered by position; with
    /// count 3 the Index values must be 1, 2, 3. A null list makes the comparison null, so it
    /// fails.
    /// </summary>
    internal static bool Assignments(IReadOnlyList<PhotoCreativeShotAssignment>? values,int count)=>
        values?.Count==count&&values.Select((a,i)=>a is not null&&a.Index==i+1).All(v=>v);
}

public static class PhotoDirectorBasicCompiler
{
    public static PhotoCreativePlan Compile(string json,ModelPhotoGenerationSpec spec,Roles roles)
    {
        using var document=JsonDocument.Parse(json);
        var root=document.RootElement;
        JsonElement shots=Get(root,"Shots");
        // The reply must hold exactly one shot per requested photo; the loop below relies on this
        // when it indexes assignments by position.
        if(shots.ValueKind!=JsonValueKind.Array||shots.GetArrayLength()!=spec.Count)
            throw PhotoCreativeValidator.Invalid("Exact ordered shot count required.");
        var skeleton=PhotoCreativeOutputContract.Skeleton(spec,roles);
        var briefJson=Get(root,"Brief");
        var director=Get(briefJson,"Director");
        var sequence=Texts(Get(director,"Sequence"));
        // Each assignment's Index must be a number, or Integer throws.
        var assignments=Items(Get(director,"ShotAssignments")).Select(a=>new PhotoCreativeShotAssignment(Integer(a,"Index"),Text(Get(a,"ActionFamily")),Text(Get(a,"FramingScale")))
        {GazeDecision=Gaze(Get(a,"GazeDecision"))}).ToList();
        // When ShotAssignments is present it must give one entry per shot, numbered 1..Count in
        // order. A present non-array value reads as zero items and fails here unless Count is 0.
        if(Get(director,"ShotAssignments").ValueKind!=JsonValueKind.Undefined&&
           (assignments.Count!=spec.Count||assignments.Where((a,i)=>a.Index!=i+1).Any()))
            throw PhotoCreativeValidator.Invalid("Ordered director assignment indices required.");
        // A reply with no assignments gets one blank assignment per shot, numbered from 1, so
        // later per-shot lookups still find an entry.
        if(assignments.Count==0)assignments=Enumerable.Range(1,spec.Count).Select(i=>new PhotoCreativeShotAssignment(i,"","")).ToList();
        var anchors=Items(Get(director,"SceneAnchors")).Select(a=>new PhotoCreativeSceneAnchor(Integer(a,"Source"),Texts(Get(a,"ElementIds")),Text(Get(a,"NarrativeUse")))).ToList();
        // With no SceneAnchors in the reply, the skeleton's anchor sources are kept but their
        // element IDs and narrative use are cleared.
        if(Get(director,"SceneAnchors").ValueKind==JsonValueKind.Undefined)anchors=[.. skeleton.Brief.Director.SceneAnchors.Select(a=>a with{ElementIds=[],NarrativeUse=""})];
        var compiled=new List<PhotoCreativeShot>();
        int expectedIndex=0;
        foreach(var shot in shots.EnumerateArray())
        {
            // Skeleton shot and assignment are read before expectedIndex is incremented, so both
            // use the 0-based position.
            var baseShot=skeleton.Shots[expectedIndex];
            var assignment=assignments[expectedIndex];
            // Shots must be numbered from 1 in array order; the second shot must say 2.
            if(Integer(shot,"Index")!=++expectedIndex)
                throw PhotoCreativeValidator.Invalid("Ordered unique shot indices required.");
            foreach(var fixedProperty in new (string Name,int Expected)[]{
                ("SceneSource",baseShot.SceneSource),("IdentitySource",baseShot.IdentitySource)})
            {
                var value=Get(shot,fixedProperty.Name);
                // SceneSource and IdentitySource may be left out, but if given they must equal the
                // skeleton's values.
                if(value.ValueKind!=JsonValueKind.Undefined&&
                   Integer(shot,fixedProperty.Name)!=fixedProperty.Expected)
                    throw PhotoCreativeValidator.Invalid("Shot source differs from fixed binding.");
            }
            // If a fixed action source exists for this 1-based shot and is not already listed, it
            // is appended. For example, [0,2] with action 3 becomes [0,2,3].
            int? actionSource=spec.FixedActionIndex(expectedIndex);
            var assigned=actionSource is { } fixedAction&&!baseShot.SourceIndices.Contains(fixedAction)
                ? baseShot.SourceIndices.Append(fixedAction).ToList()
                : baseShot.SourceIndices;
            var returnedAssigned=Get(shot,"SourceIndices");
            // A returned list must match the expected list element by element and in the same
            // order.
            if(returnedAssigned.ValueKind!=JsonValueKind.Undefined&&
               !Items(returnedAssigned).Select(v=>v.GetInt32()).SequenceEqual(assigned))
                throw PhotoCreativeValidator.Invalid("Shot source list differs from fixed binding.");
            var returnedStyle=Get(shot,"StyleSources");
            if(returnedStyle.ValueKind!=JsonValueKind.Undefined&&
               !Items(returnedStyle).Select(v=>v.GetInt32()).SequenceEqual(baseShot.StyleSources))
                throw PhotoCreativeValidator.Invalid("Shot source list differs from fixed binding.");
            var wearing=new List<PhotoWearingDecision>();var notes=new List<string>();
            // A lone Wearing value is treated as a one-item list. Objects with a Source become
            // structured decisions, and anything else becomes a free-text note.
            foreach(var item in ItemsOrValue(Get(shot,"Wearing")))
            {
                if(item.ValueKind==JsonValueKind.Object&&Get(item,"Source").ValueKind!=JsonValueKind.Undefined)
                    wearing.Add(new PhotoWearingDecision(Text(Get(item,"Part")),Integer(item,"Source"),Text(Get(item,"State"))));
                else notes.Add(Text(item));
            }
            var accessoryValue=Get(shot,"AccessoryInteraction");
            // Only a numeric, defined, non-zero interaction takes the standard accessory text.
            // Otherwise the raw value is used as text: a string stays as is, a number such as 0
            // becomes "0", and a missing value becomes "".
            int numeric=accessoryValue.ValueKind==JsonValueKind.Number&&accessoryValue.TryGetInt32(out var n)?n:0;
            var accessoryAction=Enum.IsDefined((PhotoCreativeAccessoryInteraction)numeric)&&numeric!=0
                ?PhotoCreativeProposalCompiler.AccessoryText((PhotoCreativeAccessoryInteraction)numeric)
                :Text(accessoryValue);
            var gaze=Get(shot,"Gaze");
            compiled.Add(baseShot with
            {
                SourceIndices=assigned,
                Purpose=Text(Get(shot,"Purpose")),NarrativeBeat=sequence.ElementAtOrDefault(expectedIndex-1)??Text(Get(shot,"NarrativeBeat")),
                ActionFamily=assignment.ActionFamily,FramingScale=assignment.FramingScale,GazeDecision=assignment.GazeDecision,
                Gaze=gaze.ValueKind!=JsonValueKind.Undefined?Text(gaze):assignment.GazeDecision.Target==PhotoCreativeGazeTarget.Direct?"":PhotoCreativeConsistency.GazeText(assignment.GazeDecision,spec,baseShot.SceneSource),
                Wearing=wearing,WearingNotes=notes,WearingPlan=Decision(Get(shot,"WearingPlan")),Pose=Text(Get(shot,"Pose")),
                Expression=Text(Get(shot,"Expression")),Framing=Text(Get(shot,"Framing")),Camera=Text(Get(shot,"Camera")),
                Composition=Text(Get(shot,"Composition")),Lighting=spec.DirectorSinglePassVersion==1&&!string.IsNullOrWhiteSpace(Text(Get(shot,"Lighting")))?Text(Get(shot,"Lighting")):baseShot.Lighting,
                AccessoryInteraction=(PhotoCreativeAccessoryInteraction)numeric,
                AccessoryAction=accessoryAction,AccessoryPlan=Text(Get(shot,"AccessoryPlan")),
                ContactSupports=Texts(Get(shot,"ContactSupports")),NewProps=Texts(Get(shot,"NewProps"))});
        }
        var result=skeleton with
        {
            Version=Integer(root,"Version"),
            InputFingerprint=Text(Get(root,"InputFingerprint")),
            ReferenceStyleFingerprint=Text(Get(root,"ReferenceStyleFingerprint")),
            Shots=compiled
        };
        result=result with{Brief=new PhotoCreativeBrief{
            Goal=Text(Get(briefJson,"Goal")),Aesthetic=Text(Get(briefJson,"Aesthetic")),Photographer=Text(Get(briefJson,"Photographer")),
            Wardrobe=Text(Get(briefJson,"Wardrobe")),Stylist=Text(Get(briefJson,"Stylist")),
            Lighting=spec.DirectorSinglePassVersion==1&&Get(briefJson,"Lighting").ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
                ?Text(Get(briefJson,"Lighting"))
                :skeleton.Brief.Lighting,
            SetDesigner=skeleton.Brief.SetDesigner,
            Adaptations=Texts(Get(briefJson,"Adaptations")),DiscardedStyleNotes=Texts(Get(briefJson,"DiscardedStyleNotes")),
            Director=new PhotoCreativeDirection{
                Theme=Text(Get(director,"Theme")),Concept=Text(Get(director,"Concept")),
                SceneRelationship=Text(Get(director,"SceneRelationship")),Sequence=sequence,
                ShotAssignments=assignments,SceneAnchors=anchors
            }
        }};
        PhotoCreativeValidator.Validate(result,spec,roles);
        return result;
    }

    /// <summary>
    /// A missing property, or a value that is not an object, gives a default element whose kind is
    /// Undefined. Chained lookups on absent paths therefore stay Undefined instead of throwing.
    /// </summary>
    private static JsonElement Get(JsonElement value,string name)=>
        value.ValueKind==JsonValueKind.Object&&value.TryGetProperty(name,out var item)?item:default;
    /// <summary>
    /// Accepts only a JSON number that fits in Int32; strings, missing values and decimals throw.
    /// </summary>
    private static int Integer(JsonElement value,string name){var item=Get(value,name);return item.ValueKind==JsonValueKind.Number&&item.TryGetInt32(out var number)?number:throw PhotoCreativeValidator.Invalid("Missing integer ID: "+name);}
    /// <summary>
    /// Null and missing become "". Arrays are joined with newlines, item by item. Numbers, booleans
    /// and objects become their JSON text, with HTML-sensitive characters left unescaped.
    /// </summary>
    private static string Text(JsonElement value)=>value.ValueKind switch
        {JsonValueKind.Undefined=>"",JsonValueKind.Null=>"",JsonValueKind.String=>value.GetString()??"",JsonValueKind.Array=>string.Join("\n",value.EnumerateArray().Select(Text)),_=>JsonSerializer.Serialize(value,new JsonSerializerOptions{Encoder=System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping})};
    private static IEnumerable<JsonElement> Items(JsonElement value)=>
        value.ValueKind==JsonValueKind.Array?value.EnumerateArray():Enumerable.Empty<JsonElement>();
    /// <summary>
    /// Missing or null gives no items, an array gives its elements, and any other value gives
    /// itself as one item.
    /// </summary>
    private static IEnumerable<JsonElement> ItemsOrValue(JsonElement value)=>
        value.ValueKind==JsonValueKind.Array?value.EnumerateArray():value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null?[]:[value];
    private static List<string> Texts(JsonElement value)=>ItemsOrValue(value).Select(Text).ToList();
    /// <summary>
    /// A bare value, not an object, is taken as the decision text, with empty observation and
    /// reason.
    /// </summary>
    private static PhotoStyleDecision Decision(JsonElement value)=>value.ValueKind==JsonValueKind.Object
        ?new PhotoStyleDecision(Text(Get(value,"Observation")),Text(Get(value,"Decision")),Text(Get(value,"Reason")))
        :new PhotoStyleDecision("",Text(value),"");
    private static PhotoCreativeGazeDecision Gaze(JsonElement value)
    {
        var target=Get(value,"Target");
        // A missing or non-numeric Target becomes enum value 0.
        return new PhotoCreativeGazeDecision((PhotoCreativeGazeTarget)(target.ValueKind==JsonValueKind.Number&&target.TryGetInt32(out var n)?n:0),Text(Get(value,"ElementId")));
    }
}
