/*
 * Decides whether two image paths come from the same source photo and chooses a body reference
 * image from scored candidates. SameSource compares the fingerprint embedded in masked-file names,
 * and falls back to a truncated content hash when a name carries none. FromStylePhotos turns the
 * keyword signals in each style photo's summary text into a candidate with flags and a confidence.
 * Select then keeps person-bearing candidates and picks one by tier: full body with feet first,
 * then full body, then the best remaining crop.
 */
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

public static class BodyReferenceSelector
{
    /// <summary>
    /// The token is group 1, exactly 20 hex digits between a known prefix and a "-v" version
    /// suffix. It is matched against the name without its extension, so "headmask-&lt;20
    /// hex&gt;-v2.png" matches but a 19-digit token does not.
    /// </summary>
    private static readonly Regex MaskedSourceName = new(
        @"^(?:headmask|facemask|faceblur|style-reference-face-blur)-([0-9A-Fa-f]{20})-v\d+$",
        RegexOptions.Compiled);

    /// <summary>The head-mask pipeline names its derived files after the 20-hex source fingerprint.
    /// Comparing those tokens catches a cleanup edit that changed the file bytes without changing the
    /// source photo, while a short/invalid token still falls back to a real content hash.</summary>
    public static string? SourceToken(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        var name = Path.GetFileNameWithoutExtension(path);
        Match match = MaskedSourceName.Match(name);
        // Uppercasing lets tokens that differ only in hex letter case compare equal under the
        // ordinal comparison in SameSource.
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : null;
    }

    public static bool SameSource(string? left, string? right)
    {
        // A blank path never matches anything, even another blank path.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;
        if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
            return true;
        // A side can get its token from its name while the other side gets a hash prefix, and the
        // two are compared as plain strings.
        string? leftToken = TokenFor(left);
        string? rightToken = TokenFor(right);
        return leftToken is not null && rightToken is not null
            && string.Equals(leftToken, rightToken, StringComparison.Ordinal);
    }

