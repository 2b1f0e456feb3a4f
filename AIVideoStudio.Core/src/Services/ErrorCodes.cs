namespace AIVideoStudio.Core.Services;

/// <summary>Error codes carried by VideoStudioException (by name).</summary>
public enum ErrorCodes
{
    ReferenceSceneEvidenceFailed,
    FrameExtractionFailed
}
