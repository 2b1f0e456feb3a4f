namespace AIVideoStudio.Core.Services;

/// <summary>
/// Exclusive physical role of one uploaded product image.
/// </summary>
public static class TargetWearingRole
{
    public const string Top = "TOP";
    public const string Outerwear = "OUTERWEAR";
    public const string Dress = "DRESS";
    public const string Lower = "LOWER";
    public const string FullBody = "FULL_BODY";
    public const string Set = "SET";
    public const string Footwear = "FOOTWEAR";
    public const string Bag = "BAG";
    public const string Accessory = "ACCESSORY";
    public const string Unknown = "UNKNOWN";

    public static string Normalize(string? value)
    {
        // Null becomes empty and ends up Unknown. Spaces and hyphens turn into underscores, so
        // "full body" and "full-body" both match FullBody.
        var normalized = (value ?? string.Empty).Trim().ToUpperInvariant().Replace(' ', '_').Replace('-', '_');
        return normalized switch
        {
            Top => Top,
            Outerwear => Outerwear,
            Dress => Dress,
            Lower => Lower,
            FullBody => FullBody,
            Set => Set,
            "SHOES" or Footwear or "SHOE" => Footwear,
            Bag or "BAGS" => Bag,
            Accessory => Accessory,
            _ => Unknown
        };
    }

    /// <summary>An explicitly authored role takes precedence over the target scope.</summary>
    public static string ForScope(string? targetScope, string? authoredRole)
    {
        var explicitRole = Normalize(authoredRole);
        // Unknown here, whether from null, unrecognised text or a literal "UNKNOWN", falls back to
        // the scope; an authored role can never force Unknown.
        if (explicitRole != Unknown)
        {
            return explicitRole;
        }
        // The scope text must equal "FULL_BODY" or "SET" exactly to reuse those role constants.
        return BoardStyleScope.Normalize(targetScope) switch
        {
            "UPPER" => Top,
            "LOWER" => Lower,
            FullBody => FullBody,
            Set => Set,
            _ => Unknown
        };
    }
}
