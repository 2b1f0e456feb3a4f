/*
 * Pulls a director response object out of a model reply and turns one authored shot into tagged
 * instruction lines. Read accepts the whole reply when it parses, or else the first embedded
 * object with Version, InputFingerprint and CreativePlan. LastReadable tries replies from newest
 * to oldest. Execution reads the root's scene observations and the one shot whose Index matches,
 * and logs a note when the plan, the shot or its lighting is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace AIVideoStudio.Core.Services;
internal static class DirectorResponseContent
{
    internal static JsonObject Read(string answer)
    {
        try
        {
            // Fast path: the whole reply must parse as an object whose CreativePlan is itself an
            // object; any other result falls through to the scan.
            if (JsonNode.Parse(answer) is
                JsonObject response && response["CreativePlan"] is JsonObject) return response;
        }
        catch (JsonException) { }
        // The scan works on UTF-8 bytes because Utf8JsonReader and its BytesConsumed count bytes,
        // not chars.
        var raw = Encoding.UTF8.GetBytes(answer);
        // Parse a real JSON token at each brace, including strings and escapes;
        // a naive counter can accept expression prose containing an unquoted brace.
        for (var start=0;start<raw.Length;start++)
        {
            if (raw[start] != (byte)'{') continue;
            try
            {
                var reader=new Utf8JsonReader(raw.AsSpan(start));
                using var parsed=JsonDocument.ParseValue(ref reader);
                var document=parsed.RootElement;
                if (document.ValueKind==JsonValueKind.Object && document.TryGetProperty("Version",out _) &&
                    document.TryGetProperty("InputFingerprint",out _) && document.TryGetProperty("CreativePlan",out _))
                    return JsonNode.Parse(document.GetRawText())!.AsObject();
                // A complete object lacking the required properties is skipped as a whole, so
                // braces nested inside it are not tried again; the loop's increment supplies the
                // final byte.
                start+=(int)reader.BytesConsumed-1;
            }
            catch (JsonException) { }
        }
        throw new JsonException("No complete director response object was found; the original reply is retained as evidence.");
    }
    internal static JsonObject? LastReadable(IEnumerable<string> answers)
    {
        // The newest reply wins; null comes back only when no reply yields an object.
        foreach(var answer in answers.Reverse())
            try{return Read(answer);}catch(JsonException){}
        return null;
    }
    internal static string Execution(JsonObject root,int index,int person,Func<string,string,string>? bind=null,
        int? scene=null,bool includeAccessoryPlan=false)
    {
        var text=new StringBuilder();
        var emitted=new HashSet<string>(StringComparer.Ordinal);
        void add(string label,JsonNode? value,bool observation=false)
        {
            var s=Text(value);
            // bind may rewrite a value or drop it; a null result becomes empty and is then
            // skipped.
            if(bind!=null) s=bind(label,s)??"";
            // Text equal after trimming to any earlier line is dropped, even under a different
            // label.
            if(string.IsNullOrWhiteSpace(s) || !emitted.Add(s.Trim())) return;
            text.AppendLine(observation ? label+": "+s.Trim() : $"[{label}] "+s.Trim());
        }
        string Text(JsonNode? value)=>JsonText(value);
        var source=scene??person;
        var plan=Object(root?["CreativePlan"]);
        if(scene.HasValue && root?["PhotographyScenes"]?["scenes"] is JsonArray sceneList)
        {
            // With scene 0, only a scene whose source_ref is "@source1" matches; zero or several
            // matches emit nothing.
            var matching=sceneList.OfType<JsonObject>().Where(s=>s["source_ref"]?.ToString()==$"@source{source+1}").ToArray();
            if(matching.Length==1) foreach(var key in new[]{"background","lighting","texture"}) add(key,matching[0][key],true);
        }
        if(plan==null)
            ImageValidationLog.Current?.Record("director_extraction",$"Shot {index}: no readable director plan; use source-bound editing instructions only, without another analysis.");
        if(plan?["Shots"] is JsonArray shots)
        {
            // Index may be a number or a numeric string, so both 3 and "3" match index 3.
            var shotRows=shots.OfType<JsonObject>().Where(s=>s["Index"] is JsonValue v &&
                (v.TryGetValue<int>(out var n) || v.TryGetValue<string>(out var t) && int.TryParse(t,out n)) && n==index).ToArray();
            if(shotRows.Length==1)
            {
                var shot=shotRows[0];
                if(string.IsNullOrWhiteSpace(JsonText(shot["Lighting"])))
                    ImageValidationLog.Current?.Record("director_lighting",$"Shot {index}: no separate lighting description; retain the photographic reference lighting and continuity contract without another analysis.");
                foreach(var key in new[]{"Pose","Gaze","Expression","Framing","Camera","Composition","Lighting","SetDescription"})
                    add("This shot "+key,shot[key]);
                if(includeAccessoryPlan) add("This shot AccessoryPlan",shot["AccessoryPlan"]);
                // Each array element is added separately, so non-string elements are skipped
                // through JsonText.
                foreach(var key in new[]{"ContactSupports","NewProps"}) if(shot[key] is JsonArray a) foreach(var v in a) add("This shot "+key,v);
            }
            else ImageValidationLog.Current?.Record("director_extraction",$"Shot {index}: missing or ambiguous authored shot; other shots were not substituted.");
        }
        return text.ToString();
    }
    internal static string JsonText(JsonNode? value)
    {
        // Numbers, booleans, objects, arrays and null all yield an empty string.
        return value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var text) ? text : "";
    }
    internal static JsonObject? Object(JsonNode? node)
    {
        return node as JsonObject;
    }
}
