/*
 * Distinguishes image media from video media, numbered 0 and 1.
 */
namespace AIVideoStudio.Core.Providers;

public enum MediaKind
{
    Image = 0,
    Video = 1
}
