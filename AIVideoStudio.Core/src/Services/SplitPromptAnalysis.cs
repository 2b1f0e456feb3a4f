using System.Text;
using System.Text.RegularExpressions;

namespace AIVideoStudio.Core.Services;

public static class SplitPromptAnalysis
{
    // The section headings both single-pass prompts use, in reading order — and the order the
    // merge writes them out in, so the wardrobe section always comes before the screenplay's
    // description of what the person does.
    public const string ObjectiveHeading = "Objective";
    public const string NotesHeading = "Reference Material Notes";
    public const string AppearanceHeading = "Character Appearance";
    public const string ClothingHeading = "Clothing Details";
    public const string AccessoriesHeading = "Accessories and Items";
    public const string MovementHeading = "Movement and Timing";
    public const string SceneHeading = "Original Scene and Lighting";
    public const string NewSceneHeading = "NEW SCENE AND LIGHTING";
    public const string DurationHeading = "Duration and Audio";
    public const string FinalHeading = "Final Result";

    /// <summary>
    /// Merge treats a heading as owned by the wardrobe pass only when it is listed here.
    /// </summary>
    public static readonly string[] WardrobeSections =
    {
        ObjectiveHeading, NotesHeading, AppearanceHeading, ClothingHeading, AccessoriesHeading,
    };

    public static readonly string[] ScreenplaySections =
    {
        MovementHeading, SceneHeading, NewSceneHeading, DurationHeading, FinalHeading,
    };

    /// <summary>
    /// Only headings listed here ever open a section in ParseSections, so a new heading must be
    /// added here as well as to one of the two lists above.
    /// </summary>
    public static readonly string[] MergeOrder =
    {
        ObjectiveHeading, NotesHeading, AppearanceHeading, ClothingHeading, AccessoriesHeading,
        MovementHeading, SceneHeading, NewSceneHeading, DurationHeading, FinalHeading,
    };

    // Tells each pass which material it actually has and which sections it may write.
    public const string WardrobeScopeSuffix = """


        SCOPE FOR THIS CALL - you are given the person's PHOTOGRAPHS ONLY (no video, no frames):
        Write ONLY these four sections, in this order: `Objective` (one sentence: replace the performer in the reference video with the person from the attached photographs), `Character Appearance`, `Clothing Details` and `Accessories and Items`.
        Do NOT write Movement and Timing, Original Scene and Lighting (or NEW SCENE AND LIGHTING), Duration and Audio, or Final Result. Do NOT describe the reference video's scene, background, light, camera, framing, actions or timing.
        Every garment, shoe, bag, belt and accessory in `Clothing Details` comes from the outfit photograph(s) only - never from a video, never from the appearance image, and never from what you imagine the performer in the video might wear.
        """;

    /// <summary>
    /// Both scope suffixes begin with two newlines, so they sit a blank line below whatever text
    /// they follow.
    /// </summary>
    public const string ScreenplayScopeSuffix = """


        SCOPE FOR THIS CALL - you are given the reference VIDEO ONLY (no photographs of the person at all):
        Write ONLY these sections: `Movement and Timing`, `Original Scene and Lighting` (use `NEW SCENE AND LIGHTING` instead when the caller's template asks for a newly designed scene), `Duration and Audio` and `Final Result`.
        Do NOT write Character Appearance, Clothing Details or Accessories and Items.
        NEVER describe clothing: not one garment, shoe, bag, belt or accessory may be named, described or hinted at - the wardrobe is decided by a different call which never sees this video. Write `the person` (or `the presenter`) instead of describing what they are wearing.
        Inspect actual hard cuts and cover the ENTIRE video through its final frame. Give one numbered SHOT with start/end timestamps per real camera cut, including very short ending shots. Never invent a cut or evenly divide the duration. Record hand trajectories, gaze, body turns and visible action props only when observed. Distinguish a phone from a drink cup; if uncertain, say unclear handheld object rather than guessing. Do not infer a terrace, shop or location from wardrobe or style. For edit tasks the attached video is authoritative if any written observation conflicts with it.
        """;

