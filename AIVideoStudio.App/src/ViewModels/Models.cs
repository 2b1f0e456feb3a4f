/*
 * Immutable records pass data between view-model steps: an identity request for names, its answer
 * with image path and keep-person flag, and a chosen accessory image.
 */
using System.IO;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Providers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AIVideoStudio.App.ViewModels;

public sealed record VideoIdentityRequest(
    IReadOnlyList<string> Names,
    bool Batch);

public sealed record VideoIdentityAnswer(
    string IdentityPath,
    string Name,
    bool KeepVideoPerson);

public sealed record SelectedAccessoryImage(
    string ItemId,
    string Name,
    string Category,
    string? Path,
    string? NameEnglish = null);
