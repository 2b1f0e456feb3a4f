/*
 * Builds the text prompt for one outfit "look" in a recipe JSON and submits it to an image
 * generator, together with the identity photo and the product images, to render a 3:4 scene
 * picture named look-N.png. GenerateLookAsync checks the recipe, the look and the input files. It
 * then calls BuildLookPrompt, which either writes a full styling prompt or hands off to
 * BuildPreserveOutfitPrompt when the references already show a finished outfit. ResolveCapture
 * picks one capture look, and that value drives the camera-text cleanup, the capture clause, the
 * realism line and the mirror-selfie overrides, so these parts of the prompt agree. Text reads
 * JSON fields as trimmed strings and returns "" when a field is absent.
 * OotdVideoGenerationException carries line and task details for a failed image-to-video job.
 */
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.App.Platform;

/// <summary>把商品图 + 上一步的身份照合成第二步的“自然场景图”。</summary>
public static class OotdSceneGenerator
{
    /// <summary>
    /// Price in fen. The submit log divides it by 100 as a decimal, so 50 prints as ¥0.50.
    /// </summary>
    public const int PricePerImageCent = 50;

    /// <summary>
    /// lookIndex is 1-based. Every check runs before any file is written or any request is sent,
    /// and each failure throws InvalidOperationException with a user-facing Chinese message. The
    /// result pairs the index with the generator's result and the look's persona text.
    /// </summary>
    public static async Task<OotdSceneResult> GenerateLookAsync(
        JsonObject recipe,
        int lookIndex,
        string identityPath,
        IReadOnlyList<string> skuPaths,
        string outputDirectory,
        Action<string> log,
        CancellationToken cancellationToken,
        bool preserveOutfit = false,
        bool preserveScene = false)
    {
        // A missing or non-array "looks" gives the same message as an out-of-range index.
        var looks = recipe["looks"] as JsonArray ?? throw new InvalidOperationException("搭配方案里没有这一套。");
        // Index 1 maps to looks[0]. Both 0 and Count+1 are rejected here, before any indexing.
        if (lookIndex < 1 || lookIndex > looks.Count) throw new InvalidOperationException("搭配方案里没有这一套。");
        // A null entry or an entry that is not an object fails here instead of reaching the prompt
        // builder.
        var look = looks[lookIndex - 1] as JsonObject ?? throw new InvalidOperationException("这套搭配的数据不完整。");
        // Looks marked as skipped by the planner are refused, so no paid image is generated for
        // them.
        if (OotdPlanner.IsSkipped(look)) throw new InvalidOperationException("这套搭配方案未通过校验，已跳过。");
        if (string.IsNullOrWhiteSpace(identityPath)) throw new InvalidOperationException("缺少身份照。");
        // The path may come from an earlier step, so the file is checked on disk rather than
        // trusting a non-empty string.
        if (!File.Exists(identityPath)) throw new InvalidOperationException("身份照片不在了，请重新选择出镜人物。");
        // At least one product image is needed because the prompt numbers products from @Image2
        // onward.
        if (skuPaths.Count == 0) throw new InvalidOperationException("缺少商品图。");
        // The sku object is read from the recipe root, not from the look. It may be null, and Text
        // then yields "" for its fields.
        var prompt = BuildLookPrompt(look, skuPaths.Count, recipe["sku"] as JsonObject, preserveOutfit, preserveScene);
        Directory.CreateDirectory(outputDirectory);
        // The file name depends only on the index, so regenerating the same look in the same
        // directory targets the same path.
        var filePath = Path.Combine(outputDirectory, $"look-{lookIndex}.png");
        // A fresh GUID in "N" format (32 hex digits, no hyphens) gives every call a distinct key,
        // even when the same look is retried.
        var generationKey = "ootd-look-" + Guid.NewGuid().ToString("N");
        // Settings are passed as a lambda, so the billing client reads Services.Settings when it
        // uses them rather than at construction.
        var billing = new CloudBillingClient(Services.HttpClient, () => Services.Settings, log);
        // The generator polls every 5 seconds and gives up after 10 minutes.
        var generator = new FirstFrameGenerator(Services.HttpClient, billing, log)
        {
            ProviderId = "aiimage-shot",
            ModelId = "image-2.5-sunburst",
            PhotoLineSet = "c",
            Resolution = "2K",
            PollInterval = TimeSpan.FromSeconds(5),
            Timeout = TimeSpan.FromMinutes(10)
        };
        // The capture look is resolved from video_plan.scene_id in the same way BuildLookPrompt
        // does, so the logged medium matches the one written into the prompt.
        log?.Invoke($"场景图 {lookIndex}：提交 C 线 2K（¥{(decimal)PricePerImageCent / 100m:0.00}），拍摄介质={ResolveCapture(look, look["video_plan"] is JsonObject plan ? Text(plan, "scene_id") : "")}。");
        // The identity photo is passed as the only primary image and the product paths are passed
        // separately. The prompt names them @Image1 and @Image2 onward, so this order must stay in
        // step with that numbering. "3:4" matches the prompt's "vertical 3:4".
        var result = await generator.GenerateAsync(prompt, new[] { identityPath }, filePath,
            "3:4", generationKey, cancellationToken, skuPaths).ConfigureAwait(false);
        log?.Invoke($"场景图 {lookIndex}：完成 → {result}");
        return new OotdSceneResult(lookIndex, result, Text(look, "persona"));
    }

