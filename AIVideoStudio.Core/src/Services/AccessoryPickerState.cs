/*
 * Holds filter and paging state for picking style library items. SetFilter narrows the fixed item
 * list and returns to page one, PageItems slices that result into pages of eight, and MovePage
 * stays inside the page range. SelectedIds is left untouched by filtering.
 */
namespace AIVideoStudio.Core.Services;

public sealed class AccessoryPickerState
{
    public const int PageSize = 8;
    private readonly IReadOnlyList<StyleLibraryItem> _items;
    private IReadOnlyList<StyleLibraryItem> _filtered;

    public HashSet<string> SelectedIds { get; } = new(StringComparer.Ordinal);
    public int PageNumber { get; private set; } = 1;

    public AccessoryPickerState(IReadOnlyList<StyleLibraryItem> items)
    {
        _filtered = _items = items;
    }

    /// <summary>
    /// Ceiling division with a floor of one: 17 matches give (17 + 7) / 8 = 3 pages, and zero
    /// matches still give 1.
    /// </summary>
    public int PageCount => Math.Max(1, (_filtered.Count + PageSize - 1) / PageSize);
    public int FilteredCount => _filtered.Count;

    public IReadOnlyList<StyleLibraryItem> PageItems =>
        _filtered.Skip((PageNumber - 1) * PageSize).Take(PageSize).ToArray();

    public static string CategoryLabel(string value) => value switch
    {
        "TOP" => "上装",
        "BOTTOM" or "LOWER" => "下装",
        "DRESS" => "连衣裙",
        "SHOES" => "鞋履",
        "BAG" => "包袋",
        "ACCESSORY" => "配饰",
        "" => "未分类",
        _ => value
    };

    public void SetFilter(string query, string? category)
    {
        query = query.Trim();
        // BOTTOM and LOWER count as one category on both the query side and the item side; a null
        // category skips the category test entirely.
        var normalizedCategory = category is "BOTTOM" or "LOWER" ? "LOWER" : category;
        _filtered = _items.Where(i =>
            (category is null || NormalizeCategory(i.Category) == normalizedCategory) &&
            (i.Name + " " + i.NameEnglish + " " + i.Category + " " + CategoryLabel(i.Category))
                .Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
        PageNumber = 1;
    }

    private static string NormalizeCategory(string value)
        => value == "BOTTOM" ? "LOWER" : value ?? "";

    public void MovePage(int offset)
        => PageNumber = (int)Math.Clamp(PageNumber + (long)offset, 1L, PageCount);
}
