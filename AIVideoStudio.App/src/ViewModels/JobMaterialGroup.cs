namespace AIVideoStudio.App.ViewModels;

/// <summary>
/// Smart create/download materials grouped by source. Thumbnail width is
/// derived from the item count + fixed cell size/spacing so the row lays out
/// without a sizing pass.
/// </summary>
public sealed record JobMaterialGroup(
    string Label,
    IReadOnlyList<JobMaterialTile> Tiles)
{
    /// <summary>
    /// Each cell is 76 wide with 8 between cells, so three tiles give 3*76 + 2*8 = 244; Math.Max
    /// keeps an empty group at 0 instead of -8.
    /// </summary>
    public double ThumbnailRowWidth => Tiles.Count * 76 + Math.Max(0, Tiles.Count - 1) * 8;
}

public sealed record JobMaterialTile(string Path, bool IsVideo)
{
    public string FileName
    {
        get
        {
            try
            {
                var name = System.IO.Path.GetFileName(Path);
                // Paths ending in a separator yield an empty name, so the full path is shown
                // rather than a blank label.
                return string.IsNullOrWhiteSpace(name) ? Path : name;
            }
            catch (ArgumentException)
            {
                return Path;
            }
        }
    }
}