    /// <summary>
    /// Assemble the A 趟 (wardrobe/identity) text and the B 趟 (action/scene) text into one
    /// compilation analysis - **concatenation, not a merge**.
    ///
    /// Both texts are trimmed and kept whole, A first, separated by a blank line; neither is
    /// parsed into sections. A pass with no text is left out and reported through
    /// <paramref name="notes"/>.
    /// </summary>
    public static string MergeCompilation(string? wardrobeText, string? screenplayText,
        out IReadOnlyList<string> notes)
    {
        // Null and whitespace-only passes both count as missing; with both missing the result is a
        // lone newline and notes holds two entries.
        var wardrobe = (wardrobeText ?? "").Trim();
        var screenplay = (screenplayText ?? "").Trim();
        var missing = new List<string>();
        if (wardrobe.Length == 0) missing.Add("A 趟（服装/身份）没有正文");
        if (screenplay.Length == 0) missing.Add("B 趟（表演/场景）没有正文");
        notes = missing;

        var joined = new List<string>();
        if (wardrobe.Length > 0) joined.Add(wardrobe);
        if (screenplay.Length > 0) joined.Add(screenplay);
        // Example: `A` and `B` give `A\n\nB\n`; the result always ends in exactly one newline.
        return string.Join("\n\n", joined) + "\n";
    }

    /// <summary>
    /// A segment-by-segment wardrobe plan taken from the A 趟 text.
    ///
    /// The `Clothing Details` section (or the whole text when that section is absent) is read for
    /// `Outfit N (from @ImageM):` blocks; each block is summarised to a few garments, and the i-th
    /// outfit is paired with the i-th entry of <paramref name="photoIndices"/>, written as
    /// `@Image{index}`. When the counts differ, a closing line says how to handle the extra looks
    /// or the extra photographs.
    ///
    /// Safety properties callers can rely on:
    /// - NEVER renumbers, edits or invents anything. It only reads; with no text, no photo
    ///   indices or no outfit headings it returns null.
    /// - Tokens are only ever written as `@Image{N}` for an N the caller passed in.
    /// - Each line is a garment SUMMARY (label: terse description), never the full outfit line.
    /// </summary>
    public static string? BuildLookPlan(string? analysisBody, IReadOnlyList<int> photoIndices)
    {
        if (string.IsNullOrWhiteSpace(analysisBody) || photoIndices.Count == 0) return null;
        // Without a Clothing Details heading the whole text is scanned, so outfit headings
        // anywhere in it count.
        var clothing = SectionBody(analysisBody!, ClothingHeading) ?? analysisBody!;
        var lines = clothing.Replace("\r\n", "\n").Split('\n');
        var outfits = new List<string>();
        var current = new List<string>();
        var inOutfit = false;
        void Flush()
        {
            // A heading with nothing under it yields no outfit, so every later outfit moves up one
            // photograph in the pairing.
            if (inOutfit && current.Count > 0) outfits.Add(SummariseOutfit(current));
            current.Clear();
        }
        foreach (var line in lines)
        {
            // The @ImageM in the heading is never read; outfits are paired with photoIndices
            // purely by position.
            var outfitHeading = OutfitHeading.Match(line);
            if (outfitHeading.Success)
            {
                Flush();
                inOutfit = true;
                var inline = line[(outfitHeading.Index + outfitHeading.Length)..].Trim();
                if (inline.Length > 0) current.Add(inline);
                continue;
            }
            // A section after the last outfit block (`Accessories and Items`) must end it, or a
            // later heading's colon-labelled entries would leak into the outfit statement.
            if (inOutfit && EndsBlock(line)) { Flush(); inOutfit = false; continue; }
            // Lines before the first outfit heading are ignored.
            if (inOutfit) current.Add(line);
        }
        Flush();
        if (outfits.Count == 0) return null;

        var sb = new StringBuilder();
        sb.Append(
            "SEGMENT PLAN - one outfit per segment of the reference video, in this order. The person is ");
        sb.Append(
            "the SAME one in every segment (her face and her hair never change); what changes from ");
        sb.Append(
            "segment to segment is ONLY the outfit, and it changes exactly where the reference video ");
        sb.Append(
            "changes it. Each line below is the outfit of the photograph named on it, so use that ");
        sb.Append(
            "photograph for that segment and do not shuffle them. Some of those photographs show the ");
        sb.Append(
            "same outfit twice inside one picture (a full-length view plus a close-up): read the ");
        sb.Append(
            "garment, ignore the layout, and never count the panels as two people or two outfits.\n");
        // One line per segment: the i-th outfit block is paired with the i-th attached photograph.
        var n = Math.Min(outfits.Count, photoIndices.Count);
        // Only min(outfits, photos) segment lines are written. Example: 3 outfits and photoIndices
        // [2, 5] give SEGMENT 1 @Image2 and SEGMENT 2 @Image5, and the third look gets only the
        // note below.
        for (var i = 0; i < n; i++)
            sb.Append($"· SEGMENT {i + 1} wears @Image{photoIndices[i]} = {outfits[i]}\n");
        if (outfits.Count > photoIndices.Count)
        {
            // More looks than attached photographs: the later looks reuse the last photograph.
            sb.Append(
                $"· (The reference video has {outfits.Count} looks but only {photoIndices.Count} outfit ");
            sb.Append(
                "photographs are attached: use the ones above in order, and for any further look repeat ");
            sb.Append("the LAST of them. Never invent a garment that is in none of them.)\n");
        }
        else if (photoIndices.Count > outfits.Count)
        {
            sb.Append(
                $"· (Only {outfits.Count} outfits are described above; the remaining attached outfit ");
            sb.Append(
                "photographs are still yours to use for the later segments, in the same order.)\n");
        }
        return sb.ToString();
    }

