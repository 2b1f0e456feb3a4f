/*
 * Manages a capped list of reference image paths for a batch, tracks one selected reference whose
 * path drives the preview, and prices the batch at a fixed cost per item. AddPaths, Remove and
 * Clear change References and then call RaiseChanged, because the derived count, price and path
 * properties have no backing fields and raise no change events of their own. The Selected setter
 * keeps each reference's IsSelected flag in step, so at most one reference is flagged.
 */
using System.Collections.ObjectModel;

namespace AIVideoStudio.App.ViewModels;

public sealed class LiveVideoReference : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private bool _isSelected;

    public LiveVideoReference(string path)
    {
        Path = path;
    }

    public string Path { get; }
    public string FileName => System.IO.Path.GetFileName(Path);

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

public sealed class LiveVideoViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public const int MaxReferenceImages = 5;
    public const int PricePerVideoCent = 500;
    public ObservableCollection<LiveVideoReference> References { get; } = new();
    private LiveVideoReference? _selected;

    public LiveVideoReference? Selected
    {
        get => _selected;
        private set
        {
            // Skips the work for the same instance, so the flag is not toggled and no redundant
            // notifications fire.
            if (ReferenceEquals(_selected, value)) return;
            if (_selected is not null) _selected.IsSelected = false;
            _selected = value;
            if (_selected is not null) _selected.IsSelected = true;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PreviewPath));
        }
    }

    public bool HasReferences => References.Count > 0;
    public LiveVideoReference? FirstReference => References.FirstOrDefault();
    public string FirstReferencePath => FirstReference?.Path ?? "";
    public string PreviewPath => Selected?.Path ?? "";
    public int Count => References.Count;
    public bool CanAdd => References.Count < MaxReferenceImages;
    public int TotalCent => References.Count * PricePerVideoCent;
    /// <summary>
    /// Dividing by 100m keeps the fraction: 3 references give TotalCent 1500, shown as ¥15.00.
    /// </summary>
    public string PriceText => Count == 0 ? "" : $"本批 {Count} 条 = ¥{TotalCent / 100m:0.00}";
    public string Hint => $"最多 {MaxReferenceImages} 张；每张参考图生成 1 条 LIVE，用手机拍的照片效果最佳。";
    public string CountText => $"{Count}/{MaxReferenceImages}";

    public int AddPaths(IEnumerable<string> paths)
    {
        var added = 0; LiveVideoReference? first = null;
        foreach (var path in paths)
        {
            // Checked inside the loop, so adding stops at five references and any later paths are
            // ignored.
            if (!CanAdd) break;
            // Blank, missing and already-listed paths are skipped; paths are compared
            // case-insensitively, so "A.jpg" and "a.jpg" count once.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || References.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
            var item = new LiveVideoReference(path); References.Add(item); first ??= item; added++;
        }
        // An existing selection is kept; only an empty selection moves to the first newly added
        // item.
        if (added > 0) { Selected ??= first; RaiseChanged(); }
        return added;
    }

    /// <summary>
    /// Selection can only point at an item in References.
    /// </summary>
    public void Select(LiveVideoReference reference) { if (References.Contains(reference)) Selected = reference; }

    public void Remove(LiveVideoReference reference)
    {
        if (!References.Remove(reference)) return;
        // Removing the selected item moves selection to the first remaining item, or to null when
        // the list is empty.
        if (ReferenceEquals(Selected, reference)) Selected = References.FirstOrDefault();
        RaiseChanged();
    }

    public void Clear()
    {
        if (References.Count == 0) return;
        // Clearing Selected first unflags that item before the list is emptied.
        Selected = null;
        References.Clear(); RaiseChanged();
    }

    private void RaiseChanged()
    {
        OnPropertyChanged(nameof(HasReferences));
        OnPropertyChanged(nameof(FirstReference));
        OnPropertyChanged(nameof(FirstReferencePath));
        OnPropertyChanged(nameof(PreviewPath));
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(CanAdd));
        OnPropertyChanged(nameof(TotalCent));
        OnPropertyChanged(nameof(PriceText));
        OnPropertyChanged(nameof(CountText));
    }
}