    /// <summary>为部分场景编号给出具体的写实场景描述；其余场景返回空串。</summary>
    private static string SceneRealismClause(string sceneId) => sceneId switch
    {
        "S10" => "A real late-autumn city sidewalk in an old leafy quarter: thick plane-tree trunks "
            + "and mottled bark on the left, a low wrought-iron fence with weathered stone pillars on "
            + "the right, grey paving slabs with a tactile strip, scattered yellow fallen leaves, blurred "
            + "pedestrians and parked cars in the mid/background, warm low side-back sunlight, long "
            + "shadows, 35mm documentary photo, natural depth of field, subtle grain. Not an empty "
            + "generic street; keep the subject in the midground with foreground and background layers.",
        "S11" => "A real city zebra crossing: asphalt with white stripes, buildings and street trees on "
            + "both sides, moving traffic and pedestrians in the background, side-back sunlight, "
            + "35mm documentary photo, natural depth of field; not an empty clean street.",
        "S12" => "A real corner café exterior: wooden tables and rattan chairs, a glass window with "
            + "reflections, plants and a chalkboard, blurred passers-by, warm afternoon side light, "
            + "35mm documentary photo, natural depth of field.",
        "S13" => "A real European-style stone facade: pale grey limestone with weathered texture, a "
            + "wrought-iron gate, stone pillars and a doorway, plants and fallen leaves at the base, "
            + "strong side light and long shadows, 35mm documentary photo, natural depth of field.",
        "S14" => "A real white industrial building exterior: painted concrete wall with visible "
            + "texture, a metal bench, concrete ground, parked cars and distant tree shadows, clean "
            + "geometry, natural side light, 35mm documentary photo.",
        "S15" => "A real lakeside or seaside promenade: water reflections, reeds and grass, tree "
            + "shadows, natural wind, backlit rim light, 35mm documentary photo, natural depth of "
            + "field; keep hair and hem moving in the wind.",
        "S23" => "A real outdoor white large-panel building facade: off-white composite panels with "
            + "thin dark seams, one tall dark-framed window with grey mullions at the left edge, dark "
            + "grey asphalt ground with subtle aggregate, overcast flat daylight, slight low camera "
            + "angle, 35mm documentary photo, natural depth of field, subtle grain. No bench, no "
            + "cabinet, no umbrella, no parked cars, no pedestrians; not an indoor white wall and not "
            + "a warm-lit street.",
        _ => ""
    };

