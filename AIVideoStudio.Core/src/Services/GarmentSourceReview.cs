/*
 * Holds an editable classification for one source image and reports whether it differs from its
 * constructed values. It also validates the classification and builds its update payload.
 */
using System.Text.Json;

namespace AIVideoStudio.Core.Services;
/// <summary>Formats source classifications and exposes an explicit confirmed-image update.</summary>
public sealed class GarmentSourceReview
{
    // Captured at construction so exact reselection restores unchanged state.
    private readonly string _original;
    public string SourceId { get; }
    public string Kind { get; set; }
    public string View { get; set; }
    public string ColorText { get; set; }
    public GarmentSourceReview(string id, string kind, string view, IEnumerable<string> colors)
    {
        SourceId = id; Kind = kind; View = view; ColorText = string.Join(" / ", colors); _original = Snapshot();
    }
    /// <summary>
    /// Splitting, trimming and de-duplicating turn "red / red /" into just ["red"], so spacing-only
    /// edits leave Changed false.
    /// </summary>
    public string[] Colors => ColorText.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToArray();
    private string Snapshot() => JsonSerializer.Serialize(new { Kind, View, Colors });
    public bool Changed => Snapshot() != _original;
    public string? ValidationError()
    {
        // OTHER is checked here for at most 16 colors of at most 40 characters each. Other kinds
        // go to SupplierImportPlan.ReviewError.
        if (Kind == "OTHER")
            return Colors.Length <= 16 && !Colors.Any(c => c.Length > 40) ? null : "颜色最多16个，每个名称最多40字。";
        return SupplierImportPlan.ReviewError(new SupplierImportImage { Kind = Kind, View = View, Color = string.Join(" / ", Colors) });
    }
    public object Request() => new { source_id = SourceId, kind = Kind, view = View, colors = Colors };
}
