/*
 * Builds the sentences the prompt composer splices into the final video prompt about item marks,
 * identity authority and extra supplied subjects. Mark text takes this path: MarkEvidence
 * normalizes an inventory row's marks string and catches absence phrasing. MarkSegments then
 * splits it, DistinctMarkSegments merges segments that SameMark treats as one mark, and
 * wearer-side placements become viewer-side wording. The identity clauses share one precedence:
 * described supplied persons, with look-phase binding checked first where it applies, then a
 * portrait image, then a source face, then a fallback. Each method returns an empty string when it
 * has nothing to add, so callers can concatenate results directly.
 */
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Video;

/// <summary>
/// Compiles a <see cref="VideoContract"/> into the request's final prompt.
/// </summary>
public static partial class VideoPromptComposer
{
    /// <summary>
    /// Decides whether the photos carry distinct colour looks in sequence. Every photo group must
    /// resolve to at least one colour token, the groups together must name at least two distinct
    /// tokens, and the first group's tokens must all be in the colour plan. Example: tokens ["red"]
    /// and ["blue"] with a plan containing "red" give true. ["red"] and ["red"] give false, because
    /// only one distinct token exists.
    /// </summary>
    private static bool SequentialLooks(
        IGrouping<int, (int Position, VideoInventoryItem Item)>[] byPhoto,
        IReadOnlyList<VideoSourceGroup>? groups,
        IReadOnlyList<VideoColorAssignment>? colorPlan)
    {
        // Without source groups or a non-empty colour plan there is nothing to compare, so the
        // looks are never treated as sequential.
        if (groups == null || colorPlan == null || colorPlan.Count == 0)
        {
            return false;
        }

        // Each photo is represented by its first member's position. A default tuple with a null
        // Item yields an empty token array, which makes the All check below fail.
        var assigned = byPhoto.Select(look =>
        {
            var first = look.FirstOrDefault();
            return first.Item == null ? Array.Empty<string>() : groups.ColorTokensFor(first.Position);
        }).ToArray();
        // The checks short-circuit in order. An empty byPhoto passes All and then fails the
        // distinct count, because no tokens exist.
        return assigned.All(looks => looks.Length > 0)
            && assigned.SelectMany(looks => looks).Distinct().Count() >= 2
            && assigned[0].All(colorPlan.Contains);
    }

    // Grounds the worn/held duality the per-item sentence asserts in the
    // reference video, so a state-bearing row is never rendered both worn and held.
    private static string StateEvidence(VideoInventoryItem item)
    {
        // A null or empty States list appends nothing, so stateless rows get no worn/held
        // sentence.
        if (item.States is not { Count: > 0 })
        {
            return "";
        }
        return " Its worn/held state follows @Video1 exactly: worn when the reference " +
            "wears it, held when the reference holds it, and never both at once.";
    }

