/*
 * Builds the fixed instruction text given to a model for outfit, product and identity replacement.
 * It also checks that a requested presentation mode has enough sources and a compatible generation
 * mode. The constant scopes and SingleIdentityScope state replacement and identity rules.
 * AnalysisScope adds a brief chosen by mode, and for compilations it appends
 * CompilationPhaseInstruction. Binding maps each uploaded image index to a person or look.
 * Validate throws VideoStudioException, and none of the text builders call it, so callers must run
 * the checks themselves; no member keeps state between calls.
 */
using AIVideoStudio.Core.Models;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Serialization;
namespace AIVideoStudio.Core.Services;

/// <summary>
/// Stateless holder of prompt fragments. The constants and the builders other than AnalysisScope
/// produce English rule blocks, while AnalysisScope's briefs are in Chinese.
/// </summary>
public static class VideoPresentationContract
{
    /// <summary>
    /// Rules for product and held-object cases. Only an object the reference actually presents is
    /// replaced, and its hand, contact, timing and occlusion are kept. Where no object corresponds,
    /// uncertainty is recorded instead of a guess. The closing review block asks for the complete
    /// prompt to be repaired, without claiming that results were checked.
    /// </summary>
    public const string ProductInteractionScope = "VIDEO_PRODUCT_INTENT: inspect the complete reference video before assigning replacement targets. Determine what the subject introduces, presents, uses, wears, carries, holds or places, and distinguish those intended objects from unrelated scene props. Customer flat-lay/product-only images supply target objects even without a person or a matching pose. No reference video means create presentation actions from actual customer products and the selected original-video operation; never invent a nonexistent reference object.\r\nHELD_ITEM_REPLACEMENT: when supplied customer objects match an object actually presented, held, worn, carried or placed in the reference, replace that object with the supplied design. Product-only scope is not limited to clothing worn on a body. Match visual object class, function and demonstrated use; do not require identical brand, color, material, style or size. Do not replace an arbitrary hand-held prop merely because it exists. When correspondence is genuinely ambiguous or incompatible, record uncertainty instead of assigning an unrelated object or redesigning the demonstration.\r\nPreserve original interaction where applicable: the same holding hand or shoulder, contact points, action timing, object trajectory and occlusion, camera and scene according to the selected operation. Adapt the actual target's grip/strap/structure and reliably linked dimensions to that interaction without inventing handles, changing hands or silently turning a carried item into a worn item. Source backgrounds, product-board text and layout are not scene or action authority. Keep unrelated reference clothing and props in product-only cases.\r\nINTERACTION_REVIEW: independently compare the original video intent, supplied target images, object correspondence and COMPLETE execution prompt. Check that the matched demonstrated object is actually replaced wherever applicable, using the target design and correct source binding, while original interaction remains coherent. Repair omissions or contradictions in the complete model-authored prompt before approval; do not claim generated-result verification.";

    /// <summary>
    /// Outfit rules depend on whether customer_outfit sources show a real person. Any identifiable
    /// person makes the whole visible look the target. Only when every source is product-only are
    /// just the supplied categories replaced. Several inventory entries may share one image_index,
    /// so one photo can yield several targets.
    /// </summary>
    public const string OutfitReplacementScope = "OUTFIT_REPLACEMENT_SCOPE=VISIBLE_SOURCE_LOOK. Customer_outfit source media with an identifiable real person supply that customer's person AND complete visible outfit. Apply this authority separately to each person/look and its assigned shots according to the selected presentation; never merge different looks or force every look into every shot. Inspect the whole source look, including upper garments, inner layers, lower-body clothing, footwear and worn/carried accessories. A collage with a real model and product cutouts is still a person-and-outfit source. Do not reduce it to the reference video's featured product or to the garment that has additional flat-lay views. Use every supplied part of the visible customer look in the assigned presentation; use the selected identity policy for the person. Do not lock the reference person's body appearance when it conflicts with the supported source-person appearance; actions, contacts, scene and any new choreography follow the selected operation and preparation stage. In original/self-directed generation create from the supplied look without borrowing nonexistent reference clothing or people.\r\nINVENTORY_AUTHORITY: identify each actual customer-look item from source evidence, including supported inner layers and accessories. One image may supply multiple targets using the same image_index. Extra front/back/flat-lay/detail images refine their matching item's design; they must not narrow or erase the rest of an established person-and-outfit source. A separate selected identity portrait supplies no clothing. Distinguish worn/carried look accessories from a source phone, background furniture or incidental props; do not copy the source pose or scene. Preserve reference action props unless actual source evidence and the selected operation assign a replacement.\r\nCATEGORY_MATCHING: match by the object's clothing function, not identical subtype. Customer trousers can replace reference shorts as lower-body clothing; different lengths, colors or styles are not a reason to ignore an evidenced outfit item. An upper garment alone never authorizes replacing lower clothing, but an outfit source with visible trousers independently supplies a lower-clothing target. Adapt target garments to original movements and occlusions; do not invent hidden designs or force unseen shoes into a cropped shot.\r\nPRODUCT_ONLY_SCOPE: only when all customer_outfit sources contain no identifiable real person (flat-lay or product-only inputs), replace just the supplied product categories and retain unrelated reference clothing/accessories. A separately selected portrait may still supply identity, but its clothes do not turn product-only inputs into a complete outfit. Mixed inputs containing a real outfit person remain complete-look replacement, even if other images are flat-lay views.\r\nFINAL_PROMPT_OUTFIT_REVIEW: independently inspect the original source look, reference media, target_inventory, shot coverage and COMPLETE generation_prompt. Verify that each evidenced customer outfit category replaces its corresponding reference category where visible; inventory entries may share image_index. Reject or repair a draft that recognizes customer trousers/inner layers/accessories yet says only replace the top or preserve conflicting reference clothing without explicit user authorization. Unknown or hidden components remain uncertain; do not invent replacements. Source identity and outfit scope are separate checks; passing face replacement does not excuse missing outfit replacement. Correct the complete prompt before approving, not just the analysis fields.";

