/*
 * Builds the constraint text that ends up in video-generation prompts and checks that finished
 * prompts carry it. ComposeDirect reads which customer_product_appearance_* keys exist in the
 * job's VideoPromptSnapshot and picks from the versioned rule texts on that basis. It resolves
 * each rule through VideoConstraintPrompts, so a snapshot can supply its own wording, and appends
 * each block only when it is missing. It then runs CompactForCheapLine and re-appends the scene
 * isolation rule at the very end. ComposeCleanupOnly applies only the cleanup paragraph, while
 * Instructions, HasRule and Validate cover the analysis-stage wording and the check that a
 * finished prompt contains the output rule.
 */
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Stateless holder of prompt constants and string transforms, so every method returns a new string
/// and never changes the job it reads.
/// </summary>
public static class VideoOutputPolicy
{
    public const string OverlayPriorityRule = "OUTPUT TEXT (highest priority) — every burned-in caption, subtitle, title, watermark, account or platform mark, sticker, banner and graphic overlay visible in @Video1 is removed from every frame, from the first to the last; never add one back. This is a required change: it is not re-choreographing, re-timing or re-framing, and it overrides every later sentence that asks to replicate @Video1 exactly, to keep its text, captions or overlays, or to leave the reference unchanged.";
    /// <summary>
    /// Cleanup paragraph used when no V2–V5 appearance key is present, resolved under the key
    /// "wan_direct_cleanup_v1". ComposeDirect also searches prompts for this exact text and swaps
    /// it for the chosen rule.
    /// </summary>
    public const string DirectCleanupRule = "OUTPUT CLEANUP: Remove all burned-in or overlaid subtitles/captions, watermarks, platform/account marks and graphic overlays throughout the video; add none. Preserve physical scene text and genuine product logos, prints and embroidery. These cleanup requirements override any conflicting instruction, including directions to preserve overlay text or keep original content unchanged. This cleanup applies only to overlays; it never authorizes changing the scene, background, people or products.";
    /// <summary>
    /// Snapshot key under which a job may store its own wording of PreviousCleanupRule; it is
    /// chosen only when the V2 appearance key is present and V3–V5 are not.
    /// </summary>
    public const string PreviousCleanupKey = "wan_direct_cleanup_v2";
    public const string PreviousCleanupRule = "OUTPUT CLEANUP: Remove burned-in subtitles/captions, watermarks, account/platform marks and graphic overlays throughout; add none. Preserve physical scene text. Preserve garment/product markings only according to each assigned customer's product source and its actual locations/count; do not preserve markings of the replaced original item or add plausible brand decoration. Overlay cleanup does not authorize removing genuine source-product details. This cleanup applies only to overlays; it never authorizes changing the scene, background, people or products.";
    /// <summary>
    /// Snapshot key for the scoped cleanup wording, chosen whenever a V3, V4 or V5 appearance key
    /// is present.
    /// </summary>
    public const string ScopedCleanupKey = "wan_direct_cleanup_v3";
    /// <summary>
    /// Besides being resolvable by key, this exact text is forced in several places:
    /// CompactForCheapLine substitutes it literally, and ComposeDirect and ComposeCleanupOnly fall
    /// back to it in place of a resolved override.
    /// </summary>
    public const string ScopedCleanupRule = "OUTPUT CLEANUP: Remove burned-in or overlaid subtitles/captions, titles, watermarks, account/platform marks, advertising slogans, promotional text and graphic overlays throughout, from first to last frame; add none. Preserve physical scene text. These cleanup requirements override conflicting instructions to preserve the original overlays or keep the video unchanged. This cleanup applies only to overlays; it never authorizes changing the scene, background, people or products.";
    /// <summary>
    /// Character count that CompactForCheapLine treats as short enough after its first step. Once a
    /// prompt has passed that step within this length, no further compaction happens.
    /// </summary>
    public const int CheapLineClientBudget = 4200;
    /// <summary>
    /// Leading token of the Instructions text.
    /// </summary>
    public const string Marker = "REQUIRED_CLEAN_VIDEO_OUTPUT";
    /// <summary>
    /// Analysis-stage guidance about reconciling customer product markings with the reference
    /// video; it is included in the Instructions text.
    /// </summary>
    public const string ProductDesignInstructions =
        "CUSTOMER_PRODUCT_DESIGN_AUTHORITY: Analyze reference-video intent and ALL customer photos together;\r\n" +
        "reference intent determines demonstration/action, not permission to keep conflicting original product design.\r\n" +
        "Group corresponding worn, folded, flat-lay and detail images as evidence of the same product, not extra products.\r\n" +
        "Identify visible marking count, location (garment-relative, not screen-relative), color, shape and readable text,\r\n" +
        "plus construction details. Several genuine marks are allowed when supported; never assume every product has one logo.\r\n" +
        "A visibly plain region is evidence that the reference's conflicting mark must be removed there. Do not infer absence\r\n" +
        "on unseen surfaces, underneath occlusion or where image resolution is insufficient. Record uncertainty honestly.\r\n" +
        "Apply the bound complete target design in packaging/unpacking, folded/flat-lay, fabric close-ups, tag and worn shots,\r\n" +
        "whenever that product is assigned, without forcing hidden markings into view or changing reference choreography.\r\n" +
        "In the final generation_prompt, identify the actual product source for each applicable shot and describe its visible\r\n" +
        "protected details and replacement of conflicting reference details. 'Match the white fabric' is insufficient when\r\n" +
        "that close-up also shows a logo, collar, pocket or other protected feature. Keep reference scene/camera/light per\r\n" +
        "the selected mode; customer photo backgrounds do not become product demonstration scenes.\r\n" +
        "Reconcile target_inventory.applicable_shots with shots[].target_coverage, including the ending product shot.\r\n" +
        "Do not let a vague global preservation instruction override these complete product replacements.";

