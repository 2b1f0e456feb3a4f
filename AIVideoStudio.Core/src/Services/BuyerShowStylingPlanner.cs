/*
 * Turns product attributes into a fixed companion outfit for buyer-show image prompts.
 * BuyerShowProductFacts.FromAttributes reads colours, fit, length and category from a JSON object.
 * BuyerShowStylingPlanner.Build maps the first recognisable colour to a colour family, the fit to
 * a volume word, and gender and style direction to one outfit branch in Resolve. It then writes a
 * prompt paragraph naming the companion pieces, proportion and palette, with any vendor notes
 * validated and appended last.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Reads confirmed product knowledge into structured styling facts.
/// </summary>
public sealed record BuyerShowProductFacts(IReadOnlyList<string> Colors, string Fit, string Length, string Category)
{
    public static readonly BuyerShowProductFacts Empty = new([], "", "", "");

    public static BuyerShowProductFacts FromAttributes(
        JsonElement data, string? selectedColor = null)
    {
        if (data.ValueKind != JsonValueKind.Object) return Empty;
        // Facts may sit under an "attributes" object or directly on the root; a non-object
        // "attributes" value falls back to the root.
        var attrs = data.TryGetProperty("attributes", out var value)
                    && value.ValueKind == JsonValueKind.Object
            ? value
            : data;

        var colors = new List<string>();
        // The selected colour goes first and unfiltered, so it decides the colour family in Build;
        // array entries that repeat it, ignoring case, are skipped. Example: selected "黑色" with
        // colors ["黑色", {name: "白色"}, "待确认"] gives ["黑色", "白色"].
        if (!string.IsNullOrWhiteSpace(selectedColor)) colors.Add(selectedColor.Trim());
        if (attrs.TryGetProperty("colors", out var colorValue)
            && colorValue.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in colorValue.EnumerateArray())
            {
                // An entry can be a plain string or an object with a string name; anything else
                // reads as null and is skipped.
                var color = item.ValueKind == JsonValueKind.String
                    ? item.GetString()
                    : item.ValueKind == JsonValueKind.Object
                      && item.TryGetProperty("name", out var name)
                      && name.ValueKind == JsonValueKind.String
                        ? name.GetString()
                        : null;
                if (string.IsNullOrWhiteSpace(color)) continue;
                color = color.Trim();
                // These two placeholder values are dropped so they never count as a colour.
                if (color is "待确认" or "未填写") continue;
                if (!colors.Contains(color, StringComparer.OrdinalIgnoreCase)) colors.Add(color);
            }
        }
        return new BuyerShowProductFacts(colors, ReadString(attrs, "fit"),
            ReadString(attrs, "length"), ReadString(attrs, "category"));
    }

    private static string ReadString(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? ""
            : "";
    }
}

public static class BuyerShowStylingPlanner
{
    public static string Build(
        string direction, BuyerShowProductFacts facts, string gender, string seed, string? notes = null)
    {
        // Both flags come from exact matches on different value sets, and kids is checked first in
        // NormalizeDirection and Resolve, so a kids value overrides the direction entirely.
        var male = IsMale(gender);
        var kids = IsKids(gender);
        var normalized = NormalizeDirection(direction, male, kids);
        // The option order is authoritative because it comes from structured
        // product fields. Do not raise later swatches into the main colour.
        var productFamily = facts.Colors.Select(ColorFamily).FirstOrDefault(f => f.Length > 0) ?? "neutral";
        var volume = Volume(facts.Fit);
        var rise = Length(facts.Length);
        var (bottom, shoes, bag, legwear, cap, accessory, shape, palette) =
            Resolve(normalized, male, kids, productFamily, volume, rise);

        // Bottom, shoes and bag are always listed; legwear, cap and accessory follow in that
        // order, but only when the chosen branch fills them.
        var parts = new List<string> { bottom, shoes, bag };
        if (!string.IsNullOrWhiteSpace(legwear)) parts.Add(legwear);
        if (!string.IsNullOrWhiteSpace(cap)) parts.Add(cap);
        if (!string.IsNullOrWhiteSpace(accessory)) parts.Add(accessory);

        var builder = new System.Text.StringBuilder();
        builder.Append("BUYER-SHOW STYLING LOCK — build the complete outfit around the target garment in @Image2. ");
        builder.Append("The target is the only product; its colour, volume and construction stay exactly as its reference shows. ");
        builder.Append("Companion pieces: ").Append(string.Join("; ", parts)).Append(". ");
        builder.Append("These companions are styling, not products: keep their item type, colour, material and wearing position identical in every shot. ");
        builder.Append("PROPORTION — ").Append(shape).Append(". ");
        builder.Append("PALETTE — ").Append(palette).Append("; at most three colours, repeat one accent in at least two places. ");
        builder.Append("Do not add any other visible garment, bag, hat, jewellery or accessory; never copy companions from any reference image. ");
        builder.Append("Only pose, framing, camera and expression change.");
        if (!string.IsNullOrWhiteSpace(notes))
        {
            var clean = notes.Trim();
            // Vendor notes are appended into a billable image prompt, so they
            // are validated first.
            PhotoEnglish.Validate(clean);
            builder.Append(' ').Append(clean);
        }
        return builder.ToString();
    }

    public static string NormalizeDirection(string? direction, bool male = false, bool kids = false)
    {
        var normalized = (direction ?? "").Trim().ToLowerInvariant();
        // Kids directions collapse to sport, street (which also takes cargo, outdoor and gorpcore)
        // or casual. The result does not change the outfit, because Resolve gives kids one fixed
        // set.
        if (kids) return normalized switch
        {
            "sport" or "athleisure" => "sport",
            "street" or "cargo" or "outdoor" or "gorpcore" => "street",
            _ => "casual",
        };
        // Adult values outside these names, including empty or null, become commute, which Resolve
        // handles in its final male and default branches; sweet styles become casual for men.
        return normalized switch
        {
            "sweet" or "sweet-cool" or "school" => male ? "casual" : "sweet",
            "office" or "commute" => "commute",
            "cargo" or "street" => "street",
            "clean" or "minimal" => "minimal",
            "casual" or "home" => "casual",
            "sport" or "athleisure" => "sport",
            "outdoor" or "gorpcore" => "outdoor",
            _ => "commute",
        };
    }

    private static (string Bottom, string Shoes, string Bag, string Legwear, string Cap, string Accessory,
        string Shape, string Palette) Resolve(
        string direction, bool male, bool kids, string productFamily, string volume, string length)
    {
        // Kids get this outfit whatever the direction; only the palette follows the product
        // colour.
        if (kids) return (
            "grey sweatpants", "black running sneakers", "a black backpack", "", "a grey cap", "",
            "relaxed top with straight sweatpants, narrow at the sneakers",
            Palette(productFamily, "grey", "black"));

        // A family can set two flags: navy is both dark and blue. Example for minimal with a black
        // product: off-white wide-leg trousers and the palette "black, cream, gold".
        var dark = productFamily is "black" or "navy" or "dark";
        var pale = productFamily is "white" or "cream" or "beige";
        var blue = productFamily is "blue" or "denim" or "navy";
        var earth = productFamily is "brown" or "khaki" or "olive" or "yellow" or "orange";

        if (direction == "sweet")
            return ((dark ? "a dark grey" : "a black") + " pleated mini skirt", "black leather Mary Janes",
                "a small black shoulder bag", "dark grey knee-high socks", "", "",
                volume + " top with a short pleated skirt, one narrow point at the knee socks",
                Palette(productFamily, "black", "grey"));
        if (direction == "street")
        {
            var bottom = productFamily is "olive" or "green" ? "olive cargo trousers" : "black cargo trousers";
            return (bottom, "black chunky boots", "a black crossbody bag", "", "a black beanie", "a silver chain necklace",
                volume + " jacket with baggy cargo trousers, narrow at the boots",
                Palette(productFamily, "black", "silver"));
        }
        if (direction == "minimal")
        {
            var bottom = dark ? "off-white wide-leg trousers" : "black straight trousers";
            return (bottom, "black leather loafers", "a black structured shoulder bag", "", "", "small gold hoop earrings",
                volume + " top with straight trousers, one narrow point at the loafers",
                Palette(productFamily, dark ? "cream" : "black", "gold"));
        }
        if (direction == "casual")
        {
            if (male)
            {
                // Blue or pale products get black jeans for contrast and others get light blue
                // jeans; the palette's neutral follows the same choice.
                var bottom = blue || pale
                    ? "washed black straight jeans" : "light blue wide-leg jeans";
                return (bottom, "white chunky sneakers",
                    "a black crossbody bag", "", "a black cap", "",
                    volume + " top with straight jeans, narrow at the sneakers",
                    Palette(productFamily, blue || pale ? "black" : "denim blue", "white"));
            }
            var casualBottom = blue || pale
                ? "washed black straight jeans" : "light blue wide-leg jeans";
            return (casualBottom, "white chunky sneakers", "a black canvas tote", "",
                "a black baseball cap", "", volume + " top with wide-leg jeans, narrow at the sneakers",
                Palette(productFamily, blue || pale ? "black" : "denim blue", "white"));
        }
        if (direction == "sport")
        {
            var bottom = dark ? "grey track trousers" : "black track trousers";
            return (bottom, "white running sneakers", "a black crossbody bag", "", "a black cap", "",
                volume + " track jacket with relaxed track trousers, narrow at the sneakers",
                Palette(productFamily, "black", "white"));
        }
        if (direction == "outdoor")
            return ("khaki technical cargo trousers", "black trail sneakers", "a black crossbody bag", "", "a black cap", "",
                volume + " jacket with technical cargo trousers, narrow at the trail shoes",
                Palette(productFamily, "khaki", "black"));
        if (male)
        {
            var bottom = dark ? "charcoal straight trousers" : "black straight trousers";
            return (bottom, "black leather loafers", "a brown leather tote", "", "", "",
                volume + " top with straight trousers, one narrow point at the loafers",
                Palette(productFamily, dark ? "charcoal" : "black", "brown"));
        }
        // Default women's branch: earth-tone products switch shoes, tote and accent to brown and
        // drop the necklace; otherwise the accent is gold.
        return (dark ? "charcoal straight trousers" : "black wide-leg trousers", earth ? "brown leather loafers" : "black leather loafers",
            earth ? "a brown leather tote" : "a black structured tote", "", "", earth ? "" : "a thin gold necklace",
            volume + " top with wide-leg trousers, one narrow point at the loafers",
            earth ? Palette(productFamily, "black", "brown") : Palette(productFamily, dark ? "charcoal" : "black", "gold"));
    }

    /// <summary>
    /// Collects up to three colours in the order product family, neutral, accent, skipping repeats
    /// while ignoring case; a "neutral" or empty family is left out. Examples: ("black", "black",
    /// "white") gives "black, white"; ("red", "black", "gold") gives "red, black, gold";
    /// ("neutral", "grey", "black") gives "grey, black".
    /// </summary>
    private static string Palette(string productFamily, string neutral, string accent)
    {
        var colors = new List<string>();
        if (productFamily is not ("neutral" or "")) colors.Add(productFamily);
        if (!colors.Contains(neutral, StringComparer.OrdinalIgnoreCase)) colors.Add(neutral);
        if (!colors.Contains(accent, StringComparer.OrdinalIgnoreCase) && colors.Count < 3)
            colors.Add(accent);
        return string.Join(", ", colors.Take(3));
    }

    /// <summary>
    /// The substring checks test loose before slim, so a fit text that mentions both reads as
    /// oversized; the lowercase copy makes the English matches case-insensitive.
    /// </summary>
    private static string Volume(string fit)
    {
        var value = (fit ?? "").ToLowerInvariant();
        if (value.Contains("宽松") || value.Contains("oversized") || value.Contains("loose")) return "oversized";
        if (value.Contains("修身") || value.Contains("slim") || value.Contains("fitted")) return "slim";
        return "regular";
    }

    /// <summary>
    /// Same pattern as Volume: a text containing both a short and a long marker counts as short.
    /// </summary>
    private static string Length(string length)
    {
        var value = (length ?? "").ToLowerInvariant();
        if (value.Contains("短") || value.Contains("crop")) return "short";
        if (value.Contains("长") || value.Contains("long")) return "long";
        return "regular";
    }

    /// <summary>
    /// Only exact matches count after trimming and upper-casing, so "male" and " m " match but
    /// "female" or "man" do not.
    /// </summary>
    private static bool IsMale(string gender)
    {
        var value = (gender ?? "").Trim().ToUpperInvariant();
        return value is "MALE" or "男" or "M";
    }

    private static bool IsKids(string gender)
    {
        var value = (gender ?? "").Trim().ToUpperInvariant();
        return value is "KIDS" or "GIRL" or "KID" or "BOY" or "CHILD" or "童" or "儿童" or "童装";
    }

    /// <summary>
    /// Order matters because every test is a substring check: "黑白" maps to black, and "深蓝" maps to
    /// navy rather than blue because navy is tested first. Unknown names return an empty string,
    /// which Build skips.
    /// </summary>
    private static string ColorFamily(string name)
    {
        var text = name ?? "";
        if (text.Contains("黑")) return "black";
        if (text.Contains("白")) return "white";
        if (text.Contains("米") || text.Contains("杏") || text.Contains("奶")) return "cream";
        if (text.Contains("灰")) return "grey";
        if (text.Contains("棕") || text.Contains("咖") || text.Contains("驼")) return "brown";
        if (text.Contains("卡其")) return "khaki";
        if (text.Contains("军绿") || text.Contains("橄榄")) return "olive";
        if (text.Contains("牛仔")) return "denim";
        if (text.Contains("藏青") || text.Contains("藏蓝") || text.Contains("深蓝")) return "navy";
        if (text.Contains("蓝")) return "blue";
        if (text.Contains("绿")) return "green";
        if (text.Contains("红")) return "red";
        if (text.Contains("粉")) return "pink";
        if (text.Contains("紫")) return "purple";
        if (text.Contains("黄")) return "yellow";
        if (text.Contains("橙")) return "orange";
        if (text.Contains("银")) return "silver";
        if (text.Contains("金")) return "gold";
        return "";
    }
}
