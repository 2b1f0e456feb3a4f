/*
 * Immutable record bundling one buyer-show recipe's identity, scene, shot count, capture settings
 * and descriptive text, with value-based equality.
 */
using System.Collections.Generic;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Core.Models;

public sealed record BuyerShowRecipe(
    string Id,
    string Name,
    string Scene,
    string ScenePlateFile,
    int Shots,
    CaptureLook Capture,
    string CaptureLabel,
    string Summary,
    IReadOnlyList<string> Tags);
