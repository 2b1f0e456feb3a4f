/*
 * Builds the text prompt sent to a video model from an analysis text and a list of image
 * references, keeping it within a character budget. Compose first writes one role line per image
 * in upload order, collecting 1-based image numbers into role lists. It then appends instruction
 * blocks chosen by mode, intent and presentation, and finally appends the analysis in a
 * mode-specific way. Original mode filters analysis sections and then shortens text in steps
 * through the private helpers. Edit with a video keeps only the movement section plus per-shot
 * outfit bindings, and other cases add deduplicated sentences. Budget overruns throw
 * VideoStudioException with code "PromptTooLong" instead of truncating.
 */
using AIVideoStudio.Core.Models;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Builds a Wan3-only video prompt within its 5,000-character budget.
/// </summary>
public static class WanVideoPrompt
{
    /// <summary>
    /// Hard cap checked on the finished prompt in the Original path and in the Edit-with-video
    /// path.
    /// </summary>
    public const int MaxCharacters = 5000;
    /// <summary>
    /// Softer limit used in non-Original modes: the bindings alone must fit it, and the
    /// sentence-by-sentence path stops adding text at it.
    /// </summary>
    public const int TargetCharacters = 4500;

    /// <summary>
    /// True only when the provider equals the fixed string ignoring case and the model is one of
    /// the ids below; provider must be non-null because Equals is called on it.
    /// </summary>
    public static bool Applies(string provider, string model) =>
        provider.Equals("808relay", StringComparison.OrdinalIgnoreCase) && IsWan3Model(model);

    /// <summary>
    /// Exact, case-sensitive match against seven fixed model ids; a null model simply fails every
    /// pattern and yields false.
    /// </summary>
    public static bool IsWan3Model(string model) =>
        model is "wan-3.0" or "wan-3.0-1080p" or "wan-3.0-fast" or "wan-3.0-fast-1080p"
            or "kivo-wan-3.0" or "kivo-wan-3.0-30s" or "kivo-wan-3.0-prime";