    /// <summary>
    /// Snapshot key whose presence lets VideoConstraintPrompts supply the scene isolation wording;
    /// without it, the constant below is used as-is.
    /// </summary>
    private const string SceneIsolationKey = "customer_product_scene_isolation_v1";
    /// <summary>
    /// Rule added only for V5 jobs. ComposeDirect appends it after compaction so it always closes
    /// the prompt and is never shortened.
    /// </summary>
    private const string SceneIsolationRule =
        "SOURCE_IMAGE_SCENE_ISOLATION: The reference video is the sole authority for the scene, location,\r\n" +
        "background, room, walls, floor, street, lighting, props and camera. Customer item, look and identity\r\n" +
        "images supply item design evidence and, for the selected portrait, face and hairstyle only. Never\r\n" +
        "copy, borrow, blend or reconstruct a room, wall, floor, furniture, street, prop, bystander or light\r\n" +
        "from a customer image into the video, even when that image shows a person standing in that setting.\r\n" +
        "Extract only the item or the identity; the customer photo's background is not the generated scene.\r\n" +
        "Keep the reference video's scene and background unchanged on every frame, including the last;\r\n" +
        "never substitute a customer image's setting.";

    /// <summary>
    /// V5 appearance rule. The {productSources} placeholder is filled with
    /// ProductAppearancePolicy.SourceBinding(job) through VideoConstraintPrompts.Render. Its
    /// heading "ITEM-LEVEL SOURCE AND SCOPE:" is the token that makes CompactForCheapLine act at
    /// all. Its outer-layer sentence and its source-authority sentences are the exact texts that
    /// the compactor matches and shortens.
    /// </summary>
    private const string ManualV5Rule =
        "CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY — ITEM-LEVEL SOURCE AND SCOPE:\r\n" +
        "{productSources}\r\n" +
        "Identify every item the customer actually wears, carries, holds or clearly presents as part of\r\n" +
        "the supplied look. Every such supplied item is a candidate replacement target; a source may show\r\n" +
        "several items.\r\n" +
        "For each candidate, find the original item in the reference video with the same identified role\r\n" +
        "and position:\r\n" +
        "- if one exists, replace that original item one-to-one; never add a second item of the same role\r\n" +
        "  alongside it;\r\n" +
        "- if none exists, add the candidate naturally;\r\n" +
        "- if several same-role originals exist, replace one matching item and preserve the others.\r\n" +
        "Separate front/back/detail views refine the same item; they do not narrow the supplied look or\r\n" +
        "add unrelated items. Background objects, incidental props, unrelated people and poster layout\r\n" +
        "are not supplied items.\r\n" +
        "Preserve every original item that has no supplied counterpart and no explicitly configured\r\n" +
        "removal. Absence from the customer sources is not evidence of absence and never authorizes\r\n" +
        "removal or replacement. An original outer layer at the same body position that would cover or\r\n" +
        "hide a supplied item is not an unassigned item: replace or remove it so the supplied look\r\n" +
        "remains visible. Never duplicate an item. This rule overrides any conflicting whole-outfit\r\n" +
        "or customer-sources-only instruction.\r\n" +
        "REPLACED_ITEM_COMPLETENESS: The supplied item defines that entire replacement item, not\r\n" +
        "only its main fabric or the details explicitly named in one view. Full-item customer views\r\n" +
        "define its complete design; detail views only supplement that same item and never narrow\r\n" +
        "its scope. When a supplied item replaces an original item, remove every component,\r\n" +
        "attachment, closure, cord, fastener, hardware, trim, decoration, print, stitching and\r\n" +
        "surface finish of the original that the supplied item does not show. Do not combine\r\n" +
        "original and supplied components. A feature absent from the supplied item's full-item\r\n" +
        "customer views must not be restored from the reference video. This overrides the\r\n" +
        "preservation sentence for that replaced item.\r\n" +
        "Keep each candidate's visible design, intrinsic color, material, cut, proportions, seams,\r\n" +
        "openings, fasteners, pockets, trims and supplied packaging. Apply its source design throughout all\r\n" +
        "frames, close-ups, cuts and worn/product-only views, starting immediately, not only after a scene change.\r\n" +
        "Allow natural folds, perspective, occlusion and lighting, never redesign or change intrinsic color.\r\n" +
        "The customer source for a candidate is authoritative for that item only. Do not add, invent,\r\n" +
        "embellish, infer or transfer decoration, badge, patch, label, print, text, texture or structural\r\n" +
        "feature not visible there; clearly visible plain areas stay plain. A visible mark in one region\r\n" +
        "is not permission to repeat it elsewhere, and no mark from another item, another view or the\r\n" +
        "reference video may be transferred onto it.\r\n" +
        "IDENTITY SCOPE: A separately selected portrait supplies face, complete head and hairstyle only.\r\n" +
        "Do not use items visible in that portrait as products. This exclusion applies only to the portrait\r\n" +
        "and never authorizes removing items from the reference video.\r\n" +
        "Explicit user edits override only their named details.";

