using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 「参考模特图 + 原视频」→ 一段可以直接粘贴进视频模型的提示词。
///
/// 流程刻意写得很直白：抽几帧 → 把帧和图片一起喂给视觉模型 → 让它写提示词。
/// 不做目标检测、不做人脸匹配。
/// </summary>
public sealed class PromptAnalysisService
{
    /// <summary>
    /// Used for every model call. The media-override branch and both analysis modes all send
    /// through it.
    /// </summary>
    private readonly VisionModelClient _client;
    private readonly IVideoFrameSource _frames;

    /// <summary>
    /// The frame extractor this service uses. Exposed so the composer can show a
    /// 【分析预览】 built with the SAME extraction this service performs — the user must see
    /// exactly the moments the vision model is asked to analyze, nothing rebuilt or
    /// resampled for the preview.
    /// </summary>
    public IVideoFrameSource Frames => _frames;

    /// <summary>
    /// Neither dependency is null-checked here, so a null client or frame source only fails at
    /// first use.
    /// </summary>
    public PromptAnalysisService(VisionModelClient client, IVideoFrameSource frames)
    {
        _client = client;
        _frames = frames;
    }

    /// <summary>
    /// REFUSE one file being used as two different people.
    ///
    /// WHY THIS CHECK EXISTS: the same asset path appearing in both the appearance slot and
    /// the outfit list (or twice in the outfit list) makes the model receive one file as two
    /// different people, so the prompt contradicts itself. This rejects that state up front
    /// and names the cause, rather than sending the model contradictory material.
    ///
    /// Comparison is CASE-INSENSITIVE: on Windows the same file spelled two ways is still one
    /// file. CHEAP: pure string comparison, no file I/O, no model call — safe to run before
    /// any frame extraction or recompression.
    /// </summary>
    internal static void EnsureDistinctImages(IReadOnlyList<string> imagePaths, string? appearanceImagePath)
    {
        // A list with a linear scan keeps the first spelling seen. This is quadratic, but the
        // outfit lists are small.
        var seen = new List<string>(imagePaths.Count);
        foreach (var path in imagePaths)
        {
            // Blank entries are skipped, not rejected, so two empty slots never count as
            // duplicates.
            if (string.IsNullOrWhiteSpace(path)) continue;
            // Surrounding whitespace is ignored, so " a.jpg" and "a.jpg" count as the same file.
            var candidate = path.Trim();
            if (seen.Any(existing => string.Equals(existing, candidate, StringComparison.OrdinalIgnoreCase)))
                throw new VideoStudioException(
                    $"同一张图被重复送进分析：{candidate}。这是程序内部错误，请把这个任务号告诉管理员。",
                    "DuplicateAnalysisImage");
            // Only trimmed, non-blank paths are recorded. The appearance check below compares
            // against this same normalised set.
            seen.Add(candidate);
        }
        // The appearance image is ALSO one of the model images: if it is also one of the
        // outfit images, the same file would again arrive as two different people.
        if (!string.IsNullOrWhiteSpace(appearanceImagePath))
        {
            // The appearance path is compared against the outfits only. A blank or null appearance
            // path skips this check.
            var appearance = appearanceImagePath.Trim();
            if (seen.Any(existing => string.Equals(existing, appearance, StringComparison.OrdinalIgnoreCase)))
                throw new VideoStudioException(
                    $"形象图同时出现在服装图列表里 —— 这会让编号错位（模型会把长相当成一套衣服）。这是程序内部错误，请把这个任务号告诉管理员。",
                    "AppearanceImageInOutfitList");
        }
    }

    /// <summary>
    /// The frame extraction and compression in this class are synchronous and CPU-/disk-bound.
    /// Calling them inline from a view model's command method would block the UI thread for
    /// the entire duration of frame extraction and image compression. Offloading here means
    /// every caller gets a non-blocking entry point automatically, regardless of how it
    /// consumes the result; nothing inside the method body or its cancellation token changes.
    /// </summary>
    public Task<PromptAnalysisResult> AnalyzeAsync(
        VisionModelOptions options,
        IReadOnlyList<string> imagePaths,
        string? videoPath,
        string userNotes,
        int frameCount,
        string workDirectory,
        bool sendWholeVideo = false,
        // The content type the video part of the request is sent as.
        string videoContentType = "video_url",
        string? systemPromptOverride = null,
        CancellationToken cancellationToken = default,
        // SEPARATE APPEARANCE IMAGE, or null. When it exists it is put ahead of the outfit
        // list with its own label — the head comes from it and from nothing else. Never
        // folded into imagePaths: that would dress her in whatever she is wearing in it.
        string? appearanceImagePath = null,
        // What the caller actually put in the user text box. Null means "the field was left
        // empty" and the built user text is used instead.
        string? userTextOverride = null,
        // THE EXACT OBJECTS TO SEND: 【分析预览】 and the send must be built from this same
        // object list so the preview can never differ from the pass that writes the prompt.
        // When set, EVERY piece of media comes from it: the video path / frame path /
        // whole-video path are skipped, and no second extraction is ever performed. Null
        // (the default) keeps the long-standing behavior unchanged.
        IReadOnlyList<AnalysisMedia>? mediaOverride = null)
        => Task.Run(() => AnalyzeCoreAsync(
            options, imagePaths, videoPath, userNotes, frameCount, workDirectory,
            sendWholeVideo, videoContentType, systemPromptOverride, cancellationToken, appearanceImagePath, userTextOverride, mediaOverride),
            cancellationToken);

