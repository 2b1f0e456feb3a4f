namespace AIVideoStudio.Core.Models;

/// <summary>How creative photos use the photography references.</summary>
public enum PhotoReferenceMode
{
    PerReference,
    FixedScene,
    DiscoverScenes,
    AgentDerives,
}