    // An outfit block heading such as `Outfit 2 (from @Image3):`.
    private static readonly Regex OutfitHeading = new(
        @"^\s*Outfit\s+\d+\s*\(?\s*(?:from\s*)?@Image\s*\d+\s*\)?\s*:",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// A label is 2 to 23 letters, spaces, /, ' or -, starting with a letter, after an optional -,
    /// * or • bullet. Labels with digits, and lines with nothing after the colon, never match.
    /// </summary>
    private static readonly Regex ItemLine = new(
        @"^\s*[-*•]?\s*(?<label>[A-Za-z][A-Za-z /'-]{1,22}):\s*(?<value>.+)$");

    /// <summary>
    /// The summarised garments of one outfit block. The order names the main pieces first
    /// (top/dress) - so when the cap below bites it costs the accessories, not the silhouette.
    ///
    /// Cap at four. For each category the first `Label: value` line whose label matches it and
    /// is not already listed is taken.
    /// </summary>
    private static string SummariseOutfit(IReadOnlyList<string> lines)
    {
        var items = new List<string>();
        // A category takes a label equal to it or containing it, so `top` can take an `Outer top`
        // line. The duplicate check then sends the `outer top` category on to later lines.
        foreach (var category in new[]
                 {
                     "top", "outer top", "inner top", "dress", "bottoms", "skirt", "trousers",
                     "shoes", "boots", "bag", "belt",
                 })
        {
            foreach (var line in lines)
            {
                var match = ItemLine.Match(line);
                // Once four items are held every line is skipped, and the count check below ends
                // the outer loop.
                if (!match.Success || items.Count >= 4) continue;
                var label = match.Groups["label"].Value.Trim();
                if (!label.Equals(category, StringComparison.OrdinalIgnoreCase)
                    && !label.Contains(category, StringComparison.OrdinalIgnoreCase)) continue;
                // Keeps one label from being listed under two categories, e.g. `Skirt/trousers`
                // matching both `skirt` and `trousers`.
                if (items.Any(p => p.StartsWith(label + ":", StringComparison.OrdinalIgnoreCase))) continue;
                items.Add(label + ": " + Shorten(match.Groups["value"].Value));
                break;
            }

            if (items.Count >= 4) break;
        }

        // The parse found nothing (headings in another language, or a format change): fall back
        // to the gist of the block itself rather than sending the plan out without an outfit.
        if (items.Count == 0)
            return Shorten(string.Join(" ", lines).Trim(), max: 120);
        return string.Join("; ", items);
    }

    private static string Shorten(string value, int max = 60)
    {
        // Shorten EVERY item, not just the fallback, so the plan stays compact.
        var text = value.Replace("\n", " ").Trim();
        // The first clause is the silhouette ("Dark taupe trench, single-breasted, belted");
        // everything past a comma is construction detail that does not decide which
        // photograph the model reaches for.
        var comma = text.IndexOf(',');
        // Example: in `Dark taupe trench, single-breasted, belted` the first comma is at index 17,
        // leaving `Dark taupe trench`. A comma before index 12 does not cut, so `Navy, wool coat`
        // stays whole.
        if (comma >= 12) text = text[..comma];
        // A cut can leave an unclosed bracket dangling; drop it from the opening bracket on.
        text = DropOpenParen(text).TrimEnd('.', ';', ' ', '(');
        if (text.Length <= max) return text;
        var cut = text[..max];
        var space = cut.LastIndexOf(' ');
        // Backs up to the last space only when it lies at or past 60% of max (36 of 60, 72 of
        // 120); otherwise the word is cut mid-way.
        if (space >= max * 6 / 10) cut = cut[..space];
        return DropOpenParen(cut).TrimEnd(',', '.', ';', ' ', '(');
    }

    /// <summary>
    /// Drops everything from the first '(' when no ')' follows it; a '(' at index 0 is left alone.
    /// Example: `Black midi dress (knee` becomes `Black midi dress `.
    /// </summary>
    private static string DropOpenParen(string text)
        => text.IndexOf('(') > 0 && !text[text.IndexOf('(')..].Contains(')')
            ? text[..text.IndexOf('(')]
            : text;

    /// <summary>Body of one named section, up to the next recognised heading - or null.</summary>
    private static string? SectionBody(string body, string heading)
    {
        var lines = body.Replace("\r\n", "\n").Split('\n');
        var buffer = new StringBuilder();
        var inside = false;
        foreach (var line in lines)
        {
            // The heading is matched case-insensitively, and text after its colon on the same line
            // starts the body.
            if (line.TrimStart().StartsWith(heading + ":", StringComparison.OrdinalIgnoreCase))
            {
                inside = true;
                buffer.AppendLine(line[(line.IndexOf(':') + 1)..]);
                continue;
            }
            if (!inside) continue;
            // Outfit headings fail IsSectionHeading, so they stay inside the body; the first
            // heading-like line after the heading that is not a garment entry ends it.
            if (EndsBlock(line)) break;
            buffer.AppendLine(line);
        }
        var text = buffer.ToString().Trim();
        return text.Length == 0 ? null : text;
    }

    // A known heading, or a heading-like line that is not a `Label: value` garment entry.
    private static bool EndsBlock(string line)
        => MatchHeading(line) is not null || (IsSectionHeading(line) && !ItemLine.IsMatch(line));

    /// <summary>
    /// A line that opens a `Label:` section: not a bullet (`-`, `·`, `*`), a colon between the
    /// 3rd and 40th character, and only letters, digits, spaces, `&amp;` or `/` before it.
    /// </summary>
    private static bool IsSectionHeading(string line)
    {
        // Example: `Clothing Details:` and an unbulleted `Shoes:` both pass. `Outfit 1 (from
        // @Image2):` fails on its brackets and @, and `- Top:` fails as a bullet.
        var trimmed = line.TrimStart();
        if (trimmed.Length == 0 || trimmed.StartsWith("-") || trimmed.StartsWith("·")
            || trimmed.StartsWith("*")) return false;
        var colon = trimmed.IndexOf(':');
        if (colon < 3 || colon > 40) return false;
        return trimmed[..colon].All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '&' || c == '/');
    }

