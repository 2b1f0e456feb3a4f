/*
 * Enumerations naming the selection stage, product origin and on-screen visibility of a style
 * outfit.
 */
namespace AIVideoStudio.Core.Models;

public enum StyleOutfitSelectionStage
{
    OriginalCatalog = 0,
    OriginalStyleLibrary = 1,
    RecolorCatalog = 2,
    RecolorStyleLibrary = 3,
    EvidenceOrGenerated = 4
}

public enum StyleOutfitProductOrigin
{
    CatalogColor = 0,
    StyleLibraryItem = 1
}

public enum StyleOutfitVisibility
{
    Visible = 0,
    PartlyOccluded = 1,
    OutOfFrame = 2
}