    /// <summary>
    /// Pure string building with no I/O. When preserveOutfit is set it returns the preserve-outfit
    /// prompt early. Otherwise it returns one large template that fills in part descriptions, the
    /// trend and colour fields, the scene and actions, and the capture clauses.
    /// </summary>
    public static string BuildLookPrompt(
        JsonObject look,
        int skuCount,
        JsonObject? sku,
        bool preserveOutfit = false,
        bool preserveScene = false)
    {
        // Example: bottom {"item":"wide trousers","color":"cream","fit":""} becomes "wide trousers
        // (color: cream)". The empty fit is dropped.
        var bottom = DescribePart(look["bottom"] as JsonObject, "color", "material", "fit");
        var shoes = DescribePart(look["shoes"] as JsonObject, "color", "heel");
        var bag = DescribePart(look["bag"] as JsonObject, "color", "material");
        var outerwear = DescribePart(look["outerwear"] as JsonObject, "color", "material", "fit");
        var inner = DescribePart(look["inner"] as JsonObject, "color", "material");
        // Entries are joined with the Chinese enumeration comma and empty ones are skipped. A
        // missing or empty array gives "none", but an array whose entries are all empty gives "".
        var accessories = look["accessories"] as JsonArray is { Count: > 0 } accs
            ? string.Join("、", accs.Select(item => item?.GetValue<string>() ?? "")
                .Where(text => text.Length > 0))
            : "none";
        // Numbering starts at 2 because @Image1 is the identity photo. With skuCount 3 this gives
        // "@Image2 and @Image3 and @Image4", and with 0 it gives an empty string.
        var skuRefs = string.Join(" and ", Enumerable.Range(2, skuCount).Select(index => $"@Image{index}"));
        // 场景编号与动作只取自 video_plan。
        var planForScene = look["video_plan"] as JsonObject;
        // Without a video_plan the scene id is "". In that case there is no library entry and no
        // realism clause, and ResolveCapture cannot take its S02 shortcut.
        var sceneId = planForScene is null ? "" : Text(planForScene, "scene_id");
        var sceneEntry = sceneId.Length > 0 ? OotdPlanner.EntrySummary(sceneId) : "";
        var sceneRealism = SceneRealismClause(sceneId);
        // Each action id is expanded through OotdPlanner.EntrySummary and the results are joined
        // with "；". A missing actions array leaves this empty.
        var actionsText = planForScene?["actions"] is JsonArray acts
            ? string.Join("；", acts.Select(item => item?.GetValue<string>() ?? "")
                .Where(id => id.Length > 0).Select(OotdPlanner.EntrySummary))
            : "";
        // 拍摄介质：优先取 capture_look，缺失时按场景和描述推断。
        var captureLook = ResolveCapture(look, sceneId);
        // Built from the same captureLook as the camera line and the realism line, so all three
        // describe one device.
        var captureClause = BuildCaptureClause(captureLook, look, sceneId);
        // For phone captures, CameraText removes tripod and third-person wording that would
        // contradict a handheld shot.
        var cameraLine = CameraText(Text(look, "camera_en"), captureLook);
        // Camera and pose text together are searched for mirror wording.
        var actionProbe = Text(look, "camera_en") + " " + Text(look, "pose_en");
        // This is true only for a PhoneSelfie capture in scene S02, or one whose camera or pose
        // text mentions "mirror" (any case) or "镜". An explicit capture_look other than a selfie
        // turns it off even in S02.
        var mirrorSelfie = captureLook == CaptureLook.PhoneSelfie
            && (sceneId == "S02" || actionProbe.Contains("mirror", StringComparison.OrdinalIgnoreCase)
                || actionProbe.Contains("镜", StringComparison.Ordinal));
        // For a mirror selfie, the pose, the actions and the camera lines are all replaced. This
        // keeps crouching, back-view or third-person phrasing from the plan out of a shot that
        // must show one person holding the phone.
        var poseText = mirrorSelfie
            ? "Stand three-quarter to the mirror and hold the phone at chest or face height with one hand; "
                + "the other hand may rest on the hip or adjust the hem. The crouching / sitting / back-to-camera "
                + "actions are cancelled for this mirror selfie."
            : Text(look, "pose_en");
        var actionsForPrompt = mirrorSelfie
            ? "Only the phone-holding hand and small weight shifts; never move the supporting hand away from "
            + "the phone, and never place a second body in front of the mirror."
            : actionsText;
        var cameraForPrompt = mirrorSelfie
            ? "Shot through the mirror by the model themself; the phone is the camera and the mirror reflection "
            + "is the only view of their body."
            : cameraLine;
        // Both values come from the recipe-level sku object and are "" when it is null or the keys
        // are absent.
        var productBrandMarks = Text(sku, "brand_marks");
        var backStructure = Text(sku, "back_structure");
        // With no stated back structure, the prompt still asks the model to copy a back view if
        // one of the product images shows it.
        var backStructureSentence = backStructure.Length > 0
            ? "The back structure is: " + backStructure + ". Reproduce it exactly (back neckline, hood shape, "
                + "pattern continuity, hem, zip/hardware) whenever the camera shows the back."
            : "If the product images include a back view, reproduce its back structure exactly whenever the "
                + "camera shows the back.";
        // "none" matches case-insensitively, while "无", "n/a" and "null" must match exactly. Any
        // of them, or an empty value, selects the no-brand-marks sentence.
        var brandMarkSentence = productBrandMarks.Length > 0 && !productBrandMarks.Equals("none", StringComparison.OrdinalIgnoreCase)
            && productBrandMarks is not ("无" or "n/a" or "null")
            ? "The product image shows these brand marks: " + productBrandMarks + ". Reproduce them exactly in the same position, "
                + "size and colour; add no other mark."
            : "The product image shows no brand marks. Add none; never invent a Nike/Adidas/other mark on the garment.";
        // In this mode the product images are treated as the whole outfit, so the styling fields
        // are not used. Pose and action text pass through RemoveProps before the prompt is built.
        if (preserveOutfit)
        {
            return BuildPreserveOutfitPrompt(look, skuRefs, preserveScene, sceneEntry, sceneRealism, RemoveProps(poseText),
                RemoveProps(actionsForPrompt), cameraForPrompt, captureClause, captureLook);
        }
        // In a $$ raw string, single braces are literal and {{...}} interpolates. The SCENE
        // REALISM line becomes empty when the scene has no realism clause, and the NEGATIVE line
        // gains anti-tripod wording only for phone captures.
        return $$"""
Photorealistic candid fashion photograph for a Chinese e-commerce outfit video, vertical 3:4.

SUBJECT — the exact same person as @Image1. Same face, facial features, skin tone, hair colour, hair length and style, body proportions and apparent age. Do not beautify, slim, age, change their hairstyle, or substitute another person.

GARMENT LOCK — they are wearing the exact garment shown in {{skuRefs}}. Reproduce it unchanged: same colour, same pattern scale and sequence, same neckline/closure, same buttons/zip/hardware, same cuffs and hem, same fabric texture and fit. Do not redesign, recolour, crop, tuck away, or cover its neckline, cuffs or hem with other pieces. The garment is the hero of the look.

STRUCTURE EXCLUSIVITY LOCK — the product images are the only structural authority for the SKU. Do not add, invent, lengthen or thicken any seam, panel line, yoke, pocket, welt, band, trim, zipper or hardware that the product images do not show. Pockets must keep the exact count, type, opening angle, length and position of the product images: a slanted side welt stays slanted and short, never becomes a horizontal welt or a front-panel seam. Never invent a pocket the garment does not have.

CLOSURE / WEARING STATE LOCK — keep the stated open/closed and buttoned/unbuttoned state exactly. Never add a belt, tuck, knot, roll-up or new fastening that the styling line does not state.

BRAND MARK LOCK — brand marks are determined solely by the product image. {{brandMarkSentence}} For accessories that are not in the product images (cap, bag, shoes), keep the stated item in the look but render it plain and unbranded; do not drop the accessory just because it must have no logo.

PRODUCT VIEWS — the product images may be the same garment's front, back and detail views; treat them as one garment, not multiple products. {{backStructureSentence}} Do not invent a plain back or drop the back print/structures.

STYLING — the only other pieces are:
- bottom: {{bottom}}
- shoes: {{shoes}}
- bag: {{bag}}
- outerwear: {{outerwear}}
- inner layer (worn under the SKU, visible at the neckline/cuffs/hem): {{inner}}
- accessories: {{accessories}}
Follow these colours, materials, fits and heel types exactly. Do not substitute black for a light colour, do not lengthen a cropped/ankle trouser, and do not change the stated wearing style.
TREND / STYLING CONCEPT — {{Text(look, "trend_anchor")}}. This is the 2026 trend anchor of the look; it must be clearly readable in the photo.
STATEMENT PIECE — {{Text(look, "statement_piece")}}. This is the non-SKU memory point and must be visible, not hidden.
SHOE STORY — {{Text(look, "shoe_story")}}. Keep the stated shoe style, toe shape and sole; the shoe must create the intended contrast, not default to white canvas sneakers.
COLOUR STORY — {{Text(look, "color_story")}}. Keep the palette exactly; no extra colours.
LAYERING — {{Text(look, "layering")}}. Only the stated layers; neckline/cuff/hem reveals must be visible.
PROPORTION / WEARING STYLE — {{Text(look, "proportion")}}
MATERIAL CONTRAST — {{Text(look, "material_contrast")}}
SHAPE LOCKS — keep every stated silhouette exactly:
- bottom: {{bottom}}; do not add an A-line flare, do not widen a straight cut, do not change the stated length.
- shoes: {{shoes}}; keep the stated toe shape and sole thickness.
- wearing state: {{Text(look, "proportion")}}; keep the stated open/closed state and button count.
TARGET VISIBILITY LOCK — the SKU must stay identifiable in every frame: its front panel, neckline, hem or cuffs must remain visible. An outer layer worn over it must be open or unbuttoned so the SKU is never hidden, and no reference-only garment may cover it.
Everything else stays plain and secondary; no unstated extra layers, no extra patterns, no extra logos.

SCENE LOCK (from learned library) — {{sceneEntry}}
{{(sceneRealism.Length > 0 ? "SCENE REALISM — " + sceneRealism : "")}}
SCENE (visual translation) — {{Text(look, "scene_en")}}
POSE / ACTION — {{poseText}}
LEARNED ACTIONS — {{actionsForPrompt}}
LIGHT — {{Text(look, "light_en")}}
CAMERA — {{cameraForPrompt}}

{{captureClause}}

{{RealismLine(captureLook)}}

NEGATIVE — no text, no watermark, no logo, no screen UI, no plastic skin, no over-retouching, no extra fingers, no deformed hands, no floating accessories, no duplicate person, no invented seams or pockets, no runway pose, no seamless studio backdrop, no HDR glow{{(CaptureLookPolicy.IsPhoneCapture(captureLook) ? ", no tripod portrait, no third-person photographer framing" : "")}}.
""";
    }