    /// <summary>
    /// Build the merged screenplay sheet from the two single-pass answers (`04-A` wardrobe, `04-B`
    /// screenplay). Sections are matched by their exact **name**, order-agnostically, and written
    /// out in <see cref="MergeOrder"/>.
    ///
    /// Precedence per section, in descending order of authority:
    /// 1. the pass that owns the section (wardrobe → A, screenplay → B);
    /// 2. a non-empty version from the other pass (covers a missing or refused section);
    /// 3. nothing at all.
    ///
    /// Filled-in and discarded duplicates are reported through <paramref name="dropped"/>. When the
    /// merge yields less than a tenth of the input, the two texts are concatenated instead.
    /// </summary>
    public static string Merge(string? wardrobeText, string? screenplayText,
        out IReadOnlyList<string> dropped)
    {
        var wardrobe = ParseSections(wardrobeText);
        var screenplay = ParseSections(screenplayText);
        var dropped0 = new List<string>();
        var result = new StringBuilder();

        foreach (var heading in MergeOrder)
        {
            // Ownership is membership in WardrobeSections; every other heading, NEW SCENE AND
            // LIGHTING included, goes to the screenplay pass.
            var ownedByA = WardrobeSections.Contains(heading, StringComparer.Ordinal);
            var (primary, secondary) = ownedByA ? (wardrobe, screenplay) : (screenplay, wardrobe);
            if (primary.TryGetValue(heading, out var body))
                result.Append(heading).Append(": ").Append(body.Trim()).Append("\n\n");
            else if (secondary.TryGetValue(heading, out var fallback))
            {
                result.Append(heading).Append(": ").Append(fallback.Trim()).Append("\n\n");
                dropped0.Add(heading + "（由另一趟补）");
            }
            // When both passes wrote the section, only the owner's copy is written and the other
            // is merely reported.
            if (secondary.ContainsKey(heading) && primary.ContainsKey(heading))
                dropped0.Add(heading + "（另一趟的重复内容已丢弃）");
        }

        dropped = dropped0;

        var merged = result.ToString().Trim();
        // Sizes are taken after trimming. Two empty inputs never fall back, because combined is
        // then zero.
        var combined = (wardrobeText?.Trim().Length ?? 0) + (screenplayText?.Trim().Length ?? 0);
        // A merge that produced almost nothing from non-trivial inputs is a parse failure, not a
        // signal to submit two fragments - concatenate instead and say so.
        if (combined > 0 && merged.Length < combined / 10)
        {
            // Example: inputs of 3,000 and 2,000 characters fall back when the merge yields fewer
            // than 500.
            var fallback = MergeCompilation(wardrobeText, screenplayText, out var notes);
            // The fallback note follows any per-section notes, and MergeCompilation's missing-pass
            // notes follow it.
            dropped0.Add($"按节名合并只得到 {merged.Length} 字符（源 {combined}），已退回直接拼接");
            dropped0.AddRange(notes);
            dropped = dropped0;
            return fallback;
        }

        // Also reached when the inputs total under ten characters, since combined / 10 is then 0;
        // with no recognised section the result is then just a newline.
        return merged.TrimEnd() + "\n";
    }

