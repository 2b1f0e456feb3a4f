/*
 * Session state: account scope, chosen product folders with template and selection flag, and an
 * optional update time.
 */
namespace AIVideoStudio.Core.Services;

public sealed record DetailProductionSessionProduct(string Folder, string TemplateId, bool Selected);
public sealed record DetailProductionSession(string AccountScope, IReadOnlyList<DetailProductionSessionProduct> Products, DateTimeOffset? UpdatedAt = null);
