/*
 * Prepares, checks and prompts for a single-look fashion video that is generated from still
 * images, optionally following a lookbook reference video, with no first frame or keyframes.
 * Validate checks the job's settings, and ImportAssets copies the outfit, product, identity and
 * optional reference files into a work directory. It then calls Apply to reset the job to this
 * still-image mode and records the first outfit image's size and aspect ratio.
 * AnalysisInstructions builds the prompt for the model that writes the shot plan, and
 * ValidateAnalysis checks the returned plan. Compose joins image-role lines, the plan and an
 * identity lock parsed from the plan's IDENTITY line, with the JobRecord carrying state between
 * every step.
 */
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// An original branch for outfit/look images. The shot plan is authored from
/// the supplied still images, optionally guided by a lookbook reference video;
/// no first frame or keyframes are generated.
/// </summary>
public static partial class SelfDirectedVideo
{
    /// <summary>
    /// Appended after the raw-string body of AnalysisInstructions and before the product policy
    /// text. The leading newline starts its first rule on a line of its own after the music
    /// sentence.
    /// </summary>
    private const string OutfitReplacementInstructions =
        "\nOUTFIT_REPLACEMENT_SCOPE=VISIBLE_SOURCE_LOOK. Customer_outfit source media with an identifiable real person supply that customer's person AND complete visible outfit. Apply this authority separately to each person/look and its assigned shots according to the selected presentation; never merge different looks or force every look into every shot. Inspect the whole source look, including upper garments, inner layers, lower-body clothing, footwear and worn/carried accessories. A collage with a real model and product cutouts is still a person-and-outfit source. Do not reduce it to the reference video's featured product or to the garment that has additional flat-lay views. Use every supplied part of the visible customer look in the assigned presentation; use the selected identity policy for the person. Do not lock the reference person's body appearance when it conflicts with the supported source-person appearance; actions, contacts, scene and any new choreography follow the selected operation and preparation stage. In original/self-directed generation create from the supplied look without borrowing nonexistent reference clothing or people.\r\n" +
        "INVENTORY_AUTHORITY: identify each actual customer-look item from source evidence, including supported inner layers and accessories. One image may supply multiple targets using the same image_index. Extra front/back/flat-lay/detail images refine their matching item's design; they must not narrow or erase the rest of an established person-and-outfit source. A separate selected identity portrait supplies no clothing. Distinguish worn/carried look accessories from a source phone, background furniture or incidental props; do not copy the source pose or scene. Preserve reference action props unless actual source evidence and the selected operation assign a replacement.\r\n" +
        "CATEGORY_MATCHING: match by the object's clothing function, not identical subtype. Customer trousers can replace reference shorts as lower-body clothing; different lengths, colors or styles are not a reason to ignore an evidenced outfit item. An upper garment alone never authorizes replacing lower clothing, but an outfit source with visible trousers independently supplies a lower-clothing target. Adapt target garments to original movements and occlusions; do not invent hidden designs or force unseen shoes into a cropped shot.\r\n" +
        "PRODUCT_ONLY_SCOPE: only when all customer_outfit sources contain no identifiable real person (flat-lay or product-only inputs), replace just the supplied product categories and retain unrelated reference clothing/accessories. A separately selected portrait may still supply identity, but its clothes do not turn product-only inputs into a complete outfit. Mixed inputs containing a real outfit person remain complete-look replacement, even if other images are flat-lay views.\r\n" +
        "FINAL_PROMPT_OUTFIT_REVIEW: independently inspect the original source look, reference media, target_inventory, shot coverage and COMPLETE generation_prompt. Verify that each evidenced customer outfit category replaces its corresponding reference category where visible; inventory entries may share image_index. Reject or repair a draft that recognizes customer trousers/inner layers/accessories yet says only replace the top or preserve conflicting reference clothing without explicit user authorization. Unknown or hidden components remain uncertain; do not invent replacements. Source identity and outfit scope are separate checks; passing face replacement does not excuse missing outfit replacement. Correct the complete prompt before approving, not just the analysis fields.\n" +
        "VIDEO_PRODUCT_INTENT: inspect the complete reference video before assigning replacement targets. Determine what the subject introduces, presents, uses, wears, carries, holds or places, and distinguish those intended objects from unrelated scene props. Customer flat-lay/product-only images supply target objects even without a person or a matching pose. No reference video means create presentation actions from actual customer products and the selected original-video operation; never invent a nonexistent reference object.\r\n" +
        "HELD_ITEM_REPLACEMENT: when supplied customer objects match an object actually presented, held, worn, carried or placed in the reference, replace that object with the supplied design. Product-only scope is not limited to clothing worn on a body. Match visual object class, function and demonstrated use; do not require identical brand, color, material, style or size. Do not replace an arbitrary hand-held prop merely because it exists. When correspondence is genuinely ambiguous or incompatible, record uncertainty instead of assigning an unrelated object or redesigning the demonstration.\r\n" +
        "Preserve original interaction where applicable: the same holding hand or shoulder, contact points, action timing, object trajectory and occlusion, camera and scene according to the selected operation. Adapt the actual target's grip/strap/structure and reliably linked dimensions to that interaction without inventing handles, changing hands or silently turning a carried item into a worn item. Source backgrounds, product-board text and layout are not scene or action authority. Keep unrelated reference clothing and props in product-only cases.\r\n" +
        "INTERACTION_REVIEW: independently compare the original video intent, supplied target images, object correspondence and COMPLETE execution prompt. Check that the matched demonstrated object is actually replaced wherever applicable, using the target design and correct source binding, while original interaction remains coherent. Repair omissions or contradictions in the complete model-authored prompt before approval; do not claim generated-result verification.\n";

