/*
 * Defines the entry, value and change records for batch-editing supplier import images, plus the
 * static helpers that use them. Apply validates one set of values, writes them once to each
 * editable image and returns a change for each altered image. Restore takes those changes back
 * field by field. A null value field means that field is left alone throughout.
 */
namespace AIVideoStudio.Core.Services;

public sealed record SupplierImportBatchEntry(SupplierImportStyle Style, SupplierImportImage Image);
public sealed record SupplierImportBatchValues(
    string? Kind = null,
    string? Storage = null,
    string? View = null,
    string? Color = null)
{
    public bool HasChanges => Kind is not null || Storage is not null || View is not null || Color is not null;
}
public sealed record SupplierImportBatchChange(
    SupplierImportBatchEntry Entry,
    SupplierImportBatchValues Before,
    SupplierImportBatchValues After);

/// <summary>Applies one set of field values to editable, unique images; changed fields are recorded as before and after values.</summary>
/// <remarks>The values are validated before any image is changed.</remarks>
public static class SupplierImportBatchEdit
{
    public static bool CanEdit(SupplierImportBatchEntry entry) =>
        !entry.Style.Completed && entry.Style.Images.Contains(entry.Image) &&
        entry.Image.UploadedId.Length == 0 && entry.Image.Error.Length == 0 &&
        entry.Image.Width > 0 && entry.Image.Height > 0;

    public static IReadOnlyList<SupplierImportBatchChange> Apply(
        IEnumerable<SupplierImportBatchEntry> entries, SupplierImportBatchValues values)
    {
        Validate(values);
        var changes = new List<SupplierImportBatchChange>();
        if (!values.HasChanges) return changes;
        // DistinctBy on the image edits an image only once even if several entries list it; the
        // first entry is the one recorded.
        foreach (var entry in entries.DistinctBy(e => e.Image).Where(CanEdit))
        {
            var image = entry.Image;
            // Before holds the current value only for fields being set, so its shape matches
            // values. For example, setting Kind DETAIL and View BACK on a DETAIL/FRONT image gives
            // before (DETAIL, null, FRONT, null).
            var before = new SupplierImportBatchValues(
                values.Kind is null ? null : image.Kind,
                values.Storage is null ? null : image.StorageDisposition,
                values.View is null ? null : image.View,
                values.Color is null ? null : image.Color);
            // Record equality: if every set field already holds its new value, the image is
            // skipped and not recorded.
            if (before == values) continue;
            changes.Add(new SupplierImportBatchChange(entry, before, values));
            Set(image, values);
        }
        return changes;
    }

    public static int Restore(IEnumerable<SupplierImportBatchChange> changes)
    {
        var restored = 0;
        foreach (var change in changes.Where(c => CanEdit(c.Entry)))
        {
            var image = change.Entry.Image;
            var before = change.Before;
            var after = change.After;
            // A field is reverted only if the image still holds the value this change wrote, so
            // later edits to that field are kept. Fields the change did not set stay null and
            // untouched.
            var restore = new SupplierImportBatchValues(
                after.Kind is not null && image.Kind == after.Kind ? before.Kind : null,
                after.Storage is not null && image.StorageDisposition == after.Storage ? before.Storage : null,
                after.View is not null && image.View == after.View ? before.View : null,
                after.Color is not null && image.Color == after.Color ? before.Color : null);
            if (!restore.HasChanges) continue;
            Set(image, restore);
            // Counts images with at least one reverted field, not the fields themselves.
            restored++;
        }
        return restored;
    }

    private static void Set(SupplierImportImage image, SupplierImportBatchValues values)
    {
        if (values.Kind is not null) image.Kind = values.Kind;
        if (values.Storage is not null) image.StorageDisposition = values.Storage;
        if (values.View is not null) image.View = values.View;
        if (values.Color is not null) image.Color = values.Color;
    }

    private static void Validate(SupplierImportBatchValues values)
    {
        // Only non-null fields are checked; Color allows any text up to 200 characters, including
        // empty.
        if (values.Kind is not null and not ("PRODUCT_SOURCE" or "COLOR_COLLECTION" or
            "DETAIL" or "DETAIL_COLLECTION" or "SIZE_CHART" or "COMPOSITION_LABEL" or
            "WORN" or "LOOK_BOARD" or "LOCAL_OUTPUT" or "OTHER" or "FOREIGN") ||
            values.Storage is not null and not ("AUTO" or "CLOUD" or "LOCAL") ||
            values.View is not null and not ("FRONT" or "BACK" or "MULTI" or "UNKNOWN") ||
            values.Color is not null and { Length: > 200 })
        {
            throw new ArgumentException("批量修改的字段值无效。");
        }
    }
}
