namespace AIVideoStudio.Core.Models;

/// <summary>What a job produces; stored by name.</summary>
public enum JobTaskKind
{
    Video,
    LiveVideo,
    Image,
    ReferenceImage,
    ImageEdit,
    ImageVideo,
    ImageToVideo,
    Ootd,
    /// <summary>Names the callers use for a single video job.</summary>
    VideoOriginal = Video,
    VideoRecreation = Video,
    Generate = Video,
    Single = Video,
    Imitation = Video,
    ReferenceVideoRedo = Video,
    /// <summary>Names the callers use for an image job (the runner treats them all as Image).</summary>
    ImageGeneration = Image,
    ImageToImage = Image,
    ProductImage = Image,
    ClientShoot = Image,
    /// <summary>Names the callers use for an outfit-of-the-day job.</summary>
    OotdGenerate = Ootd,
    SeedanceOotd = Ootd,
}