    /// <summary>
    /// The only accepted output lengths in seconds. The read-only wrapper stops callers from
    /// changing the list that ValidateSeconds checks against.
    /// </summary>
    public static IReadOnlyList<int> Durations { get; } = Array.AsReadOnly(new[] { 10, 15, 30 });

    /// <summary>
    /// Rejects any length outside Durations with the SelfDirectedDuration code, so 20 throws while
    /// 15 passes.
    /// </summary>
    public static void ValidateSeconds(int seconds)
    {
        if (!Durations.Contains(seconds))
            throw new VideoStudioException("自导原创时长只能选择10、15或30秒。", "SelfDirectedDuration");
    }

    /// <summary>Validates a complete original job. Identity checking is optional
    /// so an incomplete intermediate state can still be displayed and corrected.</summary>
    public static void Validate(JobRecord job, bool checkIdentity = false)
    {
        // Jobs that are not self-directed return unchanged, so callers can run this on any job
        // without checking the mode first.
        if (!job.IsSelfDirectedVideo) return;
        // With the lookbook option on, the reference path must be set and must exist on disk. This
        // is checked before the duration, so a missing file is reported first.
        if (job.UseLookbookReferenceVideo && (string.IsNullOrWhiteSpace(job.VideoPath) || !File.Exists(job.VideoPath)))
            throw new VideoStudioException("Lookbook参考视频不存在，请重新选择后分析。", "LookbookReferenceMissing");
        // The job's stored duration must also be one of the allowed values.
        ValidateSeconds(job.SelfDirectedSeconds);
        // Only a single-outfit image task qualifies. Compilations and other presentation modes are
        // refused here because they require a reference video.
        if (job.TaskKind != JobTaskKind.Image || job.IsCompilation ||
            job.VideoPresentation != VideoPresentationMode.SingleOutfit)
            throw new VideoStudioException("多套合集和多人同框必须提供参考视频，不能使用自导原创。", "SelfDirectedConflict");
        // At least one outfit image is required, and ImportAssetsCore relies on index 0 existing
        // when it sets ImagePath.
        if (job.OutfitImagePaths.Count == 0)
            throw new VideoStudioException("请添加穿搭或服装照片。", "ImageMissing");
        // Runs only when asked and no separate identity image is chosen. If HeadCrop.Faces is
        // null, the comparison is null == 0, which is false, so the job passes without a face
        // check.
        if (checkIdentity && string.IsNullOrWhiteSpace(job.AppearanceImagePath) && HeadCrop.Faces?.Locate(job.OutfitImagePaths[0]).Count == 0)
            throw new VideoStudioException("第1张服装图中未找到清晰人物。平铺图请在第2步指定模特；本次没有提交视频。", "SelfDirectedIdentityMissing");
    }

