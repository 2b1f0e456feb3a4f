namespace AIVideoStudio.Core.Services;

/// <summary>
/// The shots of one photo plan that may take a high or low camera-height lock (see
/// LocalPhotoPlan's height locks); passed by reference to the picker that chooses among them.
/// </summary>
internal struct HeightShotScope
{
    public int[] usableHeightShots;
}
