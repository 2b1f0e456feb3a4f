namespace AIVideoStudio.App.ViewModels;

/// <summary>
/// A local image shown in the smart job multi-image editor. Carries its own
/// preview-error state, so one tile's error shows only on that tile.
/// </summary>
public sealed class LocalImageItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private bool _previewStarted;
    private string _previewError = string.Empty;

    public LocalImageItem(string path, string? previewPath = null)
    {
        Path = path;
        PreviewPath = string.IsNullOrWhiteSpace(previewPath) ? path : previewPath;
    }

    /// <summary>
    /// True for the persistent "+" add-tile that lives at the end of the
    /// horizontal image list.
    /// </summary>
    public bool IsAddPlaceholder { get; init; }

    public static LocalImageItem CreateAddPlaceholder() => new(string.Empty) { IsAddPlaceholder = true };

    public string Path { get; }

    /// <summary>
    /// Path to a scaled preview. Falls back to <see cref="Path"/> when no
    /// preview path is given.
    /// </summary>
    public string PreviewPath { get; }

    public string FileName
    {
        get
        {
            try
            {
                var name = System.IO.Path.GetFileName(Path);
                return string.IsNullOrWhiteSpace(name) ? Path : name;
            }
            catch (ArgumentException)
            {
                return Path;
            }
        }
    }

    /// <summary>
    /// Lazy, per-item preview-error string. The getter primes an async load
    /// the first time it's read; property change notification fires when
    /// the preview finishes.
    /// </summary>
    public string PreviewError
    {
        get
        {
            // The add placeholder has an empty path, so it never starts a preview load and never
            // reports an error.
            if (string.IsNullOrWhiteSpace(Path)) return string.Empty;

            // The flag is set before the load starts so repeated reads during binding start only
            // one load.
            if (!_previewStarted)
            {
                _previewStarted = true;
                _ = LoadPreviewErrorAsync();
            }
            return _previewError;
        }
    }

    public bool HasPreviewError => !string.IsNullOrEmpty(PreviewError);

    private async Task LoadPreviewErrorAsync()
    {
        try
        {
            var preview = await Core.Services.ImagePreviewFactory.LoadAsync(PreviewPath, 320);
            // A failed preview with no message leaves the error empty, so HasPreviewError stays
            // false for it.
            _previewError = preview.Succeeded ? string.Empty : preview.Message ?? string.Empty;
        }
        catch (Exception ex)
        {
            _previewError = "图片预览加载失败：" + ex.Message;
        }
        // Notifying here makes bindings read the getter again, which now returns the stored result
        // without loading twice.
        OnPropertyChanged(nameof(PreviewError));
        OnPropertyChanged(nameof(HasPreviewError));
    }
}
