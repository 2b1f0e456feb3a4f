/*
 * Builds reference plans, which are ordered lists of reference images, each tagged with a role and
 * an authority text. The factory methods, one per shoot shape (with a given identity or random,
 * single product with or without an outfit sheet, complete outfit), pass role/path/authority
 * tuples to Build. The With* methods copy an existing plan's slots, insert or replace one, and
 * send the result back through Build, so every derived plan is re-validated, renumbered and
 * rehashed. Build checks slot count and role rules, then requires each file to exist and records
 * its full path and a SHA-256 hash of its contents.
 */
using System.Security.Cryptography;

namespace AIVideoStudio.Core.Services.StyleShootV2;

public static class StyleShootV2ReferencePlanBuilder
{
    /// <summary>
    /// Upper bound checked by Build; a four-slot base plan therefore leaves room for six added
    /// references.
    /// </summary>
    public const int MaxSlots = 10;
    /// <summary>
    /// These authority texts are stored verbatim on each slot they are given to.
    /// </summary>
    public const string IdentityAuthority = "identity only.";
    public const string TargetAuthority = "target product only.";
    public const string TargetViewAuthority = "additional target view only.";
    public const string CompleteOutfitAuthority = "complete outfit authority.";
    public const string OutfitAuthority = "outfit authority.";
    public const string LookAuthority = "look reference only.";
    public const string GroomingAuthority = "grooming reference only.";
    public const string ActionAuthority = "pose only.";
    public const string DetailAuthority = "product detail only.";

    /// <summary>
    /// Slots come out in the order Identity, Target, Outfit, Background and are numbered 1 to 4.
    /// </summary>
    public static StyleShootV2ReferencePlan SingleProduct(
        string identityPath,
        string productPath,
        string outfitSheetPath,
        string backgroundPath,
        StyleShootV2BackgroundKind backgroundKind = StyleShootV2BackgroundKind.Studio)
        => Build(
            (StyleShootV2ReferenceRole.Identity, identityPath, IdentityAuthority),
            (StyleShootV2ReferenceRole.Target, productPath, TargetAuthority),
            (StyleShootV2ReferenceRole.Outfit, outfitSheetPath, OutfitAuthority),
            (StyleShootV2ReferenceRole.Background, backgroundPath, BackgroundAuthority(backgroundKind)));

    public static StyleShootV2ReferencePlan SingleProductWithLook(
        string identityPath,
        string productPath,
        string backgroundPath,
        StyleShootV2BackgroundKind backgroundKind = StyleShootV2BackgroundKind.Studio)
        => Build(
            (StyleShootV2ReferenceRole.Identity, identityPath, IdentityAuthority),
            (StyleShootV2ReferenceRole.Target, productPath, TargetAuthority),
            (StyleShootV2ReferenceRole.Background, backgroundPath, BackgroundAuthority(backgroundKind)));

    /// <summary>
    /// A blank outfitSheetPath yields a three-slot plan; otherwise an Outfit slot sits between
    /// Target and Background.
    /// </summary>
    public static StyleShootV2ReferencePlan CompleteOutfit(
        string identityPath,
        string outfitSetPath,
        string backgroundPath,
        StyleShootV2BackgroundKind backgroundKind = StyleShootV2BackgroundKind.Studio,
        string? outfitSheetPath = null)
        => string.IsNullOrWhiteSpace(outfitSheetPath)
            ? Build(
                (StyleShootV2ReferenceRole.Identity, identityPath, IdentityAuthority),
                (StyleShootV2ReferenceRole.Target, outfitSetPath, CompleteOutfitAuthority),
                (StyleShootV2ReferenceRole.Background, backgroundPath, BackgroundAuthority(backgroundKind)))
            : Build(
                (StyleShootV2ReferenceRole.Identity, identityPath, IdentityAuthority),
                (StyleShootV2ReferenceRole.Target, outfitSetPath, CompleteOutfitAuthority),
                (StyleShootV2ReferenceRole.Outfit, outfitSheetPath, OutfitAuthority),
                (StyleShootV2ReferenceRole.Background, backgroundPath, BackgroundAuthority(backgroundKind)));

    /// <summary>
    /// The Random variants omit the Identity slot. SingleProductWithLookRandom therefore produces
    /// just two slots, the minimum Build accepts.
    /// </summary>
    public static StyleShootV2ReferencePlan SingleProductRandom(
        string productPath,
        string outfitSheetPath,
        string backgroundPath,
        StyleShootV2BackgroundKind backgroundKind = StyleShootV2BackgroundKind.Studio)
        => Build(
            (StyleShootV2ReferenceRole.Target, productPath, TargetAuthority),
            (StyleShootV2ReferenceRole.Outfit, outfitSheetPath, OutfitAuthority),
            (StyleShootV2ReferenceRole.Background, backgroundPath, BackgroundAuthority(backgroundKind)));

