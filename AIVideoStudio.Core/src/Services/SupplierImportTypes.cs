/*
 * Mutable data shapes for a supplier image import: a progress record with running counts of styles
 * and files plus the current path, a per-image record, and a per-style group that owns a list of
 * those images; they hold state and defaults only, with no logic.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>
/// Positional record, so each progress report is an immutable snapshot; no range is enforced on
/// Styles or Files.
/// </summary>
public sealed record SupplierImportScanProgress(
    int Styles,
    int Files,
    string CurrentPath);

/// <summary>
/// All string properties start non-null: the identifiers such as DuplicateOf, UploadedId and
/// ImportedStyleId start empty, Kind, View and StorageDisposition have fixed defaults, and an image
/// starts unselected.
/// </summary>
public sealed class SupplierImportImage
{
    public string Id { get; set; } = "";
    public string Path { get; set; } = "";
    public string ScanRoot { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public long Bytes { get; set; }
    public string Kind { get; set; } = "OTHER";
    public string View { get; set; } = "UNKNOWN";
    public string Color { get; set; } = "";
    public string Description { get; set; } = "尚未识别";
    public string DuplicateOf { get; set; } = "";
    public string UploadedId { get; set; } = "";
    public string UploadOperationId { get; set; } = "";
    public string StorageDisposition { get; set; } = "AUTO";
    public string Error { get; set; } = "";
    public string ImportedStyleId { get; set; } = "";
    public string ImportedLookId { get; set; } = "";
    public bool Selected { get; set; }
    public bool UseLegacyUploadKey { get; set; }
}

/// <summary>
/// Unlike an image, a style starts selected; Images, Warnings and DocumentFields are created empty
/// so they can be added to without a null check, while the three JsonElement? properties start
/// null.
/// </summary>
public sealed class SupplierImportStyle
{
    public string StyleNo { get; set; } = "";
    public List<SupplierImportImage> Images { get; set; } = new();
    public bool Selected { get; set; } = true;
    public bool Analyzed { get; set; }
    public bool CreateAttempted { get; set; }
    public string Error { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string ImportMode { get; set; } = "NEW";
    public string NewProductId { get; set; } = "";
    public string TargetScope { get; set; } = "UPPER";
    public string Name { get; set; } = "";
    public List<string> Warnings { get; set; } = new();
    public string MergeContext { get; set; } = "";
    public System.Text.Json.JsonElement? MergePreview { get; set; }
    /// <summary>The merge-confirm request a legacy draft replays instead of creating a new product.</summary>
    public System.Text.Json.JsonElement? LegacyImportRequest { get; set; }
    public string Category { get; set; } = "";
    public string Fit { get; set; } = "待确认";
    public string Length { get; set; } = "待确认";
    public string Features { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Composition { get; set; } = "";
    public string DocumentSource { get; set; } = "";
    public Dictionary<string, string> DocumentFields { get; set; } = new();
    public bool Completed { get; set; }
    public System.Text.Json.JsonElement? RecognitionReport { get; set; }
    public string SizeChartId { get; set; } = "";
}
