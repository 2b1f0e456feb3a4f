namespace AIVideoStudio.Core.Models;

/// <summary>
/// Explicit values suggest stored numbers; append new modes rather than renumbering.
/// </summary>
public enum VideoPresentationMode
{
    SingleOutfit = 0,
    OutfitCompilation = 1,
    Group = 2,
    ProductVideo = 3,
    LiveVideo = 4
}
