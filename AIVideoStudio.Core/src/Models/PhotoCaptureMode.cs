namespace AIVideoStudio.Core.Models;

/// <summary>What a photo job shoots. Model and Product are the composer's two capture modes in index order.</summary>
public enum PhotoCaptureMode
{
    Model,
    Product,
    SinglePerson,
    Director,
    Photoshoot,
    NewPose,
    RandomOutfit,
    ModelScene,
    EditWhenAvailable,
    FormedSingleImageBatch,
    StyleRestyle,
    /// <summary>Names the callers use for the same modes.</summary>
    ModelStill = Model,
    Person = Model,
    ProductStill = Product,
    FlatLay = Product,
}