    public static void Apply(JobRecord job)
    {
        // Checks without the identity test, so a job lacking a usable face can still be switched
        // to this mode and corrected later.
        Validate(job);
        // Forces the original generation mode, which sends subject photos but not the reference
        // video.
        job.GenerationMode = GenerationMode.Original;
        job.SendReferenceVideo = false; job.SendSubjectPhotos = true;
        // Clears first-frame and keyframe state so nothing from an earlier reference-led setup
        // reaches the generator.
        job.SendFirstFrame = false; job.SendKeyframes = false; job.FirstFramePath = null; job.FirstFrameBaseSeconds = null;
        job.KeyframePaths.Clear(); job.KeyframePrompts.Clear();
        // The video path survives only when a lookbook reference is in use, where it guides the
        // plan rather than being sent as a reference video.
        if (!job.UseLookbookReferenceVideo) job.VideoPath = null;
        job.ExtraVideoPaths.Clear(); job.ReferenceSeconds = 0;
        // Turns off reference audio, head-crop derivation and video identity preservation, since
        // identity comes from the images.
        job.OverlayReferenceAudio = false; job.DeriveHeadCrop = false; job.PreserveVideoIdentity = false; job.ReferenceIntent = null;
        // Identity comes from the model (outfit) image only when no separate appearance image was
        // selected.
        job.IdentityFromModelImage = string.IsNullOrWhiteSpace(job.AppearanceImagePath);
    }

    /// <summary>Imports one clothing/look source plus one optional identity
    /// source. The source order is kept for routing and prompt authoring.</summary>
    public static void ImportAssets(JobRecord job, string directory)
    {
        // The copy work runs inside ReviewedVideoExecution.ImportSources as a delegate. The
        // delegate returns true only after ImportAssetsCore finishes without throwing.
        ReviewedVideoExecution.ImportSources(job, () =>
        {
            ImportAssetsCore(job, directory);
            return true;
        });
    }

    private static void ImportAssetsCore(JobRecord job, string directory)
    {
        // Runs the identity check before anything is copied, so a first outfit image without a
        // clear face, and no chosen model, stops the import early.
        Validate(job, checkIdentity: true);
        Directory.CreateDirectory(directory);
        // Outfit copies use the model prefix and products use the product prefix. The order of the
        // returned lists matters because Compose numbers @Image references in this order.
        var image = ImageTaskAssets.CopyImages(job.OutfitImagePaths, directory, "model");
        var product = ImageTaskAssets.CopyImages(job.ProductImagePaths, directory, "product");
        string? appearance = string.IsNullOrWhiteSpace(job.AppearanceImagePath) ? null
                             : ImageTaskAssets.CopyOne(job.AppearanceImagePath, directory, "appearance");
        // The first outfit copy becomes the primary image and the rest become extra views. Product
        // paths are replaced by their copies, but OutfitImagePaths keeps its original entries.
        job.ImagePath = image[0]; job.ExtraImagePaths = image.Skip(1).ToList(); job.ProductImagePaths = product;
        // A null appearance path here means no separate identity, which later makes Apply set
        // IdentityFromModelImage.
        job.AppearanceImagePath = appearance; job.WorkDirectory = directory;
        if (job.UseLookbookReferenceVideo)
        {
            // The reference is stored under a fixed name that keeps the source file's extension.
            string reference = Path.Combine(directory, "lookbook-reference" + Path.GetExtension(job.VideoPath));
            // Skips the copy when the source already is the destination, compared
            // case-insensitively on full paths, because File.Copy onto the same file throws. This
            // happens when the job is imported a second time into the same directory.
            if (!string.Equals(Path.GetFullPath(job.VideoPath!), Path.GetFullPath(reference), StringComparison.OrdinalIgnoreCase))
                File.Copy(job.VideoPath!, reference, overwrite: true);
            // Points the job at the work-directory copy so later steps read from there.
            job.VideoPath = reference;
        }
        // Runs after the paths are rewritten. Since the lookbook flag is unchanged, Apply keeps
        // this copied VideoPath.
        Apply(job);
        // The first outfit copy defines the output frame. Its oriented size becomes the reference
        // dimensions, and the aspect ratio is picked from the default allowed set.
        var size = ReadSize(job.ImagePath);
        job.ReferenceWidth = size.Width; job.ReferenceHeight = size.Height;
        job.AspectRatioOverride = AIVideoStudio.Core.Providers.Generic.AspectRatios.FromReference(size.Width, size.Height,
            AIVideoStudio.Core.Providers.Generic.AspectRatios.DefaultAllowed);
    }