    /// <summary>
    /// Per-shot rules for several looks. With a selected portrait every look takes that face and
    /// hair; without one, each look keeps its own source person. The text asks the model to return
    /// outfit_policy_version:2 in its JSON after the per-shot review.
    /// </summary>
    public const string PerShotLookBinding = "PER_SHOT_LOOK_BINDING: identify the actual complete source looks, grouping matching angles/detail views and keeping visibly different complete wardrobes separate. Show distinct looks sequentially in source order within the exact video duration, with a coherent wardrobe change at each assigned reference shot boundary. A selected_identity portrait supplies face and hair for ALL looks; without it each look uses the face and hair of that look's own source person. Never copy the first look's face into later looks without a selected portrait. Product-only views cannot supply identity. A dedicated identity crop is identity ONLY and never a complete wardrobe source.\r\nFor EVERY shot the COMPLETE generation_prompt must explicitly name its actual @Image clothing source(s), actual face/hair source, and scene/action/camera authority. For replication, @Video1 supplies the scene, action, camera and lighting throughout ALL shots including the ending. Outfit-source backgrounds, stairs, walls, editorial layouts and static poses are forbidden scene authority, even in later shots. Inspect these bindings independently during review and repair the COMPLETE prompt before approving. Keep each identity, garment and accessory on its assigned look; do not return to the first wardrobe or introduce a portrait-only close-up at the ending unless that is the reference shot. Return outfit_policy_version:2 in the JSON after this per-shot review.";

    /// <summary>
    /// Two flags yield three texts. When specifiedPortrait is true, referenceAvailable is ignored.
    /// Otherwise the source-person text is followed by one of two product-only fallbacks: keep the
    /// reference person, or report missing identity when there is no reference. The identity review
    /// block is appended after "\n" in every case. Example: (false, false) gives source-person
    /// rules plus the missing-identity fallback.
    /// </summary>
    public static string SingleIdentityScope(bool specifiedPortrait, bool referenceAvailable) =>
        (specifiedPortrait
            ? "IDENTITY_MODE=SPECIFIED_PORTRAIT. The separately selected portrait supplies the only face and hair identity; outfit-photo people and reference-video people cannot override it. The portrait supplies no clothing, accessories, background or pose."
            : "IDENTITY_MODE=REUSE_SOURCE_PERSON_IF_PRESENT. Inspect the customer outfit source photos for an identifiable real person. If present, use that customer's source person as the identity, including their face and hair, even when the image also contains product cutouts or editorial layout. Absence of a separate portrait does NOT mean absence of a customer person. Never downgrade a visible source person to a clothes mannequin merely because no separate portrait was supplied. Merge multiple angles of the same person without blending different faces. "
              + (referenceAvailable
                ? "PRODUCT_ONLY_FALLBACK: only when all customer outfit source photos contain no identifiable real person, retain the reference video's person and replace the supplied products."
                : "PRODUCT_ONLY_FALLBACK: with no identifiable customer person and no reference video, report missing identity evidence; do not borrow identity from product/detail artwork.")) +
        "\nFINAL_PROMPT_IDENTITY_REVIEW: inspect original media and this selected identity mode again. Ensure input_roles, identity_policy and the COMPLETE generation_prompt agree on the actual identity source and its @Image binding. A source-person mode must not become preserve-reference-face mode when a real customer person is visible. The final generation_prompt itself must state the chosen identity source and exclude clothing from a specified portrait; analysis fields alone are not execution instructions. Correct a conflicting draft using the media and selected mode before approving it.";

