/*
 * Repairs a director model's JSON response after compilation rejects it as invalid creative
 * output. CompileWithRepair compiles the raw text first, and only on a "PhotoCreativeInvalid"
 * error runs TryRepair and compiles the repaired text once more. TryRepair parses the response
 * into a JSON tree and patches known gaps in reference-style dimensions, the clothing lock, the
 * brief goal, wearing evidence and identity locks. It records whether anything changed and
 * serializes the tree back. The roles and positions of the spec's assets decide which source
 * indexes are filled in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;
namespace AIVideoStudio.Core.Services;
public static class DirectorResponseRepair
{
    /// <summary>
    /// Returns the compiled spec or null, and repaired is true only when the second compile
    /// succeeds. Other error codes and exception types propagate from either compile. When repair
    /// yields nothing, the first compile's message is reported and the repair error is discarded.
    /// </summary>
    public static ModelPhotoGenerationSpec? CompileWithRepair(string raw,ModelPhotoGenerationSpec spec,ImagePromptMaster.Roles roles,out bool repaired,out string? error)
    { repaired=false; try{error=null;return DirectorModeSinglePass.Compile(raw,spec,roles);}catch(VideoStudioException e) when(e.ErrorCode=="PhotoCreativeInvalid")
      { var repairedRaw=TryRepair(raw,spec,out var repairError); if(repairedRaw==null){error=e.Message;return null;} try{var s=DirectorModeSinglePass.Compile(repairedRaw,spec,roles);repaired=true;error=null;return s;}catch(VideoStudioException second) when(second.ErrorCode=="PhotoCreativeInvalid"){error=second.Message;return null;} }
    }
    public static string? TryRepair(string raw,ModelPhotoGenerationSpec spec,out string? error)
    {
        // A parse failure stops repair with the parser's message, because there is no tree to
        // patch.
        error=null; JsonObject root; try{root=DirectorResponseContent.Read(raw);}catch(Exception e) when(e is JsonException or FormatException){error=e.Message;return null;}
        var changed=false;
        if(root["InferredReferenceStyle"] is JsonObject style)
        {
            if(style["Dimensions"] is JsonArray dims)
            {
                var photoIndexes=spec.Assets.Select((asset,index)=>(asset,index)).Where(x=>x.asset.Role=="photography").Select(x=>x.index).ToArray();
                foreach(var item in dims.OfType<JsonObject>())
                {
                    // Difference is dropped from every object entry, and entries in the array that
                    // are not objects are left untouched.
                    if(item.Remove("Difference")) changed=true;
                    if(!(item["EvidenceSources"] is JsonArray evidence) || evidence.Count==0)
                    {
                        // Missing or empty evidence is filled with the zero-based positions of
                        // every photography asset, e.g. assets [garment, photography, photography]
                        // give [1, 2].
                        item["EvidenceSources"]=new JsonArray(photoIndexes.Select(i=>(JsonNode)JsonValue.Create(i)!).ToArray());
                        changed=true;
                    }
                    // An Observation that is present but not a string falls back to the default rule.
                    if(!HasText(item["Rule"])) { item["Rule"]=item["Observation"] is JsonValue obs && obs.TryGetValue<string>(out var observation) ? observation : "Retain the observed reference relationship."; changed=true; }
                    if(!HasText(item["ReuseCondition"])) { item["ReuseCondition"]="Apply only within this task's supplied scene and references."; changed=true; }
                }
            }
            // Missing Photos cannot be invented, so repair stops with an error whenever
            // photography references were supplied.
            if(!(style["Photos"] is JsonArray) && photographyCount(spec)>0) { error="InferredReferenceStyle.Photos is missing"; return null; }
        }
        // One bad reference replaces the whole lock. A ClothingLock that is not a string is left
        // as it is.
        if(root["ClothingLock"] is JsonValue clothingValue && clothingValue.TryGetValue<string>(out var clothing) && HasInvalidClothingRef(clothing,spec)) { root["ClothingLock"]=SafeClothingLock(spec); changed=true; }
        if(root["CreativePlan"]?["Brief"] is JsonObject brief && !HasText(brief["Goal"])) { brief["Goal"]="Show the supplied garment clearly in supported portraits."; changed=true; }
        // The schema makes this array required.
        if(root["WearingEvidence"]==null) { root["WearingEvidence"]=new JsonArray(); changed=true; }
        // Sanitizing applies only when the fix version is 1 or higher, and a lock is rewritten
        // only if sanitizing changed it under ordinal comparison.
        if(spec.PhotoPromptConflictFixVersion>=1 && root["IdentityContracts"] is JsonObject contracts)
            foreach(var contract in contracts)
                if(contract.Value is JsonObject values && values["Lock"] is JsonValue lockValue && lockValue.TryGetValue<string>(out var lockText) && !string.IsNullOrWhiteSpace(lockText))
                {
                    var safe=PhotoEnglish.SanitizeIdentityLock(lockText);
                    if(!string.Equals(safe,lockText,StringComparison.Ordinal)) { values["Lock"]=safe; changed=true; }
                }
        // Returning null when nothing changed prevents recompiling the identical text and failing
        // the same way again.
        if(!changed){error="No known repairable schema issue was found.";return null;}
        return root.ToJsonString();
    }
    private static bool HasInvalidClothingRef(string value,ModelPhotoGenerationSpec spec)
    { foreach(Match match in Regex.Matches(value,@"@source([0-9]+)",RegexOptions.IgnoreCase)) { if(!int.TryParse(match.Groups[1].Value,out var n) || n<1 || n>spec.Assets.Count || spec.Assets[n-1].Role is not ("garment" or "outfit" or "detail")) return true; } return false; }
    private static string SafeClothingLock(ModelPhotoGenerationSpec spec)
    { var refs=spec.Assets.Select((a,i)=>(a,i)).Where(x=>x.a.Role is "garment" or "outfit" or "detail").Select(x=>x.i).ToArray(); if(refs.Length==0)return "@source1 Preserve the supplied garment exactly as shown."; return string.Join(" ",refs.Select(i=>$"@source{i+1} Preserve the supplied garment exactly as shown; do not change its design, color, layers, closure or silhouette.")); }
    /// <summary>
    /// Only non-blank JSON strings count as text, so numbers, objects and arrays are treated as
    /// missing.
    /// </summary>
    private static bool HasText(JsonNode? node)=>node is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s);
    private static int photographyCount(ModelPhotoGenerationSpec spec)=>spec.Assets.Count(a=>a.Role=="photography");
}
