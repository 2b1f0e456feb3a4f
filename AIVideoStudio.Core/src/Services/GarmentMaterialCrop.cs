/*
 * Turns a box given on a scale of 0 to 1000, in the order left, top, right, bottom, into pixel
 * bounds that stay inside the image and are at least one pixel wide and high.
 */
namespace AIVideoStudio.Core.Services;
public static class GarmentMaterialCrop
{
    public static (int Left, int Top, int Right, int Bottom) Bounds(int width, int height, double[] box)
    {
        if (width < 1 || height < 1 || box.Length != 4 || box.Any(x => !double.IsFinite(x) || x < 0 || x > 1000)
            || box[0] >= box[2] || box[1] >= box[3]) throw new ArgumentException("白底图坐标无效，请重试识别。");
        // Starts are rounded down and ends are rounded up. Example: width 500 and box x values 100
        // and 101 give left 50 and right ceil(50.5) = 51.
        int left = Math.Clamp((int)Math.Floor(box[0] * width / 1000), 0, width - 1);
        int top = Math.Clamp((int)Math.Floor(box[1] * height / 1000), 0, height - 1);
        return (left, top, Math.Clamp((int)Math.Ceiling(box[2] * width / 1000), left + 1, width),
            Math.Clamp((int)Math.Ceiling(box[3] * height / 1000), top + 1, height));
    }
}