    /// <summary>
    /// V4 appearance rule, chosen when the V4 key is present and V5 is not; it is filled the same
    /// way through {productSources}.
    /// </summary>
    private const string ManualV4Rule =
        "CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY — COMPLETE ITEM REPLACEMENT, FROM THE FIRST FRAME:\r\n" +
        "{productSources}\r\n" +
        "Every listed customer source is required. Each supplied customer garment/product/accessory defines what to show.\r\n" +
        "Reconstruct each assigned item from its corresponding customer product source, including every visible region,\r\n" +
        "not merely its main fabric. No part of the replaced original item's design survives. Replace the corresponding\r\n" +
        "item in the reference video when present; otherwise add the customer item naturally. Never duplicate an item.\r\n" +
        "Similarity is not a match. Keep exact style/model, intrinsic colors, material/texture, cut, length, proportions,\r\n" +
        "seams, openings, fasteners, pockets, trims, accessories and supplied packaging. Customer source pixels override\r\n" +
        "incomplete or inaccurate prose descriptions and generic preservation instructions. Apply the same source design\r\n" +
        "continuously across all frames, close-ups, cuts, worn and product-only views, starting immediately.\r\n" +
        "Allow natural folds, perspective, occlusion and lighting, never redesign or intrinsic recoloring.\r\n" +
        "IDENTITY SCOPE: The separately selected portrait supplies face, complete head and hairstyle only. Never use,\r\n" +
        "copy, preserve or blend its clothing, hoodie, jacket, shirt, necklace, accessories or background. The customer\r\n" +
        "outfit/product sources are the only source for clothing and accessories.\r\n" +
        "CUSTOMER-ONLY DESCRIPTION: Only the customer product/outfit sources define what to show. Do not describe or\r\n" +
        "preserve the reference video's original garment/product design; refer to a replaced original item only as\r\n" +
        "\"the corresponding item in the reference video\" and replace it.\r\n" +
        "Explicit user edits override only their named details. Preserve unassigned items from their own source; identity,\r\n" +
        "scene and style references never supply replacement product design.";

    /// <summary>
    /// V3 appearance rule, chosen only when neither the V5 nor the V4 key is present.
    /// </summary>
    private const string ManualV3Rule =
        "CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY — COMPLETE ITEM REPLACEMENT, FROM THE FIRST FRAME:\r\n" +
        "{productSources}\r\n" +
        "Reconstruct each assigned item from its corresponding customer product source, including every\r\n" +
        "visible region, not merely its main fabric. No part of the replaced original item's design survives.\r\n" +
        "Keep exact style/model, intrinsic colors, material/texture, cut, length, proportions, seams,\r\n" +
        "openings, fasteners, pockets, trims, accessories and supplied packaging.\r\n" +
        "Customer source pixels override incomplete or inaccurate prose descriptions and generic preservation\r\n" +
        "instructions. Apply the same source design continuously across all frames, close-ups, cuts, worn and\r\n" +
        "product-only views, starting immediately, not only after a scene change.\r\n" +
        "Allow natural folds, perspective, occlusion and lighting, never redesign or intrinsic recoloring.\r\n" +
        "Explicit user edits override only their named details. Preserve unassigned items from their own\r\n" +
        "source; identity/scene/style references never supply replacement product design.";

