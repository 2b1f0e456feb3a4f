namespace AIVideoStudio.Core.Models;

/// <summary>An application-sourced image used by clean candidate gates.</summary>
public sealed record StyleOutfitAuthority(string Id, string Role, StyleOutfitImage Image);
