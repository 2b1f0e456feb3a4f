using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Checks the prompt of a worn lower-body frame for wording that brings the head back into
/// the frame or cuts the garment short.
/// </summary>
public static class LowerBodyFrameLint
{
    /// <summary>The frame's own statement that no head is in frame; stripped before checking.</summary>
    public const string IdentityScope =
        "LOWER-BODY FRAME — no head or face is in frame: the identity reference supplies skin tone and body proportions only; ignore every face, hair, makeup, gaze, expression and headwear instruction below; render no head, face, hair or neck, and never pull back to include them.";

    public const string NoGaze = "Gaze: No head or face is in frame; no gaze or expression is visible.";

    public const string NoExpression = "EXPRESSION — Not applicable; no head or face in frame.";

    /// <summary>Sentences the frame itself hands down; they are removed before checking.</summary>
    private static readonly string[] AllowedSentences =
    {
        "Pieces worn on the head or neck are out of frame with the head; do not render them and never pull back to include them.",
        "Do not add any other garment, bag, hat, cap, headwear, jewellery or accessory.",
        "This overrides any waist-up, chest-up or head-to-hip wording earlier in this camera direction.",
        "any redacted, blank or obscured head area",
        "not a face, hairstyle or headwear",
        "Do not render or substitute any other supplied accessory, shoe, hat, bag or worn prop.",
        "Do not add any other garment, bag, hat, cap, headwear, jewellery or accessory;",
        "Anything worn on the head or neck is out of frame with the head: never render it.",
        "Do not invent a new bag, strap, belt, jewellery, hat or other prop.",
    };