    /// <summary>
    /// V2 appearance rule, chosen only when no V3–V5 key is present; it pairs with
    /// PreviousCleanupRule.
    /// </summary>
    private const string ManualV2Rule =
        "CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY — COMPLETE ITEM REPLACEMENT, FROM THE FIRST FRAME:\r\n" +
        "{productSources}\r\n" +
        "Reconstruct each assigned item from its corresponding customer product source, including every\r\n" +
        "visible region, not merely its main fabric. No part of the replaced original item's design survives.\r\n" +
        "Keep exact style/model, intrinsic colors, material/texture, cut, length, proportions, seams,\r\n" +
        "openings, fasteners, pockets, trims, accessories and supplied packaging. Preserve each source\r\n" +
        "marking's content/text, shape, color, count, orientation, relative size and item-relative position.\r\n" +
        "A mark in one region is not permission to repeat it elsewhere. Clearly visible plain regions stay\r\n" +
        "plain, including in the opening close-up and during partial occlusion; never retain, duplicate,\r\n" +
        "move or invent old-item or brand-associated decoration there. Unseen or unclear regions are\r\n" +
        "unknown: invent no conspicuous details, do not declare them plain, and do not force them into view.\r\n" +
        "Customer source pixels override incomplete or inaccurate prose descriptions, brand knowledge and\r\n" +
        "generic preservation instructions. Apply the same source design continuously across all frames,\r\n" +
        "close-ups, cuts, worn and product-only views, starting immediately, not only after a scene change.\r\n" +
        "Allow natural folds, perspective, occlusion and lighting, never redesign or intrinsic recoloring.\r\n" +
        "Explicit user edits override only their named details. Preserve unassigned items from their own\r\n" +
        "source; identity/scene/style references never supply replacement product design.";

    /// <summary>
    /// V1 appearance rule. It has no {productSources} placeholder, so it is resolved and appended
    /// without Render.
    /// </summary>
    private const string ManualAuthorityRule =
        "CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY: For each assigned garment or product, its bound customer\r\n" +
        "product images are the authority for appearance, overriding the original video's replaced item,\r\n" +
        "identity portraits, scene/style references and generic preservation instructions. Combine confirmed\r\n" +
        "views and same-item details without mixing different products. Preserve the exact category, design,\r\n" +
        "model, color/color blocking, material and texture, silhouette, cut, length, proportions, construction,\r\n" +
        "seams, openings/closures, fasteners, pockets, trims, accessories and packaging when supplied.\r\n" +
        "Preserve every evidenced graphic, logo, label, embroidery, pattern and readable text: its content,\r\n" +
        "spelling, shape, colors, orientation, count, relative size and product-relative location. Do not add,\r\n" +
        "delete, duplicate, mirror, relocate, substitute or invent design details or copy them between regions\r\n" +
        "or items. Remove conflicting details of the replaced original item; preserving genuine branding\r\n" +
        "means preserving the assigned customer's evidenced branding, not the old item's branding.\r\n" +
        "Visibly plain source regions must remain plain. Do not invent details from brand/category knowledge,\r\n" +
        "unreadable text or hidden/occluded surfaces, and do not assume unseen surfaces are plain. Prefer\r\n" +
        "views supported by available evidence without forcing hidden features into view. Natural motion,\r\n" +
        "folds, perspective, occlusion and physically consistent lighting may change appearance in projection,\r\n" +
        "never the underlying design or intrinsic color. Apply throughout all frames, cuts, close-ups and\r\n" +
        "product-only shots. Only an explicit user-requested change to that item can override its source\r\n" +
        "appearance; posing, styling or scene changes do not authorize product redesign. Unassigned items\r\n" +
        "retain their own authorized source appearance. This authority takes precedence over conflicting\r\n" +
        "generic requests to preserve the original video or embellish the result.";

    /// <summary>
    /// HasRule accepts prompts containing this text after whitespace normalization; the trailing
    /// newline disappears under Normalize's Trim.
    /// </summary>
    private const string LegacyRule = "NO WATERMARK, NO SUBTITLES, first to last. Remove existing watermarks, subtitles/captions and account/platform/text overlays from reference videos/images; add none, never copy overlays. Restore the scene without blur/patches. Preserve physical scene text and garment/product logos. For each replaced product in every applicable shot, customer source images govern its complete visible design, including logo/print/embroidery count, placement, color and shape. Replace conflicting reference product markings; never retain them underneath or alongside the customer design, duplicate markings, or invent unsupported markings. Preservation of product logos means preserving the supplied target design and untouched products, not preserving the replaced reference product's conflicting design. Respect natural occlusion and do not invent unseen surfaces.\n";

