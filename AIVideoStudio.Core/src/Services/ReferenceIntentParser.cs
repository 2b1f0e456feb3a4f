/*
 * Turns free-text model answers into structured values. Parse reads the "Cast", "Demonstrated
 * item", "Put on" and "Shot structure" sections of the Pass B text into one ReferenceIntent.
 * ParseOurPictureKinds and ParseOurPicturePeople read Pass A's "Our pictures" section into lists
 * where position i − 1 holds image i, so images that are skipped still keep their place.
 * ParsePutOnAnswer pulls a time out of a PUT_ON answer. Section finds each heading's body, and it
 * is the only step that depends on the case of the heading's shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class ReferenceIntentParser
{
    /// <summary>
    /// Matches "person 3", "Person#2" or "person3"; group 1 holds the digits.
    /// </summary>
    private static readonly Regex PersonNumber = new(@"person\s*#?\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A line starting "image N" and then a colon, dot, hyphen, en dash or em dash; "rest" is the
    /// text after it, trimmed. "Image 2 - product jacket" gives index 2 and rest "product jacket".
    /// </summary>
    private static readonly Regex PictureLine = new(
        @"^\s*image\s*#?\s*(\d+)\s*[:.\-–—]\s*(?<rest>.+?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Without IgnoreCase the name must start with a capital letter, then hold 2 to 40 letters or
    /// spaces, then a colon. So a line like "Note: see above" has heading shape too.
    /// </summary>
    private static readonly Regex HeadingLine = new(
        @"^(?<name>[A-Z][A-Za-z ]{2,40}?)\s*:\s*(?<inline>.*)$",
        RegexOptions.Compiled);

    // Largest `personN` in the cast block; "nobody" / "no people" / "no person" mean 0; a bare mention means 1.
    public static ReferenceIntent Parse(string passBText)
    {
        // Empty input returns the model with its default values.
        var intent = new ReferenceIntent();
        if (string.IsNullOrWhiteSpace(passBText)) return intent;

        var cast = Section(passBText, "cast");
        if (cast is not null)
        {
            // Zero, and numbers too large for int (TryParse fails and gives 0), are dropped.
            // "person1 with person3" gives a cast of 3.
            var numbers = PersonNumber.Matches(cast)
                .Select(m => int.TryParse(m.Groups[1].Value, out var n) ? n : 0)
                .Where(n => n > 0)
                .ToList();
            // The checks run in this order because "no people" also contains "people"; with the
            // bare-mention check first it would count as 1.
            if (numbers.Count > 0)
                intent.CastCount = numbers.Max();
            else if (Regex.IsMatch(cast, @"\b(nobody|no people|no person)\b", RegexOptions.IgnoreCase))
                intent.CastCount = 0;
            else if (Regex.IsMatch(cast, @"\b(man|woman|person|people|girl|boy)\b", RegexOptions.IgnoreCase))
                intent.CastCount = 1;
        }

        var item = Section(passBText, "demonstrated item");
        if (item is not null)
        {
            // The first line whose kind is recognised and is not "person" wins. A "none" line ends
            // the search and leaves DemonstratedKind unset.
            foreach (var raw in item.Split('\n'))
            {
                var candidate = raw.Trim().TrimStart('·', '-', '*').Trim();
                if (candidate.Length == 0) continue;
                if (Regex.IsMatch(candidate, @"^\s*none\b", RegexOptions.IgnoreCase)) break;
                var kind = ItemKinds.Normalize(candidate);
                if (kind is not null && kind != "person")
                {
                    intent.DemonstratedKind = kind;
                    break;
                }
            }
        }

        var putOn = Section(passBText, "put on");
        // Without Multiline, "^" here means the start of the whole body, so "none" is only skipped
        // when it opens the section.
        if (putOn is not null && !Regex.IsMatch(putOn, @"worn\s+from\s+the\s+start|not\s+shown|^\s*none\b", RegexOptions.IgnoreCase))
        {
            // A range needs no unit: "from 1.5 to 2.8" gives "1.5-2.8s". A lone number must carry
            // a unit, so "at 2" sets nothing but "at 2s" gives "2s".
            var range = Regex.Match(putOn, @"(\d+(?:\.\d+)?)\s*(?:-|–|—|to)\s*(\d+(?:\.\d+)?)\s*(?:seconds|second|s\b)?", RegexOptions.IgnoreCase);
            if (range.Success) intent.PutOnMoment = range.Groups[1].Value + "-" + range.Groups[2].Value + "s";
            else
            {
                var single = Regex.Match(putOn, @"(\d+(?:\.\d+)?)\s*(?:seconds|second|s\b)", RegexOptions.IgnoreCase);
                if (single.Success) intent.PutOnMoment = single.Groups[1].Value + "s";
            }
        }

        var structure = Section(passBText, "shot structure");
        if (structure is not null)
        {
            // Entries are split on newlines and semicolons. Only entries that open with a numeric
            // range, such as "0-2.5 close-up", are kept, with the rest of their text unchanged.
            foreach (var raw in structure.Split(new[] { '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var clean = raw.Trim().TrimStart('·', '-', '*').Trim();
                if (Regex.IsMatch(clean, @"^\d+(?:\.\d+)?\s*(?:-|–|—|to)\s*\d+(?:\.\d+)?"))
                    intent.ShotStructure.Add(clean);
            }
        }

        return intent;
    }

    // Pass A's "Our pictures" list, one kind per listed image, in listed order. A
    // line whose kind is not recognised, and any missing number, counts as a person.
    public static IReadOnlyList<string> ParseOurPictureKinds(string? passAText)
    {
        if (string.IsNullOrWhiteSpace(passAText)) return Array.Empty<string>();
        var section = Section(passAText, "our pictures");
        if (section is null) return Array.Empty<string>();

        // If an image number is listed twice, the later line overwrites the earlier one.
        var byIndex = new Dictionary<int, string>();
        var highest = 0;
        foreach (var raw in section.Split('\n'))
        {
            var line = PictureLine.Match(raw);
            if (!line.Success || !int.TryParse(line.Groups[1].Value, out var index) || index <= 0) continue;
            var rest = line.Groups["rest"].Value;
            // "person" forces the person kind only when "product" is absent. "person 2 holding
            // product bag" goes to ItemKinds.Normalize instead.
            var kind = Regex.IsMatch(rest, @"\bperson\b", RegexOptions.IgnoreCase) && !Regex.IsMatch(rest, @"\bproduct\b", RegexOptions.IgnoreCase)
                ? "person"
                : ItemKinds.Normalize(rest);
            byIndex[index] = kind ?? "person";
            highest = Math.Max(highest, index);
        }

        if (highest == 0) return Array.Empty<string>();
        var result = new List<string>(highest);
        // Gaps are filled: lines for images 1 and 3 only give [kind1, "person", kind3].
        for (var i = 1; i <= highest; i++) result.Add(byIndex.TryGetValue(i, out var kind) ? kind : "person");
        return result;
    }

    // The same "Our pictures" list, one entry per listed image: the number of a
    // leading "person N". Zero means a product, no number, or an unlisted image.
    public static IReadOnlyList<int> ParseOurPicturePeople(string? passAText)
    {
        if (string.IsNullOrWhiteSpace(passAText)) return Array.Empty<int>();
        var section = Section(passAText, "our pictures");
        if (section is null) return Array.Empty<int>();

        var byIndex = new Dictionary<int, int>();
        var highest = 0;
        foreach (var raw in section.Split('\n'))
        {
            var line = PictureLine.Match(raw);
            if (!line.Success || !int.TryParse(line.Groups[1].Value, out var index) || index <= 0) continue;
            byIndex[index] = PersonRoleNumberOf(line.Groups["rest"].Value);
            highest = Math.Max(highest, index);
        }

        if (highest == 0) return Array.Empty<int>();
        var result = new List<int>(highest);
        // Lines for images 1 (person 2) and 3 give [2, 0, 0].
        for (var i = 1; i <= highest; i++) result.Add(byIndex.TryGetValue(i, out var person) ? person : 0);
        return result;
    }

    /// <summary>
    /// "product" anywhere gives 0; otherwise "person N" must open the text. "person 2 in red" gives
    /// 2, "the person 2" gives 0.
    /// </summary>
    private static int PersonRoleNumberOf(string rest)
    {
        if (Regex.IsMatch(rest, @"\bproduct\b", RegexOptions.IgnoreCase)) return 0;
        var match = PersonRoleNumberRegex.Match(rest);
        return match.Success && int.TryParse(match.Groups[1].Value, out var n) && n > 0 ? n : 0;
    }

    private static readonly Regex PersonRoleNumberRegex = new(@"^\s*person\s*#?\s*(\d+)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // "PUT_ON: 1.2-2.5" → "1.2-2.5s", "PUT_ON: 1.7" → "1.7s". An answer without a
    // PUT_ON time gives null.
    public static string? ParsePutOnAnswer(string? answer)
    {
        if (string.IsNullOrWhiteSpace(answer)) return null;
        // Line endings are made uniform before matching.
        var text = answer.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        // The range is tried first; the single-number pattern would match "PUT ON 1.2 to 2.5" and
        // keep only "1.2s".
        var marker = Regex.Match(text, @"PUT[_ ]?ON\s*:?\s*(\d+(?:\.\d+)?)\s*(?:-|–|—|to)\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
        if (marker.Success) return marker.Groups[1].Value + "-" + marker.Groups[2].Value + "s";
        var single = Regex.Match(text, @"PUT[_ ]?ON\s*:?\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
        return single.Success ? single.Groups[1].Value + "s" : null;
    }

    // The body of one named heading from structured reference analysis: the lines
    // after the heading up to the next known heading.
    private static string? Section(string text, string heading)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The name is compared to the heading ignoring case, and the first match wins. The body
        // runs to the next line of heading shape, whatever its name, and any text after the colon
        // becomes the first body line. A heading with nothing under it returns an empty string,
        // not null.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        int start = -1;
        string? inline = null;

        for (var i = 0; i < lines.Length; i++)
        {
            var match = HeadingLine.Match(lines[i]);
            if (!match.Success || !string.Equals(match.Groups["name"].Value.Trim(), heading, StringComparison.OrdinalIgnoreCase)) continue;
            start = i + 1;
            var rest = match.Groups["inline"].Value.Trim();
            if (rest.Length > 0) inline = rest;
            break;
        }
        if (start < 0) return null;

        var body = new List<string>();
        if (inline is not null) body.Add(inline);
        for (var i = start; i < lines.Length; i++)
        {
            if (HeadingLine.IsMatch(lines[i])) break;
            body.Add(lines[i]);
        }
        return string.Join('\n', body);
    }
}