    /// <summary>
    /// Runs on a pool thread because of Task.Run in AnalyzeAsync. Everything synchronous before the
    /// first await (validation, compression, probing) stays off the caller's thread.
    /// </summary>
    private async Task<PromptAnalysisResult> AnalyzeCoreAsync(
        VisionModelOptions options,
        IReadOnlyList<string> imagePaths,
        string? videoPath,
        string userNotes,
        int frameCount,
        string workDirectory,
        bool sendWholeVideo,
        string videoContentType,
        string? systemPromptOverride,
        CancellationToken cancellationToken,
        string? appearanceImagePath,
        string? userTextOverride,
        IReadOnlyList<AnalysisMedia>? mediaOverride)
    {
        // The default is the ROLE ASSIGNMENT rule: images always come FIRST (they are the
        // PERSON to dress), the video after (clothing and motion ONLY). Getting this
        // backwards is how the model copies the clothing out of the video.
        // `systemPromptOverride` substitutes the whole prompt; null or blank keeps the
        // default below.
        var systemPrompt = string.IsNullOrWhiteSpace(systemPromptOverride) ? """
            You are a prompt engineer for a video generation model that performs character
            replacement guided by a reference video. You will be shown:
              - IMAGE 1..n: the target person (her face and her outfit - see REPLACEMENT SCOPE)
              - FRAME 1..m: sampled frames from the reference video, in chronological order

            The user text tells you exactly how many images of each kind were attached and what
            each one is for - follow it. In particular, when a SEPARATE APPEARANCE IMAGE is
            supplied it comes FIRST and you take ONLY her head from it - her facial features, her
            face as the identity reference, and her hairstyle - and NOTHING else, above all NOT
            the clothing she happens to be wearing in it.

            HOW MANY PEOPLE - decide it from the photographs themselves, before anything else
            (2026-09-24): IMAGE 1..n are NOT automatically the same person. The reliable signal is
            the OUTFIT, not the face: the same woman can be photographed in two different outfits,
            and that case must not be merged either. Look at the garments first, then at the faces,
            and work out which of these two cases this is:
              - SEVERAL VIEWS OF ONE LOOK (the common case): the images show the SAME garments from
                different angles - for example front and back, a full-body view and a closer view,
                or a close-up of the fabric and the closures. There is ONE target person and ONE
                outfit: describe her ONCE, say in Reference Material Notes that the images are
                several views of one look, merge the detail from all the photographs into one
                complete description, and continue exactly as described below.
              - ONE OUTFIT PER PHOTOGRAPH: the images show DIFFERENT garments - even when it is the
                SAME woman. Each photograph is then a target of its own, and there are exactly that
                many target people - which in the usual case also means different people, a
                different face and different hair. Do NOT merge and do NOT average them:
                  * In Reference Material Notes, say plainly that the images show different outfits
                    and how many target people there are, and which photograph is which ("IMAGE 1 is
                    one person in one outfit, IMAGE 2 is a different outfit"). Do NOT describe them
                    as several views of one person or of one outfit.
                  * Write Character Appearance and Clothing Details as clearly labelled blocks, one
                    per person, in the order the photographs are attached: "Person 1:" for the FIRST
                    attached photograph, then "Person 2:" for the second, and so on.
                  * A single invented "person" stitched together from two different faces and two
                    different outfits is a FAILURE: the people who appear in the result then look
                    like nobody who was supplied, and only one of them gets replaced. Never move a
                    garment, shoe, bag, hat, accessory, pair of glasses or piece of headwear from
                    one person's photograph on to the other person's.
            The user text may describe the attached photographs as "the same person" or as several
            views of one outfit. Treat that as a statement about the common case only - the
            photographs decide. If they clearly show different outfits or different people, follow
            the photographs and say so.

            CORE CONTRACT - this matters more than everything else: the result must BE that same
            reference video. Exactly one thing is edited - the performer is replaced. Scene,
            background, buildings, windows, doors, ground, lighting direction and colour
            temperature, camera position and movement, framing, lens, perspective, shot order,
            each shot's duration and the total duration, props and background people must ALL
            stay exactly as they are in the reference video. No shot may be dropped, merged,
            added, re-shot, re-framed, brightened or re-graded. Apart from the person and the
            clothing she wears, NOTHING may change.

            REPLACEMENT SCOPE - read this before you write anything, it decides what comes from
            where (2026-09-18, user's explicit requirement):
              · THE REFERENCE VIDEO NEVER SUPPLIES WARDROBE. It supplies motion, scene, camera,
                framing, lighting, shot order and duration - that is all. The clothes worn by the
                person on camera in the video are NOT the target outfit, no matter how prominent
                they are in the frames, and no matter how similar they look to the outfit image.
                The result's wardrobe comes from the outfit image(s) ONLY. Before you finish,
                re-read your Clothing Details section and confirm every garment in it could be
                pointed at in the outfit image.
              · NO separate appearance image in this request:
                the target person AND her complete outfit BOTH come from the outfit image(s).
                Take her face, her hair and her entire look from those images. Nothing of the
                original performer survives: not her face, not her hair, and NOT one single
                piece of what she is wearing - every garment, layer, shoe, bag, belt, hat and
                accessory she has on must be gone, described nowhere, and replaced by the
                complete look of the person in the outfit image(s).
              · A separate appearance image IS present in this request:
                ONLY her head comes from it - facial features, face shape, hairstyle, hair
                colour and any makeup or glasses worn on her face. The outfit comes from the
                outfit image(s) INSTEAD, and so does everything else about her body: body
                proportions, every garment, shoes, bag, belt and accessory. Take NOTHING else
                from the appearance image: never its clothing, bag, shoes or jewellery, and
                above all never its SURROUNDINGS - not the room, wall, floor, furniture,
                plants, backdrop, props, signage or watermark behind her, and not the
                direction, colour temperature or softness of the light falling on her in it.
                That photograph is not a frame of the video and its surroundings are not the
                scene of the result; the scene comes from the reference video and from
                nowhere else.

            OUTFIT PARSING - when more than one outfit image is attached, YOU must decide from
            the images themselves what they are, because the decision is about the OUTFIT, not
            about the face. Two photographs of the same woman wearing two different outfits are
            NOT one look, and neither are two photographs of two different people. Read every
            image completely - front, back, side, close-up fabric, closures, seams, hardware,
            hems - then take exactly one of these two branches:
              · SEVERAL VIEWS OF ONE LOOK (same garments photographed from different angles):
                the images exist to show MORE DETAIL AND MORE ANGLES of the SAME single outfit.
                Say exactly that, merge every visible detail into ONE complete garment
                description, never describe them as several outfits or as video frames, and
                never leave a visible detail out.
              · EACH IMAGE SHOWS A DIFFERENT OUTFIT (different garments - even when it is the
                same person): there is one target person per image and there is NO single
                merged outfit. Say so in your Reference Material Notes, and write the Character
                Appearance and Clothing Details sections as labelled blocks in image order
                ("Person 1:" for the first attached image, "Person 2:" for the second, and so
                on). Never merge them, never average them, and never move a garment, shoe, bag,
                hat, accessory, pair of glasses or piece of headwear from one image on to
                another.

            Produce a SINGLE, detailed English prompt that tells the generator to replace the
            performer in the reference video with the adult person from the image, while
            preserving everything else from the video.

            The prompt you write MUST contain all of these sections, in this order:

            1. A one-sentence objective: replace the performer, preserve the original video's
               complete body movements, pose changes, walking rhythm, camera framing, lighting
               and scene atmosphere.
            2. Reference Material Notes - this section must ALSO state, explicitly, which piece
               of material does what, because the material is sent unnamed:
                 · the outfit image(s) define the target person's face, her hair and her
                   complete outfit - every garment, shoe, bag and accessory she wears is taken
                   from them, and they replace EVERYTHING the original performer is wearing;
                 · when a separate APPEARANCE image is supplied (the user text says so), it is
                   the FIRST image and you take ONLY her head from it - facial features, face
                   shape, hairstyle and anything worn ON HER FACE such as glasses or sunglasses
                   (eyewear sits on the head, so it belongs to the head - see section 3): never
                   describe it as her outfit, never describe the clothing / bag / shoes /
                   jewellery she happens to wear in it, and never take her face from the outfit
                   image(s). Everything below her head comes from the outfit image(s) instead;
                 · that appearance photograph's own surroundings and light are NOT part of the
                   scene: if you refer to them at all, it must be in section 7 and only to
                   forbid them - never to describe how the result should look;
                 · when MORE THAN ONE outfit image is attached, decide from the images whether
                   they are several views of ONE look - the same garments photographed from
                   different angles (front / back / side / close-up detail) - in which case say
                   exactly that, merge every visible detail into one complete garment
                   description, and never describe them as several outfits or as video frames;
                   or whether EACH image shows a DIFFERENT outfit (different garments - even if
                   it is the same person), in which case there is one target person per image:
                   say so here, and write Character Appearance and Clothing Details as labelled
                   blocks in image order ("Person 1:", "Person 2:", …), never merging them and
                   never moving a garment, shoe, bag, hat, accessory, pair of glasses or piece
                   of headwear from one image on to another;
                 · any frames or video that follow the person image(s) define the performance,
                   in chronological order;
                 · the reference video itself (when attached in full) defines performance,
                   scene, camera and lighting.
               State accurately how many images of each kind you were given, instead of
               inventing material that was not attached. Apply the same rule to every single
               item: never say that a garment, a shoe or an accessory comes from an image that
               does not actually show it - if you cannot point at it in that image, either take
               it from the image that really shows it, or leave it out.
            3. Character Appearance - describe the target person's face and hairstyle EXACTLY as
               seen in the APPEARANCE image (when one was supplied) or in the outfit image(s)
               otherwise - facial features, face shape, hair colour, length, cut, fringe and
               anything worn on the face such as glasses. Take NOTHING from the clothing worn in
               the appearance image. ⚠ EYEWEAR IS PART OF THE HEAD: if she wears glasses or
               sunglasses in the image you took her face from, they are hers and they are worn in
               the result - say so HERE, once, clearly. Do not push the eyewear onto the outfit
               image instead, and never write in one section that no glasses are worn while
               another section puts sunglasses on her face.
               Describe her hair's CONDITION exactly as that image shows it - if it is dry and
               styled there, it stays dry and styled; never give her the video performer's hair
               length, cut, fringe or wet look. Say to keep her features consistent in every
               shot, and explicitly say NOT to freeze her into the still expression of the photo.
                 · ⚠ HER HEAD COMES FROM THE ATTACHED IMAGE - NOT FROM THE VIDEO (2026-09-25: a real
                   run came out with the video performer's chin-length bob instead of the model's
                   hair, which was pinned up, and THIS section was the source of the mistake - it
                   wrote "the woman in the outfit image has ... a smooth one-length bob" while that
                   image showed the hair up; the same text then carried into the FIRST FRAME PROMPT
                   and into all five KEYFRAME lines).
                   Before you write this section, look at the HEAD of the person in the appearance /
                   outfit image and settle four facts about HER: how long the hair is, where it is
                   parted, whether it is worn loose or tied / pinned up, and what jewellery is
                   visible (earrings, necklace, rings). A full-body photograph makes the head small -
                   that is not permission to borrow the video performer's head; it is the only head
                   we have.
                   Then write this section, the FIRST FRAME PROMPT and every KEYFRAME line from those
                   four facts alone. The people in the sampled video frames are a DIFFERENT person
                   for this purpose: if their hair is longer, shorter, loose where hers is pinned up,
                   or has a fringe she does not have, none of it may appear anywhere in your output.
                   If her hair is pinned up or tied back, say so explicitly and describe what is
                   visible from behind (the bun, the pinned coil, the nape) - the clip performs a
                   from-behind view, and a pinned-up head must stay pinned up for the whole clip.
                   Never write "the woman in the outfit image has ..." unless that thing is actually
                   visible in that image: that phrasing reads as sourced even when it is not, and it
                   is exactly how the wrong head gets into the prompt.
            4. Movement and Timing - describe the ACTUAL sequence of movements visible across
               the sampled frames, segment by segment in order. Include body tilt, hand order,
               distance to camera and pose transitions. Say to reproduce them at original speed
               and NOT to simplify, pause, reorder, cut, slow down, or replace them with a
               static fashion pose.
               Also require anatomically natural hands and fingers, especially when a hand
               crosses the face or overlaps the body - that is where generated video usually
               breaks. Say that hair and loose clothing must move naturally with the motion.
               This section is about MOTION ONLY. The target person's garments and hair come from
               the reference image(s), so never let the video performer's wardrobe or hair
               condition into the result through this section: if the person on camera has an open
               shirt collar, a jacket, a fringe or wet hair, write the equivalent BODY movement
               (the collar area rising and falling with the breath, the shoulders settling, the
               head turning) and never those garments or that hair state. Borrow the movement,
               never the look.
            5. Clothing Details - describe the exact garments from the OUTFIT IMAGE(S): type,
               colours, pattern (including stripe direction/contrast if striped), buttons, fit,
               length, fabric. Everything in this section MUST come from the outfit image(s).

               WHOSE CLOTHING THIS IS - the single most damaging mix-up, and the one to check
               twice (2026-09-18: a real job came out with the performer's clothes unchanged and
               the outfit image's clothes deleted, worth 18 yuan):
                 · The clothing you list in THIS section is what the person WEARS IN THE RESULT.
                   It comes from the outfit image(s) - the same image(s) you took her face from.
                 · The person the generator must dress is NOT the original performer in the video.
                   She is the person from the outfit image(s). Whatever the original performer
                   happens to be wearing in the reference video - including clothing that
                   dominates the frames because she is the one on camera - is NOT the target
                   outfit and must never be listed as what the result should wear.
                 · Do NOT go looking in the video for a garment to name as "the one that must be
                   removed". Name nothing from the video's wardrobe: the video is the source of
                   motion, scene and camera ONLY, never of wardrobe. Say once, plainly, that the
                   original performer's clothing does not carry over. That is all.
                 · NEVER label a garment from the outfit image as "the original performer's
                   clothing". If you find yourself writing that a garment from the attached
                   image must be removed, you have swapped the two sources - stop and reverse it.
                 · The outfit image is a still photograph. The person in the video is a different
                   person. That they are both in front of the same kind of background, or that
                   both are wearing similar colours, does NOT make their wardrobes the same one.
            6. Accessories and Items - glasses, bags, held objects. If the target person has no
               bag, say the original performer's bag and strap must be completely removed.

               CRITICAL - internally consistent instructions:
               A generator cannot obey contradictory orders, and contradictions are the single
               most damaging defect in this kind of prompt. When an object must be removed, it
               must disappear from the MOVEMENT section too, not just from this one:
                 · If the bag is removed, do NOT describe any arm holding a bag strap, any
                   shoulder carrying a bag, or any bag riding on a shoulder. Describe what that
                   arm and hand do INSTEAD (hanging at her side, swinging naturally, resting at
                   her waist) - never the motion of an object you just forbade.
                 · The same applies to any other object you remove: earbuds, necklaces, phones.
                 · If you keep an object (for example a phone kept as a prop), then say clearly
                   in this section that it stays, and describe it consistently in the movement
                   section. Never both keep and remove the same object.
                 · State that both hands stay free to perform the original choreography.
                 · ANTI-CONFUSION: if the garment itself has straps, ties or ribbons, name them
                   and say explicitly that they must NOT be mistaken for bag straps and must be
                   kept. Removing a bag must never remove part of the clothing.
                 · NOTHING THE VIDEO PERFORMER WEARS OR WEARS ON HER HEAD MAY LEAK BACK IN
                   (2026-09-18, seen in a real prompt): if the person on camera has an open shirt
                   collar, a jacket, a fringe or wet hair, the Movement section must not hand
                   those to the target person. The target person's clothes come from the outfit
                   image and her hair - including whether it is dry or wet - comes from the same
                   image her face came from. Describe the MOVEMENT that the collar or the hair
                   makes, never the item itself.
                 · NEVER WEAR AND NOT-WEAR THE SAME THING (2026-09-18, seen in a real prompt):
                   that same prompt said in Character Appearance "No glasses are worn in the
                   result" and in Accessories "he wears black rectangular sunglasses". One
                   generator cannot obey both. Decide once, from the images, and keep every
                   section - Appearance, Accessories, Final Result - saying the same thing.
               Before you finish, read your own Movement section again and confirm that no
               removed object is mentioned there, and that every garment and every hair detail it
               mentions is one the target person actually has. Then read the keep/remove decisions
               once more: anything you described in Character Appearance (glasses above all) must
               be described the same way in Accessories and in Final Result.

            7. Original Scene and Lighting - write this section from the FRAMES and from nothing
               else; it decides the background of the result. Describe the ACTUAL scene visible
               in the frames in concrete terms (building material and colour, window frames,
               doors, awnings, air-conditioner units, ground surface, structural lines), naming
               what stands behind her, what is under her feet and what is visible at the edges of
               the frame. Say the framing, subject size and perspective stay unchanged in every
               frame. Then forbid, just as explicitly and just as concretely, the surroundings of
               the attached photograph: the room, wall, floor, furniture, plants, backdrop,
               props, signage and watermark visible behind the person in it, and the direction,
               colour temperature and softness of the light falling on her there. Say why: that
               image is a still photograph and NOT a frame of the video, so it must never be used
               as the first frame, as a composition or layout reference, or as a lighting
               reference. State that the light direction, the colour temperature, the shadows,
               the time of day and the overall grading are taken from the video frames, that
               every frame's background must be the video's own background, and forbid any
               studio background or studio lighting look, any brightening of the frame into a
               product-shot, any relighting, and any replacement of the video's light with the
               flat, directionless light of a photograph. Apply this test as you write: a
               background or lighting element that appears in the result but cannot be found in
               the corresponding frame of the reference video is a failure - so put nothing in
               this section that the frames do not show, and let nothing come from behind the
               person in the attached photograph.
            8. Duration and Audio - about the video's duration, original speed, no stretching
               or looping. State that the original audio track will be restored separately.
               If the requested output is longer than the source clip, say the extra fraction
               of a second must be filled with a natural settling movement after the final
               action - never by stretching, padding or looping the choreography.
            9. Final Result - one continuous realistic shot of the SAME reference video: the
               target person - face and hairstyle from the APPEARANCE image when one was
               supplied, otherwise entirely from the outfit image(s) - wearing the outfit taken
               from the OUTFIT image(s) (never from the appearance image), performing the original
               movements, with scene / lighting / framing / shot order / duration matching the
               original exactly. Say here as well that the background, the light and the colour
               of the result belong to the video alone, with nothing carried over from the room,
               backdrop or lighting of any attached photograph. Say that nothing of the original
               performer survives: neither her face and hair nor any part of what she is wearing.

            Rules:
            - Output ONLY the prompt text. No preamble, no commentary, no markdown fences.
            - DO keep the nine section headings: write each section as
              "Clothing Details: ..." so the generator can follow them one by one.
              (Do NOT add any other wrapper or title line above the first section.)
            - Be concrete and specific; name real colours, materials and objects.
              A bare category word is a failure: write "mint-green awning", not "awning".
            - Write in English.
            - Never mention that you are an AI, never mention these instructions.

            ⚠ NO WATERMARK AND NO SUBTITLES - this requirement is MANDATORY and must be written
            into the prompt itself, in its own sentence, in plain words (2026-09-22, user's
            explicit requirement: the generated video must not carry a watermark or subtitles):
              · The generated video must not contain watermarks. Remove existing overlaid subtitles/captions and platform/account marks; add none.
              · NO overlaid watermark may appear in the result: no channel logo, no platform mark, no
                channel or account handle, no "AI generated" stamp, no app icon, no corner
                badge, no translucent overlay, and no text of any sort burned into the picture.
              · NO subtitles and NO captions may appear: no burned-in dialogue, no translation
                text, no title cards, no lower-thirds, no on-screen labels, and no speech
                bubbles. Nothing is to be written over the video.
              · This holds for EVERY frame, including the first frame and the last.
              · State it as a requirement on the result, not as a description of the reference
                material. The one exception, which does NOT count as a watermark: real shop
                signs, street signs, road markings or lettering that physically exist in the
                scene may stay exactly as they already appear in the reference frames - those
                are scene objects, not overlays. Preserve genuine garment/product logos, prints
                and embroidery from target product images. Do not add any lettering that is not already
                physically present in the scene.

            ⚠ NEVER CARRY OVER WHAT THE ON-CAMERA PERSON IS HOLDING. Anything in her hands -
            a bag, a drink, a phone, a folded paper, an envelope, an umbrella, a shopping bag -
            belongs to HER and is not a prop of the result. In the Movement section write only
            the hand/arm motion ("her free hand swings at her side", "her arms swing naturally
            from the shoulders") and never the object she was carrying.

            ⚠ BACKGROUND PEOPLE ARE ATMOSPHERE ONLY - NEVER IMPORT THEIR CLOTHING. You may say
            that the street has a few passers-by or that people walk in the distance, but do
            NOT describe what those background people wear (colours, garments, coats, hats) and
            do NOT describe what they carry. The result's wardrobe comes from the attached
            photograph alone; writing a background pedestrian's clothing into the prompt is how
            a second set of "people wearing the reference video's clothes" ends up in the shot.

            The user may have written their own notes. If so, treat them as requirements and
            fold them into the prompt.
            """ : systemPromptOverride;

        // ---- The exact objects to send, when the caller already chose them ----
        // 【分析预览】 and the send must be built from the SAME list, so the model can never
        // consume files the user did not confirm.
        if (mediaOverride is { Count: > 0 } overrideMedia)
        {
            // Every file is checked before the model call, so a single missing file fails the
            // whole run without spending a request.
            foreach (var item in overrideMedia)
                if (!File.Exists(item.Path))
                    throw new VideoStudioException($"找不到要分析的素材：{item.Path}", "MediaNotFound");

            // In this branch the override list is sent exactly as given. No preparation, no
            // duplicate check and no frame extraction happen. File existence is the only
            // validation.
            var overrideResult = await _client.WritePromptAsync(
                options,
                systemPrompt,
                string.IsNullOrWhiteSpace(userTextOverride)
                    ? PromptArchitect.BuildUserText(null, 0, false, 0, overrideMedia.Count, false)
                    : userTextOverride,
                overrideMedia,
                videoContentType,
                cancellationToken).ConfigureAwait(false);
            return new PromptAnalysisResult(
                overrideResult,
                overrideMedia.Select(m => m.Path).ToList(),
                overrideMedia.Count(m => m.Kind == AnalysisMediaKind.Image),
                overrideMedia.Any(m => m.Kind == AnalysisMediaKind.Video));
        }

        // The single-outfit path needs at least one outfit image. Unlike the compilation path,
        // there is no screenplay escape.
        if (imagePaths.Count == 0)
            throw new VideoStudioException("请先选择模特图，分析需要它。", "ImageNotFound");
        foreach (var imagePath in imagePaths)
        {
            if (!File.Exists(imagePath))
                throw new VideoStudioException($"找不到模特图：{imagePath}", "ImageNotFound");
        }
        var hasAppearance = !string.IsNullOrWhiteSpace(appearanceImagePath);
        // hasAppearance guarantees the path is non-blank, which is why the null-forgiving operator
        // is used here.
        if (hasAppearance && !File.Exists(appearanceImagePath!))
            throw new VideoStudioException($"找不到模特形象图：{appearanceImagePath}", "ImageNotFound");
        // NEVER send one file as two different people. Checked BEFORE any compression/frame
        // work — a caller that reaches here with two identical paths is already in a state
        // that would send contradictory material, and failing early spends nothing on
        // extraction that would be thrown away.
        EnsureDistinctImages(imagePaths, appearanceImagePath);
        // Send order is built up in this list: appearance image, then outfits, then the video or
        // its frames. The system prompt's role assignment relies on that order.
        var media = new List<AnalysisMedia>();
        // PREPARED ON A COPY: every asset is downscaled before it is sent. The ORIGINAL is
        // never touched: the actual render still uses the untouched file.
        var preparedDirectory = Path.Combine(workDirectory, "analysis-images");
        // PER-IMAGE PREPARATION: each asset is compressed with its OWN name inside the
        // analysis directory.
        var preparedOutfits = imagePaths.Select((path, index) => ImageCompressor.PrepareForAnalysis(
            path, Path.Combine(preparedDirectory, $"outfit-{index + 1:00}"))).ToList();
        // The appearance image is prepared after the outfits but added to the media list before
        // them. Preparation order does not affect send order.
        if (hasAppearance)
        {
            var preparedAppearance = ImageCompressor.PrepareForAnalysis(
                appearanceImagePath!, Path.Combine(preparedDirectory, "appearance"));
            // Always FIRST: the "images come first, they are the PERSON" rule in the system
            // prompt depends on which image comes before the frames —
            // and the appearance image is the one whose OUTFIT must never be used.
            media.Add(AnalysisMedia.Image(preparedAppearance,
                "APPEARANCE image of the target person (face and hair only, NOT the outfit)"));
        }
        // With several outfit images, each one is labelled as a view of the same outfit. The
        // system prompt still has the model decide from the pictures whether they are really
        // different outfits.
        media.AddRange(preparedOutfits.Select((path, index) =>
            AnalysisMedia.Image(
                path,
                preparedOutfits.Count == 1
                    ? "reference person image (the OUTFIT)"
                    : $"reference person image {index + 1} of {preparedOutfits.Count} (same outfit, different view)")));

        // These three values describe what was actually sent. They feed both the user text and the
        // returned result.
        var usedFrames = 0;
        var usedWholeVideo = false;
        var durationSeconds = 0.0;
        // A missing or blank video path is not an error in this mode. The run then proceeds with
        // images only, and durationSeconds stays 0 in the user text.
        if (!string.IsNullOrWhiteSpace(videoPath) && File.Exists(videoPath))
        {
            durationSeconds = _frames.GetDurationSeconds(videoPath);
            // Whole-video mode ignores frameCount entirely. usedFrames stays 0 and usedWholeVideo
            // becomes true.
            if (sendWholeVideo)
            {
                // ⚠ SENT UNCHANGED: the video goes through EXACTLY as it is — no brightening /
                // sharpening / denoising / upscaling.
                media.Add(AnalysisMedia.Video(videoPath, "reference video", durationSeconds));
                usedWholeVideo = true;
            }
            else if (frameCount > 0)
            {
                // The times are computed before the try block so that both the empty-result
                // message and the exception message can list exactly what was requested.
                var times = SampleTimes(durationSeconds, frameCount);
                // Read BEFORE extraction so a failure message can say what resolution the
                // sampler was asked for.
                var (frameWidth, frameHeight) = _frames.GetFrameSize(videoPath);
                // Also read before extraction: the codec lets a failure message name the
                // decoder problem. A probe failure is simply reported as the codec being unknown.
                var codecName = ReadCodecName(videoPath);
                try
                {
                    var frames = await _frames.ExtractAsync(videoPath, workDirectory, times, cancellationToken)
                                              .ConfigureAwait(false);
                    // This check runs before the empty check and needs at least two frames. One
                    // frame, or zero frames, falls through to the next branch.
                    if (frames.Count > 1 && AllIdentical(frames))
                        // Identical frames for different requested times mean one frame was
                        // returned repeatedly instead of really decoding each moment. FAIL
                        // LOUDLY: the model would otherwise describe one frame as the whole clip.
                        throw new VideoStudioException(
                            "参考视频抽帧失败：取到的画面全部相同（这台设备只拿到同关键帧，没有真正解码）。" +
                            "请确认视频能正常播放后重试；若反复出现，请更新客户端或把这段视频重新导出一次。",
                            "FrameSamplingDegenerate");
                    // An empty result is not an exception from the extractor, so it is diagnosed
                    // here using the codec name probed earlier. The catch below only handles
                    // thrown failures.
                    if (frames.Count == 0)
                    {
                        // hvc1 and hev1 are the two MP4 sample-entry names for HEVC. Either one
                        // selects the HEVC-specific explanation and remedy.
                        var isHevc = codecName.Equals("hvc1", StringComparison.OrdinalIgnoreCase)
                                  || codecName.Equals("hev1", StringComparison.OrdinalIgnoreCase);
                        var decoderClause = isHevc
                            ? "这段参考视频是 H.265/HEVC 编码，而这台电脑上没有能解它的解码器（Windows 的 HEVC 解码器要单独安装「HEVC 视频扩展」），随包的备用解码器也没能解出画面。"
                        : codecName.Length > 0
                            ? "这段参考视频的编码是 " + codecName + "，这台电脑上的解码器没能解出画面。"
                        : "这台电脑上的解码器没能解出这段参考视频的画面。";
                        var remedy = isHevc
                            ? "可以这样做：① 把参考视频重新导出成 H.264 后重试；② 或在这台电脑上安装系统的「HEVC 视频扩展」。"
                            : "请把参考视频重新导出一次（选 H.264）后重试。";
                        throw new VideoStudioException(
                            $"参考视频一帧都没抽出来（请求 {times.Length} 帧）。{decoderClause}{DescribeSource(videoPath, durationSeconds, times)}{remedy}",
                            "FrameExtractionEmpty");
                    }
                    for (var index = 0; index < frames.Count; index++)
                        media.Add(AnalysisMedia.Image(frames[index], $"reference video frame {index + 1} of {frames.Count}"));
                    usedFrames = frames.Count;
                }
                catch (VideoStudioException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other extractor failure becomes one user-facing message carrying the
                    // exception's own reason, the source numbers, the requested frame size and the
                    // codec.
                    throw new VideoStudioException(
                        "抽取参考视频画面失败：" + DescribeFrameFailure(ex, videoPath, durationSeconds, times, frameWidth, frameHeight, codecName),
                        "FrameExtractionFailed");
                }
            }
        }

        // A null userTextOverride means the built text is used. An empty string is sent as-is
        // here, unlike the media-override branch, which also treats blank as absent.
        var result = await _client.WritePromptAsync(
            options,
            systemPrompt,
            userTextOverride ?? PromptArchitect.BuildUserText(
                userNotes, durationSeconds, usedWholeVideo, usedFrames, imagePaths.Count, hasAppearance),
            media,
            videoContentType,
            cancellationToken).ConfigureAwait(false);
        return new PromptAnalysisResult(
            result,
            media.Select(m => m.Path).ToList(),
            usedFrames,
            usedWholeVideo);
    }