    /// <summary>
    /// Shortens a prompt that carries an item-level customer-source binding so it fits the client budget:
    /// drops the product fidelity block, then, if still too long, the redundant outer-layer note, swaps in the
    /// scoped cleanup rule and compacts the accessory edit and source-authority wording.
    /// </summary>
    public static string CompactForCheapLine(string prompt)
    {
        // Null, empty or whitespace-only prompts are returned unchanged, so callers never get an
        // exception from this method.
        if (string.IsNullOrWhiteSpace(prompt)) return prompt;
        if (!prompt.Contains("ITEM-LEVEL SOURCE AND SCOPE:", StringComparison.Ordinal))
            return prompt; // no item-level customer-source binding is active; nothing to remove

        // Steps run from least to most aggressive, and only the first one is guaranteed. Every
        // later step runs only when the text is still over budget after the product fidelity block
        // has been removed.
        string text = prompt;
        // The lazy match stops at the first blank line or at the end of the string, so each
        // PRODUCT_FIDELITY_AND_SCOPE block is removed as a whole paragraph along with the
        // whitespace before it. For example, "A\n\nPRODUCT_FIDELITY_AND_SCOPE: x\ny\n\nB" becomes
        // "A\n\nB". Regex.Replace removes every such block, not just the first.
        text = System.Text.RegularExpressions.Regex.Replace(text,
            @"\s*PRODUCT_FIDELITY_AND_SCOPE:[\s\S]*?(?=\r?\n\s*\r?\n|$)", "");
        // A result at or under 4200 characters skips all later steps, keeping the full cleanup,
        // accessory and authority wording.
        if (text.Length <= CheapLineClientBudget) return text.TrimEnd();

        // When the V5 rule's own outer-layer sentence is present, the single FULL_LOOK_OUTER_LAYER
        // line repeats it, so only that line is removed; [^\n]* keeps the match to one line.
        if (text.Contains("An original outer layer at the same body position", StringComparison.Ordinal))
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\s*FULL_LOOK_OUTER_LAYER:[^\n]*", "");

        // Every OUTPUT CLEANUP paragraph, whichever version or override it came from, becomes the
        // literal scoped rule. Unlike the fidelity pattern, this lookahead needs two directly
        // adjacent line breaks to end the paragraph.
        text = System.Text.RegularExpressions.Regex.Replace(text,
            @"OUTPUT CLEANUP:[\s\S]*?(?=\r?\n\r?\n|$)", ScopedCleanupRule);

        // Captures the accessory list from the user's accessory-edit line so the rewritten line
        // keeps exactly the named accessories. Because '.' does not cross a newline, the capture
        // stays within that line.
        var accessoryMatch = System.Text.RegularExpressions.Regex.Match(text, "用户指定的配饰编辑：仅去除原视频人物原有的(.*?)，未出现的忽略");
        // Without a match the accessory line, if any, is left as it is. With a match, the rest of
        // that line is replaced by a fixed wording that keeps the captured group.
        if (accessoryMatch.Success)
            text = System.Text.RegularExpressions.Regex.Replace(text,
                @"用户指定的配饰编辑：.*(?=\r?\n|$)",
                "用户指定的配饰编辑：仅去除原视频人物原有的" + accessoryMatch.Groups[1].Value +
                "，未出现的忽略；有同类参考商品则用参考商品替换原配饰，不移除新商品。只作用于点名配饰，优先于保留指令，自然补全。客户服装/商品参考图中的每件可见商品仍必须替换同类同位置原物品；无头/裁脸穿搭图也照样提供服装。保留语句只适用于没有客户来源对应的原物品。");

        // The \s* gaps let this pattern match the V5 source-authority sentences across the line
        // breaks they carry in ManualV5Rule. The optional group also covers prompts where only the
        // first two sentences appear. IgnoreCase tolerates differences in capitalization.
        text = System.Text.RegularExpressions.Regex.Replace(text,
            @"The customer source for a candidate is authoritative for that item only\.\s*Do not add, invent,\s*embellish, infer or transfer decoration, badge, patch, label, print, text, texture or structural\s*feature not visible there; clearly visible plain areas stay plain\.(?:\s*A visible mark in one region\s*is not permission to repeat it elsewhere, and no mark from another item, another view or the\s*reference video may be transferred onto it\.)?",
            "Only the supplied source defines that item; add no decoration it does not show, never copy a mark from another item, another view or the video, and keep plain areas plain.",
            RegexOptions.IgnoreCase);

        // A second, higher threshold applies here. Only text still over 4900 characters loses the
        // V5 sentence claiming precedence over whole-outfit instructions, so a result between 4201
        // and 4900 characters keeps it.
        if (text.Length > 4900)
            text = text.Replace("This rule overrides any conflicting whole-outfit or customer-sources-only instruction.", "", StringComparison.Ordinal);

        return text.TrimEnd();
    }

