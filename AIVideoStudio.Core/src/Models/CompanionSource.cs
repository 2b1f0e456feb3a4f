namespace AIVideoStudio.Core.Models;

/// <summary>Where a companion piece of a shoot plan comes from.</summary>
public enum CompanionSource
{
    Generated,
    SelectedProduct,
    StyleEvidence,
}
