namespace AIVideoStudio.Core.Models;

/// <summary>How a job is generated; stored by name.</summary>
public enum GenerationMode
{
    Video,
    /// <summary>The normal pipeline: the reference video is edited.</summary>
    Edit,
    /// <summary>The original (self-directed or realistic) pipeline.</summary>
    Original,
    OriginalOutfit,
    EditExisting,
    Wan25I2V,
    TextToVideo,
    FirstFrame,
    Ingredients,
    OmniReference,
    SingleClip,
    Swap,
    ReferenceVideo,
    VideoWorkflow,
    DirectorAuto,
    /// <summary>The mode the video composer's surface-fidelity clause is written for; nothing in this
    /// version sets it.</summary>
    Surprise,
    /// <summary>Names the callers use for the normal pipeline.</summary>
    Normal = Edit,
    Clone = Edit,
    Considered = Edit,
    Standard = Edit,
    I2V = Edit,
    Replication = Edit,
    /// <summary>Names the callers use for the original pipeline.</summary>
    LocalRedraw = Original,
    OriginalSingle = Original,
    /// <summary>Name the composer uses for a reference-video job.</summary>
    VideoReference = ReferenceVideo,
}
