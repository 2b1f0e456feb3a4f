/*
 * Builds the English instruction sent to a video-analysis model that plans a long-video
 * replication from a reference video and supplied images, and defines the types and limits around
 * that plan. Build numbers the image placeholders in a fixed order: @Image1 for an explicit
 * identity portrait, then each additional subject's usable images in consecutive blocks, then the
 * untyped pool up to imageCount, with the background plate cited by its own number. Requested
 * accessory removals become an optional section, and the whole text ends with the JSON shape the
 * model must return. The two init-only classes mirror that JSON's subject and segment entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// One additional subject from the analysis result; defaults give Kind "pet" and empty label and
/// lists, so an unset property is never null.
/// </summary>
public sealed class LongVideoIntentSubject
{
    public int Slot { get; init; }
    public string Kind { get; init; } = "pet";
    public string Label { get; init; } = "";
    public string? Description { get; init; }
    /// <summary>
    /// Mirrors the "images" list of a subject entry in the requested JSON.
    /// </summary>
    public IReadOnlyList<int> ImageNumbers { get; init; } = Array.Empty<int>();
    /// <summary>
    /// Mirrors a subject entry's "segments" list, which refers to generation-plan segments by
    /// number.
    /// </summary>
    public IReadOnlyList<int> SegmentIndexes { get; init; } = Array.Empty<int>();
}

/// <summary>
/// One planned generation segment, with properties mirroring a generation_plan.segments entry in
/// the requested JSON; Index has no field there.
/// </summary>
public sealed class LongVideoIntentSegment
{
    public int Index { get; init; }
    public double Start { get; init; }
    public double End { get; init; }
    public string Look { get; init; } = "";
    /// <summary>
    /// The default "look" is one of the three types the prompt allows: intro_live, look or bridge.
    /// </summary>
    public string Type { get; init; } = "look";
    /// <summary>
    /// The prompt caps this at 15 seconds per segment, the same value as
    /// LongVideoLimits.MaxSegmentSeconds.
    /// </summary>
    public double GenerateSeconds { get; init; }
    public double TrimSeconds { get; init; }
    /// <summary>
    /// Set when a segment is shorter than the preferred 5 seconds, such as an intro or an isolated
    /// accessory beat.
    /// </summary>
    public bool ShortException { get; init; }
    public string Reason { get; init; } = "";
    public string GenerationPrompt { get; init; } = "";
}

/// <summary>Single-purpose prompt for extracting long-video intent from supplied materials.</summary>
public static class LongVideoIntentPrompt
{
    /// <summary>
    /// Pure function of its arguments with no shared state. imageCount is the total number of
    /// supplied images, identity and subject images included; backgroundImageNumber 0 or below
    /// means no plate; null subjects counts as none.
    /// </summary>
    public static string Build(
        int imageCount, bool identitySpecified,
        IReadOnlyList<VideoAccessory> removedAccessories,
        IReadOnlyList<string> removedCustom,
        int backgroundImageNumber = 0,
        IReadOnlyList<JobSubject>? subjects = null)
    {
        // Additional subjects are listed before the untyped pool so the
        // analyzer never mistakes a second-person photo for an outfit to wear.
        var subjectLines = new List<string>();
        // An explicit identity portrait always takes @Image1, so subject numbering starts after
        // it.
        int nextImage = identitySpecified ? 2 : 1;
        // Subjects with no non-blank path are dropped before numbering, so they take neither an
        // image number nor a subject ordinal.
        var activeSubjects = (subjects ?? Array.Empty<JobSubject>())
            .Where(s => s.ImagePaths.Any(path => !string.IsNullOrWhiteSpace(path)))
            .ToArray();
        for (int index = 0; index < activeSubjects.Length; index++)
        {
            var subject = activeSubjects[index];
            // Only non-blank paths are counted, matching the filter above, so blank entries never
            // shift later numbers. Example: identity set with subjects of 2 and 1 usable images
            // gives @Image2–@Image3 and @Image4, leaving nextImage at 5.
            int count = subject.ImagePaths.Count(path => !string.IsNullOrWhiteSpace(path));
            int first = nextImage;
            int last = nextImage + count - 1;
            nextImage = last + 1;
            // Only "person" and "object" get their own role text; any other normalized kind falls
            // into the pet wording.
            string kind = JobSubjectKinds.Normalize(subject.Kind);
            // A blank label falls back to the kind's display name; otherwise the label is trimmed
            // before it is quoted into the prompt.
            string label = string.IsNullOrWhiteSpace(subject.Label)
                ? JobSubjectKinds.DisplayName(kind) : subject.Label.Trim();
            string role = kind switch
            {
                "person" => "additional person; supplies face, hair and body identity only; never clothing, product or scene",
                "object" => "object/product; supplies shape, colour, material and markings only; never a person, clothing or scene",
                _ => "pet; supplies species, breed, size, coat colour/pattern, face, ears, tail and body identity only; never a human face, clothing, product or scene",
            };
            // A single image is named alone, while several become a range that states they are
            // views of the same subject, so the analyzer does not read them as separate entities.
            subjectLines.Add(count == 1
                ? $"- @Image{first}: additional subject {index + 1} ({kind}, \"{label}\"), a {role}."
                : $"- @Image{first} ... @Image{last}: additional subject {index + 1} ({kind}, \"{label}\"), {count} views of the SAME subject; {role}.");
        }
        // First number after the identity and subject blocks, where the untyped pool starts.
        int nextPoolImage = nextImage;
        // Each block starts with its own newline so the parts can be concatenated into inputs as
        // separate bullet lines; with no subjects it adds nothing.
        string subjectBlock = subjectLines.Count > 0
            ? "\n" + string.Join("\n", subjectLines) : "";
        string backgroundLine = backgroundImageNumber > 0
            ? $"\n- @Image{backgroundImageNumber}: TARGET BACKGROUND PLATE. Every generated segment uses this image as the scene. It never supplies clothing, identity, pose or a look, and the generation_prompt must not ask to keep the reference background."
            : "";
        // When subjects use up every number the range would be empty. Example: imageCount 4 with
        // nextPoolImage 5 gives no pool line, while imageCount 5 gives "@Image5 ... @Image5".
        string poolRange = nextPoolImage <= imageCount
            ? $"\n- @Image{nextPoolImage} ... @Image{imageCount}: supplied reference images, in upload order. They have NO preset roles."
            : "";
        // The order is identity, subjects, pool and then background, which is the order the
        // bullets appear under INPUTS. Without an identity portrait the text starts with the
        // subject or pool newline instead.
        string inputs = (identitySpecified ? "- @Image1: the user-selected identity portrait. It supplies the face and hair only; it does not supply clothing, background, pose or body. It is not a look." : "")
            + subjectBlock + poolRange + backgroundLine;
        // Known accessories map to lowercase words, and any other enum member uses its lowercased
        // name. Custom entries are appended after them, dropping only blank ones, with no trimming
        // or de-duplication. Example: [Hat, Bag] plus ["belt", " "] gives "hat, bag, belt".
        var removed = removedAccessories.Select(kind => kind switch
        {
            VideoAccessory.Hat => "hat",
            VideoAccessory.Glasses => "glasses",
            VideoAccessory.Earrings => "earrings",
            VideoAccessory.Necklace => "necklace",
            VideoAccessory.Scarf => "scarf",
            VideoAccessory.Bag => "bag",
            _ => kind.ToString().ToLowerInvariant()
        }).Concat(removedCustom.Where(value => !string.IsNullOrWhiteSpace(value))).ToArray();
        // With nothing to remove the ACCESSORY REMOVAL section disappears completely; otherwise it
        // is surrounded by newlines so it sits as its own block.
        string removal = removed.Length == 0
            ? ""
            : "\nACCESSORY REMOVAL\n- The user asked to remove these reference accessories: " + string.Join(", ", removed) + ".\n- Do not preserve them and do not include them in the output unless a supplied image provides a replacement at the same position.\n";
        // The $$ raw string keeps single braces literal for the JSON examples, and only
        // double-brace holes are filled: inputs, removal and nextImage. By this point nextImage
        // equals the first pool number, so the "do not assume" sentence refers to the first
        // untyped image.
        return $$"""
You are a video director and editor analyzing a reference lookbook video for a long-video replication task.

INPUTS
- @Video1: the full reference video, including its prologue, looks, camera cuts, accessory actions, titles and audio.
{{inputs}}
- Each supplied image may be one of:
  a) explicit identity portrait (face/hair only),
  b) complete look / model photo (one person wearing a full outfit),
  c) product flat photo (front, back or detail of one garment or accessory),
  d) independent product / object photo,
  e) explicit additional subject (second person / pet / product-prop),
  f) duplicate or unused image.
Analyze every supplied image yourself. Do not assume @Image1 is identity, the first additional-subject image is a look, or @Image{{nextImage}} is a look unless stated above.
{{removal}}
USER TASK
Replace the reference person's identity with the supplied identity. If no identity portrait is explicitly selected, choose the best supplied image with a clear person and state it; if none is suitable, keep the reference identity.
Replace reference outfits with supplied complete looks. A supplied product photo replaces the matching garment/accessory in the reference outfit (same body position/function) while unrelated reference clothing stays; it is not an extra look and must not be turned into a complete outfit or another person.
If additional subjects are supplied, replace the matching reference subjects/objects with them. Each additional subject is a separate entity: preserve the reference entity's action, position, contacts, occlusion and timing, but replace its identity dimensions according to its kind (person = face/hair/body; pet = species/breed/coat/body; object = shape/colour/material/markings). Never treat a subject image as a look, garment, scene source, or another subject's identity. Put every replaced reference subject/object in replace_with_supplied, NOT in preserve_reference_only. Identify which reference people/animals/objects each supplied subject corresponds to, and return the exact segments where that reference entity appears. Every such segment's generation_prompt must cite the subject's @ImageN.
Preserve reference-only items and their actions. Preserve the reference scene, camera, cuts, action and audio; every screen overlay (subtitles, titles, watermarks, stickers) is removed in the output, so never describe overlay text as content to keep. Decide the segmentation and the new plan yourself. DO NOT split the reference duration equally and DO NOT assume each supplied image owns an equal time window.
If a TARGET BACKGROUND PLATE image is supplied, the scene of every generated segment is that plate, not the reference background: keep the subject, action, camera framing, lighting direction and ground contact, and never ask the video model to preserve the reference background.

IDENTITY DESCRIPTION — MANDATORY:
Before planning segments, inspect the actual identity source (the selected portrait, or a supplied image with a complete, clearly visible customer face chosen by this analysis). Write a concrete English description of that person's face and hair: face shape, jawline/chin, eye shape and spacing, eyebrows, nose, lips, skin tone, apparent age, visible marks or moles, hairstyle colour, length, cut, fringe, parting, texture and whether it is loose or tied/pinned, and whether the person wears glasses, sunglasses or earrings. Use only features actually visible in that source; never infer from clothing, a masked/pixelated face, a cropped chin, the back of the head or the reference video. Do not describe makeup, blush, lip colour or eye-makeup intensity: makeup is visual-only from the image and must not be transcribed, interpreted or amplified in identity or segment prompts; the video model reads it directly from the image. If no usable face exists, set authority "reference_video_person" and preserve the reference person instead of inventing features.
Return a top-level "identity" object:
{"identity":{"authority":"selected_portrait|source_face|reference_video_person","source_image":1,"face":"...","hair":"...","head_accessories":"none|glasses|sunglasses|earrings","confidence":0.0} }
Every segment's generation_prompt may cite the identity source, but the full description belongs in this identity object; the client injects it into the segment's IDENTITY_LOCK.

WHAT TO ANALYZE
1. reference_structure
   - prologue: anything before the first LOOK title; distinguish live action from graphics/collage/title cards; say what should be generated live, overlay-only or skipped.
   - looks: every look segment with approximate start/end, reference outfit, layers, bags, shoes and accessories.
   - transitions: hard cuts, continuous actions, ghost/crossfade.
   - accessory_beats: every visible put_on, take_off, hold, adjust, pick_up, set_down or swap; give approximate time, hand/side, whether reference-only or supplied, and whether continuous.
   - overlays: titles/labels/subtitles/watermarks with approximate times; audio.
2. supplied_images
   - For every @ImageN: role = identity | complete_look | product_front | product_back | product_detail | independent_product | subject_person | subject_pet | subject_object | unused; maps_to = look id, "reference_person"/"reference_animal"/"reference_object" for an additional subject, or ""; body_position; notes.
   - body_position = where the item sits on the body or how it is carried, as a short noun phrase: full_body, upper_body_outer, upper_body_inner, lower_body, feet footwear, head hat, face glasses, neck necklace, wrist bracelet, shoulder bag, hand bag, waist belt. Use full_body for a complete-look photo; for an accessory it must name the exact worn/carried position so the client can replace the reference item one-to-one at that position. An additional-subject image uses maps_to "reference_person"/"reference_animal"/"reference_object" and needs no body_position.
3. supplied_mapping
   - identity: the image used for face/hair, or "".
   - looks: every supplied complete look → reference look id, with reason.
   - product_details: every product image → the look id whose matching garment/accessory it replaces, with position (front/back/detail) and reason.
   - subjects: every additional subject → its reference entity and every segment where that entity appears, with notes on the reference entity and the supplied subject's kind/breed/coat/body/object.
   - If a reference look has no complete look but has product_details, replace only those supplied product categories and preserve the rest of that reference outfit. If it has neither, preserve the reference outfit and replace identity only.
4. accessory_policy
   - preserve_reference_only, replace_with_supplied, add_supplied, no_import_between_looks: true.
   - Every replaced reference subject/object goes in replace_with_supplied, never in preserve_reference_only.
5. generation_plan
   - segments: start, end, look, type (intro_live|look|bridge), generate_seconds, trim_seconds, short_exception, reason, generation_prompt.
   - generation_prompt (REQUIRED for every generated segment): a complete English instruction for the video model that covers ONLY this segment. State which supplied image supplies the face/hair, which supplied image replaces which reference garment (body position, colour, cut and distinctive details), which supplied images replace which additional subjects/objects, which reference clothing/accessories stay, which action beats must survive with their timing, and what must not change (camera, framing, contacts, overlay cleanup). For each additional subject, say explicitly that the matching reference entity is replaced by that subject and that the entity's action/position/contacts/timing stay from @Video1. It must be self-contained: the video model receives this text plus the listed images and the segment clip. 200–500 characters. Never invent details that are not visible in the supplied images and never name an @Image that is not mapped.
   - HARD LIMIT: every generated segment must be <= 15 seconds.
   - Prefer >= 5 seconds per look segment. Intro/isolated accessory beats may be shorter; mark short_exception.
   - Do not split at every camera cut. Keep one segment per semantic look/scene unless the 15s limit or a hard scene change forces a split. If forced, split at the nearest natural pose/camera change.
   - overlay_only: collage/title cards, LOOK titles, subtitles; these are not generated.
   - reuse: reference audio, reference-only inserts, etc.
   - total_generated_seconds.
6. open_questions and confidence.

Return ONLY one JSON object, no markdown fence, no prose outside JSON. Approximate times are acceptable. Use this shape:
{
  "intent": "",
  "identity": { "authority": "selected_portrait|source_face|reference_video_person", "source_image": 1, "face": "", "hair": "", "head_accessories": "", "confidence": 0.0 },
  "reference_structure": {
    "duration_seconds": 0,
    "prologue": [ { "start": 0, "end": 0, "kind": "live_action|collage|title|other", "generate": "live_only|overlay_only|skip", "notes": "" } ],
    "looks": [ { "id": "look_1", "start": 0, "end": 0, "reference_outfit": "", "layers": [], "bags": [], "shoes": [], "accessories": [], "confidence": 0.0 } ],
    "transitions": [ { "at": 0, "kind": "cut|continuous|ghost|other", "notes": "" } ],
    "accessory_beats": [ { "accessory": "", "action": "put_on|take_off|hold|adjust|pick_up|set_down|swap", "approx": 0, "hand": "left|right|both|body|head|shoulder|other", "source": "reference|supplied", "continuous": true } ],
    "overlays": [ { "text": "", "start": 0, "end": 0, "kind": "title|label|subtitle|watermark" } ],
    "audio": ""
  },
  "supplied_images": [ { "image": "@Image1", "role": "identity|complete_look|product_front|product_back|product_detail|independent_product|subject_person|subject_pet|subject_object|unused", "maps_to": "", "body_position": "", "notes": "" } ],
  "subjects": [ { "slot": 1, "kind": "person|pet|object", "label": "", "images": ["@Image2", "@Image3"], "segments": [1, 2], "description": "" } ],
  "supplied_mapping": { "identity": "", "looks": [ { "image": "@Image1", "maps_to": "look_1", "reason": "" } ], "product_details": [ { "image": "@Image2", "maps_to": "look_1", "position": "front", "reason": "" } ], "subjects": [ { "slot": 1, "kind": "person|pet|object", "maps_to": "reference_person|reference_animal|reference_object", "segments": [1, 2], "notes": "" } ], "intro": "" },
  "accessory_policy": { "preserve_reference_only": [], "replace_with_supplied": [], "add_supplied": [], "no_import_between_looks": true },
  "generation_plan": {
    "segments": [ { "start": 0, "end": 0, "look": "look_1", "type": "intro_live|look|bridge", "generate_seconds": 0, "trim_seconds": 0, "short_exception": false, "reason": "", "generation_prompt": "" } ],
    "overlay_only": [ { "start": 0, "end": 0, "kind": "collage_title|look_title|subtitle", "notes": "" } ],
    "reuse": [],
    "total_generated_seconds": 0
  },
  "open_questions": [],
  "confidence": 0.0
}
""";
    }
}

/// <summary>
/// Numeric bounds for long-video jobs. The prompt text writes 15 and 5 seconds as literals, so
/// changing these constants does not change what the model is told.
/// </summary>
public static class LongVideoLimits
{
    /// <summary>
    /// 180 seconds is three minutes. MaxReferenceLabel is its display form and has to be edited
    /// together with this value.
    /// </summary>
    public const double MaxReferenceSeconds = 180.0;
    /// <summary>
    /// Matches the prompt's HARD LIMIT that every generated segment is at most 15 seconds.
    /// </summary>
    public const double MaxSegmentSeconds = 15.0;
    /// <summary>
    /// Matches the prompt's preference for at least 5 seconds per look segment; shorter segments
    /// are flagged with short_exception.
    /// </summary>
    public const double MinStandaloneSeconds = 5.0;
    public static string MaxReferenceLabel => "03:00";
}
