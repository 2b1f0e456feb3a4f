namespace AIVideoStudio.Core.Models;

/// <summary>What a creative photo may do with the set.</summary>
public enum PhotoSetMode
{
    Preserve,
    Keep,
    Original,
    Rearrange,
    Redesign,
}
