/*
 * Classifies style-shoot backgrounds by kind, studio or real scene, and by source.
 */
using AIVideoStudio.Core.Video;

namespace AIVideoStudio.Core.Services.StyleShootV2;

public enum StyleShootV2BackgroundKind
{
    Studio,
    RealScene
}

public enum StyleShootV2BackgroundSource
{
    User,
    Style,
    Photography
}