    public static StyleShootV2ReferencePlan SingleProductWithLookRandom(
        string productPath,
        string backgroundPath,
        StyleShootV2BackgroundKind backgroundKind = StyleShootV2BackgroundKind.Studio)
        => Build(
            (StyleShootV2ReferenceRole.Target, productPath, TargetAuthority),
            (StyleShootV2ReferenceRole.Background, backgroundPath, BackgroundAuthority(backgroundKind)));

    public static StyleShootV2ReferencePlan CompleteOutfitRandom(
        string outfitSetPath,
        string backgroundPath,
        StyleShootV2BackgroundKind backgroundKind = StyleShootV2BackgroundKind.Studio,
        string? outfitSheetPath = null)
        => string.IsNullOrWhiteSpace(outfitSheetPath)
            ? Build(
                (StyleShootV2ReferenceRole.Target, outfitSetPath, CompleteOutfitAuthority),
                (StyleShootV2ReferenceRole.Background, backgroundPath, BackgroundAuthority(backgroundKind)))
            : Build(
                (StyleShootV2ReferenceRole.Target, outfitSetPath, CompleteOutfitAuthority),
                (StyleShootV2ReferenceRole.Outfit, outfitSheetPath, OutfitAuthority),
                (StyleShootV2ReferenceRole.Background, backgroundPath, BackgroundAuthority(backgroundKind)));

    public static StyleShootV2ReferencePlan WithTargetViews(
        StyleShootV2ReferencePlan plan,
        IEnumerable<string> targetViewPaths)
    {
        // The slots are copied into a mutable tuple list so insertions don't touch the input plan;
        // the result is a new plan.
        var slots = plan.Slots
            .Select(slot => (slot.Role, slot.Path, slot.Authority))
            .ToList();
        var targetIndex = slots.FindIndex(slot => slot.Role == StyleShootV2ReferenceRole.Target);
        if (targetIndex < 0) throw new InvalidOperationException("ReferencePlan 缺少 Target slot。");
        // Blank paths, paths already in the plan and repeats within targetViewPaths are skipped,
        // compared as strings ignoring case. Views keep their given order right after Target, so
        // [Identity, Target, Background] plus v1, v2 becomes [Identity, Target, v1, v2,
        // Background].
        var existing = new HashSet<string>(
            slots.Select(slot => slot.Path),
            StringComparer.OrdinalIgnoreCase);
        var insertAt = targetIndex + 1;
        foreach (var path in targetViewPaths)
        {
            if (string.IsNullOrWhiteSpace(path) || !existing.Add(path)) continue;
            slots.Insert(insertAt++, (StyleShootV2ReferenceRole.TargetView, path, TargetViewAuthority));
        }
        // Build still caps the total at MaxSlots, so too many views throw here.
        return Build(slots.ToArray());
    }

    /// <summary>
    /// Replaces the path of any Outfit slot while keeping its authority. With no Outfit slot, the
    /// plan is rebuilt from the same paths, which still rechecks and rehashes the files.
    /// </summary>
    public static StyleShootV2ReferencePlan WithOutfitSheet(StyleShootV2ReferencePlan plan, string outfitSheetPath)
    {
        return Build(plan.Slots.Select(slot =>
            slot.Role == StyleShootV2ReferenceRole.Outfit
                ? (slot.Role, outfitSheetPath, slot.Authority)
                : (slot.Role, slot.Path, slot.Authority)).ToArray());
    }

    public static StyleShootV2ReferencePlan WithAction(StyleShootV2ReferencePlan plan, string actionPath)
    {
        var slots = plan.Slots.Select(slot => (slot.Role, slot.Path, slot.Authority)).ToList();
        var backgroundIndex = slots.FindIndex(slot => slot.Role == StyleShootV2ReferenceRole.Background);
        if (backgroundIndex < 0) throw new InvalidOperationException("ReferencePlan 缺少 Background slot。");
        // Inserting at backgroundIndex places the new slot directly before Background. Calling
        // WithAction and then WithDetail gives [..., Action, Detail, Background].
        slots.Insert(backgroundIndex, (StyleShootV2ReferenceRole.Action, actionPath, ActionAuthority));
        return Build(slots.ToArray());
    }

