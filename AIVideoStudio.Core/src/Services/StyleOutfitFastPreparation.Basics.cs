using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

// The basic-layer and coverage-note tests the target-piece checks of .6/.7 call.
public static partial class StyleOutfitFastPreparation
{
    /// <summary>
    /// A coverage row that declares this look image a model reference or base layer is replaced
    /// by the outfit's own basic, so the basic is not appended a second time.
    /// </summary>
    private static bool WillReplaceExistingBasic(JsonObject row, int ordinal) => IsModelRowAt(row, ordinal);

    /// <summary>A body-covering base piece (underwear or swimwear), not leg wear and not a look garment.</summary>
    private static bool IsEssentialBasicPiece(string role, string description) =>
        IsBasicPiece(role, description) && !IsLegwear(role, description);

    /// <summary>The basic is shown by product images of its own, not only by a person's target-face photo.</summary>
    private static bool IsEssentialBasicCoverImages(IReadOnlyList<StyleOutfitImage> images) =>
        images.Count > 0 && !HasTargetFace(images);

    /// <summary>
    /// An ImageCoverage row that compares this image visually: it names the ordinal and carries a
    /// note. Unparsable ordinals and blank notes name nothing.
    /// </summary>
    internal static bool VisualComparison(JsonObject row, int ordinal) =>
        int.TryParse(row["Ordinal"]?.ToString(), out var value) && value == ordinal
        && !string.IsNullOrWhiteSpace(Optional(row["Note"]));
}
