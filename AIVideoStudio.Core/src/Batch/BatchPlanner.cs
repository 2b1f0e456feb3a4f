/*
 * Turns one batch request into a list of numbered tasks, or into a failure message, and renders
 * that list as preview text. Plan filters the image and video paths, groups the images into rows,
 * and pairs rows with videos by position, cycling the shorter side. PlanImageBatch builds one task
 * per clothing look and hands each look its own run of reference images, cycling through the
 * reference pool. Both planners reject results above MaxItems, and both rely on the shared
 * extension filters. The injected Random is read only when images are sampled into groups.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Batch;

/// <summary>
/// 批量生成图片 / 视频的纯计算层。
///
/// 吃进"用户这次怎么选的"（<see cref="BatchShape"/> + 各侧的路径列表），
/// 吐出一组已经配好对的任务（<see cref="BatchItem"/>）。刻意做成 static 纯
/// 函数：
///   · 不碰 UI、不碰网络、不碰 DB —— 测试只用造几个路径字符串就能把
///     "短板侧循环"的顺序 pin 死，挡住一次重构就把模特和视频错位的
///     静默事故；
///   · <see cref="ImageExtensions"/> 等常量是判定"这是不是张图"的唯一真相。
/// </summary>
public static class BatchPlanner
{
    /// <summary>单次批量的硬上限。每个任务都是真金白银，宁可拒绝整批，也不替人下单一千条。</summary>
    public const int MaxItems = 100;

    /// <summary>
    /// 图片文件扩展名 —— 判定"目录里这个文件算不算一张可用图片"的唯一真相。
    /// </summary>
    public static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".webp", ".heic"];

    /// <summary>视频文件扩展名 —— 同上。</summary>
    public static readonly string[] VideoExtensions = [".mp4", ".mov", ".m4v", ".avi", ".mkv", ".webm"];

    /// <summary>
    /// 把用户的选择整理成一组逐条任务。<paramref name="images"/> /
    /// <paramref name="videos"/> 只依 <see cref="BatchSpec.Shape"/> 取用。
    /// </summary>
    /// <param name="images">图片目录里的已选路径（不限于图片 —— 会按扩展名过滤）。</param>
    /// <param name="videos">视频目录里的已选路径。</param>
    /// <param name="rng">
    /// <b>每组抽样</b>要用的那只随机数（只有这一个用途）。注入它是为了测试：种子固定就能把
    /// "哪几张、以什么顺序进了第几组"pin 死。不传就用一只新的。
    /// </param>
    public static BatchPlan Plan(
        BatchSpec spec,
        IReadOnlyList<string>? images = null,
        IReadOnlyList<string>? videos = null,
        Random? rng = null)
    {
        // Only the random-sampling branch reads rng, so a caller that never samples groups can
        // leave it null without losing determinism.
        ArgumentNullException.ThrowIfNull(spec);
        rng ??= new Random();

        // Notes are appended in the order the steps run, and DescribePreview prints them in that
        // same order.
        var notes = new List<string>();

        // ---- 图片侧，先取出可用路径 --------------------------------------
        List<string> imagePaths;
        // Each entry is one row, meaning the full set of images sent to a single task, so a row
        // can hold one picture or a whole group.
        List<IReadOnlyList<string>> imageRows = [];
        // ImagesAreMany is tested before UsesGroupedImages. A directory combined with grouping
        // therefore takes its images from the images argument, sorted by file name, and the
        // grouping happens later by random sampling.
        if (spec.ImagesAreMany)
        {
            // 图片目录里的每一张图

            imagePaths = Clean(images, ImageExtensions);
            // The check counts paths after filtering, so a directory that contains only non-image
            // files fails in the same way as an empty one.
            if (imagePaths.Count == 0)
                return BatchPlan.Fail("图片目录里没有可用的图片（支持 jpg / png / bmp / webp / heic）。");
        }
        else if (spec.UsesGroupedImages)
        {
            // 用户亲手选的一组图片，保留选择顺序。
            imagePaths = CleanOrdered(spec.ImageGroupPaths, ImageExtensions);
            // Fewer than two usable pictures after filtering fails the whole plan, and the message
            // depends on whether the presentation is Group.
            if (imagePaths.Count < 2)
                return BatchPlan.Fail(spec.VideoPresentation == VideoPresentationMode.Group
                    ? "多人同框至少要选 2 张人物模特照作为一组。"
                    : "多套合集至少要选 2 张模特图作为一组（每张对应一套穿搭）。");
        }
        else
        {
            // 单图 + 额外的同款图

            imagePaths = CleanOrdered([spec.SingleImagePath, .. spec.SingleImageExtraPaths], ImageExtensions);
            // The main path and the extra paths are filtered together. If SingleImagePath is blank
            // but the extras hold "a.png", imagePaths becomes ["a.png"] and the check passes.
            if (imagePaths.Count == 0)
                return BatchPlan.Fail("还没有选模特图。");
        }

        // ---- 视频侧 ---------------------------------------------------
        List<string> videoPaths;
        // The video side is either a directory, sorted by file name, or the one chosen video.
        if (spec.VideosAreMany)
        {
            // 视频目录里的每一个文件

            videoPaths = Clean(videos, VideoExtensions);
            if (videoPaths.Count == 0)
                return BatchPlan.Fail("视频目录里没有可用的视频（支持 mp4 / mov / m4v / avi / mkv / webm）。");
        }
        else
        {
            // The single video goes through the same extension filter, so a path without a listed
            // video extension produces the "no reference video" failure.
            videoPaths = CleanOrdered([spec.SingleVideoPath], VideoExtensions);
            if (videoPaths.Count == 0)
                return BatchPlan.Fail("还没有选参考视频。");
        }

        // ---- 图片侧 --------------------------------------------------
        //
        // 每行任务要送去的图片【张数】不一定是 1，
        // 所以要先把这一侧拆成"一行 = 一组图片"的列表。
        if (spec.UsesGroupedImages && spec.ImagesAreMany)
        {
            // 图片目录 + 每组几张 + 组数：【组数】是用户定的，
            // 每组从目录里挑 <see cref="BatchSpec.GroupSize"/> 张，组内不重复，组与组之间可能重复。

            int groupSize = Math.Max(2, spec.GroupSize);
            // SampleDistinct cannot draw more distinct pictures than the pool holds, so this guard
            // must run before any sampling.
            if (groupSize > imagePaths.Count)
                return BatchPlan.Fail(
                    $"目录里只有 {imagePaths.Count} 张图，凑不出每组 {groupSize} 张 —— " +
                    $"把「每组张数」调到不超过目录里的图片数。");

            // A GroupCount of zero or below still yields one group. Each group is drawn
            // independently, so one picture can appear in several groups.
            int groupCount = Math.Max(1, spec.GroupCount);
            for (int g = 0; g < groupCount; g++)
                imageRows.Add(SampleDistinct(imagePaths, groupSize, rng));

            // This note is added only in the sampling branch, where the group contents depend on
            // the random seed.
            notes.Add($"每组从 {imagePaths.Count} 张里随机挑 {groupSize} 张，共 {groupCount} 组（每组各抽各的，可能重复）。");
        }
        else if (spec.UsesGroupedImages)
        {
            // 一组图片整组送给每一个任务（选择顺序 = 分配顺序）。
            imageRows.Add(imagePaths);
            // Hand-picked groups become a single row, so the same ordered set goes to every task.
            notes.Add($"这一组 {imagePaths.Count} 张模特图会用在每一个任务上（顺序 = 分配顺序）。");
        }
        else if (!spec.ImagesAreMany && spec.SingleImageIsSet)
        {
            // 整组图片就是每一个任务的输入，不能被拆开一张张发。
            imageRows.Add(imagePaths);
            // In the single-image set mode, all the angles stay together in one row. The note is
            // added only when there really are several pictures.
            if (imagePaths.Count > 1)
                notes.Add($"这 {imagePaths.Count} 张是同一个款的几个角度，会一起发给每一个任务。");
        }
        else
        {
            // 每张图各跑一遍。
            foreach (var p in imagePaths)
                imageRows.Add([p]);
        }

        // ---- 配对 ---------------------------------------------------
        //
        // 两侧条数不同时，短的一侧按序从头循环补齐。
        var videoRows = videoPaths.Select(v => (IReadOnlyList<string>)[v]).ToList();
        // The task count is the longer side. For example, 3 image rows and 5 videos give 5 tasks
        // that use image rows 0, 1, 2, 0, 1.
        int count = Math.Max(imageRows.Count, videoRows.Count);

        // The cap applies to the paired count, so many sampled groups or a large video directory
        // can each exceed it.
        if (count > MaxItems)
            return BatchPlan.Fail(
                $"这一次会生成 {count} 个任务，超过上限 {MaxItems} 个 —— " +
                "每个任务都会真实生成并计费，请把范围缩小一些再试。");
        if (imageRows.Count != videoRows.Count)
        {
            // The sides are unequal here, so exactly one of them is shorter and gets cycled.
            var shortSide = imageRows.Count < videoRows.Count ? "图片" : "视频";
            notes.Add($"图片侧 {imageRows.Count} 个、视频侧 {videoRows.Count} 个：" +
                      $"{shortSide}侧不够，按顺序从头循环补齐 → 一共 {count} 个任务。");
        }
        else
        {
            notes.Add($"图片侧与视频侧各 {imageRows.Count} 个，一一对应 → 一共 {count} 个任务。");
        }

        // Neither side can be empty at this point, because every earlier branch fails on an empty
        // side, so the modulo below never divides by zero.
        var items = new List<BatchItem>(count);
        for (int i = 0; i < count; i++)
        {
            var row = imageRows[i % imageRows.Count];
            // Each video row holds exactly one path, so element [0] is that row's video.
            var video = videoRows[i % videoRows.Count][0];
            // Index starts at 1, and every item carries the same Total for "n/total" displays.
            items.Add(new BatchItem(i + 1, count, row, video));
        }
        // An empty error list marks the plan as runnable.
        return new BatchPlan(items, [], notes);
    }

    // =========================================================================
    // 图片序列批量：服装款 → 人像 → 参考 → 生图 × N。
    // =========================================================================
    public static BatchPlan PlanImageBatch(
        IReadOnlyList<IReadOnlyList<string>> looks,
        IReadOnlyList<string> referencePool,
        bool hasAppearanceImage,
        bool replicate,
        int shotsPerModel = 5,
        IReadOnlyDictionary<string, string>? identityResults = null)
    {
        // Errors are collected rather than returned at once, so a missing look directory and a
        // missing reference directory are both reported together.
        var errors = new List<string>();
        var notes = new List<string>();

        // 每个款是一组 —— 正面、侧面、背面、细节拍一组。
        var looksClean = (looks ?? [])
            .Select(look => CleanOrdered(look, ImageExtensions))
            .Where(look => look.Count > 0)
            .OrderBy(look => LookName(look), StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Looks were filtered to image files, emptied looks were dropped, and the rest were sorted
        // case-insensitively by folder name, so an input with no usable images counts as no looks.
        if (looksClean.Count == 0)
            errors.Add("服装参考：请选一个目录，里面的每个子目录算一个款（子目录里放这个款的服装参考图，可以多张：正面/背面/细节）。");

        var referenceImages = CleanOrdered(referencePool, ImageExtensions);
        if (referenceImages.Count == 0)
            errors.Add("参考图：请选一个目录放参考图（每个款按规则从里面取，不够就从头循环）。");
        if (errors.Count > 0)
            return new BatchPlan([], errors, notes);

        // The same 1–30 clamp appears in DescribeImagePreview, which keeps the preview totals
        // consistent with the plan.
        var shots = Math.Clamp(shotsPerModel, 1, 30);
        // 复刻时每张成图对应一张参考图；不复刻时每个款只拿 1 张参考图。
        int refsPerLook = replicate ? shots : 1;

        var workableLooks = new List<IReadOnlyList<string>>();
        var skippedLooks = new List<string>();
        foreach (var look in looksClean)
        {
            // The first image of a look serves as the key into identityResults.
            string product = look[0];
            string? sourceRole;
            // A look is skipped only when there is no appearance image and identityResults
            // contains its key with a blank value. A look whose key is absent is kept.
            if (!hasAppearanceImage && identityResults is not null
                && identityResults.TryGetValue(product, out sourceRole)
                && string.IsNullOrWhiteSpace(sourceRole))
                skippedLooks.Add(product);
            else
                workableLooks.Add(look);
        }
        if (skippedLooks.Count > 0)
        {
            // At most three skipped file names are listed, and " 等" is appended when there are
            // more.
            var ex = string.Join("、",
                skippedLooks.Take(3).Select(Path.GetFileName));
            notes.Add(
                $"有 {skippedLooks.Count} 个款的服装原图没有可用人物、" +
                $"又未指定其他人物来源，已跳过：{ex}" +
                $"{(skippedLooks.Count > 3 ? " 等" : string.Empty)}。" +
                "请指定模特、沿用摄影参考人物，或补充清晰人物原图。");
        }
        // Having skipped every look is an error, not an empty success.
        if (workableLooks.Count == 0)
        {
            errors.Add("每款服装原图均无可用人物：请指定模特形象图或沿用摄影参考人物。");
            return new BatchPlan([], errors, notes);
        }
        // The cap is checked after skipping, so only looks that will actually run count toward
        // MaxItems.
        if (workableLooks.Count > MaxItems)
            return BatchPlan.Fail(
                $"这一次会生成 {workableLooks.Count} 个任务，超过上限 {MaxItems} 个 —— " +
                "每个任务都会真实生成并计费，请把范围缩小一些再试。");

        // For example, 4 looks with replication and 5 shots need 20 references. With only 12
        // available, this note is added and the indexing below wraps around.
        int need = workableLooks.Count * refsPerLook;
        if (need > referenceImages.Count)
            notes.Add($"参考图只有 {referenceImages.Count} 张，按规则要 {need} 张 —— 不够的部分从第一张开始循环使用。");

        if (replicate)
            notes.Add($"复刻：每个款连取 {shots} 张参考图，成图的第 j 张照着第 j 张参考复刻" +
                      $"（第 1 个款用第 1–{shots} 张，第 2 个款用第 {shots + 1}–{shots * 2} 张…）。");
        else
            notes.Add($"不复刻：每个款只拿 1 张参考图（第 1 个款第 1 张、第 2 个款第 2 张…），" +
                      $"先准备新动作，再生成 {shots} 张（单张也准备；分析包含在图片价格内）。");
        notes.Add($"每个款出 {shots} 张。");
        notes.Add(hasAppearanceImage
            ? "人物：使用指定模特或本张摄影参考人物，以所选人物来源为准。"
            : "人物：使用每款服装原图中检测到的清晰人物；不自动裁头像。");

        int count = workableLooks.Count;
        var items = new List<BatchItem>(count);
        for (int i = 0; i < count; i++)
        {
            var look = workableLooks[i];
            // 第 i 个款从 i×K 号位开始连取 K 张参考图，不够就从头循环。
            var refs = new List<string>(refsPerLook);
            for (int r = 0; r < refsPerLook; r++)
                refs.Add(referenceImages[(i * refsPerLook + r) % referenceImages.Count]);
            // 卡片里这一行描述"款"而不是某张图的文件名 —— 款名来自目录名。
            string title = LookName(look);
            // The title is cut to 28 characters, the same limit SuggestedTitle applies to its
            // stem.
            if (title.Length > 28) title = title[..28];
            // VideoPath is empty here, and the explicit Title takes precedence in SuggestedTitle.
            items.Add(new BatchItem(
                i + 1,
                count,
                look,
                VideoPath: "",
                Title: $"模特照 {i + 1}/{count} · {title}",
                ReferencePaths: refs));
        }

        return new BatchPlan(items, [], notes);
    }

    /// <summary>一个款的名字 = 它所在目录的名字（建议"每个款一个目录"）。</summary>
    private static string LookName(IReadOnlyList<string> look)
    {
        if (look.Count == 0) return string.Empty;
        // The name comes from the parent directory of the look's first image.
        string dir = Path.GetDirectoryName(look[0]) ?? string.Empty;
        // When the path has no directory part, or that part gives no name, the fallback is the
        // first image's file name without its extension.
        string name = string.IsNullOrWhiteSpace(dir)
            ? string.Empty : Path.GetFileName(dir);
        // 没有目录（就在根里放图）时兜底到文件名。
        return string.IsNullOrWhiteSpace(name)
            ? Path.GetFileNameWithoutExtension(look[0]) : name;
    }

    /// <summary>
    /// 确认框 / 预览卡用的说明文字。</summary>
    public static string DescribePreview(BatchPlan plan, int maxRows = 5)
    {
        // A zero-task plan that has errors returns an empty string. Otherwise it returns a prompt
        // saying there is no input yet.
        if (plan.Total == 0)
            return plan.Errors.Count > 0 ? string.Empty : "还没有可执行的输入。";

        var sb = new System.Text.StringBuilder();
        // The layout is a header line, one bullet per note, a blank line, up to maxRows task
        // lines, and a remainder line.
        sb.Append('共').Append(plan.Total).Append(" 个任务");
        foreach (var note in plan.Notes)
            sb.Append('\n').Append("· ").Append(note);
        sb.Append('\n');
        foreach (var item in plan.Items.Take(maxRows))
            sb.Append('\n').Append(item.Index).Append(". ")
              .Append(DescribeImages(item.ImagePaths))
              .Append("  ←  ")
              .Append(Path.GetFileName(item.VideoPath));
        // For example, 12 tasks with maxRows 5 show tasks 1 to 5 followed by "其余 7 个任务".
        if (plan.Total > maxRows)
            sb.Append('\n').Append($"… 其余 {plan.Total - maxRows} 个任务按同样规则依次排下去");
        return sb.ToString();
    }

    /// <summary>图片序列批量专用：改用商品图、参考图目录和"每款张数"描述。</summary>
    public static string DescribeImagePreview(BatchPlan plan,
        string? referenceDirectory, int shotsPerModel, int maxRows = 8)
    {
        if (plan.Total == 0)
            return plan.Errors.Count > 0 ? string.Empty : "还没有可执行的输入。";

        // The header multiplies Total by the clamped shots, so 4 looks with 5 shots reports 20
        // pictures in all.
        int shots = Math.Clamp(shotsPerModel, 1, 30);
        var sb = new System.Text.StringBuilder();
        sb.Append('共').Append(plan.Total).Append(" 个任务 · 每个款出 ").Append(shots)
          .Append(" 张（合计 ").Append(plan.Total * shots).Append(" 张）");
        if (!string.IsNullOrWhiteSpace(referenceDirectory))
            sb.Append('\n').Append("· 参考图目录：").Append(
                Path.GetFileName(referenceDirectory.TrimEnd(Path.DirectorySeparatorChar)));
        foreach (var note in plan.Notes)
            sb.Append('\n').Append("· ").Append(note);
        sb.Append('\n');
        foreach (var item in plan.Items.Take(maxRows))
        {
            sb.Append('\n').Append(item.Index).Append(". ")
              .Append(DescribeImages(item.ImagePaths));
            // The reference suffix is appended only when the item has references.
            if (item.References.Count > 0)
                sb.Append(" ← 参考 ").Append(DescribeImages(item.References));
        }
        if (plan.Total > maxRows)
            sb.Append('\n').Append($"… 其余 {plan.Total - maxRows} 个任务按目录顺序依次排下去");
        return sb.ToString();
    }

    /// <summary>
    /// One path gives its file name, two or three are joined with " + ", and more give the first
    /// three plus the count, for example "a + b + c 等 5 张". An empty list yields an empty string.
    /// </summary>
    private static string DescribeImages(IReadOnlyList<string> paths)
    {
        // 多张时展开前三个文件名，其余只报张数。
        if (paths.Count == 1)
            return Path.GetFileName(paths[0]);
        var names = paths.Take(3).Select(Path.GetFileName).ToArray();
        var joined = string.Join(" + ", names);
        return paths.Count <= 3 ? joined : $"{joined} 等 {paths.Count} 张";
    }

    // -------------------------------------------------------------------------
    // 内部
    // -------------------------------------------------------------------------

    private static List<string> Clean(IReadOnlyList<string>? paths, string[] extensions)
        => CleanCore(paths, extensions, sortByName: true);

    /// <summary>
    /// Keeps the caller's order and is used for hand-picked paths. Clean sorts by file name instead
    /// and is used for directory listings.
    /// </summary>
    private static List<string> CleanOrdered(IReadOnlyList<string>? paths, string[] extensions)
        => CleanCore(paths, extensions, sortByName: false);

    /// <summary>
    /// Blank paths are dropped, extensions are matched case-insensitively, names without a file
    /// part are dropped, and duplicates differing only in case collapse to their first occurrence.
    /// </summary>
    private static List<string> CleanCore(IReadOnlyList<string>? paths, string[] extensions, bool sortByName)
    {
        if (paths is null || paths.Count == 0)
            return [];
        var ordered = paths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p)
            .Where(p => extensions.Contains(Path.GetExtension(p),
                StringComparer.OrdinalIgnoreCase))
            .Where(p => !string.IsNullOrWhiteSpace(Path.GetFileName(p)))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        // 目录来的一侧按文件名排序；用户亲手选的一侧保留选择顺序。
        var list = sortByName
            ? ordered.OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase).ToList()
            : ordered.ToList();
        // Sorting uses the file name alone, so two files with the same name in different folders
        // keep their incoming relative order, since OrderBy is stable.
        return list;
    }

    /// <summary>
    /// 无放回抽样：任意两张都不重复 —— 同一张图出现两次就白占了一个位子。
    /// 结果再按【池子里的下标】升序排一次：抽出来的那几张之间本来有先后，
    /// 不排的话每组顺序随机，下游按顺序做事的环节（以及用户肉眼比较的卡片）就全乱了。
    /// </summary>
    private static IReadOnlyList<string> SampleDistinct(
        IReadOnlyList<string> pool, int count, Random rng)
    {
        // Fisher–Yates 只洗前 count 位就够用了：前 count 位就是抽到的。
        var idx = Enumerable.Range(0, pool.Count).ToArray();
        // Only the first count positions are shuffled. Each one swaps with a random position at or
        // after it, so the first count entries form a uniform draw without repeats.
        for (int i = 0; i < count; i++)
        {
            // Next's upper bound is exclusive, so j stays within the array, and count must not
            // exceed the pool size.
            int j = rng.Next(i, idx.Length);
            (idx[i], idx[j]) = (idx[j], idx[i]);
        }
        // The chosen indices are returned in ascending pool order. If positions 3 and 1 are drawn
        // from a pool of 5, the result is [pool[1], pool[3]].
        return idx.Take(count).OrderBy(i => i).Select(i => pool[i]).ToArray();
    }
}

/// <summary>
/// 用户这次批量的选择。
/// <para>
/// <b>不变量</b>：<see cref="ImagesAreMany"/> 与 <see cref="VideosAreMany"/>
/// 同时为 false —— 那就是单张生成，根本不该走批量。<see cref="Shape"/> 把
/// 这两个布尔共同确定的状态直接命名出来，调用方就不用到处再写一遍
/// "如果图片多了或者视频多了"。
/// </para>
/// </summary>
public sealed class BatchSpec
{
    /// <summary>
    /// 视频侧是否"套合集"—— 参考视频以<b>整段</b>随任务发出，各段不是同一个动作。
    /// 没有显式 <see cref="VideoPresentation"/> 时，它决定图片侧是否按一组整体发送。
    /// </summary>
    public bool IsCompilation { get; set; }

    /// <summary>
    /// 显式视频呈现方式。口播人、多人(2-5 人)同框时图片侧按一组整体发送；
    /// 维持旧调用方的行为时保持 null。
    /// </summary>
    public VideoPresentationMode? VideoPresentation { get; set; }

    /// <summary>
    /// Group and Talking always group the images. With no explicit presentation, IsCompilation
    /// decides, and an explicit other mode turns grouping off even for a compilation.
    /// </summary>
    public bool UsesGroupedImages => VideoPresentation is
        VideoPresentationMode.Group or VideoPresentationMode.Talking
        || (VideoPresentation is null && IsCompilation);

    /// <summary>三种输入编排。</summary>
    public BatchShape Shape { get; set; }

    /// <summary>单图路径（图片侧不是目录时用）。</summary>
    public string SingleImagePath { get; set; }

    /// <summary>
    /// 图片侧不是目录时：<see cref="SingleImagePath"/> 与 <see cref="SingleImageExtraPaths"/>
    /// 是否作为<b>一整组</b>送给每一个任务。为 false 时每张图各成一行任务。
    /// </summary>
    public bool SingleImageIsSet { get; set; }

    /// <summary>单视频路径（视频侧不是目录时用）。</summary>
    public string SingleVideoPath { get; set; }

    /// <summary>图片侧【额外】选中的同款不同角度图（不含 <see cref="SingleImagePath"/> 本身）。</summary>
    public List<string> SingleImageExtraPaths { get; set; } = [];

    /// <summary>图片侧的目录。</summary>
    public string ImageDirectory { get; set; }

    public string VideoDirectory { get; set; }

    /// <summary>
    /// <b>模特图片组</b>模式（见 <see cref="UsesGroupedImages"/>）下，用户亲手选中的那一组图片，
    /// 整组发给每一个任务。至少要 2 张。
    /// </summary>
    public List<string> ImageGroupPaths { get; set; } = [];

    /// <summary>
    /// 图片目录 + 分组时，每组从目录里不重复地抽几张图（至少按 2 张算）。
    /// </summary>
    public int GroupSize { get; set; } = 3;

    /// <summary>
    /// 图片目录 + 分组时，一共抽几组（每组各自独立抽样）。0 / 1 / 任何未设都按 1。
    /// </summary>
    public int GroupCount { get; set; } = 1;

    /// <summary>商品图路径。</summary>
    public List<string> ProductImagePaths { get; set; } = [];

    /// <summary>图片侧来自目录的多张图。</summary>
    public bool ImagesAreMany => Shape is BatchShape.ManyImagesOneVideo or BatchShape.ManyImagesManyVideos;

    /// <summary>视频侧来自目录的视频：任务数随它。</summary>
    public bool VideosAreMany => Shape is BatchShape.OneImageManyVideos or BatchShape.ManyImagesManyVideos;

    /// <summary>口播/混剪所需的指定人物图片。</summary>
    public string AppearanceImagePath { get; set; }
}

/// <summary>
/// 批量里的一行任务：一组输入图、一段参考视频（图片序列批量时为空），
/// 以及可选的标题和参考图。
/// </summary>
public sealed record BatchItem(
    int Index,
    int Total,
    IReadOnlyList<string> ImagePaths,
    string VideoPath,
    string? Title = null,
    IReadOnlyList<string>? ReferencePaths = null)
{
    /// <summary>
    /// 这一行的参考图；没有时为空列表。
    /// <para>
    /// 图片序列批量时每个款拿到<b>自己那几张</b>参考图，而不是所有款共用同一张。
    /// </para>
    /// </summary>
    public IReadOnlyList<string> References => ReferencePaths ?? [];

    /// <summary>不依赖视频路径的任务名 —— 图片序列批量（不要视频）用。</summary>
    public string? Title { get; init; } = Title;

    /// <summary>没有专属标题时由视频和图片生成的默认名。</summary>
    public string SuggestedTitle
    {
        get
        {
            // An explicit non-blank Title wins. Otherwise the name falls back to the video's stem,
            // then to the first image's stem.
            if (!string.IsNullOrWhiteSpace(Title)) return Title!;
            var stem = Path.GetFileNameWithoutExtension(VideoPath);
            // An empty video path yields an empty stem, which is what triggers the fallback to the
            // first image's name.
            if (stem.Length == 0 && ImagePaths.Count > 0)
                stem = Path.GetFileNameWithoutExtension(ImagePaths[0]);
            // For example, a video "dance_01.mp4" at Index 2 of 5 produces "批量 2/5 · dance_01".
            if (stem.Length > 28) stem = stem[..28];
            return $"批量 {Index}/{Total} · {stem}";
        }
    }
}