    /// <summary>Pieces worn on the head or neck.</summary>
    public static readonly Regex HeadOrNeckWorn = new(
        @"\b(hat|hats|cap(?!\s+sleeves?\b)|caps|beanie|beanies|beret|berets|headband|headbands|headwear|hairband|hairbands|scrunchie|scrunchies|glasses|sunglasses|eyewear|earring|earrings|necklace|necklaces|choker|chokers|scarf|scarves|neckerchief|snood|mask|masks|helmet|helmets|bonnet|bonnets|visor|visors|fedora|fedoras|tiara|tiaras|barrette|barrettes|hairpin|hairpins)\b|\bhair\s+(clip|clips|tie|ties|pin|pins|bow|bows)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Framing words that pull the head back into the frame.</summary>
    private static readonly Regex FramePullsHead = new(
        @"\b(eye[- ]level|eye height|headroom|head room|above the head|above the hair|top of the head|from the head|from head to|head to (the )?(feet|shoes)|full[- ]body from head|complete person|complete outfit from head|head about [0-9])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Positive face and identity instructions.</summary>
    private static readonly Regex FaceInstruction = new(
        @"\b(preserve (that|the) face|identity only\b|use face|same face|face only from|render (a|the) complete face|rebuild (the|that) face|paint a complete new head|hair and makeup (come|comes|only)|hairstyle)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Gaze and expression instructions.</summary>
    private static readonly Regex GazeInstruction = new(
        @"\b(smil\w*|laugh\w*|grinn\w*|wink\w*|pout\w*|looking (into|at|toward)|gazes? (into|at|toward)|eyes (on|into|at))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>An instruction that removes the very person the garment is shown on.</summary>
    private static readonly Regex RemovesPerson = new(
        @"\b(no chest|no hands|no torso|invisible mannequin|ghost mannequin|from the waist/?hips down|waist or garment top|waistband near the top edge|just below the neck down)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The bottoms must end at the ankle: names for ending mid-leg and for hiding the feet.</summary>
    private static readonly Regex CropsSegment = new(
        @"\b(to mid-thigh|to the mid-thigh|mid-calf|knees, lower legs and (feet|shoes) (stay|are) outside|feet (stay|are) outside the frame|feet outside the frame|do not show (the )?(feet|shoes)|no feet, no shoes|ending at (the )?knee|ending at mid-calf|(cropped|ends|ending) above the (knees?|ankles?))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsWornOnHeadOrNeck(string? text) => HeadOrNeckWorn.IsMatch(text ?? "");

    public static bool IsWornLowerBodyFrame(string? prompt)
    {
        // Null, empty or whitespace prompts are never lower-body frames, so Check returns no
        // problems for them.
        if (string.IsNullOrWhiteSpace(prompt)) return false;
        // A footwear frame is never judged as a lower-body frame.
        if (prompt.Contains("footwear frame", StringComparison.OrdinalIgnoreCase) ||
            prompt.Contains("footwear crop", StringComparison.OrdinalIgnoreCase)) return false;
        return prompt.Contains("lower-body frame", StringComparison.OrdinalIgnoreCase) ||
               prompt.Contains("lower-body crop", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Head, face, gaze and framing wording that conflicts with a worn lower-body frame, with a
    /// labelled snippet for each.
    /// </summary>
    public static IReadOnlyList<string> Check(string? prompt)
    {
        if (!IsWornLowerBodyFrame(prompt)) return Array.Empty<string>();
        var problems = new List<string>();
        var text = prompt ?? "";

        // The orders this frame itself hands down are not a disagreement.
        text = text.Replace(IdentityScope, " ", StringComparison.OrdinalIgnoreCase);
        // Removal is case-insensitive, but the sentence has to match verbatim, so any rewording of
        // these sentences must be made here as well.
        foreach (var sentence in AllowedSentences)
            text = text.Replace(sentence, " ", StringComparison.OrdinalIgnoreCase);
        // The negative line is the other listing of blocked elements, not a camera order.
        text = Regex.Replace(text, "(?m)^NEGATIVE — .*$", " ");

        // The top edge must sit at the upper chest and the waist must be named in frame.
        if (!text.Contains("upper chest", StringComparison.OrdinalIgnoreCase))
            problems.Add("上沿没有切在上胸口");
        if (!text.Contains("waist", StringComparison.OrdinalIgnoreCase))
            problems.Add("没有写腰头入画");

        // Headwear goes through Snippets directly so that it gets its own label without the
        // full-width colon.
        foreach (var snippet in Snippets(HeadOrNeckWorn, text))
            problems.Add("清单/指令里还有戴在头上的搭配件: " + snippet);

        AddMatches(problems, FaceInstruction, text, "正向的脸/身份指令");
        AddMatches(problems, GazeInstruction, text, "视线/表情指令");
        AddMatches(problems, RemovesPerson, text, "会把人去掉的说法");
        AddMatches(problems, CropsSegment, text, "会把裤子裁成一段的说法");

        // Camera and framing lines only: eye height and headroom are judged where they are given.
        foreach (var line in text.Split('\n'))
        {
            var t = line.Trim();
            if (t.StartsWith("CAMERA", StringComparison.Ordinal) ||
                t.StartsWith("FRAMING", StringComparison.Ordinal) ||
                t.StartsWith("SHOT FRAME", StringComparison.Ordinal))
                AddMatches(problems, FramePullsHead, t, "机位/取景行会把头拉回画面");
        }

        return problems;
    }

    /// <summary>Each distinct match once (case folded), with its surroundings.</summary>
    private static IEnumerable<string> Snippets(Regex regex, string text, int limit = 6)
    {
        // Deduplication uses the lower-cased match text, so "Hat" and "hat" are reported once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match match in regex.Matches(text))
        {
            // At most 6 distinct matches per pattern are reported, and later repeats are skipped
            // without counting.
            if (seen.Count >= limit) yield break;
            var key = match.Value.ToLowerInvariant();
            if (!seen.Add(key)) continue;
            yield return Context(text, match);
        }
    }

    private static void AddMatches(List<string> problems, Regex regex, string text, string label)
    {
        foreach (var snippet in Snippets(regex, text))
            problems.Add(label + "：" + snippet);
    }

    private static string Context(string text, Match match)
    {
        // 60 characters on each side are clamped to the text bounds. For example, a match at index
        // 10 starts its snippet at 0.
        var start = Math.Max(0, match.Index - 60);
        var end = Math.Min(text.Length, match.Index + match.Length + 60);
        var snippet = text[start..end]
            .Replace('\n', ' ').Replace('\r', ' ');
        return "「" + snippet + "」";
    }

    /// <summary>Logs the conflicts found in the prompt of a worn lower-body frame.</summary>
    public static void LogProblems(string chain, int shotNumber, string? prompt, Action<string>? log)
    {
        // Check is only reached for lower-body frames and only when there is a log target.
        if (log == null || !IsWornLowerBodyFrame(prompt)) return;
        var problems = Check(prompt);
        if (problems.Count > 0)
            log($"{chain}下装取景自检：第 {shotNumber} 张有 {problems.Count} 处冲突 — " +
                string.Join("；", problems));
    }
}