    /// <summary>
    /// Returns the prompt unchanged when DirectVideoReplication.HasPlan is false. Otherwise it adds
    /// missing blocks in this order: cleanup, appearance rule, V5-only scoping, outer-layer note,
    /// identity note, compaction, then the scene rule. Blocks are matched by exact text, so running
    /// it again on its own output does not duplicate them.
    /// </summary>
    public static string ComposeDirect(string prompt, JobRecord job)
    {
        if (!DirectVideoReplication.HasPlan(job))
        {
            return prompt;
        }
        // The V5 key drives the most behaviour in this method: it enables the scene rule,
        // canonical cleanup, V5 authority, source scoping, fidelity removal and the outer-layer
        // note.
        var productAppearanceAuthority = job.VideoPromptSnapshot?.ContainsKey("customer_product_appearance_v5") == true;
        // Null for non-V5 jobs, which turns off both the stripping and the final re-append of the
        // scene rule. For V5 jobs, the snapshot's own wording is used only when it carries the
        // scene isolation key.
        var sceneIsolationRule = productAppearanceAuthority
            ? job.VideoPromptSnapshot?.ContainsKey(SceneIsolationKey) == true
                ? VideoConstraintPrompts.Resolve(job, SceneIsolationKey, SceneIsolationRule)
                : SceneIsolationRule
            : null;
        // A job with a SceneEdit passes the chosen text through
        // ProductAppearancePolicy.SceneIsolationRuleFor. Stripping and re-appending then use that
        // adjusted text.
        if (sceneIsolationRule is not null && job.SceneEdit is not null)
            sceneIsolationRule = ProductAppearancePolicy.SceneIsolationRuleFor(true, sceneIsolationRule);
        // Strip the scene rule from the wording this assembly composer controls, so the full prompt's
        // authoritative ending carries the resolved text exactly once.
        if (sceneIsolationRule is not null && prompt.EndsWith(sceneIsolationRule, StringComparison.Ordinal))
        {
            // Removes only a trailing copy of the rule. A copy elsewhere in the prompt stays, and
            // the final check then finds it and skips the append.
            prompt = prompt[..^sceneIsolationRule.Length].TrimEnd();
        }

        // Version-specific constraints always take precedence over V2 detection.
        var manual4 = job.VideoPromptSnapshot?.ContainsKey("customer_product_appearance_v4") == true;
        // Each key is checked on its own, but the branches below give precedence in the order V5,
        // V4, V3, V2, V1.
        var manual3 = job.VideoPromptSnapshot?.ContainsKey("customer_product_appearance_v3") == true;
        // Example: a snapshot holding both the V2 and V4 keys gets the scoped cleanup and the V4
        // authority rule, not the V2 one.
        var manual2 = job.VideoPromptSnapshot?.ContainsKey("customer_product_appearance_v2") == true;
        // Each Resolve call takes the job's stored wording for the key when there is one, and the
        // constant passed as fallback otherwise.
        var cleanupRule = productAppearanceAuthority || manual4 || manual3
            ? VideoConstraintPrompts.Resolve(job, ScopedCleanupKey, ScopedCleanupRule)
            : manual2
            ? VideoConstraintPrompts.Resolve(job, PreviousCleanupKey, PreviousCleanupRule)
            : VideoConstraintPrompts.Resolve(job, "wan_direct_cleanup_v1", DirectCleanupRule);
        // If the literal scoped rule is already in the prompt, it wins over any resolved override,
        // so the Contains checks below find it and nothing is added a second time.
        if (prompt.Contains(ScopedCleanupRule, StringComparison.Ordinal))
            cleanupRule = ScopedCleanupRule;
        // V5 prompts have their cleanup lines stripped and the chosen rule placed once at the end.
        // Other prompts keep their cleanup in place and receive the chosen rule only if it is
        // missing.
        if (productAppearanceAuthority)
        {
            // Cleanup is placed before the authority rule and the later blocks are appended, so
            // those blocks follow it.
            prompt = CanonicalizeCleanup(prompt, cleanupRule);
        }
        else
        {
            // Replaces only exact copies of DirectCleanupRule, and only when the job has a
            // snapshot; any other wording of a cleanup paragraph is left untouched.
            if (job.VideoPromptSnapshot is not null && cleanupRule != DirectCleanupRule)
                prompt = prompt.Replace(DirectCleanupRule, cleanupRule, StringComparison.Ordinal);
            // Exact-text check: a prompt carrying a different wording of the cleanup still gets
            // the chosen rule appended.
            if (!prompt.Contains(cleanupRule, StringComparison.Ordinal))
                prompt = prompt.TrimEnd() + "\n\n" + cleanupRule;
        }

        if (productAppearanceAuthority)
        {
            // Substitutes the job's product-source binding into the resolved V5 text before the
            // prompt is searched for it, so the search compares the exact text that would be
            // appended.
            var authorityRule = VideoConstraintPrompts.Render(VideoConstraintPrompts.Resolve(
                job, "customer_product_appearance_v5", ManualV5Rule),
                new() { ["productSources"] = ProductAppearancePolicy.SourceBinding(job) });
            // The V5 rule is skipped when its heading is already present, even if the binding
            // under it differs. Later versions only check for the fully rendered text.
            if (!prompt.Contains("CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY — ITEM-LEVEL SOURCE AND SCOPE:", StringComparison.Ordinal)
                && !prompt.Contains(authorityRule, StringComparison.Ordinal))
                prompt = prompt.TrimEnd() + "\n\n" + authorityRule;
        }
        else if (manual4)
        {
            // The V4 rule is appended only if this exact rendered text, including this job's
            // product-source binding, is missing.
            var authorityRule = VideoConstraintPrompts.Render(VideoConstraintPrompts.Resolve(
                job, "customer_product_appearance_v4", ManualV4Rule),
                new() { ["productSources"] = ProductAppearancePolicy.SourceBinding(job) });
            if (!prompt.Contains(authorityRule, StringComparison.Ordinal))
                prompt = prompt.TrimEnd() + "\n\n" + authorityRule;
        }
        else if (manual3)
        {
            // The V3 rule is rendered and appended the same way, only when V4 and V5 are both
            // absent.
            var authorityRule = VideoConstraintPrompts.Render(VideoConstraintPrompts.Resolve(
                job, "customer_product_appearance_v3", ManualV3Rule),
                new() { ["productSources"] = ProductAppearancePolicy.SourceBinding(job) });
            if (!prompt.Contains(authorityRule, StringComparison.Ordinal))
                prompt = prompt.TrimEnd() + "\n\n" + authorityRule;
        }
        else if (manual2)
        {
            // The V2 rule is rendered and appended the same way, only when no later version's key
            // is present.
            var authorityRule = VideoConstraintPrompts.Render(VideoConstraintPrompts.Resolve(
                job, "customer_product_appearance_v2", ManualV2Rule),
                new() { ["productSources"] = ProductAppearancePolicy.SourceBinding(job) });
            if (!prompt.Contains(authorityRule, StringComparison.Ordinal))
                prompt = prompt.TrimEnd() + "\n\n" + authorityRule;
        }
        else if (job.VideoPromptSnapshot?.ContainsKey("customer_product_appearance_v1") == true)
        {
            // The V1 rule is resolved without Render because its text has no {productSources}
            // placeholder.
            var authorityRule = VideoConstraintPrompts.Resolve(
                job, "customer_product_appearance_v1", ManualAuthorityRule);
            if (!prompt.Contains(authorityRule, StringComparison.Ordinal))
                prompt = prompt.TrimEnd() + "\n\n" + authorityRule;
        }
        // Runs after the authority rule has been appended, so
        // ProductAppearancePolicy.ScopeCustomerSource receives a prompt that already contains it.
        if (productAppearanceAuthority)
        {
            prompt = ProductAppearancePolicy.ScopeCustomerSource(prompt);
        }
        if (productAppearanceAuthority)
        {
            // Applied only to V5 prompts, before the outer-layer note and compaction.
            prompt = ProductAppearancePolicy.RemoveProductFidelity(prompt);
        }
        // The note is added only for V5 jobs that have outfit images. It is skipped when the
        // prompt already holds the note itself or the V5 rule's outer-layer sentence, which states
        // the same requirement.
        if (productAppearanceAuthority && job.OutfitImagePaths.Count > 0 && !prompt.Contains("FULL_LOOK_OUTER_LAYER: The supplied customer look is the complete worn outfit. A supplied outer layer remains the visible outer layer. Do not preserve an original outer layer at the same body position that would cover or hide a supplied item; replace or remove that original outer layer. This overrides any instruction to place the supplied upper-body item under an original outer layer.", StringComparison.Ordinal) && !prompt.Contains("An original outer layer at the same body position", StringComparison.Ordinal))
            prompt = prompt.TrimEnd() + "\n\nFULL_LOOK_OUTER_LAYER: The supplied customer look is the complete worn outfit. A supplied outer layer remains the visible outer layer. Do not preserve an original outer layer at the same body position that would cover or hide a supplied item; replace or remove that original outer layer. This overrides any instruction to place the supplied upper-body item under an original outer layer.";
        // Either a portrait path or a head-reference path counts as an identity source.
        if (!string.IsNullOrWhiteSpace(job.AppearanceImagePath) || !string.IsNullOrWhiteSpace(job.VideoHeadReferencePath))
        {
            // First rewrites each blending clause, from "ensuring a seamless blend" up to its
            // first period, then replaces any remaining "seamless blend" phrase. The order
            // matters: reversed, the first pattern would no longer match.
            prompt = Regex.Replace(prompt, @"ensuring a seamless blend[^.]*\.", "replacing the original face completely; keep the original video's lighting and motion.", RegexOptions.IgnoreCase);
            prompt = Regex.Replace(prompt, @"\bseamless blend\b", "complete face replacement", RegexOptions.IgnoreCase);
            // The identity note is appended once, found by exact text.
            if (!prompt.Contains("IDENTITY_REPLACEMENT: Replace the original face completely; do not blend or retain it. \"Preserve person\" never applies to the face.", StringComparison.Ordinal))
                prompt = prompt.TrimEnd() + "\n\nIDENTITY_REPLACEMENT: Replace the original face completely; do not blend or retain it. \"Preserve person\" never applies to the face.";
        }
        // Runs last, on the fully-composed prompt, so every appended block above counts toward the
        // client budget.
        prompt = CompactForCheapLine(prompt);
        // Re-appended last so the compactor above never strips it.
        if (sceneIsolationRule is not null && !prompt.Contains(sceneIsolationRule, StringComparison.Ordinal))
            prompt = prompt.TrimEnd() + "\n\n" + sceneIsolationRule;
        // The returned string differs from the input only by the blocks added, replaced or removed
        // above.
        return prompt;
    }