    public static (int Width, int Height) ReadSize(string path)
    {
        // The file is opened for each call and both the stream and the codec are disposed on
        // return.
        using var stream = File.OpenRead(path);
        using var codec = SKCodec.Create(stream);
        // SKCodec.Create yields null for data it cannot decode, and a zero or negative dimension
        // is treated the same as unreadable.
        if (codec == null || codec.Info.Width <= 0 || codec.Info.Height <= 0)
            throw new VideoStudioException("穿搭图片读不出来，请重新选择。", "ImageMissing");
        // LeftTop through LeftBottom are the four orientations rotated by 90 degrees, so width and
        // height swap. For example, a 4000x3000 encoding tagged LeftBottom reports (3000, 4000),
        // which matches how the photo is displayed.
        return codec.EncodedOrigin is >= SKEncodedOrigin.LeftTop and <= SKEncodedOrigin.LeftBottom
            ? (codec.Info.Height, codec.Info.Width)
            : (codec.Info.Width, codec.Info.Height);
    }

    /// <summary>The authoring prompt for the shot plan, with an exact duration
    /// and a chronological complete action script.</summary>
    public static string AnalysisInstructions(int seconds, int outfits, int details, bool specified, bool referenceVideo = false)
    {
        // Validates the duration first so the prompt never promises an unsupported length.
        ValidateSeconds(seconds);
        // When specified is true, the prompt lists the identity image first, matching the
        // numbering Compose uses. The referenceVideo flag switches the scene, shot-structure,
        // overlay and music sections. The SOURCE TYPE, IDENTITY AVAILABLE, IDENTITY and `0-2s:`
        // formats demanded here are exactly what ValidateAnalysis and ParseIdentityLine look for.
        return $"""
        {(referenceVideo ? "You direct a REFERENCE-LED LOOKBOOK fashion video. The supplied reference video is authoritative evidence for choreography; customer images define the selected identity and actual styling." : "You direct an ORIGINAL LOOKBOOK fashion video from the supplied STILL IMAGES only. There is NO reference video.")}
        Create exactly {seconds} seconds of purposeful original action and camera choreography from the visible clothing, complete styling, setting and aesthetic. Never borrow a nonexistent video, repeat a loop, stretch playback or freeze to fill the duration. Do not produce first-frame or storyboard image-generation prompts.
        The upload order is {(specified ? "one identity image FIRST (face/hair/identity ONLY), then " : "")}{outfits} clothing/styling images, then {details} product/detail images. All clothing images are views of ONE look. The FIRST clothing image supplies the complete styling and aesthetic inspiration, NOT a locked first frame or mandatory background. Later clothing views and detail images refine the same garments; they are not other outfits or identities.
        {(specified ? "The separately selected identity is authoritative. Replace the clothing image person's face/hair with this selected identity. Do not preserve the source person's identity, or import the identity image's clothing, background or pose." : "Keep the main person's face, hair and identity from the FIRST clothing image. If it contains no identifiable person, output IDENTITY AVAILABLE: NO; never invent an identity.")}
        IDENTITY EVIDENCE (mandatory): in the Appearance section, after the prose description, write exactly one line:
        IDENTITY: face=<...>; hair=<...>; head_accessories=<...>
        Describe only the selected identity image when one is supplied; otherwise the first clothing image's person. Cover face shape, jawline/chin, eye shape and spacing, eyebrows, nose, lips, skin tone, apparent age, visible marks/moles, hairstyle colour/length/cut/fringe/parting/texture and whether it is loose or tied/pinned, and glasses/sunglasses/earrings. Use only visible features; never infer from clothing, a masked/pixelated face, a cropped chin or the back of the head. Do not describe makeup, blush, lip colour or eye-makeup intensity: makeup is visual-only from the image and must not be transcribed, interpreted or amplified; the video model reads it directly from the image. If no usable face exists, write exactly: IDENTITY: reference_video_person. The final reviewed prompt must keep this IDENTITY line verbatim; the client reads it to build the identity lock.
        Classify the FIRST clothing image: BOARD = editorial outfit collage with model/product cutouts/text; PHOTO = ordinary person photo; FLATLAY = products without a person. Write SOURCE TYPE: BOARD, PHOTO or FLATLAY on its own line. Also write IDENTITY AVAILABLE: YES or NO on its own line (YES when a separate identity is provided).
        BOARD: extract the complete visible outfit, shoes and accessories from the styling board and dress the authorized model in that look. Film this person in a real-world setting, not inside the board. Ignore editorial typography, collage layout, product cutouts and other models. The board person's identity is not authoritative when a separate identity was selected. Do not animate or reproduce the board as the video canvas.
        PHOTO: extract the actual complete styling and authorized identity; film a Lookbook with natural fashion actions, useful detail shots and restrained camera movement. Preserve visible styling; do not turn a normal photo into a collage.
        FLATLAY: dress the explicitly selected model in the supplied garments, create a coherent clean fashion scene and natural movement; product images define clothing only. No invented faces, collage labels or replacement hero products.
        {(referenceVideo ? "SCENE: analyze the reference video's actual scene, lighting and spatial relationships. Follow its scene structure and evidenced transitions while replacing identity and styling from customer images. Do not import backgrounds from identity portraits, product details or collage boards, or invent an unrelated setting." : "SCENE: choose one coherent real-world setting inspired by the styling, with consistent physical background, lighting and spatial relationships across all shots. Do not copy collage backgrounds or switch locations to match different source images. A simple neutral interior with natural side-window light is suitable when source scenery is ambiguous; adapt it to the actual look rather than hard-coding the test garment or props. Identity and product-detail backgrounds never define this shoot.")}
        Detail images only constrain visible product design/construction; their faces, backgrounds and poses do not define this shoot. Never invent hidden details, material composition, comfort claims, new products or garment transformations. Preserve each product's style and key details while letting folds, cuffs, hems, trouser legs and accessories respond naturally to movement and actual use, rather than locking their still-image shape.
        {(referenceVideo ? "REFERENCE SHOT STRUCTURE: inspect the supplied video's actual chronological shots, framing, person actions, walking/blocking, camera motion, cuts and pace, opening and ending. Arrange the Lookbook from that observed structure, not a fixed entrance/detail/exit template. Analyze the full source duration, then adapt its structure to the selected output duration. Do not claim movements or cuts unsupported by the supplied video evidence." : "LOOKBOOK SHOT ARC: full-body entrance with the complete outfit and shoes visible; medium view and garment/detail close-ups of evidenced features; a side/accessory detail when an accessory actually exists; return to full-body exit or a natural closing movement.")} Adapt the timing to exactly {seconds} seconds. Do not add hats, bags or other absent items just to fill a shot. If the product is not clothing, adapt the detail and interaction shots to its actual use.
        For every shot explicitly bind the actual uploaded @Image clothing source(s) and authorized face/hair source, and the planned scene. Keep the SAME complete look and identity across all shots, including close-ups and the ending; never revert to the identity portrait's clothes or the styling-board person's face.
        {(referenceVideo ? "TEXT AND GRAPHICS: derive overlay presence, placement, appearance and timing only from observed reference-video evidence. If the reference has no overlay text, add none. Never add a default title. Do not copy watermarks, brand logos, platform UI, source-board text or unsupported product/marketing claims. Any relevant text must fit the actual supplied products." : "Do not add overlay text, titles, subtitles, logos or watermarks. Do not reproduce source-board typography.")}
        Output concise ENGLISH shooting instructions, at most 3000 characters, with these sections: Visual Source Analysis; Appearance; Clothing Details; Accessories; Scene and Lighting; Movement and Camera; Final Requirements.
        Under Movement and Camera, write chronological lines in the exact format `0-2s: action; camera` (use the actual chosen time boundaries). Cover 0 through {seconds} seconds continuously without overlaps/gaps. Plan an opening, development and natural ending appropriate to THIS duration, not a repeated shorter sequence. Every interval must describe both action and camera; cuts, medium shots and close-ups are allowed for BOARD as well as PHOTO.
        Include original instrumental music spanning {seconds} seconds, suited to {(referenceVideo ? "the observed reference rhythm and actual styling" : "the styling")} and synchronized naturally with meaningful movement beats; no vocals, speech, voiceover or abrupt audio cutoff.
        """ + OutfitReplacementInstructions + ProductAppearancePolicy.AnalysisInstructions;
    }