    private static string BuildPreserveOutfitPrompt(
        JsonObject look,
        string skuRefs,
        bool preserveScene,
        string sceneEntry,
        string sceneRealism,
        string poseText,
        string actionsText,
        string cameraLine,
        string captureClause,
        CaptureLook capture)
    {
        // The non-preserve branch joins the sections with "\n" and blank lines so they keep the
        // layout of the full prompt.
        var mainGuidance = preserveScene
            ? "SCENE / POSE LOCK — the background, room, wall, floor, furniture, props, lighting, camera position, framing, perspective and the subject's body pose are exactly as in @Image2; do not move the subject, do not change the scene or the pose. Replace only the face, hair and skin tone with @Image1; keep the body, outfit and pose from @Image2."
            : $"SCENE LOCK (from learned library) — {sceneEntry}\n{(sceneRealism.Length > 0 ? "SCENE REALISM — " + sceneRealism : "")}\nSCENE (visual translation) — {Text(look, "scene_en")}\nPOSE / ACTION — {poseText}\nLEARNED ACTIONS — {actionsText}\nLIGHT — {Text(look, "light_en")}\nCAMERA — {cameraLine}\n\n{captureClause}\n\n{RealismLine(capture)}";
        // The anti-tripod tail is added only when the scene is not preserved, because a preserved
        // scene keeps @Image2's own camera position.
        return $$"""
Photorealistic candid fashion photograph for a Chinese e-commerce outfit video, vertical 3:4.

SUBJECT — the exact same person as @Image1. Same face, facial features, skin tone, hair colour, hair length and style, body proportions and apparent age. Do not beautify, slim, age, change their hairstyle, or substitute another person.

OUTFIT LOCK — the subject is wearing exactly the complete outfit shown in {{skuRefs}}: every piece — top/outerwear, inner layer, bottom, shoes, bag and accessories — must match the reference image(s) exactly in colour, pattern scale, material, length, fit and wearing state. The reference may show the outfit worn by a model or laid out flat; either way, put exactly these pieces on the subject — do not add or omit any. Do not add, remove, replace, restyle, tuck, shorten, recolour or cover any piece; do not invent a different bottom, shoes or bag; no extra layers or accessories. Reproduce the print/pattern, fur/trim, seams, zip/hardware and brand marks exactly as shown. The outfit is final and must not be re-styled.

PROP LOCK — do not add any prop that is not visible in the outfit reference: no coffee cup, umbrella, phone, hat, extra bag or shopping bag. The bag in the reference is the only bag. The pose describes body movement only.

{{mainGuidance}}

NEGATIVE — no text, no watermark, no logo, no extra person, no duplicate body, no deformed hands, no floating accessories, no changed outfit, no new garments, no extra bag or shoes, no different bottom, no added layers or accessories, no runway pose, no seamless studio backdrop, no HDR glow{{(CaptureLookPolicy.IsPhoneCapture(capture) && !preserveScene ? ", no tripod portrait, no third-person photographer framing" : "")}}.
""";
    }

