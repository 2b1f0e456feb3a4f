using System.Text.Json;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// One product's generation request: the confirmed facts laid onto a template as a layout recipe.
/// SessionKey names the run.
/// </summary>
public sealed class DetailProductionRequest(DetailProductionTemplate template, DetailProductionFolderInput input, DetailProductionFacts facts, JsonElement recipe)
{
    public DetailProductionTemplate Template { get; } = template;
    public DetailProductionFolderInput Input { get; } = input;
    public DetailProductionFacts Facts { get; } = facts;
    public JsonElement Recipe { get; } = recipe;
    public string SessionKey { get; set; } = string.Empty;
}

public static class DetailProductionRequestBuilder
{
    /// <summary>
    /// Refuses a product that lacks what the template requires, naming what to add, before any
    /// layout is built.
    /// </summary>
    public static DetailProductionRequest Create(DetailProductionTemplate template, DetailProductionFolderInput input, DetailProductionFacts facts)
    {
        var missing = DetailProductionAutomaticRecipeBuilder.FindMissingRequiredInformation(template, input, facts);
        if (missing.Count > 0)
            throw new InvalidOperationException("待补充：" + string.Join("；", missing.Select(item => item.Label + "（" + item.MaterialHint + "）")));
        return new DetailProductionRequest(template, input, facts, DetailProductionAutomaticRecipeBuilder.Build(template, input, facts));
    }
}
