/*
 * Restores an already-accepted fast batch from disk, builds the numbered list of media bindings
 * sent with a request, and turns capture-constraint entries into flags, prompt instructions or a
 * reference frame. The rest of the code inspects an authored scene JSON tree. Most checks return
 * one readable failure message per broken rule, with 1-based shot numbers. Two methods change the
 * tree in place: one strips CJK text out of string values, and one fills in missing ActionKeys.
 * The scene methods share Optional for reading trimmed, non-blank string values, and they share
 * the class's text regexes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static partial class StyleOutfitFastPreparation
{
    /// <summary>Restore an already-accepted fast batch without rerunning any approver/packager.</summary>
    private static StyleOutfitPreparedSession? LoadAccepted(StyleOutfitInputs inputs, string accountScope, string rawPath, Action<string>? log)
    {
        // The full path makes a relative rawPath resolve to a real folder. The null-forgiving
        // operator relies on rawPath not being a filesystem root.
        var folder = Path.GetDirectoryName(Path.GetFullPath(rawPath))!;
        // Both the completed.json marker and the raw file must exist. Without them there is
        // nothing to restore, and the folder is left where it is rather than archived.
        if (!File.Exists(Path.Combine(folder, "completed.json")) || !File.Exists(rawPath)) return null;
        var version = Path.Combine(folder, "fast-plan.txt");
        try
        {
            // Only batches stamped with the current fast-plan version are reusable here;
            // anything else is archived.
            if (!File.Exists(version) || File.ReadAllText(version).Trim() != FastPlanVersion.ToString())
            {
                // Moving the folder aside means the next preparation starts from an empty folder
                // instead of reading a batch stamped with another plan version.
                ArchiveStale(folder);
                return null;
            }
            // Any exception from here to the end of the try, including a missing image below,
            // reaches the catch, which logs it and archives the folder.
            var session = StyleOutfitSessionPreparation.RestoreAccepted(rawPath, accountScope);
            var transportPath = Path.Combine(folder, "transport.json");
            if (File.Exists(transportPath))
            {
                // transport.json is optional. When it is absent, the session is returned exactly
                // as RestoreAccepted built it.
                var transport = JsonSerializer.Deserialize<StyleOutfitMediaBinding[]>(File.ReadAllText(transportPath), StyleOutfitAuthoring.JsonOptions);
                if (transport != null)
                {
                    // Re-verify every resident image before treating the accepted batch as reusable.
                    foreach (var binding in transport)
                    {
                        // A missing or unreadable image throws and is archived by the catch. A
                        // hash mismatch on the next line returns null but leaves the folder in
                        // place.
                        using var stream = File.OpenRead(binding.Path);
                        // Convert.ToHexString yields uppercase hex, so the comparison ignores case
                        // and accepts a stored hash in either case.
                        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(binding.Sha256, StringComparison.OrdinalIgnoreCase)) return null;
                    }
                    // The with-expressions build new records, so the restored request carries the
                    // verified bindings as its TransportMedia without changing the restored
                    // instance.
                    session = session with { Request = session.Request with { TransportMedia = transport } };
                }
            }
            return session;
        }
        catch (Exception exception)
        {
            // The log callback may be null. The message carries the exception type name and its
            // message.
            log?.Invoke("快速搭配缓存不可用：" + exception.GetType().Name + "：" + exception.Message);
            ArchiveStale(folder);
            return null;
        }
    }

    /// <summary>
    /// Renames the folder to a sibling named with ".stale-" plus a UTC timestamp to the
    /// millisecond. IO and access errors are swallowed, so a failed archive leaves the folder in
    /// place and never stops the caller. Any other exception type still propagates.
    /// </summary>
    private static void ArchiveStale(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return;
            var destination = folder + ".stale-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            Directory.Move(folder, destination);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns bindings numbered from 1 in this order: other media, then the companion sheet if
    /// there is one, then style references, then backgrounds. Returns null only when the sheet
    /// cannot be rendered. sheetIndex stays null unless a sheet is added.
    /// </summary>
    private static StyleOutfitMediaBinding[]? PrepareTransport(StyleOutfitInputs inputs, StyleOutfitAuthorRequest request, StyleOutfitFastSelection selection, string folder, Action<string>? log, out int? sheetIndex)
    {
        sheetIndex = null;
        // Image ids of products that are not required are collected here. The next filter drops
        // their media, so optional product images never travel individually.
        var candidateIds = inputs.Products.Where(p => !p.Required).SelectMany(p => p.Images.Select(i => i.Id)).ToHashSet(StringComparer.Ordinal);
        // Unless several shots carry their own style source, references after the first
        // stay out of the candidate media.
        var secondaryReferences = inputs.ShotStyleSourceIds is { Count: > 1 }
            ? new HashSet<string>(StringComparer.Ordinal)
            : inputs.References.Skip(1).Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        // A media item is dropped when its source is an optional product image or a secondary
        // reference.
        var candidateMedia = request.Media.Where(m => !candidateIds.Contains(m.SourceId) && !secondaryReferences.Contains(m.SourceId)).ToArray();
        // Number overwrites whatever Index each binding carried, renumbering 1, 2, 3… in final
        // order.
        static StyleOutfitMediaBinding[] Number(IEnumerable<StyleOutfitMediaBinding> bindings) => bindings.Select((m, i) => m with { Index = i + 1 }).ToArray();
        var styleIds = inputs.References.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        // A background is any auxiliary authority whose role contains "background" or whose id
        // starts with it, ignoring case. A null Auxiliary list simply yields no backgrounds.
        var backgroundIds = (inputs.Auxiliary ?? Array.Empty<StyleOutfitAuthority>())
            .Where(a => a.Role.Contains("background", StringComparison.OrdinalIgnoreCase) || a.Id.StartsWith("background", StringComparison.OrdinalIgnoreCase))
            .Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
        var reference = candidateMedia.Where(m => styleIds.Contains(m.SourceId)).ToArray();
        var background = candidateMedia.Where(m => backgroundIds.Contains(m.SourceId)).ToArray();
        var other = candidateMedia.Where(m => !styleIds.Contains(m.SourceId) && !backgroundIds.Contains(m.SourceId)).ToArray();
        // With no companions, no sheet file is rendered and sheetIndex stays null.
        if (selection.Companions.Count == 0)
            return Number(other.Concat(reference).Concat(background));
        var sheetPath = Path.Combine(folder, "companions.jpg");
        // Companions are sorted by ProductId so the panel order does not depend on selection
        // order. Only each companion's first image is used, so every companion needs at least one
        // image.
        var renderedSheet = StyleCompanionSheet.Render(selection.Companions.OrderBy(product => product.ProductId, StringComparer.Ordinal).Select(p => p.Images[0].Path).ToArray(), sheetPath, log);
        // A failed render aborts the whole transport list rather than sending media without the
        // sheet.
        if (renderedSheet == null) return null;
        var sheetHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(renderedSheet)));
        // The sheet sits directly after the other media. For example, three other items give the
        // sheet index 4, and the first reference becomes 5. This matches the numbers Number
        // assigns on the return line.
        sheetIndex = other.Length + 1;
        // The hash is taken from the rendered file's bytes, the same form of check LoadAccepted
        // repeats on each resident image.
        var companion = new[] { new StyleOutfitMediaBinding(sheetIndex.Value, "companion-sheet", "saved companion product sheet; each panel is one real selected companion product", renderedSheet, sheetHash) };
        return Number(other.Concat(companion).Concat(reference).Concat(background));
    }

    /// <summary>
    /// True only when the key exists and its trimmed value parses as a boolean true, ignoring case.
    /// A null dictionary, a missing key, a null value, "yes" or "1" all give false.
    /// </summary>
    private static bool ConstraintFlag(StyleOutfitInputs inputs, string key)
    {
        return inputs.CaptureConstraints is { } constraints
            && constraints.TryGetValue(key, out var text)
            && bool.TryParse((text ?? "").Trim(), out var value)
            && value;
    }

    private static bool Flag(StyleOutfitInputs inputs, string key) => ConstraintFlag(inputs, key);

    /// <summary>Rebuild the accepted reference's pixel composition from the operator's
    /// constraint text. Null when no headroom, subject height or center was measured.</summary>
    private static ReferenceComposition.ReferenceFrame? FrameFromConstraints(StyleOutfitInputs inputs)
    {
        // Invariant culture makes "12.5" parse the same on every machine locale. The empty string
        // ConstraintText returns for a missing key becomes null.
        double? Number(string text) => double.TryParse(text,
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
        var headroom = Number(ConstraintText(inputs, "MeasuredHeadroomPercent"));
        var height = Number(ConstraintText(inputs, "MeasuredSubjectHeightPercent"));
        var floorMargin = Number(ConstraintText(inputs, "MeasuredFloorMarginPercent"));
        var center = Number(ConstraintText(inputs, "MeasuredCenterPercent"));
        var headCount = Number(ConstraintText(inputs, "MeasuredHeadCount"));
        // Floor margin and head count alone do not make a frame. The center defaults to 50, the
        // middle of the frame, and a missing height is read as 0.
        if (headroom is null && height is null && center is null) return null;
        // A frame built from center "40" alone comes out as headroom 0, height 0, floor margin 0,
        // center 40. Crop flags are always false because the constraints carry no crop
        // measurement, and HeadCount stays null when it was not measured.
        return new ReferenceComposition.ReferenceFrame(
            headroom ?? 0,
            height ?? 0,
            floorMargin ?? 0,
            center ?? 50,
            CroppedAtTop: false,
            CroppedAtBottom: false,
            HeadCount: headCount);
    }

    /// <summary>
    /// A parsable ShotScriptMix wins outright and ShotScript is ignored. Otherwise ShotScript must
    /// be an integer that PhotoShotScripts accepts; anything else yields an empty instruction.
    /// </summary>
    private static string ShotScriptInstruction(StyleOutfitInputs inputs)
    {
        if (PhotoAngleMix.TryParse(ConstraintText(inputs, "ShotScriptMix"), out var mix))
            return PhotoAngleMix.Instruction(mix, inputs.ShotCount);
        var text = ConstraintText(inputs, "ShotScript");
        if (text.Length == 0 || !int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value) || !PhotoShotScripts.IsValid(value)) return "";
        return PhotoShotScripts.Instruction((PhotoShotScript)value, inputs.ShotCount);
    }

    /// <summary>
    /// Never returns null. A missing dictionary, a missing key or a null value gives "", which is
    /// why callers test Length == 0.
    /// </summary>
    private static string ConstraintText(StyleOutfitInputs inputs, string key)
    {
        return inputs.CaptureConstraints is { } constraints && constraints.TryGetValue(key, out var text)
            ? (text ?? "").Trim()
            : "";
    }

    /// <summary>
    /// Returns "" when standing batches are allowed or no RequiredSupport is set. Otherwise the
    /// text starts and ends with a newline so it can be spliced into a prompt. Position defaults to
    /// "one shot", the family sentence appears only when a hint exists, and a support beginning
    /// with "walking" adds the step requirement.
    /// </summary>
    private static string BatchActionAssignmentInstruction(StyleOutfitInputs inputs)
    {
        if (Flag(inputs, "AllowStandingBatch")) return "";
        var support = ConstraintText(inputs, "RequiredSupport");
        if (support.Length == 0) return "";
        var position = ConstraintText(inputs, "BatchShotPosition");
        var family = ConstraintText(inputs, "ActionFamilyHint");
        return $"\nBATCH ACTION ASSIGNMENT — this shot is {(position .Length == 0 ? "one shot" : position)} of the batch. Required gross body support: {support}." + (family.Length == 0 ? "" : $" Action family hint: {family}.") + " Design a new action inside this support and family; do not copy the reference photo's exact pose." + (support.StartsWith("walking", StringComparison.OrdinalIgnoreCase) ? " Walking must show a real step or weight transfer with a leg moving, not a standing pose with a lifted heel." : "") + "\n";
    }

    /// <summary>
    /// The trimmed CaptureLook must equal phone_selfie, ignoring case.
    /// </summary>
    private static bool IsPhoneSelfie(StyleOutfitInputs inputs) =>
        string.Equals(ConstraintText(inputs, "CaptureLook"), "phone_selfie", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each shot is checked against three rules independently, so one shot can add up to three
    /// messages. A missing field counts as empty text.
    /// </summary>
    private static string[] SelfieShotFailures(IReadOnlyList<JsonObject> shots)
    {
        var failures = new List<string>();
        for (var index = 0; index < shots.Count; index++)
        {
            var body = Optional(shots[index]["Body"]) ?? "";
            var hands = Optional(shots[index]["Hands"]) ?? "";
            var gaze = Optional(shots[index]["Gaze"]) ?? "";
            var action = Optional(shots[index]["Action"]) ?? "";
            var joined = (body + " " + hands + " " + gaze + " " + action).ToLowerInvariant();
            // This pattern has no IgnoreCase option, so it depends on the joined text having been
            // lowercased above.
            if (Regex.IsMatch(joined, @"\b(?:back (?:is )?(?:to|toward|towards) the (?:camera|lens)|back view|from behind|face (?:is )?(?:not|never) visible|back to camera)\b"))
                failures.Add($"Shot {index + 1} is a phone selfie, so the face and the phone must stay visible; replace the back-to-camera action.");
            // Only Hands and Action are searched. For example, Hands "right hand holds a
            // smartphone" passes, while Hands "hands in pockets" with Action "walks" fails.
            if (!Regex.IsMatch(hands + " " + action, @"\b(?:phone|smartphone)\b", RegexOptions.IgnoreCase))
                failures.Add($"Shot {index + 1} is a phone selfie and must hold the phone visibly in one hand.");
            // Hands "both hands hold the phone" passes this rule, while "both hands adjust the
            // collar" fails it.
            if (Regex.IsMatch(hands, @"\bboth hands\b", RegexOptions.IgnoreCase)
                && !Regex.IsMatch(hands, @"\b(?:phone|smartphone)\b", RegexOptions.IgnoreCase))
                failures.Add($"Shot {index + 1} uses both hands for something other than the phone; a selfie needs one hand free for the phone.");
        }
        return failures.ToArray();
    }

    /// <summary>
    /// When PoseCamera is absent or not an object, nothing is reported. When it is present, each of
    /// the five keys must hold a non-blank string; a number or nested object counts as missing.
    /// </summary>
    private static IEnumerable<string> ScenePoseCameraFailures(JsonObject scene)
    {
        if (scene["PoseCamera"] is not JsonObject pose) yield break;
        foreach (var key in new[] { "Height", "Tilt", "Head", "Eyes", "Shoulders" })
            if (Optional(pose[key]) == null) yield return "PoseCamera." + key + " missing";
    }
/// <summary>
/// Returns the trimmed text only for a JSON string value with non-whitespace content. Null nodes,
/// whitespace-only strings and non-string values all return null.
/// </summary>
private static string? Optional(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;
    /// <summary>
    /// Walks every string value depth-first and reports at most one problem per value: the first
    /// rule in the chain that matches. Paths read like scene.Shots[2].Gaze. Keys are never checked.
    /// </summary>
    private static string[] SceneLanguageFailures(JsonObject scene)
    {
        List<string> failures = new();
        void Scan(JsonNode? node, string path)
        {
            if (node is JsonValue value && value.TryGetValue<string>(out var text))
            {
                if (CjkRun.IsMatch(text)) failures.Add(path + " contains runs of Chinese characters");
                else if (FullWidthPunctuation.IsMatch(text)) failures.Add(path + " contains full-width Chinese punctuation");
                else if (WideSpace.IsMatch(text)) failures.Add(path + " contains a full-width ideographic space");
                else if (SpaceBeforePunctuation.IsMatch(text)) failures.Add(path + " has a space before punctuation");
                else if (ArticleBeforeVowel.IsMatch(text)) failures.Add(path + " uses \"a\" before a vowel sound (press on an \"an\")");
                // A string leaf has no children, so the walk stops here.
                return;
            }
            if (node is JsonObject obj) foreach (var pair in obj) Scan(pair.Value, path + "." + pair.Key);
            else if (node is JsonArray arr) for (var index = 0; index < arr.Count; index++) Scan(arr[index], path + "[" + index + "]");
        }
        Scan(scene, "scene");
        return failures.ToArray();
    }

    // === Scene text scrubbing (local) ===============================================
    // The validator bounces any Chinese characters; instead of failing the batch, the
    // CJK runs are stripped locally.  Only value text is touched — keys and schema stay
    // exactly what the validator checks.

    /// <summary>English prose trimmed of Chinese punctuation and CJK runs.</summary>
    private static string ScrubEnglish(string text)
    {
        // CJK runs become a space rather than nothing, so English words on either side do not
        // fuse.
        var value = CjkRun.Replace(text, " ");
        // Common full-width marks map to their ASCII equivalents. Any other full-width character
        // the pattern matches becomes a space.
        value = FullWidthPunctuation.Replace(value, match => match.Value switch
        {
            "、" or "，" or "；" => ",",
            "。" => ".",
            "：" => ":",
            "！" => "!",
            "？" => "?",
            "（" => "(",
            "）" => ")",
            "“" or "”" => "\"",
            _ => " ",
        });
        value = WideSpace.Replace(value, " ").Trim();
        // Each match is replaced by its first captured group.
        value = SpaceBeforePunctuation.Replace(value, "$1");
        value = ArticleBeforeVowel.Replace(value, "an $1");
        // A value that was only Chinese text and a full-width comma ends up as "" here, because
        // the comma and spaces are trimmed. That empty result is what triggers the fallbacks in
        // ScrubSceneLanguage.
        return value.Trim(' ', '\t', ',', ';', ':');
    }

    /// <summary>Neutral default when the whole field was CJK and scrubbed away.</summary>
    private static string GazeFallback(string camera) => SceneFaceAway.IsMatch(camera) && (!camera.Contains("over the shoulder", StringComparison.OrdinalIgnoreCase) || camera.Contains("away from the lens", StringComparison.OrdinalIgnoreCase))
        ? "Gaze follows the turned face away from the lens with a calm, composed expression."
        : "Direct gaze into the lens with a calm, composed expression.";

    /// <summary>Mutates <paramref name="scene"/> in place; returns which fields changed.</summary>
    private static string[] ScrubSceneLanguage(JsonObject scene, bool allowGazeFallback)
    {
        // Gaze and PoseCamera.Eyes are scrubbed first so they can receive fallback text. Walk then
        // cleans every other string. kept holds the paths of targeted fields that would have been
        // emptied with no fallback, so their original text survives the walk.
        List<string> scrubbed = new();
        HashSet<string> kept = new(StringComparer.Ordinal);
        if (scene["Shots"] is JsonArray shots)
            for (var index = 0; index < shots.Count; index++)
                if (shots[index] is JsonObject shot)
                    ScrubSceneField(shot, "Gaze", "scene.Shots[" + index + "].Gaze", allowGazeFallback ? GazeFallback(Optional(shot["Camera"]) ?? "") : null, scrubbed);
        if (scene["PoseCamera"] is JsonObject pose)
            ScrubSceneField(pose, "Eyes", "scene.PoseCamera.Eyes", allowGazeFallback ? "Gaze and expression follow the authored head direction inside the style mood." : null, scrubbed);
        // Values already cleaned above no longer match CjkRun, so Walk skips them and they are not
        // logged twice.
        Walk(scene, "scene");
        return scrubbed.ToArray();

        void ScrubSceneField(JsonObject holder, string key, string path, string? fallback, List<string> log)
        {
            // Non-string values and strings without a CJK run are left untouched.
            if (holder[key] is not JsonValue value || !value.TryGetValue<string>(out var text) || !CjkRun.IsMatch(text)) return;
            var cleaned = ScrubEnglish(text);
            // Scrubbing to nothing with no fallback keeps the original value. The path is recorded
            // so Walk also leaves it.
            if (cleaned.Length == 0 && fallback is null) { kept.Add(path); return; }
            holder[key] = cleaned.Length == 0 ? fallback : cleaned;
            log.Add(path);
        }

        // Every other string value is scrubbed by walking the whole tree.
        void Walk(JsonNode? node, string path)
        {
            if (node is JsonValue value && value.TryGetValue<string>(out var text))
            {
                if (!CjkRun.IsMatch(text)) return;
                var cleaned = ScrubEnglish(text);
                // Unlike the targeted fields, other values may end up as empty strings here.
                if (cleaned == text || kept.Contains(path)) return;
                // ReplaceWith alters the parent object while it is being walked, which is why
                // objects are walked over a ToArray snapshot.
                node.ReplaceWith(cleaned);
                scrubbed.Add(path);
            }
            else if (node is JsonObject obj) foreach (var pair in obj.ToArray()) Walk(pair.Value, path + "." + pair.Key);
            else if (node is JsonArray arr) for (var index = 0; index < arr.Count; index++) Walk(arr[index], path + "[" + index + "]");
        }
    }

    /// <summary>Standalone Chinese words in the scene, with a position snippet each.</summary>
    private static string[] SceneChineseWords(JsonObject scene)
    {
        // Collects each CJK run with up to 40 characters of context on each side. For a run at
        // index 10 of length 2 in a 100-character value, the snippet is text[0..52]. Double quotes
        // become single quotes so the snippet stays inside its own quotes.
        List<string> words = new();
        void Walk(JsonNode? node, string path)
        {
            if (node is JsonValue value && value.TryGetValue<string>(out var text))
            {
                foreach (Match match in Regex.Matches(text, @"[\p{IsCJKUnifiedIdeographsExtensionA}\p{IsCJKUnifiedIdeographs}]+"))
                {
                    var start = Math.Max(0, match.Index - 40);
                    var end = Math.Min(text.Length, match.Index + match.Length + 40);
                    words.Add(path + ": \"…" + text[start..end].Replace("\"", "'") + "…\"");
                }
                return;
            }
            if (node is JsonObject obj) foreach (var pair in obj) Walk(pair.Value, path + "." + pair.Key);
            else if (node is JsonArray arr) for (var index = 0; index < arr.Count; index++) Walk(arr[index], path + "[" + index + "]");
        }
        Walk(scene, "scene");
        return words.ToArray();
    }

    private static string[] SceneGeometryFailures(JsonObject scene)
    {
        // A missing or non-array Geometry counts as zero rows and gets the count message.
        var rows = scene["Geometry"] as JsonArray is { } geometry ? geometry.ToArray() : Array.Empty<JsonNode?>();
        // The count is checked first, so only one of the two messages is ever returned.
        if (rows.Length != 6)
            return new[] { $"Geometry has {rows.Length} entries; return exactly six: silhouette, layering, palette, materials, wearing method, product focus" };
        // Non-string entries and whitespace-only strings both count as empty.
        if (rows.Any(row => Optional(row) == null))
            return new[] { "Geometry contains an empty entry; every entry must be one short English phrase" };
        return Array.Empty<string>();
    }

    /// <summary>Fill a missing ActionKey from the shot's own Action text; a key that
    /// collides with one already used gets a numeric suffix.</summary>
    private static void DeriveMissingActionKeys(JsonObject scene, Action<string>? log)
    {
        // ActionKeys are compared in normalized form ignoring case, so "Walk-Left" and "walk_left"
        // collide.
        if (scene["Shots"] is not JsonArray shots) return;
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var derived = new List<string>();
        for (var index = 0; index < shots.Count; index++)
        {
            if (shots[index] is not JsonObject shot) continue;
            var existing = Optional(shot["ActionKey"]);
            // An existing key is reserved when its shot is reached in array order.
            if (!string.IsNullOrWhiteSpace(existing)) { used.Add(NormalizeActionKey(existing)); continue; }
            var action = Optional(shot["Action"]);
            // A shot with neither an ActionKey nor an Action is left without a key.
            if (string.IsNullOrWhiteSpace(action)) continue;
            var candidate = ActionKeySlug(action);
            var unique = candidate;
            // Two shots with Action "Walks forward." become walks_forward and then
            // walks_forward_2.
            for (var suffix = 2; !used.Add(NormalizeActionKey(unique)); suffix++) unique = candidate + "_" + suffix;
            shot["ActionKey"] = unique;
            derived.Add($"shot {index + 1}->{unique}");
        }
        // The log line lists at most the first five derivations but gives the full count.
        if (derived.Count > 0) log?.Invoke($"快速搭配：{derived.Count} 个镜头缺少 ActionKey，已按 Action 本地派生（{string.Join("，", derived.Take(5))}）。");
    }

    /// <summary>Lowercased key with hyphens and spaces written as underscores.</summary>
    private static string NormalizeActionKey(string key) => key.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');

    /// <summary>
    /// Keeps lowercase letters and digits, and writes each run of other characters between them as
    /// one underscore. For example, "Turns left, looks back!" becomes turns_left_looks_back. The
    /// slug is capped at 48 characters, and an all-punctuation action yields "action". CJK
    /// characters count as letters and are kept.
    /// </summary>
    private static string ActionKeySlug(string action)
    {
        var builder = new System.Text.StringBuilder();
        var separated = false;
        foreach (var character in action.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(character)) { if (separated && builder.Length > 0) builder.Append('_'); builder.Append(character); separated = false; }
            else separated = true;
        }
        var slug = builder.ToString().Trim('_');
        if (slug.Length > 48) slug = slug[..48].TrimEnd('_');
        return slug.Length == 0 ? "action" : slug;
    }

    // Reject a shot whose text turns the reference's facing direction around:
    // a front-facing reference into a back view, or a back-facing one into a front view.
    private static string[] SceneOrientationFailures(JsonObject scene, StyleOutfitInputs inputs)
    {
        // An empty or missing Shots array, no references, or a headless input all skip the check.
        if (scene["Shots"] is not JsonArray shots || shots.Count == 0) return Array.Empty<string>();
        var references = inputs.References;
        if (references.Count == 0) return Array.Empty<string>();
        // A headless crop has no face to turn away from, so orientation is not checked.
        if (inputs.Headless) return Array.Empty<string>();
        List<string> failures = new();
        string[] fromBehind = { "back to the camera", "behind the subject", "180 degrees", "from behind", "back-facing", "rear view", "back view", "turns away from the camera" };
        string[] frontFacing = { "frontal eye-level", "facing the camera", "face visible", "face toward the camera", "toward the lens", "front view" };
        for (var index = 0; index < shots.Count; index++)
        {
            if (shots[index] is not JsonObject shot) continue;
            // Each shot can turn a different reference, so orient against the photo
            // it actually sees — never always against reference one.
            string? sourcePath = null;
            // The shot's own style source is looked up by index. If the id list is shorter or the
            // id matches no reference, the first reference is used.
            if (inputs.ShotStyleSourceIds is { Count: > 0 } sourceIds && index < sourceIds.Count)
                sourcePath = references.FirstOrDefault(reference => string.Equals(reference.Id, sourceIds[index], StringComparison.Ordinal))?.Path;
            sourcePath ??= references[0].Path;
            // Here true means the reference is treated as front-facing. It is set by one of these
            // path words or, failing that, by the face locator finding at least one face.
            var facemask = sourcePath.Contains("facemask", StringComparison.OrdinalIgnoreCase)
                || sourcePath.Contains("headmask", StringComparison.OrdinalIgnoreCase)
                || sourcePath.Contains("faceblur", StringComparison.OrdinalIgnoreCase);
            // When no locator is available or the file is missing, only the path words decide.
            if (!facemask && File.Exists(sourcePath) && HeadCrop.Faces is { } locator)
            {
                // A locator exception leaves the flag false, so that photo is treated as
                // back-facing.
                try { facemask = locator.Locate(sourcePath).Count > 0; } catch { /* unreadable photo: cannot prove a face */ }
            }
            // Performance is searched as serialized JSON, so phrases inside its nested values also
            // count.
            var performance = shot["Performance"]?.ToJsonString() ?? "";
            var text = string.Join(' ', new[] { Field(shot, "Body"), Field(shot, "Hands"), Field(shot, "Gaze"), Field(shot, "Camera"), Field(shot, "View"), Field(shot, "Action"), performance });
            // Exactly one of the two phrase lists applies to each shot, chosen by the reference's
            // facing. Matching is by case-insensitive substring, so "face visible" also hits
            // inside longer phrases.
            if (facemask && fromBehind.Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase)))
                failures.Add($"shot {index + 1} turns a front-facing reference into a back view; keep the subject facing the camera and do not put the camera behind them");
            if (!facemask && frontFacing.Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase)))
                failures.Add($"shot {index + 1} turns a back-facing reference into a front view; keep the subject's back to the camera and do not turn the face to the lens");
        }
        // ToString on a non-string node gives its JSON text, so such values are searched as well.
        string Field(JsonObject shot, string name) => (shot[name]?.ToString() ?? "").Trim();
        return failures.ToArray();
    }


    /// <summary>True when the text names a straight-down, top-down or overhead view.</summary>
    internal static bool OverheadView(string text)
    {
        // Blank text is rejected before the regex runs.
        if (string.IsNullOrWhiteSpace(text)) return false;
        return SceneOverheadView.IsMatch(text);
    }

    /// <summary>
    /// Runs only when Lens.Viewpoint is a string naming an overhead view. Otherwise no shot is
    /// checked.
    /// </summary>
    private static string[] SceneOverheadFailures(JsonObject scene, IReadOnlyList<PhotoFraming> frames)
    {
        if (scene["Shots"] is not JsonArray shots || shots.Count == 0) return Array.Empty<string>();
        if (!OverheadView((scene["Lens"] as JsonObject)?["Viewpoint"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null))
        {
            return Array.Empty<string>();
        }
        List<string> failures = new();
        // Shots beyond the end of the planned framing list count as unplanned and are checked.
        for (var index = 0; index < shots.Count; index++)
        {
            // Only shots planned as full-body framing, or without a planned framing, are checked.
            if (index < frames.Count && frames[index] != PhotoFraming.FullBody) continue;
            if (shots[index] is not JsonObject shot) continue;
            // Layout is included as serialized JSON so nested layout text is searched too.
            var text = string.Join(' ', new[] { shot["Camera"]?.ToString() ?? "", shot["Body"]?.ToString() ?? "", shot["Action"]?.ToString() ?? "", shot["Layout"]?.ToJsonString() ?? "" });
            // A shadow described as falling outside, away or toward an edge is not a claim.
            text = SceneOverheadShadowOutside.Replace(text, " ");
            // A shot adds at most one message, however many claims its text makes.
            if (SceneOverheadBodyClaim.IsMatch(text))
            {
                failures.Add($"shot {index + 1} is a top-down or overhead reference: Camera, Body, Action and Layout must not claim a full body, feet or a shadow beneath the feet; write the close top-down crop the reference shows (head, shoulders, torso, arms)");
            }
        }
        return failures.ToArray();
    }
}