    /// <summary>
    /// Four regex passes, each case-insensitive, run in order. Chinese holding-verb plus prop
    /// phrases are dropped. English "holding/carrying/with (a|an) prop" phrases are dropped.
    /// Phone-over-face wording becomes a hand-beside-face phrase. Selfie words become a standing
    /// phrase. Example: "holding a coffee cup while walking" becomes "while walking" after the
    /// final Trim.
    /// </summary>
    private static string RemoveProps(string text)
    {
        // Null, empty or whitespace-only text is returned as is, without running any regex.
        if (string.IsNullOrWhiteSpace(text)) return text;
        // Longer alternatives such as 咖啡杯 and 雨伞 come before 咖啡 and 伞, so the whole prop word is
        // removed rather than leaving a fragment behind.
        var cleaned = System.Text.RegularExpressions.Regex.Replace(text,
            @"(手持|拿着|举着|撑着|提着|握着)\s*(咖啡杯|咖啡|雨伞|伞|手机|购物袋|外带杯)", "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned,
            @"\b(holding|carrying|with)\s+(a\s+|an\s+)?(coffee\s*cup|coffee|cup|phone|smartphone|umbrella|shopping\s*bag)\b", "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // This pass replaces the phrase instead of deleting it, so the gesture survives without
        // the phone.
        cleaned = System.Text.RegularExpressions.Regex.Replace(
            cleaned,
            "手机挡脸|手机遮脸|phone\\s+covering\\s+(the\\s+)?(lower\\s+)?face",
            "手抬到脸侧",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // 对镜自拍 is listed before 自拍 so the whole phrase is replaced once. \b keeps "selfie" from
        // matching inside longer English words.
        cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, "对镜自拍|自拍|\\bselfie\\b", "站定",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return cleaned.Trim();
    }

    /// <summary>
    /// Precedence: an explicit capture_look wins, then scene S02 means PhoneSelfie, and otherwise
    /// the value is inferred from the lower-cased scene, pose and camera text. Example: with no
    /// capture_look and scene S02, the result is PhoneSelfie whatever the text says.
    /// </summary>
    public static CaptureLook ResolveCapture(JsonObject look, string sceneId)
    {
        var captureText = Text(look, "capture_look");
        if (captureText.Length > 0) return CaptureLookPolicy.Parse(captureText);
        if (sceneId == "S02") return CaptureLook.PhoneSelfie;
        var clues = string.Join(" ", Text(look, "scene"), Text(look, "scene_en"),
            Text(look, "pose"), Text(look, "pose_en"), Text(look, "camera_en")).ToLowerInvariant();
        // No explicit value is given, so the clue text alone decides the result.
        var inferred = CaptureLookPolicy.Parse(null, clues);
        // The ordinary phone snapshot the inference gives is the candid look; walking and
        // crop-safe candid shots share its one clause here, so no scene refinement is needed.
        return inferred;
    }

    /// <summary>
    /// Four fixed precedence clauses always appear. A selfie composition clause is appended only
    /// for PhoneSelfie, and the list is joined with "\n". The mirror test matches the one in
    /// BuildLookPrompt, so the composition clause and the pose override choose the same case.
    /// </summary>
    private static string BuildCaptureClause(CaptureLook capture, JsonObject look, string sceneId)
    {
        var clauses = new List<string>
        {
            "CAPTURE LOOK — " + CaptureLookPolicy.Prompt(capture).Trim(),
            "The capture look controls only the device, camera height/perspective, lens character, depth of field, light quality/texture and pose. It never supplies a location. The location, background, floor, walls and environment always come from the style reference plate or the background plate. Keep exactly the environment the plate shows; if the plate is a plain white or seamless surface, keep that plain surface and do not add or substitute another environment.",
            "CAPTURE LIGHT PRECEDENCE — the style plate supplies the location, background and baseline light direction; the capture look supplies light quality/texture (softbox/strobe, direct flash, film grain/halation, phone HDR), lens character, focus/depth of field and pose. The capture's photographic signature must remain visible even when the plate is a plain studio or another environment; do not let the plate's even light erase it.",
            "CAPTURE DEVICE PRECEDENCE — the capture look decides whether this is a phone or camera photograph. If it says phone, the image must read as a handheld smartphone photograph (slight wide-angle, deep focus, conversational distance, handheld perspective) even when the style photography mentions film or editorial; do not render studio strobe, 85mm compression or a formal catalog pose. A phone capture must show a 2–4° camera roll, a subject 4–8% of the frame width off centre, phone sensor noise and real skin texture; a level, centred, noise-free, retouched result counts as a camera photograph and does not satisfy this capture. If it says camera, do not add phone distortion or a selfie look. The capture never decides the location or background; the plate owns them.",
        };
        if (capture == CaptureLook.PhoneSelfie)
        {
            // The probe is lower-cased first, so the plain Contains calls match "Mirror" as well.
            var probe = (sceneId + " " + Text(look, "camera_en") + " " + Text(look, "pose_en")).ToLowerInvariant();
            var mirror = sceneId == "S02" || probe.Contains("mirror") || probe.Contains("镜");
            clauses.Add(mirror
                ? "MIRROR SELFIE COMPOSITION — this photograph is taken by the model themself through a mirror. The camera is the phone in their hand and the subject the viewer sees is their mirror reflection. Show exactly one person: their reflection holding the phone in one hand at chest or face level, the phone clearly visible in the mirror, their face turned toward the phone screen, and the room reflected behind them. Never place a separately posed model standing in front of the mirror photographed by a third person; never render a second full-body duplicate, a second person, a tripod, an external camera or a photographer. The phone and the mirror relationship override every contradictory pose or camera sentence above."
                : "ARM'S-LENGTH SELFIE COMPOSITION — the phone is in the model's own extended hand toward the lens; the phone edge or their forearm is visible at the lower corner of the frame, the phone's wide lens makes their head and shoulders slightly larger, and there is exactly one person. No tripod, no external camera, no third-person photographer.");
        }
        return string.Join("\n", clauses);
    }

    /// <summary>
    /// Non-phone captures and empty text pass through unchanged. For phone captures, tripod phrases
    /// and "shot by a friend/photographer/assistant/third person" are removed.
    /// </summary>
    private static string CameraText(string text, CaptureLook capture)
    {
        if (!CaptureLookPolicy.IsPhoneCapture(capture) || text.Length == 0) return text;
        var cleaned = System.Text.RegularExpressions.Regex.Replace(text,
            @"\b(fixed\s+)?tripod(\s+shot)?\b|\btripod-mounted\b|三脚架", " ",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned,
            @"\bshot by (a |an )?(friend|photographer|assistant|third person)\b", " ",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Example: "fixed tripod shot, eye level" becomes " , eye level" and is then trimmed of
        // spaces and punctuation to "eye level".
        cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\s{2,}", " ").Trim(' ', ',', ';', '.');
        // If the cleanup removes everything (for example the text was just "tripod"), the original
        // text is returned, so the CAMERA line is not left blank.
        return cleaned.Length == 0 ? text : cleaned;
    }

    /// <summary>按拍摄介质给出写实约束：自拍、手机随手拍与其余介质各有一句。</summary>
    private static string RealismLine(CaptureLook capture) => capture switch
    {
        CaptureLook.PhoneSelfie => "REALISM — a real smartphone selfie: phone-wide perspective at arm's " +
            "length or mirror distance, handheld imperfection, available light, real skin texture with " +
            "pores and tiny flaws, flyaway hair, believable hand actually gripping the phone, natural " +
            "fabric folds and weight, ordinary real-world room behind. Not a studio advert, not a beauty " +
            "filter, not a tripod portrait, not a third-person photograph of someone posing.",
        CaptureLook.PhoneSnapshot => "REALISM — shot on a phone " +
            "by a friend, available light, slight handheld imperfection, off-centre framing, real skin " +
            "texture with pores and tiny flaws, flyaway hair, natural fabric folds and weight, believable " +
            "hands, ordinary real-world background. Not a studio advert, not a beauty filter, not a glossy campaign.",
        _ => "REALISM — natural available light, real skin texture with pores and tiny flaws, flyaway hair, " +
        "natural fabric folds and weight, believable hands, ordinary real-world background. Not a beauty filter, " +
        "not a glossy campaign, not a phone snapshot."
    };

    /// <summary>
    /// A null node or a missing key gives "". String values are trimmed. Values whose
    /// GetValue&lt;string&gt; throws InvalidOperationException, such as numbers or booleans, fall
    /// back to their JSON text with surrounding quotes stripped, so 3 becomes "3".
    /// </summary>
    private static string Text(JsonObject? node, string key)
    {
        var value = node?[key];
        if (value is null) return "";
        try { return value.GetValue<string>().Trim(); }
        catch (InvalidOperationException) { return value.ToJsonString().Trim('"'); }
    }

    /// <summary>把部件对象渲染成提示词片段：先写 item（缺失时为 "none"），再附上有值的细节字段；
    /// 对象为空时返回 "none"。</summary>
    internal static string DescribePart(JsonObject? value, params string[] detailKeys)
    {
        if (value is null) return "none";
        var parts = new List<string>();
        var item = Text(value, "item");
        parts.Add(item is { Length: > 0 } ? item : "none");
        foreach (var key in detailKeys)
        {
            var detail = Text(value, key);
            if (detail.Length > 0) parts.Add($"{key}: {detail}");
        }
        // With only the item present the result has no parentheses. Example:
        // {"item":"loafers","heel":"flat"} gives "loafers (heel: flat)". Details without an item
        // give "none (color: black)".
        return parts.Count == 1 ? parts[0] : $"{parts[0]} ({string.Join("; ", parts.Skip(1))})";
    }
}

/// <summary>图生视频失败；SwitchLine 表示是否建议改走另一条线路。</summary>
public sealed class OotdVideoGenerationException : InvalidOperationException
{
    public OotdVideoGenerationException(string message, bool switchLine, string lineId,
        string? taskId = null, long usageId = 0, string? jobId = null, bool canResume = false)
        : base(message)
    {
        SwitchLine = switchLine;
        LineId = lineId;
        TaskId = taskId;
        UsageId = usageId;
        JobId = jobId;
        // CanResume is forced to false when taskId is null or blank, so callers can only resume a
        // task they can actually name.
        CanResume = canResume && !string.IsNullOrWhiteSpace(taskId);
    }

    public bool SwitchLine { get; }
    public string LineId { get; }
    /// <summary>已经提交的视频任务；只有非空时允许继续追踪同一任务。</summary>
    public string? TaskId { get; }
    public long UsageId { get; }
    public string? JobId { get; }
    public bool CanResume { get; }
}
