/*
 * Validates and summarizes an accessory policy that maps category ids to AUTO, REQUIRED or
 * FORBIDDEN. Normalize rejects unknown ids or modes and drops AUTO entries, leaving only explicit
 * choices; Summary renders such a map as display text, with null or empty meaning automatic
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AIVideoStudio.Core.Services;

public static class StyleItemPolicy
{
    /// <summary>
    /// This order fixes the order display names appear in Summary.
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string DisplayName)> Categories =
    [
        ("BAG", "包"),
        ("NECKLACE", "项链"),
        ("EARRINGS", "耳饰"),
        ("BRACELET", "手链／手镯"),
        ("RING", "戒指"),
        ("HAT", "帽子"),
        ("BELT", "腰带"),
        ("SCARF", "围巾"),
        ("EYEWEAR", "眼镜／墨镜"),
        ("SHOES", "鞋"),
        ("SOCKS", "袜子")
    ];

    public static Dictionary<string, string> Normalize(IReadOnlyDictionary<string, string> policy)
    {
        // One bad key or value rejects the whole policy; nothing is partially accepted.
        if (policy.Any(item => !Categories.Any(category => category.Id == item.Key)
                               || item.Value is not ("AUTO" or "REQUIRED" or "FORBIDDEN")))
        {
            throw new InvalidOperationException("搭配品类别或设置无效。");
        }

        return policy
            .Where(item => item.Value != "AUTO")
            .ToDictionary(item => item.Key, item => item.Value);
    }

    public static string Summary(IReadOnlyDictionary<string, string>? policy)
    {
        if (policy is null || policy.Count == 0)
        {
            return "搭配品：自动选择";
        }
        var clauses = new List<string>();
        foreach (var (mode, label) in new[]
                 {
                     ("REQUIRED", "需要"),
                     ("FORBIDDEN", "禁止")
                 })
        {
            // Example: {HAT: REQUIRED, BAG: FORBIDDEN} yields the required clause naming the hat,
            // then the forbidden clause naming the bag.
            var names = Categories
                .Where(category => policy.TryGetValue(category.Id, out var value) && value == mode)
                .Select(category => category.DisplayName)
                .ToArray();
            if (names.Length > 0)
            {
                clauses.Add($"{label}：{string.Join("、", names)}");
            }
        }
        // A map holding only AUTO values produces no clauses and falls back to the automatic text.
        return clauses.Count == 0 ? "搭配品：自动选择" : string.Join("；", clauses);
    }
}
