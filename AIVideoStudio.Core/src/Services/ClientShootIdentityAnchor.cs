/*
 * Rewrites one shot so a generated identity image becomes its first reference and the prompt calls
 * that image @Image1. TryInject shifts existing @ImageN tokens and "Reference N" labels up by one,
 * swaps random-profile wording for @Image1 through the private helpers, drops the NEW PERSON
 * block, inserts the anchor note, puts the anchor path first in ReferencePaths and saves the new
 * prompt to a sibling file. The note starts with Marker, so a later call finds it and only repairs
 * the reference list. PathEquals compares paths for that repair.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Pin a generated identity image as @Image1 on a shot so every shot of the task keeps the same
/// person. Existing @ImageN and "Reference N" labels shift up by one, random-profile wording is
/// pointed at @Image1, and the rewritten prompt is saved beside the shot's prompt file.
/// No-op for headless shots.
/// </summary>
public static class ClientShootIdentityAnchor
{
    /// <summary>Wraps the IDENTITY ANCHOR note, so a retried shot is not prepended twice.</summary>
    public const string Marker = "IDENTITY ANCHOR — @Image1 is the exact person";

    /// <param name="shot">The shot being edited. Its <c>Prompt</c> and <c>ReferencePaths</c> are rewritten.</param>
    /// <param name="anchorPath">The image that IS the person. It is inserted as reference 1.</param>
    /// <param name="randomProfile">Text profile of the random person, replaced by a pointer to @Image1.</param>
    /// <returns>True when the anchor is (or already was) reference 1.</returns>
    public static bool TryInject(ClientShootShot shot, string anchorPath, string? randomProfile = null,
        Action<string>? log = null)
    {
        string anchoredPrompt;
        int labelEnd, blockEnd;
        string? anchorNote;
        string? identityDirectory;
        string identityPromptPath;

        // A prior injection left the marker in the prompt, so the text is not renumbered a second
        // time; only the path list is put right. Example: ["a.jpg", anchor] becomes [anchor,
        // "a.jpg"]. A leftover random-identity-anchor or auto-head.jpg in slot 0 is overwritten
        // rather than pushed down to slot 2.
        if (shot.Prompt.Contains(Marker, StringComparison.Ordinal))
        {
            var pinned = shot.ReferencePaths.ToList();
            int existing = pinned.FindIndex(path => PathEquals(path, anchorPath));
            if (existing == 0) return true;
            if (existing > 0) pinned.RemoveAt(existing);
            if (pinned.Count > 0 &&
                (pinned[0].Contains("random-identity-anchor", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(Path.GetFileName(pinned[0]), "auto-head.jpg", StringComparison.OrdinalIgnoreCase)))
                pinned[0] = anchorPath;
            else
                pinned.Insert(0, anchorPath);
            shot.ReferencePaths = pinned.ToArray();
            return true;
        }
        // This check comes after the marker branch, so a shot that is already anchored still
        // returns true when the file is absent. Here the shot is left untouched.
        if (!File.Exists(anchorPath))
        {
            log?.Invoke("随机模特：身份锚点图不存在，跳过。");
            return false;
        }
        // Headless prompts keep their prompt and references as they are, and the call reports
        // false.
        if (shot.Prompt.Contains("HEADLESS SHOT", StringComparison.Ordinal))
        {
            log?.Invoke("随机模特：无头拍摄不需要身份锚点，跳过。");
            return false;
        }

        // Shifts every @ImageN by one before any new @Image1 text is written, so the pointers
        // added by later steps are not shifted as well. Example: "@image2" becomes "@Image3". A
        // number too large for int is kept as written.
        anchoredPrompt = Regex.Replace(
            shot.Prompt,
            @"@[Ii]mage(?<n>\d+)",
            match =>
            {
                int image;
                return int.TryParse(match.Groups["n"].Value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out image)
                    ? "@Image" + (image + 1).ToString(CultureInfo.InvariantCulture)
                    : match.Value;
            });
        // Applies the same one-step shift to "Reference N" labels, so the text matches the path
        // list once the anchor sits in front.
        anchoredPrompt = RenumberReferenceLabels(anchoredPrompt);
        if (!string.IsNullOrWhiteSpace(randomProfile))
        {
            // This must run before NeutralizeProfileHairClauses, whose last rule repairs the ".:"
            // left behind when the profile text was followed by a colon clause. The profile has to
            // match exactly after trimming; if it does not match, the prompt is left as it is.
            anchoredPrompt = anchoredPrompt.Replace(randomProfile.Trim(),
                "@Image1 (the identity anchor); the face, hair, skin tone and identity come from @Image1, not from a text description.",
                StringComparison.Ordinal);
        }
        // The hair clauses are handled first because they contain "RANDOM IDENTITY profile", which
        // the next step would otherwise rewrite before these longer phrases could match.
        anchoredPrompt = NeutralizeProfileHairClauses(anchoredPrompt);
        anchoredPrompt = NeutralizeProfileReferences(anchoredPrompt);
        // This runs after renumbering. The number in "The first N reference(s)" comes before the
        // word, so the renumbering step did not change it.
        anchoredPrompt = FixLegacyReferenceOrder(anchoredPrompt);
        // Cuts the NEW PERSON block, from its label up to the next PHOTO REINTERPRETATION, else
        // REFERENCE ROLES, else the next blank line. The headings are searched first, so the cut
        // can span blank lines. If no end is found, the text stays as it is.
        labelEnd = anchoredPrompt.IndexOf("NEW PERSON —", StringComparison.Ordinal);
        if (labelEnd >= 0)
        {
            blockEnd = anchoredPrompt.IndexOf("PHOTO REINTERPRETATION", labelEnd, StringComparison.Ordinal);
            if (blockEnd < 0)
                blockEnd = anchoredPrompt.IndexOf("REFERENCE ROLES", labelEnd, StringComparison.Ordinal);
            if (blockEnd < 0) blockEnd = anchoredPrompt.IndexOf("\n\n", labelEnd, StringComparison.Ordinal);
            if (blockEnd > labelEnd)
                anchoredPrompt = anchoredPrompt[..labelEnd] + anchoredPrompt[blockEnd..];
        }
        anchorNote = "IDENTITY ANCHOR — @Image1 is the exact person generated in the first shot of this task. Same face, hair, skin tone and age as @Image1: match its face shape, eyes, nose, mouth, brows, hairstyle, hair length, colour, part and texture; do not lengthen, lighten, curl, straighten or restyle the hair. Ignore @Image1's clothing, pose, background, camera and crop. This is a newly generated person, not an edit of any supplied photograph. Never copy the face or hair of a source model in any other supplied image. Any grey, blank or rectangular block over or in front of a head in any supplied image is a privacy mask, not a phone, screen, card, mask or hairstyle: erase it completely and rebuild the face and hair from @Image1 at the same head position and size. Never render the block or a blank/grey face.";
        // The note goes just before PHOTO REINTERPRETATION, or before PHOTO SHOOT. When neither
        // heading is found, or the heading sits at index 0, the note is prepended instead.
        int reinterpretationStart = anchoredPrompt.IndexOf("PHOTO REINTERPRETATION", StringComparison.Ordinal);
        if (reinterpretationStart < 0) reinterpretationStart = anchoredPrompt.IndexOf("PHOTO SHOOT", StringComparison.Ordinal);
        string validatedAnchoredPrompt = reinterpretationStart <= 0
            ? anchorNote + "\n\n" + anchoredPrompt
            : anchoredPrompt[..reinterpretationStart] + anchorNote + "\n\n" + anchoredPrompt[reinterpretationStart..];

        // Inserting at index 0 keeps the path list in step with the @Image shift above.
        var refs = shot.ReferencePaths.ToList();
        refs.Insert(0, anchorPath);
        shot.ReferencePaths = refs.ToArray();
        // Without a PromptPath, the file goes to the temp folder under the stem "shot".
        identityDirectory = !string.IsNullOrWhiteSpace(shot.PromptPath)
            ? Path.GetDirectoryName(shot.PromptPath) ?? Path.GetTempPath()
            : Path.GetTempPath();
        Directory.CreateDirectory(identityDirectory!);
        string identityStem = string.IsNullOrWhiteSpace(shot.PromptPath)
            ? "shot"
            : Path.GetFileNameWithoutExtension(shot.PromptPath);
        // Example: "shot_3.prompt.txt" has the stem "shot_3.prompt", which gives
        // "shot_3.prompt-identity-anchor.prompt.txt" in the same folder. An existing file with
        // that name is overwritten.
        identityPromptPath = Path.Combine(identityDirectory!, identityStem + "-identity-anchor.prompt.txt");
        File.WriteAllText(identityPromptPath, validatedAnchoredPrompt);
        // PromptPath now points at the rewritten file, so ClientShootPromptFiles.EnsureLoaded
        // reads the anchored text when the in-memory prompt is empty.
        shot.Prompt = validatedAnchoredPrompt;
        shot.PromptPath = identityPromptPath;
        log?.Invoke("随机模特：身份锚点已注入 @Image1（" + Path.GetFileName(anchorPath) +
            "），原参考顺延一位。");
        return true;
    }

    /// <summary>
    /// Increment every "Reference N" / "References N–M" label inside the prompt by one.
    /// </summary>
    static string RenumberReferenceLabels(string prompt)
    {
        // Example: "Reference 1" becomes "Reference 2", and "References 2–3" becomes "References
        // 3–4"; the original spacing and dash are kept. Matching is case-sensitive, so a lowercase
        // "reference" is not changed.
        return Regex.Replace(prompt,
            @"\b(References?)(\s+)(\d+)(?:(\s*[-–]\s*)(\d+))?",
            match =>
            {
                int first = int.Parse(match.Groups[3].Value, NumberStyles.Integer, CultureInfo.InvariantCulture) + 1;
                if (!match.Groups[5].Success)
                    return match.Groups[1].Value + match.Groups[2].Value + first.ToString(CultureInfo.InvariantCulture);
                int last = int.Parse(match.Groups[5].Value, NumberStyles.Integer, CultureInfo.InvariantCulture) + 1;
                return match.Groups[1].Value + match.Groups[2].Value + first.ToString(CultureInfo.InvariantCulture)
                    + match.Groups[4].Value + last.ToString(CultureInfo.InvariantCulture);
            });
    }

    /// <summary>Correct reference-order wording so it names the identity anchor @Image1 first.</summary>
    static string FixLegacyReferenceOrder(string prompt)
    {
        // Only exact ordinal matches are replaced, so prompts worded differently pass through
        // unchanged.
        prompt = prompt.Replace(
            "There is no identity reference: the person comes only from the identity anchor @Image1 above",
            "The identity reference is @Image1: the person comes only from @Image1 above", StringComparison.Ordinal);
        prompt = prompt.Replace("The next reference is the selected body reference:",
            "The first reference is the identity anchor @Image1. The next reference is the selected body reference:",
            StringComparison.Ordinal);
        // Example: "The first 2 reference(s) are the target product..." becomes "The first
        // reference is the identity anchor @Image1. The next 2 reference(s) are...". The match has
        // a two-second timeout, after which Regex throws.
        return Regex.Replace(prompt,
            @"The first (\d+) reference\(s\) are the target product \(front/details\) and are product evidence only\.",
            "The first reference is the identity anchor @Image1. The next $1 reference(s) are the target product (front/details) and are product evidence only.",
            RegexOptions.None, TimeSpan.FromSeconds(2));
    }

    /// <summary>Point hair/face clauses that name the random profile at @Image1 instead.</summary>
    static string NeutralizeProfileHairClauses(string prompt)
    {
        // Each of these chained replacements is exact and ordinal, and applies only to its full
        // phrase.
        return prompt
            .Replace("paint a complete new head and hair from the profile",
                "paint a complete new head and hair from @Image1", StringComparison.Ordinal)
            .Replace("rebuild the complete head and hair from the profile",
                "rebuild the complete head and hair from @Image1", StringComparison.Ordinal)
            .Replace("Use the profile's hair and natural makeup.",
                "Use @Image1's hair and natural makeup.", StringComparison.Ordinal)
            .Replace("Hair comes from the profile; makeup colours come from",
                "Hair comes from @Image1; makeup colours come from", StringComparison.Ordinal)
            .Replace("same face and hair as the RANDOM IDENTITY profile",
                "same face and hair as @Image1", StringComparison.Ordinal)
            .Replace("face only from the RANDOM IDENTITY profile; hair also comes from the profile",
                "face only from @Image1; hair also comes from @Image1", StringComparison.Ordinal)
            .Replace("keep the RANDOM IDENTITY profile's hair and natural makeup identical",
                "keep @Image1's hair and natural makeup identical", StringComparison.Ordinal)
            .Replace("not from a text description.: identity only. Use this exact face",
                "not from a text description. Identity only: use this exact face", StringComparison.Ordinal);
    }

    /// <summary>Replace the remaining "RANDOM IDENTITY" wording with the identity anchor @Image1.</summary>
    static string NeutralizeProfileReferences(string prompt)
    {
        // The "profile below" form is replaced before the shorter "profile" form; otherwise a
        // stray "below" would remain after "@Image1".
        return prompt
            .Replace("RANDOM IDENTITY profile below", "identity anchor @Image1", StringComparison.Ordinal)
            .Replace("RANDOM IDENTITY profile", "identity anchor @Image1", StringComparison.Ordinal)
            .Replace("RANDOM IDENTITY LOCK", "IDENTITY LOCK", StringComparison.Ordinal)
            .Replace("RANDOM IDENTITY — @Image1", "IDENTITY ANCHOR — @Image1", StringComparison.Ordinal);
    }

    internal static bool PathEquals(string left, string right)
    {
        // Compares resolved full paths, ignoring case on Windows only. If either path cannot be
        // resolved, it falls back to a case-insensitive comparison of the raw strings.
        try { return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal); }
        catch { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
    }
}
