/*
 * Builds the text clauses and framing decisions used when planning photos: a vertical-extent
 * clause from a measured head box, lens clauses from a JSON lens description, and regex passes
 * that strip angle wording, batch-scale wording or head-related sentences from camera text.
 * Framing is resolved first from an explicit plan, then from keywords in the camera text, then
 * from the shot's position in the batch. An overhead view can downgrade an automatic full-body
 * result. Helpers also compare garment rows by layer and body region and can rebuild an identity
 * profile from a seed.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static partial class LocalPhotoPlan
{
    /// <summary>True when the candidate text shares at least two meaningful words with the target piece.</summary>
    private static bool RestatesTargetPiece(string targetText, string candidateText)
    {
        // Lower-cases the text and splits on anything outside a–z and 0–9, so accented letters
        // break words. It keeps only words of four or more characters that are in neither
        // stop-word set, and the set makes repeats count once.
        HashSet<string> Words(string text) =>
            Regex.Split(text.ToLowerInvariant(), "[^a-z0-9]+")
                .Where(word => word.Length >= 4
                    && !DescriptionStopWords.Contains(word)
                    && !PieceDuplicateStopWords.Contains(word))
                .ToHashSet(StringComparer.Ordinal);

        // Needs two distinct shared words. For example, "blue denim jacket" against "denim jacket
        // with zip" shares "denim" and "jacket" and returns true, provided neither word is a stop
        // word.
        return Words(targetText).Intersect(Words(candidateText), StringComparer.Ordinal).Count() >= 2;
    }

    /// <summary>
    /// Maps layer tokens to the regions "upper" and/or "lower". The result is empty when no region
    /// keyword appears, and callers treat empty as "no overlap".
    /// </summary>
    private static HashSet<string> BodyRegions(HashSet<string> tokens)
    {
        var regions = new HashSet<string>(StringComparer.Ordinal);
        // "full", or a bare "body" with no lower/upper/top qualifier, covers both regions. So
        // {"body"} gives both, while {"upper","body"} falls through and gives only "upper".
        if (tokens.Contains("full")
            || (tokens.Contains("body") && !tokens.Contains("lower") && !tokens.Contains("upper") && !tokens.Contains("top")))
        {
            regions.Add("upper");
            regions.Add("lower");
            return regions;
        }

        // Lower-body words are checked first, so a set holding both "leg" and "chest" yields only
        // "lower".
        if (tokens.Contains("lower") || tokens.Contains("bottom") || tokens.Contains("leg") || tokens.Contains("legs")
            || tokens.Contains("hip") || tokens.Contains("waist") || tokens.Contains("feet") || tokens.Contains("footwear")
            || tokens.Contains("shoe") || tokens.Contains("shoes"))
        {
            regions.Add("lower");
        }
        else if (tokens.Contains("upper") || tokens.Contains("top") || tokens.Contains("torso") || tokens.Contains("chest")
            || tokens.Contains("shoulder") || tokens.Contains("shoulders"))
        {
            regions.Add("upper");
        }

        return regions;
    }

    /// <summary>Subject size and vertical crop measured on the reference, as a prompt clause.</summary>
    public static string ReplicateExtentClause(ReferenceComposition.HeadBox head, double? subjectHeightPercent = null, double? headCount = null)
    {
        double top = head.TopPercent;
        double height = head.HeightPercent;
        // An empty head box or a top outside [0,100) yields an empty clause rather than a
        // misleading measurement.
        if (height <= 0 || top < 0 || top >= 100)
        {
            return "";
        }

        // If six head heights below the head top would pass 101.5% of the frame, the reference is
        // treated as cut off at the bottom. Example: top 20, height 15 gives 20+90=110, so the
        // clause reports an 80% extent of about 5.3 head heights.
        if (top + 6 * height > 101.5)
        {
            return $" REPLICATE EXTENT — the reference is cropped at the bottom edge: its visible head-to-bottom extent is about {100d - top:0.#}% of the frame height ({(100d - top) / height:0.#} head heights including the head), with the head starting at {top:0.#}% from the top and measuring {height:0.#}% tall. Preserve this exact vertical extent and head-to-body scale; do not zoom in to make the subject larger and do not add body below the reference crop. This measured extent is the sole authority on subject size and vertical crop: if any viewpoint, lens, distance or layout wording disagrees, keep this extent.";
        }

        // A subject height is used only in (0,100], and a head count only strictly between 5 and
        // 12. Anything else counts as absent.
        double measuredHeight = subjectHeightPercent is > 0 and <= 100 ? subjectHeightPercent.Value : 0;
        double heads = headCount is > 5 and < 12 ? headCount.Value : 0;
        // The span prefers the measured height, then head count × head height, then 7.5 head
        // heights. Example: top 10, height 10 and no measurements give a span of 75, a bottom of
        // 85, a 15% floor margin and "approximate" wording.
        double span = measuredHeight > 0 ? measuredHeight : heads > 0 ? heads * height : 7.5 * height;
        bool measured = measuredHeight > 0 || heads > 0;
        double bottom = Math.Min(100d, top + span);

        return $" REPLICATE EXTENT — the reference subject spans about {top:0.#}% to {bottom:0.#}% of the frame height (about {bottom - top:0.#}%), with about {Math.Max(0d, 100d - bottom):0.#}% floor margin below the feet. Preserve that subject height, headroom and floor margin. This {(measured ? "measured" : "approximate")} extent is the {(measured ? "sole authority" : "best available guide")} on subject size and vertical crop: if any viewpoint, lens, distance or layout wording disagrees, keep this extent.";
    }

    /// <summary>
    /// Parses with the invariant culture so a decimal point reads the same on any locale, and
    /// returns null when the constraint text is not a number.
    /// </summary>
    private static double? ConstraintNumber(StyleOutfitInputs inputs, string key) =>
        double.TryParse(Constraint(inputs, key), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? value
            : null;

    public static string LensCharacterClause(JsonObject lens, bool includeDistance = true, bool allowCameraMovement = false, bool includeSpatial = true)
    {
        List<string> parts = LensParts(lens, includeDistance, includeSpatial);
        if (allowCameraMovement)
        {
            // Viewpoint and horizon parts pin the camera position, so they are dropped when the
            // camera may move between shots. The filter relies on the "label:" prefixes that
            // LensParts writes.
            parts = parts
                .Where(part => !part.StartsWith("horizon:", StringComparison.OrdinalIgnoreCase)
                    && !part.StartsWith("viewpoint:", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        if (parts.Count == 0)
        {
            return "";
        }

        // This is checked before camera movement. Without spatial parts, the clause hands all
        // geometry to the background plate.
        if (!includeSpatial)
        {
            return "Lens character — " + string.Join("; ", parts) + ". The background plate alone supplies perspective, vanishing points, horizon, room corners and spatial lines; apply this lens family to the plate's geometry and never import the photography reference's room corners, walls or architecture.";
        }

        if (allowCameraMovement)
        {
            return "Lens character — " + string.Join("; ", parts) + ". Keep this lens family in every shot: the same angle of view and distortion. The reference frame's perspective is evidence, not a lock: the camera may move around the subject between shots, so height, distance, perspective and horizon change naturally with each shot's own camera. Never switch to a different lens family or flatten the space.";
        }

        return "Lens character — " + string.Join("; ", parts) + ". Reproduce this observed lens character in the photograph: keep the same angle of view, near and far scale, edge stretch and background compression; do not switch to a wider or longer lens, flatten or exaggerate perspective, or move the horizon.";
    }

    /// <summary>
    /// Camera distance is excluded here, because subject size is left to the separate extent
    /// clause.
    /// </summary>
    public static string ReplicateLensClause(JsonObject lens)
    {
        List<string> parts = LensParts(lens, false, true);
        if (parts.Count == 0)
        {
            return "";
        }

        return "REPLICATE LENS — the photography reference's observable lens: " + string.Join("; ", parts) + ". Reproduce this exact lens character: keep the same angle of view, near and far scale, edge stretch, converging lines and background compression; do not switch to a wider or longer lens, do not flatten or exaggerate perspective and do not move the horizon.";
    }

    /// <summary>
    /// Parts are listed in a fixed order: angle of view, then the spatial group if requested, then
    /// distortion. A null lens yields an empty list, which every caller turns into an empty clause.
    /// </summary>
    private static List<string> LensParts(JsonObject? lens, bool includeDistance = true, bool includeSpatial = true)
    {
        var parts = new List<string>();
        if (lens == null)
        {
            return parts;
        }

        Add("angle of view", "FocalFeel");
        if (includeSpatial)
        {
            Add("viewpoint", "Viewpoint");
            if (includeDistance)
            {
                Add("camera distance", "Distance");
            }
            Add("perspective", "Perspective");
            Add("horizon", "Horizon");
        }
        Add("distortion", "Distortion");
        return parts;

        void Add(string label, string key)
        {
            // A missing key or blank value adds nothing, so the lens clause can be partial.
            string value = (lens[key]?.ToString() ?? "").Trim();
            if (value.Length > 0)
            {
                parts.Add($"{label}: {value}");
            }
        }
    }

    private static string StripHorizontalAngle(string camera)
    {
        if (string.IsNullOrWhiteSpace(camera))
        {
            return camera;
        }

        // Removes a three-quarter/profile/frontal phrase that is followed within 60 characters by
        // angle, view, degrees or eye-level wording. An optional leading "from/at/in a" and the
        // trailing delimiter go with it. Example: "full body, from a three-quarter angle, eye
        // level" becomes "full body, eye level".
        string text = Regex.Replace(camera, "(?i)(?:\\b(?:from|at|in)\\s+(?:an?\\s+)?)?\\b(?:three[- ]quarter|side profile|frontal|profile)\\b[^,.;]{0,60}?(?:angle|view|degrees|off[ -]frontal|eye[- ]level)[^,.;]*[,;]?\\s*", "");
        text = Regex.Replace(text, "(?i)\\bfront[- ]facing\\b[,;]?\\s*", "");
        text = Regex.Replace(text, "\\s{2,}", " ").Trim();
        // Drops a comma or semicolon left dangling before another delimiter, so "a, ." becomes
        // "a.".
        return Regex.Replace(text, "\\s*[,;]\\s*(?=[,;.])", "");
    }

    private static string StripBatchScalePhrase(string camera)
    {
        if (string.IsNullOrWhiteSpace(camera))
        {
            return camera;
        }

        // Example: "eye level, maintaining the same subject distance as shot one" becomes "eye
        // level". The phrase is removed together with its leading comma and its "as …" tail.
        string text = Regex.Replace(camera, "(?i)[,;]?\\s*(?:while\\s+)?maintaining\\s+(?:the\\s+)?(?:identical|consistent|same)\\s+(?:subject\\s+)?(?:distance|scale)(?:\\s+and\\s+(?:distance|scale|subject\\s+scale))?(?:\\s+as\\s+[^,.;]+)?", "");
        return Regex.Replace(text, "\\s{2,}", " ").Trim();
    }

    private static string StripHeadPerformance(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        // Splits after each period or semicolon and keeps the punctuation with its sentence. Any
        // sentence naming the head, face, eyes, mouth or expression is dropped whole.
        string[] kept = Regex.Split(text, "(?<=[.;])\\s+")
            .Where(part => !Regex.IsMatch(part, "(?i)\\b(head|face|facial|gaze|eyes?|eyebrows?|chin|jaw|expression|smile|lips?|mouth)\\b"))
            .ToArray();
        string joined = string.Join(" ", kept).Trim();
        // When every sentence was dropped, a fixed lower-body sentence is returned so the result
        // is never blank.
        return joined.Length != 0 ? joined : "Keep the body action inside the lower body; no face is in frame.";
    }

    private static bool HasConflictingHorizontalAngles(string camera)
    {
        if (string.IsNullOrWhiteSpace(camera))
        {
            return false;
        }

        // "front-facing" counts on the off-frontal side here. The text conflicts only when both an
        // off-frontal and a frontal phrase are each tied to angle/view/eye-level wording.
        bool offFrontal = Regex.IsMatch(camera, "(?i)\\b(?:three[- ]quarter|side profile|front[- ]facing)\\b[^,.;]{0,40}?(?:angle|view|off[ -]frontal|eye[- ]level)");
        bool frontal = Regex.IsMatch(camera, "(?i)\\bfrontal\\b[^,.;]{0,40}?(?:angle|view|off[ -]frontal|eye[- ]level)");
        return offFrontal && frontal;
    }

    /// <summary>
    /// Auto and any unlisted value read as "assigned framing".
    /// </summary>
    private static string FramingName(PhotoFraming framing) => framing switch
    {
        PhotoFraming.FullBody => "full body",
        PhotoFraming.ThreeQuarter => "three-quarter body",
        PhotoFraming.HalfBody => "half body",
        PhotoFraming.UpperBody => "upper body",
        PhotoFraming.CloseUp => "close-up",
        _ => "assigned framing",
    };

    /// <summary>
    /// Substring test: the text needs one phrase for the framing and none of the phrases that
    /// contradict it. For example, "half body showing shoes" fails HalfBody. Auto always matches.
    /// </summary>
    private static bool CameraMatchesFraming(string camera, PhotoFraming framing)
    {
        string text = (camera ?? "").ToLowerInvariant();
        return framing switch
        {
            PhotoFraming.FullBody =>
                ContainsAny(text, new[] { "full body", "full-body", "head to toe", "head-to-toe" })
                && !ContainsAny(text, new[] { "mid-thigh", "waist up", "waist-up", "knee up", "chest up", "shin up", "head to shin", "head to shins", "head cropped", "cropped at forehead", "hem near bottom" }),
            PhotoFraming.ThreeQuarter =>
                ContainsAny(text, new[] { "three-quarter", "three quarter", "knee" })
                && !ContainsAny(text, new[] { "full body", "full-body", "half body", "half-body", "waist up", "waist-up" }),
            PhotoFraming.HalfBody =>
                ContainsAny(text, new[] { "half body", "half-body", "waist up", "waist-up", "mid-thigh", "mid thigh", "hip up" })
                && !ContainsAny(text, new[] { "full body", "full-body", "three-quarter", "three quarter", "knee", "calf", "ankle", "feet", "shoes" }),
            PhotoFraming.UpperBody =>
                ContainsAny(text, new[] { "upper body", "upper-body", "chest up", "chest-up" })
                && !ContainsAny(text, new[] { "full body", "full-body", "half body", "half-body", "three-quarter", "hip", "thigh", "knee" }),
            PhotoFraming.CloseUp =>
                ContainsAny(text, new[] { "close-up", "close up", "detail" })
                && !ContainsAny(text, new[] { "full body", "full-body", "half body", "half-body", "three-quarter" }),
            _ => true,
        };
    }

    /// <summary>
    /// Only an automatic choice that resolved to full body is downgraded under an overhead view. An
    /// explicitly planned full body is kept.
    /// </summary>
    private static PhotoFraming ResolveReferenceFraming(PhotoFraming planned, string camera, int index, int count, bool overheadView)
    {
        PhotoFraming resolved = ResolveFraming(planned, camera, index, count);
        if (!overheadView || planned != PhotoFraming.Auto || resolved != PhotoFraming.FullBody)
        {
            return resolved;
        }

        return PhotoFraming.ThreeQuarter;
    }

    /// <summary>
    /// An explicit plan always wins. Keywords are then tested in order and the first hit decides,
    /// so "full body, knee-level camera" gives FullBody.
    /// </summary>
    private static PhotoFraming ResolveFraming(PhotoFraming planned, string camera, int index, int count)
    {
        if (planned != PhotoFraming.Auto)
        {
            return planned;
        }

        string text = (camera ?? "").ToLowerInvariant();
        if (text.Contains("full body") || text.Contains("head to toe"))
        {
            return PhotoFraming.FullBody;
        }
        if (text.Contains("three-quarter") || text.Contains("three quarter") || text.Contains("knee"))
        {
            return PhotoFraming.ThreeQuarter;
        }
        if (text.Contains("half body") || text.Contains("waist up") || text.Contains("from the waist"))
        {
            return PhotoFraming.HalfBody;
        }
        if (text.Contains("upper body") || text.Contains("chest up") || text.Contains("chest-up"))
        {
            return PhotoFraming.UpperBody;
        }
        if (text.Contains("close-up") || text.Contains("close up") || text.Contains("macro") || text.Contains("detail"))
        {
            return PhotoFraming.CloseUp;
        }

        // Positional default: the first shot is full body, the second is three-quarter only in
        // batches of three or more, and every other shot is half body. Three shots give Full,
        // ThreeQuarter, Half, and two shots give Full, Half.
        return index switch
        {
            0 => PhotoFraming.FullBody,
            1 when count > 2 => PhotoFraming.ThreeQuarter,
            _ when index == count - 1 && count > 1 => PhotoFraming.HalfBody,
            _ => PhotoFraming.HalfBody,
        };
    }

    /// <summary>True when the candidate row is an outer layer over a body region the target row also occupies.</summary>
    private static bool CoversTarget(JsonObject candidate, JsonObject target)
    {
        // Tokens come from the row's role text plus the fifth geometry field.
        HashSet<string> candidateTokens = LayerTokens(RowTextOr(candidate["Role"], RowRoleFallback) + " " + RowSix(candidate["Geometry"])[4]);
        if (!(candidateTokens.Contains("outer") || candidateTokens.Contains("outermost") || candidateTokens.Contains("over")))
        {
            return false;
        }

        HashSet<string> candidateRegions = BodyRegions(candidateTokens);
        HashSet<string> targetRegions = BodyRegions(LayerTokens(RowTextOr(target["Role"], RowRoleFallback) + " " + RowSix(target["Geometry"])[4]));
        // An outer jacket tagged "upper" covers a shirt tagged "upper" but not trousers tagged
        // "lower". A row with no region on either side never covers.
        return candidateRegions.Count > 0 && targetRegions.Count > 0 && candidateRegions.Overlaps(targetRegions);
    }

    /// <summary>
    /// Returns the supplied profile unchanged unless the identity is generated, a seed is present,
    /// gender is not locked and the scene names a recognised reference gender.
    /// </summary>
    private static string RandomIdentityProfileFor(StyleOutfitInputs inputs, JsonObject scene, string supplied)
    {
        if (!inputs.GeneratedIdentity || string.IsNullOrWhiteSpace(supplied))
        {
            return supplied;
        }

        IReadOnlyDictionary<string, string>? constraints = inputs.CaptureConstraints;
        string? seed = constraints != null && constraints.TryGetValue("RandomIdentitySeed", out string? seedValue) ? seedValue : null;
        if (string.IsNullOrWhiteSpace(seed))
        {
            return supplied;
        }

        if (inputs.CaptureConstraints.TryGetValue("RandomIdentityGenderLocked", out string? lockedValue)
            && bool.TryParse(lockedValue, out bool locked)
            && locked)
        {
            return supplied;
        }

        string? referenceGender = scene["ReferencePersonGender"] is JsonValue genderValue
            && genderValue.TryGetValue(out string? gender)
                ? gender
                : null;
        if (RandomModelProfile.NormalizeReferenceGender(referenceGender) == null)
        {
            return supplied;
        }

        string productText = string.Join(" ", inputs.Products.Select(p => p.Name + " " + p.Facts));
        // "FEMALE" is used only when no gender can be read from the supplied profile text.
        string fallbackGender = RandomModelProfile.GenderFromEnglish(supplied) ?? "FEMALE";
        // The profile is rebuilt from the seed and the resolved gender, with product names and
        // facts passed in as gender evidence, and its English text replaces the supplied one.
        return RandomModelProfile.Create(seed, RandomModelProfile.ResolveGender(referenceGender, productText, fallbackGender)).English;
    }
}