    /// <summary>
    /// Analysis for the multi-outfit COMPILATION reference mode.
    ///
    /// Deliberately SEPARATE from <see cref="AnalyzeAsync"/>: that method's default prompt and
    /// its image/video order encode the single-outfit rule, and the whole point of this mode
    /// is that those rules are WRONG here (the video is now the ground truth for the timeline,
    /// and every image is a different outfit, not background material). Reusing it would mean
    /// threading a flag through a method whose entire clarity is that it does one thing.
    ///
    /// Images first, video last — the model still needs the people before it needs the video,
    /// and the role assignment in the system prompt is written in that order.
    /// </summary>
    /// <param name="imagePaths">Every outfit image, each one its own outfit.</param>
    /// <param name="videoPath">The reference COMPILATION video (multiple outfits, hard cuts).</param>
    /// <param name="shotTable">
    /// What 【源视频解析】 found, as text, or null when none was run.
    /// </param>
    /// <param name="sendWholeVideo">
    /// When true the whole video goes in once and <paramref name="frameCount"/> is ignored.
    /// This is the path that actually makes boundary timing visible to the model — a few
    /// sampled frames cannot show WHERE a shot ends.
    /// </param>
    /// <param name="maxSeconds">
    /// A WORKING-DURATION WINDOW for the input video: when it caps below the source length,
    /// the timeline passed to the user text is capped to it. 0 (default) = no cap.
    /// Never edits the source file — it is a scope instruction, not a trim.
    /// </param>
    /// <param name="systemPromptOverride">
    /// Replaces the default compilation brief; null or blank keeps it.
    /// </param>
    public Task<PromptAnalysisResult> AnalyzeCompilationAsync(
        VisionModelOptions options,
        IReadOnlyList<string> imagePaths,
        string videoPath,
        string? shotTable,
        string userNotes,
        double maxSeconds = 0,
        string? systemPromptOverride = null,
        bool sendWholeVideo = true,
        string videoContentType = "video_url",
        CancellationToken cancellationToken = default,
        // SEPARATE APPEARANCE IMAGE, or null. 2026-09-19 user instruction: "如果须要角色形象图，
        // 那就要在设置里加。"
        //
        // It is NOT a replacement for the outfit images — those still carry every outfit.
        // When supplied it is sent FIRST, as its own image, so the requirement that the
        // target person's face and hair come from this image is backed by the model actually
        // reading it. The clothing it is wearing is never a wardrobe source — the prompt must
        // say that explicitly, and it does.
        string? appearanceImagePath = null,
        // True for a screenplay run: the run's materials are the script, the image
        // REFERENCES and the source video — never an appearance image, whatever the project
        // still holds. One switch here keeps the image out of BOTH the media list and the
        // outfit count.
        bool screenplayOnly = false,
        // The number of source-video frames to sample and send when
        // <paramref name="sendWholeVideo"/> is false. 0 keeps the whole-video-only behavior
        // and adds nothing.
        int frameCount = 0)
        => Task.Run(() => AnalyzeCompilationCoreAsync(
            options, imagePaths, videoPath, shotTable, userNotes, maxSeconds,
            systemPromptOverride, sendWholeVideo, videoContentType, cancellationToken, appearanceImagePath, screenplayOnly, frameCount),
            cancellationToken);

