/*
 * Maps free-form garment roles and closet categories onto fixed role keys, and picks how much of
 * the lower body a shoot crop shows. Normalize tries the authored role through TargetWearingRole
 * first, then Chinese keyword matching on the category, then an English alias table, stopping at
 * the first answer other than "UNKNOWN". CompanionRoleForCategory uses a similar English table but
 * returns lowercase keys or null, and it has no dress, full-body or set entries. LowerHalfCropFor
 * normalizes one role and then checks the companion categories and look-supplied roles for
 * footwear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services.StyleShootV2;

public static class StyleShootV2TargetRole
{
    public static string Normalize(string? authoredRole, string? category = null)
    {
        // The authored role takes priority; the category is read only when TargetWearingRole gives
        // "UNKNOWN".
        var role = TargetWearingRole.Normalize(authoredRole);
        if (role != "UNKNOWN") return role;
        var inferred = ChineseRole(category);
        if (inferred != "UNKNOWN") return inferred;
        // Trimming, upper-casing, and turning spaces and hyphens into underscores let "full-body"
        // and "Full Body" both match FULL_BODY; a null category becomes an empty key and ends at
        // "UNKNOWN".
        return (category ?? "").Trim().ToUpperInvariant().Replace(' ', '_').Replace('-', '_') switch
        {
            "TOP" or "TOPS" => "TOP",
            "COAT" or "OUTERWEAR" or "OUTER" or "JACKET" => "OUTERWEAR",
            "DRESS" or "DRESSES" => "DRESS",
            "LOWER" or "PANTS" or "BOTTOM" or "BOTTOMS" or "TROUSERS" => "LOWER",
            "FULL_BODY" or "FULLBODY" => "FULL_BODY",
            "SET" or "SUIT" => "SET",
            "SHOE" or "SHOES" or "BOOTS" or "FOOTWEAR" or "SNEAKERS" => "FOOTWEAR",
            "BAG" or "BAGS" or "HANDBAG" => "BAG",
            "HAT" or "CAP" or "RING" or "BELT" or "ACCESSORY" or "SCARF" or "SOCKS" or "JEWELRY" or "EYEWEAR" or "GLASSES" or "NECKLACE" or "EARRINGS" or "BRACELET" or "ACCESSORIES" => "ACCESSORY",
            _ => "UNKNOWN",
        };
    }

    static string ChineseRole(string? category)
    {
        var value = (category ?? "").Trim();
        // An empty or whitespace-only category never reaches the substring checks.
        if (value.Length == 0) return "UNKNOWN";
        // The checks run in order and the first match wins, so "连衣裙" is DRESS even though it also
        // contains 裙, which the LOWER check would catch.
        if (value.Contains("连衣") || value.Contains("连体") || value.Contains("连身")) return "DRESS";
        if (value.Contains("套装") || value.Contains("两件套") || value.Contains("三件套")) return "SET";
        if (value.Contains("鞋") || value.Contains("靴")) return "FOOTWEAR";
        // Excluding 包臀 keeps a name like "包臀裙" out of BAG, so its 裙 reaches the LOWER check.
        if (value.Contains("包") && !value.Contains("包臀")) return "BAG";
        // A name containing 帽 goes to ACCESSORY unless it contains 帽衫 or 连帽; those names fall
        // through to the garment checks below.
        if ((value.Contains("帽") && !value.Contains("帽衫") && !value.Contains("连帽")) || value.Contains("围巾")
            || value.Contains("腰带") || value.Contains("首饰") || value.Contains("耳环")
            || value.Contains("项链") || value.Contains("手链") || value.Contains("戒指")
            || value.Contains("墨镜") || value.Contains("眼镜") || value.Contains("袜"))
            return "ACCESSORY";
        // LOWER is tested before OUTERWEAR, so a name holding both 裤 and 西装, such as "西装裤",
        // becomes LOWER.
        if (value.Contains("裤") || value.Contains("下装") || value.Contains("半身裙") || value.Contains("短裙") || value.Contains("裙")) return "LOWER";
        if (value.Contains("外套") || value.Contains("夹克") || value.Contains("大衣") || value.Contains("羽绒") || value.Contains("棉服") || value.Contains("风衣") || value.Contains("西装") || value.Contains("马甲") || value.Contains("皮衣")) return "OUTERWEAR";
        // 帽衫 is matched here because the accessory check let it through.
        if (value.Contains("上衣") || value.Contains("T恤") || value.Contains("衬衫") || value.Contains("卫衣") || value.Contains("帽衫") || value.Contains("毛衣") || value.Contains("针织") || value.Contains("背心") || value.Contains("吊带") || value.Contains("打底")) return "TOP";
        return "UNKNOWN";
    }

    /// <summary>Maps a completed-look companion's closet category to a concrete role key.
    /// `null` means the category does not identify a concrete role.</summary>
    public static string? CompanionRoleForCategory(string? category) =>
        (category ?? "").Trim().ToUpperInvariant().Replace(' ', '_').Replace('-', '_') switch
        {
            "TOP" or "TOPS" or "UPPER" => "upper",
            "COAT" or "OUTER" or "OUTERWEAR" or "JACKET" => "outerwear",
            "LOWER" or "PANTS" or "BOTTOM" or "BOTTOMS" or "TROUSERS" => "lower",
            "SHOE" or "SHOES" or "BOOTS" or "FOOTWEAR" or "SNEAKERS" => "footwear",
            "BAG" or "BAGS" or "HANDBAG" => "bag",
            "HAT" or "CAP" or "RING" or "BELT" or "SCARF" or "SOCKS" or "ACCESSORY" or "JEWELRY" or "EYEWEAR" or "NECKLACE" or "EARRINGS" or "BRACELET" or "ACCESSORIES" => "accessory",
            _ => null,
        };

    /// <summary>Returns the lower-half crop allowed by one authored role and the companion
    /// pieces of the look. Only a footwear role yields the footwear crop; a lower-body role
    /// reaches the feet only when some piece of the look is footwear, otherwise it stays LOWER_BODY.</summary>
    public static PhotoEnglish.LowerHalfCrop LowerHalfCropFor(string? targetRole, IReadOnlyList<StyleShootV2Companion>? companions = null, IReadOnlyList<string>? lookSuppliedRoles = null)
    {
        // No category is passed, so only the authored role counts; an unrecognized role gives
        // None.
        var role = Normalize(targetRole, null);
        if (role != "LOWER" && role != "FOOTWEAR")
            return PhotoEnglish.LowerHalfCrop.None;
        if (role == "FOOTWEAR")
            return PhotoEnglish.LowerHalfCrop.Footwear;
        // Companions whose category maps to no role become null and are dropped; the set ignores
        // case.
        var roles = (companions ?? Array.Empty<StyleShootV2Companion>())
            .Select(piece => CompanionRoleForCategory(piece.Category))
            .Where(value => value != null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Blank entries are skipped, and the case-insensitive set lets "FOOTWEAR" match the lookup
        // below.
        var allRoles = (lookSuppliedRoles ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Footwear from either source is enough. With a LOWER role and one companion of category
        // "Sneakers", this is true and the crop runs to the feet.
        var wearsFootwear = roles.Contains("footwear") || allRoles.Contains("footwear");
        return wearsFootwear ? PhotoEnglish.LowerHalfCrop.LowerBodyToFeet : PhotoEnglish.LowerHalfCrop.LowerBody;
    }
}
