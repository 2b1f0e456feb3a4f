namespace AIVideoStudio.Core.Services;

/// <summary>One supplier color whose galleries may differ between that same color's front and back.</summary>
public sealed record BlankImportColorVariant(
    string Color,
    SupplierImportImage Front,
    SupplierImportImage Back);
