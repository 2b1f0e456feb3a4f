/*
 * Builds the prompt sent with a generation request. The analysis body stays first, and a block
 * written here follows it, stating what every attached @ImageN is and how each must be used.
 * Compose sorts the ordered images by role into parallel index lists and writes the role lists. It
 * then hands those lists to the original-mode binding when the clip must start on a still, and to
 * the edit-mode binding otherwise. The body passes through Strip and, when a video is sent, its
 * scene section is swapped for a pointer to @Video1. Over the length limit, whole body sections
 * are dropped by title before a boundary cut; the injected block is kept whole.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 提示词里写死顺序会和真实顺序打架，这里把顺序从提示词里摘出来。
///
/// 图片按位置编号：第 i 张图 = 提示词里的 @ImageN。两边一旦对不上，人就会被画成边上的背景，
/// 砖墙上贴出一张脸。
///
/// 注入的片段放在提示词末尾，并写明「下面的顺序为准」。
/// </summary>
public static class ImageOrderPrompt
{
    /// <summary>
    /// 每个请求末尾附带的干净画面规则：不加水印和字幕，去掉参考素材里的叠加文字，
    /// 被替换商品的外观以客户图片为准。
    /// </summary>
    public const string CleanVideoFramesRule =
        "NO WATERMARK, NO SUBTITLES, first to last. " +
        "Remove existing watermarks, subtitles/captions and account/platform/text overlays from reference videos/images; " +
        "add none, never copy overlays. Restore the scene without blur/patches. Preserve physical scene text and garment/product logos. " +
        "For each replaced product in every applicable shot, customer source images govern its complete visible design, including " +
        "logo/print/embroidery count, placement, color and shape. Replace conflicting reference product markings; never retain them " +
        "underneath or alongside the customer design, duplicate markings, or invent unsupported markings. Preservation of product logos " +
        "means preserving the supplied target design and untouched products, not preserving the replaced reference product's conflicting design. " +
        "Respect natural occlusion and do not invent unseen surfaces.\n";

    /// <summary>
    /// Strip cuts the body at the first exact, case-sensitive occurrence of this text. A body
    /// carrying a different wording of this heading would not be cut there.
    /// </summary>
    public const string Heading =
        "IMAGE ROLES (authoritative - written by the client AFTER the images were chosen; it matches the attached images exactly):";

    /// <summary>
    /// Counted in string characters (UTF-16 units), the same measure Compose uses on every length.
    /// </summary>
    public const int MaxPromptLength = 16000;

    /// <summary>
    /// Appended on its own line after the body whenever Compose has to shorten the prompt.
    /// </summary>
    public const string TruncationMarker = "[prompt truncated by the client to stay within the length limit]";

    /// <summary>
    /// If less than this is left for the body once the injection, separator and marker are
    /// reserved, Compose sends the untrimmed text rather than a stub body.
    /// </summary>
    private const int MinKeptLength = 200;

    /// <summary>
    /// Both scene rewriters match this at column 0 with exact case.
    /// </summary>
    private const string SceneSectionHeading = "Original Scene and Lighting:";

    /// <summary>
    /// Its length is reserved before sentences are kept, so the condensed section stays within
    /// SceneSectionMaxLength.
    /// </summary>
    private const string SceneCondensedSuffix =
        " Treat the room as it appears in the reference video itself: same place, same light, same camera.";

    /// <summary>
    /// Measured from the heading through the text before the next heading line; a section at or
    /// below this length is left as it is.
    /// </summary>
    private const int SceneSectionMaxLength = 900;

    /// <summary>
    /// 新任务使用的规则措辞，由 WatermarkOutputWording 从干净画面规则改写而来。
    /// </summary>
    public static string OutputVideoFramesRule =>
        WatermarkOutputWording.ForNewTask(CleanVideoFramesRule);

    /// <summary>按库里存的正文决定用哪条规则：正文里已有干净素材规则就保留原样。</summary>
    public static string VideoFramesRuleFor(string? savedPrompt) =>
        savedPrompt?.Contains(CleanVideoFramesRule, StringComparison.OrdinalIgnoreCase) == true
            ? CleanVideoFramesRule
            : OutputVideoFramesRule;

    /// <summary>组合提示词，只返回正文；参数同 <see cref="Compose"/>。</summary>
    public static string Apply(
        string prompt,
        IReadOnlyList<ImageReference> images,
        ReferenceIntent? intent = null,
        int maxLength = MaxPromptLength,
        Action<string>? log = null,
        int ourPersonCount = 0,
        bool sendReferenceVideo = true,
        GenerationMode? mode = null,
        bool firstFrameIsRealPhoto = false,
        bool isCompilation = false,
        bool outfitPhotosHeadless = false,
        VideoPresentationMode? videoPresentation = null) =>
        Compose(prompt, images, intent, maxLength, log, ourPersonCount, sendReferenceVideo, mode,
                firstFrameIsRealPhoto, isCompilation, outfitPhotosHeadless, videoPresentation).Prompt;

    public static ImageOrderPromptResult Compose(
        string prompt,
        IReadOnlyList<ImageReference> images,
        ReferenceIntent? intent = null,
        int maxLength = MaxPromptLength,
        Action<string>? log = null,
        int ourPersonCount = 0,
        bool sendReferenceVideo = true,
        GenerationMode? mode = null,
        bool firstFrameIsRealPhoto = false,
        bool isCompilation = false,
        bool outfitPhotosHeadless = false,
        VideoPresentationMode? videoPresentation = null)
    {
        // Filled in one pass over images. outfitIndices, outfitItemKinds and outfitFromProductSlot
        // are parallel, one entry per outfit photo, so entry i of each describes the same image.
        // labels and subjectPhoto are parallel over face, outfit and subject photos.
        // stillFrameIndices collects each still's note text.
        var backgroundIndices = new List<int>();
        var stillFrameIndices = new List<string>();
        // Both are 1-based image positions, with 0 meaning none was attached; only the first image
        // of each kind is recorded.
        int firstFrameIndex = 0;
        int faceIndex = 0;
        var outfitIndices = new List<int>();
        var outfitItemKinds = new List<string?>();
        var outfitFromProductSlot = new List<bool>();
        var labels = new List<string>();
        var subjectPhoto = new List<bool>();

        for (var i = 0; i < images.Count; i++)
        {
            // @ImageN numbering is 1-based, so images[0] is @Image1.
            int ordinal = i + 1;
            switch (images[i].Kind)
            {
                case ImageRoleKind.FirstFrame:
                    // A second FirstFrame leaves the index unchanged but is still listed among the
                    // stills.
                    firstFrameIndex = firstFrameIndex == 0 ? ordinal : firstFrameIndex;
                    stillFrameIndices.Add(images[i].Note);
                    break;
                case ImageRoleKind.TimelineStill:
                    stillFrameIndices.Add(images[i].Note);
                    break;
                case ImageRoleKind.FacePhoto:
                    faceIndex = faceIndex == 0 ? ordinal : faceIndex;
                    labels.Add(images[i].Note);
                    // A face photo's product-slot flag feeds hasProduct, which selects the
                    // product-aware subject wording.
                    subjectPhoto.Add(images[i].FromProductSlot);
                    break;
                case ImageRoleKind.OutfitPhoto:
                    outfitIndices.Add(ordinal);
                    outfitItemKinds.Add(images[i].ItemKind);
                    outfitFromProductSlot.Add(images[i].FromProductSlot);
                    labels.Add(images[i].Note);
                    subjectPhoto.Add(images[i].FromProductSlot);
                    break;
                case ImageRoleKind.SubjectPhoto:
                    labels.Add(images[i].Note);
                    // Subject photos never count as products.
                    subjectPhoto.Add(false);
                    break;
                case ImageRoleKind.Background:
                    backgroundIndices.Add(ordinal);
                    break;
                // Any other kind gets no line in the role lists and takes no part in the bindings.
                default:
                    break;
            }
        }

        var sb = new StringBuilder();
        sb.Append(Heading).Append('\n');
        // An explicit mode decides alone: Original selects the still-based binding even with no
        // stills, and any other mode selects the edit binding even when stills are attached.
        // Without a mode, one still is enough: mode null with a single TimelineStill gives true.
        bool mustStartOnAStill = mode != null
            ? mode == GenerationMode.Original
            : stillFrameIndices.Count > 0;
        sb.Append("The attached images are sent in exactly this order. ");
        sb.Append("If any other part of this prompt numbers, orders or describes the images differently, ");
        sb.Append("that part is WRONG - this list is the only authoritative one.\n\n");

        if (stillFrameIndices.Count > 0)
        {
            // 时间轴静帧是对结果画面的约束，而不是参考。
            sb.Append("TIMELINE STILLS - hard visual constraints, NOT inspiration.\n");
            if (stillFrameIndices.Count == 1)
            {
                sb.Append("Only @Image1 is supplied: the clip MUST start from it, unchanged in ");
                sb.Append("composition, wardrobe, room and light. There are no stills for the later beats - ");
                sb.Append("realise each of them from the script below.\n");
            }
            else
            {
                sb.Append("The clip MUST start from @Image1, and at each time listed below the picture MUST be ");
                sb.Append("the image named for it. Where the script below and a still disagree about an ");
                sb.Append("instant, the still wins.\n");
            }
            // Still lines are numbered by their place in the still list, so they agree with the
            // real @ImageN only while the stills lead the image list.
            for (var i = 0; i < stillFrameIndices.Count; i++)
            {
                sb.Append($"@Image{i + 1} = {stillFrameIndices[i]}\n");
            }
            sb.Append('\n');
        }

        if (labels.Count > 0)
        {
            // True when any face or outfit photo came from a product slot.
            bool hasProduct = subjectPhoto.Any(isProduct => isProduct);
            // RATIONALE: in a single-outfit edit where only product photographs are attached,
            // the uploaded items must not inherit whole-person replacement semantics from the
            // generic subject wording.
            if (videoPresentation == VideoPresentationMode.SingleOutfit &&
                !mustStartOnAStill &&
                outfitIndices.Count > 0 &&
                PersonPhotoIndices(outfitIndices, outfitItemKinds, outfitFromProductSlot).Count == 0)
            {
                // Reached for a single-outfit edit that is not still-based and whose outfit photos
                // include no person photo. That same condition makes AppendEditModeBinding write
                // the partial product edit.
                sb.Append("PRODUCT REFERENCES - these supply only the depicted replacement items, their views and details. ");
                sb.Append(faceIndex > 0
                    ? "The separate identity photo supplies face and hair only. "
                    : "The performer and all other appearance come from @Video1. ");
                sb.Append("Photo backgrounds and layouts are not video shots.\n");
            }
            else if (hasProduct)
            {
                sb.Append(mustStartOnAStill
                    ? "SUBJECT PHOTOS - the person photographs here define ONLY who she is and what she wears; a photograph whose own line says it is a product of ours is that item itself - it is NOT a person and NOT part of what she wears. The person photographs are NOT part of the timeline, they do NOT pin any instant, and every one of their own backgrounds must be ignored.\n"
                    : "SUBJECT PHOTOS - the person photographs here define who the person to insert is and what she wears; a photograph whose own line says it is a product of ours is that item itself - it is NOT a person and NOT part of what she wears. Every one of their own backgrounds must be ignored.\n");
            }
            else
            {
                sb.Append(mustStartOnAStill
                    ? "SUBJECT PHOTOS - these define ONLY who she is and what she wears. They are NOT part of the timeline, they do NOT pin any instant, and their own backgrounds must be ignored.\n"
                    : "SUBJECT PHOTOS - they define who the person to insert is and what she wears. Their own backgrounds must be ignored.\n");
            }
            for (var i = 0; i < labels.Count; i++)
            {
                // Numbering continues right after the stills, which holds while subject photos
                // directly follow them with no other image between. For example, two stills and
                // three labels give @Image3 to @Image5.
                int ordinal = stillFrameIndices.Count + i + 1;
                sb.Append($"@Image{ordinal} = {labels[i]}\n");
            }
            sb.Append('\n');
        }

        if (backgroundIndices.Count > 0)
        {
            // The plate line uses the recorded positions directly, so it stays right wherever the
            // background sits in the list.
            sb.Append("BACKGROUND PLATE - the ONLY environment for the entire video: ")
              .Append(string.Join(", ", backgroundIndices.Select(i => $"@Image{i}")))
              .Append(". Replace the reference video's entire background with this image's actual space, walls, floor, furniture, materials, colors and light direction; do not repaint, recolor, simplify or add/remove major objects. The reference video supplies action, timing, camera, framing and contact relationships only; discard its original background. Do not copy any person, text, logo, product or unrelated prop from the background plate; never use it as a first frame or identity source.\n\n");
        }

        // A look plan is built only for compilations with no chosen presentation, from the raw
        // prompt rather than the stripped body. A non-null plan also tells the trimmer that
        // Clothing Details is redundant and may be dropped.
        string? identityOutputPlan = isCompilation && videoPresentation is null
            ? SplitPromptAnalysis.BuildLookPlan(prompt, PersonPhotoIndices(outfitIndices, outfitItemKinds, outfitFromProductSlot))
            : null;
        if (identityOutputPlan != null)
        {
            sb.Append(identityOutputPlan).Append('\n');
        }

        // Original mode takes only the demonstrated item kind from the intent. Edit mode takes the
        // whole intent plus a lower-body coverage flag read from the raw prompt.
        if (mustStartOnAStill) AppendOriginalModeBinding(sb, faceIndex, outfitIndices, firstFrameIndex, sendReferenceVideo, outfitItemKinds, outfitFromProductSlot, intent?.DemonstratedKind, firstFrameIsRealPhoto, isCompilation);
        else AppendEditModeBinding(sb, faceIndex, outfitIndices, firstFrameIndex, outfitItemKinds, outfitFromProductSlot, intent, ourPersonCount, OutfitPhotoCoversLowerBody(prompt), isCompilation, outfitPhotosHeadless, videoPresentation);

        sb.Append("MATERIALS - do not describe any picture that is not attached to this request. ");
        // The materials wording switches on whether @Video1 is part of the request.
        sb.Append(sendReferenceVideo
            ? "The only materials supplied are the @Image pictures above and @Video1. If a part of "
            : "The only materials supplied are the @Image pictures above: there is NO reference video in this request. If a part of ");
        sb.Append("this prompt refers to still frames, contact sheets or extra pictures that are not ");
        sb.Append("attached, ignore that part.\n\n");
        sb.Append("· THE PICTURES ARE NOT SHOTS. A photograph of a person describes that person - it is NOT a ");
        sb.Append("frame of the result, and it is not part of the timeline. Do not reproduce anything about ");
        sb.Append("how the photograph was taken: not its pose, not the gesture, not what the person is ");
        sb.Append("touching, holding or leaning on, not its camera angle, its framing, its composition, its ");
        sb.Append("moment or its light. A picture of someone with an arm raised does not make anybody raise an ");
        sb.Append("arm in the result.\n\n");
        // Checked against the raw prompt, so a saved body that already carries the clean rule
        // keeps that exact wording. The rule ends with a newline, which closes the injection.
        sb.Append(VideoFramesRuleFor(prompt));

        // From here on the injection is only copied, never shortened.
        var injection = sb.ToString();

        string stripped = Strip(prompt);
        // The scene section is rewritten before any length check, so every length measured below
        // already includes that change.
        if (sendReferenceVideo)
            stripped = ReplaceSceneSectionWithVideoReference(stripped);
        // An empty body returns the injection alone, unflagged, even if it exceeds maxLength.
        if (stripped.Length == 0)
            return new ImageOrderPromptResult(injection, injection.Length, injection.Length, false);

        var combined = stripped + "\n\n" + injection;
        // maxLength of zero or less disables the limit.
        if (maxLength <= 0 || combined.Length <= maxLength)
            return new ImageOrderPromptResult(combined, combined.Length, combined.Length, false);

        int unrefinedLength = combined.Length;
        const string droppedMarkerTail = "\n" + TruncationMarker;
        // Room left for the body after the injection, the blank-line separator and the marker
        // line. With the default 16000 and a 9000-character injection, the marker is 64 characters
        // and its tail 65, so the budget is 16000 - 9000 - 2 - 65 = 6933.
        int bodyBudget = maxLength - injection.Length - 2 - droppedMarkerTail.Length;

        // Below the minimum, the combined text is sent over the limit rather than with a stub
        // body; the result reports equal lengths and no truncation.
        if (bodyBudget < MinKeptLength)
        {
            log?.Invoke(
                $"提示词 {unrefinedLength} → {unrefinedLength} 字符（上限 {maxLength}）：" +
                $"分析正文已无处可裁（注入块本身 {injection.Length} 字符），注入块整块照发。");
            return new ImageOrderPromptResult(combined, unrefinedLength, unrefinedLength, false);
        }

        // RATIONALE: the scene block points at the attached video whenever one is present, and a real
        // first frame already fixes the place, so a trim may drop it. Dropped by title, never cut mid-block.
        bool dropSceneSections = firstFrameIsRealPhoto || sendReferenceVideo;
        // The trimmer aims 160 characters below the body budget, floored at zero. Whatever it
        // keeps is still cut again below if the drop note leaves less room.
        var (kept, droppedSections) = TrimByPriority(
            stripped, Math.Max(0, bodyBudget - 160), dropSceneSections, isCompilation,
            identityOutputPlan != null);
        // The note names each dropped title in drop order, so its length grows with every section
        // removed.
        var droppedNote = droppedSections.Count == 0
            ? string.Empty
            : "\n[client: dropped " + string.Join(", ", droppedSections) +
              " to stay within the length limit - the beat-by-beat KEYFRAME lines and the scene design are kept]";

        var trimmedBody = kept;
        // With the note counted in, allowed can fall to zero or below when many titles were
        // dropped.
        int allowed = maxLength - injection.Length - 2 - droppedMarkerTail.Length - droppedNote.Length;
        // Dropping the note gives the body back the full bodyBudget.
        if (allowed <= 0)
        {
            // RATIONALE: the note on dropped sections is only worth sending when it fits with a useful body.
            droppedNote = string.Empty;
            allowed = maxLength - injection.Length - 2 - droppedMarkerTail.Length;
        }
        if (allowed <= 0)
        {
            trimmedBody = string.Empty;
        }
        else if (trimmedBody.Length > allowed)
        {
            // Only the body is cut, at the last newline or sentence end inside allowed.
            trimmedBody = TruncateAtBoundary(trimmedBody, allowed);
        }
        // Layout: body, marker line, optional drop note, blank line, injection. This path always
        // flags the result as truncated, even when only whole sections were dropped.
        var result = trimmedBody + droppedMarkerTail + droppedNote + "\n\n" + injection;

        log?.Invoke(
            $"提示词 {unrefinedLength} → {result.Length} 字符（上限 {maxLength}）：" +
            (droppedSections.Count > 0
                ? "丢了正文小节 [" + string.Join("、", droppedSections) + "]，"
                : "没丢小节，") +
            $"正文 {stripped.Length} → {trimmedBody.Length} 字符，注入块逐字节保留。");
        return new ImageOrderPromptResult(result, unrefinedLength, result.Length, true);
    }

    /// <summary>
    /// 把分析正文按优先级裁短，并返回丢掉的小节名：允许时先丢场景段，再按清单丢可丢小节直到装得下，
    /// 仍超限才从后往前丢未受保护的小节。
    /// </summary>
    private static (string Body, List<string> Dropped) TrimByPriority(
        string body, int budget, bool dropSceneSections = false, bool isCompilation = false,
        bool clothingDetailsRedundant = false)
    {
        // Titles are recorded in removal order; an untitled opening is reported as "(开头段)".
        var dropped = new List<string>();
        // A body within budget is returned unchanged.
        if (body.Length <= budget) return (body, dropped);

        var sections = SplitIntoSections(body);
        // With no title lines the body is one section; it is returned whole, and Compose falls
        // back to the character cut.
        if (sections.Count <= 1) return (body, dropped);

        var remaining = new List<PromptSection>(sections);
        // Running length: each dropped section's text length is subtracted from the body length
        // rather than re-measuring what remains.
        var totalLength = body.Length;

        if (dropSceneSections)
        {
            // Scene sections go first, all of them, whatever the budget. Walking backwards keeps
            // RemoveAt from shifting indices still to be visited.
            for (var i = remaining.Count - 1; i >= 0; i--)
            {
                if (remaining[i].Title is { } t && IsSceneSection(t))
                {
                    totalLength -= remaining[i].Text.Length;
                    dropped.Add(t);
                    remaining.RemoveAt(i);
                }
            }
        }

        // Compilations keep Clothing Details unless a look plan already covers the clothing; the
        // plain list can drop it.
        var dropList = isCompilation
            ? (clothingDetailsRedundant ? CompilationWithPlanDroppableSections : CompilationDroppableSections)
            : DroppableSections;
        // Entries are tried in list order. Every section whose title contains the entry,
        // case-insensitively, is removed before the budget is checked, so all sections of one kind
        // leave together. For example, with titles Objective, Duration and Audio and KEYFRAME, a
        // budget met once Objective is gone stops the loop there.
        foreach (var title in dropList)
        {
            for (var i = remaining.Count - 1; i >= 0; i--)
            {
                if (remaining[i].Title is { } t && t.Contains(title, StringComparison.OrdinalIgnoreCase))
                {
                    totalLength -= remaining[i].Text.Length;
                    dropped.Add(t);
                    remaining.RemoveAt(i);
                }
            }

            if (totalLength <= budget)
                break;
        }

        // Last resort: drop from the end backwards, skipping protected titles; the untitled
        // opening may go too. If only protected sections remain, the body can still exceed the
        // budget.
        if (totalLength > budget)
        {
            for (var i = remaining.Count - 1; i >= 0 && totalLength > budget; i--)
            {
                var section = remaining[i];
                if (section.Title is null || !IsProtected(section.Title, isCompilation, clothingDetailsRedundant))
                {
                    totalLength -= section.Text.Length;
                    dropped.Add(section.Title ?? "(开头段)");
                    remaining.RemoveAt(i);
                }
            }
        }

        // Sections keep their trailing newlines, so the join restores the line layout; TrimEnd
        // removes the final newline.
        return (string.Concat(remaining.Select(s => s.Text)).TrimEnd(), dropped);
    }

    /// <summary>
    /// A title is protected when it contains a protected entry, case-insensitively, so Original
    /// Scene and Lighting is covered by Scene and Lighting. In a compilation without a look plan,
    /// Clothing Details is protected too.
    /// </summary>
    private static bool IsProtected(string title, bool isCompilation = false,
        bool clothingDetailsRedundant = false) =>
        ProtectedSections.Any(p => title.Contains(p, StringComparison.OrdinalIgnoreCase))
        || (isCompilation && !clothingDetailsRedundant
            && title.Contains("Clothing Details", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matches both the original and the new scene titles; these are dropped first when a video is
    /// sent or the first frame is a real photo.
    /// </summary>
    private static bool IsSceneSection(string title) =>
        title.Contains("Scene and Lighting", StringComparison.OrdinalIgnoreCase)
        || title.Contains("NEW SCENE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 按「Objective:」「Original Scene and Lighting:」这类标题行切分。开头第一段没有
    /// 标题，是分析正文的开场白，Title 为 null 以区分真实的标题名。
    /// </summary>
    private static List<PromptSection> SplitIntoSections(string body)
    {
        // Line endings are unified so CRLF text splits the same way; each line is re-appended with
        // '\n', so every section text ends in a newline.
        var lines = body.Replace("\r\n", "\n").Split('\n');
        var sections = new List<PromptSection>();
        string? currentTitle = null;
        var buffer = new StringBuilder();

        // An empty buffer is skipped, so a body that starts with a title line yields no untitled
        // section.
        void Flush()
        {
            if (buffer.Length > 0)
            {
                sections.Add(new PromptSection(currentTitle, buffer.ToString()));
                buffer.Clear();
            }
        }

        foreach (var line in lines)
        {
            // A title line opens a new section and stays inside it as its first line.
            if (TryReadTitle(line, out var title))
            {
                Flush();
                currentTitle = title;
            }
            buffer.Append(line).Append('\n');
        }
        Flush();
        return sections;
    }

    /// <summary>
    /// 标题行的形态是「字母开头、冒号之前只有字母数字和少数符号」；认不准时宁可不认。
    /// </summary>
    private static bool TryReadTitle(string line, out string title)
    {
        // title is empty whenever false is returned.
        title = string.Empty;
        var trimmed = line.TrimStart();
        if (trimmed.Length == 0) return false;

        // RATIONALE: KEYFRAME lines carry timestamp colons such as 02:05,
        // so the ordinary title-colon shape would treat every later beat as its
        // own droppable section. They are timeline constraints;
        // naming this group as protected keeps them together.
        if (trimmed.StartsWith("KEYFRAME", StringComparison.OrdinalIgnoreCase))
        {
            // Each KEYFRAME line opens its own section, and all of them share the protected title
            // KEYFRAME. Timestamp lines under a KEYFRAME line stay in its section, because their
            // colon sits too early to form a title.
            title = "KEYFRAME";
            return true;
        }

        var colon = trimmed.IndexOf(':');
        // The text before the first colon must be 3 to 48 characters. "Objective:" has its colon
        // at 9 and passes; "02:05" has it at 2 and fails.
        if (colon is < 3 or > 48) return false;

        var candidate = trimmed[..colon];
        if (!char.IsLetter(candidate[0])) return false;
        // A dot or comma before the colon marks a sentence, not a title, so "Note, however: ..."
        // is rejected.
        if (candidate.Contains('.') || candidate.Contains(',')) return false;
        foreach (var c in candidate)
        {
            if (char.IsLetterOrDigit(c)) continue;
            // Only letters, digits, spaces and the marks & ' - / may appear, so "Accessories and
            // Items:" passes while "Step (1):" fails.
            if (c is ' ' or '&' or '\'' or '-' or '/') continue;
            return false;
        }

        // Content may follow on the same line: "Clothing Details: a red coat" yields the title
        // Clothing Details.
        title = candidate.Trim();
        return true;
    }

    /// <summary>
    /// 按字符预算截断：优先退到最近的换行，其次退到句末标点，都没有才按字符数断。
    /// </summary>
    private static string TruncateAtBoundary(string text, int budget)
    {
        if (budget <= 0) return string.Empty;
        // Text within budget is returned whole, with trailing whitespace removed.
        if (text.Length <= budget) return text.TrimEnd();

        var window = text.AsSpan(0, budget);

        // A newline at index 0, or none at all, falls through, since cutting there would leave
        // nothing.
        var cut = window.LastIndexOf('\n');
        if (cut <= 0)
            cut = LastSentenceEnd(window);
        if (cut <= 0)
            cut = budget;

        // The cut excludes the character at it. Example: budget 10 and "abc\ndefghijkl" give
        // window "abc\ndefghi"; the newline is at 3, so the result is "abc".
        return text[..cut].TrimEnd();
    }

    /// <summary>窗口内最后一个句末标点后面紧跟空白（或窗口恰好以它结尾）时返回它之后的下标，否则返回 -1。</summary>
    private static int LastSentenceEnd(ReadOnlySpan<char> window)
    {
        // Scans backwards so that the latest qualifying end wins.
        for (var i = window.Length - 1; i >= 0; i--)
        {
            var c = window[i];
            // Example: in "v1.2 done. Ne" the dot after "done" is followed by a space and yields
            // the index after it. The dot in "v1.2" is followed by a digit and is passed over.
            if (c is not ('.' or '!' or '?'))
                continue;

            // 断点之后要么没有字符了，要么是空白；否则继续往前找真正的句子结尾。
            if (i + 1 >= window.Length || char.IsWhiteSpace(window[i + 1]))
                return i + 1;
        }
        // Callers treat any result of zero or less as no boundary found.
        return -1;
    }

    /// <summary>把「Original Scene and Lighting:」整段换成指向参考视频的一行说明；段前段后原样保留。</summary>
    internal static string ReplaceSceneSectionWithVideoReference(string body)
    {
        // Lines are split after unifying endings and joined with '\n', so a CRLF body comes back
        // with LF endings.
        var lines = body.Replace("\r\n", "\n").Split('\n');
        int start = -1, end = lines.Length;
        for (int i = 0; i < lines.Length; i++)
        {
            if (start < 0)
            {
                // The heading must start at column 0 with exact case; an indented or differently
                // cased heading leaves the body unchanged.
                if (lines[i].StartsWith(SceneSectionHeading, StringComparison.Ordinal))
                    start = i;
            }
            else
            {
                var bt = lines[i].TrimEnd();
                // The section ends at the next line that looks like a bare heading: trimmed length
                // 4 to 59, ending in a colon, no ". " and an uppercase first letter. "Camera
                // Work:" ends it; "Camera: handheld" does not. With no such line, the section runs
                // to the end of the text.
                if (bt.Length > 3 && bt.Length < 60 && bt.EndsWith(':') && !bt.Contains(". ") && char.IsUpper(bt[0]))
                {
                    end = i;
                    break;
                }
            }
        }
        if (start < 0) return body;

        var rebuilt = new List<string>();
        for (int i = 0; i < start; i++) rebuilt.Add(lines[i]);
        // The whole range, heading line included, becomes one line that starts with the same
        // heading. TryReadTitle therefore still sees it as a scene section that the trimmer can
        // drop.
        rebuilt.Add("Original Scene and Lighting: the place, its materials, its layout and its light are " +
                    "exactly what @Video1 shows; treat @Video1's own first frame as the first frame of " +
                    "the result, unchanged.");
        for (int i = end; i < lines.Length; i++) rebuilt.Add(lines[i]);
        return string.Join("\n", rebuilt);
    }


    /// <summary>
    /// Shortens the first Original Scene and Lighting section to at most two whole sentences plus a
    /// fixed suffix when it is longer than SceneSectionMaxLength. Everything outside that span is
    /// copied unchanged. It works on character offsets rather than split lines, so line endings
    /// outside the span are preserved.
    /// </summary>
    internal static string CondenseSceneSection(string body)
    {
        if (string.IsNullOrEmpty(body)) return body;

        // RATIONALE: resolve the first scene heading to a character span once, then copy the untouched
        // source exactly outside that span.
        var sceneHeadingStart = -1;
        // Steps from line start to line start, so the heading only matches at column 0.
        for (var position = 0; position < body.Length; position = NextLineStart(body, position))
        {
            if (body.AsSpan(position).StartsWith(SceneSectionHeading, StringComparison.Ordinal))
            {
                sceneHeadingStart = position;
                break;
            }
        }

        if (sceneHeadingStart < 0) return body;

        var headingLineEnd = body.IndexOf('\n', sceneHeadingStart);
        var castedBodyStart = headingLineEnd < 0 ? body.Length : headingLineEnd + 1;
        // A heading on the last line, or followed only by its newline, leaves nothing to condense.
        if (castedBodyStart >= body.Length) return body;

        var nextTitleLineStart = body.Length;
        // The section ends at the first later line matching PromptSectionHeading, a bare title
        // line; without one it runs to the end.
        for (var position = castedBodyStart; position < body.Length; position = NextLineStart(body, position))
        {
            var nextNewline = body.IndexOf('\n', position);
            var line = nextNewline >= 0 ? body[position..nextNewline] : body[position..];
            if (IsSectionHeadingLine(line))
            {
                nextTitleLineStart = position;
                break;
            }
        }

        // The length includes the heading line; at 900 characters or fewer the body is returned as
        // is.
        if (body[sceneHeadingStart..nextTitleLineStart].Length <= SceneSectionMaxLength) return body;

        // Room for the suffix is reserved inside the 900-character cap passed to the sentence
        // trimmer.
        var condensedParagraph = SceneSectionHeading + "\n" +
            TrimToWholeSentences(body[castedBodyStart..nextTitleLineStart], SceneSectionMaxLength, 1 + SceneCondensedSuffix.Length) +
            SceneCondensedSuffix + "\n";

        return body[..sceneHeadingStart] + condensedParagraph + body[nextTitleLineStart..];
    }

    /// <summary>
    /// Returns the index just past the next newline, or the text length when none remains, which
    /// ends the scanning loops.
    /// </summary>
    private static int NextLineStart(string body, int start)
    {
        var newline = body.IndexOf('\n', start);
        return newline < 0 ? body.Length : newline + 1;
    }

    /// <summary>
    /// Trailing whitespace, including a stray \r, is ignored before matching.
    /// </summary>
    private static bool IsSectionHeadingLine(string line) => PromptSectionHeading.IsMatch(line.TrimEnd());


    /// <summary>
    /// 从段落起始处算起，最多保留两句完整的句子，且长度 ≤ <paramref name="maxLength"/> - <paramref name="reserve"/>。
    /// 一句都放不下时，退到更小窗口内最后的句末或空白。结果总是原文的某个前缀。
    /// </summary>
    private static string TrimToWholeSentences(string paragraph, int maxLength, int reserve)
    {
        // With CondenseSceneSection's values, maxLength 900 and reserve 98 (1 plus the
        // 97-character suffix), proseLimit is 802.
        var proseLimit = maxLength - reserve;
        if (proseLimit <= 0) return string.Empty;

        var sentenceEnd = 0;
        var lastCompleteEnd = 0;

        // A sentence is kept only if its end stays within proseLimit; the loop stops at the first
        // one that does not.
        for (var i = 0; i < 2; i++)
        {
            var next = SentenceEndAfter(paragraph, sentenceEnd);
            if (next < 0 || next > proseLimit) break;
            sentenceEnd = next;
            lastCompleteEnd = next;
        }

        // Zero means not even the first sentence fitted.
        if (lastCompleteEnd > 0) return paragraph[..lastCompleteEnd];

        // The fallback window subtracts reserve a second time, giving 802 - 98 = 704 in the
        // example above.
        var windowLimit = proseLimit - reserve;
        if (windowLimit <= 0) return string.Empty;

        var window = paragraph.AsSpan(0, Math.Min(windowLimit, paragraph.Length));
        var sentenceEndInWindow = LastSentenceEnd(window);

        // RATIONALE: if the first sentence does not fit alone, the whole-word
        // fallback still needs a conservative cut inside the prose budget.
        if (sentenceEndInWindow <= 0)
        {
            // With no sentence end, the cut goes after the last whitespace. Index 0 is skipped so
            // a leading space cannot give an empty result, and a window with no whitespace is kept
            // whole.
            sentenceEndInWindow = window.Length;
            for (var i = window.Length - 1; i > 0; i--)
            {
                if (char.IsWhiteSpace(window[i]))
                {
                    sentenceEndInWindow = i + 1;
                    break;
                }
            }
        }

        // Always a prefix of the paragraph, no longer than the window.
        return paragraph[..sentenceEndInWindow];
    }

    /// <summary>
    /// 从 <paramref name="from"/> 起找第一个句末标点（其后是空白或文本结尾），返回它之后的下标，无则返回 -1。
    /// </summary>
    private static int SentenceEndAfter(string text, int from)
    {
        // from is inclusive. Example: for "Hi. Bye.", from 0 gives 3, and from 3 gives 8 because
        // the final dot ends the text.
        for (var i = from; i < text.Length; i++)
        {
            var c = text[i];
            if (c is not ('.' or '!' or '?')) continue;
            if (i + 1 >= text.Length || char.IsWhiteSpace(text[i + 1])) return i + 1;
        }
        return -1;
    }

    /// <summary>
    /// Writes the binding used when the clip must start on a still. It names which image supplies
    /// the outfit, the identity and the scene, how views and the demonstrated item are resolved,
    /// and how the reference video is used. Nothing is written when there is neither an outfit
    /// photo nor a first frame.
    /// </summary>
    private static void AppendOriginalModeBinding(
        StringBuilder body,
        int faceIndex,
        IReadOnlyList<int> outfitIndices,
        int firstFrameIndex,
        bool sendReferenceVideo = true,
        IReadOnlyList<string?>? outfitItemKinds = null,
        IReadOnlyList<bool>? outfitFromProductSlot = null,
        string? demonstratedKind = null,
        bool firstFrameIsRealPhoto = false,
        bool isCompilation = false)
    {
        // Outfit photos are joined as "@Image2 and @Image3". With none, a first frame stands in
        // and is named @Image1, the number the still list gives the first still.
        string? outfitRef = outfitIndices.Count > 0
            ? "@Image" + string.Join(" and @Image", outfitIndices)
            : firstFrameIndex > 0 ? "@Image1" : null;
        // Identity falls back to the first frame only when that frame is generated; for a real
        // first frame the outfit reference is used instead.
        string? identityRef = faceIndex > 0
            ? $"@Image{faceIndex}"
            : firstFrameIndex > 0 && !firstFrameIsRealPhoto ? "@Image1" : outfitRef;

        // Without an outfit or first-frame source, neither SOURCE BINDING nor the reference-video
        // paragraph is written.
        if (outfitRef == null) return;

        body.Append("SOURCE BINDING - apply this to every beat of the script below.\n");

        var aliases = new List<string>();
        // With only a first frame, every image alias points at it, since it is the sole picture of
        // her.
        if (outfitIndices.Count == 0 && faceIndex == 0 && firstFrameIndex > 0)
        {
            body.Append("· Image-name aliases: this request attaches no separate appearance or outfit ");
            body.Append("photograph - the first frame (").Append(outfitRef);
            body.Append(") was built from them, so wherever this prompt says \"the appearance image\", ");
            body.Append("\"the identity photograph\" or \"the outfit image\", it means ");
            body.Append(outfitRef).Append(".\n");
        }
        else
        {
            if (identityRef != null)
            {
                aliases.Add($"wherever this prompt says \"the appearance image\" or \"the identity photograph\", it means {identityRef}");
            }
            aliases.Add($"wherever this prompt says \"the outfit image\" (or \"the outfit photograph\"), it means {outfitRef}");
            body.Append("· Image-name aliases: ").Append(string.Join("; ", aliases)).Append(".\n");
        }

        body.Append($"· Everything she wears comes from {outfitRef}, and only from there: the top, the ");
        body.Append("trousers, the shoes and every accessory. Wherever the script names a garment or an ");
        body.Append("accessory, it means the item in that picture - never a different item of the same ");
        body.Append("kind, and never something taken from the video.\n");

        // The front-view rule needs both a real first frame and outfit photos to take the face
        // from.
        if (firstFrameIsRealPhoto && outfitIndices.Count > 0)
        {
            body.Append("· FRONT VIEW - the opening picture (@Image1) shows her from BEHIND: her back and the ");
            body.Append("back of her head are all it gives you. ");
            body.Append($"{outfitRef} are the SAME woman photographed from the FRONT: her face, her ");
            body.Append("hairstyle, her hairline and the front of her outfit come from there, and nowhere else. ");
            body.Append("When she turns her head or turns to walk towards the camera, she must reveal EXACTLY ");
            body.Append("that face - the same features, the same hair and the same front of the same garments - ");
            body.Append("as if the same woman had simply walked on and turned around. Never invent a different ");
            body.Append("face for the front view and never keep her anonymous or turned away for the whole clip.\n");
        }

        body.Append("· If the script has her holding, lifting or displaying a garment, that garment is the ");
        body.Append($"SAME item as the one she wears, from {outfitRef}. There is only ONE of each item ");
        body.Append("in this clip - do not invent a second one of the same kind.\n");

        body.Append("· IMPORTANT - a garment named in the script that is NOT visible in any attached ");
        body.Append("picture does not exist: where the script mentions such a garment (for example a ");
        body.Append("different top or a different pair of shoes), dress her in the corresponding garment from ");
        body.Append($"{outfitRef} instead. Her whole outfit - top, bottoms and shoes - must consist of ");
        body.Append("garments that are actually visible in the attached pictures. Never copy clothing from the ");
        body.Append("reference video.\n");

        // Placed after the general outfit rules, so the demonstrated item's own source reads as
        // the narrower rule.
        AppendDemonstratedItemBinding(body, outfitIndices, outfitItemKinds, outfitFromProductSlot, demonstratedKind);

        if (identityRef != null)
        {
            body.Append($"· Her face and hair come from {identityRef}: the exact same person, the same ");
            body.Append("features and the same hairstyle - same length, same colour, same parting, and the ");
            body.Append("same answer to whether it is worn loose or tied/pinned up. If the script above ");
            body.Append($"describes her hair or her face differently, {identityRef} is right and the script is ");
            body.Append("wrong. Do not restyle her hair at any point in the clip.\n");

            body.Append("· IMPORTANT - the script below was written from the reference video, and parts of it ");
            body.Append("describe the person WHO IS IN THAT VIDEO, not her: every sentence about her face, her ");
            body.Append("hair (its length, its parting, whether it is loose or tied up, its fringe), her body, ");
            body.Append("her age or her makeup may be about that other person and is NOT a description of this ");
            body.Append($"woman. Her head comes from {identityRef} alone. Where a sentence above contradicts ");
            body.Append($"{identityRef} - a different haircut, a different parting, loose hair where she is pinned ");
            body.Append("up (or pinned up where she is loose), a fringe she does not have, glasses or sunglasses, ");
            body.Append("a different age or build - that sentence does not exist: draw her exactly as ");
            body.Append($"{identityRef} shows her, in every frame, and never write the words \"the woman in the ");
            body.Append("outfit image has …\" into the pictures you draw.\n");
        }

        // Both optional lists must be non-null here; Compose always supplies them. An outfit photo
        // counts as a person photo unless it came from a product slot or has a kind other than
        // "person". For example, slot false and kind null is a person photo, while kind "shoes" is
        // not.
        var outfitPersonPhotos = new List<int>();
        for (var i = 0; i < outfitIndices.Count; i++)
        {
            string? kind = i < outfitItemKinds.Count ? outfitItemKinds[i] : null;
            bool isProduct = (i < outfitFromProductSlot.Count && outfitFromProductSlot[i])
                || (!string.IsNullOrWhiteSpace(kind) && !string.Equals(kind, "person", StringComparison.Ordinal));
            if (!isProduct)
                outfitPersonPhotos.Add(outfitIndices[i]);
        }
        if (outfitPersonPhotos.Count >= 2)
        {
            string outfitList = "@Image" + string.Join(" and @Image", outfitPersonPhotos);
            // In a compilation several person photos are one outfit per segment; otherwise they
            // are merged as angles of one outfit.
            if (isCompilation)
            {
                body.Append($"· {outfitList} = the SAME person in DIFFERENT outfits - one outfit for each ");
                body.Append("SEGMENT of the reference video, in the order listed above. They are NOT one ");
                body.Append("outfit photographed from several angles: never merge them into a single outfit, ");
                body.Append("never average them, and never dress a segment in another segment's clothing.\n");
            }
            else
            {
                body.Append($"· {outfitList} are the SAME person in the SAME outfit photographed from different ");
                body.Append("angles (for example front and back) - NOT different people and NOT different outfits: ");
                body.Append("merge every visible detail from all of them into ONE person and ONE outfit.\n");
            }

            body.Append("· Wherever one of the attached pictures shows her from behind - the back of her head and ");
            body.Append("the back of the garment - that picture is the ONLY authority for the from-behind view: ");
            body.Append("copy it exactly (the same hair, the same parting, the same up-or-down answer, the same ");
            body.Append("garment back with its own seams, labels and details) and do NOT invent or guess the back ");
            body.Append("from a picture that only shows her front. Copy only what a picture actually shows: if the ");
            body.Append("picture of her back stops above her head, it says NOTHING about her hair - the hair still ");
            body.Append($"comes from {identityRef}, and no part of the back that no picture shows may be invented. ");
            body.Append("If any part of this prompt tells you to ");
            body.Append("GENERATE or invent the from-behind view, that instruction applies ONLY when no attached ");
            body.Append("picture shows her back - where such a picture is attached, this rule wins. Any angle that ");
            body.Append("no attached picture shows may be constructed, but only from these pictures: the same ");
            body.Append("person, the same hair and the same garment.\n");
        }
        else if (outfitPersonPhotos.Count == 1)
        {
            // With a single person photo, any view the script needs but the photo lacks is built
            // from that photo.
            body.Append($"· Only one picture of her is attached (@Image{outfitPersonPhotos[0]}), so the other side ");
            body.Append("of her is not supplied: where the script needs a view that this picture does not show (for ");
            body.Append("example the from-behind opening), construct it FROM this picture - the same person, the ");
            body.Append("same hair and the same garment - and never invent a different person, a different hairstyle ");
            body.Append("or a different garment for that view.\n");
        }

        // The scene source depends on the first frame. A real photo fixes place and light; a
        // generated one fixes the room while the video only hints at the kind of place; with no
        // first frame a new place is built.
        if (firstFrameIndex > 0 && firstFrameIsRealPhoto)
        {
            body.Append("· The room, the floor, the walls, the furniture, the ground and the light are the ones ");
            body.Append("in @Image1 EXACTLY as they are: the first frame is a REAL photograph that was taken ");
            body.Append("from the reference video, and the only thing that was changed in it is the person. ");
            body.Append("Keep that same place, that same light and that same camera for the WHOLE clip - do not ");
            body.Append("move the scene anywhere else");
            body.Append(sendReferenceVideo
                ? ", and do not restyle or re-light it either: the reference video is supplied so you can match its camera movement and pacing, not so you can change the location.\n"
                : ". There is no reference video in this request: the first frame and the stills above are the whole visual contract.\n");

            body.Append("· Everything the person who was replaced had on her or in her hands - a shoulder ");
            body.Append("bag, a tote, a shopping bag, a cup, a phone, a folded paper - belongs to HER and is ");
            body.Append("NOT part of this clip: it must not appear in any frame, and her hands stay free. ");
            body.Append("Only the garments and accessories actually visible in the attached photographs are ");
            body.Append("hers.\n");
        }
        else if (firstFrameIndex > 0)
        {
            body.Append("· The room, the floor, the walls, the furniture and the light all come from ");
            body.Append("@Image1: the first frame is a NEWLY GENERATED scene of this clip. ");
            if (sendReferenceVideo)
            {
                body.Append("The reference video is only the BLUEPRINT for what kind of place this is ");
                body.Append("(same kind of space, same kind of daylight) - do NOT copy that room, and do not ");
                body.Append("move the scene somewhere unrelated either. ");
                body.Append("· Camera height, framing and the direction of movement DO follow the reference ");
                body.Append("video.\n");
            }
            else
            {
                body.Append("That picture fully defines the scene: nothing about the room comes from ");
                body.Append("anywhere else. The camera height, the framing and the direction of movement ");
                body.Append("follow the beat timeline and the stills above.\n");
            }
        }
        else
        {
            body.Append("· This request attaches NO still frame and NO storyboard still: every picture here is a ");
            body.Append("photograph of her, NOT a frame of the clip, and there is no opening picture to start ");
            body.Append("from - build the whole clip yourself, starting from its first instant.\n");
            body.Append("· The scene must be a NEWLY GENERATED place made for this clip: not the reference ");
            body.Append("video's own room, and not a copy of any frame of it. ");
            if (sendReferenceVideo)
            {
                body.Append("Take the reference video as the BLUEPRINT only - the same KIND of space and the same ");
                body.Append("kind of daylight - and design a new place of that kind. Camera height, framing and ");
                body.Append("the direction of movement DO follow the reference video.\n");
            }
            else
            {
                body.Append("The script above describes the place this clip is set in: follow that description ");
                body.Append("and make it a real place of that kind.\n");
            }
        }

        body.Append("· Any object that is NOT visible in one of the pictures supplied here is a scene prop ");
        // The two wordings differ only in where an unpictured prop is said to come from.
        body.Append(sendReferenceVideo
            ? "taken from the reference video: render it as an ordinary object of that kind, and never "
            : "named by the script below: render it as an ordinary object of that kind, and never ");
        body.Append("treat it as part of her outfit.\n");

        body.Append("· GENDER - the description above may address the person as \"she\" by default; that is a ");
        body.Append($"template default and NOT a fact. Her sex is whatever {outfitRef} shows: if the person ");
        body.Append("is male, every \"she\", \"her\" and \"woman\" above reads as \"he\", \"him\" and \"man\".\n\n");

        // The binding always closes with the paragraph on @Video1, or with the statement that none
        // is attached.
        if (sendReferenceVideo)
        {
            body.Append("REFERENCE VIDEO (@Video1) - supplied for rhythm, cuts, camera movement and pacing ONLY. ");
            body.Append("It must NOT be reproduced frame for frame. Who she is, what she wears and what the room ");
            body.Append("looks like all come from the @Image pictures above.\n\n");
        }
        else
        {
            body.Append("NO REFERENCE VIDEO IS ATTACHED to this request, and nothing may be copied from any ");
            body.Append("video. The rhythm, the cuts and the camera moves are defined by the beat ");
            body.Append("timeline above alone. Who she is, what she wears and what the room looks like all come ");
            body.Append("from the @Image pictures above.\n\n");
        }
    }

    /// <summary>
    /// 被演示的那件单品以哪张图为准：有我方商品图时以商品图为准（优先类别相符的一张），
    /// 否则在点名了单品类别时以第一张服装照为准。
    /// </summary>
    private static void AppendDemonstratedItemBinding(StringBuilder body,
        IReadOnlyList<int> outfitIndices, IReadOnlyList<string?>? outfitItemKinds,
        IReadOnlyList<bool>? outfitFromProductSlot, string? demonstratedKind)
    {
        // Nothing to bind without outfit photos.
        if (outfitIndices.Count == 0) return;

        var kind = demonstratedKind?.Trim();
        // The three results are positions within outfitIndices, not image numbers;
        // outfitIndices[...] turns them into @ImageN. Here only the product-slot flag marks a
        // product; an item kind alone does not.
        int productIndex = -1, anyProductIndex = -1, firstIndex = -1;
        for (var i = 0; i < outfitIndices.Count; i++)
        {
            bool isProduct = outfitFromProductSlot is { Count: > 0 } && i < outfitFromProductSlot.Count && outfitFromProductSlot[i];
            if (isProduct)
            {
                if (anyProductIndex < 0) anyProductIndex = i;
                string? k = outfitItemKinds != null && i < outfitItemKinds.Count ? outfitItemKinds[i] : null;
                // The item kinds are compared trimmed and case-insensitively.
                if (productIndex < 0 && !string.IsNullOrWhiteSpace(kind)
                    && string.Equals(k?.Trim(), kind, StringComparison.OrdinalIgnoreCase))
                    productIndex = i;
            }
            else if (firstIndex < 0)
            {
                firstIndex = i;
            }
        }

        var itemName = string.IsNullOrWhiteSpace(kind) ? "garment this clip demonstrates" : kind;
        var kindUpper = itemName.ToUpperInvariant();
        // Example: outfit images 2, 3 and 4 with slot flags false, true, true, kinds null,
        // "shoes", "bag" and demonstrated kind "bag". productIndex is 2 and the line names
        // @Image4; with demonstrated kind "hat", the first product, @Image3, is used.
        int supplied = productIndex >= 0 ? productIndex : anyProductIndex;
        if (supplied >= 0)
        {
            body.Append($"· THE {kindUpper} IS OUR PRODUCT - it is the item this clip demonstrates. The {itemName} ");
            body.Append("she wears on her body, and the one she holds up, lifts or shows in close-up, is the ");
            body.Append($"garment in @Image{outfitIndices[supplied]} (our product photo). Its colour, fabric, ");
            body.Append($"cut and details win over any other {itemName} visible in the other pictures. There is only ");
            body.Append("ONE such item in this clip. ");
            body.Append("Copy its SHAPE exactly: how wide it is, how long it is, where its hem or edge ends, ");
            body.Append("how the fabric falls. Do not slim it, shorten it, lengthen it, taper it, crop it or add ");
            body.Append("cuffs, ribbing, pockets, logos or stripes that are not in that picture.\n");
            // A product photo settles the item, so the outfit-photo wording below is not added.
            return;
        }

        // Without a product photo, the outfit photo is named as the item's source only when the
        // clip names an item kind.
        if (firstIndex >= 0 && !string.IsNullOrWhiteSpace(kind))
        {
            body.Append($"· THE {kindUpper} COMES FROM THE OUTFIT PHOTO - it is the item this clip demonstrates, and ");
            body.Append("no separate product photo is attached. The ");
            body.Append($"{itemName} she wears on her body, and the one she holds up, lifts or shows in close-up, is the ");
            body.Append($"one in @Image{outfitIndices[firstIndex]}: same colour, same fabric, same cut. Do not invent ");
            body.Append("a different one. Copy its SHAPE exactly - how wide it is, how long it is, where its hem ");
            body.Append("or edge ends, how the fabric falls - and do not slim, shorten, taper or crop it.\n");
        }
    }

    /// <summary>
    /// Guesses from the analysis text whether the outfit photo shows trousers or footwear. A false
    /// answer makes edit mode keep the performer's lower body from the video.
    /// </summary>
    internal static bool OutfitPhotoCoversLowerBody(string? analysis)
    {
        if (string.IsNullOrWhiteSpace(analysis)) return false;

        // RATIONALE: restrict signal collection to the Clothing Details passage when there is one.
        var a = analysis;
        // Uses the first case-insensitive occurrence; the passage runs to the next blank line, or
        // to the end of the text.
        var section = a.IndexOf("Clothing Details", StringComparison.OrdinalIgnoreCase);
        if (section >= 0)
        {
            var next = a.IndexOf("\n\n", section, StringComparison.Ordinal);
            a = next < 0 ? a[section..] : a[section..next];
        }

        // Any negative phrase wins even if lower-body words also appear, so "jeans, shoes not
        // visible" gives false.
        foreach (var phrase in NegativeCoveragePhrases)
            if (a.Contains(phrase, StringComparison.OrdinalIgnoreCase)) return false;

        // Matching is by case-insensitive substring, so "sneakers" is also found through
        // "sneaker".
        foreach (var word in LowerBodyWords)
            if (a.Contains(word, StringComparison.OrdinalIgnoreCase)) return true;

        // No signal means not covered, as does a blank analysis.
        return false;
    }

    /// <summary>
    /// Returns the image numbers, in order, of outfit photos that show a person rather than a
    /// product. Such a photo is not from a product slot and has a blank kind or exactly "person" by
    /// ordinal comparison.
    /// </summary>
    private static List<int> PersonPhotoIndices(
        IReadOnlyList<int> outfitIndices,
        IReadOnlyList<string?> outfitItemKinds,
        IReadOnlyList<bool> outfitFromProductSlot)
    {
        var indices = new List<int>();
        for (var i = 0; i < outfitIndices.Count; i++)
        {
            var kind = i < outfitItemKinds.Count ? outfitItemKinds[i] : null;
            bool isProduct = (i < outfitFromProductSlot.Count && outfitFromProductSlot[i])
                || (!string.IsNullOrWhiteSpace(kind) && !string.Equals(kind, "person", StringComparison.Ordinal));
            if (!isProduct) indices.Add(outfitIndices[i]);
        }
        return indices;
    }

    private static void AppendPartialProductEdit(
        StringBuilder body,
        int faceIndex,
        IReadOnlyList<int> indices,
        IReadOnlyList<string?> kinds,
        ReferenceIntent? intent)
    {
        body.Append("PARTIAL PRODUCT EDIT - authoritative replacement scope\n");
        body.Append("Edit @Video1. The uploaded product pictures define only the depicted replacement items. ");
        body.Append("This scope overrides any generic instruction to replace the performer or their complete outfit using these product pictures.\n");
        body.Append(faceIndex > 0
            ? $"· The selected identity comes from @Image{faceIndex}: face and hair only. Keep the reference performer's actions, posture and all other garments, shoes and accessories, except the products explicitly mapped below.\n"
            : "· The performer's identity comes from @Video1. Preserve their face, hair, gender, body, expressions and all other garments, shoes and accessories, except the products explicitly mapped below.\n");

        // GroupBy keeps groups in the order each key first appears. Photos whose kinds normalize
        // to the same value share one line and are described as views of one product; a kind that
        // normalizes to null falls into "other".
        foreach (var group in Enumerable.Range(0, indices.Count)
            .GroupBy(i => ItemKinds.Normalize(kinds[i]) ?? "other"))
        {
            var refs = string.Join(" and ", group.Select(i => "@Image" + indices[i]));
            var name = ItemKinds.IsUnknown(group.Key) ? "the corresponding depicted product" : group.Key;
            body.Append($"· We supply {name}: {refs} defines its colour, fabric, structure, hardware and proportions. ");
            body.Append($"Replace only the matching {name} in the reference, wherever it is worn, held or shown in a close-up. ");
            body.Append("Combine views of the same item into one consistent product; retain distinct supplied items as distinct items.\n");
        }
        body.Append("· Preserve the reference's wearing/holding state at each moment, hand contact, occlusion, and the exact moments when an item is lifted, put on or put down. The uploaded product's white background is not the scene.\n");
        body.Append("REFERENCE VIDEO - keep the motion, gestures, camera, framing, lighting, scene and cuts exactly as @Video1. Preserve shots with no people, and keep natural movement throughout.\n");

        // Beats are copied verbatim, without the expansion and item-state tags that the full edit
        // binding adds.
        var shotStructure = intent?.ShotStructure;
        if (shotStructure is { Count: > 0 })
        {
            body.Append("TIMELINE OF @Video1 - follow it beat by beat\n");
            foreach (var beat in shotStructure)
                body.Append("· ").Append(beat).Append('\n');
        }
        body.Append('\n');
    }

    private static void AppendEditModeBinding(
        StringBuilder body,
        int faceIndex,
        IReadOnlyList<int> outfitIndices,
        int firstFrameIndex,
        IReadOnlyList<string?> outfitItemKinds,
        IReadOnlyList<bool> outfitFromProductSlot,
        ReferenceIntent? intent,
        int ourPersonCount,
        bool outfitCoversLowerBody,
        bool isCompilation = false,
        bool outfitPhotosHeadless = false,
        VideoPresentationMode? videoPresentation = null)
    {
        // RATIONALE: any selected presentation other than a single-outfit swap has its own contract,
        // which overrides the visible-image count.
        if (videoPresentation is { } presentation && presentation != VideoPresentationMode.SingleOutfit)
        {
            // Here only the product-slot flag separates products; kinds are not checked. The
            // index-based Where relies on outfitFromProductSlot being parallel to outfitIndices.
            var singleOutfitIndices = outfitIndices
                .Where((_, index) => !outfitFromProductSlot[index])
                .ToArray();
            body.Append(VideoPresentationContract.Binding(videoPresentation.Value, singleOutfitIndices));
            return;
        }

        // Splitting with PersonPhotoIndices makes every later rule treat kind-tagged photos as
        // products.
        var personIndices = PersonPhotoIndices(outfitIndices, outfitItemKinds, outfitFromProductSlot);
        var productIndices = new List<int>();
        var productKinds = new List<string?>();
        for (var i = 0; i < outfitIndices.Count; i++)
        {
            // Image numbers are unique, so Contains identifies each photo exactly.
            if (!personIndices.Contains(outfitIndices[i]))
            {
                var itemKind = i < outfitItemKinds.Count ? outfitItemKinds[i] : null;
                productIndices.Add(outfitIndices[i]);
                productKinds.Add(itemKind);
            }
        }
        // RATIONALE: a single-outfit request with only product photographs edits just those products.
        if (videoPresentation == VideoPresentationMode.SingleOutfit &&
            personIndices.Count == 0 && productIndices.Count > 0)
        {
            // Nothing else is appended in this case; the partial edit carries its own
            // reference-video and timeline lines.
            AppendPartialProductEdit(body, faceIndex, productIndices, productKinds, intent);
            return;
        }

        // Person photos come first; failing those, all outfit photos; failing those, a first frame
        // as @Image1; otherwise null, which suppresses the outfit-based lines.
        var outfitRef = personIndices.Count > 0
            ? "@Image" + string.Join(" and @Image", personIndices)
            : outfitIndices.Count > 0
                ? "@Image" + string.Join(" and @Image", outfitIndices)
                : firstFrameIndex > 0 ? "@Image1" : null;
        var identityRef = faceIndex > 0 ? $"@Image{faceIndex}" : outfitRef;

        var castCount = intent?.CastCount ?? 0;
        // One of our people with several person photos: the photos are views of that one person,
        // not separate cast members.
        bool singleGroupProduct = ourPersonCount == 1 && personIndices.Count >= 2;
        // Other presentations returned earlier, so HasValue here means single outfit. Example:
        // cast 2, person photos @Image2 and @Image3, ourPersonCount 0 and no presentation give
        // true; ourPersonCount 1 gives false through singleGroupProduct.
        bool multipleNamedPeople = !videoPresentation.HasValue
            && castCount >= 2 && personIndices.Count >= 2 && !singleGroupProduct;

        body.Append("WHO IS BEING INSERTED\n");

        // True only when a face photo supplies identity and an outfit source exists; otherwise
        // identityRef equals outfitRef.
        bool facesDiffer = identityRef != null && outfitRef != null &&
                           !string.Equals(identityRef, outfitRef, StringComparison.Ordinal);
        // A compilation with two or more person photos gives one outfit per segment instead of
        // merged angles.
        bool outfitPerSegment = isCompilation && personIndices.Count >= 2;

        if (outfitRef != null && !multipleNamedPeople)
        {
            if (outfitPerSegment)
            {
                // Outfit photos map to segments in image order: the first to segment 1, the second
                // to segment 2.
                body.Append($"· {outfitRef} = the clothing of the person to insert - ONE OUTFIT PER " +
                            "SEGMENT of the reference video, in the order listed above: the first of them is " +
                            "worn in SEGMENT 1, the second in SEGMENT 2, and so on. Each of those photographs " +
                            "is the ONLY source for everything worn in its own segment - every garment, every ");
                body.Append(facesDiffer
                    ? "pair of shoes and every accessory that it SHOWS.\n"
                    : "pair of shoes and every accessory that it SHOWS - and for her face and her hair as well.\n");
            }
            else
            {
                body.Append(facesDiffer
                    ? $"· {outfitRef} = the clothing of the person to insert. It is the ONLY source for everything that person wears - every garment, every pair of shoes and every accessory that it SHOWS.\n"
                    : $"· {outfitRef} = the person to insert. It is the ONLY source for her face, her hair and for every garment, every pair of shoes and every accessory that it SHOWS.\n");
            }
        }

        // The same-person sentence is skipped when the photos are different cast members.
        if (!multipleNamedPeople && personIndices.Count >= 2)
        {
            string personList = "@Image" + string.Join(" and @Image", personIndices);
            if (outfitPerSegment)
            {
                body.Append($"· {personList} = the SAME person in DIFFERENT outfits - one outfit for each " +
                            "SEGMENT of the reference video, in the order listed above. They are NOT one " +
                            "outfit photographed from several angles: never merge them into a single outfit, " +
                            "never average them, and never dress a segment in another segment's clothing.\n");
            }
            else
            {
                body.Append($"· {personList} are the SAME person in the SAME outfit, photographed from different " +
                            "angles (for example front and back) - NOT different people, and NOT different outfits. " +
                            "Merge every visible detail from all of them into ONE description of ONE person.\n");
            }
        }

        if (facesDiffer && !multipleNamedPeople)
        {
            body.Append($"· Her FACE and HER HAIR come from {identityRef}; her CLOTHES come from {outfitRef}.\n");
            body.Append("· Her whole outfit - the top, the bottoms and the shoes - is the one in " +
                        $"{outfitRef}, which is its only source. " +
                        $"{identityRef} supplies her face and her hair and nothing else.\n");
        }

        // The cast section needs at least two people in the reference and at least one person
        // photo.
        if (castCount >= 2 && personIndices.Count > 0)
        {
            var seats = new List<string>();
            if (singleGroupProduct)
            {
                // In a single group every photo is labelled FIRST, because all of them show the
                // same person.
                foreach (var index in personIndices)
                    seats.Add($"@Image{index} = the FIRST person to appear");
                body.Append($"· The reference shows {castCount} people. Replace them in order: ");
            }
            else
            {
                // Seats stop at whichever runs out first. Example: cast 3 with photos 2 and 3
                // gives FIRST and SECOND, then the sentence about people left unreplaced; a fifth
                // seat would read "5th".
                for (var i = 0; i < personIndices.Count && i < castCount; i++)
                {
                    var ordinal = i switch
                    {
                        0 => "FIRST",
                        1 => "SECOND",
                        2 => "THIRD",
                        _ => $"{i + 1}th",
                    };
                    seats.Add($"@Image{personIndices[i]} = the {ordinal} person to appear");
                }
                body.Append($"· The reference shows {castCount} people. Replace them ONE FOR ONE, in order: ");
            }
            body.Append(string.Join(", ", seats));
            if (multipleNamedPeople)
            {
                body.Append(". These are DIFFERENT people, one picture each: each picture is the ONLY source for " +
                            "THAT person's face, her hair and every garment, shoe and accessory she wears, and " +
                            "pictures and people are matched in the order both are given");
            }
            // Every cast member is replaced only when there are at least as many person photos as
            // people.
            if (personIndices.Count >= castCount)
            {
                body.Append(".\n");
            }
            else
            {
                body.Append(". We do NOT have a picture for everyone: the people left over stay exactly as the " +
                            "reference shows them, and are NOT replaced.\n");
            }
            // The count comes from the intent and overrides any wording elsewhere that treats the
            // reference as one person.
            body.Append($"· The number of people above is authoritative: there are exactly {castCount} " +
                        (personIndices.Count >= castCount
                            ? "people on screen and all of them are replaced. "
                            : "people on screen, and only those listed above are replaced. ") +
                        "If any other part of this prompt " +
                        "describes the action as if only ONE person were there - for example calling " +
                        "someone \"a central figure\", or writing \"the person\" as though that one person " +
                        "did everything on their own - that part is WRONG about how many people are there; " +
                        "keep all of them, each doing what that beat describes.\n");
        }

        body.Append("· The person in the result is the one in the picture(s) above, in every frame: the same " +
                    "face, the same hair and the same clothes, straight from those pictures. The performer in " +
                    "@Video1 is replaced within everything the pictures above DO cover; the result keeps her " +
                    "exactly nowhere else. There are exactly TWO exceptions, both listed below: a part of the " +
                    "body the pictures do not show, and the state of dress before the demonstrated item is put " +
                    "on. Where any part of this prompt describes the appearance of the performer in @Video1, it is " +
                    "describing the person being replaced - the person who appears is the one from the picture(s) " +
                    "above.\n");

        // With a face photo, the outfit photos' own faces and hair are excluded explicitly.
        if (outfitRef != null && faceIndex > 0)
        {
            body.Append("· The person in the outfit photograph(s) is NOT the person to insert: ignore her face and " +
                        "her hair completely. The face and the hair of the result come from " +
                        $"@Image{faceIndex} ONLY - keep that picture's hair LENGTH, texture and parting exactly; " +
                        "never carry the outfit photograph's shorter hair, its bob, its fringe, its face shape or its " +
                        "make-up into the result. The outfit photograph(s) supply the clothing and nothing else.\n");
        }

        if (outfitPhotosHeadless && outfitRef != null)
        {
            // The head source is the face photo when present, otherwise the outfit reference.
            body.Append("· The outfit photograph(s) have been left WITHOUT a head on purpose: they are cropped " +
                        "below the chin, and that is a property of the reference picture only - it is NOT an " +
                        "instruction about the result and NOT a style. Never leave anybody headless in the " +
                        "result, and never fill that gap from an outfit photograph: the head, the face, the hair " +
                        $"and the fringe of every frame come from {(faceIndex > 0 ? $"@Image{faceIndex}" : outfitRef)}.\n");
        }

        // Written unless the analysis indicates the outfit photo shows the lower body.
        if (outfitRef != null && !outfitCoversLowerBody)
        {
            body.Append("· The ONE exception is the part of the body the picture does NOT show: a photograph " +
                        "cropped at the waist shows neither the trousers nor the footwear. There - and only " +
                        "there - keep exactly what the performer in @Video1 wears, because the picture gives no " +
                        "instruction for it. Do NOT invent anything there, and do NOT extend the picture's " +
                        "fabric, colour or pattern on to it. Never add a garment that appears in no picture.\n");
        }

        body.Append("· GENDER - the description above may address this person as \"she\" by default; that is a " +
                    "template default and NOT a fact. Decide the sex ONCE, from the source picture, before ");
        // facesDiffer selects which photo settles the person's sex.
        if (facesDiffer)
        {
            body.Append($"· {identityRef} is the authority on this person's sex: read that photograph and settle " +
                        $"it. The model wearing the clothes in {outfitRef} is a product sample - that " +
                        "photograph supplies clothing only, and the sex of whoever wears it there has no bearing " +
                        "on the result.\n");
        }
        else
        {
            body.Append($"· {outfitRef} is the authority on this person's sex: read that photograph and settle " +
                        "it. Nothing else in this prompt overrides it.\n");
        }
        body.Append("· Every \"she\", \"her\" and \"woman\" in this prompt then reads exactly as that person's " +
                    "own words - with \"he\", \"him\" and \"man\" when the authority photograph shows a man - and " +
                    "the person who appears in the result is that person, in every frame.\n\n");

        // The selling section appears when the intent names an item kind or product photos exist.
        var kind = ItemKinds.Normalize(intent?.DemonstratedKind);
        if (kind != null || productIndices.Count > 0)
        {
            bool hasNamedKind = !ItemKinds.IsUnknown(kind);
            var matched = new List<int>();
            if (hasNamedKind)
            {
                // Only products whose kind equals the demonstrated kind exactly, after
                // normalization, count as matches.
                for (var i = 0; i < productKinds.Count; i++)
                    if (!ItemKinds.IsUnknown(productKinds[i]) && string.Equals(productKinds[i], kind, StringComparison.Ordinal))
                        matched.Add(productIndices[i]);
            }
            var matchedProducts = matched.Select(i => $"@Image{i}").ToList();
            bool hasMatchingProducts = matched.Count > 0;
            // Branch order: products present but none matching gives the generic product wording;
            // matches give the kind-specific wording; a named kind with no products says the
            // outfit supplies it; otherwise the generic no-item wording.
            bool hasAnyProducts = !hasMatchingProducts && productIndices.Count > 0;

            body.Append("WHAT THE VIDEO IS SELLING\n");
            body.Append(hasNamedKind
                ? $"· The reference video DEMONSTRATES a {kind} - that item is what the video "
                : "· The reference video DEMONSTRATES the item it is selling - that item is what the video ");
            body.Append("exists to sell, and it is shown close up, held up to the camera, put on or handed over. " +
                        "This section is about THAT ITEM alone: what the person wears stays exactly as the " +
                        "pictures above give it.\n");

            if (hasAnyProducts)
            {
                var first = productIndices.Count == 1
                    ? $"shown in @Image{productIndices[0]}"
                    : "shown in " + string.Join(" and ", productIndices.Select(i => $"@Image{i}"));
                body.Append($"· We supply that item: it is the product {first}. So it " +
                            "is replaced too - everywhere the reference shows that item, it becomes the product " +
                            $"{first}, with that picture's own colour, " +
                            "fabric, print, hardware and proportions.\n");
                var distinctKnownKinds = productKinds
                    .Where(k => !ItemKinds.IsUnknown(k))
                    .Select(k => k!)
                    .Distinct(StringComparer.Ordinal)
                    .Count();
                // Several product photos with at most one known kind among them are merged as one
                // item.
                if (productIndices.Count > 1 && distinctKnownKinds <= 1)
                {
                    body.Append($"· Those {productIndices.Count} pictures are the SAME single item " +
                                "photographed from different angles - NOT several different items, and not a " +
                                "person wearing one while holding another. Merge every visible detail from all of " +
                                "them into ONE description.\n");
                }
            }
            else if (hasMatchingProducts)
            {
                var reference = matched.Count == 1
                    ? $"in @Image{matched[0]}"
                    : "shown in " + string.Join(" and ", matchedProducts);
                body.Append($"· We supply that item: it is the {kind} {reference}. So it " +
                            $"is replaced too - everywhere the reference shows that {kind}, it becomes the " +
                            $"{kind} {reference}, with that picture's own colour, " +
                            "fabric, print, hardware and proportions.\n");
                if (matched.Count > 1)
                {
                    body.Append($"· Those {matched.Count} pictures are the SAME single {kind} " +
                                "photographed from different angles - NOT several different items, and not a " +
                                "person wearing one while holding another. Merge every visible detail from all of " +
                                "them into ONE description.\n");
                }
            }
            else if (hasNamedKind)
            {
                body.Append($"· We supply no {kind} at all: no picture of a {kind} is attached. The " +
                            "person's whole outfit still comes from the picture(s) above, including her " +
                            $"{kind}: that is the one and only source, so every {kind} in the clip is " +
                            "the one those pictures show.\n");
            }
            else
            {
                body.Append("· We supply no such item at all: no picture of the item the reference demonstrates " +
                            "is attached. The person's whole outfit still comes from the picture(s) above - that is " +
                            "the one and only source, so the item in the clip is the one those pictures show.\n");
            }

            // The one-item rule is stated only when we supply that item.
            if (matched.Count > 0 || hasAnyProducts)
            {
                body.Append("· There is ONE such item in the whole clip: the one held up to the camera and the " +
                            "one that ends up on the body are the SAME single item, so the person carries and " +
                            "wears that one item throughout.\n");
            }

            var putOnMoment = intent?.PutOnMoment;
            // The put-on moment is written into the text verbatim; the timeline below parses it
            // separately.
            if (!string.IsNullOrWhiteSpace(putOnMoment))
            {
                body.Append($"· The reference PUTS THAT ITEM ON at {putOnMoment}. The result opens before that " +
                            "moment: the item is still in the person's hands, being shown or held up, and it goes " +
                            $"on the body at {putOnMoment} exactly as in the reference. The opening frame of the " +
                            "result shows that pre-wear state.\n");
                body.Append("· Before that moment the person in the result is STILL the person from the pictures above " +
                            "- same face, same hair - only not yet wearing the item. What they have on instead is a " +
                            "plain stand-in of the same kind of garment the reference shows there (shorts where the " +
                            "reference shows shorts, and so on); it is a transition state, so keep it plain and " +
                            "unremarkable. This is the second exception to the scope of \"the performer's clothes\", " +
                            "and it ends the moment the item is on.\n");
            }
        }

        body.Append("FOLLOW THE REFERENCE VIDEO'S OWN CHANGES\n");
        body.Append("· @Video1 is not one still picture - it is a sequence of moments that keep changing: a cut, " +
                    "a change of location, the person entering or leaving the frame, a change of dress, an item " +
                    "being picked up, held up, put on or put down. Each of those happens at a particular second.\n");
        body.Append("· The result makes the SAME changes at the SAME moments as @Video1: read the reference at that second and copy its state, so each state stays inside the moment it belongs to.\n");
        body.Append("· The rules below are the cases of this that have already gone wrong - they are examples, not the whole rule.\n\n");

        var shotStructure = intent?.ShotStructure;
        if (shotStructure is { Count: > 0 })
        {
            // The splitter may break one long shot into timed anchors; Subdivided reports that it
            // did.
            var expanded = SingleShotBeatSplitter.Expand(shotStructure);

            // intent is non-null here, since shotStructure came from it.
            string? itemName = ItemKinds.Normalize(intent!.DemonstratedKind);
            bool hasItemName = itemName != null && !ItemKinds.IsUnknown(itemName);
            var matchedReferences = new List<int>();
            if (hasItemName)
            {
                for (var i = 0; i < productKinds.Count; i++)
                    if (!ItemKinds.IsUnknown(productKinds[i])
                        && string.Equals(productKinds[i], itemName, StringComparison.Ordinal))
                        matchedReferences.Add(productIndices[i]);
            }

            var itemLabel = hasItemName ? "the " + itemName : "that item";
            // Priority: one matched product gives "kind (@ImageN)", several give the same-item
            // wording, otherwise any products are named, otherwise just the kind; with none of
            // these, beats get no item mapping and no state tags.
            string? itemReference = null;
            if (hasItemName && matchedReferences.Count == 1)
                itemReference = $"{itemName} (@Image{matchedReferences[0]})";
            else if (hasItemName && matchedReferences.Count > 1)
                itemReference = itemName + " (the same single item, shown in " +
                    string.Join(" and ", matchedReferences.Select(i => $"@Image{i}")) + ")";
            else if (productIndices.Count > 0)
                itemReference = productIndices.Count == 1
                    ? $"product shown in @Image{productIndices[0]}"
                    : "product shown in " + string.Join(" and ", productIndices.Select(i => $"@Image{i}"));
            else if (hasItemName)
                itemReference = itemName;

            double putOnStart = 0, putOnEnd = 0;
            bool hasPutOnTime = false;
            if (!string.IsNullOrWhiteSpace(intent.PutOnMoment))
            {
                // Examples: "12.5-14s" gives 12.5 and 14; "13s" gives 13 for both ends; "around 13
                // seconds" matches neither pattern and leaves the beats untagged. Invariant
                // culture keeps '.' as the decimal mark.
                var range = Regex.Match(intent.PutOnMoment, @"(\d+(?:\.\d+)?)\s*-\s*(\d+(?:\.\d+)?)");
                var single = Regex.Match(intent.PutOnMoment, @"^(\d+(?:\.\d+)?)s$");
                if (range.Success
                    && double.TryParse(range.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out putOnStart)
                    && double.TryParse(range.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out putOnEnd))
                {
                    hasPutOnTime = true;
                }
                else if (single.Success
                    && double.TryParse(single.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out putOnStart))
                {
                    putOnEnd = putOnStart;
                    hasPutOnTime = true;
                }
            }

            body.Append("TIMELINE OF @Video1 - follow it beat by beat\n");
            body.Append("· The beats below are @Video1's own shots, in order, with the moment each one starts and ");
            body.Append("ends. In every line \"the person\" and \"the presenter\" mean the person from the ");
            if (itemReference != null)
            {
                body.Append("pictures above, and every mention of ")
                    .Append(itemLabel)
                    .Append(" means the ")
                    .Append(itemReference)
                    .Append(".\n");
            }
            else
            {
                body.Append("pictures above.\n");
            }

            // The tagging sentence appears only when beats will actually carry tags.
            if (hasPutOnTime && itemReference != null)
            {
                body.Append($"· Each beat is tagged with the state of {itemLabel}, and the state must ");
                body.Append("match: while a beat says it is not on the body yet, it is NOT on the body - it is in the ");
                body.Append("hands, draped or being shown, exactly as that beat describes.\n");
            }

            if (expanded.Subdivided)
            {
                body.Append("· This clip is ONE continuous take: the time ranges below are anchors inside ");
                body.Append("the same shot, not separate shots. Do not introduce any cut, transition or ");
                body.Append("change of camera between them, and do not restart the action at the start of a ");
                body.Append("later range - it carries straight on from the moment before it.\n");
            }

            // Beats that do not start with a time range are written without a tag.
            foreach (var box in expanded.Beats)
            {
                // A beat's range may use -, –, — or "to", with optional decimals.
                var cue = Regex.Match(box, @"^\s*(\d+(?:\.\d+)?)\s*(?:-|–|—|to)\s*(\d+(?:\.\d+)?)");
                var dir = string.Empty;
                if (hasPutOnTime && itemReference != null &&
                    cue.Success &&
                    double.TryParse(cue.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var beatStart) &&
                    double.TryParse(cue.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var beatEnd))
                {
                    // With put-on 13s: beat 10-13 ends at or before 13 and is tagged NOT on; beat
                    // 12-14 starts before 13 and goes on; beat 13-15 starts at 13 and is worn.
                    dir = beatEnd <= putOnStart
                        ? "   [item state: NOT on the body yet]"
                        : beatStart < putOnEnd
                            ? "   [item state: goes on during this beat]"
                            : "   [item state: worn]";
                }
                body.Append("· ").Append(box).Append(dir).Append('\n');
            }
            body.Append('\n');
        }

        // Written whenever the edit binding runs, after any timeline.
        body.Append("SCENE AND CUTS - the background belongs to the reference video\n");
        body.Append("· Any sentence above that describes the place, its materials, its layout or its light is a readable " +
                    "reading of the attached photographs. The place in every frame is exactly what @Video1 shows, and " +
                    "the result's FIRST FRAME is @Video1's own first frame: same place, same composition, same " +
                    "light.\n");
        body.Append("· The scene, the ground, the walls, the furniture, the props, the light and the camera work all " +
                    "come from @Video1, exactly as it shows them - and only from there.\n");
        body.Append("· Every shot of the result is a shot of @Video1: you re-use its shots, and you build no shot " +
                    "of your own. In particular the attached photograph supplies a person, never a shot.\n");
        body.Append("· The result relocates at the same moments the video does, and each place keeps its own shot: " +
                    "one place at a time, described separately.\n");
        body.Append("· Some shots of the reference contain NOBODY - a cutaway to the product, a detail of the " +
                    "machine, a tight close-up of what is being made, or an empty room. In those shots there is " +
                    "no performer to replace, so the result has nobody in them either: do NOT add the person to " +
                    "such a shot, do NOT leave a person standing at its edge, and do NOT widen or pull back the " +
                    "shot to make room for one.\n");
        body.Append("· Never blend two moments into one picture: no dissolve, no cross-fade, no double exposure " +
                    "and no ghost of a previous or a following frame. Each shot of the reference becomes " +
                    "exactly one shot, and where the reference cuts, the result cuts.\n");
        body.Append("· Where the reference moves to a different framing or a different location, the result " +
                    "follows it and names the new place at that moment.\n");
        body.Append("· Whatever surrounds the person in the attached photograph stays in that photograph: its place, " +
                    "its furniture and props, its backdrop and its lighting belong to the picture, while the frame's " +
                    "scene and light are @Video1's.\n\n");

        // The closing paragraph fixes @Video1 as the video being edited, with only the performer
        // changed.
        body.Append("REFERENCE VIDEO (@Video1) - this IS the video being edited. Everything in it stays as it " +
                    "is: the performance, the shot order, the camera, the framing, the lighting and the scene. " +
                    "Exactly one thing changes - the performer is replaced by the person from the picture(s) " +
                    "above, and only in the shots where the reference actually shows a performer.\n\n");
    }

    /// <summary>
    /// 把已有的顺序说明剥掉：上一轮注入的块（从 <see cref="Heading"/> 起全部去掉）、「Our Pictures:」小节、
    /// 形如「IMAGE 1 = …」的旧顺序行，以及说某样素材「not an input」的行。不剥就会叠出两份互相矛盾的顺序。
    /// 返回剥完后余下的正文，与 Compose 内部使用的是同一份剥离结果。
    /// </summary>
    public static string Strip(string? prompt)
    {
        // Null, empty or whitespace-only input returns an empty string, which Compose treats as no
        // body.
        if (string.IsNullOrWhiteSpace(prompt)) return string.Empty;

        // A lone \r becomes \n as well, so everything below sees only \n endings.
        var normalized = prompt.Replace("\r\n", "\n").Replace('\r', '\n');

        // Everything from an earlier injected heading onward goes, including any text after that
        // old block, so a composed prompt loses its old block and only its body is composed again.
        int injectionAt = normalized.IndexOf(Heading, StringComparison.Ordinal);
        if (injectionAt >= 0)
            normalized = normalized[..injectionAt];

        // Removes an "Our Pictures:" heading line, optionally indented, and each following line up
        // to the first blank line.
        normalized = OurPicturesSection.Replace(normalized, string.Empty);

        var keptLines = new List<string>();
        foreach (var line in normalized.Split('\n'))
        {
            // Drops old order lines such as "IMAGE 1 = ...", "Image #2:" or "image3 —".
            if (ExistingOrderLine.IsMatch(line)) continue;
            // Drops any line containing "not an input" or "not a input" anywhere,
            // case-insensitively.
            if (ContradictsReferenceVideo.IsMatch(line)) continue;
            keptLines.Add(line);
        }

        // Rebuilds the text: trailing spaces are cut from each line, leading blank lines vanish,
        // and any run of blank lines becomes one. Example: "A\n\n\n\nB  " gives "A\n\nB".
        var sb = new StringBuilder();
        var pendingBlanks = 0;
        foreach (var line in keptLines)
        {
            if (line.Trim().Length == 0)
            {
                pendingBlanks++;
                continue;
            }

            if (sb.Length > 0)
            {
                sb.Append('\n');
                if (pendingBlanks > 0) sb.Append('\n');
            }
            pendingBlanks = 0;
            sb.Append(line.TrimEnd());
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Anchored at line start after optional whitespace: IMAGE, an optional #, a number, then one
    /// of = : ： - – —.
    /// </summary>
    private static readonly Regex ExistingOrderLine = new(
        @"^\s*IMAGE\s*#?\d+\s*[=:：\-–—]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Unanchored, so the phrase counts anywhere in a line.
    /// </summary>
    private static readonly Regex ContradictsReferenceVideo = new(
        @"not\s+an?\s+input",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Multiline lets ^ match each line start. The body repeats over lines that are not blank, and
    /// the final newline is consumed so no gap is left.
    /// </summary>
    private static readonly Regex OurPicturesSection = new(
        @"^[ \t]*Our\s+Pictures\s*:.*(?:\r?\n(?!\s*\r?\n).*)*\r?\n?",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// The order is the drop order for ordinary prompts. An entry matches any title that contains
    /// it, case-insensitively, so one entry can remove several sections.
    /// </summary>
    private static readonly string[] DroppableSections =
    {
        "Reference Material Notes", "Objective", "Accessories and Items", "Duration and Audio", "Final Result",
        "Our Pictures", "FIRST FRAME PROMPT", "Clothing Details", "Movement and Timing", "Character Appearance",
    };

    /// <summary>
    /// Titles containing any of these survive the last-resort pass; scene titles can still go in
    /// the scene-first pass.
    /// </summary>
    private static readonly string[] ProtectedSections =
    {
        "KEYFRAME", "NEW SCENE AND LIGHTING", "Scene and Lighting",
    };

    /// <summary>
    /// Lacks Clothing Details, which IsProtected shields in compilations without a look plan.
    /// </summary>
    private static readonly string[] CompilationDroppableSections =
    {
        "Reference Material Notes", "Objective", "Accessories and Items", "Duration and Audio", "Final Result",
        "Our Pictures", "FIRST FRAME PROMPT", "Character Appearance", "Movement and Timing",
    };

    /// <summary>
    /// Used when a look plan already carries each segment's clothing, so Clothing Details goes
    /// after Character Appearance.
    /// </summary>
    private static readonly string[] CompilationWithPlanDroppableSections =
    {
        "Reference Material Notes", "Objective", "Accessories and Items", "Duration and Audio", "Final Result",
        "Our Pictures", "FIRST FRAME PROMPT", "Character Appearance", "Clothing Details", "Movement and Timing",
    };

    /// <summary>
    /// Matches a whole line: an uppercase letter, 3 to 40 more letters or spaces, then a final
    /// colon, with no digits or punctuation. CondenseSceneSection uses it to find where the scene
    /// section ends.
    /// </summary>
    private static readonly Regex PromptSectionHeading = new(
        @"^[A-Z][A-Za-z ]{3,40}:$",
        RegexOptions.Compiled);

    /// <summary>
    /// Checked before LowerBodyWords; any one of them means the photo is judged not to cover the
    /// lower body.
    /// </summary>
    private static readonly string[] NegativeCoveragePhrases =
    {
        "not visible", "no shoes", "no footwear", "no trousers", "no pants", "no skirt", "cropped at", "cut off",
        "out of frame", "not shown", "does not show", "do not show",
    };

    /// <summary>
    /// Any of these in the checked passage marks the lower body as covered.
    /// </summary>
    private static readonly string[] LowerBodyWords =
    {
        "shoe", "shoes", "footwear", "boot", "boots", "heel", "heels", "pump", "pumps", "sneaker", "sneakers",
        "trainer", "trainers", "sandal", "sandals", "loafer", "loafers", "flats", "trouser", "trousers", "pants",
        "jeans", "legging", "leggings", "skirt", "skirts", "dress", "shorts", "denim", "waistband", "ankle",
        "ankles", "calf", "thigh",
    };

    /// <summary>
    /// Title is null for the untitled opening. Text holds the section's lines, title line included,
    /// each ending in a newline.
    /// </summary>
    private readonly record struct PromptSection(string? Title, string Text);
}
