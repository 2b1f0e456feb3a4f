using System.Text.Json;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Product-library actions: the garment analysis names one category of the local action library
/// (PhotoWhiteModelStore "library" entries), and that category's white models are pinned as fixed
/// action references on shots that have none, up to the task's LibraryActionMatchCount.
/// </summary>
public static class PhotoActionLibraryMatcher
{
    public static IReadOnlyList<string> Categories() => PhotoWhiteModelStore.LibraryCategories();

    public static string CategoryInstruction(bool english, IReadOnlyList<string> categories) => english
        ? "Also output \"product_category\": exactly one of " + JsonSerializer.Serialize(categories)
          + ", the action-library category that fits the supplied garments; use \"\" when none fits."
        : "同时输出\"product_category\"：从 " + JsonSerializer.Serialize(categories,
              new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })
          + " 中选出最符合所给服装的一个动作库品类，都不合适时填空串。";

    public static string CategoryReviewInstruction(bool english) => english
        ? "Keep product_category as exactly one of the offered action-library categories, or \"\" when none fits the supplied garments."
        : "product_category 只能是给出的动作库品类之一，都不合适时为空串。";

    /// <summary>The category named in the answer, matched without case to an offered one; "" otherwise.</summary>
    public static string ParseCategory(string json, IReadOnlyList<string> categories)
    {
        try
        {
            using var document = JsonDocument.Parse(PhotoSourceContracts.JsonBody(json));
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("product_category", out var value)
                && value.ValueKind == JsonValueKind.String)
                return categories.FirstOrDefault(c => string.Equals(c, value.GetString()?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";
        }
        catch (JsonException) { }
        return "";
    }

    /// <summary>
    /// Replaces earlier library matches: the category's entries go, in library order, to the first
    /// shots without a fixed action. MatchedLibraryActionCount records how many were pinned.
    /// </summary>
    public static void Apply(ModelPhotoGenerationSpec spec, string category, Action<string>? log)
    {
        spec.FixedActionRefs.RemoveAll(action => action.LibraryMatched);
        spec.MatchedLibraryActionCount = 0;
        if (string.IsNullOrWhiteSpace(category) || spec.LibraryActionMatchCount <= 0)
        {
            log?.Invoke("动作库：没有匹配的商品品类，按系统分配动作。");
            return;
        }
        var entries = PhotoWhiteModelStore.ListLibrary(category);
        var shots = Enumerable.Range(1, spec.Count)
            .Where(shot => spec.FixedActionRefs.All(action => action.Shot != shot))
            .Take(spec.LibraryActionMatchCount).ToArray();
        for (var i = 0; i < shots.Length && i < entries.Count; i++)
            spec.FixedActionRefs.Add(new PhotoFixedAction(shots[i], entries[i].Id,
                new ModelPhotoAsset(entries[i].Path, ModelPhotoSpecFactory.HashFile(entries[i].Path), "action_reference"), true));
        spec.MatchedLibraryActionCount = Math.Min(shots.Length, entries.Count);
        log?.Invoke($"动作库：品类「{category}」为 {spec.MatchedLibraryActionCount} 张指定了动作库动作。");
    }
}
