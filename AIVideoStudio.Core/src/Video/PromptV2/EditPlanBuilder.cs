/*
 * Turns a VideoContract into an EditPlan. Inventory rows that belong to a color-variant group with
 * more than one used variant are merged into one group item, and every other row becomes its own
 * item. The finished item list then goes to TimelineBinder, HeldBeatClassifier and ViewBinder.
 * Positions, state phrases and view names are classified by keyword matching, so the order of the
 * checks decides which kind wins. Problems are not thrown; they are added as text to a diagnostics
 * list that travels into the plan.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Video.PromptV2;

public static class EditPlanBuilder
{
    public static EditPlan Build(VideoContract contract, double durationSeconds)
    {
        var diagnostics = new List<string>();
        // Exactly one person is planned, numbered 1, using the identity's portrait image index.
        var people = new[] { new PersonPlan(1, contract.Identity.PortraitImageIndex, "person 1") };
        var items = new List<ItemPlan>();
        // Records rows already merged into a group item, so the second pass does not emit them
        // again as single items.
        var grouped = new HashSet<VideoInventoryItem>();
        foreach (var group in contract.ColorGroups ?? [])
        {
            // Groups with zero or one used variant are passed over here, so their rows fall
            // through to the single-item pass.
            if (!group.IsColorVariantGroup || group.Variants.Count(variant => variant.Used) <= 1) continue;
            // A row belongs to this group when FindGroup resolves it to the same GroupId. Because
            // FindGroup returns the first match, each row resolves to at most one group.
            var rows = contract.ItemInventory.Where(inventory => SameGroup(contract, inventory, group)).ToArray();
            if (rows.Length == 0) continue;
            // items.Count is read before the Add, so the first item gets the id item_0 and ids
            // follow insertion order. Group items therefore get the lowest indices.
            items.Add(BuildGroupItem(contract, group, rows, items.Count, diagnostics));
            foreach (var row in rows) grouped.Add(row);
        }
        foreach (var inventory in contract.ItemInventory)
            if (!grouped.Contains(inventory)) items.Add(BuildSingleItem(contract, inventory, items.Count, diagnostics));
        if (items.Count == 0) diagnostics.Add("no inventory items; V2 has nothing to render");
        // The three binders run only after the item list is complete, because they index and
        // inspect the final items. The first two may append their own diagnostics.
        var timeline = TimelineBinder.Bind(contract, items, durationSeconds, diagnostics);
        var heldBeats = HeldBeatClassifier.Classify(contract, items, diagnostics);
        var viewBindings = ViewBinder.Bind(items);
        var segments = (contract.LookSegments ?? []).Select(segment => new SegmentPlan(
            segment.LookId,
            segment.StartSeconds,
            segment.EndSeconds,
            segment.VisibleItems)).ToArray();
        // Combines the trimmed positions of inventory rows whose mode maps to Preserve with the
        // roles of contract items marked Preserve. Blank values are dropped, and duplicates are
        // removed case-insensitively, keeping the first spelling.
        var preserved = contract.ItemInventory
            .Where(item => MapMode(item.Mode) == EditMode.Preserve)
            .Select(item => item.Position?.Trim() ?? "")
            .Concat(contract.Items.Where(item => item.Mode == VideoItemMode.Preserve).Select(item => item.Role))
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var removed = contract.Items.Where(item => item.Mode == VideoItemMode.Remove).Select(item => item.Role)
            .Where(role => !string.IsNullOrWhiteSpace(role)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return new EditPlan(people, items, timeline, viewBindings, segments, heldBeats, preserved, removed, diagnostics);
    }

    /// <summary>
    /// Matches the group ids case-insensitively; a row that FindGroup cannot resolve never matches.
    /// </summary>
    private static bool SameGroup(VideoContract contract, VideoInventoryItem inventory, VideoSourceGroup group)
    {
        var found = FindGroup(contract, inventory);
        return found is not null && found.GroupId.Equals(group.GroupId, StringComparison.OrdinalIgnoreCase);
    }

    private static ItemPlan BuildSingleItem(VideoContract contract, VideoInventoryItem inventory, int index, List<string> diagnostics)
    {
        var group = FindGroup(contract, inventory);
        var label = Label(inventory, group);
        // An empty label falls back to the trimmed position, or to "supplied item" when the
        // position is blank. A diagnostic is added either way.
        if (label.Length == 0)
        {
            diagnostics.Add("item without label at " + inventory.Position);
            label = string.IsNullOrWhiteSpace(inventory.Position) ? "supplied item" : inventory.Position.Trim();
        }
        var states = MapStates(inventory.States);
        var mode = MapMode(inventory.Mode);
        // Marks an Add or Replace row whose source images come from a "look" reference, and only
        // in main-look presentation.
        var mainSlotItem = IsMainSlotItem(contract, inventory.SourceImages, inventory.BaseLook, mode);
        var position = PositionRoleFor(inventory.Position);
        // Counts as worn when there are no mapped states at all, when a Worn state starts within
        // the first 0.01 s, or when the reference's opening segments show this body position being
        // worn.
        var appearsWorn = states.Count == 0
            || states.Any(state => state.Kind == ItemStateKind.Worn && state.StartSeconds <= 0.01)
            || ReferenceWearsPositionAtStart(contract, position);
        // A main-slot item that is not worn at the start becomes Skip. When it is worn, it keeps
        // its mode, and the next two flags receive mainSlotItem && appearsWorn and mainSlotItem.
        var effectiveMode = mainSlotItem && !appearsWorn ? EditMode.Skip : mode;
        if (mainSlotItem && !appearsWorn)
            diagnostics.Add($"main-slot item {label} at {inventory.Position}: the reference does not wear that position at the first frame; skipped (no add, no replace, no put-on)");
        // Colors are listed only when the resolved group is a color-variant group. A single row
        // can still resolve to such a group when that group had only one used variant.
        return new ItemPlan(
            "item_" + index.ToString(CultureInfo.InvariantCulture),
            label, inventory.Position?.Trim() ?? "",
            new SlotKey(1, position, LayerFor(inventory.Position), "main"),
            effectiveMode,
            mainSlotItem && appearsWorn,
            mainSlotItem,
            BuildViews(inventory, diagnostics),
            FirstNonEmpty(group?.Design, inventory.Evidence),
            group?.DesignSpec, states, PlacementsFor(inventory.Position),
            group is { IsColorVariantGroup: true }
                ? group.Variants.Where(variant => variant.Used && !string.IsNullOrWhiteSpace(variant.Color)).Select(variant => variant.Color.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                : Array.Empty<string>());
    }

    private static ItemPlan BuildGroupItem(VideoContract contract, VideoSourceGroup group, IReadOnlyList<VideoInventoryItem> rows, int index, List<string> diagnostics)
    {
        // Views come from the used variants' images, with the kind taken from each variant's view
        // text, and are de-duplicated by the (image, kind) pair. If none exist, the first row's
        // views are used instead. The caller guarantees that rows is not empty.
        IReadOnlyList<ItemSourceView> views = group.Variants.Where(variant => variant.Used).SelectMany(variant => variant.SourceImages.Select(image => new ItemSourceView(image, ViewKindFor(variant.View), variant.View)))
            .DistinctBy(view => (view.ImageIndex, view.Kind)).ToArray();
        if (views.Count == 0) views = BuildViews(rows[0], diagnostics);
        // Label priority is the design spec's item type, then the group design, then the first
        // row's evidence.
        var label = FirstNonEmpty(group.DesignSpec?.ItemType, group.Design, rows[0].Evidence);
        if (label.Length == 0)
        {
            diagnostics.Add("group without label at " + group.Position);
            label = string.IsNullOrWhiteSpace(group.Position) ? "supplied item" : group.Position.Trim();
        }
        var position = FirstNonEmpty(group.Position, rows[0].Position);
        // States from all rows are pooled and merged, so matching windows from different variants
        // become one window.
        var states = MergeStates(rows.SelectMany(row => row.States ?? []));
        // Group items are always Replace, both main-slot flags are false, and the slot is tagged
        // "group". Placements are the union of every row's placements.
        return new ItemPlan("item_" + index.ToString(CultureInfo.InvariantCulture), TruncateLabel(label),
            position, new SlotKey(1, PositionRoleFor(position), LayerFor(position), "group"), EditMode.Replace,
            false, false, views, FirstNonEmpty(group.Design, rows[0].Evidence), group.DesignSpec, states,
            rows.SelectMany(row => PlacementsFor(row.Position)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            group.Variants.Where(variant => variant.Used && !string.IsNullOrWhiteSpace(variant.Color)).Select(variant => variant.Color.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    private static bool IsMainSlotItem(VideoContract contract, IReadOnlyList<int> sourceImages, bool baseLook, EditMode mode)
    {
        // Only applies when no presentation mode is set or the mode is MainLookOnly.
        if (contract.Presentation is not (null or VideoPresentationMode.MainLookOnly)) return false;
        if (mode is not (EditMode.Add or EditMode.Replace) || baseLook) return false;
        // Reference images are sources whose role contains "look", in any case. If there are none,
        // no item counts as main-slot.
        var referenceImages = contract.Sources.Where(source => source.Role.Contains("look", StringComparison.OrdinalIgnoreCase))
            .Select(source => source.ImageIndex).ToHashSet();
        return referenceImages.Count > 0 && sourceImages.Any(referenceImages.Contains);
    }

    private static bool ReferenceWearsPositionAtStart(VideoContract contract, PositionRole role)
    {
        // These roles are never treated as worn by the reference at the start.
        if (role is PositionRole.Accessory or PositionRole.Product or PositionRole.Packaging or PositionRole.Other) return false;
        // Opening segments are those starting at or before 0.01 s.
        var openingSegments = (contract.LookSegments ?? []).Where(segment => segment.StartSeconds <= 0.01).ToArray();
        if (openingSegments.Length == 0) return false;
        foreach (var segment in openingSegments)
        {
            // The outer layer also counts when the segment names an outer position and its outer
            // state mentions "worn".
            if (role == PositionRole.UpperBodyOuter && !string.IsNullOrWhiteSpace(segment.OuterPosition)
                && segment.OuterState.Contains("worn", StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var description in segment.VisibleItems ?? [])
            {
                if (string.IsNullOrWhiteSpace(description)) continue;
                // For example, "black jacket held in hand" maps to UpperBodyOuter, but
                // IsHeldOrOffText rejects it, so it does not count as worn.
                if (PositionRoleFor(description) == role && !IsHeldOrOffText(description)) return true;
            }
        }
        return false;
    }

    /// <summary>Wording check: held/in-hand/carried and off-states indicate the item is not worn at that position.</summary>
    private static bool IsHeldOrOffText(string text)
    {
        // The regex matches "off" only as a whole word not followed by a hyphen. So "taken off"
        // counts, but "off-white" does not.
        var lower = text.ToLowerInvariant();
        return lower.Contains("held") || lower.Contains("holding") || lower.Contains("carried")
            || lower.Contains("in hand") || Regex.IsMatch(lower, @"\boff\b(?!-)") || lower.Contains("removed");
    }

    /// <summary>
    /// States are sorted by start time and None kinds are dropped. Unlike MergeStates, no windows
    /// are joined.
    /// </summary>
    private static IReadOnlyList<ItemStateWindow> MapStates(IReadOnlyList<VideoItemState> states) =>
        (states ?? []).OrderBy(state => state.StartSeconds).Select(MapState).Where(state => state.Kind != ItemStateKind.None).ToArray();

    private static IReadOnlyList<ItemStateWindow> MergeStates(IEnumerable<VideoItemState> states)
    {
        var mapped = states.OrderBy(state => state.StartSeconds).Select(MapState).Where(state => state.Kind != ItemStateKind.None).ToArray();
        var merged = new List<ItemStateWindow>();
        foreach (var state in mapped)
        {
            // Joins only neighbours in start order that have the same kind and a gap of at most
            // 0.05 s. Example: Worn 0–3 followed by Worn 3.04–6 becomes Worn 0–6, while Worn 0–3
            // followed by Held 3–4 stays as two windows.
            if (merged.Count > 0 && merged[^1].Kind == state.Kind && state.StartSeconds <= merged[^1].EndSeconds + 0.05)
                merged[^1] = merged[^1] with { EndSeconds = Math.Max(merged[^1].EndSeconds, state.EndSeconds) };
            else
                merged.Add(state);
        }
        return merged;
    }

    /// <summary>
    /// Example: a 120-character label keeps its first 110 characters, then trailing spaces, commas,
    /// periods and semicolons are trimmed, so the result may be shorter than 110.
    /// </summary>
    private static string TruncateLabel(string label) => label.Length <= 110 ? label : label[..110].TrimEnd(' ', ',', '.', ';');

    /// <summary>
    /// An exact case-insensitive position match wins. Otherwise the first group with a variant
    /// sharing any source image with the row is used, or null if there is none.
    /// </summary>
    private static VideoSourceGroup? FindGroup(VideoContract contract, VideoInventoryItem inventory) =>
        (contract.ColorGroups ?? []).FirstOrDefault(group => group.Position.Equals(inventory.Position, StringComparison.OrdinalIgnoreCase)) ??
        (contract.ColorGroups ?? []).FirstOrDefault(group => group.Variants.Any(variant => variant.SourceImages.Intersect(inventory.SourceImages).Any()));

    private static IReadOnlyList<ItemSourceView> BuildViews(VideoInventoryItem inventory, List<string> diagnostics)
    {
        var result = new List<ItemSourceView>();
        // Explicit source views take priority. Plain source images are used only when the row has
        // no explicit views.
        foreach (var sourceView in inventory.SourceViews)
        {
            var kind = ViewKindFor(sourceView.View);
            result.Add(new ItemSourceView(sourceView.ImageIndex, kind, sourceView.View));
        }
        if (result.Count == 0)
        {
            result.AddRange(inventory.SourceImages.Select(index => new ItemSourceView(index, ViewKind.Unknown, "")));
            // A single unlabelled image is not reported; only several images without a front or
            // back view add a diagnostic.
            if (inventory.SourceImages.Count > 1) diagnostics.Add("item at " + inventory.Position + ": no explicit front/back view");
        }
        return result.DistinctBy(view => (view.ImageIndex, view.Kind)).ToArray();
    }

    private static string Label(VideoInventoryItem inventory, VideoSourceGroup? group)
    {
        // A short label under 4 characters is treated as too weak. Fallbacks are the group's spec
        // item type, then its design, then the trimmed position. The result is always truncated.
        var label = ShortLabel(inventory.Evidence);
        if (label.Length < 4) label = FirstNonEmpty(group?.DesignSpec?.ItemType, group?.Design);
        if (label.Length == 0 && !string.IsNullOrWhiteSpace(inventory.Position)) label = inventory.Position.Trim();
        return TruncateLabel(label);
    }

    private static string ShortLabel(string value)
    {
        var trimmed = (value ?? "").Trim();
        if (trimmed.Length == 0) return "";
        // Keeps the text before the first comma, semicolon or period. A cut at index 0 is ignored,
        // so text that starts with punctuation is kept whole.
        var cut = trimmed.IndexOfAny([',', ';', '.']);
        if (cut > 0) trimmed = trimmed[..cut];
        trimmed = trimmed.Trim();
        // Lowercases a leading capital only when the next letter is lowercase. Example: "Black
        // wool coat, oversized" becomes "black wool coat", while "USB cable" keeps its casing.
        if (trimmed.Length > 1 && char.IsUpper(trimmed[0]) && char.IsLower(trimmed[1]))
            trimmed = char.ToLowerInvariant(trimmed[0]) + trimmed[1..];
        return trimmed;
    }

    /// <summary>
    /// Returns the first value that is non-empty after trimming, in its trimmed form, or "" when
    /// every value is null or blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) => values.Select(value => (value ?? "").Trim()).FirstOrDefault(value => value.Length > 0) ?? "";

    /// <summary>
    /// Any text not recognised, including null or empty, maps to Replace.
    /// </summary>
    public static EditMode MapMode(string? mode) => (mode ?? "").Trim().ToLowerInvariant() switch
    {
        "add" => EditMode.Add,
        "preserve" => EditMode.Preserve,
        "remove" => EditMode.Remove,
        _ => EditMode.Replace
    };

    public static ItemStateWindow MapState(VideoItemState state)
    {
        var value = (state.State ?? "").Trim();
        var lower = value.ToLowerInvariant();
        // The first matching branch wins, so the order matters. "taking off jacket" is TakeOff
        // rather than Off, and "held open" is Held rather than Opening. Text that matches nothing
        // becomes None, which callers then drop.
        var kind = lower.Contains("put") && (lower.Contains("on") || lower.Contains("wearing")) ? ItemStateKind.PutOn :
            lower.Contains("tak") && lower.Contains("off") ? ItemStateKind.TakeOff :
            lower.Contains("worn") || lower.Contains("wear") ? ItemStateKind.Worn :
            lower.Contains("held") || lower.Contains("hold") || lower.Contains("carried") ? ItemStateKind.Held :
            lower.Contains("placed") || lower.Contains("tray") || lower.Contains("inside") || lower.Contains("on table") ? ItemStateKind.PlacedObject :
            lower.Contains("open") ? ItemStateKind.Opening :
            lower.Contains("stor") ? ItemStateKind.StoreInside :
            lower.Contains("present") || lower.Contains("show") ? ItemStateKind.Presenting :
            lower.Contains("off") ? ItemStateKind.Off : ItemStateKind.None;
        // The window keeps the trimmed original wording next to the derived kind.
        return new ItemStateWindow(state.StartSeconds, state.EndSeconds, kind, value);
    }

    public static ViewKind ViewKindFor(string? view)
    {
        var value = (view ?? "").Trim().ToLowerInvariant();
        // Back is tested first, so "front and back" yields Back.
        if (value.Contains("back") || value.Contains("rear")) return ViewKind.Back;
        if (value.Contains("front")) return ViewKind.Front;
        if (value.Contains("side")) return ViewKind.Side;
        if (value.Contains("detail") || value.Contains("close")) return ViewKind.Detail;
        return ViewKind.Unknown;
    }

    /// <summary>
    /// The first keyword group that matches wins. For example, "denim jacket" is UpperBodyOuter and
    /// "t-shirt" is UpperBodyInner. Blank input is Other.
    /// </summary>
    public static PositionRole PositionRoleFor(string? position)
    {
        var value = (position ?? "").Trim().ToLowerInvariant();
        if (value.Length == 0) return PositionRole.Other;
        if (value.Contains("head") || value.Contains("hat") || value.Contains("cap") || value.Contains("beanie") ||
            value.Contains("headwear") || value.Contains("beret") || value.Contains("glasses") || value.Contains("sunglass")) return PositionRole.Head;
        if (value.Contains("outer") || value.Contains("jacket") || value.Contains("coat") || value.Contains("parka") || value.Contains("blazer") || value.Contains("outerwear")) return PositionRole.UpperBodyOuter;
        if (value.Contains("upper") || value.Contains("torso") || value.Contains("top") || value.Contains("shirt") || value.Contains("inner") || value.Contains("hoodie") || value.Contains("sweater") || value.Contains("cardigan") || value.Contains("pullover") || value.Contains("sweatshirt") || value.Contains("tee") || value.Contains("blouse") || value.Contains("vest") || value.Contains("tank") || value.Contains("knit")) return PositionRole.UpperBodyInner;
        if (value.Contains("lower") || value.Contains("bottom") || value.Contains("leg") || value.Contains("pant") || value.Contains("jean") || value.Contains("trouser") || value.Contains("skirt") || value.Contains("short") || value.Contains("belt")) return PositionRole.LowerBody;
        if (value.Contains("foot") || value.Contains("shoe") || value.Contains("boot") || value.Contains("sneaker") || value.Contains("heel") || value.Contains("sandal") || value.Contains("loafer") || value.Contains("slipper")) return PositionRole.Feet;
        if (value.Contains("shoulder") || value.Contains("bag") || value.Contains("carried") || value.Contains("tote") || value.Contains("purse") || value.Contains("backpack") || value.Contains("handbag")) return PositionRole.Shoulder;
        if (value.Contains("hand") || value.Contains("held") || value.Contains("holding")) return PositionRole.Hands;
        if (value.Contains("full") || value.Contains("body") || value.Contains("dress") || value.Contains("jumpsuit") || value.Contains("overall") || value.Contains("romper")) return PositionRole.FullBody;
        if (value.Contains("box") || value.Contains("packag") || value.Contains("gift")) return PositionRole.Packaging;
        if (value.Contains("product") || value.Contains("item") || value.Contains("bottle") || value.Contains("jar") || value.Contains("can") || value.Contains("tray")) return PositionRole.Product;
        return PositionRole.Other;
    }

    private static string LayerFor(string? position)
    {
        var value = (position ?? "").Trim().ToLowerInvariant();
        if (value.Contains("outer")) return "outer";
        if (value.Contains("inner")) return "inner";
        if (value.Contains("held") || value.Contains("hand")) return "held";
        if (value.Contains("placed") || value.Contains("tray") || value.Contains("inside")) return "placed";
        // Positions without a layer keyword default to "main". Positions mentioning foot, head or
        // shoulder become "accessory".
        return value.Contains("foot") || value.Contains("head") || value.Contains("shoulder") ? "accessory" : "main";
    }

    private static IReadOnlyList<string> PlacementsFor(string? position)
    {
        var value = (position ?? "").Trim();
        if (value.Length == 0) return Array.Empty<string>();
        // Example: "worn / held in hand; on table" splits into three parts, and only "held in
        // hand" and "on table" are kept as placements.
        return value.Split(['/', ';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => part.Contains("inside", StringComparison.OrdinalIgnoreCase) || part.Contains("tray", StringComparison.OrdinalIgnoreCase)
                || part.Contains("table", StringComparison.OrdinalIgnoreCase) || part.Contains("held", StringComparison.OrdinalIgnoreCase)
                || part.Contains("placed", StringComparison.OrdinalIgnoreCase) || part.Contains("open", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
