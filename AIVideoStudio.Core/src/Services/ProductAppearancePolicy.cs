/*
 * Supplies the fixed English directives that steer product-replacement video prompts, covering
 * product appearance, scope, scene isolation and identity, plus pure string helpers that fill,
 * rewrite or normalise them. Several rule texts carry a {productSources} placeholder.
 * AnalysisInstructions and SafeAnalysisInstructions fill it with one fixed sentence and append
 * SourceEvidenceInstructions. SourceBinding turns a job's image counts into @ImageN source
 * aliases. ScopeCustomerSource and SceneIsolationRuleFor rewrite individual sentences by regex,
 * and CanonicalizeProductFidelity and RemoveProductFidelity add or strip the trailing fidelity
 * paragraph. No mutable state is shared, so each call depends only on its arguments, the job it
 * reads and these constants.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>
/// A static holder of prompt text; every member is a constant or a method whose result is computed
/// from its inputs, so nothing needs initialising and calls can happen in any order or
/// concurrently.
/// </summary>
public static class ProductAppearancePolicy
{
    /// <summary>Replay sentinel. New jobs carry this key; legacy jobs carry none.</summary>
    public const string Key = "customer_product_appearance_v1";

    /// <summary>The single legacy sentence that declared customer sources the only source.</summary>
    public const string LegacyCustomerOnlySentence =
        "The customer outfit/product sources are the only source for clothing and accessories.";

    /// <summary>
    /// Inserted where the legacy declaration stood. Everything the video itself shows is
    /// preserved: anything the reference shows beyond the supplied images passes through
    /// unchanged rather than being treated as an error.
    /// </summary>
    public const string CustomerSourceScopeRule =
        "The supplied customer outfit/product sources define only the products they actually "
        + "show. Preserve every other original clothing layer, accessory and prop; do not remove "
        + "or replace an original item merely because it is absent from the customer sources.";

    /// <summary>
    /// Inserted where the legacy customer-only description stood, so the emitted prompt
    /// describes only the target product and preserves every other original item.
    /// </summary>
    public const string TargetOnlyDescriptionRule =
        "TARGET-ONLY DESCRIPTION: Only the supplied products are replacement targets. Do not "
        + "describe or preserve the replaced original item's design; refer to it only as \"the "
        + "corresponding item in the reference video\" and replace it. Preserve every other "
        + "original clothing layer, accessory and prop.";

    /// <summary>
    /// Appended after every source-design rule and marked as the final authority.
    /// </summary>
    public const string ProductFidelityRule =
        "PRODUCT_FIDELITY_AND_SCOPE: The appearance and details of every supplied customer item "
        + "are only those visible in its own reference images. Do not add, invent, embellish, "
        + "infer or subjectively fill any decoration, badge, patch, label, print, text, "
        + "texture, color, seam, fastening or structural feature not visible there; keep "
        + "clearly visible plain areas plain. Only supplied customer items and explicitly "
        + "configured removals or explicit user edits are edit targets. Preserve every "
        + "other original product, item, layer, accessory, prop, person, scene, action, "
        + "camera and framing; absence from the customer sources never authorizes removal "
        + "or replacement. This rule overrides any conflicting \"entire outfit\" or "
        + "\"customer sources only\" instruction.";

    /// <summary>
    /// One line with no CRLF breaks. It enforces that a supplied upper-body item stays visible by
    /// removing an original covering layer at the same body position, and it states that it
    /// overrides any under-layer placement wording.
    /// </summary>
    public const string FullLookOuterLayerRule =
        "FULL_LOOK_OUTER_LAYER: The supplied customer look is the complete worn outfit. A supplied "
        + "outer layer remains the visible outer layer. Do not preserve an original outer layer at "
        + "the same body position that would cover or hide a supplied item; replace or remove that "
        + "original outer layer. This overrides any instruction to place the supplied upper-body "
        + "item under an original outer layer.";

    /// <summary>
    /// A short standalone identity directive. Unlike the identity sections inside SafeRule and
    /// GenericRule, it only demands full face replacement and says "preserve person" never covers
    /// the face.
    /// </summary>
    public const string IdentityReplacementRule =
        "IDENTITY_REPLACEMENT: Replace the original face completely; do not blend or retain it. "
        + "\"Preserve person\" never applies to the face.";

    /// <summary>
    /// The only appearance rule here without a {productSources} placeholder, so it needs no
    /// substitution and can be emitted as is. Its lines end in CRLF, which the regexes in this
    /// class tolerate through \s.
    /// </summary>
    public const string Rule =
        "CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY: For each assigned garment or product, its bound customer\r\n"
        + "product images are the authority for appearance, overriding the original video's replaced item,\r\n"
        + "identity portraits, scene/style references and generic preservation instructions. Combine confirmed\r\n"
        + "views and same-item details without mixing different products. Preserve the exact category, design,\r\n"
        + "model, color/color blocking, material and texture, silhouette, cut, length, proportions, construction,\r\n"
        + "seams, openings/closures, fasteners, pockets, trims, accessories and packaging when supplied.\r\n"
        + "Preserve every evidenced graphic, logo, label, embroidery, pattern and readable text: its content,\r\n"
        + "spelling, shape, colors, orientation, count, relative size and product-relative location. Do not add,\r\n"
        + "delete, duplicate, mirror, relocate, substitute or invent design details or copy them between regions\r\n"
        + "or items. Remove conflicting details of the replaced original item; preserving genuine branding\r\n"
        + "means preserving the assigned customer's evidenced branding, not the old item's branding.\r\n"
        + "Visibly plain source regions must remain plain. Do not invent details from brand/category knowledge,\r\n"
        + "unreadable text or hidden/occluded surfaces, and do not assume unseen surfaces are plain. Prefer\r\n"
        + "views supported by available evidence without forcing hidden features into view. Natural motion,\r\n"
        + "folds, perspective, occlusion and physically consistent lighting may change appearance in projection,\r\n"
        + "never the underlying design or intrinsic color. Apply throughout all frames, cuts, close-ups and\r\n"
        + "product-only shots. Only an explicit user-requested change to that item can override its source\r\n"
        + "appearance; posing, styling or scene changes do not authorize product redesign. Unassigned items\r\n"
        + "retain their own authorized source appearance. This authority takes precedence over conflicting\r\n"
        + "generic requests to preserve the original video or embellish the result.";

    /// <summary>
    /// Only a string constant. Nothing in this class reads it or ties it to PreviousRule beyond the
    /// shared name prefix.
    /// </summary>
    public const string PreviousKey = "customer_product_appearance_v2";

    /// <summary>
    /// A template: the {productSources} line must be replaced by the caller before use, or the
    /// braces reach the prompt verbatim. It differs from CurrentRule by adding the
    /// marking-preservation and plain-region sentences.
    /// </summary>
    public const string PreviousRule =
        "CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY — COMPLETE ITEM REPLACEMENT, FROM THE FIRST FRAME:\r\n"
        + "{productSources}\r\n"
        + "Reconstruct each assigned item from its corresponding customer product source, including every\r\n"
        + "visible region, not merely its main fabric. No part of the replaced original item's design survives.\r\n"
        + "Keep exact style/model, intrinsic colors, material/texture, cut, length, proportions, seams,\r\n"
        + "openings, fasteners, pockets, trims, accessories and supplied packaging. Preserve each source\r\n"
        + "marking's content/text, shape, color, count, orientation, relative size and item-relative position.\r\n"
        + "A mark in one region is not permission to repeat it elsewhere. Clearly visible plain regions stay\r\n"
        + "plain, including in the opening close-up and during partial occlusion; never retain, duplicate,\r\n"
        + "move or invent old-item or brand-associated decoration there. Unseen or unclear regions are\r\n"
        + "unknown: invent no conspicuous details, do not declare them plain, and do not force them into view.\r\n"
        + "Customer source pixels override incomplete or inaccurate prose descriptions, brand knowledge and\r\n"
        + "generic preservation instructions. Apply the same source design continuously across all frames,\r\n"
        + "close-ups, cuts, worn and product-only views, starting immediately, not only after a scene change.\r\n"
        + "Allow natural folds, perspective, occlusion and lighting, never redesign or intrinsic recoloring.\r\n"
        + "Explicit user edits override only their named details. Preserve unassigned items from their own\r\n"
        + "source; identity/scene/style references never supply replacement product design.";

    /// <summary>
    /// Like the other keys, a plain identifier string with the shared customer_product_appearance_
    /// prefix. No method here branches on it.
    /// </summary>
    public const string CurrentKey = "customer_product_appearance_v3";

    /// <summary>
    /// The original v3 directive.
    /// </summary>
    public const string CurrentRule =
        "CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY — COMPLETE ITEM REPLACEMENT, FROM THE FIRST FRAME:\r\n"
        + "{productSources}\r\n"
        + "Reconstruct each assigned item from its corresponding customer product source, including every\r\n"
        + "visible region, not merely its main fabric. No part of the replaced original item's design survives.\r\n"
        + "Keep exact style/model, intrinsic colors, material/texture, cut, length, proportions, seams,\r\n"
        + "openings, fasteners, pockets, trims, accessories and supplied packaging.\r\n"
        + "Customer source pixels override incomplete or inaccurate prose descriptions and generic preservation\r\n"
        + "instructions. Apply the same source design continuously across all frames, close-ups, cuts, worn and\r\n"
        + "product-only views, starting immediately, not only after a scene change.\r\n"
        + "Allow natural folds, perspective, occlusion and lighting, never redesign or intrinsic recoloring.\r\n"
        + "Explicit user edits override only their named details. Preserve unassigned items from their own\r\n"
        + "source; identity/scene/style references never supply replacement product design.";
    /// <summary>
    /// A key string only. SafeRule and SafeAnalysisInstructions are used without any check against
    /// it.
    /// </summary>
    public const string SafeKey = "customer_product_appearance_v4";

    /// <summary>Historical v4 executable policy; corrected further by the generic binding.</summary>
    public const string SafeRule =
        "CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY — COMPLETE ITEM REPLACEMENT, FROM THE FIRST FRAME:\r\n"
        + "{productSources}\r\n"
        + "Every listed customer source is required. Each supplied customer garment/product/accessory defines what to show.\r\n"
        + "Reconstruct each assigned item from its corresponding customer product source, including every visible region,\r\n"
        + "not merely its main fabric. No part of the replaced original item's design survives. Replace the corresponding\r\n"
        + "item in the reference video when present; otherwise add the customer item naturally. Never duplicate an item.\r\n"
        + "Similarity is not a match. Keep exact style/model, intrinsic colors, material/texture, cut, length, proportions,\r\n"
        + "seams, openings, fasteners, pockets, trims, accessories and supplied packaging. Customer source pixels override\r\n"
        + "incomplete or inaccurate prose descriptions and generic preservation instructions. Apply the same source design\r\n"
        + "continuously across all frames, close-ups, cuts, worn and product-only views, starting immediately.\r\n"
        + "Allow natural folds, perspective, occlusion and lighting, never redesign or intrinsic recoloring.\r\n"
        + "IDENTITY SCOPE: The separately selected portrait supplies face, complete head and hairstyle only. Never use,\r\n"
        + "copy, preserve or blend its clothing, hoodie, jacket, shirt, necklace, accessories or background. The customer\r\n"
        + "outfit/product sources are the only source for clothing and accessories.\r\n"
        + "CUSTOMER-ONLY DESCRIPTION: Only the customer product/outfit sources define what to show. Do not describe or\r\n"
        + "preserve the reference video's original garment/product design; refer to a replaced original item only as\r\n"
        + "\"the corresponding item in the reference video\" and replace it.\r\n"
        + "Explicit user edits override only their named details. Preserve unassigned items from their own source; identity,\r\n"
        + "scene and style references never supply replacement product design.";

    /// <summary>
    /// Has its own prefix, separate from the appearance keys, so scene isolation can be recorded
    /// independently of which appearance rule a job carries.
    /// </summary>
    public const string SceneIsolationKey = "customer_product_scene_isolation_v1";

    /// <summary>Recorded in the user prompt whenever the source-image scene rule is attached, so a
    /// repair that regenerates the prompt can carry it over without re-reading this constant.
    /// </summary>
    public const string SourceImageSceneIsolationMarker = "SOURCE_IMAGE_SCENE_ISOLATION:";

    /// <summary>
    /// Begins with the exact text of SourceImageSceneIsolationMarker, so searching a prompt for the
    /// marker finds this rule. Its closing "Keep the reference video's scene..." sentence is the
    /// one SceneIsolationRuleFor swaps out when a scene edit is selected; the rest of the text is
    /// kept as written.
    /// </summary>
    public const string SourceImageSceneIsolationRule =
        "SOURCE_IMAGE_SCENE_ISOLATION: The reference video is the sole authority for the scene, location,\r\n"
        + "background, room, walls, floor, street, lighting, props and camera. Customer item, look and identity\r\n"
        + "images supply item design evidence and, for the selected portrait, face and hairstyle only. Never\r\n"
        + "copy, borrow, blend or reconstruct a room, wall, floor, furniture, street, prop, bystander or light\r\n"
        + "from a customer image into the video, even when that image shows a person standing in that setting.\r\n"
        + "Extract only the item or the identity; the customer photo's background is not the generated scene.\r\n"
        + "Keep the reference video's scene and background unchanged on every frame, including the last;\r\n"
        + "never substitute a customer image's setting.";
    /// <summary>
    /// Another key string with the shared prefix. Nothing here links it to GenericRule or
    /// GenericAnalysisInstructions.
    /// </summary>
    public const string GenericKey = "customer_product_appearance_v5";

    /// <summary>
    /// The fixed-role immutable directive. The source bindings must be supplied by calling code with
    /// a real binding map and are not controlled by model analysis.
    /// </summary>
    public const string GenericRule =
        "CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY — ITEM-LEVEL SOURCE AND SCOPE:\r\n"
        + "{productSources}\r\n"
        + "Identify every item the customer actually wears, carries, holds or clearly presents as part of\r\n"
        + "the supplied look. Every such supplied item is a candidate replacement target; a source may show\r\n"
        + "several items.\r\n"
        + "For each candidate, find the original item in the reference video with the same identified role\r\n"
        + "and position:\r\n"
        + "- if one exists, replace that original item one-to-one; never add a second item of the same role\r\n"
        + "  alongside it;\r\n"
        + "- if none exists, add the candidate naturally;\r\n"
        + "- if several same-role originals exist, replace one matching item and preserve the others.\r\n"
        + "Separate front/back/detail views refine the same item; they do not narrow the supplied look or\r\n"
        + "add unrelated items. Background objects, incidental props, unrelated people and poster layout\r\n"
        + "are not supplied items.\r\n"
        + "Preserve every original item that has no supplied counterpart and no explicitly configured\r\n"
        + "removal. Absence from the customer sources is not evidence of absence and never authorizes\r\n"
        + "removal or replacement. An original outer layer at the same body position that would cover or\r\n"
        + "hide a supplied item is not an unassigned item: replace or remove it so the supplied look\r\n"
        + "remains visible. Never duplicate an item. This rule overrides any conflicting whole-outfit\r\n"
        + "or customer-sources-only instruction.\r\n"
        + "REPLACED_ITEM_COMPLETENESS: The supplied item defines that entire replacement item, not\r\n"
        + "only its main fabric or the details explicitly named in one view. Full-item customer views\r\n"
        + "define its complete design; detail views only supplement that same item and never narrow\r\n"
        + "its scope. When a supplied item replaces an original item, remove every component,\r\n"
        + "attachment, closure, cord, fastener, hardware, trim, decoration, print, stitching and\r\n"
        + "surface finish of the original that the supplied item does not show. Do not combine\r\n"
        + "original and supplied components. A feature absent from the supplied item's full-item\r\n"
        + "customer views must not be restored from the reference video. This overrides the\r\n"
        + "preservation sentence for that replaced item.\r\n"
        + "Keep each candidate's visible design, intrinsic color, material, cut, proportions, seams,\r\n"
        + "openings, fasteners, pockets, trims and supplied packaging. Apply its source design throughout all\r\n"
        + "frames, close-ups, cuts and worn/product-only views, starting immediately, not only after a scene change.\r\n"
        + "Allow natural folds, perspective, occlusion and lighting, never redesign or change intrinsic color.\r\n"
        + "The customer source for a candidate is authoritative for that item only. Do not add, invent,\r\n"
        + "embellish, infer or transfer decoration, badge, patch, label, print, text, texture or structural\r\n"
        + "feature not visible there; clearly visible plain areas stay plain. A visible mark in one region\r\n"
        + "is not permission to repeat it elsewhere, and no mark from another item, another view or the\r\n"
        + "reference video may be transferred onto it.\r\n"
        + "IDENTITY SCOPE: A separately selected portrait supplies face, complete head and hairstyle only.\r\n"
        + "Do not use items visible in that portrait as products. This exclusion applies only to the portrait\r\n"
        + "and never authorizes removing items from the reference video.\r\n"
        + "Explicit user edits override only their named details.";

    public const string GenericAnalysisInstructions =
        "CUSTOMER_PRODUCT_APPEARANCE_AUTHORITY — ITEM-LEVEL SOURCE AND SCOPE:\r\n"
        + "OUTFIT_SOURCE_COVERAGE — MANDATORY:\r\n"
        + "Customer item sources are outfit/model photos. Every visible garment/item on those models is a\r\n"
        + "replacement target, even when the face is cropped or absent. A selected portrait supplies face\r\n"
        + "and hairstyle only and never cancels the clothing authority of a customer item source. Before\r\n"
        + "writing the final prompt, enumerate every visible garment/item in each customer item source by\r\n"
        + "its @ImageN and write a replace-or-add sentence for each; never omit an entire customer item\r\n"
        + "source. The final prompt must contain at least one replace-or-add sentence for every customer\r\n"
        + "item source. Every separately visible garment layer is its own item; do not merge an underlayer\r\n"
        + "into outerwear or its lining. If the source shows an item worn as the visible outer layer and\r\n"
        + "the reference person wears an outer layer at that position that would cover or hide it,\r\n"
        + "replace that outer layer as well; never preserve a covering layer merely because the source\r\n"
        + "does not show it.\r\n"
        + "SCENE_ISOLATION — MANDATORY:\r\n"
        + "@Video1 supplies the scene, location, background, room, walls, floor, street, lighting, props\r\n"
        + "and camera. Customer item/look images and the identity portrait supply items and identity only.\r\n"
        + "Never write or imply that the video uses a customer photo's background, room, wall, floor,\r\n"
        + "street, furniture, props or lighting, even when that photo shows a person standing in that\r\n"
        + "setting; never copy bystanders or props from it. Extract only the worn/carried items and, for\r\n"
        + "the portrait, the face and hairstyle. The final prompt must keep @Video1's scene and background\r\n"
        + "unchanged on every frame, including the last; never substitute a customer image's setting.\r\n"
        + "BODY_AND_HEAD_ACCESSORY_PRESERVATION — MANDATORY:\r\n"
        + "The selected portrait supplies face, complete head and hairstyle only. Preserve the reference\r\n"
        + "person's body, build, skin tone and pose; never replace or regenerate the body. Hats, glasses,\r\n"
        + "earrings, hair clips and other worn head/face accessories visible in @Video1 are not part of\r\n"
        + "the portrait's hairstyle: preserve them unless the user explicitly removes or replaces them.\r\n"
        + "SOURCE_AND_REFERENCE_GROUNDING — MANDATORY:\r\n"
        + "For every item, use only what its own source image shows. When naming an original item from\r\n"
        + "@Video1, use its actual visible color and type; never transfer a color from another item,\r\n"
        + "accessory or customer source. Re-check every named color, material and trim against the\r\n"
        + "correct source before output. Do not write slash or multi-color guesses; name the single color\r\n"
        + "actually visible for that item, or omit the color if the source is ambiguous. Never add lining,\r\n"
        + "trim or a construction feature to a region where that source does not show it. If evidence is\r\n"
        + "uncertain, omit the detail rather than guess. When a supplied accessory replaces one the\r\n"
        + "reference person already wears, keep the same worn position.\r\n"
        + "LOGO_AND_MARK_INVENTORY — MANDATORY:\r\n"
        + "For every candidate, inspect its own source views for any visible mark (logo, text, emblem,\r\n"
        + "badge, label, print or patch). In the final prompt, bind the finding to that item: give each\r\n"
        + "visible mark's count, item-relative location, color and readable content; if the source shows\r\n"
        + "none on a region, say that the item or region is plain there. Never infer a mark from brand\r\n"
        + "knowledge, and never borrow or transfer a mark from the reference video, another item or a\r\n"
        + "view that does not show it there. A mark visible in one region is not permission to repeat it\r\n"
        + "elsewhere. State this for every candidate, including candidates whose visible surfaces are\r\n"
        + "entirely plain.\r\n"
        + "POSITION_MATCH — MANDATORY:\r\n"
        + "Each candidate replaces only the original item at the same body position and wearing role.\r\n"
        + "Never map a candidate onto an original at a different body position or wearing role (for\r\n"
        + "example, an item worn on the lower body must not replace outerwear or a carried item, and\r\n"
        + "vice versa). If several originals share the same position (layers), replace the layer(s)\r\n"
        + "that the supplied item is worn in place of. If the supplied item is worn as the visible\r\n"
        + "outer layer at that position, replace the original outer layer and any underlayer that\r\n"
        + "would otherwise cover or hide it; do not preserve an outer layer that would hide the\r\n"
        + "supplied item. Never consume an original at a different position to make room for a\r\n"
        + "candidate.\r\n"
        + "FULL_LOOK_OUTER_LAYER — MANDATORY:\r\n"
        + "If a customer outfit source shows the complete worn look without an outer layer, the supplied\r\n"
        + "upper-body item is the visible outer layer. If the reference person wears an outer layer at the\r\n"
        + "same body position that would cover or hide that supplied item, the final prompt must explicitly\r\n"
        + "replace or remove that outer layer; do not say only \"replace an inner layer under an outer layer\"\r\n"
        + "while leaving the outer layer in place. Include a separate replace/remove sentence for the reference\r\n"
        + "outer layer and preserve nothing at that position that would cover the supplied look. After\r\n"
        + "drafting, re-check every supplied upper-body item: if it is described as inner/under a reference\r\n"
        + "outer layer, add that outer layer's replace/remove sentence. This does not authorize removing items\r\n"
        + "at other positions.\r\n"
        + "CUSTOMER_ITEM_SCOPE — ANALYSIS:\r\n"
        + "Enumerate every distinct physical item the customer actually wears, carries, holds or clearly\r\n"
        + "presents as part of the supplied look. A source may show several items; every such supplied item\r\n"
        + "is a candidate replacement target. Do not collapse the supplied look into one garment, one body\r\n"
        + "region or the most visually similar item; do not stop at the most prominent item. Separate\r\n"
        + "detail views refine the same item; they do not narrow the supplied look or add unrelated items.\r\n"
        + "Before drafting the final prompt, list each candidate with its source @ImageN and its position\r\n"
        + "and role. For each candidate, write a replace-or-add instruction: replace the reference item\r\n"
        + "with the same identified role and position one-to-one; if no counterpart exists, add it; never\r\n"
        + "add a duplicate beside an existing same-role item. If several same-role originals exist, replace\r\n"
        + "one and preserve the others. Background objects and incidental props are not supplied items.\r\n"
        + "After drafting, re-open each customer source and verify that every listed candidate has its own\r\n"
        + "replace-or-add sentence. If any is missing, add it before output. Do not output the prompt until\r\n"
        + "every listed candidate is covered.\r\n"
        + "REPLACED_ITEM_COMPLETENESS — MANDATORY:\r\n"
        + "A supplied item defines the entire replacement item, not only its main fabric or the details\r\n"
        + "explicitly named in one view. Full-item customer views define its complete design; detail\r\n"
        + "views only supplement that same item and must never narrow its scope. When a supplied item\r\n"
        + "replaces an original item, remove every component, attachment, closure, cord, fastener,\r\n"
        + "hardware, trim, decoration, print, stitching and surface finish of the original that the\r\n"
        + "supplied item does not show. Never combine original and supplied components. A feature\r\n"
        + "absent from the supplied item's full-item customer views must not be restored from @Video1.\r\n"
        + "This overrides the keep-original sentence only for that replaced item.\r\n"
        + "State that every original item with no supplied counterpart or explicit removal remains.\r\n"
        + "After the replacement sentences, include: \"Keep every original item, layer, accessory and prop\r\n"
        + "that has no supplied counterpart or explicit removal, together with the scene, action and\r\n"
        + "camera, unchanged.\"\r\n"
        + "HEADLESS_OUTFIT_SOURCE: A customer outfit/model photo with no visible face still supplies every\r\n"
        + "visible garment; no face removes identity authority only, never clothing authority. Write\r\n"
        + "replace-or-add sentences for those garments as well.\r\n"
        + "KEEP_SCOPE: The sentence above applies only to original items with no supplied counterpart or\r\n"
        + "explicit removal. It never preserves any component of a replaced original item. Never use it,\r\n"
        + "or any blanket \"keep every other original item\" wording, to preserve an outfit supplied by\r\n"
        + "any customer source.\r\n"
        + "An accessory removal edits only the named accessories and never exempts a customer outfit source\r\n"
        + "from replacement.\r\n"
        + "Do not write whole-outfit, entire-look or customer-sources-only instructions. Do not add decoration\r\n"
        + "not visible in the candidate's own source; keep clearly visible plain areas plain.";

    /// <summary>
    /// Appended after AnalysisInstructions and SafeAnalysisInstructions, joined with a bare "\n"
    /// even though the rule texts themselves use CRLF. It asks the analysis to name the real upload
    /// alias for each product, tying the prompt back to SourceBinding's aliases.
    /// </summary>
    public const string SourceEvidenceInstructions =
        "SOURCE_DESIGN_FACTS_IN_EXECUTION: Before drafting, inspect each assigned product's actual source\r\n"
        + "views. In the final generation_prompt itself, name its real uploaded source alias and give concise\r\n"
        + "visible anchors: intrinsic color, material, silhouette, cut and construction.\r\n"
        + "Bind facts separately to each item, combine same-item detail views, and remove conflicting old-item\r\n"
        + "details. Do not substitute 'match the outfit' or a generic no-change rule for these concrete facts.\r\n"
        + "Do not guess text, hidden surfaces, material composition or region absence from insufficient evidence.\r\n"
        + "State that the entire item follows these facts from the opening frame through all close-ups and cuts.\r\n"
        + "In the final prompt, preserve each target product's style and key details while letting its\r\n"
        + "presentation respond naturally to the person's movement and actual use.\r\n"
        + "Keep this as executable prose, not a separate checklist or extra review call. Preserve the user's\r\n"
        + "existing identity/action/scene choices. Source facts override any accidentally inaccurate description.";

    /// <summary>
    /// Returns the scene-isolation text, optionally rewritten for jobs where a scene change is
    /// selected. The caller may pass its own rule text; when it does, the same rewrite applies to
    /// that text.
    /// </summary>
    public static string SceneIsolationRuleFor(bool sceneEdit, string? rule = null)
    {
        // Only null falls back to the built-in rule; any non-null string supplied by the caller is
        // used as is, even if it lacks the sentence the regex looks for.
        var text = rule ?? SourceImageSceneIsolationRule;
        // Without a scene edit the text is returned untouched, so the default call yields exactly
        // SourceImageSceneIsolationRule.
        if (!sceneEdit) return text;
        // Each \s+ and \s* lets the pattern span the CRLF break inside the rule ("including the
        // last;\r\nnever"), and IgnoreCase tolerates re-cased copies. Every match is replaced. If
        // the sentence is absent, the input comes back unchanged with no error, so a reworded rule
        // silently keeps its original scene sentence.
        return System.Text.RegularExpressions.Regex.Replace(
            text,
            @"Keep\s+the\s+reference\s+video's\s+scene\s+and\s+background\s+unchanged\s+on\s+every\s+frame,\s*including\s+the\s+last;\s*never\s+substitute\s+a\s+customer\s+image's\s+setting\.",
            "The selected scene change replaces the reference video's scene and background; customer item, look and identity images still supply no scene or background.",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Recomputed on every access rather than cached. It uses an ordinal Replace of the exact
    /// "{productSources}" token in CurrentRule, so the result contains no placeholder, ends with a
    /// "\n" separator, and then has SourceEvidenceInstructions.
    /// </summary>
    public static string AnalysisInstructions =>
        CurrentRule.Replace(
            "{productSources}",
            "Only the fixed-role customer garment/product sources supply the assigned product designs.",
            StringComparison.Ordinal)
        + "\n"
        + SourceEvidenceInstructions;

    /// <summary>
    /// Same assembly as AnalysisInstructions but built from SafeRule. Its output therefore still
    /// contains SafeRule's customer-only sentences, which ScopeCustomerSource can later rewrite if
    /// the text passes through it.
    /// </summary>
    public static string SafeAnalysisInstructions =>
        SafeRule.Replace(
            "{productSources}",
            "Only the fixed-role customer garment/product sources supply the assigned product designs.",
            StringComparison.Ordinal)
        + "\n"
        + SourceEvidenceInstructions;

    public static string SourceBinding(AIVideoStudio.Core.Models.JobRecord job)
    {
        // The portrait counts only when subject photos are sent and
        // VideoHeadReference.AppearanceForSend returns non-blank text. A job that sends photos but
        // yields a blank value gets no identity slot, so outfit numbering starts at @Image1.
        var hasIdentity = job.SendSubjectPhotos &&
            !string.IsNullOrWhiteSpace(VideoHeadReference.AppearanceForSend(job));
        // Reserves @Image1 for the portrait when there is one; every later alias shifts up by this
        // offset.
        var identityOffset = hasIdentity ? 1 : 0;
        // Outfit images are counted only when subject photos are sent. If they are not, the list
        // is ignored entirely, however many paths it holds.
        var outfitCount = job.SendSubjectPhotos ? job.OutfitImagePaths.Count : 0;
        // Product images are counted regardless of SendSubjectPhotos, and null, empty or
        // whitespace paths are excluded. A blank path therefore consumes no alias number, and the
        // remaining products stay consecutive.
        var productCount = job.ProductImagePaths.Count(x => !string.IsNullOrWhiteSpace(x));
        // Enumerable.Range yields consecutive numbers starting after the portrait slot, and a
        // count of zero gives an empty array, which later suppresses that sentence.
        var outfitSources = Enumerable.Range(identityOffset + 1, outfitCount)
            .Select(i => $"@Image{i}")
            .ToArray();
        // Product aliases start right after the last outfit alias. Example: offset 0, no outfits
        // and two products gives @Image1 and @Image2.
        var productSources = Enumerable.Range(identityOffset + outfitCount + 1, productCount)
            .Select(i => $"@Image{i}")
            .ToArray();
        // Each part is included only when non-empty, and each ends in ". " so the parts
        // concatenate cleanly. When neither list has entries, an explicit no-source sentence
        // replaces them. Without a portrait the result ends with a trailing space; with no images
        // and no portrait it is just the no-source sentence.
        return (outfitSources.Length == 0 ? "" : "Customer item sources: " + string.Join(", ", outfitSources) + ". ")
            + (productSources.Length == 0 ? "" : "Assigned item/detail sources: " + string.Join(", ", productSources) + ". ")
            + (outfitSources.Length + productSources.Length == 0
                ? "No customer product image is submitted; do not invent a product source. "
                : "")
            + (hasIdentity ? "The separately selected portrait is identity only, never a product source." : "");
    }

    /// <summary>
    /// Rewrites two customer-only declarations, as worded in SafeRule, into scope-limited rules.
    /// Everything else in the prompt is returned unchanged, and a prompt containing neither passage
    /// is returned as is.
    /// </summary>
    public static string ScopeCustomerSource(string prompt)
    {
        // The \s+ between "customer" and "outfit" matches both the single space in
        // LegacyCustomerOnlySentence and the CRLF break SafeRule places there. Every occurrence is
        // replaced with CustomerSourceScopeRule.
        var scoped = System.Text.RegularExpressions.Regex.Replace(
            prompt,
            @"The customer\s+outfit/product sources are the only source for clothing and accessories\.",
            CustomerSourceScopeRule,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Runs on the already-scoped text. The pattern follows SafeRule's CUSTOMER-ONLY
        // DESCRIPTION paragraph, with \s runs covering its CRLF line breaks and doubled quotes
        // standing for literal quotes, and it swaps the whole paragraph for
        // TargetOnlyDescriptionRule. If the paragraph is worded differently, nothing is replaced.
        return System.Text.RegularExpressions.Regex.Replace(
            scoped,
            @"CUSTOMER-ONLY DESCRIPTION:\s*Only the customer product/outfit sources define what to show\.\s*Do not describe or\s+preserve the reference video's original garment/product design; refer to a replaced original item only as\s+""the corresponding item in the reference video"" and replace it\.",
            TargetOnlyDescriptionRule,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Keeps exactly one directive, and that its text matches the version the job was stamped
    /// with. A job repaired once acquires a second copy (its final is saved without these and
    /// the response rebuilds the full prompt with them); a prompt authored by analysis that
    /// already carries the directive gets it once more. Neither is a failure that retrying fixes.
    /// </summary>
    public static string CanonicalizeProductFidelity(string prompt)
    {
        // Fast path: exactly one marker occurrence and the full current ProductFidelityRule text
        // present means the prompt is already canonical and is returned unchanged. A single marker
        // followed by different wording fails the Contains check and falls through to rebuilding.
        if (System.Text.RegularExpressions.Regex.Matches(
                prompt, "PRODUCT_FIDELITY_AND_SCOPE:").Count == 1
            && prompt.Contains(ProductFidelityRule, StringComparison.Ordinal)) return prompt;

        // Deletes each marker plus the rest of its line, along with leading spaces or tabs but not
        // the newline itself. A stripped paragraph in mid-prompt leaves an empty line behind.
        // Example: "A\nPRODUCT_FIDELITY_AND_SCOPE: old\nB" becomes "A\n\nB". This works because
        // ProductFidelityRule contains no line break.
        var bare = System.Text.RegularExpressions.Regex.Replace(
            prompt, @"[ \t]*PRODUCT_FIDELITY_AND_SCOPE:[^\n]*", "").TrimEnd();
        // Appends exactly one current copy after a blank line. Continuing the example, the result
        // is "A\n\nB\n\n" followed by the rule. An empty prompt yields "\n\n" followed by the
        // rule, and two or more prior copies collapse to one.
        return bare + "\n\n" + ProductFidelityRule;
    }

    /// <summary>
    /// Unlike the canonicaliser, the leading \s* also consumes the newlines before the marker, so
    /// no empty line is left where the rule stood. Example: "A\n\nPRODUCT_FIDELITY_AND_SCOPE: x"
    /// becomes "A". Passing that result to CanonicalizeProductFidelity restores one trailing copy.
    /// </summary>
    public static string RemoveProductFidelity(string prompt) =>
        System.Text.RegularExpressions.Regex.Replace(
            prompt, @"\s*PRODUCT_FIDELITY_AND_SCOPE:[^\n]*", "").TrimEnd();
}
