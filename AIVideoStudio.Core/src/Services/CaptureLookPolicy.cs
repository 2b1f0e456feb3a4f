/*
 * Chooses which photographic capture look a render should imitate: a phone selfie, a phone
 * influencer shot, a phone snapshot, or a studio, film or editorial camera photograph. It then
 * turns that choice into prompt text and constraint values. Parse, FromSignature,
 * SuggestFromPhotoSummaries and SuggestCameraFromPhotography each derive a look from one kind of
 * evidence by matching lowercase keywords and regexes, and Resolve chains the last three by
 * priority. After a look is chosen, PhotographyForCapture removes wording from the other device
 * family, ApplyConstraints records the look, and Prompt and ApplyBoardRules supply render text.
 * The class keeps no mutable state; its one shared field is a compiled depth-of-field regex.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>How the photograph was captured. It is separate from the location/plate and from lighting:
/// the same garment can read as a phone influencer look on a studio plate or a camera editorial look on a street plate.</summary>
public static class CaptureLookPolicy
{
    /// <summary>
    /// The same six snake_case values that JsonValue can return, joined into one comma-separated
    /// string.
    /// </summary>
    public const string JsonValues = "camera_studio, camera_editorial, camera_film, phone_selfie, phone_influencer, phone_snapshot";

    /// <summary>Reusable hierarchy guard: location/background/environment are supplied only by the style plate.</summary>
    public const string LocationPrecedence = "The capture look controls only the device, camera height/perspective, lens character, depth of field, light quality/texture and pose. It never supplies a location. The location, background, floor, walls and environment always come from the style reference plate or the background plate. Keep exactly the environment the plate shows; if the plate is a plain white or seamless surface, keep that plain surface and do not add or substitute another environment.";

    /// <summary>Light-sharing guard: the plate fixes the location and baseline light direction, while the capture
    /// preserves the photographic signature of that light.</summary>
    public const string LightPrecedence = "CAPTURE LIGHT PRECEDENCE — the style plate supplies the location, background and baseline light direction; the capture look supplies light quality/texture (softbox/strobe, direct flash, film grain/halation, phone HDR), lens character, focus/depth of field and pose. The capture's photographic signature must remain visible even when the plate is a plain studio or another environment; do not let the plate's even light erase it.";

    /// <summary>Anti-bleed guard: the recorded capture must decide the look so a phone or camera selection is
    /// visibly honoured even when the style photography points the other way. The capture still
    /// holds none of the location (see <see cref="LocationPrecedence"/>).</summary>
    public const string DevicePrecedence = "CAPTURE DEVICE PRECEDENCE — the capture look decides whether this is a phone or camera photograph. If it says phone, the image must read as a handheld smartphone photograph (slight wide-angle, deep focus, conversational distance, handheld perspective) even when the style photography mentions film or editorial; do not render studio strobe, 85mm compression or a formal catalog pose. A phone capture must show a 2–4° camera roll, a subject 4–8% of the frame width off centre, phone sensor noise and real skin texture; a level, centred, noise-free, retouched result counts as a camera photograph and does not satisfy this capture. If it says camera, do not add phone distortion or a selfie look. The capture never decides the location or background; the plate owns them.";

    /// <summary>Non-negotiable phone-selfie mechanics: the visible phone is required, so the plate's own capture
    /// description must not be allowed to veto it.</summary>
    public const string PhoneSelfieOverride = "CAPTURE LOOK OVERRIDE — this photograph is a smartphone selfie: one hand must hold the phone visibly in every frame, and the phone must not cover the eyes, nose, mouth or the target. Keep the authored body action, weight distribution, torso and shoulder angle, visible leg line and camera direction; the phone relationship overrides only which hand holds the phone and the phone's height, never the authored action or pose. If the authored action uses both hands, keep the phone in the hand that can hold it and adapt the other hand minimally instead of replacing the action with a neutral stance. Do not reproduce the reference or anchor pose: change which hand holds the phone, the phone height (beside the face, chest or waist), the free hand, the torso/shoulder angle, the visible leg line or the camera angle from the reference and from every other shot. Never output a selfie shot with no phone visible.";

    /// <summary>Batch-authoring rule for phone selfies: each shot designs its own one-handed action so the shots
    /// cannot share a pose, and shot 1 is explicitly told a supplied completed anchor is not a layout to copy.</summary>
    public const string PhoneSelfieActionInstruction = " PHONE SELFIE ACTION CONTRACT — every shot is a smartphone selfie with a phone visible in one hand. Design one-handed actions: vary which hand holds the phone, the phone height (beside the face, chest or waist), the free hand, weight distribution, torso and shoulder angle, visible leg line and camera angle. Never author both hands adjusting clothing, both hands in pockets, a back view, or any action that needs both hands or hides the phone. Do not repeat the same phone hand, stance or camera in two shots. When the supplied frame is a completed anchor, do not author its stance at all: the opening shot must change the phone hand or height, the free hand, weight and torso angle and the camera from the anchor; a near-copy is invalid.";

    /// <summary>Visual selfie lock that makes every shot render a phone in hand.</summary>
    public const string PhoneSelfieHead = "SELFIE LOCK — this photograph is taken with the phone itself: one hand holds the phone visibly inside the frame in every shot, at face, chest or waist height, and the phone never covers the eyes, nose, mouth or the target. The face and eyes stay toward the phone and the lens; never turn the back to the camera and never drop the phone. Vary the phone hand and height, the free hand, the torso angle and the camera between shots; do not repeat one selfie stance.";

    /// <summary>Maps an explicit capture value, letting strong phone or mirror evidence override it;
    /// unknown or absent values fall back to inference from the evidence text.</summary>
    public static CaptureLook Parse(string? raw, string? evidenceText = null)
    {
        // ParseExplicit returns null for a missing or unrecognised value, and the inferred look
        // then stands in for it.
        CaptureLook? declared = ParseExplicit(raw);
        // Inference always yields a look; with null or empty evidence every pattern fails and it
        // falls through to CameraEditorial.
        CaptureLook inferred = Infer(evidenceText);
        // A declared camera look gives way only when inference finds a selfie or influencer look
        // and a strong phone cue is also present. Example: declared camera_studio with "studio
        // portrait holding coffee" infers PhoneInfluencer through "coffee", but no candid, walking
        // or street word sits near it, so CameraStudio stands. "walking with coffee" would switch
        // the result to PhoneInfluencer. An inferred PhoneSnapshot never overrides a declared
        // camera look.
        if (declared is CaptureLook.CameraStudio or CaptureLook.CameraEditorial or CaptureLook.CameraFilm
            && inferred is CaptureLook.PhoneSelfie or CaptureLook.PhoneInfluencer
            && HasStrongPhoneCue(evidenceText)) return inferred;
        // A declared influencer or snapshot look becomes a selfie only on mirror wording. "selfie
        // at arm's length" infers PhoneSelfie but has no mirror cue, so the declared look is kept,
        // while "mirror selfie" switches it. A declared PhoneSelfie is never changed here.
        if (declared is CaptureLook.PhoneInfluencer or CaptureLook.PhoneSnapshot
            && inferred == CaptureLook.PhoneSelfie
            && HasMirrorSelfieCue(evidenceText)) return CaptureLook.PhoneSelfie;
        // When neither override applies, an explicit value wins over inference.
        return declared ?? inferred;
    }

    /// <summary>
    /// Normalises before matching: it trims, lowercases, and turns hyphens and spaces into
    /// underscores, so "Phone-Selfie" and "phone selfie" both reach the phone_selfie arm. Plain
    /// "camera" maps to editorial, not studio.
    /// </summary>
    private static CaptureLook? ParseExplicit(string? raw) => (raw ?? "").Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_') switch
    {
        "phone_selfie" or "selfie" => CaptureLook.PhoneSelfie,
        "social_media" or "social" or "phone_influencer" or "influencer" => CaptureLook.PhoneInfluencer,
        "smartphone" or "phone_snapshot" or "phone" or "snapshot" => CaptureLook.PhoneSnapshot,
        "studio" or "camera_studio" => CaptureLook.CameraStudio,
        "camera" or "camera_editorial" or "editorial" => CaptureLook.CameraEditorial,
        "analog" or "camera_film" or "film" => CaptureLook.CameraFilm,
        _ => null,
    };

    /// <summary>Keyword fallback: selfie and mirror-selfie cues win; influencer coffee/street cues come next;
    /// any phone cue gives a casual phone snapshot. Film and studio cues map to film/studio, and everything else
    /// defaults to editorial.</summary>
    private static CaptureLook Infer(string? evidenceText)
    {
        // Every pattern below is lowercase, so the text is lowercased once; null becomes empty
        // text and matches nothing.
        string text = (evidenceText ?? "").ToLowerInvariant();
        // Checks run in priority order and the first hit returns. So "selfie holding coffee" gives
        // PhoneSelfie even though it also carries an influencer cue. The arm-length pattern
        // accepts forms such as "arm's length", "arms-length" and "arm length".
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"(mirror selfie|selfie|front[- ]facing|arm[ _'’-]*s?[ _-]*length|对镜自拍|镜像|自拍|试衣间|浴室|前置摄像头)"))
        {
            return CaptureLook.PhoneSelfie;
        }
        // Unlike HasStrongPhoneCue, a bare "coffee" counts here. So an influencer result from this
        // line alone does not let Parse override a declared camera look.
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"(influencer|instagram|tiktok|social media|网红|博主|达人|咖啡|coffee|holding coffee|street snap|街拍)"))
        {
            return CaptureLook.PhoneInfluencer;
        }
        // Reached only when there are no selfie or influencer cues; any generic phone wording
        // gives the casual snapshot.
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"(phone|smartphone|手机|handheld|随手拍)"))
        {
            return CaptureLook.PhoneSnapshot;
        }
        // Camera cues are tested only after every phone cue has failed, so "phone shot with film
        // grain" still yields PhoneSnapshot.
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"(film camera|35mm|analog|film grain|shot on film|胶片)"))
        {
            return CaptureLook.CameraFilm;
        }
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"(studio|seamless|softbox|strobe|棚拍|无缝|影棚)"))
        {
            return CaptureLook.CameraStudio;
        }
        // The result when no cue matches, including for empty evidence.
        return CaptureLook.CameraEditorial;
    }

    /// <summary>Phone-category cues that must beat a declared camera capture.</summary>
    private static bool HasStrongPhoneCue(string? evidenceText)
    {
        string text = (evidenceText ?? "").ToLowerInvariant();
        // Repeats Infer's selfie cues, and the next line repeats its influencer cues without bare
        // "coffee" and without the generic phone words.
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"(mirror selfie|对镜自拍|镜像|试衣间|浴室|front[- ]facing|arm[ _'’-]*s?[ _-]*length|selfie)")) return true;
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"(influencer|instagram|tiktok|social media|网红|博主|达人|street snap|街拍)")) return true;
        // Catches candid street scenes by proximity. A candid, walking or street word and a coffee
        // or sunglasses word must appear in either order, with at most 100 characters between them
        // and no full stop. "walking down the street, sunglasses on" matches. "studio shot. Coffee
        // cup on a table" does not match.
        return System.Text.RegularExpressions.Regex.IsMatch(text, @"(candid|walking|street)[^.]{0,100}(coffee|sunglasses)|(coffee|sunglasses)[^.]{0,100}(candid|walking|street|cafe)");
    }

    /// <summary>Mirror-specific cues that turn a declared non-selfie phone capture into a selfie.</summary>
    private static bool HasMirrorSelfieCue(string? evidenceText) => System.Text.RegularExpressions.Regex.IsMatch((evidenceText ?? "").ToLowerInvariant(), @"(mirror selfie|mirror[- ]reflection|mirror shot|对镜自拍|镜像|镜面自拍|镜前自拍|试衣间自拍)");

    /// <summary>Outfit-reference captions carry phone cues when analysis ran, while unanalyzed photos provide none.</summary>
    public static CaptureLook? SuggestFromPhotoSummaries(System.Collections.Generic.IEnumerable<string?> summaries)
    {
        // Blank or null captions are dropped before counting, so they do not lower the selfie
        // share tested below.
        var lowered = summaries
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Select(text => text!.ToLowerInvariant())
            .ToArray();
        // With no usable captions there is no suggestion, and Resolve falls back to photography
        // text.
        if (lowered.Length == 0) return null;

        // Each count is the number of captions with at least one cue, not the number of cue
        // occurrences, and one caption can count in several categories. ContainsAny is
        // case-sensitive, which is why the captions were lowercased first.
        int selfieHits = lowered.Count(text => ContainsAny(text, "自拍", "对镜", "试衣间", "浴室", "前置摄像头", "mirror selfie", "selfie", "front-facing", "front facing"));
        int influencerHits = lowered.Count(text => ContainsAny(text, "网红", "博主", "达人", "咖啡", "coffee", "街拍", "street snap", "instagram", "tiktok", "social media", "candid street"));
        int phoneHits = lowered.Count(text => ContainsAny(text, "手机", "phone", "smartphone", "handheld", "随手拍"));

        // Selfie wins only when at least half the captions back it. Example: 2 selfie captions out
        // of 3 gives 2 >= 1.5, so PhoneSelfie. 1 out of 4 gives 1 >= 2.0, which is false, so the
        // check falls through to the influencer and phone cues. A single caption with a selfie cue
        // is enough.
        if (selfieHits > 0 && (selfieHits == lowered.Length || lowered.Length == 1 || selfieHits >= lowered.Length / 2.0)) return CaptureLook.PhoneSelfie;
        // One influencer caption is enough here; unlike the selfie case, no majority is needed.
        if (influencerHits > 0) return CaptureLook.PhoneInfluencer;
        if (phoneHits > 0) return CaptureLook.PhoneSnapshot;
        // Captions with no phone cue yield null, never a camera look.
        return null;
    }

    /// <summary>
    /// Null and every camera look give false.
    /// </summary>
    public static bool IsPhoneCapture(CaptureLook? look) => look is CaptureLook.PhoneSelfie or CaptureLook.PhoneInfluencer or CaptureLook.PhoneSnapshot;

    /// <summary>Maps a structured camera signature to a capture look. With reference photos supplied, a smartphone
    /// signature only becomes a selfie when enough selfie uploads or "all/most" selfie evidence back it.</summary>
    public static CaptureLook? FromSignature(StyleCameraSignature? signature, int selfiePhotoCount = -1, int referencePhotoCount = 0)
    {
        // Without a signature there is nothing to map, so null lets callers use weaker evidence.
        if (signature is null) return null;
        string medium = (signature.Medium ?? "").Trim().ToLowerInvariant();
        // Concatenating a null Evidence or ShootingDistance gives empty text, so the combined
        // evidence string is never null.
        string evidence = (signature.Evidence + " " + signature.ShootingDistance).ToLowerInvariant();
        if (medium == "smartphone")
        {
            // When reference photos are counted, a selfie needs support beyond a single selfie
            // word in the evidence.
            if (referencePhotoCount > 0)
            {
                // The default selfiePhotoCount of -1 is clamped to zero. Then only the all/most
                // wording in the evidence can qualify a selfie.
                int dedicatedSelfies = Math.Max(0, selfiePhotoCount);
                // allMatch holds when a word such as all, most, majority or each comes before a
                // selfie cue within 50 characters of one sentence, and no partial or negating
                // phrase does. "most photos are mirror selfies" sets it. "only one photo is a
                // selfie" clears it, even if "all" appears elsewhere.
                bool allMatch = !System.Text.RegularExpressions.Regex.IsMatch(evidence, @"(not|isn't|only one|one of|single|one photo|some of|a few)[^.]{0,50}(selfie|front[- ]facing|mirror|arm[ _'’-]*s?[ _-]*length)") && System.Text.RegularExpressions.Regex.IsMatch(evidence, @"\b(all|every|entire|mostly|most|majority|each)\b[^.]{0,50}(selfie|front[- ]facing|mirror|arm[ _'’-]*s?[ _-]*length)");
                // A selfie needs a majority count or allMatch, and also a selfie cue. Example: 2
                // selfies out of 4 references gives 2 * 2 >= 4, which is true. 1 out of 4 gives 2
                // >= 4, which is false, so allMatch decides.
                if ((dedicatedSelfies * 2 >= referencePhotoCount || allMatch) && System.Text.RegularExpressions.Regex.IsMatch(evidence, @"(selfie|front[- ]facing|front camera|arm[ _'’-]*s?[ _-]*length|mirror|镜面|镜像|对镜|自拍|前置)")) return CaptureLook.PhoneSelfie;
                // A smartphone signature that fails the selfie test still gives a phone look:
                // influencer on street or cafe wording, snapshot otherwise.
                if (System.Text.RegularExpressions.Regex.IsMatch(evidence, @"(street|influencer|social|cafe|coffee|walking|街拍|博主|网红)")) return CaptureLook.PhoneInfluencer;
                return CaptureLook.PhoneSnapshot;
            }
            // With no reference photos, any selfie cue is enough. Resolve calls this method with
            // the defaults, so its calls always take this path.
            if (System.Text.RegularExpressions.Regex.IsMatch(evidence, @"(selfie|front[- ]facing|front camera|arm[ _'’-]*s?[ _-]*length|mirror|镜面|镜像|对镜|自拍|前置)")) return CaptureLook.PhoneSelfie;
            if (System.Text.RegularExpressions.Regex.IsMatch(evidence, @"(street|influencer|social|cafe|coffee|walking|街拍|博主|网红)")) return CaptureLook.PhoneInfluencer;
            return CaptureLook.PhoneSnapshot;
        }
        // A film-like medium maps straight to film, whatever the flash or evidence says.
        if (medium == "film_like") return CaptureLook.CameraFilm;
        if (medium is "interchangeable_lens" or "compact_digital")
        {
            string flash = (signature.Flash ?? "").Trim().ToLowerInvariant();
            // Flash is consulted only for lens cameras. On-camera or mixed flash counts as studio
            // lighting before any text is checked.
            if (flash is "on_camera" or "mixed") return CaptureLook.CameraStudio;
            if (System.Text.RegularExpressions.Regex.IsMatch(evidence, @"(studio|softbox|strobe|seamless|影棚|棚拍|无缝|柔光箱)")) return CaptureLook.CameraStudio;
            // A lens camera with no studio flash and no studio wording is editorial.
            return CaptureLook.CameraEditorial;
        }
        // Any other or empty medium gives null.
        return null;
    }

    /// <summary>Structured style label first; phone summary evidence refines a phone signature;
    /// existing editorial/studio text remains the last camera fallback.</summary>
    public static CaptureLook? Resolve(StyleCameraSignature? signature, System.Collections.Generic.IEnumerable<string?> summaries, string? photography)
    {
        // Uses FromSignature's defaults, so no reference-photo count limits the selfie decision
        // here.
        CaptureLook? declared = FromSignature(signature);
        // A null summaries sequence is treated as empty, which makes SuggestFromPhotoSummaries
        // return null.
        CaptureLook? inferred = SuggestFromPhotoSummaries(summaries ?? Array.Empty<string?>());
        if (declared is CaptureLook structured)
        {
            // Captions can only refine a phone signature into another phone look. A camera
            // signature is never overridden, and null captions leave a phone signature as it is.
            // Example: a signature with "street" evidence gives PhoneInfluencer, captions that are
            // mostly selfies give PhoneSelfie, and PhoneSelfie is returned.
            return IsPhoneCapture(structured) && IsPhoneCapture(inferred) ? inferred : structured;
        }

        // Without a usable signature, caption evidence beats photography text; the result is null
        // when neither gives a look.
        return inferred ?? SuggestCameraFromPhotography(photography);
    }

    /// <summary>Removes photographic claims that belong to the other device family; for phone captures,
    /// depth-of-field claims are dropped together with their clause.</summary>
    public static string PhotographyForCapture(string? text, CaptureLook capture)
    {
        // Blank input returns empty text rather than null.
        if (string.IsNullOrWhiteSpace(text)) return "";
        string value = text.Trim();
        if (IsPhoneCapture(capture))
        {
            // Camera-family terms are replaced with a space, not deleted, so neighbouring words
            // stay apart; the cleanup below removes the leftovers. Matching ignores case and keeps
            // to word boundaries, so "editorials" is left alone.
            value = System.Text.RegularExpressions.Regex.Replace(
                value,
                @"\b(film[- ]like|film grain|grain(?:y)? texture|grainy|analog|editorial|85mm|50mm|telephoto|lens compression|studio strobe|softbox|medium format)\b",
                " ",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Depth-of-field wording is removed clause by clause, because the phone prompts ask
            // for deep focus with no bokeh.
            value = DropDepthOfFieldClaims(value);
        }
        else
        {
            // Phone wording never vetoes a camera capture.
            value = System.Text.RegularExpressions.Regex.Replace(value, @"\b(phone HDR|smartphone|handheld|candid phone|phone camera|social-media grade|phone snapshot)\b", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        string cleanedForFocus = value;
        // Removing a term can leave a dangling connective before punctuation or the end of the
        // text, as in "shot on a .". Each pass removes one trailing connective: pass one gives
        // "shot on.", and pass two gives "shot.". The loop stops early once a pass changes nothing
        // and runs at most four passes.
        for (int pass = 0; pass < 4; pass++)
        {
            // The lookahead removes a connective only when punctuation or the end of the text
            // follows it directly. Example: "Soft daylight with softbox." for a phone capture
            // becomes "Soft daylight with  ." after blanking, and then "Soft daylight." here.
            string simplified = System.Text.RegularExpressions.Regex.Replace(cleanedForFocus, @"\s*\b(?:with|and|or|in|on|of|at|a|an|the)\b\s*(?=[.;,]|$)", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (simplified == cleanedForFocus) break;
            cleanedForFocus = simplified;
        }
        // Collapses runs of spaces left by blanking and trims commas, semicolons and periods at
        // both ends, so the result has no final full stop. "Soft daylight." is returned as "Soft
        // daylight".
        return System.Text.RegularExpressions.Regex.Replace(cleanedForFocus, @"\s{2,}", " ").Trim(' ', ',', ';', '.');
    }

    /// <summary>
    /// Matches a qualified phrase such as "shallow depth of field", or any bare "depth of field" or
    /// "bokeh". It is static and read-only, so it is built once and shared by every call.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DepthOfFieldClaim = new(
        @"\b(?:moderate|shallow|creamy|soft|blurred|out-of-focus)\s+(?:depth of field|bokeh|background blur)\b|\bdepth of field\b|\bbokeh\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    private static string DropDepthOfFieldClaims(string text)
    {
        // Text with no claim is returned as it is, skipping the split and the final trim.
        if (!DepthOfFieldClaim.IsMatch(text)) return text;
        var keptSentences = new System.Collections.Generic.List<string>();
        // Splits after each period or semicolon that is followed by whitespace; the lookbehind
        // keeps the punctuation with its sentence.
        string[] sentences = System.Text.RegularExpressions.Regex.Split(text, @"(?<=[.;])\s+");
        foreach (string sentence in sentences)
        {
            // A sentence with no claim is kept whole, punctuation included.
            if (!DepthOfFieldClaim.IsMatch(sentence)) { keptSentences.Add(sentence); continue; }
            // Within a sentence that has a claim, only the comma-separated parts that mention
            // depth of field are dropped. "Natural light, shallow depth of field." keeps only
            // "Natural light".
            string[] keptParts = sentence.Split(',').Where(part => !DepthOfFieldClaim.IsMatch(part)).ToArray();
            string rebuilt = string.Join(",", keptParts).Trim(' ', ',', ';', '.');
            // A sentence made up only of claims disappears. A period is restored only when the
            // original sentence ended with one, so a sentence ending in a semicolon loses the
            // semicolon.
            if (rebuilt.Length > 0) keptSentences.Add(rebuilt + (sentence.TrimEnd().EndsWith('.') ? "." : ""));
        }
        // Rejoins the sentences with single spaces and trims punctuation at both ends, so "Natural
        // light. Sharp focus." comes back as "Natural light. Sharp focus".
        return System.Text.RegularExpressions.Regex.Replace(string.Join(" ", keptSentences), @"\s{2,}", " ").Trim(' ', ',', ';', '.');
    }

    /// <summary>Camera cues from photography text with no explicit capture parameter; it deliberately ignores
    /// selfie/snapshot words because a model may be holding a phone inside an ordinary studio photograph.</summary>
    public static CaptureLook? SuggestCameraFromPhotography(string? text)
    {
        // Blank text gives no suggestion.
        if (string.IsNullOrWhiteSpace(text)) return null;
        string lowered = text.ToLowerInvariant();
        // Order matters: film beats studio and studio beats editorial, so "studio shot on film"
        // gives CameraFilm.
        if (System.Text.RegularExpressions.Regex.IsMatch(lowered, @"(film camera|35mm|analog|film grain|shot on film|胶片)")) return CaptureLook.CameraFilm;
        if (System.Text.RegularExpressions.Regex.IsMatch(lowered, @"(studio|seamless|softbox|strobe|棚拍|无缝|影棚)")) return CaptureLook.CameraStudio;
        if (System.Text.RegularExpressions.Regex.IsMatch(lowered, @"(editorial|lookbook|magazine|杂志|编辑)")) return CaptureLook.CameraEditorial;
        // Unlike Infer, there is no default here: text with no camera cue gives null.
        return null;
    }

    /// <summary>Always emit the Capture key, so every mode tells the renderers which photograph the final media
    /// should imitate, or to infer it when the look is unknown.</summary>
    public static void ApplyConstraints(System.Collections.Generic.IDictionary<string, string> constraints, CaptureLook? capture)
    {
        // Throws ArgumentNullException for a null map. Both keys are overwritten if they already
        // exist.
        ArgumentNullException.ThrowIfNull(constraints);
        // Capture holds the enum member name, such as "PhoneSelfie", or an instruction sentence
        // when the look is unknown.
        constraints["Capture"] = capture?.ToString() ?? "Infer camera/lens intent from supplied photographic style evidence";
        // CaptureLook holds the snake_case value from JsonValue, such as "phone_selfie", or empty
        // text when the look is unknown.
        constraints["CaptureLook"] = capture is null ? "" : JsonValue(capture.Value);
    }

    /// <summary>Canonical machine value consumed by the capture-only edit contract.</summary>
    public static string JsonValue(CaptureLook look) => look switch
    {
        CaptureLook.PhoneSelfie => "phone_selfie",
        CaptureLook.PhoneInfluencer => "phone_influencer",
        CaptureLook.PhoneSnapshot => "phone_snapshot",
        CaptureLook.CameraStudio => "camera_studio",
        CaptureLook.CameraFilm => "camera_film",
        _ => "camera_editorial",
    };

    /// <summary>Compact render-side capture clause; location is deliberately left out and comes from the background plate.</summary>
    public static string Prompt(CaptureLook look) => look switch
    {
        CaptureLook.PhoneSelfie =>
            "SHOT ON A SMARTPHONE in a selfie pose: the model holds a phone up beside the face or at chest level so the phone is clearly visible, as if taking a selfie. If the reference is a mirror selfie, shoot through the mirror with the phone and its reflection visible; otherwise use a front-facing arm's-length selfie. No selfie stick. The phone, hand or forearm must never cover the model's eyes, nose or mouth or the target. Keep the target clearly readable. Use direct eye contact toward the lens, natural skin with phone HDR and mildly flat highlights. Slight framing imperfection is welcome. The target's text, print, logos, hardware and design orientation must stay readable and match the target source images; if a mirror is used, never invent or reverse the target's artwork. No professional studio strobe, no 85mm compression, no shallow editorial bokeh, no formal external-camera fashion pose. Do not make it a professional camera portrait with a phone color filter; the perspective, focus and composition must read as a phone photo first.",
        CaptureLook.PhoneInfluencer =>
            "SHOT ON A REAR SMARTPHONE by a friend or photographer at conversational distance. The phone is the camera, not a prop: do not put a phone in the model's hands and do not show a phone in frame unless the authored action explicitly requires one. Render the phone lens observably: a wide phone lens makes the near hand, bag or foreground object read noticeably larger than the far side of the body, and vertical lines close to the frame edges lean slightly outward instead of staying parallel. Keep phone HDR and phone depth of field: highlights mildly flat rather than rolled off, shadows lifted, and the background as readable and sharp as the subject — no background blur and no bokeh. Keep the phone capture's sensor and candid signature; the batch COLOR AUTHORITY owns the final grade, so do not add a separate commercial grade. Handheld geometry is mandatory: the camera must roll 2–4°, the subject must sit 4–8% of the frame width off centre, and one arm, bag or garment edge may touch or leave the frame edge; the framing crop locked below, the outfit coverage and the authored action do not change. Phone artifacts are mandatory too: visible sensor noise in the shadows, mild motion blur on moving hands or hair, real skin texture with pores instead of retouching, and a few slightly clipped highlights. The subject may acknowledge the camera with a direct gaze or a candid glance toward the lens; avoid a distant editorial gaze and a rigid catalog stance. No studio softbox or strobe, no lens compression, no creamy editorial bokeh, no formal catalog pose. Do not make it a camera editorial with a phone filter; the image must read as a handheld phone photo first.",
        CaptureLook.PhoneSnapshot =>
            "A casual smartphone snapshot made handheld with the rear camera at conversational distance: the wide phone lens makes the nearest hand, bag or limb read noticeably larger than the far side and verticals near the frame edges lean outward; the camera rolls 2–4° and the subject sits 4–8% of the frame width off centre, with one arm, bag or garment edge free to touch or leave the frame. Natural daylight with mild phone HDR and phone color science, deep readable phone focus with no background blur and no bokeh. Phone artifacts are mandatory: visible sensor noise in the shadows, slight motion blur on moving hands or hair, real skin texture with pores and no retouching, a few slightly clipped highlights and faint corner softness. The phone is only the camera; do not put a phone in the model's hands or frame unless the authored action explicitly requires it. No studio lighting, no professional lens compression, no clean retouched editorial finish, no formal editorial pose. The image must read as a phone snapshot first, not a camera photo with a phone filter.",
        CaptureLook.CameraStudio =>
            "A professional studio-grade camera photograph: controlled camera height and perspective, studio-grade softbox or strobe lighting shaped for the garment, and lens compression. The batch COLOR AUTHORITY owns the final grade; do not add a separate clean-commercial grade. The studio-grade light quality must remain visible even when the plate is an environment; keep the plate's location but shape the light with studio control. No phone selfie distortion, arm's-length framing or social-media snapshot composition.",
        CaptureLook.CameraFilm =>
            "A 35mm film or point-and-shoot camera photograph: visible analog grain and halation, slightly softer highlight roll-off, direct on-camera flash with a hard falloff shadow or available light. The batch COLOR AUTHORITY owns the final grade; keep the film grain/flash signature but do not add a separate film color cast. The film signature must remain visible even on a plain studio plate; do not clean it into a digital studio image. Do not substitute a clean digital studio look.",
        _ => "A professional editorial camera photograph: controlled camera height and perspective, 50–85mm lens character, moderate depth of field that keeps the target and visible outfit sharp (avoid wide-open bokeh that blurs the target), and shaped light. The batch COLOR AUTHORITY owns the final grade; do not add a separate polished editorial grade. The editorial lens/light signature must remain visible even on a plain plate. No phone selfie distortion or casual social-media snapshot framing.",
    };

    /// <summary>After the complete-body contract, phone looks may tell the board to keep ordinary casual phone
    /// composition. Studio/film/editorial callers leave the global definition untouched.</summary>
    public static string ApplyBoardRules(string rules, CaptureLook? capture)
    {
        // Null and every camera look return the rules unchanged. The switches below therefore see
        // only phone looks, and their default arms serve PhoneSnapshot.
        if (capture is not CaptureLook.PhoneSelfie and not CaptureLook.PhoneInfluencer and not CaptureLook.PhoneSnapshot) return rules;
        string phoneFraming = capture switch
        {
            CaptureLook.PhoneSelfie => "Compose a tall 9:16 full-body selfie board with the model holding a phone in a selfie pose: show the complete outfit from head to shoes. The phone is visible in hand; no selfie stick; use a mirror only when the reference is a mirror selfie. The face and the target must be readable. Keep clean negative space for typography.",
            CaptureLook.PhoneInfluencer => "Compose a tall 9:16 full-body phone-influencer board: show the complete outfit from head to shoes at conversational distance. Use a candid phone composition and a slight wide-angle perspective, but do not crop the body above the knee. The target must remain readable. Keep clean negative space for typography.",
            _ => "Compose a tall 9:16 full-body casual phone-snapshot board: show the complete outfit from head to shoes with believable handheld composition. Keep the target readable and leave clean negative space for typography.",
        };
        // Each clause ends without a period, like the sentence it replaces, so any punctuation
        // that follows it in the rules still fits.
        string subjectClause = capture switch
        {
            CaptureLook.PhoneSelfie => "The model is the dominant subject at full-body selfie framing, about 55–72% of the composition; smaller matching product cutouts are secondary. Show an adult person with natural skin texture",
            CaptureLook.PhoneInfluencer => "The model wearing the complete look is the dominant subject at full-body framing, about 55–72% of the composition; smaller matching product cutouts are secondary. Show an adult person with natural skin texture",
            _ => "The model wearing the complete look is the dominant subject at full-body framing, about 55–72% of the composition; smaller matching product cutouts are secondary. Show an adult person with natural skin texture",
        };
        // Each replacement needs the exact sentence from the complete-body contract. If the rules
        // lack that sentence, String.Replace leaves the text unchanged and no phone framing is
        // added, which is why this must run after the contract text is present.
        return rules
            .Replace("Compose for the tall 9:16 frame: full head, complete lower body and the complete outfit inside the frame, with generous vertical breathing room; do not fall back to a square or 3:4 crop.", phoneFraming)
            .Replace("The model wearing the complete look is the dominant visual subject, about 68–72% of the composition; smaller matching product cutouts are secondary. Show an adult person full length with natural skin texture", subjectClause);
    }

    /// <summary>
    /// Ordinal matching is case-sensitive, so callers must pass lowercase text, matching the
    /// lowercase cues.
    /// </summary>
    internal static bool ContainsAny(string text, params string[] cues) => cues.Any(cue => text.Contains(cue, StringComparison.Ordinal));
}
