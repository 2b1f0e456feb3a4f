/*
 * Reads a model's JSON answer rows about products and ties them back to the transport image
 * bindings. In a row, image references are 1-based positions in the product binding array.
 * ReadImageOrdinals validates those positions, ReadImages maps them by source id to the required
 * target product's images, and ReadViews and RowKnowledge gather per-image view notes. Parsed
 * target pieces are tuples of role, description, kind, images and wearing text, which the
 * predicates below compare to sort out basics, slot duplicates and the views that belong to each
 * piece. The walking-shot check returns English problem strings.
 */
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static partial class StyleOutfitFastPreparation
{
    /// <summary>
    /// Returns true only when Rows is a non-empty array, every row has a positive integer Key, and
    /// the keys cover 1 through the product count. With zero products the range is empty, so any
    /// non-empty set of positive keys passes and every key is logged as extra.
    /// </summary>
    private static bool HasAllProductRows(
        JsonObject answer,
        StyleOutfitInputs inputs,
        Action<string>? log)
    {
        // A missing Rows value, a non-array value or an empty array all fail before any key is
        // read.
        if (answer["Rows"] is not JsonArray rows || rows.Count == 0)
            return false;
        var keys = new List<int>();
        foreach (var row in rows.OfType<JsonObject>())
            if (int.TryParse(row["Key"]?.ToString(), out var key))
                keys.Add(key);
        // Every row must yield a positive integer Key; any row that is not an object or has an
        // unparsable Key makes the counts differ and fails the check.
        if (keys.Count != rows.Count || keys.Any(key => key < 1))
            return false;
        var present = keys.ToHashSet();
        // Keys 1..Products.Count must all appear, e.g. with 3 products keys {1,2,3,5} pass and
        // {1,3} fail; duplicates are tolerated because only the set is checked.
        if (!Enumerable.Range(1, inputs.Products.Count).All(present.Contains))
            return false;
        // Keys beyond the product count are logged and ignored, not treated as failure.
        var extra = present
            .Where(key => key > inputs.Products.Count)
            .OrderBy(key => key)
            .ToArray();
        // Extras are logged only when a log callback was supplied, and they are listed in
        // ascending order.
        if (extra.Length != 0)
            log?.Invoke("快速搭配：商品观测多写了候选件行（Key " + string.Join(",", extra) +
                "），按比对描述忽略，不判失败。");
        return true;
    }

    /// <summary>
    /// sceneWalkShot is a 0-based index into Shots, but the messages number shots from 1, so index
    /// 2 is reported as "shot 3". The result holds zero, one or two problem strings.
    /// </summary>
    private static string[] SceneWalkShotProblems(
        JsonObject candidate,
        int sceneWalkShot,
        bool sceneWalkFrameDecided)
    {
        // An out-of-range index or a missing or non-object shot yields no problems, so callers can
        // pass -1 when no walking shot was chosen.
        if (sceneWalkShot < 0 ||
            candidate["Shots"] is not JsonArray shots ||
            sceneWalkShot >= shots.Count ||
            shots[sceneWalkShot] is not JsonObject shot)
            return [];
        var problems = new List<string>();
        // A missing View is treated as empty, so only an explicit back view is reported.
        if ((Optional(shot["View"]) ?? "").Contains("back", StringComparison.OrdinalIgnoreCase))
            problems.Add("shot " + (sceneWalkShot + 1) +
                " is marked View=back but it is this batch's walking shot: show the back view in another shot");
        // When the walking frame is not yet decided, a camera that cuts the feet excuses a
        // non-walking action; once decided, the action must walk regardless of camera.
        if (!PhotoShotScripts.IsWalking(Optional(shot["Action"])) &&
            (sceneWalkFrameDecided || !PhotoShotScripts.CameraCutsTheFeet(Optional(shot["Camera"]))))
            problems.Add("shot " + (sceneWalkShot + 1) +
                " must be this batch's walking shot: its Action must read as a real mid-stride walk with a visible weight transfer and a changing ground contact, in a frame that keeps the feet (SHOT SCRIPT WALK)" +
                (sceneWalkFrameDecided
                    ? ""
                    : "; only when the reference is a half-body, selfie or tighter crop, name that crop in Camera and keep the action without a walk"));
        return [.. problems];
    }

    /// <summary>
    /// Returns distinct 1-based positions into allProductBindings. A missing Images value yields an
    /// empty list without error, while an empty array or a non-array value throws.
    /// </summary>
    private static int[] ReadImageOrdinals(
        JsonObject row,
        StyleOutfitMediaBinding[] allProductBindings)
    {
        // This covers both an absent key and an explicit JSON null, since either reads back as a
        // null node.
        if (row["Images"] is null)
            return [];
        if (row["Images"] is not JsonArray array)
            throw new StyleOutfitFastPlanException(
                "fast_target_pieces_invalid",
                "TargetPieces.Images must be a JSON array of transport image numbers.");
        // A non-numeric or null entry becomes 0, so it fails the range check below rather than
        // being dropped; Distinct keeps the first occurrence order, e.g. [2,"x",2] gives [2,0].
        int[] ordinals = [.. array.Select(n => int.TryParse(n?.ToString(), out var v) ? v : 0).Distinct()];
        // Only an empty Images array reaches this branch, because Distinct over a non-empty list
        // always keeps at least one value.
        if (ordinals.Length == 0)
            throw new StyleOutfitFastPlanException(
                "fast_target_pieces_invalid",
                "TargetPieces.Images contains an empty transport image number.");
        // Range is 1..allProductBindings.Length because image numbers are 1-based positions in the
        // binding array.
        if (ordinals.Any(value => value < 1 || value > allProductBindings.Length))
        {
            // With a single product image the only valid image number is 1,
            // so that case is repaired; otherwise invalid numbers are rejected.
            if (allProductBindings.Length == 1) return [1];
            // For example, with two bindings, [1,3] or ["x"] (which became 0) throws here.
            throw new StyleOutfitFastPlanException(
                "fast_target_pieces_invalid",
                "TargetPieces.Images contains an out-of-range transport image number.");
        }
        return ordinals;
    }

    /// <summary>
    /// Result order follows the Images array. Each ordinal goes through its binding's SourceId to
    /// the required target's image with the same Id, compared ignoring case. An ordinal whose
    /// binding belongs to any other product throws.
    /// </summary>
    private static IReadOnlyList<StyleOutfitImage> ReadImages(
        JsonObject row,
        StyleOutfitMediaBinding[] allProductBindings,
        StyleOutfitProduct? requiredTarget)
    {
        var images = new List<StyleOutfitImage>();
        foreach (var ordinal in ReadImageOrdinals(row, allProductBindings))
        {
            // ReadImageOrdinals guarantees ordinal is within 1..Length, so this index is in range.
            var binding = allProductBindings[ordinal - 1];
            // With no required target every image resolves to null, so any listed image throws.
            var image = requiredTarget?.Images.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, binding.SourceId, StringComparison.OrdinalIgnoreCase));
            images.Add(image
                ?? throw new StyleOutfitFastPlanException(
                    "fast_target_pieces_invalid",
                    "TargetPieces.Images points to a candidate or non-target image."));
        }
        return images;
    }

    /// <summary>
    /// True when the binding's source is one of the required target's images, compared ignoring
    /// case. The Index part of the tuple is not read.
    /// </summary>
    private static bool IsRequiredTargetBinding(
        (StyleOutfitMediaBinding Binding, int Index) entry,
        StyleOutfitProduct requiredTarget) =>
        requiredTarget.Images.Any(image => string.Equals(
            image.Id,
            entry.Binding.SourceId,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A row without Images reads as an empty list and therefore as not referencing any ordinal.
    /// </summary>
    private static bool ReferencesOrdinal(
        JsonObject row,
        int ordinal,
        StyleOutfitMediaBinding[] allProductBindings)
    {
        try
        {
            // Invalid image lists count as not referencing the ordinal instead of propagating the
            // exception.
            return ReadImageOrdinals(row, allProductBindings).Contains(ordinal);
        }
        catch (StyleOutfitFastPlanException)
        {
            return false;
        }
    }

    /// <summary>
    /// The array itself is left unchanged; the result is a copy of the binding at the 1-based
    /// ordinal with Index set to index + 1. For example, ordinal 3 placed at index 0 gives a copy
    /// of the third binding with Index 1.
    /// </summary>
    private static StyleOutfitMediaBinding RenumberedBinding(
        StyleOutfitMediaBinding[] allProductBindings,
        int ordinal,
        int index) =>
        allProductBindings[ordinal - 1] with { Index = index + 1 };

    /// <summary>
    /// Builds the comparable tuple for one row. GetValue&lt;string&gt; throws when Role or
    /// Description holds a non-string JSON value, and ReadImages throws on bad Images. Kind is
    /// "base" only when RowKind returns "base"; every other kind becomes "product".
    /// </summary>
    private static (string Role, string Description, string Kind,
        IReadOnlyList<StyleOutfitImage> Images, string HowWorn) TargetPieceKey(
            JsonObject row,
            StyleOutfitMediaBinding[] allProductBindings,
            StyleOutfitProduct? requiredTarget)
    {
        var role = row["Role"]?.GetValue<string>()?.Trim() ?? "";
        var description = (row["Description"]?.GetValue<string>()?.Trim() ?? "");
        // Kind is read from Role here, so WithWaistband receives the role text as its kind
        // argument.
        var kind = row["Role"]?.GetValue<string>()?.Trim() ?? "";
        return (
            role,
            WithWaistband(description, kind, WaistbandOf(row["Waistband"])),
            RowKind(row) == "base" ? "base" : "product",
            ReadImages(row, allProductBindings, requiredTarget),
            LocalPhotoPlan.HowWornOf(row["HowWorn"]));
    }

    /// <summary>
    /// For example, [{Ordinal:2,View:"Front
    /// ",Details:"collar"},{Ordinal:2,View:"front",Details:"x"}] gives one front view with details
    /// "collar", provided binding 2 is a target image. A non-string View or Details value throws
    /// from GetValue.
    /// </summary>
    private static IReadOnlyList<StyleOutfitTargetView> ReadViews(
        JsonObject row,
        StyleOutfitMediaBinding[] allBindings,
        StyleOutfitProduct? requiredTarget)
    {
        if (row["Views"] is not JsonArray views)
            return [];
        var result = new List<StyleOutfitTargetView>();
        foreach (var item in views.OfType<JsonObject>())
        {
            // Views are filtered silently: unparsable ordinals, unknown view names, empty details,
            // out-of-range ordinals and non-target images are skipped instead of rejected.
            if (!int.TryParse(item["Ordinal"]?.ToString(), out var ordinal))
                continue;
            // View names are compared after trimming and lowercasing, so "Front " matches "front".
            var view = (item["View"]?.GetValue<string>() ?? "").Trim()
                .ToLowerInvariant();
            if (view is not ("front" or "back" or "side" or "detail"))
                continue;
            var details = (item["Details"]?.GetValue<string>() ?? "").Trim();
            if (details.Length == 0 ||
                ordinal < 1 || ordinal > allBindings.Length)
                continue;
            // The ordinal is 1-based, and the range check above keeps this index inside
            // allBindings.
            var sourceId = allBindings[ordinal - 1].SourceId;
            var image = requiredTarget?.Images.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, sourceId, StringComparison.OrdinalIgnoreCase));
            // Only one entry per image and view is kept; the first one's details win.
            if (image is not null &&
                !result.Any(existing =>
                    existing.ImageId == image.Id && existing.View == view))
                result.Add(new StyleOutfitTargetView(image.Id, view, details));
        }
        return result;
    }

    /// <summary>
    /// Pairs the row's image ids, held in a case-insensitive set, with its view notes.
    /// ViewsForPiece later matches pieces to rows through these ids.
    /// </summary>
    private static (HashSet<string> ImageIds,
        IReadOnlyList<StyleOutfitTargetView> Views) RowKnowledge(
            JsonObject row,
            StyleOutfitMediaBinding[] allProductBindings,
            StyleOutfitProduct? requiredTarget)
    {
        // This throws on invalid Images, unlike ReadViews, which skips bad entries.
        var images = ReadImages(row, allProductBindings, requiredTarget);
        return (
            images.Select(image => image.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase),
            ReadViews(row, allProductBindings, requiredTarget));
    }

    /// <summary>
    /// Unlike TargetPieceKey, this carries no Kind and trims nothing. Role stays null when it is
    /// missing, while Description and the waistband kind argument default to empty.
    /// </summary>
    private static (string Role, string Description,
        IReadOnlyList<StyleOutfitImage> Images, string HowWorn)
        WriterTargetPieceKey(
            JsonObject o,
            StyleOutfitMediaBinding[] allProductBindings,
            StyleOutfitProduct? requiredTarget) =>
        (o["Role"]?.GetValue<string>(),
            WithWaistband(o["Description"]?.GetValue<string>() ?? "",
                o["Role"]?.GetValue<string>() ?? "",
                WaistbandOf(o["Waistband"])),
            ReadImages(o, allProductBindings, requiredTarget),
            LocalPhotoPlan.HowWornOf(o["HowWorn"]));

    /// <summary>
    /// Kind is always written as "product". Images lists the given ordinals in order, so [3,5]
    /// gives "Images":[3,5].
    /// </summary>
    private static JsonNode PieceToJson(
        (string Role, string Description, string How) p,
        int[] lookOrdinals)
    {
        var obj = new JsonObject
        {
            ["Role"] = p.Role,
            ["Description"] = p.Description,
            ["Kind"] = "product",
            ["Images"] = new JsonArray([.. lookOrdinals.Select(ordinal =>
                (JsonNode)JsonValue.Create(ordinal)!)])
        };
        // HowWorn is written only when non-empty, so an empty value leaves the key absent.
        if (p.How.Length > 0) obj["HowWorn"] = p.How;
        return obj;
    }

    /// <summary>
    /// Every non-base row is kept. A base row is kept only when it references none of the look
    /// ordinals, and a base row with invalid Images counts as referencing none, so it is kept.
    /// </summary>
    private static bool ShouldKeepExistingBasic(
        JsonObject row,
        int[] lookOrdinals,
        StyleOutfitMediaBinding[] allProductBindings) =>
        RowKind(row) != "base" || !lookOrdinals.Any(ordinal =>
            ReferencesOrdinal(row, ordinal, allProductBindings));

    /// <summary>
    /// An empty lookOrdinals array gives true, since Any over nothing is false.
    /// </summary>
    private static bool ShouldAppendOutfitBasic(
        JsonObject row,
        int[] lookOrdinals) =>
        !lookOrdinals.Any(ordinal =>
            WillReplaceExistingBasic(row, ordinal));

    /// <summary>
    /// True when no non-base piece that IsBasicPiece rejects shares an image with the row under
    /// IsSameImage. An empty parsed array, or a row without images, gives true.
    /// </summary>
    private static bool OverlapsNoProductPiece(
        (string Role, string Description, string Kind,
            IReadOnlyList<StyleOutfitImage> Images, string HowWorn) row,
        (string Role, string Description, string Kind,
            IReadOnlyList<StyleOutfitImage> Images, string HowWorn)[] parsed) =>
        !parsed.Any(other =>
            other.Kind != "base"
            && other.Images.Any(image => row.Images.Any(mine =>
                IsSameImage(mine, image)))
            && !IsBasicPiece(other.Role, other.Description));

    /// <summary>
    /// A non-base row qualifies only when all four checks hold. The scan over parsed runs last,
    /// only after the cheaper checks pass.
    /// </summary>
    private static bool IsEssentialBasicCandidate(
        (string Role, string Description, string Kind,
            IReadOnlyList<StyleOutfitImage> Images, string HowWorn) row,
        (string Role, string Description, string Kind,
            IReadOnlyList<StyleOutfitImage> Images, string HowWorn)[] parsed) =>
        row.Kind != "base"
        && IsEssentialBasicPiece(row.Role, row.Description)
        && IsEssentialBasicCoverImages(row.Images)
        && OverlapsNoProductPiece(row, parsed);

    /// <summary>
    /// Tuple Equals compares Images by reference, so a row matches a basic only when it holds the
    /// same list instance and equal strings. A match changes only Kind, to "base".
    /// </summary>
    private static (string Role, string Description, string Kind,
        IReadOnlyList<StyleOutfitImage> Images, string HowWorn) FormalizeBasic(
            (string Role, string Description, string Kind,
                IReadOnlyList<StyleOutfitImage> Images, string HowWorn) row,
            (string Role, string Description, string Kind,
                IReadOnlyList<StyleOutfitImage> Images, string HowWorn)[] basics) =>
        basics.Any(basic => basic.Equals(row))
            ? (row.Role, row.Description, "base", row.Images, row.HowWorn)
            : row;

    /// <summary>
    /// TargetOrdinal returns 0 for an image with no binding, so such an image never matches a
    /// required ordinal of 1 or more.
    /// </summary>
    private static bool ReferencesRequiredOrdinal(
        (string Role, string Description, string Kind,
            IReadOnlyList<StyleOutfitImage> Images, string HowWorn) row,
        StyleOutfitMediaBinding[] allProductBindings,
        int requiredOrdinal) =>
        row.Images.Any(image =>
            TargetOrdinal(image, allProductBindings) == requiredOrdinal);

    /// <summary>
    /// The substring test is case-sensitive, so "Belt" does not match "belt".
    /// </summary>
    private static bool ContainsAnyWord(string text, string[] words) =>
        words.Any(word => text.Contains(word, StringComparison.Ordinal));

    private static bool MatchesRequiredProduct(
        (string Role, string Description, IReadOnlyList<StyleOutfitImage> Images, string HowWorn) piece,
        string requiredRole,
        string? requiredDescription) =>
        LocalPhotoPlan.AutoTargetPiecesMatchProduct(
            [piece],
            requiredRole,
            requiredDescription);

    /// <summary>
    /// Views come from every row that shares at least one image id with the piece, ignoring case.
    /// The first view is kept for each image and view name, but the grouping key compares ImageId
    /// case-sensitively, so ids that differ only in case stay separate.
    /// </summary>
    private static IReadOnlyList<StyleOutfitTargetView> ViewsForPiece(
        (string Role, string Description, IReadOnlyList<StyleOutfitImage> Images, string HowWorn) piece,
        (HashSet<string> ImageIds,
            IReadOnlyList<StyleOutfitTargetView> Views)[] rowViews)
    {
        var ids = piece.Images.Select(image => image.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return rowViews
            .Where(row => row.ImageIds.Overlaps(ids))
            .SelectMany(row => row.Views)
            .GroupBy(view => view.ImageId + "|" + view.View, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
    }

    /// <summary>
    /// A piece other than the product is a duplicate only when four things hold: its description
    /// equals a look description exactly, its wearing family matches, its layer is on the product's
    /// side (inner or base for an inner product, anything else otherwise), and, in the lower
    /// family, it is not legwear.
    /// </summary>
    private static bool DuplicatesDressedLookPiece(
        (string Role, string Description, IReadOnlyList<StyleOutfitImage> Images, string HowWorn) piece,
        int index,
        int productIndex,
        string productFamily,
        string productLayer,
        HashSet<string> lookDescriptions) =>
        index != productIndex
        && lookDescriptions.Contains(piece.Description)
        && LocalPhotoPlan.WearingFamily(piece.Role) == productFamily
        && (productLayer == "inner"
            ? LayerOf(piece.Role) is "inner" or "base"
            : LayerOf(piece.Role) is not ("inner" or "base"))
        && (productFamily != "lower" || !IsLegwear(piece.Role, piece.Description));

    /// <summary>
    /// Another row in the product's wearing slot counts only when it shares no image id with the
    /// product and does not itself match the required product.
    /// </summary>
    private static bool DuplicatesDifferentProductSlot(
        (string Role, string Description, IReadOnlyList<StyleOutfitImage> Images, string HowWorn) row,
        int index,
        int productIndex,
        string productSlot,
        HashSet<string> productImages,
        string requiredRole,
        string? requiredDescription) =>
        index != productIndex
        && LocalPhotoPlan.WearingSlot(row.Role) == productSlot
        && !row.Images.Any(image => productImages.Contains(image.Id))
        && !LocalPhotoPlan.AutoTargetPiecesMatchProduct(
            [row],
            requiredRole,
            requiredDescription);

    /// <summary>
    /// This is the same slot test as DuplicatesDifferentProductSlot without the image and
    /// product-match exclusions, so it flags every other row in the slot.
    /// </summary>
    private static bool IsDifferentProductSlot(
        (string Role, string Description, IReadOnlyList<StyleOutfitImage> Images, string HowWorn) row,
        int index,
        int productIndex,
        string productSlot) =>
        index != productIndex
        && LocalPhotoPlan.WearingSlot(row.Role) == productSlot;

    /// <summary>
    /// Only the ids are compared, ignoring case.
    /// </summary>
    private static bool SameTargetView(
        StyleOutfitImage image,
        StyleOutfitMediaBinding binding) =>
        string.Equals(image.Id, binding.SourceId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the 1-based position of the first binding whose SourceId matches ignoring case. When
    /// none matches, FindIndex gives -1, so the result is 0.
    /// </summary>
    private static int TargetOrdinal(
        StyleOutfitImage image,
        StyleOutfitMediaBinding[] allProductBindings) =>
        Array.FindIndex(allProductBindings, binding =>
            string.Equals(binding.SourceId, image.Id, StringComparison.OrdinalIgnoreCase)) + 1;

    /// <summary>
    /// Unlike the other id checks here, this comparison is case-sensitive.
    /// </summary>
    private static bool IsStyleReferenceBinding(
        StyleOutfitMediaBinding binding,
        StyleOutfitImage styleReference) =>
        string.Equals(binding.SourceId, styleReference.Id, StringComparison.Ordinal);
}
