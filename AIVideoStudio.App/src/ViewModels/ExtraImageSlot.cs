using AIVideoStudio.Core.Providers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AIVideoStudio.App.ViewModels;

/// <summary>
/// One slot in the model+clothing picker grid. A slot may be marked as the
/// primary reference.
/// </summary>
public sealed partial class ExtraImageSlot : ObservableObject
{
    [ObservableProperty]
    private int _ordinal;

    public ExtraImageSlot(int ordinal, InputLimits limits)
        : this(ordinal, limits, null, false)
    {
    }

    /// <summary>
    /// A null asset gives the slot a fresh empty image asset built from the limits.
    /// </summary>
    public ExtraImageSlot(int ordinal, InputLimits limits, MediaAssetViewModel asset, bool isPrimary)
    {
        Ordinal = ordinal;
        IsPrimary = isPrimary;
        Asset = asset ?? new MediaAssetViewModel(MediaKind.Image, limits);
        // Derived properties below read straight from Asset, so each must be re-raised here or
        // bindings go stale; any new Asset-backed property needs adding to the matching branch.
        Asset.PropertyChanged += (_, e) =>
        {
            // A new path changes the file, the preview and the validation, so every forwarded
            // property is raised.
            if (e.PropertyName == nameof(MediaAssetViewModel.Path))
            {
                OnPropertyChanged(nameof(Path));
                OnPropertyChanged(nameof(FileName));
                OnPropertyChanged(nameof(HasFile));
                OnPropertyChanged(nameof(ShowsAddTile));
                OnPropertyChanged(nameof(PreviewError));
                OnPropertyChanged(nameof(HasPreviewError));
                OnPropertyChanged(nameof(Message));
                OnPropertyChanged(nameof(HasMessage));
                OnPropertyChanged(nameof(HasProblem));
            }
            else if (e.PropertyName == nameof(MediaAssetViewModel.PreviewError))
            {
                // Message falls back to PreviewError when there are no validation errors, so the
                // message group is raised too.
                OnPropertyChanged(nameof(PreviewError));
                OnPropertyChanged(nameof(HasPreviewError));
                OnPropertyChanged(nameof(Message));
                OnPropertyChanged(nameof(HasMessage));
                OnPropertyChanged(nameof(HasProblem));
            }
            else if (e.PropertyName == nameof(MediaAssetViewModel.Errors))
            {
                // Validation errors only feed Message and the problem flags, not the preview.
                OnPropertyChanged(nameof(Message));
                OnPropertyChanged(nameof(HasMessage));
                OnPropertyChanged(nameof(HasProblem));
            }
        };
    }

    /// <summary>
    /// A virtual "add one more model image" tile, rendered in the grid after
    /// every real slot. It is not backed by an <see cref="Asset"/> until the
    /// user picks a file.
    /// </summary>
    public bool IsAddPlaceholder { get; init; }

    /// <summary>
    /// Ordinal 0 is never shown as a label because the tile renders as the add tile, and the limits
    /// passed on to its asset are null.
    /// </summary>
    public static ExtraImageSlot CreateAddPlaceholder() =>
        new(0, null!) { IsAddPlaceholder = true };

    /// <summary>The add tile is shown both for the virtual placeholder and for
    /// any real slot that is still empty (reserved, no file yet).</summary>
    public bool ShowsAddTile => IsAddPlaceholder || !HasFile;

    public string AddTileTip =>
        IsAddPlaceholder ? "再加一张（同一套衣服的背面、细节）"
                        : "点一下选模特图（可多选）";

    public bool IsPrimary { get; }

    public MediaAssetViewModel Asset { get; }

    /// <summary>
    /// Label is computed from Ordinal, so it must be re-raised on renumbering.
    /// </summary>
    partial void OnOrdinalChanged(int value) => OnPropertyChanged(nameof(Label));

    /// <summary>The overlay label rendered on top of the tile.</summary>
    public string Label => $"图 {Ordinal}";

    public string FileName => Asset.FileName;

    public bool HasFile => Asset.HasFile;

    public string? PreviewError => Asset.PreviewError;

    public bool HasPreviewError => Asset.HasPreviewError;

    /// <summary>Message shown under the tile — validation errors and preview errors share the spot.</summary>
    public string? Message => string.IsNullOrEmpty(Asset.Errors) ? Asset.PreviewError : Asset.Errors;

    /// <summary>
    /// Validation errors take precedence over the preview error; this is true when either is
    /// non-empty.
    /// </summary>
    public bool HasMessage => !string.IsNullOrEmpty(Message);

    public bool HasProblem => Asset.HasProblem;

    public string? Path => Asset.Path;
}
