namespace AIVideoStudio.Core.Services;

// Moved as-is from the end of ImageShotGenerator.CreativePoses.cs: the photo prompt files (ModelPhotoSpecFactory,
// PhotoPlanProtocol, ImagePromptMaster, SameStyleRestyling, PhotoCreativeProposal) need it before
// ImageShotGenerator's other parts compile.
/// <summary>镜头与底片分组的对应关系。</summary>
public static class ImageShotPairing
{
    /// <summary>
    /// 第 <paramref name="shotIndex"/> 个镜头要出的那一组底片的序号（从 1 起）。
    /// 组数 0 或 1 时一律是第 1 组。
    /// </summary>
    public static int ReferenceNumber(int shotIndex, int referenceCount) =>
        referenceCount <= 1 || shotIndex <= 0 ? 1 : (shotIndex - 1) % referenceCount + 1;

    /// <summary>总共 <paramref name="shotTotal"/> 个镜头时，每个镜头该用第几组底片（长度与镜头数相等）。</summary>
    public static IReadOnlyList<int> Numbering(int shotTotal, int referenceCount)
    {
        var total = Math.Max(0, shotTotal);
        var numbers = new List<int>(total);
        for (var position = 1; position <= total; position++)
        {
            numbers.Add(ReferenceNumber(position, referenceCount));
        }
        return numbers;
    }

    /// <summary>和它共用同一组底片（同一个生成图）的所有镜头号（含自己），按镜号递增。</summary>
    public static IReadOnlyList<int> Siblings(int shotIndex, int shotTotal, int referenceCount)
    {
        var group = ReferenceNumber(shotIndex, referenceCount);
        // The range is stretched to cover shotIndex even when it is beyond shotTotal, so the
        // result always contains the shot itself.
        var last = Math.Max(Math.Max(1, shotTotal), shotIndex);
        var siblings = new List<int>();
        for (var position = 1; position <= last; position++)
        {
            if (ReferenceNumber(position, referenceCount) == group)
            {
                siblings.Add(position);
            }
        }
        return siblings;
    }

    /// <summary>
    /// 这一格该照着哪一张底片出图。
    ///
    /// 底片在本地已经分好了组（<see cref="ImagePromptMaster.Roles.StyleCount"/>），排在人物底片之后。
    /// 第 N 个生图镜头就照第 N 组底片来（按组数循环）；越界或路径为空时返回 null。
    /// </summary>
    public static string ReferencePath(IReadOnlyList<string> imagePaths, ImagePromptMaster.Roles roles, int shotIndex)
    {
        if (imagePaths == null || imagePaths.Count == 0 || roles.StyleCount <= 0)
        {
            return null;
        }
        // Style images follow the body images in imagePaths. For example, with BodyCount 2 and
        // StyleCount 3, shot 4 maps to group 1, which is index 2.
        var zeroBased = roles.BodyCount + ReferenceNumber(shotIndex, roles.StyleCount) - 1;
        if (zeroBased < 0 || zeroBased >= imagePaths.Count)
        {
            return null;
        }
        var path = imagePaths[zeroBased];
        return string.IsNullOrWhiteSpace(path) ? null : path;
    }

    /// <summary>
    /// 找不到这张底片时才用整批兜底，并落日志，绝不静默。
    /// </summary>
    public static string ResolveAspect(
        IReadOnlyList<string> imagePaths,
        ImagePromptMaster.Roles roles,
        int shotIndex,
        string fallbackAspect = null,
        Action<string> log = null)
    {
        var path = ReferencePath(imagePaths, roles, shotIndex);
        var aspect = ImageAspect.ResolveFromImage(path, log);
        if (aspect != null)
        {
            return aspect;
        }
        // If this shot's own image gives no ratio, the first style image is tried next, unless it
        // is the same file, compared without regard to case.
        var first = ReferencePath(imagePaths, roles, 1);
        if (!string.IsNullOrWhiteSpace(first)
            && !string.Equals(first, path, StringComparison.OrdinalIgnoreCase))
        {
            aspect = ImageAspect.ResolveFromImage(first, log);
            if (aspect != null)
            {
                log?.Invoke($"画幅：第 {shotIndex} 张的底片 {Name(path)} 读不出比例，" +
                    $"回退到本组第一张底片 {Name(first)} 的画幅 {aspect}。");
                return aspect;
            }
        }
        // 走到这里才算真兜底：用整批画幅，并落日志。
        log?.Invoke($"画幅：第 {shotIndex} 张的底片 {Name(path)} 读不出比例，本组第一张也读不出 ⇒ " +
            $"用整批画幅 {fallbackAspect ?? "9:16"}（默认 9:16）。");
        return fallbackAspect;
    }

    private static string Name(string path) =>
        string.IsNullOrWhiteSpace(path) ? "(没拿到这张底片)" : Path.GetFileName(path);
}