    /// <summary>
    /// Throws on the first failing rule, checked in order: undefined mode, too few sources, then
    /// conflicts. So a Group call with one photo and an appearance reports missing sources rather
    /// than a conflict.
    /// </summary>
    public static void Validate(VideoPresentationMode mode, int count, string appearance, GenerationMode generation, bool preserveReferenceOutfit = false)
    {
        // Rejects integers cast to the enum that match no declared member, e.g.
        // (VideoPresentationMode)99 if no member has that value.
        if (!Enum.IsDefined(mode)) throw new VideoStudioException("不支持的展示模式。", "VideoPresentationConflict");
        // Default needs one source, or zero when preserveReferenceOutfit is true and appearance is
        // non-blank; every other mode needs two. Example: Default with preserve=true but a blank
        // appearance gives a minimum of 1, so count 0 throws.
        int minimum = mode == VideoPresentationMode.Default
            ? (preserveReferenceOutfit && !string.IsNullOrWhiteSpace(appearance) ? 0 : 1)
            : 2;
        // The message wording depends on mode (group, single outfit, or compilation), while the
        // error code is always VideoPresentationMissingSources.
        if (count < minimum)
            throw new VideoStudioException(mode == VideoPresentationMode.Group ? "多人同框至少需要两张人物模特照。" : mode == VideoPresentationMode.SingleOutfit ? "请添加穿搭模特照。" : "多套合集至少需要两套穿搭照片。", "VideoPresentationMissingSources");
        // Group cannot take a non-blank appearance, and every non-Default mode requires
        // Replication, because these modes keep each photo's own person against the reference
        // video. Default passes with any generation mode.
        if ((mode == VideoPresentationMode.Group && !string.IsNullOrWhiteSpace(appearance))
            || (mode != VideoPresentationMode.Default && generation != GenerationMode.Replication))
            throw new VideoStudioException("多套合集和多人同框必须沿用各张原图人物，使用复刻参考视频。", "VideoPresentationConflict");
    }

    /// <summary>
    /// Group and OutfitCompilation each get their own text, and every other mode, Default included,
    /// gets the unified entry text. count is only interpolated into the wording.
    /// preserveReferenceScene chooses between keeping the reference scene and following the current
    /// stage's scene rules.
    /// </summary>
    public static string AnalysisScope(VideoPresentationMode mode, int count, bool preserveReferenceScene = true, double durationSeconds = 0)
    {
        // States count distinct people together in one frame, with the reference supplying only
        // action, scene and camera; no scene clause is appended in this branch.
        if (mode == VideoPresentationMode.Group) return $"用户明确选择多人同框：{count}张模特图对应{count}位不同出镜人物，每位的脸、发型、服装、鞋包配饰来自各自照片。所有人物同时出现在同一画面中；不是换装合集，也不是同一人的多角度。参考视频仅提供动作、场景与运镜。";
        // Each distinct full-outfit photo becomes its own look in upload order, with every visible
        // garment and accessory listed per look. The scene clause follows, then the phase block,
        // which is empty when count is below 2.
        if (mode == VideoPresentationMode.OutfitCompilation) return $"用户明确选择多套合集：共上传{count}张穿搭照片。每一张展示不同完整穿搭的照片都是一套独立 look，按上传顺序依次对应参考视频的一个换装阶段；只有同一套的正/背/细节角度才合并到同一套。禁止把另一套完整穿搭当成第一套的 detail view，禁止把多套合并成一个 look_segment，禁止只使用第一张而让其它套保持 unused。每套必须逐件枚举该图片里可见的服装：上装、内搭、下装、鞋、包、帽/眼镜/首饰等配饰；不得只写外套或上衣；该套图片里可见的下装和鞋必须作为该套的替换项，即使与参考视频颜色/款式相近。每套都必须在 look_prompts 里用自己的图片描述自己的完整服装（上装/内搭/下装/鞋/包/配饰），不写时间。"
            + (preserveReferenceScene ? "每段保持参考视频场景、动作与运镜；不能复制穿搭图片的墙面、楼梯、背景或姿势。" : "每段场景遵守当前生成阶段的场景规则，穿搭照片不提供场景。")
            + CompilationPhaseInstruction(count);
        // Looks are grouped by their actual content, not by photo count. Identity comes from a
        // selected portrait or from each look's own photo, and all-product inputs keep the
        // reference person.
        return $"统一穿搭展示入口：实际上传{count}张穿搭/商品照片。按真实素材识别完整穿搭：同套的角度、正背面及细节归为同套，不同完整穿搭按上传顺序逐段展示；不要把照片张数当套数，也不能将不同裤装、鞋包配饰的完整穿搭合并成一套。指定头像时每套均用指定人物脸和发型；未指定时每套用对应穿搭图片的人物，禁止强制全程用第一张人物。纯商品图只提供商品，不提供人物；没有指定人物且全部为商品图时沿用参考人物。"
            + (preserveReferenceScene ? "每段保持参考视频场景、动作与运镜；不能复制穿搭图片的墙面、楼梯、背景或姿势。" : "每段场景遵守当前生成阶段的场景规则，穿搭照片不提供场景。");
    }