    /// <summary>Validates the reviewed plan: identity availability and a
    /// gap-free timeline that exactly covers the selected duration.</summary>
    public static void ValidateAnalysis(string? analysis, int seconds, bool specified)
    {
        // The duration is rechecked because the plan's timeline is measured against it.
        ValidateSeconds(seconds);
        // A blank or missing plan gets its own error before any pattern matching.
        if (string.IsNullOrWhiteSpace(analysis)) throw new VideoStudioException("未生成原创拍摄编排，请重试。", "SelfDirectedPlanMissing");
        // Refused only when no separate identity was chosen, because a selected identity makes the
        // source person irrelevant. The match ignores case.
        if (!specified && Regex.IsMatch(analysis, @"IDENTITY AVAILABLE:\s*NO", RegexOptions.IgnoreCase))
            throw new VideoStudioException("服装图没有可沿用的人物，请在第2步指定模特。", "SelfDirectedIdentityMissing");
        // Without an explicit authorized person, never advance to a
        // product-only plan.
        if (!specified && Regex.IsMatch(analysis, @"SOURCE TYPE:\s*FLATLAY\b", RegexOptions.IgnoreCase))
            throw new VideoStudioException("平铺图请在第2步指定模特。", "SelfDirectedIdentityMissing");
        // Require a gap-free timeline that exactly covers the selected duration.
        var matches = Regex.Matches(analysis,
            @"(?mi)^\s*(?:[-*•]\s+|\d+[.)]\s+)?(?:\*\*|__|`)?(?<start>\d+(?:\.\d+)?)\s*(?:s(?:ec(?:onds?)?)?)?\s*[-–—~]\s*(?<end>\d+(?:\.\d+)?)\s*(?:s(?:ec(?:onds?)?)?)?\s*(?:\*\*|__|`)?\s*[:：]");
        // The pattern above accepts lines such as "- **0-2s**: walk", "1. 2.5-5 sec: turn" or
        // "5~10：pose". It allows an optional bullet or number, optional bold or code marks, an
        // optional s, sec, second or seconds unit, a hyphen, en dash, em dash or tilde, and an
        // ASCII or full-width colon. Lines that do not match are ignored.
        double cursor = 0;
        foreach (Match match in matches)
        {
            // Invariant culture makes "2.5" parse the same on every system locale. The captured
            // text holds only digits and one dot.
            double start = double.Parse(match.Groups["start"].Value, System.Globalization.CultureInfo.InvariantCulture);
            double end = double.Parse(match.Groups["end"].Value, System.Globalization.CultureInfo.InvariantCulture);
            // Each interval must start where the previous one ended, within 0.01, and must be
            // non-empty and inside the duration. For 15 seconds, 0-4, 4-9, 9-15 passes, while 0-4,
            // 5-9 fails at the second line because 5 is not 4.
            if (Math.Abs(start - cursor) > 0.01 || end <= start || end > seconds)
                throw new VideoStudioException("原创动作时间轴不连续或超过所选时长，请重新分析。", "SelfDirectedPlanInvalid");
            // The cursor carries the last end forward. When no line matches, the loop does nothing
            // and the final coverage check below is skipped.
            cursor = end;
        }
        // Decimal boundaries are accepted within a small tolerance, but the
        // timeline must still reach the selected duration.
        if (matches.Count > 0 && Math.Abs(cursor - seconds) > 0.01)
            throw new VideoStudioException("原创动作时间轴未覆盖所选时长，请重新分析。", "SelfDirectedPlanInvalid");
    }