    private static string? TokenFor(string path)
    {
        string? token = SourceToken(path);
        if (token is not null)
            return token;
        // Returns no token without hashing when the file is missing, so a missing file never
        // counts as a duplicate of anything.
        if (!File.Exists(path))
            return null;
        // Uses the first 20 characters of the FileFingerprint.Sha256 result to line up with the
        // length of a name token. Only IO and access errors become null; any other exception
        // propagates.
        try { return FileFingerprint.Sha256(path)[..20].ToUpperInvariant(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public static bool IsDuplicateSource(string bodyReferencePath, IEnumerable<string?> otherPaths)
        => otherPaths.Any(path => SameSource(bodyReferencePath, path));

    /// <summary>Static classification of style-library photos from their summary text. Keep the rule
    /// conservative: only add a signal when its vocabulary proves the composition, and preserve head-only
    /// crops as non-body references.</summary>
    public static IReadOnlyList<BodyReferenceCandidate> FromStylePhotos(
        IEnumerable<StyleLibraryPhoto> photos,
        IReadOnlyList<string>? representativePhotoIds = null)
    {
        // Without a representative list the set is empty, so no photo gets the representative
        // bonus.
        var representative = representativePhotoIds?.ToHashSet(StringComparer.Ordinal) ?? [];
        var candidates = new List<BodyReferenceCandidate>();
        foreach (StyleLibraryPhoto photo in photos)
        {
            // A null summary matches no keyword and yields a head-and-shoulders person candidate
            // that is not full body.
            string summary = photo.Summary ?? "";
            string text = summary.ToLowerInvariant();
            bool personless = ContainsAny(text,
                "无人", "无人物", "无模特", "平铺", "静物", "产品图", "单品图",
                "flat lay", "flat-lay", "product only", "no person", "no model", "still life");
            bool headless = ContainsAny(text,
                "无头", "无脸", "headless", "no head", "详情页", "商品详情", "detail page", "detail-page",
                "头被裁", "头部被裁", "裁掉头", "裁切头部");
            bool multiPerson = ContainsAny(text,
                "双人", "两人", "多人", "合拍", "情侣", "闺蜜",
                "two models", "two people", "two persons", "couple", "group shot", "multiple people");
            bool fullBody = ContainsAny(text,
                "全身", "full body", "full-body", "head to toe", "head-to-toe");
            bool crouched = ContainsAny(text,
                "蹲", "坐", "跪", "躺", "卧", "席地", "盘腿",
                "squat", "crouch", "kneel", "seated", "sitting", "lying", "reclining");
            int fullBodyScore = BoardStyleAnchor.FullBodyScore(summary);
            // Full body needs the explicit vocabulary plus a FullBodyScore of at least 3, and it
            // is vetoed by any pose or multi-person word.
            bool full = fullBody && !crouched && !multiPerson && fullBodyScore >= 3;
            // Feet are only claimed for full-body photos, so FeetVisible implies FullBody.
            bool feet = full && ContainsAny(text,
                "shoes", "shoe", "boots", "boot", "feet", "foot", "鞋", "靴", "脚",
                "head to toe", "head-to-toe");

            // The score is capped at 8. For example, a score of 5 on a representative photo gives
            // 0.55 + 0.20 + 0.04 = 0.79, and a score of 8 or more gives at most 0.91.
            double confidence = Math.Clamp(0.55 + Math.Min(fullBodyScore, 8) * 0.04
                + (representative.Contains(photo.PhotoId) ? 0.04 : 0), 0, 0.92);
            candidates.Add(new BodyReferenceCandidate(
                photo.PhotoId, photo.Sha256, ContainsPerson: !personless,
                FullBody: full, FeetVisible: feet, HeadAndShouldersVisible: !personless && !headless && !multiPerson,
                Confidence: confidence,
                Notes: full ? (feet ? "full_body_with_feet" : "full_body_without_feet") : "crop_or_unclassified",
                Source: BodyReferenceSource.StylePhoto));
        }
        return candidates;
    }

    private static bool ContainsAny(string text, params string[] values)
        => values.Any(value => text.Contains(value, StringComparison.OrdinalIgnoreCase));

    public static BodyReferenceSelection Select(IEnumerable<BodyReferenceCandidate> candidates)
    {
        // Identity images are excluded, as is any candidate with no person or no visible head and
        // shoulders. If nothing remains, the result is None with "no_person".
        BodyReferenceCandidate[] all = candidates.Where(
            candidate => candidate.ContainsPerson
                && candidate.HeadAndShouldersVisible
                && candidate.Source != BodyReferenceSource.IdentityImage).ToArray();
        if (all.Length == 0)
            return new BodyReferenceSelection(BodyReferenceKind.None, null, false, 0, "no_person");

        // Ordering by confidence and then by ordinal PhotoId makes ties pick the same candidate on
        // every run.
        BodyReferenceCandidate? fullWithFeet = all.Where(candidate => candidate.FullBody && candidate.FeetVisible)
            .OrderByDescending(candidate => candidate.Confidence)
            .ThenBy(candidate => candidate.PhotoId, StringComparer.Ordinal)
            .FirstOrDefault();
        if (fullWithFeet is not null)
            return new BodyReferenceSelection(BodyReferenceKind.FullBody, fullWithFeet, true,
                Math.Clamp(fullWithFeet.Confidence, 0, 1), "full_body_with_feet");

        BodyReferenceCandidate? full = all.Where(candidate => candidate.FullBody)
            .OrderByDescending(candidate => candidate.Confidence)
            .ThenBy(candidate => candidate.PhotoId, StringComparer.Ordinal)
            .FirstOrDefault();
        // Without visible feet, a full-body pick is reported as Partial and its confidence is
        // capped at 0.55.
        if (full is not null)
            return new BodyReferenceSelection(BodyReferenceKind.Partial, full, false,
                Math.Min(full.Confidence, 0.55), "full_body_without_feet");

        BodyReferenceCandidate best = all.OrderByDescending(candidate => candidate.Confidence)
            .ThenBy(candidate => candidate.PhotoId, StringComparer.Ordinal)
            .First();
        // The fallback tier is never empty because all has at least one element here. Its
        // confidence is capped lower, at 0.5.
        return new BodyReferenceSelection(BodyReferenceKind.Partial, best, false,
            Math.Min(best.Confidence, 0.5), "head_and_shoulders_only");
    }
}
