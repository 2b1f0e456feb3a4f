namespace AIVideoStudio.Core.Models;

/// <summary>Whose person a model photo shows. The first four follow ImageIdentityChoices in order (the view models cast their index).</summary>
public enum ModelPhotoIdentitySource
{
    Outfit,
    Specified,
    Photography,
    Random,
    FreeModel,
    None,
    NoPersonReference,
    OneClick,
    Extract,
    StyleSubject,
    OutfitTargetUndressed,
    Default,
    /// <summary>Names the callers use for the same sources.</summary>
    FromOutfit = Outfit,
    FromOutfits = Outfit,
    SelectedModel = Specified,
    StableModel = Specified,
    UploadedAppearance = Specified,
    ReferencePortrait = Photography,
    RandomGenerated = Random,
    RandomModel = Random,
}