    /// <summary>
    /// Split a sheet into `Heading: body` sections. Only the known headings in
    /// <see cref="MergeOrder"/> open a section; everything between headings belongs to the
    /// preceding one, and empty sections are left out.
    /// </summary>
    public static Dictionary<string, string> ParseSections(string? text)
    {
        // Keys are the exact MergeOrder spellings and matching is case-sensitive, so a `clothing
        // details:` line opens no section and stays in the section before it.
        var sections = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(text)) return sections;
        var lines = text.Replace("\r\n", "\n").Split('\n');
        string? current = null;
        var buffer = new StringBuilder();

        void Flush()
        {
            if (current is null) return;
            var body = buffer.ToString().Trim();
            // A heading that appears twice keeps the body of its last non-empty occurrence.
            if (body.Length > 0) sections[current] = body;
            buffer.Clear();
        }

        foreach (var raw in lines)
        {
            var heading = MatchHeading(raw);
            if (heading is not null)
            {
                Flush();
                current = heading;
                var inline = raw[(raw.IndexOf(':') + 1)..].Trim();
                // Text on the heading line is joined to the next lines with a space, not a
                // newline.
                if (inline.Length > 0) buffer.Append(inline).Append(' ');
                continue;
            }
            // Any line that is not a known heading, `Word:` lines included, becomes body text of
            // the current section.
            buffer.Append(raw).Append('\n');
        }

