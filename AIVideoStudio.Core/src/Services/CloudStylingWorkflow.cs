/*
 * Describes a grouped model image batch job as JSON-serializable records: the editable recipe, the
 * request a user confirms and the server's confirmation of that batch. The confirmation repeats
 * the request fields and adds the batch id, fingerprint, selected selection ids and sample count,
 * and Request rebuilds the request body from them. When they are null, the workflow version and
 * replaced asset id are left out of the written JSON.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using static AIVideoStudio.Core.Services.CloudGarmentClient;

namespace AIVideoStudio.Core.Services;

/// <summary>Editable part of a grouped model image, scene, pose, and light job.</summary>
public sealed record StylingBatchRecipe(
    [property: JsonPropertyName("guidance")] string Guidance,
    [property: JsonPropertyName("target_scopes")] string[] TargetScopes,
    [property: JsonPropertyName("companion_item_ids")] string[] CompanionItemIds,
    [property: JsonPropertyName("presentation_plan")] StylingBatchPresentation PresentationPlan);

/// <summary>Smallest user-confirmed job accepted by the grouped model image-batch endpoint.</summary>
public sealed record StylingBatchRequest(
    [property: JsonPropertyName("source_style_id")] string SourceStyleId,
    [property: JsonPropertyName("group_id")] string GroupId,
    [property: JsonPropertyName("policy")] string Policy,
    [property: JsonPropertyName("gender")] string Gender,
    [property: JsonPropertyName("model_reference")] BoardModelReference ModelReference,
    [property: JsonPropertyName("recipe")] StylingBatchRecipe Recipe,
    [property: JsonPropertyName("workflow_version"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? WorkflowVersion = null)
{
    /// <summary>
    /// Not serialized, so a request with no version omits the field on the wire while code still
    /// reads it as version 1; for example, null gives 1 and 2 gives 2.
    /// </summary>
    [JsonIgnore]
    public int EffectiveWorkflowVersion => WorkflowVersion ?? 1;

    /// <summary>Optional Asset Library identity being replaced for the same request body.</summary>
    [JsonPropertyName("replaces_asset_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReplacesAssetId { get; init; }
}

/// <summary>Exact server-confirmed grouped model image batch.</summary>
public sealed record StylingBatchConfirmation(
    [property: JsonPropertyName("source_style_id")] string SourceStyleId,
    [property: JsonPropertyName("group_id")] string GroupId,
    [property: JsonPropertyName("policy")] string Policy,
    [property: JsonPropertyName("gender")] string Gender,
    [property: JsonPropertyName("model_reference")] BoardModelReference ModelReference,
    [property: JsonPropertyName("recipe")] StylingBatchRecipe Recipe,
    [property: JsonPropertyName("batch_id")] string BatchId,
    [property: JsonPropertyName("fingerprint")] string Fingerprint,
    [property: JsonPropertyName("selected_selection_ids")] string[] SelectedSelectionIds,
    [property: JsonPropertyName("sample_count")] int SampleCount = 3,
    [property: JsonPropertyName("workflow_version"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? WorkflowVersion = null)
{
    /// <summary>
    /// Ignored by JSON in both directions, so a deserialized confirmation has a null Quote until
    /// code sets it through init, and Request does not carry it over.
    /// </summary>
    [JsonIgnore]
    public StylingBatchQuote? Quote { get; init; }

    /// <summary>Optional Asset Library identity being replaced for the same request body.</summary>
    [JsonPropertyName("replaces_asset_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReplacesAssetId { get; init; }

    /// <summary>
    /// Copies only the fields the two records share, passing WorkflowVersion unchanged so a null
    /// stays omitted when written, and sets ReplacesAssetId in an initializer because it is an init
    /// property rather than a constructor parameter.
    /// </summary>
    public StylingBatchRequest Request() =>
        new(SourceStyleId, GroupId, Policy, Gender, ModelReference, Recipe, WorkflowVersion)
        {
            ReplacesAssetId = ReplacesAssetId,
        };
}
