using System.Collections.Generic;
using System.Linq;

namespace AIVideoStudio.Core.Services;

/// <summary>One way of describing the requested colour cast for 买家秀 — the grade the AI applies to a
/// single scene. <see cref="Prompt"/> is the exact instruction handed to the model. <c>Prompt</c> is empty
/// only for the custom preset, where the producer supplies their own sentence; every other preset ships a
/// canned, tuned sentence so picking a tone needs no knowledge of prompt language.</summary>
public sealed record BuyerShowTone(string Key, string Label, string Prompt);

/// <summary>The colour-cast presets for 买家秀 scene generation, plus the scene-keyword → tone mapping the
/// app uses to pre-select one.</summary>
///
/// <para>Same idea as <see cref="BuyerShowMoods"/>: the light a scene needs is usually implied by
/// where it is set — a subway platform under hard fluorescent ceiling lights, a warm cafe window, a cool
/// overcast street — and spelling the matching cast out guarantees the AI echoes the light rather than
/// flattening it to neutral daylight.</para>
///
/// <para><b>Prompt contract</b> — each <c>Prompt</c> is a short, self-contained instruction about the
/// <i>light</i> only: no subject, no pose, no product, and no camera words. The <c>neutral</c> preset is the
/// fallback for a scene that has no natural light to imitate (a plain interior), so it asks for no colour
/// cast. <c>custom</c> carries no canned text; the producer's wording is the instruction, used as typed
/// with surrounding whitespace trimmed.</para>
public static class BuyerShowTones
{
    /// <summary>
    /// All[0] must stay the neutral preset, because LabelOf and PromptFor both fall back to the
    /// first entry rather than looking this key up.
    /// </summary>
    public const string NeutralKey = "neutral";

    /// <summary>The tone best suited to a scene sentence, from its setting keywords — the one the app
    /// pre-selects when a scene has none chosen. Falls back to <see cref="NeutralKey"/> when nothing
    /// matches, since an unknown setting is best rendered light-neutral.</summary>
    public static string RecommendKey(string? scene)
    {
        // Null and whitespace-only scenes are trimmed to empty and fall straight to neutral, so no
        // keyword search runs on them.
        var text = (scene ?? string.Empty).Trim();
        if (text.Length == 0) return NeutralKey;

        // Checks run in a fixed order and the first hit wins, so a scene naming both a subway and
        // a cafe gets fluorescent, and a street cafe gets cool rather than warm.
        if (text.Contains("地铁", System.StringComparison.Ordinal) || text.Contains("荧光", System.StringComparison.Ordinal))
            return "fluorescent";
        // The single character for street matches any scene containing it, so this branch catches
        // many compound place words.
        if (text.Contains("电梯", System.StringComparison.Ordinal) || text.Contains("楼梯", System.StringComparison.Ordinal)
            || text.Contains("街", System.StringComparison.Ordinal) || text.Contains("户外", System.StringComparison.Ordinal)
            || text.Contains("公园", System.StringComparison.Ordinal))
            return "cool";
        if (text.Contains("咖啡", System.StringComparison.Ordinal) || text.Contains("书店", System.StringComparison.Ordinal)
            || text.Contains("试衣", System.StringComparison.Ordinal) || text.Contains("餐厅", System.StringComparison.Ordinal))
            return "warm";
        // Golden and mixed are never recommended; they are reached only by explicit selection.
        return NeutralKey;
    }

    /// <summary>The display label for a tone key, or the neutral label for an unknown key.</summary>
    public static string LabelOf(string key)
        => All.FirstOrDefault(tone => System.String.Equals(tone.Key, key, System.StringComparison.OrdinalIgnoreCase))?.Label
            ?? All[0].Label;

    /// <summary>The prompt to send for a tone key. Non-blank <paramref name="custom"/> wording is returned
    /// trimmed, whatever the key; otherwise the preset's own tuned sentence is returned. An unknown key, or
    /// one with no canned text, falls back to neutral so a stale selection never throws.</summary>
    public static string PromptFor(string key, string custom)
    {
        // Any non-blank custom wording overrides the key, even a preset key such as warm;
        // whitespace-only wording counts as blank and is ignored.
        if (!System.String.IsNullOrWhiteSpace(custom))
            return custom.Trim();

        // Key lookup ignores case, so "Warm" and "warm" select the same preset, while RecommendKey
        // only ever returns lower-case keys.
        var tone = All.FirstOrDefault(t => System.String.Equals(t.Key, key, System.StringComparison.OrdinalIgnoreCase));
        // A preset whose prompt is empty (only custom) or an unknown key falls back to All[0],
        // which is neutral; a key of "custom" with blank wording therefore sends the neutral
        // sentence.
        return tone?.Prompt is { Length: > 0 } prompt ? prompt : All[0].Prompt;
    }

    /// <summary>Every preset, in the order they are offered. The last one, <c>custom</c>, is the
    /// producer's own wording and ships no canned prompt text.</summary>
    public static IReadOnlyList<BuyerShowTone> All { get; } = new[]
    {
        new BuyerShowTone(NeutralKey, "中性自然",
            "neutral daylight white balance, no colour cast"),
        new BuyerShowTone("warm", "暖调",
            "warm tungsten practical light with a soft amber cast"),
        new BuyerShowTone("cool", "冷调",
            "cool overcast daylight with a faint blue cast"),
        new BuyerShowTone("golden", "夕阳光",
            "golden-hour side light with a warm amber cast"),
        new BuyerShowTone("fluorescent", "荧光偏绿",
            "slightly green fluorescent light with a faint cast"),
        new BuyerShowTone("mixed", "混合光",
            "mixed practical light, neutral overall with warm highlights"),
        new BuyerShowTone("custom", "自定义", ""),
    };
}
