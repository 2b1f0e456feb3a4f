/*
 * Fills in supplier style records from the .xlsx catalogues in the import root and its 商品资料
 * subfolder, reading the Open XML parts straight from the zip archive. In each worksheet, the
 * first row that names a style column becomes the header row. Every later row whose style number
 * matches a known style adds its composition, its non-empty named fields, its source location and,
 * if still unset, its category. Styles are changed in place, so the objects the caller passed in
 * carry the results.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class SupplierSpreadsheet
{
    public static void Apply(string root, IReadOnlyList<SupplierImportStyle> styles)
    {
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // Keys are trimmed and compared case-insensitively; duplicate style numbers make
        // ToDictionary throw before any file is read.
        var byNumber = styles.ToDictionary(s => s.StyleNo.Trim(), StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(root, "*.xlsx", SearchOption.TopDirectoryOnly)
            .Concat(Directory.Exists(Path.Combine(root, "商品资料"))
                ? Directory.EnumerateFiles(Path.Combine(root, "商品资料"), "*.xlsx")
                : Enumerable.Empty<string>()))
        {
            using var zip = ZipFile.OpenRead(file);
            // Each si element is flattened by joining all its t runs, so rich-text strings come
            // back whole; a workbook without this part gets an empty table.
            var shared = zip.GetEntry("xl/sharedStrings.xml") is { } shEntry
                ? Load(shEntry).Descendants(ns + "si").Select(e =>
                    string.Concat(e.Descendants(ns + "t").Select(t => t.Value))).ToArray()
                : Array.Empty<string>();
            // Matches sheet1.xml, sheet2.xml and so on, processed in the order the archive lists
            // them.
            foreach (var entry in zip.Entries.Where(e =>
                e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.Ordinal) &&
                e.FullName.EndsWith(".xml", StringComparison.Ordinal)))
            {
                Dictionary<string, string>? headers = null;
                // Catalogue layouts vary by supplier, so match column names
                // rather than fixed A/B/C positions.
                string? styleColumn = null;
                foreach (var row in Load(entry).Descendants(ns + "row"))
                {
                    var cells = new Dictionary<string, string>();
                    foreach (var c in row.Elements(ns + "c"))
                    {
                        // The column key is the leading letters of the cell reference, so "C12"
                        // gives "C". A cell without r gets the empty key, and any later such cell
                        // overwrites it.
                        string col = new(((string?)c.Attribute("r") ?? "")
                            .TakeWhile(char.IsLetter).ToArray());
                        string type = (string?)c.Attribute("t") ?? "";
                        string value = type == "inlineStr"
                            ? string.Concat(c.Descendants(ns + "t").Select(t => t.Value))
                            : c.Element(ns + "v")?.Value ?? "";
                        // For shared-string cells the value is an index; an unparsable or
                        // out-of-range index yields an empty string rather than an error.
                        if (type == "s")
                            value = int.TryParse(value, out int index) && index >= 0 && index < shared.Length
                                ? shared[index] : "";
                        // A formula is not a stable value we can store as facts.
                        if (type == "e" || c.Element(ns + "f") is not null) value = "";
                        cells[col] = value.Trim();
                    }
                    if (headers is null)
                    {
                        // Rows before the first one holding any of the three style headers are
                        // skipped; that row's column letter is then used for every later row in
                        // the sheet.
                        styleColumn = cells.FirstOrDefault(c => c.Value is "货号" or "款号" or "商品款号").Key;
                        if (styleColumn is not null) headers = cells;
                        continue;
                    }
                    if (!cells.TryGetValue(styleColumn!, out string? styleValue)) continue;
                    // Keeps a letters-then-digits code with an optional -digits suffix when it is
                    // followed by whitespace, 男版/女版 or the end, so "AB123-2 男版" gives "AB123-2".
                    // If nothing matches, the whole trimmed cell is tried as the key.
                    string key = Regex.Match(styleValue.Trim(),
                        @"^([A-Za-z]+[0-9]+(?:-[0-9]+)?)(?:\s|男版|女版|$)").Groups[1].Value;
                    if (!byNumber.TryGetValue(key.Length > 0 ? key : styleValue.Trim(), out var style)) continue;

                    string comp = Value(new[] { "面料成分", "成分", "材质成分" });
                    // An over-long composition aborts the whole import instead of being truncated.
                    if (comp.Length > 2000)
                        throw new InvalidOperationException($"{styleValue} 成分超过2000字。");
                    // Contradiction stops the run; data is not overwritten by order.
                    if (style.Composition.Length > 0 && comp.Length > 0 && style.Composition != comp)
                        throw new InvalidOperationException($"{styleValue} 在商品表中存在冲突的成分，请核对。");
                    if (comp.Length > 0) style.Composition = comp;
                    // Each non-empty header copies its cell into DocumentFields under the header
                    // text, so a later row for the same style overwrites earlier values and
                    // DocumentSource.
                    foreach (var raw in headers.Where(h => h.Value.Length > 0))
                    {
                        string val = cells.GetValueOrDefault(raw.Key, "");
                        if (val.Length > 0) style.DocumentFields[raw.Value.Trim()] = val;
                    }
                    style.DocumentSource = Path.GetRelativePath(root, file) + " · " +
                        entry.FullName + " · 行 " + (string?)row.Attribute("r");
                    // Category only fills an empty value; unlike composition, a differing later
                    // category is ignored without error.
                    string category = Value(new[] { "品类", "类别" });
                    if (category.Length > 0 && style.Category.Length == 0)
                        style.Category = category;

                    // Returns the first non-empty cell among headers whose text is one of the
                    // given names, scanning in header-row order, or empty.
                    string Value(IEnumerable<string> names) => headers!
                        .Where(h => names.Contains(h.Value.Trim()))
                        .Select(h => cells.GetValueOrDefault(h.Key, "")).FirstOrDefault(v => v.Length > 0) ?? "";
                }
            }
        }
    }

    internal static XDocument Load(ZipArchiveEntry entry)
    {
        // ZipArchiveEntry.Length is the uncompressed size, so each XML part is capped at 32 MiB
        // before parsing.
        if (entry.Length > 32L * 1024 * 1024)
            throw new InvalidOperationException("商品表过大，请拆分后导入。");
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }
}