    /// <summary>Composes the self-directed prompt with explicit image roles,
    /// the identity lock and a strict prompt ceiling.</summary>
    public static string Compose(JobRecord job, int maxCharacters = 5000)
    {
        // Validates without the identity check; that check happens at import time.
        Validate(job);
        // A non-blank appearance path means a separate identity image occupies @Image1.
        bool specified = !string.IsNullOrWhiteSpace(job.AppearanceImagePath);
        // Under execution contract version 1, composition is handed to ReviewedVideoExecution and
        // the plan's timeline is not rechecked here. Only the identity lock and the length limit
        // are added.
        if (job.VideoExecutionContractVersion == 1)
        {
            var typed = ReviewedVideoExecution.Compose(job);
            // The index argument is used only without a separate identity. When there is one, the
            // lock always names @Image1.
            var typedLocked = AppendSelfDirectedIdentityLock(typed, job.Prompt, specified,
                specified ? 2 : 1);
            // The limit is checked after the lock is appended, because the lock can push a prompt
            // that fit before over the limit.
            if (typedLocked.Length > maxCharacters)
                throw new VideoStudioException("原创拍摄编排过长（含身份描述），请精简后重新提交；本次未提交生成。", "PromptTooLong");
            return typedLocked;
        }
        // The plan must pass identity and timeline checks against the job's own duration before
        // anything is composed.
        ValidateAnalysis(job.Prompt, job.SelfDirectedSeconds, specified);
        var sb = new System.Text.StringBuilder(
            $"Create an original {job.SelfDirectedSeconds}-second fashion video. No reference video and no locked first frame.\n" +
            "IMAGE ROLES (authoritative upload order):\n");
        // The running @Image number follows the upload order: identity, then outfits, then
        // products.
        int n = 1;
        if (specified)
        {
            sb.AppendLine($"@Image{n++}: selected identity ONLY: face, hair and identity, never clothing, pose or background. Replace the source person's face/hair; never preserve their identity.");
        }
        // The primary outfit is @Image1 without an identity image and @Image2 with one. For
        // example, an identity, two outfits and one product give identity @Image1, primary
        // @Image2, extra view @Image3 and product @Image4.
        int primary = n;
        foreach (var _ in job.OutfitImagePaths)
        {
            // Only the first outfit line is called the primary source; later ones are marked as
            // views of the same look so the generator does not treat them as new people or shots.
            sb.AppendLine($"@Image{n}: {(n == primary ? "primary clothing, complete styling and visual source" : "additional view of the SAME clothing/look, not a new person or shot")}. {(specified ? "Clothing only; identity comes from @Image1." : "Keep the primary source person's identity.")}");
            n++;
        }
        foreach (var _ in job.ProductImagePaths)
        {
            // Product images come last and are limited to design and construction.
            sb.AppendLine($"@Image{n++}: product/detail only; preserve its exact design and construction, never its identity, background or pose.");
        }
        // Names the primary index explicitly so the identity photo is never taken as the styling
        // source.
        sb.AppendLine($"The primary styling source is @Image{primary}, not the identity photo. Source-specific BOARD/PHOTO/FLATLAY rules below apply. Identity selection above overrides any instruction to keep a source face. No garment changes or invented products. Never add a default title or reproduce source-board text/layout. Keep identities, anatomy and clothing stable throughout.");
        // The plan goes in after the role lines. It is non-null here because ValidateAnalysis has
        // already rejected a blank plan.
        sb.Append(job.Prompt.Trim());
        // The first length check rejects an oversized body before the identity lock is added; the
        // second catches one that only the lock pushes over.
        if (sb.Length > maxCharacters)
            throw new VideoStudioException("原创拍摄编排过长，请精简后重新提交；本次未提交生成。", "PromptTooLong");
        // The lock is parsed from the same plan text that was appended, so both reflect the same
        // IDENTITY line.
        var locked = AppendSelfDirectedIdentityLock(sb.ToString(), job.Prompt, specified, primary);
        if (locked.Length > maxCharacters)
            throw new VideoStudioException("原创拍摄编排过长（含身份描述），请精简后重新提交；本次未提交生成。", "PromptTooLong");
        return locked;
    }

    /// <summary>The reviewed script's structured identity line is the truth.
    /// When a separate identity image is supplied, the person in the styling
    /// source is replaced with it.</summary>
    private static string AppendSelfDirectedIdentityLock(string prompt, string? analysis, bool specified, int primaryImageIndex)
    {
        // No usable identity evidence means the prompt is returned unchanged, with no lock
        // section.
        var evidence = ParseIdentityLine(analysis);
        if (evidence == null) return prompt;
        // The separate identity image is always @Image1; otherwise the primary outfit image holds
        // the face.
        var identityRef = specified ? "@Image1" : "@Image" + primaryImageIndex;
        var subject = specified
            ? $"Replace the source person's face and hairstyle completely with {identityRef}; do not blend, retain or preserve the original face. {identityRef} is the sole face and hairstyle authority."
            : $"The primary clothing source {identityRef} is the sole face and hairstyle authority; replace the source person's face and hairstyle with the person in {identityRef}.";
        // Trailing whitespace is trimmed before the lock so it always follows one blank line under
        // a fixed marker.
        return prompt.TrimEnd() + "\n\n=== IDENTITY_LOCK ===\n" + subject +
            " Identity evidence: " + evidence + ". Match these exact face and hair features; never substitute the reference-video person's or another source person's face or hair. Makeup is visual-only from the identity image; do not describe, reinterpret or amplify blush, lip colour or eye makeup.";
    }

    /// <summary>Extracts the reviewed IDENTITY line into labelled parts.</summary>
    private static string? ParseIdentityLine(string? analysis)
    {
        if (string.IsNullOrWhiteSpace(analysis)) return null;
        // Takes the first line in the plan that begins with IDENTITY and a colon. "IDENTITY
        // AVAILABLE: YES" does not match because the colon must follow IDENTITY directly, apart
        // from spaces.
        var match = Regex.Match(analysis, @"(?im)^\s*IDENTITY\s*:\s*(?<body>[^\r\n]+)");
        if (!match.Success) return null;
        var body = match.Groups["body"].Value.Trim();
        // This placeholder means the plan found no usable face, so no lock is built.
        if (body.Contains("reference_video_person", StringComparison.OrdinalIgnoreCase)) return null;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Segments are split on semicolons and trimmed. A value that itself contains a semicolon
        // loses the part after it, because that part has no key.
        foreach (var segment in body.Split([';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var idx = segment.IndexOf('=');
            // Segments with no '=', or with '=' first (an empty key), are skipped.
            if (idx <= 0) continue;
            var key = segment[..idx].Trim();
            // Surrounding quotes are stripped, so face="oval" gives oval. An empty result is
            // dropped.
            var value = segment[(idx + 1)..].Trim().Trim('"', '\'').Trim();
            if (value.Length == 0) continue;
            // A repeated key keeps its last value. Each value is capped at 1200 characters to
            // limit the lock's size.
            values[key] = value.Length > 1200 ? value[..1200].TrimEnd() : value;
        }
        var parts = new List<string>();
        // Only face, hair and head accessories are kept, in that order; any other key is dropped.
        // "face=oval; hair=long black; head_accessories=none" becomes "face: oval; hair: long
        // black; head accessories: none".
        if (values.TryGetValue("face", out var face)) parts.Add("face: " + face);
        if (values.TryGetValue("hair", out var hair)) parts.Add("hair: " + hair);
        // A plain accessories key is used only when head_accessories is absent.
        if (values.TryGetValue("head_accessories", out var headwear) || values.TryGetValue("accessories", out headwear))
            parts.Add("head accessories: " + headwear);
        // Returns null when none of the three fields was found, which makes the caller skip the
        // lock.
        return parts.Count > 0 ? string.Join("; ", parts) : null;
    }
}
