/*
 * Turns a user's choice of accessories to remove from a source video into prompt text. The choice
 * combines fixed VideoAccessory values with free-text custom items. Labels and EnglishLabelsFor
 * map the enum values to Chinese or English nouns and merge in custom items parsed by ParseCustom,
 * removing case-insensitive duplicates. AnalysisInstructions and Compose wrap the Chinese labels
 * in instruction clauses. NamesRemovedItem, RemovalText and CaptionWords check other item names
 * and caption words against English removal labels through RemovedNounTable and the whole-word
 * matcher Names. All shared state is static read-only tables.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class VideoAccessoryRemoval
{
    /// <summary>
    /// Same text as the literal prefix written by AnalysisInstructions, which does not build its
    /// string from this constant, so the two must be changed together.
    /// </summary>
    public const string AnalysisMarker = "USER_SELECTED_ACCESSORY_REMOVAL";
    /// <summary>
    /// Order matters: TranslateCustom returns the first entry whose Chinese text occurs in the
    /// item, so "背包" sits before "包" and a backpack item becomes "backpack" rather than "bag".
    /// </summary>
    private static readonly (string Chinese, string English)[] CustomTranslations =
    {
        ("墨镜", "sunglasses"), ("太阳镜", "sunglasses"),
        ("耳机", "headphones"), ("耳环", "earrings"), ("耳钉", "earrings"), ("耳坠", "earrings"), ("耳夹", "earrings"),
        ("手链", "bracelet"), ("手镯", "bracelet"), ("手表", "watch"), ("戒指", "ring"), ("指环", "ring"),
        ("脚链", "anklet"), ("脚环", "anklet"), ("腰链", "waist chain"),
        ("发圈", "scrunchie"), ("头绳", "scrunchie"), ("发绳", "scrunchie"),
        ("发卡", "hair clip"), ("发夹", "hair clip"), ("发簪", "hair clip"), ("发箍", "headband"),
        ("皮带", "belt"), ("腰带", "belt"), ("裤带", "belt"),
        ("手套", "gloves"), ("领带", "tie"), ("领结", "bow tie"), ("披肩", "shawl"),
        ("帽", "hat"), ("头巾", "bandana"), ("头套", "hat"), ("发带", "headband"),
        ("眼镜", "glasses"), ("项链", "necklace"), ("吊坠", "necklace"),
        ("围巾", "scarf"), ("丝巾", "scarf"), ("围脖", "scarf"),
        ("背包", "backpack"), ("包", "bag")
    };
    /// <summary>
    /// Compound words containing 帽 that TranslateCustom must not treat as a hat.
    /// </summary>
    private static readonly string[] NotAHat = { "帽衫", "连帽", "帽领", "帽兜" };
    /// <summary>
    /// Fallback English label for CJK custom items that match no translation; PromptRemovalLabels
    /// drops it and HasUntranslatableCustom reports it.
    /// </summary>
    public const string GenericRole = "a user-named accessory";
    /// <summary>
    /// Maps a broad item name to the removal labels that cover it, so an item literally named
    /// "headwear" counts as removed when the labels include "cap".
    /// </summary>
    private static readonly Dictionary<string, string[]> PositionLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["headwear"] = new[] { "hat", "bandana", "headband", "cap", "beanie" },
        ["carried bag"] = new[] { "bag", "backpack", "handbag", "purse", "tote" }
    };
    /// <summary>
    /// Nouns that count as naming each removal label; a label missing here matches only itself.
    /// Nouns are singular because Names accepts an optional trailing "s". "sunglasses" has its own
    /// entry, so removing sunglasses does not match plain glasses.
    /// </summary>
    private static readonly Dictionary<string, string[]> RemovedNounTable =
        new(StringComparer.OrdinalIgnoreCase)
    {
        ["hat"] = new[] { "hat", "beanie", "cap", "headwear", "bonnet", "beret", "fedora", "visor", "bandana", "headscarf", "durag" },
        ["glasses"] = new[] { "glasses", "sunglasses", "spectacles", "eyewear" },
        ["sunglasses"] = new[] { "sunglasses" },
        ["earrings"] = new[] { "earring", "jewelry", "jewellery" },
        ["necklace"] = new[] { "necklace", "pendant", "choker", "jewelry", "jewellery", "pearl chain", "chain necklace" },
        ["scarf"] = new[] { "scarf", "muffler" },
        ["bag"] = new[] { "bag", "handbag", "purse", "backpack", "tote", "satchel", "clutch", "rucksack" },
        ["backpack"] = new[] { "backpack", "rucksack" },
        ["bandana"] = new[] { "bandana" }, ["headband"] = new[] { "headband", "hairband" },
        ["headphones"] = new[] { "headphone", "earphone", "earbud", "headset" },
        ["watch"] = new[] { "watch" }, ["ring"] = new[] { "ring" }, ["bracelet"] = new[] { "bracelet", "bangle" },
        ["anklet"] = new[] { "anklet", "ankle chain" }, ["waist chain"] = new[] { "waist chain", "chain belt" },
        ["scrunchie"] = new[] { "scrunchie", "hair tie", "hair elastic" },
        ["hair clip"] = new[] { "hair clip", "hairpin", "barrette" }, ["belt"] = new[] { "belt" },
        ["gloves"] = new[] { "glove" }, ["tie"] = new[] { "tie", "necktie" }, ["bow tie"] = new[] { "bow tie" },
        ["shawl"] = new[] { "shawl", "wrap" }
    };
    /// <summary>
    /// Returns an empty string when no label survives; otherwise returns a Chinese instruction that
    /// starts with the marker and lists the labels joined by "、".
    /// </summary>
    public static string AnalysisInstructions(IEnumerable<VideoAccessory> accessories,
        IEnumerable<string>? custom = null)
    {
        var selected = Labels(accessories, custom);
        return selected.Length == 0
            ? ""
            : "USER_SELECTED_ACCESSORY_REMOVAL: 用户已在移除配饰配置中选中：" +
              string.Join("、", selected) +
              "。在最终生成提示词中写入移除原视频人物原有的这些配饰，并自然补全露出的局部区域。这些明确选择只作用于上述点名的配饰，优先于保留这些原配饰的通用要求，不得再要求保留这些原配饰；未出现的忽略。若客户另有同类参考商品，则移除原配饰并使用参考商品，不移除新商品。客户服装/商品参考图中提供的每件可见商品仍然必须替换原视频中的同类同位置物品或自然新增；无头穿搭图也照样提供每件可见服装，不得因为没有人脸而保留原穿搭。只有没有客户来源对应、且未选择移除的原物品保持原样。";
    }

    public static string Compose(string prompt, JobRecord job)
    {
        // Only Generate jobs in Wan25I2V mode that are not self-directed get the clause; every
        // other job gets the prompt back unchanged.
        if (job.TaskKind != JobTaskKind.Generate ||
            job.GenerationMode != GenerationMode.Wan25I2V || job.IsSelfDirectedVideo) return prompt;
        var selected = Labels(job.RemovedVideoAccessories, job.RemovedVideoAccessoriesCustom);
        if (selected.Length == 0) return prompt;
        var clause = "用户指定的配饰编辑：仅去除原视频人物原有的" + string.Join("、", selected) +
            "，未出现的忽略；若上述编辑要求已指定同类参考商品，则移除原配饰并使用参考商品，不移除新商品。上述移除只作用于点名的配饰，优先于保留这些原配饰的任何指令。自然补全移除后露出的局部区域。除上述点名的配饰外，客户服装/商品参考图中提供的每件可见商品仍必须替换原视频中的同类同位置物品或自然新增；无头或裁掉脸的穿搭图也照样提供每件可见服装，不得因为没有人脸而保留原穿搭。本要求优先于前面任何“保留其他物品/其余外观保持不变”的指令；那些保留语句只适用于没有客户来源对应的原物品。只有没有客户来源对应、且未被点名的原物品、动作、镜头和背景保持不变。";
        // With a prompt snapshot present, the built-in clause is passed to Resolve under the
        // template key, and the result is rendered with the joined labels as the accessories
        // value.
        if (job.VideoPromptSnapshot is not null) clause = VideoConstraintPrompts.Render(
            VideoConstraintPrompts.Resolve(job, "wan_accessory_removal_v1", clause),
            new Dictionary<string, string> { ["accessories"] = string.Join("、", selected) });
        // An exact ordinal match of the clause already in the prompt returns the prompt unchanged,
        // so composing twice adds nothing; otherwise trailing whitespace is trimmed and the clause
        // follows a blank line.
        return prompt.Contains(clause, StringComparison.Ordinal) ? prompt : prompt.TrimEnd() + "\n\n" + clause;
    }

    public static IReadOnlyList<string> LabelsFor(IEnumerable<VideoAccessory> accessories,
        IEnumerable<string>? custom = null) => Labels(accessories, custom);

    /// <summary>English clause vocabulary for prompts. Listed labels and custom items sent as
    /// ENGLISH get the item noun; untranslatable custom items fall back to the generic role,
    /// never the word "custom".</summary>
    public static IReadOnlyList<string> EnglishLabelsFor(
        IEnumerable<VideoAccessory> accessories, IEnumerable<string>? custom = null)
    {
        // Enum values outside the six mapped ones become null and are dropped by OfType<string>.
        var labels = (accessories ?? Array.Empty<VideoAccessory>()).Distinct()
            .Select(x => x switch
            {
                VideoAccessory.Hat => "hat",
                VideoAccessory.Glasses => "glasses",
                VideoAccessory.Earrings => "earrings",
                VideoAccessory.Necklace => "necklace",
                VideoAccessory.Scarf => "scarf",
                VideoAccessory.Bag => "bag",
                _ => null
            }).OfType<string>().ToList();
        // Custom entries are re-joined and parsed again, so a list of strings gets the same
        // splitting, cleaning and ten-item cap as one pasted text.
        foreach (var item in ParseCustom(string.Join("、", custom ?? Array.Empty<string>())))
        {
            // Non-CJK custom items pass through as typed; CJK items are translated or fall back to
            // GenericRole.
            var label = EnglishAuthorRepair.ContainsCjk(item) ? TranslateCustom(item) : item;
            // The case-insensitive check means a custom "Hat" adds nothing when Hat is selected,
            // and several untranslatable items collapse into one GenericRole entry.
            if (!labels.Any(x => string.Equals(x, label, StringComparison.OrdinalIgnoreCase)))
                labels.Add(label);
        }
        return labels.ToArray();
    }

    private static string TranslateCustom(string name)
    {
        foreach (var (chinese, english) in CustomTranslations)
        {
            // The single character 帽 is a plain substring test, so the NotAHat compounds are
            // excluded here before it can match.
            if (chinese == "帽")
            {
                if (name.Contains('帽') && !NotAHat.Any(name.Contains)) return english;
            }
            else if (name.Contains(chinese, StringComparison.Ordinal)) return english;
        }
        return GenericRole;
    }

    /// <summary>
    /// Chinese counterpart of EnglishLabelsFor: custom items are kept untranslated and deduplicated
    /// case-insensitively against the mapped labels.
    /// </summary>
    private static string[] Labels(IEnumerable<VideoAccessory> accessories, IEnumerable<string>? custom = null)
    {
        var labels = (accessories ?? Array.Empty<VideoAccessory>()).Distinct().Select(x => x switch
        {
            VideoAccessory.Hat => "帽子",
            VideoAccessory.Glasses => "眼镜",
            VideoAccessory.Earrings => "耳饰",
            VideoAccessory.Necklace => "项链",
            VideoAccessory.Scarf => "围巾",
            VideoAccessory.Bag => "包",
            _ => null
        }).OfType<string>().ToList();
        foreach (var item in ParseCustom(string.Join("、", custom ?? Array.Empty<string>())))
            if (!labels.Any(x => string.Equals(x, item, StringComparison.OrdinalIgnoreCase))) labels.Add(item);
        return labels.ToArray();
    }

    /// <summary>
    /// Trims labels, drops blanks and GenericRole, then deduplicates case-insensitively, leaving
    /// only nouns that can be named in a prompt.
    /// </summary>
    public static string[] PromptRemovalLabels(IEnumerable<string> englishLabels) => (englishLabels ?? Array.Empty<string>())
        .Where(label => !string.IsNullOrWhiteSpace(label)).Select(label => label.Trim())
        .Where(label => !string.Equals(label, GenericRole, StringComparison.OrdinalIgnoreCase))
        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public static bool HasUntranslatableCustom(IEnumerable<string> englishLabels) =>
        (englishLabels ?? Array.Empty<string>()).Any(label =>
            string.Equals(label?.Trim(), GenericRole, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each removal label gets the reference names that name its item, by name or by position,
    /// except a name equal to the label itself. The used set gives each reference to the first
    /// matching label only. Example: removals ["hat","bag"] with references ("red beanie","head")
    /// and ("tote","hand") give "hat (red beanie), bag (tote)".
    /// </summary>
    public static string RemovalText(
        IReadOnlyList<string> removals,
        IEnumerable<(string Name, string Position)> reference)
    {
        var references = (reference ?? []).Where(i => !string.IsNullOrWhiteSpace(i.Name)).ToList();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var phrases = new List<string>();
        foreach (var label in removals)
        {
            var matches = references
                .Where(i => !used.Contains(i.Name) &&
                    !string.Equals(i.Name.Trim(), label, StringComparison.OrdinalIgnoreCase) &&
                    NamesRemovedItem(i.Name, i.Position, [label]))
                .Select(i => i.Name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var match in matches) used.Add(match);
            phrases.Add(matches.Count == 0
                ? label
                : label + " (" + string.Join(", ", matches) + ")");
        }
        return string.Join(", ", phrases);
    }

    public static bool NamesRemovedItem(string name, IEnumerable<string> removalLabels)
    {
        var itemName = (name ?? "").Trim();
        if (itemName.Length == 0) return false;
        var labels = (removalLabels ?? Array.Empty<string>()).Select(label => label.Trim()).ToArray();
        // An item whose whole name is a PositionLabels key is removed when any label belongs to
        // that key's family.
        if (PositionLabels.TryGetValue(itemName, out var family) && labels.Any(label =>
                family.Contains(label, StringComparer.OrdinalIgnoreCase))) return true;
        // The name must contain a label noun as a whole word. "pearl chain" is rejected when the
        // name also says waist or belt, so a pearl chain belt does not count as a necklace.
        foreach (var label in labels)
            foreach (var noun in RemovedNouns(label))
                if (Names(itemName, noun) &&
                    !(noun == "pearl chain" && (Names(itemName, "waist") || Names(itemName, "belt"))))
                    return true;
        return false;
    }

    public static bool NamesRemovedItem(string name, string position,
        IEnumerable<string> removalLabels)
    {
        var itemName = (name ?? "").Trim();
        // An empty name fails this check and then skips the concrete-name test below, so only the
        // position is tested.
        if (NamesRemovedItem(itemName, removalLabels)) return true;
        // A concretely named item is identified by its own name; a generic "watch"
        // wrist would otherwise make a named red bracelet look like a watch.
        if (itemName.Length > 0 && RemovedNounTable.Values.Any(nouns =>
                nouns.Any(noun => Names(itemName, noun)))) return false;
        return NamesRemovedItem(position, removalLabels);
    }

    private static string[] RemovedNouns(string label) =>
        RemovedNounTable.TryGetValue(label.Trim(), out var nouns) ? nouns : new[] { label.Trim() };

    /// <summary>Cover words of removed accessories, for caption scenarios: a caption reading
    /// "wearing a hat" or "配戴帽子" contradicts the removal clause and must be stripped.</summary>
    public static IReadOnlySet<string> CaptionWords(IEnumerable<string> removalLabels)
    {
        // Ordinal comparison is enough because every word is lowercased before it is added.
        var words = new HashSet<string>(StringComparer.Ordinal);
        foreach (var label in removalLabels ?? Array.Empty<string>())
            foreach (var noun in RemovedNouns(label))
                foreach (var word in noun.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Qualifier and filler words are skipped, so "hair clip" contributes only
                    // "clip" and "ankle chain" only "chain".
                    if (word is "hair" or "wrap" or "ankle" or "waist" or "bow" or "the" or "and" or "of") continue;
                    words.Add(word);
                    // Words ending in "ss", such as "glasses", are kept as-is with no plural
                    // forms.
                    if (word.EndsWith("ss", StringComparison.Ordinal)) continue;
                    // Adds the stem, the stem plus "s", and one irregular plural: "scarf" gives
                    // scarf, scarfs and scarves, and "watch" gives watch, watchs and watches.
                    var stem = word.EndsWith('s') ? word[..^1] : word;
                    words.Add(stem);
                    words.Add(stem + "s");
                    words.Add(stem.EndsWith('f') ? stem[..^1] + "ves" :
                        stem.EndsWith("ch") || stem.EndsWith("sh") || stem.EndsWith('x') ? stem + "es" : stem + "s");
                }
        return words;
    }

    /// <summary>
    /// Whole-word, case-insensitive match with an optional plural "s": "caps" matches "cap" but
    /// "cape" does not, because a letter or digit may not follow.
    /// </summary>
    private static bool Names(string text, string noun) =>
        System.Text.RegularExpressions.Regex.IsMatch(text,
            @"(?<![\p{L}\p{N}])" + System.Text.RegularExpressions.Regex.Escape(noun) + @"s?(?![\p{L}\p{N}])",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static List<string> ParseCustom(string? text)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return result;
        // Splits on Chinese and ASCII list separators and on line breaks and tabs, so
        // mixed-language input such as "墨镜，cap; 耳环" yields three items.
        foreach (var raw in text.Split(new[] { '、', ',', '，', ';', '；', '\n', '\r', '\t' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            // A custom label is pasted into the request verbatim, so it must be inert text.
            var item = new string(raw.Trim()
                .Where(ch => !char.IsControl(ch) && ch is not '{' and not '}' and not '@' and not '<' and not '>')
                .ToArray());
            // Collapses runs of spaces and trims edge spaces and Western or Chinese full stops.
            item = string.Join(' ', item.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim(' ', '.', '。');
            if (item.Length == 0) continue;
            // Truncation comes before the duplicate check, so two long items sharing their first
            // 40 characters collapse into one.
            if (item.Length > 40) item = item[..40];
            if (result.Any(x => string.Equals(x, item, StringComparison.OrdinalIgnoreCase))) continue;
            result.Add(item);
            // Parsing stops at ten items; later entries are ignored.
            if (result.Count == 10) break;
        }
        return result;
    }
}