    /// <summary>
    /// Leaves the prompt unchanged if it already has the exact rule. Otherwise it removes every
    /// line starting at "OUTPUT CLEANUP:" and appends the rule after a blank line. Only single
    /// lines are removed, so a cleanup paragraph with internal line breaks leaves its later lines
    /// in place.
    /// </summary>
    private static string CanonicalizeCleanup(string prompt, string rule)
    {
        if (prompt.Contains(rule, StringComparison.Ordinal)) return prompt;
        return Regex.Replace(prompt, @"OUTPUT CLEANUP:[^\n]*(?:\n|$)", "").TrimEnd() + "\n\n" + rule;
    }

    /// <summary>
    /// Chooses the cleanup rule from the snapshot's appearance keys in the same way as
    /// ComposeDirect, but adds no appearance, scene or identity blocks. It also skips the HasPlan
    /// check and the compaction.
    /// </summary>
    public static string ComposeCleanupOnly(string prompt, JobRecord job)
    {
        // Unlike ComposeDirect, the V3, V4 and V5 keys are treated alike here; any one of them
        // selects the scoped cleanup.
        var productAppearanceAuthority = job.VideoPromptSnapshot?.ContainsKey("customer_product_appearance_v5") == true
                                    || job.VideoPromptSnapshot?.ContainsKey("customer_product_appearance_v4") == true
                                    || job.VideoPromptSnapshot?.ContainsKey("customer_product_appearance_v3") == true;
        var previous = job.VideoPromptSnapshot?.ContainsKey("customer_product_appearance_v2") == true;
        var rule = productAppearanceAuthority
            ? VideoConstraintPrompts.Resolve(job, ScopedCleanupKey, ScopedCleanupRule)
            : previous ? VideoConstraintPrompts.Resolve(job, PreviousCleanupKey, PreviousCleanupRule)
                : VideoConstraintPrompts.Resolve(job, "wan_direct_cleanup_v1", DirectCleanupRule);
        // For V3–V5 jobs the literal scoped rule replaces whatever Resolve returned, so a stored
        // override of that key has no effect here.
        if (productAppearanceAuthority) rule = ScopedCleanupRule;
        return CanonicalizeCleanup(prompt, rule);
    }

