using System.Text.Json.Nodes;

namespace AIVideoStudio.Core.Services;

/// <summary>One completed background plate: the local file it was saved as, exact cost, server task id.</summary>
public sealed record BuyerShowScenePlateResult(string Path, int ChargedCent, string TaskId);
