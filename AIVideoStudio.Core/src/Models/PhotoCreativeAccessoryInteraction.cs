namespace AIVideoStudio.Core.Models;

/// <summary>How a creative shot treats accessories.</summary>
public enum PhotoCreativeAccessoryInteraction
{
    Preserve,
    FollowBody,
    ClearProduct,
    StyleSelected,
}
