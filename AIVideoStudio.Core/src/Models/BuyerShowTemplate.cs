/*
 * Immutable record holding a buyer-show template: scene, cover and preview files, shot count,
 * capture settings and tags. Optional styling, framing, tone, cloud-pack and owner data fall back
 * to the defaults below when omitted.
 */
using System.Collections.Generic;

namespace AIVideoStudio.Core.Models;

/// <summary>
/// Defaults mean a template is enabled, has a "3:4" cover and is not built-in unless stated.
/// Previews, Framings, CloudPackId and the owner ids default to null, so readers must handle null.
/// </summary>
public sealed record BuyerShowTemplate(
    string Id,
    string Name,
    string Scene,
    string ScenePlateFile,
    string CoverFile,
    int Shots,
    string Capture,
    string CaptureLabel,
    string Summary,
    IReadOnlyList<string> Tags,
    bool Enabled = true,
    string CoverAspect = "3:4",
    int SortOrder = 0,
    bool BuiltIn = false,
    IReadOnlyList<string>? Previews = null,
    string Styling = "",
    IReadOnlyList<string>? Framings = null,
    string ScenePrompt = "",
    string StylingDirection = "",
    string StylingNotes = "",
    string Gender = "",
    string TargetScope = "",
    string? CloudPackId = null,
    int CloudVersion = 0,
    bool IncludeChildren = true,
    string ToneKey = "",
    string TonePrompt = "",
    bool Public = false,
    int? OwnerAccountId = null,
    int? OwnerSubaccountId = null,
    string OwnerName = "",
    string CatalogRevision = "");
