/*
 * Validates and freezes a model-written joint analysis of customer images and a reference video
 * for video generation. Instructions assembles the analysis guidance text. ParseExecution checks
 * the returned JSON against the supplied image count, video count and duration, and returns the
 * prompt and per-image kinds. ValidateWardrobe, ValidateProductStructure and ValidateMeasurements
 * each run one group of those checks, and any failure is raised through Require. SourceHashes
 * fingerprints the inputs at analysis time so that Compose can later confirm the files and prompt
 * are unchanged before returning the frozen prompt.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static partial class JointVideoAnalysis
{
    public const int MaxAttempts = 3;

    /// <summary>
    /// Rebuilt on every read: the embedded resource is opened and read again each time, and fixed
    /// rule text is appended to it, so callers that use the text repeatedly may want to keep the
    /// returned string.
    /// </summary>
    public static string Instructions
    {
        get
        {
            // The null-forgiving operator means a missing resource is not reported here; a null
            // stream makes the StreamReader constructor throw an ArgumentNullException instead.
            using var stream = typeof(JointVideoAnalysis).Assembly.GetManifestResourceStream("AIVideoStudio.Core.JointVideoInstructions.txt")!;
            using var reader = new StreamReader(stream);
            // The result joins four parts in a fixed order: the resource text, the outfit, product
            // and segment rules, VideoOutputPolicy.Instructions, and last the replication-fidelity
            // rules. The last block states that it overrides conflicting rules above it, so moving
            // it earlier changes which rule wins.
            return reader.ReadToEnd()
                + "\nOUTFIT_REPLACEMENT_SCOPE=VISIBLE_SOURCE_LOOK. Customer_outfit source media with an identifiable real person supply that customer's person AND complete visible outfit. Apply this authority separately to each person/look and its assigned shots according to the selected presentation; never merge different looks or force every look into every shot. Inspect the whole source look, including upper garments, inner layers, lower-body clothing, footwear and worn/carried accessories. A collage with a real model and product cutouts is still a person-and-outfit source. Do not reduce it to the reference video's featured product or to the garment that has additional flat-lay views. Use every supplied part of the visible customer look in the assigned presentation; use the selected identity policy for the person. Do not lock the reference person's body appearance when it conflicts with the supported source-person appearance; actions, contacts, scene and any new choreography follow the selected operation and preparation stage. In original/self-directed generation create from the supplied look without borrowing nonexistent reference clothing or people.\r\nINVENTORY_AUTHORITY: identify each actual customer-look item from source evidence, including supported inner layers and accessories. One image may supply multiple targets using the same image_index. Extra front/back/flat-lay/detail images refine their matching item's design; they must not narrow or erase the rest of an established person-and-outfit source. A separate selected identity portrait supplies no clothing. Distinguish worn/carried look accessories from a source phone, background furniture or incidental props; do not copy the source pose or scene. Preserve reference action props unless actual source evidence and the selected operation assign a replacement.\r\nCATEGORY_MATCHING: match by the object's clothing function, not identical subtype. Customer trousers can replace reference shorts as lower-body clothing; different lengths, colors or styles are not a reason to ignore an evidenced outfit item. An upper garment alone never authorizes replacing lower clothing, but an outfit source with visible trousers independently supplies a lower-clothing target. Adapt target garments to original movements and occlusions; do not invent hidden designs or force unseen shoes into a cropped shot.\r\nPRODUCT_ONLY_SCOPE: only when all customer_outfit sources contain no identifiable real person (flat-lay or product-only inputs), replace just the supplied product categories and retain unrelated reference clothing/accessories. A separately selected portrait may still supply identity, but its clothes do not turn product-only inputs into a complete outfit. Mixed inputs containing a real outfit person remain complete-look replacement, even if other images are flat-lay views.\r\nFINAL_PROMPT_OUTFIT_REVIEW: independently inspect the original source look, reference media, target_inventory, shot coverage and COMPLETE generation_prompt. Verify that each evidenced customer outfit category replaces its corresponding reference category where visible; inventory entries may share image_index. Reject or repair a draft that recognizes customer trousers/inner layers/accessories yet says only replace the top or preserve conflicting reference clothing without explicit user authorization. Unknown or hidden components remain uncertain; do not invent replacements. Source identity and outfit scope are separate checks; passing face replacement does not excuse missing outfit replacement. Correct the complete prompt before approving, not just the analysis fields.\nVIDEO_PRODUCT_INTENT: inspect the complete reference video before assigning replacement targets. Determine what the subject introduces, presents, uses, wears, carries, holds or places, and distinguish those intended objects from unrelated scene props. Customer flat-lay/product-only images supply target objects even without a person or a matching pose. No reference video means create presentation actions from actual customer products and the selected original-video operation; never invent a nonexistent reference object.\r\nHELD_ITEM_REPLACEMENT: when supplied customer objects match an object actually presented, held, worn, carried or placed in the reference, replace that object with the supplied design. Product-only scope is not limited to clothing worn on a body. Match visual object class, function and demonstrated use; do not require identical brand, color, material, style or size. Do not replace an arbitrary hand-held prop merely because it exists. When correspondence is genuinely ambiguous or incompatible, record uncertainty instead of assigning an unrelated object or redesigning the demonstration.\r\nPreserve original interaction where applicable: the same holding hand or shoulder, contact points, action timing, object trajectory and occlusion, camera and scene according to the selected operation. Adapt the actual target's grip/strap/structure and reliably linked dimensions to that interaction without inventing handles, changing hands or silently turning a carried item into a worn item. Source backgrounds, product-board text and layout are not scene or action authority. Keep unrelated reference clothing and props in product-only cases.\r\nINTERACTION_REVIEW: independently compare the original video intent, supplied target images, object correspondence and COMPLETE execution prompt. Check that the matched demonstrated object is actually replaced wherever applicable, using the target design and correct source binding, while original interaction remains coherent. Repair omissions or contradictions in the complete model-authored prompt before approval; do not claim generated-result verification.\nREFERENCE_SEGMENT_BINDING: Inspect the actual reference timeline before allocating customer looks.\r\nNever divide duration by source-photo count. A rapid opening montage, title/preview or closing shot is\r\npart of the video and must receive its own customer identity and complete-product bindings; do not\r\nleave the original performer/wardrobe in those segments. Repeated preview looks may reuse their\r\ncorresponding customer look, not create additional products. Use actual reference cuts and action\r\nphases, and explain the source assignment for every segment. Scene-change candidates are visual\r\nevidence to inspect, not proof of a cut: camera movement/reflections can cause false candidates.\r\nReference evidence frames never add execution @Image indices. Review the actual segment boundaries,\r\nopening montage and ending against the final prompt, not only continuous total duration.\r\nA collage's auxiliary inner-shirt cutout does not replace the complete worn look. If the source person\r\nwears a hoodie over that tee, keep both garment layers whenever that look is assigned and visible;\r\ndo not remove the main garment to showcase the supplementary item or restore the reference outfit.\n"
                + VideoOutputPolicy.Instructions
                + "\nREPLICATION_FIDELITY_VERSION=1. For VIDEO REPLICATION these rules override conflicting source-person, look-display or shot-planning instructions above.\r\nIDENTITY_EVIDENCE: a separately supplied identity portrait, or a source photograph with a clearly identifiable full face, provides the replacement identity. Describe its facial features and complete visible hairstyle faithfully. Garment/detail photos showing a cropped head, partial jaw, back of head, hair or hair clip alone are NOT identity portraits. A body wearing products is not sufficient evidence to replace identity or hairstyle.\r\nSELECTED_IDENTITY_FIDELITY: when a user-selected identity portrait is supplied, it is the sole authority for face, whole head and hairstyle, overriding people visible in the reference video and outfit/product images. Without a selected portrait, use only the valid identity evidence established above; without valid evidence follow NO_VALID_PORTRAIT. Inspect the chosen identity source itself and write its visible distinguishing facial outline, cheekbones, jaw and chin, facial proportions, eyebrows, eye shape and spacing, nose bridge/wings/tip, lip shape and mouth corners, hairline, hair color/length/parting/curl and skin tone into the COMPLETE generation_prompt using its actual submitted @Image index. Do not write makeup, blush, lip colour or eye-makeup intensity into the prompt: makeup is visual-only from the identity image and must not be transcribed, reinterpreted or amplified; the video model reads it directly from the image. Describe only features supported by the image, not a fixed attractive-model template, guessed age/ethnicity or hidden details. Do not blend in other faces, beautify by slimming the face, enlarging eyes or changing nose/lip proportions, or redesign the hairstyle. Expression, gaze, head orientation and body pose are performance states governed by the original video, not identity traits copied from the portrait; adapt the chosen face to those states while preserving its structure through turns and occlusions. Portrait clothing, accessories, background and pose have no authority unless separately assigned or explicitly requested by the user. Apply explicit local-edit requests only to the requested feature; a request to remove a hat does not authorize a different face or hairstyle.\r\nNO_VALID_PORTRAIT: retain the reference video's person, face, entire hairstyle, hair color/length, body identity and natural hair motion. Replace only the evidenced customer products. Do not transfer a garment model's hair, hair clip, head shape or body proportions. Inventory and prompt must exclude incidental source hair accessories in this case. With valid portrait evidence use its identity faithfully, never combine the reference face with garment-photo hair. Unassigned clothing and action props remain as in the video.\r\nREFERENCE_AUTHORITY: the uploaded video alone determines actions, person/head orientation, contacts, camera movement, composition, perspective, lighting, background and actual cut points from first to last. Customer images define assigned products and valid identity only; their wall, floor, location, pose and photographic composition never enter the result.\r\nVISIBLE_DETAIL_ONLY: front/back/side/detail views are structural evidence for one product, not a performance sequence. Apply back patches, collars, cuffs and other details only when naturally visible in the original video. Occluded or unseen details remain occluded or unseen. Never add a turn, pause, reveal, close-up, head movement or cut to show a source detail. Preserve original motion even if it never reveals the supplied back view.\r\nTIMELINE: retain real original cuts. In a continuous take, time ranges are action phases inside the same take, not new shots. Do not label continuous phases Shot 1/2/3 in generation_prompt or direct transitions between photo poses. Describe only actions supported by the actual reference; do not invent a back turn from a back photograph.\r\nCUT_EVIDENCE: confirm any claim of a continuous take against the original video and available timestamped evidence. Real framing jumps and cuts cannot be removed by a summary. If material cut structure remains unresolved, report it as an unresolved review issue and stop approval instead of guessing a continuous shot.\r\nDURATION_ROUNDING: if the generation interface rounds the source duration upward, preserve the source ending's person identity, full hairstyle, orientation, product state, camera and background in the extra interval. Maintain the ending state with minimal natural settling only; no new turn, back display, reveal, cut, hairstyle or accessory change. The source back photograph never supplies an added ending. Do not stretch, loop or reorder original choreography to fill extra time.\r\nFINAL_FIDELITY_REVIEW: independently inspect the original video, identity evidence, customer products and COMPLETE generation_prompt. Repair any unsupported identity/hair transfer, photo-background transfer, invented reveal or extra cut in the complete prompt before approving. Include replication_fidelity_version:1 and fidelity_checks with identity evidence, original cut structure, scene authority and visibility-only detail findings in the JSON. These are prompt checks, not generated-video QA.\r\nIDENTITY_FIDELITY_REVIEW: for every valid identity source, including a directly uploaded portrait, independently re-inspect that source image and compare its visible distinguishing facial proportions and complete hairstyle with the final prompt. A correct source index or a generic phrase such as \"keep the same person\" or \"use this face\" is not sufficient review evidence. Repair missing supported features and remove every conflicting face/hair description elsewhere in the prompt; do not retain a correct identity instruction alongside a contradictory one. Record the chosen identity source and the checked visible features in fidelity_checks. If an identity-source conflict or unsupported identity description remains after repair, approved must be false with the unresolved issue; never invent facial details to obtain approval. These checks validate the prompt, not the generated likeness.";
        }
    }
    public static bool Applies(bool compilation, GenerationMode mode, VideoPresentationMode? presentation) => true;
    /// <summary>
    /// A job counts as having a plan when its stored analysis JSON is not blank; the non-versioned
    /// path of Compose parses that JSON and would fail on a missing value.
    /// </summary>
    public static bool HasPlan(JobRecord job) => !string.IsNullOrWhiteSpace(job.JointVideoAnalysisJson);

    public static JointVideoResult ParseExecution(string raw, int imageCount, double duration, int videoCount = 1)
    {
        try
        {
            // The analysis prompt forbids Markdown fences. Tolerate one only at the transport
            // boundary and validate the same execution contract; never extract guessed fields.
            var text = raw.Trim();
            // For a reply such as "```json", then the JSON, then "```", the first and last lines
            // are dropped. Only a leading fence triggers this, and trailing text after the closing
            // fence is not handled.
            if (text.StartsWith("```"))
            {
                text = string.Join('\n', text.Split('\n').Skip(1).SkipLast(1));
            }
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            var prompt = root.GetProperty("generation_prompt").GetString() ?? "";
            // The 20,000-character cap is counted in UTF-16 chars of the extracted prompt and does
            // not include the rest of the JSON.
            Require(!string.IsNullOrWhiteSpace(prompt) && prompt.Length <= 20_000, "execution prompt is empty or exceeds supported budget");
            foreach (Match match in Regex.Matches(prompt, "@Image(\\d+)", RegexOptions.IgnoreCase))
            {
                // @Image0 fails, and with imageCount 3 @Image4 fails. The match is
                // case-insensitive, so "@image2" is checked as well.
                Require(int.TryParse(match.Groups[1].Value, out var index) && index >= 1 && index <= imageCount, "image reference is out of range");
            }
            foreach (Match match in Regex.Matches(prompt, "@Video(\\d+)", RegexOptions.IgnoreCase))
            {
                // videoCount defaults to 1, so only @Video1 passes unless the caller supplies more
                // videos.
                Require(int.TryParse(match.Groups[1].Value, out var index) && index >= 1 && index <= videoCount, "video reference is out of range");
            }
            var roles = root.GetProperty("input_roles").EnumerateArray().ToArray();
            // Sorting the indices and comparing them with 1..imageCount rejects gaps and
            // duplicates. For imageCount 3, [2,1,3] passes, while [1,1,3] or [1,2] fail. With
            // imageCount 0 the array must be empty.
            Require(roles.Select(x => x.GetProperty("image_index").GetInt32()).Order().SequenceEqual(Enumerable.Range(1, imageCount)), "input_roles must cover the actual images exactly once");
            foreach (var role in roles)
            {
                // The results are discarded on purpose: GetProperty throws when the field is
                // missing and GetBoolean or GetString throw when it has the wrong type, so every
                // role is checked for shape before the later filters read these fields.
                role.GetProperty("contains_person").GetBoolean();
                role.GetProperty("kind").GetString();
            }
            var shots = root.GetProperty("shots").EnumerateArray().ToArray();
            Require(shots.Length > 0, "shots are missing");
            // cursor holds the end of the previous shot, so each shot must start within 25 ms of
            // where the last one ended. For example, [0,4] then [4,10] passes, but [0,4] then
            // [4.05,10] fails as a gap.
            var cursor = 0.0;
            foreach (var shot in shots)
            {
                var start = shot.GetProperty("start_seconds").GetDouble();
                var end = shot.GetProperty("end_seconds").GetDouble();
                // end > start rejects zero-length and reversed shots. double.IsFinite rejects NaN
                // and infinity before they reach the cursor comparison.
                Require(double.IsFinite(start) && double.IsFinite(end) && Math.Abs(start - cursor) < 0.025 && end > start, "invalid execution timeline");
                cursor = end;
                // target_coverage must be present on every shot, but it may be an empty array.
                Require(shot.TryGetProperty("target_coverage", out var coverage) && coverage.ValueKind == JsonValueKind.Array, "shots[].target_coverage must be an array of objects, e.g. [{\"image_index\":1}]");
                foreach (var target in coverage.EnumerateArray())
                {
                    // TryGetInt32 rejects fractional or out-of-range numbers and JSON strings such
                    // as "1", so the GetInt32 call on the next line cannot throw.
                    Require(target.ValueKind == JsonValueKind.Object && target.TryGetProperty("image_index", out var indexValue) && indexValue.TryGetInt32(out _),
                        "shots[].target_coverage entries must be objects {\"image_index\":N}, not raw numbers; use only actual EXECUTION image indices");
                    var index = target.GetProperty("image_index").GetInt32();
                    Require(index >= 1 && index <= imageCount, "shot image index is out of range");
                }
            }
            // After the loop, cursor is the end of the last shot. With duration 10, a final end of
            // 9.99 passes and 9.9 fails. A duration of zero or below fails even when the shots are
            // valid.
            Require(duration > 0 && Math.Abs(cursor - duration) < 0.025, "timeline must cover the supplied duration");
            ValidateWardrobe(root, roles);
            // The product targets are the roles with contains_person false whose kind is not
            // identity_reference. scoped is false here, so each authority quote and protected
            // feature must also appear in the prompt.
            ValidateProductStructure(
                roles.Where(x => x.GetProperty("contains_person").GetBoolean() == false && x.GetProperty("kind").GetString() != "identity_reference").ToArray(),
                prompt,
                false);
            ValidateMeasurements(root, roles, prompt, imageCount);
            Require(root.TryGetProperty("source_faithfulness", out var fidelity) && fidelity.ValueKind == JsonValueKind.Object, "source_faithfulness is missing");
            // Any non-blank entry in source_faithfulness.unresolved blocks the result. A missing
            // or non-array unresolved field counts as no blockers, and entries of any JSON type
            // are tested through their text.
            var unresolved = fidelity.TryGetProperty("unresolved", out var blockers) &&
                blockers.ValueKind == JsonValueKind.Array &&
                blockers.EnumerateArray().Any(x => !string.IsNullOrWhiteSpace(x.ToString()));
            Require(!unresolved, "source_faithfulness contains unresolved blockers");
            // A role whose kind is JSON null is reported as "unknown". The raw text returned is
            // the fence-stripped text, not the original input.
            return new JointVideoResult(text, prompt, roles.OrderBy(x => x.GetProperty("image_index").GetInt32()).Select(x => x.GetProperty("kind").GetString() ?? "unknown").ToArray());
        }
        catch (VideoStudioException) { throw; }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException)
        {
            // Missing properties, wrong value kinds and unparsable or out-of-range numbers from
            // the System.Text.Json calls above arrive here and are turned into the same validation
            // error type as the explicit checks.
            throw Invalid("execution JSON is incomplete: " + ex.Message);
        }
    }

    /// <summary>
    /// target_inventory (FINAL_PROMPT_OUTFIT_REVIEW) binds each evidenced customer item to an
    /// actual input image; entries may share image_index. An answer without it is left to the
    /// other checks.
    /// </summary>
    private static void ValidateWardrobe(JsonElement root, JsonElement[] roles)
    {
        // The bound is roles.Length, which equals imageCount at this point because the input_roles
        // check has already passed.
        if (!root.TryGetProperty("target_inventory", out var inventory)) return;
        Require(inventory.ValueKind == JsonValueKind.Array, "target_inventory must be an array");
        foreach (var entry in inventory.EnumerateArray())
            Require(entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("image_index", out var value)
                && value.TryGetInt32(out var index) && index >= 1 && index <= roles.Length,
                "target_inventory image_index is out of range");
    }

    private static void ValidateProductStructure(JsonElement[] targets, string prompt, bool scoped)
    {
        // Whitespace runs collapse to single spaces on both sides, so a quote "@Image2  keeps\n
        // the zip" matches "@Image2 keeps the zip" in the prompt. The Contains check also ignores
        // case.
        static string Normalize(string value) => Regex.Replace(value.Trim(), "\\s+", " ");
        var normalizedPrompt = Normalize(prompt);
        foreach (var target in targets)
        {
            var index = target.GetProperty("image_index").GetInt32();
            var rule = target.GetProperty("source_authority_rule").GetString() ?? "";
            // When no separate evidence quote is given, the rule text itself must satisfy the
            // prompt-containment check.
            var evidence = target.TryGetProperty("source_authority_evidence", out var quote) ? quote.GetString() ?? "" : rule;
            // References rejects a quote that only names another image, for example @Image12 when
            // the target is @Image1, even if the text does appear in the prompt.
            Require(!string.IsNullOrWhiteSpace(rule) && (scoped || (References(evidence, index) && normalizedPrompt.Contains(Normalize(evidence), StringComparison.OrdinalIgnoreCase))), $"@Image{index} source authority is missing");
            var facts = target.GetProperty("protected_features");
            Require(facts.ValueKind == JsonValueKind.Array && facts.GetArrayLength() > 0, $"@Image{index} needs visually grounded protected_features");
            foreach (var fact in facts.EnumerateArray())
            {
                var text = fact.ValueKind == JsonValueKind.Object ? fact.GetProperty("fact").GetString() ?? "" : fact.GetString() ?? "";
                var quote2 = fact.ValueKind == JsonValueKind.Object ? fact.GetProperty("execution_evidence").GetString() ?? "" : text;
                Require(!string.IsNullOrWhiteSpace(text) && (scoped || (References(quote2, index) && normalizedPrompt.Contains(Normalize(quote2), StringComparison.OrdinalIgnoreCase))), $"@Image{index} protected feature is missing: {text}");
            }
        }
    }

    /// <summary>
    /// A role whose kind matches the measurement pattern makes a non-empty measurement_sources
    /// array mandatory. When that array exists, each entry is checked even if no role was
    /// recognised as a measurement.
    /// </summary>
    private static void ValidateMeasurements(JsonElement root, JsonElement[] roles, string prompt, int count)
    {
        var hasMeasurement = roles.Any(x => Regex.IsMatch(x.GetProperty("kind").GetString() ?? "", "measurement|size.?chart|dimension|尺寸|尺码", RegexOptions.IgnoreCase));
        Require(!hasMeasurement || (root.TryGetProperty("measurement_sources", out var sources) && sources.ValueKind == JsonValueKind.Array && sources.GetArrayLength() > 0), "measurement image recognized but measurement_sources omitted");
        // When measurement_sources is absent or not an array, there is nothing more to check, and
        // this is reached only when no measurement role exists.
        if (!root.TryGetProperty("measurement_sources", out var list) || list.ValueKind != JsonValueKind.Array)
        {
            return;
        }
        foreach (var source in list.EnumerateArray())
        {
            var sourceIndex = source.GetProperty("image_index").GetInt32();
            Require(sourceIndex > 0 && sourceIndex <= count, "measurement image index invalid");
            // A source with no matched target, or with an explicit null target, is only
            // range-checked. The unit, dimension and exclusion checks apply only once a target is
            // bound.
            if (source.TryGetProperty("matched_target_image_index", out var targetValue) && targetValue.ValueKind != JsonValueKind.Null)
            {
                var targetIndex = targetValue.GetInt32();
                Require(targetIndex > 0 && targetIndex <= count, "measurement target index invalid");
                // Bindings whose status is marked unresolved, uncertain or conflicting are
                // skipped, so their dimensions do not have to appear in the prompt.
                if (Regex.IsMatch(source.TryGetProperty("binding_status", out var status) ? status.ToString() : "", "unresolved|uncertain|conflict|未确定|冲突", RegexOptions.IgnoreCase)) continue;
                if (!source.TryGetProperty("dimensions", out var dimensions) || dimensions.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) continue;
                // Both images must be named in the prompt, for example @Image3 for the size chart
                // and @Image1 for the product it measures.
                Require(References(prompt, targetIndex) && References(prompt, sourceIndex), "linked dimensions need both source and target image references in execution prompt");
                // Require every number in the structured dimensions record to appear in the executable prompt.
                foreach (var number in NumericLeaves(dimensions))
                {
                    // The lookarounds stop a partial match inside a larger number: "30" does not
                    // match inside "130" or "30.5", but it does match "30cm" or "30 x 20".
                    Require(Regex.IsMatch(prompt, "(?<![\\d.])" + Regex.Escape(number) + "(?![\\d.])"), "linked dimension " + number + " omitted from generation_prompt");
                }
                // Only the listed centimetre and millimetre spellings trigger a unit check, and
                // any other explicit_unit value is not checked.
                var unit = source.TryGetProperty("explicit_unit", out var unitValue) ? unitValue.ToString() : "";
                // The prompt needs the unit anywhere in its text, not next to a particular number.
                if (unit is "厘米" or "cm") Require(Regex.IsMatch(prompt, @"\bcm\b|\d\s*cm\b|centimet|厘米", RegexOptions.IgnoreCase), "dimension unit omitted");
                if (unit is "毫米" or "mm") Require(Regex.IsMatch(prompt, @"\bmm\b|\d\s*mm\b|millimet|毫米", RegexOptions.IgnoreCase), "dimension unit omitted");
                if (source.TryGetProperty("measurement_exclusions", out var exclusions))
                {
                    // The exclusions value is matched as raw JSON text, so a string, an array or
                    // an object naming a strap or handle all trigger the check.
                    var excluded = exclusions.ToString();
                    // The exclusion wording and the excluded part are searched separately, so they
                    // may appear in different sentences of the prompt.
                    if (Regex.IsMatch(excluded, "肩带|strap", RegexOptions.IgnoreCase)) Require(Regex.IsMatch(prompt, "exclud|不含|excluding", RegexOptions.IgnoreCase) && Regex.IsMatch(prompt, "strap|肩带", RegexOptions.IgnoreCase), "strap exclusion omitted from dimensions");
                    if (Regex.IsMatch(excluded, "提手|handle", RegexOptions.IgnoreCase)) Require(Regex.IsMatch(prompt, "exclud|不含", RegexOptions.IgnoreCase) && Regex.IsMatch(prompt, "handle|提手", RegexOptions.IgnoreCase), "handle exclusion omitted from dimensions");
                }
            }
        }
    }

    /// <summary>
    /// Yields numbers in document order from every scalar leaf under value; property names are not
    /// scanned. For {"w":"30 cm","h":25.5} it yields "30" then "25.5". Booleans give "True"/"False"
    /// and null gives an empty string, so they yield nothing.
    /// </summary>
    private static IEnumerable<string> NumericLeaves(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in value.EnumerateObject())
            {
                foreach (var number in NumericLeaves(property.Value)) yield return number;
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                foreach (var number in NumericLeaves(item)) yield return number;
            }
        }
        else
        {
            // A number written in exponent form is split into digit runs. For example, 1e3 yields
            // "1" and "3".
            foreach (Match match in Regex.Matches(value.ToString(), @"\d+(?:\.\d+)?")) yield return match.Value;
        }
    }

    private static bool References(string prompt, int index) => Regex.IsMatch(prompt, $"@Image{index}(?!\\d)", RegexOptions.IgnoreCase);

    /// <summary>
    /// The video hash, when present, is appended after all image hashes. Compose compares lists in
    /// order, so changing image order counts as a change in the sources, just like editing or
    /// replacing a file.
    /// </summary>
    public static List<string> SourceHashes(IReadOnlyList<string> images, string video) =>
        (string.IsNullOrWhiteSpace(video) ? images : images.Append(video)).Select(FileFingerprint.Sha256).ToList();

    public static string Compose(JobRecord job)
    {
        // Jobs on execution contract version 1 are handled entirely by ReviewedVideoExecution, and
        // none of the checks below apply to them.
        if (job.VideoExecutionContractVersion == 1)
        {
            return ReviewedVideoExecution.Compose(job);
        }
        // The frozen analysis is only valid for a single-outfit edit: not a compilation,
        // presentation unset or ThemeRecreation, subject photos and reference video sent, and no
        // first frame or keyframes.
        Require(!job.IsCompilation && job.GenerationMode == GenerationMode.Edit && (job.VideoPresentation == null || job.VideoPresentation == VideoPresentationMode.ThemeRecreation) && job.SendSubjectPhotos && job.SendReferenceVideo && !job.SendFirstFrame && !job.SendKeyframes, "joint analysis requires unchanged single-outfit editing inputs");
        Require(!string.IsNullOrWhiteSpace(job.VideoPath), "reference video is missing");
        // Each image and the video are hashed again, so any content change after analysis blocks
        // submission rather than sending a prompt built for other files.
        Require(SourceHashes(job.AllImagePaths, job.VideoPath!).SequenceEqual(job.JointVideoSourceHashes), "素材已变化，请重新联合分析；尚未提交生成。");
        // Parse errors here are not converted into the validation exception, unlike in
        // ParseExecution.
        using var document = JsonDocument.Parse(job.JointVideoAnalysisJson!);
        var prompt = document.RootElement.GetProperty("generation_prompt").GetString()!;
        // The comparison is exact and ordinal, so even a whitespace edit to job.Prompt requires a
        // new analysis before generation.
        Require(job.Prompt == prompt, "提示词与冻结分析不一致，请重新联合分析；尚未提交生成。");
        return prompt;
    }

    /// <summary>
    /// Every check in the class reports failure through this helper, so all of them raise the same
    /// exception type and code.
    /// </summary>
    private static void Require(bool valid, string message) { if (!valid) throw Invalid(message); }
    /// <summary>
    /// Messages get a fixed localized prefix, and the code "JointVideoAnalysisInvalid" is the same
    /// for every failure.
    /// </summary>
    private static VideoStudioException Invalid(string message) => new("联合分析需要补全：" + message, "JointVideoAnalysisInvalid");
}
