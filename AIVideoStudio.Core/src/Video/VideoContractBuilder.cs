/*
 * Compilation starts by numbering every submitted image (Sources); the resulting list then drives
 * the rest of the contract. Its count bounds the image citations in the analysis, its identity
 * entry picks the identity authority, and its roles map product and subject entries to @ImageN
 * numbers. The saved analysis is parsed once. Each section is read from the root, or from
 * source_intent when the root has no array under that key. The small readers (Text, Number,
 * Images, Strings) accept alternate key names, trimmed strings and numbers written as text, so
 * loosely shaped model output still yields rows.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Video;

/// <summary>
/// Compiles a job into its <see cref="VideoContract"/>: the execution images in the order they are
/// submitted (<see cref="ReviewedVideoExecution.SubmittedImages"/>), the identity source, the
/// user's removals, scope, scene edit and subjects, and what the saved analysis
/// (<see cref="JobRecord.JointVideoAnalysisJson"/>) says: item_inventory, wardrobe_timeline,
/// overlays and the source intent (look segments, source groups, colour plan).
/// With <c>strict</c> an unreadable analysis or an inventory row citing an image that is not
/// submitted throws; without it such rows are dropped.
/// </summary>
public static class VideoContractBuilder
{
    public static VideoContract FromJob(JobRecord job, bool strict)
    {
        // A null job throws before any field is read.
        ArgumentNullException.ThrowIfNull(job);
        var sources = Sources(job);
        var imageCount = sources.Count;
        // Null when no identity source was added, for example when SendSubjectPhotos is off or
        // AppearanceForSend returns a blank path.
        var identityIndex = sources.FirstOrDefault(source => source.IsIdentity)?.ImageIndex;
        // Execution seconds win when positive; 0 with a 12.5 s reference gives 12.5.
        var duration = job.VideoExecutionSeconds > 0 ? job.VideoExecutionSeconds : job.ReferenceSeconds;

        JsonObject? root = null;
        if (!string.IsNullOrWhiteSpace(job.JointVideoAnalysisJson))
        {
            // A parse error and valid JSON that is not an object (such as an array) both leave
            // root null. Strict mode then throws for both; otherwise every analysis section reads
            // as empty.
            try { root = JsonNode.Parse(job.JointVideoAnalysisJson) as JsonObject; }
            catch (System.Text.Json.JsonException) { root = null; }
            if (root is null && strict) throw Invalid("the saved analysis is not a JSON object");
        }
        else if (strict)
        {
            throw Invalid("the job has no saved analysis");
        }
        // Null when the analysis has no source_intent object; the fallbacks below then find
        // nothing.
        var intent = root?["source_intent"] as JsonObject;

        // Validation runs against imageCount, so in non-strict mode inventory rows keep only
        // citations of submitted images.
        var inventory = Inventory(root?["item_inventory"] as JsonArray ?? intent?["item_inventory"] as JsonArray, imageCount, strict);
        // The resolver is called only when there is analysis text; blank text gives the empty plan
        // with no segments, groups or colour plan.
        var intentPlan = string.IsNullOrWhiteSpace(job.JointVideoAnalysisJson)
            ? VideoSourceIntentPlan.Empty
            : VideoSourceIntentResolver.Resolve(job.JointVideoAnalysisJson, imageCount, duration, identityIndex);

        var items = new List<VideoItemContract>();
        // Only replace and add rows become items; preserve and remove rows stay in the inventory
        // alone. An item without item_name or name is named by its position.
        foreach (var row in inventory.Where(row => row.Mode is "replace" or "add"))
            items.Add(new VideoItemContract(row.ItemName.Length > 0 ? row.ItemName : row.Position, row.SourceImages,
                row.Mode == "add" ? VideoItemMode.Add : VideoItemMode.Replace, Array.Empty<VideoMarkContract>()));
        // The user's own removals are the only explicit ones; an analysis "remove" row is not.
        foreach (var role in job.RemovedVideoAccessories.Select(accessory => accessory.ToString().ToLowerInvariant())
                     .Concat(job.RemovedVideoAccessoriesCustom.Where(text => !string.IsNullOrWhiteSpace(text)).Select(text => text.Trim()))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
            items.Add(new VideoItemContract(role, Array.Empty<int>(), VideoItemMode.Remove, Array.Empty<VideoMarkContract>()));

        // products[i] is the @ImageN sent for ProductImagePaths[i], or 0 when that entry was
        // blank.
        var products = ProductIndices(job, sources);
        // The selections are positions in ProductImagePaths, not @ImageN numbers. Example: paths
        // ["a", "", "b"] with product images @Image3 and @Image4 give products [3, 0, 4].
        // Selections [2, 1, 2, 5] then yield [4]: 1 maps to the blank 0 and 5 is out of range.
        var required = job.SelectedAccessoryProductIndices.Concat(job.RequiredProductImageIndices).Distinct()
            .Where(index => index >= 0 && index < products.Count && products[index] > 0)
            .Select(index => products[index]).Distinct().OrderBy(index => index).ToArray();

        // The arguments are positional, so their order must match the VideoContract record. A null
        // or SingleOutfit presentation is stored as null, and an unknown or empty product family
        // falls back to Auto.
        return new VideoContract(
            job.VideoContractVersion,
            job.GenerationMode,
            job.VideoPresentation is null or VideoPresentationMode.SingleOutfit ? null : job.VideoPresentation,
            sources,
            Identity(job, identityIndex),
            items,
            new VideoSceneContract(job.SendReferenceVideo, ""),
            new VideoOutputContract(VideoOutputPolicy.ScopedCleanupRule),
            duration,
            ProductSourceBinding(sources),
            inventory.Where(row => row.Mode == "add").SelectMany(row => row.SourceImages).Distinct().OrderBy(index => index).ToArray(),
            Overlays(root?["overlays"] as JsonArray ?? intent?["overlays"] as JsonArray),
            Timeline(root?["wardrobe_timeline"] as JsonArray ?? intent?["wardrobe_timeline"] as JsonArray),
            inventory,
            required,
            intentPlan.Segments,
            intentPlan.Groups,
            intentPlan.ColorPlan,
            job.SceneEdit!,
            job.ReplacementScope,
            job.PreserveReferenceOutfit,
            Enum.TryParse<VideoProductFamily>(job.VideoProductFamily, true, out var family) ? family : VideoProductFamily.Auto,
            Subjects(job, sources));
    }

    /// <summary>
    /// One binding per submitted image, numbered from 1 as @ImageN, in the same order and with the
    /// same filters as <see cref="ReviewedVideoExecution.SubmittedImages"/>.
    /// </summary>
    private static List<VideoSourceBinding> Sources(JobRecord job)
    {
        // Each ImageIndex is the list count plus one at the moment of adding, so the numbers are
        // 1-based and follow the call order below. Reordering these blocks renumbers every @ImageN
        // that the analysis and prompts refer to.
        var sources = new List<VideoSourceBinding>();
        void Add(string path, string role, bool identity, bool product) =>
            sources.Add(new VideoSourceBinding(sources.Count + 1, path, role, identity, product));
        // The first frame and keyframes are sent only in Original mode and only with a non-blank
        // first frame; blank keyframe paths are skipped.
        if (job.GenerationMode == GenerationMode.Original && !string.IsNullOrWhiteSpace(job.FirstFramePath))
        {
            Add(job.FirstFramePath, "first frame", false, false);
            foreach (var path in job.KeyframePaths.Where(path => !string.IsNullOrWhiteSpace(path)))
                Add(path, "keyframe", false, false);
        }
        // The identity portrait and look images go out only when subject photos are sent; a blank
        // appearance path adds no identity source.
        if (job.SendSubjectPhotos)
        {
            var appearance = VideoHeadReference.AppearanceForSend(job);
            if (!string.IsNullOrWhiteSpace(appearance)) Add(appearance, "identity", true, false);
            foreach (var path in job.OutfitImagePaths) Add(path, "look", false, true);
        }
        foreach (var path in job.ProductImagePaths.Where(path => !string.IsNullOrWhiteSpace(path)))
            Add(path, "product", false, true);
        // Subject images follow subject order with blank paths skipped; Subjects relies on this
        // exact order and filter to split them back per subject.
        foreach (var subject in job.Subjects)
            foreach (var path in subject.ImagePaths.Where(path => !string.IsNullOrWhiteSpace(path)))
                Add(path, "subject", false, false);
        if (!string.IsNullOrWhiteSpace(job.SceneEdit?.BackgroundImagePath))
            Add(job.SceneEdit.BackgroundImagePath, "background", false, false);
        return sources;
    }

    /// <summary>The @ImageN of each ProductImagePaths entry (0 for a blank path that is not sent).</summary>
    private static IReadOnlyList<int> ProductIndices(JobRecord job, IReadOnlyList<VideoSourceBinding> sources)
    {
        // Product @ImageN numbers, in submission order.
        var productSources = sources.Where(source => source.Role == "product").Select(source => source.ImageIndex).ToArray();
        var indices = new List<int>();
        // next advances only on non-blank paths, so a blank entry gets 0 and uses up no product
        // image. The bound check keeps a lookup past the product sources at 0.
        var next = 0;
        foreach (var path in job.ProductImagePaths)
            indices.Add(string.IsNullOrWhiteSpace(path) || next >= productSources.Length ? 0 : productSources[next++]);
        return indices;
    }

    private static VideoIdentityContract Identity(JobRecord job, int? identityIndex)
    {
        // All three stay null when there is no description JSON, when it is malformed, or when it
        // is not an object.
        string? face = null, hair = null, head = null;
        if (!string.IsNullOrWhiteSpace(job.VideoIdentityDescriptionJson))
        {
            try
            {
                if (JsonNode.Parse(job.VideoIdentityDescriptionJson) is JsonObject description)
                {
                    face = Text(description, "face").NullIfEmpty();
                    hair = Text(description, "hair").NullIfEmpty();
                    // Head accessories are read from the snake_case key first and from the
                    // camelCase key when that is empty; an empty text becomes null.
                    head = (Text(description, "head_accessories").Length > 0 ? Text(description, "head_accessories") : Text(description, "headAccessories")).NullIfEmpty();
                }
            }
            catch (System.Text.Json.JsonException) { }
        }
        // A kept video identity or a missing identity image leaves the face to @Video1 or to the
        // identity the prompt names; only a submitted identity image is a portrait authority.
        if (job.PreserveVideoIdentity)
            return new VideoIdentityContract(VideoIdentityAuthority.ReferenceVideoPerson, null, null, null, null);
        // Only the selected-portrait authority carries the face, hair and head descriptions; the
        // other two authorities drop them.
        if (identityIndex is { } portrait)
            return new VideoIdentityContract(VideoIdentityAuthority.SelectedPortrait, portrait, null, null, null, face, hair, head);
        return new VideoIdentityContract(VideoIdentityAuthority.AuthorDecided, null, null, null, null);
    }

    private static string ProductSourceBinding(IReadOnlyList<VideoSourceBinding> sources)
    {
        // An empty source list yields one fixed sentence instead of an empty binding.
        if (sources.Count == 0) return "No customer image is supplied.";
        // One CRLF-separated line per source, with fixed wording per role; the default branch
        // covers "keyframe" and any other role.
        return string.Join("\r\n", sources.Select(source => $"@Image{source.ImageIndex}: " + source.Role switch
        {
            "identity" => "selected identity portrait — face, whole head and hair only; no clothing, background or pose",
            "look" => "customer look source — clothing and accessory evidence; never a scene reference",
            "product" => "customer product source — the product's design, material and construction; no identity or scene",
            "subject" => "additional subject source — that subject's appearance only",
            "background" => "selected background plate — scene and background only",
            "first frame" => "approved opening first frame at 0s",
            _ => "prepared chronological storyboard frame",
        }));
    }

    private static List<VideoInventoryItem> Inventory(JsonArray? rows, int imageCount, bool strict)
    {
        var inventory = new List<VideoInventoryItem>();
        // A missing array gives an empty inventory, even in strict mode.
        if (rows is null) return inventory;
        foreach (var node in rows)
        {
            // Rows that are not objects are skipped without an error, even in strict mode.
            if (node is not JsonObject row) continue;
            var position = Text(row, "position");
            // The mode is lower-cased, so "Replace" is accepted; the position keeps its case.
            var mode = Text(row, "mode").ToLowerInvariant();
            if (position.Length == 0 || mode is not ("replace" or "add" or "preserve" or "remove"))
            {
                if (strict) throw Invalid($"an item_inventory row has position \"{position}\" and mode \"{mode}\"");
                continue;
            }
            // The first present key among the four alternatives supplies the cited images.
            var images = Images(row["source_images"] ?? row["source_image"] ?? row["source"] ?? row["image_index"]);
            // With 3 submitted images, a row citing [2, 5] throws in strict mode, naming @Image5,
            // and keeps [2] otherwise.
            if (images.Any(index => index < 1 || index > imageCount))
            {
                if (strict) throw Invalid($"the {position} row cites @Image{images.First(index => index < 1 || index > imageCount)}, but only {imageCount} images are submitted");
                images = images.Where(index => index >= 1 && index <= imageCount).ToList();
            }
            var views = new List<VideoSourceView>();
            if (row["source_views"] is JsonArray viewRows)
                foreach (var viewNode in viewRows.OfType<JsonObject>())
                {
                    // A view without a usable index gets 0, which fails the range check, so it is
                    // dropped, as is a view with an empty name.
                    var index = Images(viewNode["image_index"] ?? viewNode["image"] ?? viewNode["source_image"]).FirstOrDefault();
                    var view = Text(viewNode, "view");
                    if (index >= 1 && index <= imageCount && view.Length > 0) views.Add(new VideoSourceView(index, view));
                }
            // states stays null unless at least one state has both bounds, an end after its start
            // and a non-empty name.
            List<VideoItemState>? states = null;
            if (row["states"] is JsonArray stateRows)
                foreach (var stateNode in stateRows.OfType<JsonObject>())
                {
                    var start = Number(stateNode, "start") ?? Number(stateNode, "start_seconds");
                    var end = Number(stateNode, "end") ?? Number(stateNode, "end_seconds");
                    var state = Text(stateNode, "state");
                    if (start is { } s && end is { } e && e > s && state.Length > 0) (states ??= new()).Add(new VideoItemState(s, e, state));
                }
            // The evidence falls back to the description, and the item name to "name". base_look
            // is set only when it reads as a boolean true.
            var evidence = Text(row, "evidence");
            inventory.Add(new VideoInventoryItem(position, mode, images, views,
                evidence.Length > 0 ? evidence : Text(row, "description"), Text(row, "marks"),
                row["base_look"] is JsonValue baseLook && baseLook.TryGetValue<bool>(out var isBase) && isBase,
                states, Text(row, "item_name").Length > 0 ? Text(row, "item_name") : Text(row, "name")));
        }
        return inventory;
    }

    private static List<VideoWardrobeSegment> Timeline(JsonArray? rows)
    {
        var timeline = new List<VideoWardrobeSegment>();
        if (rows is null) return timeline;
        foreach (var row in rows.OfType<JsonObject>())
        {
            // Here the _seconds keys are read first, the reverse of the inventory states; segments
            // missing a bound or with zero or negative length are dropped.
            var start = Number(row, "start_seconds") ?? Number(row, "start");
            var end = Number(row, "end_seconds") ?? Number(row, "end");
            if (start is not { } s || end is not { } e || e <= s) continue;
            // Without a named reference outer, the held item (or the first worn one) stands for it,
            // marked held so the composer sees the transition.
            var held = Strings(row["held"]);
            var heldItem = Text(row, "held_item");
            var reference = Text(row, "reference_outer");
            // Example: no reference_outer, no held_item and held ["coat"] give "coat (held)". With
            // nothing held, the first worn item is used, or "" when none is worn.
            if (reference.Length == 0)
                reference = heldItem.Length > 0 ? heldItem + " (held)"
                    : held.Count > 0 ? held[0] + " (held)"
                    : Strings(row["worn"]).FirstOrDefault() ?? "";
            timeline.Add(new VideoWardrobeSegment(s, e, reference, Text(row, "target_outer"),
                Text(row, "reference_inner"), Text(row, "target_inner")));
        }
        return timeline;
    }

    private static List<VideoOverlayContract> Overlays(JsonArray? rows)
    {
        var overlays = new List<VideoOverlayContract>();
        if (rows is null) return overlays;
        foreach (var node in rows)
        {
            // A bare string row becomes a text overlay with no location or times.
            if (node is JsonValue value && value.TryGetValue<string>(out var plain))
            {
                overlays.Add(new VideoOverlayContract(plain.Trim(), "", null, null, "text"));
                continue;
            }
            if (node is not JsonObject row) continue;
            // Start and end may be null; the kind defaults to "text".
            overlays.Add(new VideoOverlayContract(Text(row, "text"), Text(row, "location"),
                Number(row, "start_seconds") ?? Number(row, "start"), Number(row, "end_seconds") ?? Number(row, "end"),
                Text(row, "kind").Length > 0 ? Text(row, "kind") : "text"));
        }
        return overlays;
    }

    private static List<VideoSubjectContract> Subjects(JobRecord job, IReadOnlyList<VideoSourceBinding> sources)
    {
        // Each subject takes as many images, in order, as it has non-blank paths. Subjects A with
        // 2 paths, B with 0 and C with 1 over images [5, 6, 7] give A [5, 6] as subject 1 and C
        // [7] as subject 2; B is skipped and the numbering stays contiguous.
        var subjectImages = sources.Where(source => source.Role == "subject").Select(source => source.ImageIndex).ToArray();
        var subjects = new List<VideoSubjectContract>();
        var next = 0;
        foreach (var subject in job.Subjects)
        {
            var count = subject.ImagePaths.Count(path => !string.IsNullOrWhiteSpace(path));
            var indices = subjectImages.Skip(next).Take(count).ToArray();
            next += count;
            if (indices.Length == 0) continue;
            subjects.Add(new VideoSubjectContract(subjects.Count + 1, subject.Kind, subject.DisplayLabel, indices, subject.Description));
        }
        return subjects;
    }

    private static List<int> Images(JsonNode? node)
    {
        var values = new List<int>();
        if (node is JsonArray array)
        {
            foreach (var item in array) values.AddRange(Images(item));
        }
        else if (node is JsonValue value && value.TryGetValue<int>(out var single)) values.Add(single);
        else if (node is JsonValue value2 && value2.TryGetValue<double>(out var number)) values.Add((int)number);
        else if (node is JsonValue text && text.TryGetValue<string>(out var raw))
            foreach (Match match in Regex.Matches(raw, @"(?:Image\s*)?(\d+)", RegexOptions.IgnoreCase))
                if (int.TryParse(match.Groups[1].Value, out var index)) values.Add(index);
        return values.Distinct().ToList();
    }

    /// <summary>
    /// A non-array gives an empty list; non-string and blank entries are dropped.
    /// </summary>
    private static List<string> Strings(JsonNode? node) => node is JsonArray array
        ? array.OfType<JsonValue>().Select(value => value.TryGetValue<string>(out var text) ? text.Trim() : "")
            .Where(text => text.Length > 0).ToList()
        : new List<string>();

    /// <summary>
    /// A missing key, a null or a non-string value all read as "".
    /// </summary>
    private static string Text(JsonObject row, string name) =>
        row[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : "";

    /// <summary>
    /// Accepts a JSON number or a numeric string with trailing "s" removed: "3.5s" gives 3.5.
    /// Parsing uses the invariant culture, so "3,5" gives null.
    /// </summary>
    private static double? Number(JsonObject row, string name)
    {
        if (row[name] is not JsonValue value) return null;
        if (value.TryGetValue<double>(out var number)) return number;
        return value.TryGetValue<string>(out var text)
            && double.TryParse(text.Trim().TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    private static string? NullIfEmpty(this string text) => text.Length == 0 ? null : text;

    /// <summary>
    /// Every contract failure carries the error code VideoContractInvalid, with the detail appended
    /// to a fixed message prefix.
    /// </summary>
    private static VideoStudioException Invalid(string detail) =>
        new("视频合同无法从分析结果建立：" + detail, "VideoContractInvalid");
}