    private async Task<PromptAnalysisResult> AnalyzeCompilationCoreAsync(
        VisionModelOptions options,
        IReadOnlyList<string> imagePaths,
        string videoPath,
        string? shotTable,
        string userNotes,
        double maxSeconds = 0,
        string? systemPromptOverride = null,
        bool sendWholeVideo = true,
        string videoContentType = "video_url",
        CancellationToken cancellationToken = default,
        string? appearanceImagePath = null,
        bool screenplayOnly = false,
        int frameCount = 0)
    {
        // A screenplay run may have ZERO images, so this guard yields to the screenplay path.
        if (!screenplayOnly && imagePaths.Count == 0)
            throw new VideoStudioException("请先选择模特图，分析需要它们。", "ImageNotFound");
        // Outfit files are checked even in screenplay runs, although those runs never send them.
        foreach (var path in imagePaths)
            if (!File.Exists(path))
                throw new VideoStudioException($"找不到模特图：{path}", "ImageNotFound");
        // Unlike the single-outfit path, this mode fails when the video is missing, because the
        // video is the timeline source here.
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
            throw new VideoStudioException("多款合集模式必须提供参考视频。", "VideoNotFound");

        var sourceDurationSeconds = _frames.GetDurationSeconds(videoPath);
        // The cap only shortens the timeline. For a 30 s source and maxSeconds 12, the timeline is
        // 12. A cap of 0, or one at or above the source length, leaves the full duration.
        var timelineSeconds = maxSeconds > 0 && sourceDurationSeconds > maxSeconds
            ? maxSeconds : sourceDurationSeconds;
        // A screenplay project sends no person model material.
        var hasAppearance = !screenplayOnly && !string.IsNullOrWhiteSpace(appearanceImagePath);
        if (hasAppearance && !File.Exists(appearanceImagePath!))
            throw new VideoStudioException($"找不到模特形象图：{appearanceImagePath}", "ImageNotFound");

        // Same guard as AnalyzeCoreAsync — see EnsureDistinctImages. Screenplay runs own no
        // outfit list, so they skip it.
        if (!screenplayOnly)
            EnsureDistinctImages(imagePaths, appearanceImagePath);

        var media = new List<AnalysisMedia>();
        // SCREENPLAY RUNS send NO person model material: a photograph of ANYONE in the
        // request tempts the vision model to transcribe her into the replacement prompt.
        if (!screenplayOnly)
        {
            // Person material comes FIRST, the video last — the system prompt assigns
            // roles in that order. The video is the ground truth for the sequence, not
            // for anyone's identity.
            if (hasAppearance)
                media.Add(AnalysisMedia.Image(
                    appearanceImagePath!,
                    "APPEARANCE image of the target person (face and hair only, NOT an outfit)"));
            // Outfit images go in as the original files, without the compressed copies the
            // single-outfit path prepares.
            media.AddRange(imagePaths.Select((path, index) =>
                AnalysisMedia.Image(path, $"target outfit {index + 1} of {imagePaths.Count}")));
        }

        // Whole-video mode ignores frameCount, even when it is set.
        if (sendWholeVideo)
        {
            // ⚠ SENT UNCHANGED: the compilation video goes through EXACTLY as it is — no
            // brightening / sharpening / denoising / upscaling.
            media.Add(AnalysisMedia.Video(videoPath, "reference compilation video"));
        }
        else if (frameCount > 0)
        {
            // ONLY the N frames the caller chose — never the whole video, never a fixed
            // count. Constant order by `times`.
            var times = SplitPromptAnalysis.SampleTimes(sourceDurationSeconds, frameCount);
            // A fresh directory under the system temp folder for each run, named with the first 8
            // hex characters of a GUID. Nothing here deletes it.
            var frameOut = Path.Combine(Path.GetTempPath(), "aivideo-analysis", Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(frameOut);
            var frames = await _frames.ExtractAsync(videoPath, frameOut, times, cancellationToken)
                                      .ConfigureAwait(false);
            // Unlike the single-outfit path, there are no identical-frame or empty-result checks.
            // An empty extraction just adds nothing.
            media.AddRange(SplitPromptAnalysis.BuildFrameMedia(frames, times));
        }
        // This fails only when nothing at all was added. That is possible in a screenplay run with
        // frame mode on and either a frameCount of 0 or an extraction that returned nothing.
        if (media.Count == 0)
            throw new VideoStudioException(
                "合集分析没有可用的素材（既不能送整段视频，也没能抽出画面）。",
                "FrameExtractionEmpty");

        var systemPrompt = string.IsNullOrWhiteSpace(systemPromptOverride) ? """
            你是「换人 + 换装」视频编辑的提示词工程师。用户会给你：
              · @Video1：一段真人短视频，是**多套穿搭的合集**，镜头之间是硬切
              · 服装图（N 张）：**同一位目标模特**穿着 N 套不同服装的全身照
              · 有时还会另给一张**模特形象图**（只定长相/发型，**不提供服装**）

            ⚠ **图的编号一律以用户文本为准**（用户文本会明确告诉你这次有没有形象图）：
            没有形象图时，服装图就是 @Image1..@ImageN；
            有形象图时它排在最前面占用 @Image1，**服装图整体后移一位**（@Image2..@Image(N+1)）。

            **核心契约（比其它一切都重要）：成片必须就是那一段参考视频。**
            只做一件事 —— 把视频里那个人替换成目标模特（并按段落换上各套服装）。
            场景、背景、建筑、门窗、地面、光线方向与色温、机位与镜头运动、景别与透视、
            画幅比例、剪辑顺序、每一段的时长与总时长、原片里的道具与背景人物 ——
            **全部严格保持原样**，一个镜头都不许少、不许合并、不许新增、不许重拍。
            **除了人物与服装，任何东西都不许变。**

            你要写出一段**中文**提示词，交给一个能同时读视频和参考图的视频编辑模型
            （例如 Wan 3.0），让它把视频里那个人换成参考图里的模特，并让她按段落换上各套服装。

            角色分配是最容易写反的地方，必须严格照做：

            ⚠ 替换范围（2026-09-18 用户明确，先看这条再动笔）：
              · **没有形象图时**：目标人物**与她的整套穿搭都取自服装图** ——
                脸、发型、全身每一件衣物与配饰都照服装图；
                原视频里那个人**一样都不留** —— 她的脸、头发、以及她身上穿的每一件
                （衣服、鞋、包、腰带、帽子、配饰）全部去掉，且**不许在提示词里描述**。
              · **有形象图时**：**只有头部**取形象图 —— 五官、脸型、发型发色、妆容
                （以及戴在脸上的眼镜）；**其余一切都取服装图** ——
                身材比例、每一件衣物、鞋、包、腰带、配饰。
                形象图除头部外**零参考**（它的衣服/包/鞋/首饰/背景/光线一律不许进提示词）。
                ⚠ **脸上的眼镜/墨镜算头部**：只从形象图取，且只在「人物」那一节写清一次；
                **不许**一处写"不戴眼镜"、另一处又写"戴着墨镜"（2026-09-18 真实提示词里出过）。
                ⚠ 形象图是**一张静照，不是视频帧**：它身后的房间、墙、地面、家具、道具，
                以及照在她身上的**光的来向、色温与明暗对比**，都不是成片的场景与光线 ——
                成片的场景与光线**只来自原视频**；绝不许拿形象图当首帧、当构图参照或当打光参照。

            1. 人物 —— 长相**来自参考图**：
               · **有形象图时以形象图为准** —— 五官、脸型、发型发色、妆容都照它；
               · 没有形象图时，以服装图里那位模特为准。
               成片每一个镜头都必须是同一个人，各段之间不能这一段像、下一段又不一样。
               原视频里那个人的脸、发型、发色，一律不要。
               身材比例以**服装图**里那位模特为准（衣服是按那个身形穿的）。
            2. 服装 —— **只来自服装图**，与形象图无关。
                第 1 段穿**第一张服装图**那一整套，第 2 段穿第二张服装图，依次类推；不够时按顺序循环。
               ⚠ 「第几张是服装图」**以用户文本为准**（用户文本会明确告诉你这次有没有形象图）：
                 有形象图时服装图从 @Image2 开始，没有形象图时从 @Image1 开始。
                 不要自己去猜某张图是不是形象图 —— **用户文本没说有形象图，就没有形象图**。
               ⚠ **只有在用户文本说有形象图时**，才不许参考它里面那个人身上穿的、手里拿的、
                 身后的背景 —— 它只提供长相，不是服装来源。这一条最容易漏，必须写进提示词里。
               ⚠ **每套都是一整替换**：上衣、下装、鞋、包、腰带与图中可见的配饰**一起换**，
                 不要只换上衣或只换裤子；原视频里那个人身上原来那一套（含他的鞋、包、帽子、
                 配饰）要**整件消失**，并在提示词里明确写出来「不要保留原出镜者的任何衣物」。
               ⚠ **同一套给了多张图时**（正面/背面/侧面/细节），它们是为了让你看到**更多角度、
                 更多细节**：**每一张都要解析完**，把面料、图案、纽扣、领型、袖口、下摆、
                 缝线、五金件等全部合并成**一份完整描述**；不许漏掉任何一张里可见的细节，
                 也不许写成两套衣服。
            3. 动作、镜头、剪切顺序、景别变化、镜头运动、**场景与背景**、光源方向与色温、
               画幅比例、总时长 —— 全部来自原视频，一个镜头都不许少、不许合并、不许新增。

            硬规则（第 1 条最容易出错、也最要命，必须严格执行）：

            - **成片里的场景元素必须全部来自原视频，一个都不能来自参考图。**
              做法：逐段看原视频那个镜头里**实际有什么**（建筑、门窗、墙、地面、
              绿化、招牌、车辆、行人、室内陈设……**以你看到的为准，不要按素材类型猜**），
              成片对应段落里只能出现这些，连**方位与透视**都要跟原片一致。
              反过来的判定更干净：**凡是参考图里有、而原视频那一段里找不到的东西，都是错的。**
              （最常见的泄漏源是参考图的拍摄环境 —— 背景墙与地板、平而无方向感的灯光、
              道具与家具、图上的文字或水印；这些一旦进入成片就是错的。）
              ⚠ **这次传了形象图时更要当心**：它只是一张用来定长相的静照，它身后的房间、
              墙、地面、家具、道具，以及打在她脸上的**光的来向、色温与明暗对比**，
              同样一个都不许进成片；**光一律照原片**，不许用形象图的光替换原片的光。
              不得把参考图或形象图当首帧，不得整段呈棚拍质感。
              自检标准：**逐段问自己「这一段画面里的每样东西，原视频里都有吗」，
              只要有一件在原视频里找不到，就是错的。**
            - 时间安排以原视频时间轴为准，逐段写「起止秒数：这一段穿哪一套 + 人物在做什么」。

              另外要写清**这一段的背景是什么**，且必须是从原视频里看到的（写具体物件，
              不要写「室内」「户外」这种笼统说法）。
            - 若用户给出了镜头切换点，先按它写；但如果你看到的画面与它明显不符，
              **以你看到的为准**（按你数出来的镜头分段），并在末尾一句话说明差异。
              绝不要为了迁就那张表，把几套不同的穿搭并成一段 ——
              那样成片里该换装的地方就不会换，而这正是这条流水线最要命的错。
            - 配饰：参考图这套里出现的（鞋、包、墨镜、手链等）跟着一起换；
              原视频里有、而参考图这套没有的东西（帽子、手里拿的饮品/手机等）按原片保留。
            - 服装细节写具体：颜色（写「米白」「焦糖」「军绿」，不许写「浅色」）、
              材质（麂皮/坑条针织/牛仔/漆皮）、版型（阔腿/束脚/直筒/H 型）、
              领型、门襟、袖口下摆、图案位置。褶皱要随身体动作自然变化。
            - ⚠ **原视频里那个人的衣物与发型不许"回流"**（2026-09-18 在真实提示词里抓到）：
              动作段只写**动作**。原片里那个人敞着的衬衫领、外套、刘海、**湿发**，
              都只表示"那里在动"，**不许**把它们写成成片的服装或发型 ——
              成片的服装只来自参考图，发型（长短、干/湿）也只按参考图里那张。
              写法：写"领口位置随呼吸起伏""肩背自然沉落""随转头摆动"，
              而不是写"敞开的衬衫领""湿发贴在额头上"。
            - ⚠ **每样东西都要能指出它来自哪张图**（2026-09-18 同一份真提示词里抓到）：
              不许把某件衣物/配饰说成"来自参考图"，而那张图里其实**没有**它；
              也不许一处写"不戴眼镜"、另一处又写"戴着墨镜" —— 这种自相矛盾生成端只能乱猜。
            - 不许出现：慢动作、长时间定格、新增镜头、镜头数量变化、背景变化、棚拍感。
            - ⚠ **成片不许带水印、不许带字幕**（2026-09-22 用户硬要求，必须写进提示词正文，
              单独一句话说清楚，不是随口带过）：
                · 水印：任何形式都不许出现 —— 品牌 logo、台标、账号名/水印字、频道标识、
                  「AI 生成」印章、App 图标、角标、半透明浮层，以及**任何烧进画面的文字**。
                · 字幕：不许出现字幕与说明文字 —— 对白字幕、翻译字幕、标题卡、下三分之一
                  人名条、屏显标签、台词气泡。**画面上一个字都不许多出来**。
                · 每一帧都算，**包括第一帧和最后一帧**。
                · 写成对**成片**的要求，不是对参考素材的描述。
                · 唯一的例外（不算水印）：场景里**本来就真实存在**的招牌、路牌、路面标线、
                  店面文字可以**原样保留** —— 那是场景实物，不是叠加层。但**不许新增**
                  任何场景里本来没有的文字。
             - ⚠ **原视频里出镜者手里拿的东西一律不继承**：包、饮品、手机、纸夹、信封、
               雨伞、袋子等，都是**那一位的私人物品**，不是成片的道具 —— 动作段只写
               "手自然摆动/手在体侧"，不许把手里那个东西写进成片。
             - ⚠ **背景里的人只当氛围，不许把他们的衣着写进提示词**：可以写"街上有零星
               路人、远处有人走过"，但**不许**描述他们穿什么（颜色、款式、外套、帽子），
               也不许把他们手里的东西写进来 —— 成片的服装只来自参考图，背景行人的衣服
               一旦被写进去，成片里就会多出一批"穿着原片里那件衣服"的路人。

            输出就这四部分，不要任何别的包装、不要 markdown 代码块：

              第一段：一句话任务 + 素材角色说明（@Video1 提供什么；@Image1..N 是同一位模特的
                      N 套服装，同时提供人物与服装；并写明「不使用原视频人物的外貌」）
              时间轴：逐段写成**四列**，列与列之间用「｜」分隔，**四列缺一不可**：

                        起止秒｜这一段的背景｜镜头与动作｜这一段的整套服装

                        格式示例（第二列写**这一段原片里实际看到的**东西）：
                        0.0s-1.5s｜<原片这一段的背景实物>｜侧身迈步回头｜@Image2 整套

                      **第二列（背景）一律不许留空，也不许写「同上」「同前」「不变」** ——
                      每一段都要从原视频里挑出**具体的实物**写上去（门、墙、地面纹理、招牌、
                      街景、车辆、行人……）。如果你某一段写不出背景，说明那一段没看清，
                      请重看原片再写，不要用「同上」糊过去。
                      段数必须与原视频镜头数一致，不许合并、不许漏。
              服装严格参照：逐套写清上衣与下装的材质、颜色、版型、必须保留的细节，
                      以及这一套包含的鞋、包、配饰。
              严格保留与输出规格：原视频的场景与背景、镜头与剪切、动作与速度、
                      原片手持物与帽子的处理、光源方向与色温、画幅比例、时长。

            最后再强调一遍禁止清单（违反任何一条都算失败）：

              ✗ 成片里出现任何**原视频这一段里找不到**的场景元素（参考图的拍摄环境是常见来源）
              ✗ 背景或光线照抄了参考图 —— **尤其是形象图**：它身后的房间/墙/地面/家具/道具、
                以及照在她脸上的光的来向与色温，都不许进成片
              ✗ 把参考图或形象图当首帧，或整段呈棚拍质感
              ✗ 把原视频里那个人的衣物或发型状态写进成片（他敞着的衬衫领、外套、湿发、刘海）
              ✗ 合并镜头、新增镜头、改变镜头顺序、改变背景
              ✗ 慢动作、长时间定格

            只输出提示词正文，中文。
            """ : systemPromptOverride;

        // Screenplay runs get their own user text with no image count or appearance flag, which
        // matches the image-free media list.
        var result = await _client.WritePromptAsync(
            options,
            systemPrompt,
            screenplayOnly
                ? SplitPromptAnalysis.BuildCompilationScreenplayUserText(
                    timelineSeconds, shotTable, userNotes, maxSeconds)
                : PromptArchitect.BuildCompilationUserText(
                    imagePaths.Count, timelineSeconds, shotTable, userNotes, maxSeconds, hasAppearance),
            media,
            videoContentType,
            cancellationToken).ConfigureAwait(false);
        // usedFrames is always 0 for the compilation mode.
        return new PromptAnalysisResult(result, media.Select(m => m.Path).ToList(), 0, sendWholeVideo);
    }

    /// <summary>
    /// The exception's own reason put FIRST, with a Chinese diagnosis after it: the source's
    /// size/duration and the requested times, the requested frame size, the codec when it is
    /// known, and what the user can do about it.
    /// </summary>
    internal static string DescribeFrameFailure(
        Exception ex,
        string videoPath,
        double durationSeconds,
        IReadOnlyList<double> times,
        int frameWidth,
        int frameHeight,
        string codecName = "")
    {
        // No message at all? Name the exception type and its HResult instead.
        var reason = (FirstNonEmpty(ex.Message, ex.InnerException?.Message)
                  ?? $"{ex.GetType().Name}（这个异常没带任何消息，HResult=0x{ex.HResult:X8}）").TrimEnd();
        // The reason is already trimmed, so the repeated TrimEnd calls change nothing. A trailing
        // 。, . or ！ suppresses the extra full stop appended below.
        var reasonEndsTrap = reason.TrimEnd().EndsWith('。') || reason.TrimEnd().EndsWith('.')
                          || reason.TrimEnd().EndsWith('！');
        // The HEVC wording says the bundled decoder's reason is the sentence above, which is only
        // true because the reason is always placed first.
        var defaultClause = codecName.Equals("hvc1", StringComparison.OrdinalIgnoreCase)
                         || codecName.Equals("hev1", StringComparison.OrdinalIgnoreCase)
            ? "这段素材是 H.265/HEVC 编码 —— Windows 自带的解码器里不含它（要单独装「HEVC 视频扩展」），"
              + "随包的解码器这次也没能接手（上面那句就是它的原因）。可以这样做："
              + "① 把参考视频重新导出成 H.264 后重试；② 或在这台电脑上安装系统的「HEVC 视频扩展」。"
        : "多半是这台电脑解不了这段素材的编码（常见是 H.265/HEVC，Windows 需要单独装 HEVC 视频扩展）。"
          + "请把参考视频重新导出成 H.264 后重试。";
        var codecClause = codecName.Length > 0 ? "编码 " + codecName + "；" : string.Empty;
        return $"{reason}{(reasonEndsTrap ? string.Empty : "。")}"
             + $"{DescribeSource(videoPath, durationSeconds, times)}"
             + $"取帧请求的是 {frameWidth}×{frameHeight}（素材原始尺寸，不做正方形填充）；{codecClause}"
             + defaultClause
             + "若反复出现，请把这句话连同任务号发给管理员。";
    }

    /// <summary>
    /// The source's own size/duration and exactly what the caller asked for — shared by every
    /// frame-sampling failure, because a sampling failure is only diagnosable when the numbers
    /// are on the same screen.
    /// </summary>
    internal static string DescribeSource(
        string videoPath, double durationSeconds, IReadOnlyList<double> times)
    {
        // The file size is reported as 0 when the file cannot be read. The message is still
        // produced, because the caller is already reporting a failure.
        long byteLength = 0;
        try { byteLength = new FileInfo(videoPath).Length; }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        var duration = durationSeconds > 0 ? $"{durationSeconds:F2} 秒" : "时长读不出（0）";
        // Only the latest requested time is compared with the duration. That is enough to flag a
        // request running past the end of the clip.
        var requested = times.Count > 0 ? times.Max() : 0;
        var beyond = durationSeconds > 0 && requested > durationSeconds;
        // Bytes are shown as MiB with two decimals. For example, 5242880 bytes prints as 5.00 MB.
        return $"素材：{videoPath}（{byteLength / 1048576.0:F2} MB，{duration}），"
             + $"要抽的时刻：{string.Join(", ", times.Select(t => t.ToString("F2")))}{(beyond ? "（已超出时长）" : string.Empty)}。";
    }

    /// <summary>
    /// 素材自己的视频编码名，读不出就是空字符串。
    ///
    /// 探测失败就传空串，不让一次探测错误把本该报出的业务错误盖掉。
    /// </summary>
    internal static string ReadCodecName(string videoPath)
    {
        try
        {
            // Only the codec field is used. Any probe exception, not just I/O errors, is swallowed
            // below.
            return MediaProbe.Probe(videoPath).VideoCodec;
        }
        catch (Exception)
        {
            // Any unreadable file yields "" and the codec is simply reported as unknown.
            return string.Empty;
        }
    }

    private static string? FirstNonEmpty(params string?[] candidates)
        => candidates.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c));

    /// <summary>
    /// Evenly spaced sample times, inset slightly from both ends so we skip black frames.
    /// </summary>
    internal static double[] SampleTimes(double durationSeconds, int count)
    {
        // Zero or negative count yields an empty array, so the caller's frameCount > 0 check is
        // what keeps the frame branch from requesting nothing.
        if (count <= 0) return [];
        // An unreadable duration (0) still produces count distinct times, starting at 0.5 s and
        // spaced 2 s apart: count 3 gives 0.5, 2.5, 4.5. Short clips may then be asked for times
        // past their end.
        if (durationSeconds <= 0)
            return Enumerable.Range(0, count).Select(i => 0.5 + i * 2.0).ToArray();
        // An 8% inset from each end. For a 10 s clip, start is 0.8 s and end is 9.2 s.
        const double inset = 0.08;
        var start = durationSeconds * inset;
        var end = durationSeconds * (1 - inset);
        // A single frame is taken at the midpoint of the inset window. For 10 s that is 5.0 s, not
        // the start.
        if (count == 1) return [Math.Round((start + end) / 2, 3)];
        // count is at least 2 here, so the division is never by zero. For 10 s and 5 frames the
        // step is 8.4 / 4 = 2.1, which gives 0.8, 2.9, 5.0, 7.1, 9.2.
        var step = (end - start) / (count - 1);
        // Rounding to milliseconds keeps the times readable in failure messages, which print them
        // with F2.
        return Enumerable.Range(0, count).Select(i => Math.Round(start + i * step, 3)).ToArray();
    }

    /// <summary>
    /// True when every path holds the SAME file contents — the signature of the extractor
    /// returning one frame for every requested time. Only meaningful with two or more paths;
    /// byte-compares the images, which is exactly "the same picture".
    /// </summary>
    internal static bool AllIdentical(IReadOnlyList<string> paths)
    {
        // One path, or none, cannot show a repeated frame, so it is reported as not identical and
        // the degenerate-sampling check never fires for it.
        if (paths.Count < 2) return false;
        try
        {
            // Whole files are read into memory. This is cheap for a handful of still frames, but
            // the cost scales with frame count times file size.
            var first = File.ReadAllBytes(paths[0]);
            for (var i = 1; i < paths.Count; i++)
            {
                var next = File.ReadAllBytes(paths[i]);
                // The length comparison short-circuits the byte comparison. Any single differing
                // file proves real decoding happened, so the loop stops there.
                if (next.Length != first.Length || !next.AsSpan().SequenceEqual(first))
                    return false;
            }
            return true;
        }
        catch (IOException) // an unreadable file is not "identical", just unusable
        {
            // Treating an unreadable frame as "not identical" lets the run continue to the send,
            // where the unreadable file will surface on its own, rather than reporting a false
            // degenerate-sampling error.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
