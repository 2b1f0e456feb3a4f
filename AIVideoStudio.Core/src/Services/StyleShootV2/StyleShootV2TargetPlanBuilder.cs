/*
 * Turns a list of target image paths, an optional set intent and optional catalog fields into one
 * plan naming the primary image, its role, category, description, companions and any look or
 * detail image. Build checks its inputs in order and returns early through Unsupported, which
 * yields a plan with Supported false and a reason. The unknown-role case copies the fields
 * gathered so far onto that plan.
 */
namespace AIVideoStudio.Core.Services.StyleShootV2;

public sealed record StyleShootV2TargetPlan(
    string PrimaryPath,
    string Role,
    string Category,
    string Description,
    IReadOnlyList<StyleShootV2Companion> Companions,
    string? LookPath,
    IReadOnlyList<string>? LookSuppliedRoles,
    IReadOnlyList<string>? LookOverriddenRoles,
    string? LookAuthority,
    string? DetailPath,
    bool Complete,
    bool Supported,
    string? UnsupportedReason,
    IReadOnlyList<string> MissingRoles);

public static class StyleShootV2TargetPlanBuilder
{
    /// <summary>
    /// Passed out as LookAuthority only when a look reference is in use.
    /// </summary>
    private const string LookAuthorityText =
        "look reference only. Use only the look-supplied outfit roles listed in OUTFIT LOCK; its pose is evidence only. Ignore its background and identity unless it is the identity source.";

    public static StyleShootV2TargetPlan Build(
        IReadOnlyList<string> targets,
        bool targetIsComplete,
        TargetSetIntent? intent,
        string? catalogRole = null,
        string? catalogCategory = null,
        string? catalogDescription = null)
    {
        // Blank entries are dropped and duplicates are removed ignoring case, so the intent's
        // image numbers index this cleaned array, not targets.
        var paths = targets.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (paths.Length == 0) return Unsupported("", "target-missing");
        // Without an intent, only a single image can be planned.
        if (intent == null && paths.Length > 1) return Unsupported(paths[0], "target-intent-missing");
        if (intent?.Mode == TargetSetMode.Ambiguous) return Unsupported(paths[0], "target-intent-ambiguous");
        var outfitSet = intent?.Mode == TargetSetMode.CompleteLook || targetIsComplete;
        // An intent role wins unless it is empty or UNKNOWN. Otherwise an outfit set becomes SET
        // and anything else falls back to the catalog role. The role is fixed here, so a later
        // ProductPlusLook switch keeps SET.
        var role = intent?.PrimaryRole is { Length: > 0 } && intent.PrimaryRole != "UNKNOWN"
            ? intent.PrimaryRole
            : outfitSet ? "SET" : StyleShootV2TargetRole.Normalize(catalogRole, catalogCategory);
        // PrimaryImage is 1-based: 2 with three paths picks paths[1], while 0 or 4 falls back to
        // paths[0].
        var primary = intent is { PrimaryImage: > 0 } && intent.PrimaryImage <= paths.Length ? paths[intent.PrimaryImage - 1] : paths[0];
        var description = !string.IsNullOrWhiteSpace(intent?.PrimaryDescription)
            ? intent.PrimaryDescription!
            : !string.IsNullOrWhiteSpace(catalogDescription) ? catalogDescription! : outfitSet ? "the complete outfit in the target reference" : "the target product";
        // With an intent, the category always equals the role.
        var category = intent == null ? catalogCategory ?? role : role;
        var companions = TargetSetIntentCompanions.Build(intent, paths);
        string? lookPath = null;
        IReadOnlyList<string>? suppliedRoles = null;
        IReadOnlyList<string>? overriddenRoles = null;
        string? lookAuthority = null;
        if (intent?.Mode == TargetSetMode.ProductPlusLook)
        {
            var reference = intent.LookReferences.FirstOrDefault(reference => reference.Image >= 1 && reference.Image <= paths.Length);
            if (reference == null) return Unsupported(primary, "look-reference-missing");
            lookPath = paths[reference.Image - 1];
            // Roles listed on the reference take precedence over the intent-wide list, and
            // overridden roles are then removed ignoring case. Clearing outfitSet makes the plan
            // incomplete and leaves MissingRoles empty.
            suppliedRoles = reference.SuppliedRoles.Count > 0 ? reference.SuppliedRoles : intent.SuppliedRoles;
            overriddenRoles = intent.OverriddenRoles;
            var overridden = overriddenRoles.ToHashSet(StringComparer.OrdinalIgnoreCase);
            suppliedRoles = suppliedRoles.Where(roleName => !overridden.Contains(roleName)).ToArray();
            lookAuthority = LookAuthorityText;
            outfitSet = false;
        }
        // Only for angle sets, the first path other than the primary becomes the detail image, or
        // null if there is none.
        var detailPath = intent?.Mode == TargetSetMode.AnglesOfOneProduct
            ? paths.FirstOrDefault(path => !string.Equals(path, primary, StringComparison.OrdinalIgnoreCase)) : null;
        // A plan whose role still reads UNKNOWN is unsupported unless it is an outfit set, but it
        // keeps the details gathered so far.
        if (!outfitSet && role == "UNKNOWN")
            return Unsupported(primary, "target-role-unknown") with { Companions = companions, Category = category, Description = description, DetailPath = detailPath, LookPath = lookPath, LookSuppliedRoles = suppliedRoles, LookOverriddenRoles = overriddenRoles, LookAuthority = lookAuthority };
        return new(primary, role, category, description, companions, lookPath, suppliedRoles, overriddenRoles, lookAuthority, detailPath, outfitSet, true, null,
            outfitSet ? intent?.MissingRoles ?? [] : Array.Empty<string>());
    }

    private static StyleShootV2TargetPlan Unsupported(string primary, string reason) => new(
        primary, "UNKNOWN", "", "the target product", Array.Empty<StyleShootV2Companion>(), null, null, null, null, null, false, false, reason, Array.Empty<string>());
}