    /// <summary>
    /// Returns the trimmed prompt; analysis is the raw analysis text, images are in upload order,
    /// and personCount 0 means unknown, which still allows group casting below.
    /// </summary>
    public static string Compose(
        string analysis,
        IReadOnlyList<ImageReference> images,
        ReferenceIntent? intent,
        GenerationMode mode,
        bool sendVideo,
        int personCount = 0,
        VideoPresentationMode? presentation = null,
        bool compilation = false,
        bool preserveFullText = false)
    {
        // Turns 1-based numbers into references, e.g. [1, 3] becomes "@Image1, @Image3".
        string Names(IEnumerable<int> id) => string.Join(", ", id.Select(n => $"@Image{n}"));
        // Only Edit with a video gets the "Edit @Video1" opening; every other combination,
        // including Edit without a video, starts as a fresh creation.
        var b = new System.Text.StringBuilder(
            mode == GenerationMode.Edit && sendVideo
            ? "Edit @Video1. Change only the people/products assigned below. Preserve its actions, timing, shot order, cuts, camera, scene, framing and lighting.\n"
            : "Create a video following these image roles and shooting directions.\n");
        b.Append("IMAGE ROLES (actual upload order; authoritative):\n");
        // Each list holds 1-based image numbers so later blocks can name images by role; clothes
        // is the catch-all for images that match no kind below and did not come from a product
        // slot.
        var clothes = new List<int>(); var products = new List<int>();
        var faces = new List<int>();
        var subjects = new List<int>();
        var backgrounds = new List<int>();
        // The outfit line's wording depends on faces seen so far, so an outfit image uploaded
        // before a face photo still reads as a full person even though the IDENTITY block later
        // assigns identity to the face.
        for (var i = 0; i < images.Count; i++)
        {
            // The number is position plus one, so @ImageN always means the Nth uploaded image.
            var role = images[i]; var n = i + 1; b.Append($"@Image{n} = ");
            // Kind is tested before FromProductSlot, so an image with a specific kind never counts
            // as a product even when it came from a product slot.
            if (role.Kind == ImageRoleKind.FirstFrame)
                b.Append("first-frame visual anchor; preserve its scene, composition and visible wardrobe.\n");
            else if (role.Kind == ImageRoleKind.TimelineStill)
                b.Append(role.Note).Append('\n');
            else if (role.Kind == ImageRoleKind.Background)
            {
                backgrounds.Add(n);
                b.Append("user-provided background plate: the ONLY environment for the whole video; ignore any person, product, text or logo in it; never a first frame or identity source.\n");
            }
            else if (role.Kind == ImageRoleKind.FacePhoto)
            { faces.Add(n); b.Append("identity only: face, hair and sex; not clothing or scene.\n"); }
            else if (role.Kind == ImageRoleKind.SubjectPhoto)
            {
                subjects.Add(n);
                // Only "person" and "object" get their own wording; any other normalized value is
                // described as a pet.
                var kind = JobSubjectKinds.Normalize(role.SubjectKind);
                b.Append(kind switch
                {
                    "person" => "additional supplied person; supplies face, hair and body identity only; not the primary person, clothing, product or scene source.\n",
                    "object" => "supplied object/product; supplies shape, colour, material and markings only; not a person, clothing, identity or scene source.\n",
                    _ => "supplied pet, a separate non-human second subject; supplies species, breed, size, coat colour/pattern, face and body only; not a human, garment, product or scene source.\n"
                });
            }
            else if (role.FromProductSlot)
            {
                products.Add(n); b.Append("replacement product");
                // The item kind is shown in parentheses only when ItemKinds does not class it as
                // unknown, e.g. "replacement product (bag)".
                if (!ItemKinds.IsUnknown(role.ItemKind)) b.Append(" (").Append(role.ItemKind).Append(')');
                b.Append("; not a person. Preserve its design and details.\n");
            }
            else { clothes.Add(n); b.Append(faces.Count > 0 ? "outfit only; identity comes from the identity image.\n" : "person and their visible outfit, shoes and accessories; identity stays consistent.\n"); }
        }
        // Either the explicit flag or the presentation mode turns on per-outfit sequencing; both
        // are folded into one value reused for shot bindings and the short bindings rebuild.
        var explicitOutfitCompilation = compilation || presentation == VideoPresentationMode.OutfitCompilation;
        if (clothes.Count > 0)
        {
            // Non-Original modes get the long replacement wording, while Original gets a short
            // line that says "Keep looks separate" in compilation and "Merge views" otherwise.
            b.Append(mode != GenerationMode.Original
                ? "FULL VISIBLE WARDROBE: " + Names(clothes) + " supply all visible garments (tops, bottoms, dresses and layers), shoes, bags, jewelry and other worn accessories. Replace every corresponding reference wardrobe item, not limited to the demonstrated product or a classifier label. Merge details across views; do not invent items absent from the photos. If a photo shows only products and no person, use those visible products and keep the reference identity unless an identity image is supplied.\n"
                : $"FULL VISIBLE WARDROBE: {Names(clothes)}: all clothes/shoes/bags/accessories, not just labels. {(explicitOutfitCompilation ? "Keep looks separate" : "Merge views")}; invent none. Product-only photos give no identity.\n");
            // Casting is chosen in order: compilation sequence first, then group casting. Group
            // applies when presentation is Group, or when presentation is unset, intent reports at
            // least two cast members, there is more than one outfit image and personCount is not
            // 1. Example: null presentation, CastCount 2, two outfit images and personCount 0
            // produce the "different people" line.
            if (explicitOutfitCompilation)
            {
                b.Append($"OUTFIT SEQUENCE: {Names(clothes)} are separate outfits in that order, one per consecutive section. Show every outfit; never merge them or freeze the first. Keep each image's own person; no custom identity.\n");
                b.Append("Bind outfits to consecutive existing HARD CUT shots, not equal-duration intervals. If there are extra shots, continue the last supplied outfit through them. If there are fewer shots, do not invent cuts to fit unused outfits. Never transition outfits inside a continuous shot.\n");
            }
            else if (presentation == VideoPresentationMode.Group || (!presentation.HasValue && intent?.CastCount >= 2 && clothes.Count > 1 && personCount != 1))
                b.Append($"CAST: {Names(clothes)} are different people, assigned to performers in reference order. Keep identities/outfits distinct; group mode shows them together without merging people. Preserve other reference performers.\n");
            else b.Append(mode == GenerationMode.Original
                ? "CAST: " + Names(clothes) + ": one person/outfit, consistent in every shot.\n"
                : "CAST: " + Names(clothes) + " show the same person/outfit from different angles. Replace the first reference performer only; preserve any others. Merge visible details, not people.\n");
        }
        else if (faces.Count == 0)
            b.Append(mode == GenerationMode.Original && images.Any(i => i.Kind == ImageRoleKind.FirstFrame)
                ? "Use the first-frame anchor's person and complete visible wardrobe consistently throughout the video.\n"
                : "No replacement person is supplied. Keep the reference video's people and change only the supplied products.\n");
        // Added for any face photo, independent of the wardrobe branch above, so faces plus
        // outfits yields both blocks.
        if (faces.Count > 0)
            b.Append(mode == GenerationMode.Original
                ? "IDENTITY: " + Names(faces) + " defines face, hair and sex; outfit images supply clothing only.\n"
                : "IDENTITY: " + Names(faces) + " defines the replacement face, hair and sex; outfit images define clothing only. Do not copy a photo's pose or scene.\n");
        if (products.Count > 0)
            b.Append(mode == GenerationMode.Original
                ? "PRODUCTS: " + Names(products) + " define the matching products, including close-ups. Preserve their exact design and details; unknown types are still supplied products.\n"
                : "PRODUCTS: " + Names(products) + " replace matching worn/handled/demonstrated products in the reference, including close-ups. Replace only those products; preserve unrelated clothing. Unknown product types are still supplied replacements, not missing products.\n");
        if (subjects.Count > 0)
            b.Append($"SUBJECTS: {Names(subjects)} are additional supplied subjects. Replace the matching reference subject/object with each supplied subject; preserve that reference entity's action, position, contacts, occlusion and timing. Lock the identity dimensions declared by the subject clause for every frame, angle and occlusion. Never merge one subject with another, turn a subject into clothing/product, or take identity from a different subject's image.\n");
        if (backgrounds.Count > 0)
            b.Append($"BACKGROUND PLATE: {Names(backgrounds)} is the user-provided environment and the ONLY background for the whole video; override any instruction to preserve the reference background. Replace the reference background with its actual space, walls, floor, furniture, materials, colors and light direction; do not repaint, recolor, simplify or add/remove major objects. The reference video supplies action, timing, camera, framing and contact only. Do not copy people, text, logos, products or unrelated props from the plate; never use it as a first frame or identity source.\n");
        // A null intent makes the whitespace test true, so inside the block intent is known to be
        // non-null.
        if (!string.IsNullOrWhiteSpace(intent?.DemonstratedKind))
            b.Append(mode == GenerationMode.Original
                ? $"Demonstrated {intent.DemonstratedKind}: use supplied outfit/products; keep the anchor's item if absent.\n"
                : $"The reference demonstrates {intent.DemonstratedKind}. If no matching replacement product is supplied or visible in the outfit images, keep that reference product.\n");
        if (!string.IsNullOrWhiteSpace(intent?.PutOnMoment))
            b.Append($"Put-on moment: {intent.PutOnMoment}. Preserve the pre-wear state until then; show the same handling and dressing transition at that moment.\n");
        // The Strip result is split into named sections, and only "Movement and Timing" is taken;
        // a missing section gives the dictionary default.
        var actionBody = SplitPromptAnalysis.ParseSections(ImageOrderPrompt.Strip(analysis))
            .GetValueOrDefault("Movement and Timing");
        // True only in Original mode when the movement section contains a time range such as
        // "0-3s" or "1.5s – 4s"; the analysis then carries its own timeline and the reference
        // beats are left out.
        var preserveEditTimeline = mode == GenerationMode.Original
            && !string.IsNullOrWhiteSpace(actionBody)
            && Regex.IsMatch(actionBody, @"\d+(?:\.\d+)?s?\s*[-–—]\s*\d+(?:\.\d+)?s?");
        // A null intent gives a null count, and the comparison with 0 is then false, so no beats
        // line is written.
        if (intent?.ShotStructure.Count > 0 && !preserveEditTimeline)
            b.Append("REFERENCE BEATS: ").Append(string.Join("; ", intent.ShotStructure)).Append('\n');
        if (sendVideo) b.Append(mode == GenerationMode.Edit
            ? "@Video1 is the footage being edited. Follow its state at each second; do not invent actions, shots or locations. In frame one preserve scene/framing but apply assigned replacements. Person-free close-ups remain person-free.\n"
            : "@Video1 supplies action, rhythm and camera motion; supplied timeline images and shooting directions define the new visuals.\n");
        else b.Append("No reference video: follow supplied anchors/directions, not @Video1.\n");
        b.Append(mode == GenerationMode.Original
            ? "Anchors/timeline set scene/camera/actions; photos set appearance only. Keep identity/wardrobe stable and motion natural. No ghosting/double exposure.\n"
            : "Use photos only for their assigned roles, not poses, photo backgrounds or lighting. Photo walls, storefronts, seats and floor surfaces must never enter the video. Preserve the reference video's shot-by-shot camera angle, subject scale and hand trajectories. Replace reference bags and other wearable/held fashion accessories when supplied by the assigned outfit or product photos, preserving their handling actions. Keep unrelated action props (such as phones) unless explicitly supplied as replacements. Never invent an unseen garment from a written description; preserve uncovered parts from the reference. Maintain natural hands, contact, motion and stable identities. No ghosting or double exposure.\n");
        // The frames rule is chosen from the analysis and sits between the bindings and the
        // analysis text.
        b.Append(ImageOrderPrompt.VideoFramesRuleFor(analysis));
        // Full-text mode appends the stripped analysis unchanged and returns before any budget
        // check or filtering.
        if (preserveFullText)
            return b.Append(ImageOrderPrompt.Strip(analysis)).ToString().TrimEnd();
        // In non-Original modes the bindings alone must fit TargetCharacters; the check runs
        // before any analysis is appended, so a long role list fails even with an empty analysis.
        if (mode != GenerationMode.Original && b.Length > TargetCharacters)
            throw new VideoStudioException("Wan3 的素材绑定或分镜信息超过提示词预算，请减少过长的分镜说明。尚未提交生成。", "PromptTooLong");

        var raw = ImageOrderPrompt.Strip(analysis);
        // Original mode removes analysis sections that the images already define, while
        // preserveExcludedConstraints keeps their rule-like sentences.
        if (mode == GenerationMode.Original)
        {
            var hasFirstFrame = images.Any(i => i.Kind == ImageRoleKind.FirstFrame);
            // Identity counts as supplied by a first frame, a face photo, or an outfit image whose
            // ItemKind is "person"; n - 1 maps the 1-based number back to the list index.
            var hasIdentity = hasFirstFrame || faces.Count > 0
                || clothes.Any(n => images[n - 1].ItemKind == "person");
            var hasWardrobe = hasFirstFrame || clothes.Count > 0;
            raw = FilterAnalysisSections(raw, heading =>
                (!hasIdentity || !heading.Equals("Character Appearance", StringComparison.OrdinalIgnoreCase))
                && (!hasWardrobe
                    || (!heading.Equals("Clothing Details", StringComparison.OrdinalIgnoreCase)
                        && !heading.Equals("Accessories and Items", StringComparison.OrdinalIgnoreCase))),
                preserveExcludedConstraints: true);
        }
        // Edit with a video keeps only the movement section, because the footage itself supplies
        // appearance, scene and lighting.
        if (mode == GenerationMode.Edit && sendVideo)
        {
            raw = EditMotionDirections(raw);
            if (explicitOutfitCompilation && clothes.Count > 0)
            {
                // Matches lines that start with an optional "SHOT n," prefix, then a time range
                // and a colon or pipe, e.g. "SHOT 2: 3-5s: …" captures "3-5s".
                var shots = Regex.Matches(raw,
                    @"(?m)^\s*(?:SHOT\s+\d+\s*[,.:：]\s*)?(?<range>\d+(?:\.\d+)?s?\s*[-–—]\s*\d+(?:\.\d+)?s?)\s*[:：｜|]",
                    RegexOptions.IgnoreCase);
                if (shots.Count > 0)
                {
                    b.AppendLine("SHOT OUTFIT BINDINGS (existing reference cuts):");
                    // Shots map to outfits in order, and extra shots reuse the last outfit.
                    // Example: clothes [2, 3] and three shots give "@Image2", "@Image3",
                    // "@Image3".
                    for (var s = 0; s < shots.Count; s++)
                        b.AppendLine(shots[s].Groups["range"].Value + " = @Image" +
                            clothes[Math.Min(s, clothes.Count - 1)]);
                }
            }
            // These bindings come after the TargetCharacters check, so only this MaxCharacters
            // test limits them together with the movement text; nothing is truncated here.
            if (b.Length + raw.Length + 1 > MaxCharacters)
                throw new VideoStudioException($"Wan3 动作时间轴超过提示词预算，请精简后重试；未提交生成。", "PromptTooLong");
            return b.Append(raw).ToString().TrimEnd();
        }
        // Original mode tightens in stages. First it compacts the analysis wording and swaps long
        // binding sentences for short ones. If that is still too long, it rebuilds the bindings in
        // their shortest form, and only the final result is tested for the throw.
        if (mode == GenerationMode.Original)
        {
            if (b.Length + raw.Length > MaxCharacters)
            {
                raw = CompactOriginalDirections(raw);
                // CompactOriginalBindings edits the text already built, so every block not covered
                // by its replacements stays at full length.
                b = new System.Text.StringBuilder(CompactOriginalBindings(b.ToString()));
                if (b.Length + raw.Length > MaxCharacters)
                    b = new System.Text.StringBuilder(OriginalRoleBindings(
                        images, intent, clothes, products, faces, sendVideo,
                        personCount, presentation, explicitOutfitCompilation, preserveEditTimeline));
            }
            var originalPrompt = b.Append(raw).ToString().TrimEnd();
            // Measured after TrimEnd, so trailing newlines do not count against the budget.
            if (originalPrompt.Length > MaxCharacters)
                throw new VideoStudioException($"素材绑定与精简后的拍摄说明共 {originalPrompt.Length} 字符，超过 {MaxCharacters} 字符预算，请精简动作或场景说明后重试。尚未提交生成。", "PromptTooLong");
            return originalPrompt;
        }
        // Reached by non-Original modes without the Edit-with-video return; paragraphs are split
        // on blank lines, trimmed, and empty ones dropped.
        var blocks = Regex.Split(raw, @"\r?\n\s*\r?\n").Select(p => p.Trim()).Where(p => p.Length > 0);
        // Exact ordinal sentence text is recorded, so a sentence repeated in another paragraph is
        // written only once.
        var added = new HashSet<string>(StringComparer.Ordinal);
        foreach (var block in blocks)
        {
            // In Edit mode, paragraphs opening with these headings are dropped whole, since the
            // role bindings already cover that content.
            if (mode == GenerationMode.Edit &&
                Regex.IsMatch(block, @"^(Objective|Character Appearance|Clothing Details|Accessories and Items|Original Scene and Lighting|Duration and Audio|Final Result)\s*:", RegexOptions.IgnoreCase))
                continue;
            // Splits after Western or full-width sentence punctuation followed by whitespace; each
            // sentence goes on its own line.
            foreach (var sentence in Regex.Split(block, @"(?<=[.!?。！？])\s+"))
            {
                if (!added.Add(sentence))
                    continue;
                var limit = TargetCharacters;
                // The +1 accounts for the newline appended after each sentence.
                if (b.Length + sentence.Length + 1 > limit)
                {
                    // Without a video an overflow throws. With a video the sentence is skipped,
                    // and later shorter sentences may still fit.
                    if (mode == GenerationMode.Original || !sendVideo)
                        throw new VideoStudioException($"素材绑定与精简后的拍摄说明仍超过 {limit} 字符预算，请精简动作或场景说明后重试。尚未提交生成。", "PromptTooLong");
                    continue;
                }
                b.Append(sentence).Append('\n');
            }
        }
        return b.ToString().TrimEnd();
    }