    /// <summary>
    /// Turns an item's raw marks text into a prompt sentence. Absence phrasing and texts left with
    /// no real segments become NoMarkSentence. Otherwise the result names the marks, says each
    /// appears once, anchors them to an item face or to their evidence, and may mirror a wearer
    /// side into viewer terms and demand glyph fidelity. objectItem forces the item-face anchor
    /// even for worn positions.
    /// </summary>
    private static string MarkEvidence(VideoInventoryItem item, bool objectItem = false)
    {
        // A null Marks is treated as empty. The optional "marks=" prefix, six characters, is
        // stripped, so "marks=red logo" becomes "red logo".
        var marks = (item.Marks ?? "").Trim();
        if (marks.StartsWith("marks=", StringComparison.OrdinalIgnoreCase))
        {
            marks = marks[6..].Trim();
        }
        // Blank marks return empty rather than the no-mark sentence, so rows without marks data
        // add no text at all.
        if (marks.Length == 0)
        {
            return "";
        }
        // The absence check runs on the text without trailing periods. The regex accepts a leading
        // none/no/not word followed by at most 40 characters, none of them a period. Example: "no
        // visible logo" matches, while "no logo. small tag on hem" does not, because of the
        // period.
        var trimmed = marks.TrimEnd('.');
        if (Regex.IsMatch(trimmed, @"^(?:none|no|not)\b[^.]{0,40}$", RegexOptions.IgnoreCase) ||
            trimmed.Equals("none", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("no visible mark", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("no visible marks", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("no mark", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("no marks", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("plain", StringComparison.OrdinalIgnoreCase))
        {
            return NoMarkSentence;
        }
        // Parenthetical notes and absence segments are dropped here. A text such as "(outfit is
        // the design)" leaves zero segments and falls to the no-mark sentence below.
        var segments = MarkSegments(marks);
        var distinct = DistinctMarkSegments(segments);
        if (distinct.Count == 0)
        {
            return NoMarkSentence;
        }
        // marks is rewritten with "; " only when merging actually removed a segment, so unmerged
        // text keeps its original separators and wording.
        if (distinct.Count < segments.Count)
        {
            marks = string.Join("; ", distinct);
        }
        // Collects each distinct wearer side named anywhere in the text. "logo on wearer's left
        // chest" gives ["left"], and a text naming both sides gives two entries.
        var sides = Regex.Matches(marks, @"\bwearer(?:['’]s)?\s+(left|right)\b", RegexOptions.IgnoreCase)
            .Select(match => match.Groups[1].Value.ToLowerInvariant()).Distinct().ToArray();
        // More than one distinct segment means several marks. The single-placement wording below
        // is then withheld, even when only one side is named.
        var secondMark = distinct.Count > 1;
        // Setting this environment variable to exactly "1" switches to the minimal wording. Any
        // other value, or an unset variable, takes the normal path.
        if (Environment.GetEnvironmentVariable("AIVIDEO_MINIMAL_MARK_PROMPT") == "1")
        {
            // Live-only ablation: remove composer translation/guard language while
            // keeping the semantic mark evidence verbatim.
            var wearerSide = Regex.Match(
                marks,
                @"on\s+(?:the\s+)?wearer(?:['’]s)?\s+(left|right)\s+(chest|breast|side|shoulder|sleeve)",
                RegexOptions.IgnoreCase);
            // Cuts everything from the wearer-side placement to the end, leaving only the mark
            // itself. Example: "small red logo on the wearer's left chest" becomes "small red
            // logo".
            var evidenceOnly = Regex.Replace(
                    marks,
                    @"\s+on\s+(?:the\s+)?wearer(?:['’]s)?\s+(?:left|right)(?:\s+(?:chest|breast|side|shoulder|sleeve))?.*$",
                    "",
                    RegexOptions.IgnoreCase).Trim().TrimEnd('.', ';', ',');
            // If the text was nothing but the placement, the cut leaves nothing, so the full text
            // without trailing periods is used instead.
            if (evidenceOnly.Length == 0)
            {
                evidenceOnly = marks.TrimEnd('.');
            }
            // A single mark with a parsed placement is mirrored: wearer's left chest becomes the
            // viewer's right chest. "breast" is normalized to "chest" in both halves of the
            // sentence.
            if (wearerSide.Success && !secondMark)
            {
                var wearer = wearerSide.Groups[1].Value.ToLowerInvariant();
                var viewer = wearer == "left" ? "right" : "left";
                var part = wearerSide.Groups[2].Value.ToLowerInvariant() == "breast"
                    ? "chest"
                    : wearerSide.Groups[2].Value.ToLowerInvariant();
                return $" Marks: {evidenceOnly}. Exactly one mark at the viewer's {viewer} {part}; the viewer's {wearer} {part} and every other panel stay plain; never mirror, copy or repeat it.";
            }
            // Several marks, or a placement the regex could not parse, get only the generic copy
            // instruction.
            return " Marks: " + evidenceOnly + ". Copy exactly the visible marks shown in the source; do not add, mirror or repeat any other mark.";
        }
        var appearance = "";
        // Normal path: exactly one named side and one mark give one mirrored placement. The region
        // is the first body-part word found anywhere in the text and defaults to "chest". "breast"
        // is kept as written here. Example: "logo on wearer's right sleeve" gives the viewer's
        // left sleeve.
        if (sides.Length == 1 && !secondMark)
        {
            var wearer = sides[0];
            var viewer = wearer == "left" ? "right" : "left";
            var part = Regex.Match(
                marks,
                @"\b(chest|breast|side|shoulder|sleeve|pocket|hem|back)\b",
                RegexOptions.IgnoreCase);
            var region = part.Success ? part.Groups[1].Value.ToLowerInvariant() : "chest";
            appearance +=
                $" In a front view, the mark sits on the viewer's {viewer} {region} (the wearer's {wearer}); its size matches the source image.";
        }
        else if (sides.Length > 1)
        {
            // With both sides named, no single placement can be stated, so only the general
            // mirroring rule is given. A text that names no side leaves appearance empty.
            appearance =
                " In a front-facing view, for every mark described with a wearer side, the viewer sees the opposite side (wearer's left = viewer's right; wearer's right = viewer's left); a mark with no stated side keeps the placement in its evidence.";
        }
        // The glyph sentence is added only when the text has no evidence of lettering of its own.
        // That evidence is a short quoted string, an all-caps word of two to eight letters, or a
        // lettering keyword.
        var glyphAnchor = HasGlyphEvidence(marks)
            ? ""
            : " The glyph shape and any readable letters match the source image exactly.";
        // Held or placed positions, and object items, anchor marks to the item face. Worn items
        // keep the placement their evidence gives.
        var anchor = objectItem || IsHeldOrPlaced(item.Position)
            ? "on that same face of the item."
            : "in the position its evidence gives.";
        // Example result: " Marks: logo on wearer's left chest. Each mark appears once, in the
        // position its evidence gives." followed by the placement sentence and, when the text has
        // no lettering evidence, the glyph sentence.
        return " Marks: " + marks.TrimEnd('.') + ". Each mark appears once, " + anchor + appearance + glyphAnchor;
    }

    /// <summary>
    /// Splits the marks text on semicolons when any semicolon is present, and on commas otherwise,
    /// so "red logo, no other marks" yields ["red logo"]. Parentheses are removed non-greedily up
    /// to the first closing bracket. A null input gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> MarkSegments(string marks)
    {
        // "marks=none" with an explanation ("marks=none (outfit is the design)")
        // is the inventory's absence framing, not a mark, and a parenthetical
        // explanation must not read as its own separate mark segments.
        var unparenthesized = Regex.Replace(marks ?? "", @"\([^)]*\)", "").Trim();
        return (unparenthesized.Contains(';')
                ? unparenthesized.Split(';')
                : unparenthesized.Split(','))
            .Select(segment => segment.Trim())
            .Where(segment => segment.Length > 0 && !IsNoMarkSegment(segment))
            .ToArray();
    }

    /// <summary>
    /// Merges segments pairwise in order of first appearance. Each segment joins the first kept
    /// segment that SameMark accepts, and the longer text wins. Example: "logo on left chest"
    /// followed by "small red logo on left chest" keeps only the second. The cost is quadratic,
    /// which suits the handful of segments a row holds.
    /// </summary>
    private static IReadOnlyList<string> DistinctMarkSegments(IReadOnlyList<string> segments)
    {
        var distinct = new List<string>();
        foreach (var segment in segments)
        {
            var index = -1;
            for (var candidate = 0; candidate < distinct.Count; candidate++)
            {
                if (SameMark(distinct[candidate], segment))
                {
                    index = candidate;
                    break;
                }
            }
            if (index < 0)
            {
                distinct.Add(segment);
            }
            else if (segment.Length > distinct[index].Length)
            {
                distinct[index] = segment;
            }
        }
        return distinct;
    }

    /// <summary>
    /// Two segments count as one mark only if both name a body part and the parts are equal. Sides
    /// and nouns conflict only when both segments state them. Without a part, segments are never
    /// merged, so "red logo" and "red logo" both survive.
    /// </summary>
    private static bool SameMark(string left, string right)
    {
        var leftPart = MarkPartPattern.Match(left).Value.ToLowerInvariant();
        var rightPart = MarkPartPattern.Match(right).Value.ToLowerInvariant();
        // An empty Match value means the pattern found no body part. Refusing the merge keeps
        // part-less marks apart.
        if (leftPart.Length == 0 || rightPart.Length == 0)
        {
            return false;
        }
        var leftSide = MarkSidePattern.Match(left).Value.ToLowerInvariant();
        var rightSide = MarkSidePattern.Match(right).Value.ToLowerInvariant();
        if (leftPart != rightPart || (leftSide.Length > 0 && rightSide.Length > 0 && leftSide != rightSide))
        {
            return false;
        }
        var leftNoun = MarkNounPattern.Match(left).Value.ToLowerInvariant();
        var rightNoun = MarkNounPattern.Match(right).Value.ToLowerInvariant();
        // A missing noun on either side counts as agreement, so "logo on left chest" and "mark on
        // left chest" merge when the noun pattern finds only one of them.
        return leftNoun.Length == 0 || rightNoun.Length == 0 || leftNoun == rightNoun;
    }

    /// <summary>
    /// Detects absence segments: optional "marks=", then a leading "and no", "no", "none",
    /// "nothing" or "zero", or exactly "plain". Trailing periods and whitespace are ignored. "not"
    /// is absent from this list, unlike the whole-text check in MarkEvidence.
    /// </summary>
    private static bool IsNoMarkSegment(string segment)
    {
        var text = segment.Trim().TrimEnd('.').Trim();
        if (text.StartsWith("marks=", StringComparison.OrdinalIgnoreCase))
        {
            text = text[6..].Trim();
        }
        return Regex.IsMatch(text, @"^(?:and\s+)?(?:no|none|nothing|zero)\b", RegexOptions.IgnoreCase) ||
            text.Equals("plain", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The quoted-string and keyword alternatives are case-sensitive because no RegexOptions is
    /// passed. "TEXT" therefore counts through the all-caps rule, while "Text" does not count at
    /// all.
    /// </summary>
    private static bool HasGlyphEvidence(string marks) =>
        Regex.IsMatch(marks, @"['""“”‘’][^'""“”‘’]{1,24}['""“”‘’]|\b[A-Z]{2,8}\b|\b(?:letters?|lettering|monogram|wordmark|text|reading|script)\b");

    /// <summary>
    /// The variant-lock sentence is appended only for a non-empty colour plan. A null or empty plan
    /// returns the base OutfitClause unchanged.
    /// </summary>
    private static string OutfitClauseFor(VideoContract contract)
    {
        var plan = contract.ColorPlan;
        return plan is { Count: > 0 }
            ? OutfitClause + " When a supplied design has color variants, use only the variant assigned " +
                "in COLOR_VARIANT_LOCK for that segment; an unused variant is not required to appear."
            : OutfitClause;
    }

    private static string FullLookScopeClause(VideoContract contract)
    {
        // An unset scope (the zero value) is treated as full look. HasFlag also accepts any
        // combined scope that includes the FullLook bit.
        if (contract.ReplacementScope == default ||
            contract.ReplacementScope.HasFlag(VideoReplacementScope.FullLook))
        {
            return "FULL_LOOK_CLOTHING_SCOPE — this task replaces every position marked replace " +
                "in ITEM_INVENTORY, and, where a supplied person photo shows a face, that person's face " +
                "and hairstyle. Rows marked preserve in ITEM_INVENTORY stay exactly as @Video1 shows them. " +
                "Only accessories that ITEM_INVENTORY does not list stay exactly as @Video1 shows them. " +
                "This overrides any later sentence that would keep a listed complete-look accessory off " +
                "the person at the first frame. Ignore author or draft sentences that add, replace or remove " +
                "an accessory not listed in ITEM_INVENTORY.";
        }
        return "FULL_LOOK_CLOTHING_SCOPE — this task replaces only the roles selected in " +
            "REPLACEMENT_SCOPE and marked replace in ITEM_INVENTORY; every supplied item outside " +
            "those roles is evidence only, and every other reference item stays exactly as @Video1 " +
            "shows it. When the selection includes footwear, bags or accessories, those positions " +
            "are replaced from the first frame too. Ignore author or draft sentences that contradict " +
            "the selected roles or add an item outside them.";
    }

    /// <summary>
    /// Joins the non-blank face, hair and head-accessory texts in that fixed order, trimmed and
    /// separated by "; ". All blank returns an empty string, which callers test with Length.
    /// </summary>
    internal static string IdentityEvidenceText(VideoIdentityContract identity)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(identity.Face)) parts.Add("face: " + identity.Face.Trim());
        if (!string.IsNullOrWhiteSpace(identity.Hair)) parts.Add("hair: " + identity.Hair.Trim());
        if (!string.IsNullOrWhiteSpace(identity.HeadAccessories)) parts.Add("head accessories: " + identity.HeadAccessories.Trim());
        return string.Join("; ", parts);
    }

    private static string IdentityEvidenceClause(VideoIdentityContract identity)
    {
        var evidence = IdentityEvidenceText(identity);
        // Returns empty when there is no evidence, so the caller's concatenation adds nothing.
        return evidence.Length > 0
            ? " Identity evidence: " + evidence + ". Match these exact face and hair features; never substitute the reference-video person's face, hair or head accessories. Makeup is visual-only from the identity image: do not describe, reinterpret or amplify blush, lip colour or eye makeup."
            : "";
    }

    /// <summary>
    /// Precedence: at least one described supplied person wins, with look-phase binding checked
    /// before group and per-segment wording. Then a portrait image, then a source face. Persons
    /// without descriptions fall through to the authority checks. An authority whose
    /// PortraitImageIndex is null yields no clause.
    /// </summary>
    private static string IdentityOverrideClause(VideoContract contract)
    {
        var id = contract.Identity;
        var persons = id.Persons;
        if (persons is { Count: > 0 } && persons.Any(person => person.HasDescription))
        {
            if (HasLookPhaseBinding(contract))
            {
                return "Each reference outfit phase's person replaces that phase's @Video1 face and hairstyle, exactly as LOOK_PHASE_BINDING binds them; never keep, blend or average the reference faces. Change face shape/jawline, eyes, eyebrows, nose, lips, skin tone and hair to match each phase's person. If any generated face still resembles @Video1's person, or a phase shows the previous phase's face, the result is invalid.";
            }
            // GetValueOrDefault treats a null Presentation as the enum's zero value, which takes
            // the per-segment wording unless that value is Group.
            return (contract.Presentation.GetValueOrDefault() == VideoPresentationMode.Group
                ? "Each supplied person replaces the corresponding @Video1 person's face and hairstyle"
                : "Each supplied look's person replaces that segment's @Video1 face and hairstyle") +
                "; never keep, blend or average the reference faces. " +
                PersonIdentityEvidenceClause(contract) +
                " Change face shape/jawline, eyes, eyebrows, nose, lips, skin tone and hair to match each supplied person. If any generated face still resembles @Video1's person, the result is invalid.";
        }
        // The identity evidence sentence is inserted only when IdentityEvidenceText finds face,
        // hair or head-accessory text.
        if (id.Authority == VideoIdentityAuthority.PortraitImage && id.PortraitImageIndex is { } portrait)
        {
            var idLine = IdentityEvidenceText(id);
            return $"@Image{portrait} is the only face and hairstyle authority. The reference-video person's face is replaced, never kept, blended or averaged with @Image{portrait}. " +
                (idLine.Length == 0 ? "" : "Identity evidence: " + idLine + ". ") +
                $"Change face shape/jawline/chin, eye shape and spacing, eyebrows, nose, lips, skin tone, apparent age, facial marks and hairstyle to match @Image{portrait}. " +
                $"Makeup follows @Image{portrait} visually; do not describe, reinterpret or amplify blush, lip colour or eye makeup. " +
                $"Harmonize the body skin tone with @Image{portrait}'s face so the head and body read as one person; never keep the reference facial skin tone.";
        }
        if (id.Authority == VideoIdentityAuthority.SourceFace && id.PortraitImageIndex is { } sourceIndex)
        {
            var idLine = IdentityEvidenceText(id);
            return $"@Image{sourceIndex} is the only face and hairstyle authority. The reference-video person's face is replaced, never kept, blended or averaged with @Image{sourceIndex}. " +
                (idLine.Length == 0 ? "" : "Identity evidence: " + idLine + ". ") +
                $"Change face shape/jawline/chin, eye shape and spacing, eyebrows, nose, lips, skin tone, apparent age, facial marks and hairstyle to match @Image{sourceIndex}. " +
                $"Makeup follows @Image{sourceIndex} visually; do not describe, reinterpret or amplify blush, lip colour or eye makeup. " +
                $"Harmonize the body skin tone with @Image{sourceIndex}'s face; never keep the reference facial skin tone.";
        }
        return "";
    }

    /// <summary>
    /// Tail restatement of the identity override. Unlike IdentityOverrideClause, look-phase binding
    /// is checked first here, even when no supplied person is described.
    /// </summary>
    private static string IdentityTailOverrideClause(VideoContract contract)
    {
        var id = contract.Identity;
        if (HasLookPhaseBinding(contract))
        {
            return "Each reference outfit phase's face and hairstyle come from that phase's " +
                "look image and change together with the outfit, never from @Video1 and never from " +
                "the previous phase; @Video1's replication authority never applies to any face or " +
                "hairstyle. If any output face resembles @Video1's person or a previous phase's person, " +
                "the result is invalid.";
        }
        var persons = id.Persons;
        if (persons is { Count: > 0 } && persons.Any(person => person.HasDescription))
        {
            return "Every supplied person's face and hairstyle come from that person's own image, not @Video1; @Video1's " +
                "replication authority never applies to any face or hairstyle. If any output face resembles " +
                "@Video1's person, the result is invalid.";
        }
        if (id.Authority == VideoIdentityAuthority.PortraitImage && id.PortraitImageIndex is { } portrait)
        {
            return $"The face and hairstyle come from @Image{portrait}, not @Video1; @Video1's " +
                "replication authority never applies to the face or hairstyle. If the output face resembles " +
                "@Video1's person, the result is invalid.";
        }
        if (id.Authority == VideoIdentityAuthority.SourceFace && id.PortraitImageIndex is { } sourceIndex)
        {
            return $"The face and hairstyle come from @Image{sourceIndex}, not @Video1; @Video1's " +
                "replication authority never applies to the face or hairstyle. If the output face resembles " +
                "@Video1's person, the result is invalid.";
        }
        return "";
    }

    private static string SubjectsClause(IReadOnlyList<VideoSubjectContract> subjects)
    {
        // Subjects without a positive image index produce empty clauses and are dropped. The rest
        // are separated by blank lines.
        return string.Join("\n\n", subjects.Select(SubjectClause)
            .Where(clause => clause.Length > 0));
    }

    private static string SubjectClause(VideoSubjectContract subject)
    {
        // Keeps the positive image indices in their supplied order, without duplicates. The first
        // becomes the primary view. No positive index means no clause.
        var views = subject.ImageIndices
            .Where(index => index > 0).Distinct().ToArray();
        if (views.Length == 0)
        {
            return "";
        }
        var kind = JobSubjectKinds.Normalize(subject.Kind);
        // A non-blank label overrides the display name of the normalized kind.
        var noun = string.IsNullOrWhiteSpace(subject.Label)
            ? JobSubjectKinds.DisplayName(kind)
            : subject.Label.Trim();
        var primary = views[0];
        // With two or more views, the first is declared front and the second back. A third or
        // later view is listed by name but given no role.
        var numbered = views.Length > 1
            ? " The supplied views are: " + string.Join(", ", views.Select(index => "@Image" + index)) +
                ". The first is the front/primary view and the second the back view; the front view governs front-facing frames, the back view governs rear-facing frames, and every view is the SAME subject."
            : "";
        var hint = string.IsNullOrWhiteSpace(subject.Description)
            ? ""
            : " Subject identity evidence: " + subject.Description.Trim();
        switch (kind)
        {
            case JobSubjectKinds.Person:
                return $"@Image{primary} is additional person \"{noun}\", a separate supplied person " +
                    $"(subject {subject.Slot}), not the primary identity. Replace the matching reference-video " +
                    "person with this person; preserve that person's action, position, contacts, occlusion and " +
                    "timing from @Video1. Lock this person's face shape, jawline, chin, eye shape and spacing, " +
                    "eyebrows, nose, lips, skin tone, apparent age, marks and hairstyle from " +
                    $"@Image{primary}; keep the same person through every frame, angle, cut and occlusion. " +
                    $"Makeup follows @Image{primary} visually; do not describe, reinterpret or amplify blush, " +
                    "lip colour or eye makeup. Do not merge this person with the primary person, do not swap " +
                    "or blend their faces, and do not transfer this subject's face to the primary identity. " +
                    "This person's clothing is not authoritative unless a separate supplied look image assigns " +
                    "it; otherwise keep the reference person's clothing." + numbered + hint;
            case JobSubjectKinds.Object:
                return $"@Image{primary} is supplied object \"{noun}\" (subject {subject.Slot}), a separate " +
                    "product/prop. Replace the matching object in @Video1 with this object; preserve the " +
                    "reference object's action, position, contacts, occlusion and timing. Lock its shape, " +
                    $"proportions, colour, material, construction, markings and distinctive details from @Image{primary}; " +
                    "keep the same object through every frame, angle, cut and occlusion. Do not turn it into clothing, " +
                    "a person, a flat image or a scene replacement, and never copy its background or identity." + numbered + hint;
            // Any normalized kind other than Person and Object is described as a pet.
            default:
                return $"@Image{primary} is supplied pet \"{noun}\" (subject {subject.Slot}), a separate " +
                    "non-human subject. The animal in @Video1 is the reference pet: replace its appearance " +
                    $"completely with @Image{primary}. Preserve @Video1's action, position, contacts, occlusion and " +
                    "timing for that animal. Lock the pet's species, breed, size, coat colour and pattern, " +
                    $"face, ears, tail and body shape from @Image{primary}; keep the same pet through every " +
                    "frame, angle, cut and occlusion. Do not merge the pet with any person, do not turn it " +
                    "into clothing, a product or a flat image, and never take a human face or human identity " +
                    "from the pet image." + numbered + hint;
        }
    }

    private static string SubjectTailClause(IReadOnlyList<VideoSubjectContract> subjects)
    {
        // Each subject is represented by its first positive image index. Subjects without one are
        // left out of the tail, matching SubjectClause.
        var visible = subjects
            .Select(subject => new { Subject = subject, Index = subject.ImageIndices.FirstOrDefault(index => index > 0) })
            .Where(row => row.Index > 0)
            .ToArray();
        if (visible.Length == 0)
        {
            return "";
        }
        // Label is interpolated as stored, untrimmed. A null label renders as empty parentheses.
        var described = string.Join(", ", visible.Select(row =>
            $"subject {row.Subject.Slot} ({row.Subject.Label}) from @Image{row.Index}"));
        return "The additional subject replacements are required user edits: " + described +
            " must appear as their supplied identity in every frame where the corresponding reference subject " +
            "appears. REPLICATION_LOCK's \"keep everything else\" never applies to those subjects' species/face/coat/body/object " +
            "identity. Keep each subject's action, position, contacts, occlusion and timing from @Video1; do not revert to the reference subject.";
    }

    /// <summary>
    /// Lists described supplied persons as evidence. They are sorted by person number, then by
    /// source image, so the text is stable whatever order the list had.
    /// </summary>
    private static string PersonIdentityEvidenceClause(VideoContract contract)
    {
        var persons = contract.Identity.Persons;
        if (persons is not { Count: > 0 })
        {
            return "";
        }
        var scheduled = ScheduledLookImages(contract);
        // In an outfit compilation with scheduled look images, only persons whose source image is
        // scheduled are described. With no schedule, every person is kept.
        if (contract.Presentation.GetValueOrDefault() == VideoPresentationMode.OutfitCompilation
            && scheduled.Length > 0)
        {
            persons = persons.Where(person => scheduled.Contains(person.SourceImageIndex)).ToArray();
        }
        var described = persons
            .Where(person => person.HasDescription)
            .OrderBy(person => person.Person)
            .ThenBy(person => person.SourceImageIndex)
            .Select(person => $"Person {person.Person} (@Image{person.SourceImageIndex}): {person.Describe()}.")
            .ToArray();
        return described.Length > 0
            ? " Identity evidence: " + string.Join(" ", described) + " Match each person's exact face, hair and head accessories; never mix or blend two people's identities."
            : "";
    }

    /// <summary>
    /// Builds the base identity rule from the authority. objectOnly changes one sentence, and only
    /// in the reference-video-person case. A portrait or source-face authority with a null index
    /// falls to the final no-portrait instruction.
    /// </summary>
    private static string IdentityClause(VideoIdentityContract identity, bool objectOnly = false)
    {
        if (identity.Authority == VideoIdentityAuthority.ReferenceVideoPerson)
        {
            return "Keep the reference-video person's face, hairstyle and body unchanged; no customer image supplies identity, so never copy or blend a face or hair from one. " +
                (objectOnly
                    ? "Customer images supply the selected product only. "
                    : "Customer images supply clothing, footwear and accessories only. ") +
                "Keep the same face through every frame, angle, expression and occlusion.";
        }
        if (identity.Authority == VideoIdentityAuthority.PortraitImage && identity.PortraitImageIndex is { } portrait)
        {
            return $"Replace the reference-video person's face and hairstyle completely with @Image{portrait}; do not blend, retain or preserve the original face. " +
                "Any 'preserve person' or 'preserve identity' instruction never applies to the face. " +
                "Do not beautify, slim, lighten, darken, age, change ethnicity or apply the reference-video person's makeup, blush, lip colour or eyebrow shape. " +
                "Keep the same face and hairstyle through every frame, angle, expression and occlusion. " +
                "Keep the reference person's body shape, build and pose; never replace or regenerate the body. " +
                "The portrait supplies no clothing, accessory, background or pose. Except for the portrait-governed eyewear and earrings in HEAD_ACCESSORY_LOCK, every other worn head item visible in @Video1 is not part of the portrait's hairstyle; preserve it unless EXPLICIT_EDITS removes or replaces it.";
        }
        if (identity.Authority == VideoIdentityAuthority.SourceFace && identity.PortraitImageIndex is { } sourceIndex)
        {
            return $"The customer source @Image{sourceIndex} is the sole face and hairstyle authority. Replace the reference-video person's face and hairstyle completely with that person; do not blend, retain or preserve the original face. " +
                "Do not beautify, slim, lighten, darken, age or change ethnicity. " +
                "Keep the same face and hairstyle through every frame, angle, expression and occlusion. " +
                "Keep the reference person's body shape, build and pose; never replace or regenerate the body. " +
                $"Harmonize the body skin tone with @Image{sourceIndex}'s face; never keep the reference facial skin tone. " +
                "The customer source supplies no clothing, background or pose.";
        }
        return "No separate portrait is supplied. If a customer source with a complete, clearly visible face is explicitly identified in this prompt, use it as the sole identity authority; otherwise preserve the original video person's visible face, hairstyle, makeup and apparent age, or preserve the exact face/head covering if the face is obscured. Never remove a mask, filter, sticker, blur, hand, hair or object covering the face, never reconstruct facial features and never invent a new face or identity. Never blend, invent or beautify; keep one visible identity/occlusion through every frame. Keep the reference person's body, build, skin tone and pose; never replace or regenerate the body. Every worn head or face item is not hairstyle; preserve it unless EXPLICIT_EDITS removes or replaces it.";
    }

    private static string CompactCompilationIdentityClause(VideoContract contract)
    {
        // When no compilation look indices exist, the sentence names @Image1 and @Image2 as a
        // fixed default.
        var looks = CompilationLookIndices(contract);
        var names = looks.Length > 0
            ? string.Join(", ", looks.Select(index => "@Image" + index))
            : "@Image1, @Image2";
        // With look-phase binding, the per-person evidence is left out of this clause.
        var evidence = HasLookPhaseBinding(contract) ? "" : PersonIdentityEvidenceClause(contract);
        return $"This is a multi-look compilation: {names} each supply that look's outfit and, when a " +
            "complete face is visible, that look's face and hairstyle for its own segment. " +
            "Replace the main person's face and hair per segment in the look order this prompt " +
            "binds; never keep a reference face and change only the clothes, never carry one look's person " +
            "into another segment, never blend two people. This overrides any earlier preserve-faces sentence." + evidence;
    }

    private static string CompactGroupIdentityClause(VideoContract contract)
    {
        // Same fixed @Image1, @Image2 default as the compilation clause when LookSourceIndices
        // returns nothing. The person evidence clause is always appended and may be empty.
        var names = LookSourceIndices(contract).Length > 0
            ? string.Join(", ", LookSourceIndices(contract).Select(index => "@Image" + index))
            : "@Image1, @Image2";
        return $"This is a multi-person frame: {names} each show one person, and each supplies that person's face, hairstyle and complete outfit for the corresponding @Video1 person in fixed upload order (the first supplied person is @Image1, the next @Image2). Replace the whole face, not only the hairstyle or clothes: face shape, eyes, nose, lips and skin tone must match that person's image. Replace the reference faces in that binding: never keep a @Video1 face and change only the clothes or hair, never swap or blend the two people, and keep the binding to the last frame. This overrides any earlier sentence that preserves the reference faces." + PersonIdentityEvidenceClause(contract);
    }
}
