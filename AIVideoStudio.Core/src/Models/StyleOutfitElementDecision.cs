namespace AIVideoStudio.Core.Models;

/// <summary>Whether an outfit element is left out or uses the selected piece.</summary>
public enum StyleOutfitElementDecision
{
    Omit,
    UseSelection,
}