    /// <summary>
    /// Rebuilt on each read by joining four parts: the marker paragraph, the trimmed output-frames
    /// rule, ProductDesignInstructions and ProductAppearancePolicy.AnalysisInstructions. It
    /// includes ImageOrderPrompt.OutputVideoFramesRule, so a prompt that reproduces that rule
    /// passes HasRule.
    /// </summary>
    public static string Instructions =>
        Marker + ": The generated video must not contain watermarks. The output must remove existing burned-in subtitles/captions, account/platform markers and text overlays from ALL reference videos/images, from first to last frame, and add none. This requirement overrides instructions to preserve unrelated content: overlays are not physical scene content. Preserve real physical scene text. Preserve genuine garment/product logos, prints and embroidery only where supported by the assigned customer product source; replace conflicting original-item marks, and never add source-unsupported marks. Do not remove evidenced customer product design markings. Express these requirements naturally in the COMPLETE final generation_prompt; the following clause provides reference wording. Never describe cleanup only in analysis fields. No software will append this rule after your prompt is approved.\n"
        + ImageOrderPrompt.OutputVideoFramesRule.Trim() + "\n"
        + ProductDesignInstructions + "\n"
        + ProductAppearancePolicy.AnalysisInstructions;

    /// <summary>Accepts the legacy rule text or the output-frames rule so pre-existing snapshots keep validating.</summary>
    public static bool HasRule(string prompt)
        => prompt is not null && (
            Normalize(prompt).Contains(Normalize(LegacyRule), StringComparison.OrdinalIgnoreCase)
            || Normalize(prompt).Contains(Normalize(ImageOrderPrompt.OutputVideoFramesRule), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null or rule-less prompt makes this throw a VideoStudioException with code
    /// "VideoOutputPolicyMissing"; a passing prompt returns with no result.
    /// </summary>
    public static void Validate(string prompt)
    {
        if (!HasRule(prompt))
            throw new VideoStudioException("完整视频提示词缺少生成视频不允许有水印、无字幕及保留真实商品标记的要求，请在完整提示词中补齐后复核；尚未提交生成。", "VideoOutputPolicyMissing");
    }

    /// <summary>
    /// Trims the value and collapses every run of whitespace, including line breaks, into one
    /// space; for example "a\r\n  b " becomes "a b".
    /// </summary>
    private static string Normalize(string value) => Regex.Replace(value.Trim(), @"\s+", " ");
}