    public static StyleShootV2ReferencePlan WithDetail(StyleShootV2ReferencePlan plan, string detailPath)
    {
        var slots = plan.Slots.Select(slot => (slot.Role, slot.Path, slot.Authority)).ToList();
        var backgroundIndex = slots.FindIndex(slot => slot.Role == StyleShootV2ReferenceRole.Background);
        // Adding the same role twice, for example calling WithDetail twice, fails Build's
        // repeated-role check.
        if (backgroundIndex < 0) throw new InvalidOperationException("ReferencePlan 缺少 Background slot。");
        slots.Insert(backgroundIndex, (StyleShootV2ReferenceRole.Detail, detailPath, DetailAuthority));
        return Build(slots.ToArray());
    }

    public static StyleShootV2ReferencePlan WithLook(StyleShootV2ReferencePlan plan, string lookPath, string authority)
    {
        var slots = plan.Slots.Select(slot => (slot.Role, slot.Path, slot.Authority)).ToList();
        var backgroundIndex = slots.FindIndex(slot => slot.Role == StyleShootV2ReferenceRole.Background);
        if (backgroundIndex < 0) throw new InvalidOperationException("ReferencePlan 缺少 Background slot。");
        // A blank authority falls back to LookAuthority; otherwise the caller's text is trimmed
        // and used.
        slots.Insert(backgroundIndex, (StyleShootV2ReferenceRole.Look, lookPath, string.IsNullOrWhiteSpace(authority) ? LookAuthority : authority.Trim()));
        return Build(slots.ToArray());
    }

    public static StyleShootV2ReferencePlan WithGrooming(StyleShootV2ReferencePlan plan, string groomingPath, string authority)
    {
        var slots = plan.Slots.Select(slot => (slot.Role, slot.Path, slot.Authority)).ToList();
        var backgroundIndex = slots.FindIndex(slot => slot.Role == StyleShootV2ReferenceRole.Background);
        if (backgroundIndex < 0) throw new InvalidOperationException("ReferencePlan 缺少 Background slot。");
        // Same fallback rule as WithLook, using GroomingAuthority.
        slots.Insert(backgroundIndex, (StyleShootV2ReferenceRole.Grooming, groomingPath, string.IsNullOrWhiteSpace(authority) ? GroomingAuthority : authority.Trim()));
        return Build(slots.ToArray());
    }

    private static StyleShootV2ReferencePlan Build(params (StyleShootV2ReferenceRole Role, string Path, string Authority)[] entries)
    {
        // All count and role checks run before any file is touched. A bad role layout therefore
        // throws InvalidOperationException even when the files are also missing.
        if (entries.Length is < 2 or > MaxSlots)
            throw new InvalidOperationException($"ReferencePlan 只支持 2-{MaxSlots} 个 slot，当前 {entries.Length} 个。");
        if (entries.Count(entry => entry.Role == StyleShootV2ReferenceRole.Identity) > 1)
            throw new InvalidOperationException("ReferencePlan 最多只能有一个 Identity slot。");
        if (entries.Count(entry => entry.Role == StyleShootV2ReferenceRole.Target) != 1)
            throw new InvalidOperationException("ReferencePlan 必须且只能有一个 Target slot。");
        if (entries.Count(entry => entry.Role == StyleShootV2ReferenceRole.Background) != 1)
            throw new InvalidOperationException("ReferencePlan 必须且只能有一个 Background slot。");
        // TargetView is left out so that several views may coexist; every other role may appear at
        // most once.
        var distinctRoles = entries
            .Where(entry => entry.Role != StyleShootV2ReferenceRole.TargetView)
            .Select(entry => entry.Role)
            .ToArray();
        if (distinctRoles.Distinct().Count() != distinctRoles.Length)
            throw new InvalidOperationException("ReferencePlan 不允许重复角色。");

        var slots = new List<StyleShootV2ReferenceSlot>(entries.Length);
        for (var index = 0; index < entries.Length; index++)
        {
            var entry = entries[index];
            // A blank or missing path throws FileNotFoundException, and any slots built before it
            // are discarded.
            if (string.IsNullOrWhiteSpace(entry.Path) || !File.Exists(entry.Path))
                throw new FileNotFoundException($"ReferencePlan 的 {entry.Role} 图片不存在。", entry.Path);
            // Slot numbers are 1-based in entry order. The hash is the uppercase hex of SHA-256
            // over the file's full bytes, which are read into memory at once.
            slots.Add(new StyleShootV2ReferenceSlot(
                index + 1,
                entry.Role,
                Path.GetFullPath(entry.Path),
                Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(entry.Path))),
                entry.Authority));
        }

        // Every plan carries the same fixed tag string regardless of its layout.
        return new StyleShootV2ReferencePlan(slots, "style-v2.0");
    }

    public static string BackgroundAuthority(StyleShootV2BackgroundKind kind) => "background only.";
}
