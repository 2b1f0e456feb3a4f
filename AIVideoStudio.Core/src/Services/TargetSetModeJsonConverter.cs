/*
 * Maps TargetSetMode to and from snake_case JSON strings. Reading trims, lowercases and turns
 * hyphens into underscores, so "Complete-Look" reads as CompleteLook. An unknown or null string
 * becomes Ambiguous instead of failing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

public sealed class TargetSetModeJsonConverter : JsonConverter<TargetSetMode>
{
    /// <summary>
    /// GetString throws on a non-string token such as a number, so only strings and null reach the
    /// switch.
    /// </summary>
    public override TargetSetMode Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
        => (reader.GetString() ?? "").Trim().ToLowerInvariant().Replace('-', '_') switch
        {
            "single_product" => TargetSetMode.SingleProduct,
            "product_set" => TargetSetMode.ProductSet,
            "complete_look" => TargetSetMode.CompleteLook,
            "product_plus_look" => TargetSetMode.ProductPlusLook,
            "angles_of_one_product" => TargetSetMode.AnglesOfOneProduct,
            _ => TargetSetMode.Ambiguous,
        };

    /// <summary>
    /// Ambiguous and any unlisted value are written as "ambiguous", which Read maps back to
    /// Ambiguous.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, TargetSetMode value,
        JsonSerializerOptions options)
        => writer.WriteStringValue(value switch
        {
            TargetSetMode.SingleProduct => "single_product",
            TargetSetMode.ProductSet => "product_set",
            TargetSetMode.CompleteLook => "complete_look",
            TargetSetMode.ProductPlusLook => "product_plus_look",
            TargetSetMode.AnglesOfOneProduct => "angles_of_one_product",
            _ => "ambiguous",
        });
}