    /// <summary>Keeps only the Movement and Timing section of an analysis.</summary>
    private static string EditMotionDirections(string raw) => FilterAnalysisSections(
        raw, heading => heading.Equals("Movement and Timing", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Plain exact-text replacements of sentences written by Compose; if Compose's wording changes
    /// and no longer matches, that sentence simply stays long.
    /// </summary>
    private static string CompactOriginalBindings(string text) =>
        text.Replace("Create a video following these image roles and shooting directions.",
                "Create video with these image roles/directions.")
            .Replace("IMAGE ROLES (actual upload order; authoritative):", "IMAGE ROLES (upload order):")
            .Replace("first-frame visual anchor; preserve its scene, composition and visible wardrobe.",
                "first-frame: scene/composition/wardrobe anchor.")
            .Replace("person and their visible outfit, shoes and accessories; identity stays consistent.",
                "person/outfit/shoes/accessories; consistent identity.")
            .Replace("No reference video: follow supplied anchors/directions, not @Video1.",
                "No reference video; follow anchors/directions, not @Video1.")
            .Replace("Anchors/timeline set scene/camera/actions; photos set appearance only. Keep identity/wardrobe stable and motion natural.",
                "Timeline sets scene/camera/actions; photos set appearance. Stable identity/wardrobe, natural motion.");

    /// <summary>
    /// Shortest form of the Original bindings, rebuilt from the role lists rather than compacted
    /// text; hasTimeline carries preserveEditTimeline so beats are again omitted when the analysis
    /// has time ranges. Subject photos keep their own role line and subjects instruction.
    /// </summary>
    private static string OriginalRoleBindings(
        IReadOnlyList<ImageReference> images, ReferenceIntent? intent,
        IReadOnlyList<int> people, IReadOnlyList<int> products,
        IReadOnlyList<int> faces, bool sendVideo, int personCount,
        VideoPresentationMode? presentation, bool compilation, bool hasTimeline)
    {
        // Same 1-based naming as in Compose.
        string Names(IEnumerable<int> indexes) =>
            string.Join(", ", indexes.Select(n => $"@Image{n}"));
        var b = new System.Text.StringBuilder("Original. IMAGE ROLES (authoritative order):\n");
        for (var i = 0; i < images.Count; i++)
        {
            var role = images[i]; b.Append($"@Image{i + 1} = ");
            // Every role line here uses AppendLine, so each ends with the platform newline rather
            // than '\n'.
            if (role.Kind == ImageRoleKind.FirstFrame) b.AppendLine("first-frame: scene/framing/wardrobe.");
            else if (role.Kind == ImageRoleKind.TimelineStill)
                b.AppendLine(Regex.Replace(role.Note,
                    @"(?i)^the storyboard still for (?:the )?beat that starts at (.+)\.$",
                    "storyboard at $1."));
            else if (role.Kind == ImageRoleKind.Background)
                b.AppendLine("user-provided background plate: only environment; ignore people/products/text.");
            else if (role.Kind == ImageRoleKind.FacePhoto)
                b.AppendLine("identity only: face/hair/sex.");
            else if (role.Kind == ImageRoleKind.SubjectPhoto)
                b.AppendLine(JobSubjectKinds.Normalize(role.SubjectKind) switch
                {
                    "person" => "extra person: face/hair/body identity only; not primary person/clothing/product/scene.",
                    "object" => "supplied object/product: shape/colour/material/markings only; not person/clothing/identity/scene.",
                    _ => "supplied pet, separate non-human subject: species/breed/size/coat/face/body only; not human/garment/product/scene."
                });
            else if (role.FromProductSlot)
            {
                // The item kind is shown under the same unknown-kind test as in Compose.
                b.Append("replacement product");
                if (!ItemKinds.IsUnknown(role.ItemKind)) b.Append(" (").Append(role.ItemKind).Append(')');
                b.AppendLine("; exact matching design/details + close-ups; no identity.");
            }
            else b.AppendLine(faces.Count == 0 ? "person/look." : $"outfit only; identity {Names(faces)}.");
        }
        // Outfit role lines above test faces over the whole list, unlike Compose, which tests only
        // the faces seen before each image.
        if (people.Count > 0)
        {
            b.Append("Outfits: complete visible clothes/shoes/bags/accessories; invent none. ");
            // Holds the caller's combined compilation value, so compilation takes precedence over
            // group casting as it does in Compose.
            if (compilation)
                b.AppendLine("Ordered distinct looks/people; no merge/shared identity. 1 per existing HARD CUT; no timed splits/new cuts/within-shot changes; extra shots: last look.");
            else if (presentation == VideoPresentationMode.Group ||
                (!presentation.HasValue && intent?.CastCount >= 2 && people.Count > 1 && personCount != 1))
                b.AppendLine("Different people in reference performer order, distinct identities/outfits together; preserve others.");
            else b.AppendLine("Same person/outfit across views/shots.");
        }
        else if (faces.Count == 0)
            b.AppendLine(images.Any(i => i.Kind == ImageRoleKind.FirstFrame)
                ? "Keep first-frame person/complete wardrobe throughout."
                : "Keep reference people; change supplied products only.");
        if (!string.IsNullOrWhiteSpace(intent?.DemonstratedKind))
            b.AppendLine($"DEMONSTRATED {intent.DemonstratedKind}: supplied replacements; absent items stay from anchor.");
        // Subject photos are found again from the image kinds, since no subject list is passed in.
        var subjects = Enumerable.Range(1, images.Count)
            .Where(n => images[n - 1].Kind == ImageRoleKind.SubjectPhoto).ToList();
        if (subjects.Count > 0)
            b.AppendLine($"SUBJECTS: {Names(subjects)} replace matching reference subjects/objects; keep their action/position/contacts/occlusion/timing; lock declared identity every frame; never merge subjects or turn one into clothing/product.");
        if (!string.IsNullOrWhiteSpace(intent?.PutOnMoment))
            b.AppendLine($"Put-on moment: {intent.PutOnMoment}. Keep pre-wear state until then; preserve handling/dressing transition.");
        // hasTimeline drops the beats when the analysis carries time ranges, matching the check in
        // Compose.
        if (intent?.ShotStructure.Count > 0 && !hasTimeline)
            b.Append("REFERENCE BEATS: ").AppendLine(string.Join("; ", intent.ShotStructure));
        b.AppendLine(sendVideo
            ? "@Video1 supplies action/rhythm/camera; timeline/anchors/directions set new visuals."
            : "No @Video1; follow anchors/directions.");
        b.AppendLine("Timeline/anchors: scene/camera/actions; photos: appearance only. Stable identity/outfits; natural motion; no ghosting/double exposure.");
        // Uses the fixed output-frames rule rather than the analysis-dependent one Compose
        // appends.
        b.Append(ImageOrderPrompt.OutputVideoFramesRule);
        return b.ToString();
    }

    private static string CompactOriginalDirections(string raw)
    {
        // Escaped section headings joined into one regex alternation, used to find where the next
        // section starts.
        var ordered = string.Join("|", SplitPromptAnalysis.MergeOrder.Select(Regex.Escape));
        // Preserve the required transition grammar rather than truncating it.
        raw = Regex.Replace(raw,
            @"(?ims)^(?<heading>NEW SCENE AND LIGHTING:\s*)(?<body>.*?)(?=^\s*(?:" + ordered + @")\s*[:：]|\z)",
            (System.Text.RegularExpressions.Match match) => {
                // Keeps the STEP 2 text only when the body opens with a STEP 1 INFER marker and
                // also has a STEP 2 DESIGN marker. Example: "NEW SCENE AND LIGHTING: STEP 1 -
                // INFER: … STEP 2 - DESIGN: …" keeps the heading plus "STEP 2 - DESIGN: …".
                var body = match.Groups["body"].Value;
                var step1 = Regex.Match(body, @"^STEP\s*1\s*[-–—:]\s*INFER\s*:", RegexOptions.IgnoreCase);
                var step2 = Regex.Match(body, @"STEP\s*2\s*[-–—:]\s*DESIGN\s*:", RegexOptions.IgnoreCase);
                return step1.Success && step2.Success
                    ? match.Groups["heading"].Value + body[step2.Index..]
                    : match.Value;
            });
        // Because the pattern is a capture group, quoted spans land at odd indexes and stepping by
        // two edits only unquoted text. The guard on single quotes means apostrophes inside words
        // do not open a quote.
        var chunks = Regex.Split(raw,
            "(\"[^\"]*\"|“[^”]*”|(?<![\\p{L}\\p{N}])'[^'\\r\\n]*'|‘[^’]*’|`[^`]*`)");
        for (var i = 0; i < chunks.Length; i += 2)
        {
            // Removes one fixed sentence wherever it occurs, ignoring case.
            var value = Regex.Replace(chunks[i],
                @"(?i)\bNo watermarks, subtitles, text overlays, logos, or captions are permitted in any frame\.\s*", "");
            value = value.Replace("generated from the FIRST FRAME prompt", "using the first-frame anchor")
                .Replace("The result must strictly adhere to", "Follow")
                .Replace("The total duration is exactly", "Duration: exactly")
                .Replace("The motion must follow the timing contract outlined above", "Follow the above timing")
                .Replace("The audio track will be restored separately", "Audio restored separately")
                .Replace("If there is any residual silence after the final action settles, maintain the static pose until the clip ends.",
                "For residual silence after the final action, hold the pose through clip end.")
                .Replace("The camera angle, height, and subject size match", "Camera angle/height/subject size match");
            // Runs before the phrase table, so phrases are matched with articles already removed.
            // Example: "The person carefully steps forward with a bag" becomes "person carefully
            // steps forward with bag", then "person: careful forward step with bag".
            value = Regex.Replace(value, @"\b(?:the|The|THE|a|an)\s+", "");
            // Replacements are whole-word and ignore case, except "and", which is case-sensitive,
            // so "And" at a sentence start is kept.
            foreach (var (from, to) in new[]
            {
                ("person carefully steps forward with", "person: careful forward step with"),
                ("following natural walking rhythm", "natural walk rhythm"),
                ("keeping", "keep"), ("is in", "in"), ("is visible", "visible"),
                ("becomes visible", "appears"), ("looks to", "gaze to"),
                ("begins slow spin", "starts slow spin"), ("towards", "toward"),
                ("throughout entire", "throughout"), ("and", "&")
            })
                value = Regex.Replace(value, $@"\b{Regex.Escape(from)}\b", to,
                    from == "and" ? RegexOptions.None : RegexOptions.IgnoreCase);
            // Only spaces and tabs collapse, so line breaks that mark section headings survive.
            chunks[i] = Regex.Replace(value, @"[ \t]+", " ");
        }
        // Rejoining the chunks restores the quoted spans untouched between the edited text.
        return string.Concat(chunks).Trim();
    }

    /// <summary>
    /// Walks the analysis line by line, keeping or skipping each section by its heading. Text
    /// before the first heading is always kept, because skip starts false. With
    /// preserveExcludedConstraints, a skipped section's text is buffered and filtered when the next
    /// heading or the end is reached, and its kept sentences appear without a heading.
    /// </summary>
    private static string FilterAnalysisSections(
        string raw, Func<string, bool> keepHeading, bool preserveExcludedConstraints = false)
    {
        var output = new System.Text.StringBuilder();
        var skip = false;
        var skipped = new System.Text.StringBuilder();
        void FlushSkipped()
        {
            if (!preserveExcludedConstraints || skipped.Length == 0) { skipped.Clear(); return; }
            // Splits on sentence punctuation or line breaks, so each line of a skipped section is
            // tested separately.
            foreach (var sentence in Regex.Split(skipped.ToString().Trim(), @"(?<=[.!?])\s+|\r?\n"))
            {
                // Rule-like sentences are recognized by keywords, second counts such as "3s" or
                // "2.5 s", or quote marks.
                var isConstraint = Regex.IsMatch(sentence,
                    @"\b(must|never|do not|don't|ensure|keep|preserve|avoid|before|after|while|until|throughout|always|required|remain|no|not|every frame|all times)\b|\d+(?:\.\d+)?\s*s\b|[\""“‘`]|(?<!\w)'",
                    RegexOptions.IgnoreCase);
                var isSubjectAppearance = Regex.IsMatch(sentence,
                    @"^(?:(?:The )?target person has|Her hair is|Her facial features|She has|She wears|She carries|The complete outfit|Below (?:this|the)|On her feet|At her waist|Her body proportions|Tucked inside|There is a small)",
                    RegexOptions.IgnoreCase);
                // A sentence is dropped only when it is blank or reads as appearance description
                // without a rule. Example: "She wears a red coat. Keep it closed until 3s." drops
                // the first sentence and keeps the second.
                if (isConstraint || (!isSubjectAppearance && !string.IsNullOrWhiteSpace(sentence)))
                    output.AppendLine(sentence);
            }
            skipped.Clear();
        }
        var ordered = string.Join("|", SplitPromptAnalysis.MergeOrder.Select(Regex.Escape));
        // Normalizes CRLF first so the line split and the end-anchored heading pattern work the
        // same on either line ending.
        foreach (var line in raw.Replace("\r\n", "\n").Split('\n'))
        {
            // Headings may carry Markdown hashes, a "1." or "1)" number, or bold markers, and the
            // body may follow a colon on the same line.
            var match = Regex.Match(line,
                @"^\s*(?:#{1,6}\s*|\d+[.)]\s*)?(?:\*\*|__)?(?<heading>" + ordered + @")\s*(?:\*\*|__)?\s*(?:[:：]\s*(?:\*\*|__)?\s*(?<body>.*)|$)",
                RegexOptions.IgnoreCase);
            if (match.Success)
            {
                // The previous skipped section is flushed before the next one starts, so kept
                // constraints stay in document order.
                FlushSkipped();
                skip = !keepHeading(match.Groups["heading"].Value);
                if (!skip)
                {
                    // Kept headings are rewritten as "Heading:" with any same-line body on the
                    // next line; the heading keeps its original case.
                    output.AppendLine(match.Groups["heading"].Value + ":");
                    if (match.Groups["body"].Value.Length > 0)
                        output.AppendLine(match.Groups["body"].Value);
                }
                else if (preserveExcludedConstraints)
                    skipped.AppendLine(match.Groups["body"].Value);
                continue;
            }
            if (!skip) output.AppendLine(line);
            else if (preserveExcludedConstraints) skipped.AppendLine(line);
        }
        // Flushes a skipped section that runs to the end of the text.
        FlushSkipped();
        return output.ToString().Trim();
    }
}