    public static string CompilationPhaseInstruction(int count) => count < 2 ? "" :
        "\r\nCOMPILATION PHASES (authoritative): first watch @Video1 and list every outfit phase of its main person — one phase per distinct worn outfit, from the first frame to the last; a boundary is the moment the worn outfit visibly changes (hard cut, dissolve or blur transition). Never split the duration into equal shares and never invent a phase where the outfit does not change. Return them as source_intent.reference_phases: [{\"index\":1,\"start_seconds\":0,\"end_seconds\":3.6,\"reference_outer\":\"...\",\"reference_inner\":\"...\",\"reference_lower\":\"...\"}, ...] covering the whole execution duration continuously; the times are your best visual estimate to one decimal.\r\nThen return top-level look_prompts, one entry per supplied look photo in upload order: [{\"look_id\":\"look_1\",\"source_image\":1,\"outfit\":\"the complete outfit visible in that photo: outer, inner, lower, footwear, bag and accessories, one or two sentences\",\"color\":\"outer colour\"}, ...]. Do not write times in look_prompts.\r\nYou do NOT decide which look goes to which phase: the client binds phase 1 to @Image1, phase 2 to @Image2 and so on, leaves extra looks out when there are fewer phases than looks, and cycles from @Image1 when there are more phases than looks. Still return look_segments, source_groups, color_plan and unused_variants that follow that binding for the phases you saw, and a generation_prompt that describes each phase with its bound look. Each look's person is the person visible in that look photo.";

    public static string Binding(VideoPresentationMode mode, IReadOnlyList<int> sourceIndices)
    {
        // The leading "\n" starts the block on a fresh line when it is appended to other text;
        // later lines end with Environment.NewLine via AppendLine.
        var s = new StringBuilder("\nEXPLICIT VIDEO PRESENTATION — use the uploaded subject photos as authoritative.\n");
        if (mode == VideoPresentationMode.Group)
        {
            // The count comes from sourceIndices.Count, so an empty list yields "exactly 0" and no
            // person lines.
            s.AppendLine($"Show exactly {sourceIndices.Count} DISTINCT uploaded people together in the SAME FRAME throughout the shared action. Each image is a different person, not another view of one person. This is NOT a sequential outfit montage.");
            // Example: sourceIndices [2, 5] gives "Person 1: @Image2" and "Person 2: @Image5". The
            // label is the 1-based position, and the tag is the caller's index.
            for (var i = 0; i < sourceIndices.Count; i++)
                s.AppendLine($"Person {i + 1}: @Image{sourceIndices[i]} supplies this person's face, hair, complete outfit, shoes and accessories. Keep this identity-outfit pair separate from every other person.");
        }
        else
        {
            // Reached for every non-Group mode, including Default, which Validate allows with a
            // single source.
            s.AppendLine("This is a SEQUENTIAL outfit compilation. Arrange the uploaded looks in their supplied order across the reference shot segments. Keep each look's own original person and complete outfit.");
            // Uses the same position-to-index mapping as the group branch, but here each image
            // supplies both the person and the outfit for one segment.
            for (var i = 0; i < sourceIndices.Count; i++)
                s.AppendLine($"Look {i + 1}: @Image{sourceIndices[i]} supplies BOTH the original person and the complete outfit for this look's segment. Never merge different looks or replace their faces with a shared identity.");
        }
        // Appended in both branches, so every result ends by limiting @Video1 to motion, camera
        // and scene.
        s.AppendLine("@Video1 supplies only motion, camera movement and scene. Replace its people and clothing with the mapped uploaded subjects; retain each uploaded face, hairstyle, garments, shoes and accessories. Source-photo backgrounds do not define the scene.");
        return s.ToString();
    }
}
/// <summary>
/// Holds the scene edit choices, ChargedCent and SettlementPending exactly as constructed. Record
/// equality compares Choices by reference, not element by element.
/// </summary>
public sealed record VideoSceneSuggestionResult(IReadOnlyList<VideoSceneEdit> Choices, int ChargedCent, bool SettlementPending);