        Flush();
        return sections;
    }

    // A line that starts (after any indentation) with one of the MergeOrder headings followed by a
    // colon, compared ordinally, so stray `Word:` lines inside a body can never open a section.
    private static string? MatchHeading(string line)
    {
        var trimmed = line.TrimStart();
        if (!trimmed.Contains(':')) return null;
        foreach (var heading in MergeOrder)
        {
            // The colon must follow the heading directly, so `Objective notes:` does not count as
            // `Objective`.
            if (trimmed.StartsWith(heading + ":", StringComparison.Ordinal)) return heading;
        }
        return null;
    }

    // ---------------------------------------------------------------------
    // Multi-frame and two-pass helpers (all PURE; no I/O).
    // ---------------------------------------------------------------------

    /// <summary>
    /// Timestamps to sample. Evenly-spaced mid-interval times: the same clip always yields the
    /// same numbers. An unknown duration still yields that many frame slots.
    /// </summary>
    public static double[] SampleTimes(double durationSeconds, int frameCount)
    {
        // frameCount is forced into 1..8: zero or negative asks for one frame, anything above 8
        // for eight.
        var count = Math.Clamp(frameCount, 1, 8);
        var times = new double[count];
        if (durationSeconds <= 0d)
        {
            // These times ignore the clip length: eight frames ask for 1 s through 8 s.
            for (var i = 0; i < count; i++) times[i] = i + 1; // duration unknown: 1s,2s,3s...
            return times;
        }
        for (var i = 0; i < count; i++)
            times[i] = Math.Round(durationSeconds * (i + 0.5) / count, 3);
        return times;
    }

    /// <summary>
    /// One `AnalysisMedia.Image` per extracted frame. The caption names the timestamp so the
    /// description can refer to real frames.
    /// `<paramref name="times"/>` must be the SAME array `SampleTimes` returned.
    /// </summary>
    public static IReadOnlyList<AnalysisMedia> BuildFrameMedia(
        IReadOnlyList<string> framePaths, IReadOnlyList<double> times)
    {
        var media = new List<AnalysisMedia>(framePaths.Count);
        for (var i = 0; i < framePaths.Count; i++)
        {
            // A path with no matching time is labelled t=0. The format prints 1.25 as 1.25 and 3
            // as 3.0.
            var t = i < times.Count ? times[i] : 0d;
            media.Add(AnalysisMedia.Image(framePaths[i],
                $"frame of the reference video at t={t:0.0###}s"));
        }
        return media;
    }

    /// <summary>
    /// User text for the screenplay pass: the known length stated as a fact (only when it is
    /// known), the material this call has (the whole video or its sampled frames), and the rule
    /// that nothing about clothing may be written.
    /// </summary>
    public static string BuildScreenplayUserText(double durationSeconds, int frameCount, bool wholeVideo)
    {
        // frameCount appears only in the sampled-frames wording; with wholeVideo it has no effect.
        var material = wholeVideo
            ? "the reference video itself"
            : $"{frameCount} frames sampled from the reference video, each labelled with its own timestamp";
        // A zero or negative duration leaves out the length sentence, so 0.0 seconds is never
        // stated as a fact.
        var lengthFact = durationSeconds > 0
            ? $"Authoritative fact: the reference video is exactly {durationSeconds:F1} seconds long. "
              + "Use this number in the Duration section; do not guess the length from the frames.\n\n"
            : "";

        return lengthFact
            + $"MATERIAL ORDER - this call has NO photographs of any person: the only material is {material}.\n"
            + "Write the performance, the scene, the camera and the timing from it, and NOTHING about clothing: do not name, describe or hint at any garment, shoe, bag, belt or accessory - the wardrobe is decided by a different call that never sees this video. Say `the person` or `the presenter` instead.";
    }

    /// <summary>
    /// The screenplay-pass instruction for a **compilation**: several stages in one file, each a
    /// different look for the same model. Adds the length cap, the shot table read from the file
    /// and the operator's notes when they are given.
    /// </summary>
    public static string BuildCompilationScreenplayUserText(double timelineSeconds,
        string? shotTable, string? userNotes, double maxSeconds)
    {
        // Passes 0 frames with wholeVideo set, so the base text always names the whole video and
        // states timelineSeconds only when positive.
        var text = BuildScreenplayUserText(timelineSeconds, 0, wholeVideo: true);
        text += "\n\nThis clip is a COMPILATION: it moves through more than one look or stage, "
             + "one after another. Describe the stages in order, with the moment each one starts "
             + "and ends, and never merge two stages into one description.";
        // A zero or negative cap adds no length limit.
        if (maxSeconds > 0)
        {
            text += "\nThe finished clip may be at most " + maxSeconds.ToString("F1") + " seconds - "
                 + "never describe a stage beyond that.";
        }
        if (!string.IsNullOrWhiteSpace(shotTable))
            text += "\n\nThe shot boundaries read from the file (use them; do not invent cuts):"
                  + "\n" + shotTable!.Trim();
        // Operator notes ride along at the end.
        if (!string.IsNullOrWhiteSpace(userNotes))
            text += "\n\nOperator notes: " + userNotes!.Trim();
        return text;
    }
}
