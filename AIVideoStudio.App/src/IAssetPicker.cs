/*
 * Abstracts asking the user to choose media: one image, several images, a video, or a folder.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AIVideoStudio.App;

public interface IAssetPicker
{
    Task<string?> PickImageAsync();
    Task<IReadOnlyList<string>> PickImagesAsync();
    Task<string?> PickVideoAsync();
    Task<string?> PickFolderAsync();
}
