/*
 * Plans and applies a brightness-only correction so that the images in one batch share their
 * lighting. Plan decodes each source once into a Sample. A Sample holds a trimmed mean of the
 * image's border colours and a coarse pixel grid used for clipping estimates. Plan then groups the
 * samples into scenes, by key or by colour closeness, picks a median or reference target for each
 * scene, and returns one Decision per source path in input order. Apply takes a single Decision
 * and rewrites the image through a colour matrix, but only when its status is corrected. No state
 * survives between calls.
 */
namespace AIVideoStudio.Core.Services;

/// <summary>
/// 自动、保守地统一同一台词生成图组的亮度，不改变画面构图、色相或风格。
/// 统计与修正只依赖分镜地址和当前源文件，因此前一分镜状态不会影响后一分镜。
/// </summary>
public static class SharedLightingColor
{
    public const int Version = 1;
    /// <summary>
    /// Per-channel gain bounds used by Gain before strength scaling and gray mixing. For example, a
    /// target of 200 over a source of 160 gives 1.25, which is cut to 1.18.
    /// </summary>
    public const double MinChannelGain = 0.85;
    public const double MaxChannelGain = 1.18;
    /// <summary>
    /// Scene distances are divided by these values, so an unnamed sample joins a scene only when
    /// its chroma difference is at most 0.05 and its luma difference at most 55.
    /// </summary>
    public const double SceneChromaDistance = 0.05;
    public const double SceneLumaDistance = 55;
    /// <summary>
    /// Absolute limits that TargetMatches applies directly when deciding whether a reference image
    /// fits an unnamed scene's median.
    /// </summary>
    public const double TargetChromaDistance = 0.06;
    public const double TargetLumaDistance = 60;
    public const double MaxTargetChannel = 246;
    /// <summary>
    /// A correction is refused if clipped grid pixels rise by more than one percentage point, or if
    /// they end above 12% after rising by more than 0.2 points. For example, 12.0% rising to 12.5%
    /// is refused by the second rule alone.
    /// </summary>
    public const double MaxIncreaseClipping = 0.010;
    public const double MaxAbsoluteClipping = 0.12;

    /// <summary>
    /// Result for one source path. Group is the scene index: 0 for every image in single-grade mode
    /// and -1 when the image is unreadable. The gains are the multipliers Apply places on the
    /// colour-matrix diagonal, and the target fields hold the chosen scene colour. The two clipped
    /// fields are the measured and projected fractions of clipped grid pixels.
    /// </summary>
    public sealed record Decision(
        string Path, int Group, string Status, string Reason, double GainR, double GainG, double GainB,
        double TargetR, double TargetG, double TargetB, double BeforeClipped, double AfterClipped)
    {
        /// <summary>
        /// Apply returns false without touching the file for any other status.
        /// </summary>
        public bool Corrected => Status == "corrected";
    }

    /// <summary>
    /// R, G and B are the trimmed means of border pixels, and Luma is derived from them with Rec.
    /// 709 weights. BorderSamples counts the averaged pixels, and ClipSamples is the coarse grid
    /// that ProjectClipped re-evaluates under trial gains.
    /// </summary>
    private sealed record Sample(
        string Path, int Width, int Height, double R, double G, double B, double Luma, int BorderSamples,
        double ClippedFraction, IReadOnlyList<(byte R, byte G, byte B)> ClipSamples);

    public static IReadOnlyList<Decision> Plan(
        IReadOnlyList<string> sourcePaths, string? targetPath, CancellationToken cancellationToken,
        IReadOnlyList<string>? sceneKeys = null, double strength = 1, bool singleGrade = false)
    {
        // Indices line up with sourcePaths; a null entry marks an image that ReadSample rejected.
        var samples = new Sample?[sourcePaths.Count];
        for (var i = 0; i < sourcePaths.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            samples[i] = ReadSample(sourcePaths[i]);
        }
        var target = string.IsNullOrWhiteSpace(targetPath) ? null : ReadSample(targetPath);
        var normalizedTarget = string.IsNullOrWhiteSpace(targetPath) ? null : Path.GetFullPath(targetPath);
        string? targetSceneKey = null;
        // A named scene counts as the reference's own scene only when one of the keys resolves to
        // the same full path as the target file, compared case-insensitively.
        if (normalizedTarget is not null && sceneKeys is not null)
        {
            targetSceneKey = sceneKeys.FirstOrDefault(key => !string.IsNullOrWhiteSpace(key)
                && string.Equals(Path.GetFullPath(key), normalizedTarget, StringComparison.OrdinalIgnoreCase));
        }

        if (singleGrade)
        {
            var indices = Enumerable.Range(0, samples.Length).Where(i => samples[i] is not null).ToArray();
            if (indices.Length == 0)
                return sourcePaths.Select((path, i) => Meta(path, -1, "skipped_unreadable", "图片无法解码，保留原图")).ToList();
            // Every readable image is compared to this single group median rather than to its own
            // colour, so the whole batch receives one common gain.
            var groupTarget = MedianTarget(indices.Select(i => samples[i]!).ToArray());
            var selected = target is null ? groupTarget : (target.R, target.G, target.B, target.Luma, Source: "reference");
            var rawR = Gain(selected.R, groupTarget.R);
            var rawG = Gain(selected.G, groupTarget.G);
            var rawB = Gain(selected.B, groupTarget.B);
            // Strength blends each gain toward 1. For example, a gain of 1.18 at strength 0.5
            // becomes 1 + 0.18 × 0.5 = 1.09, and strength 0 yields no change at all.
            var clamped = Math.Clamp(strength, 0, 1);
            if (clamped < 1)
            {
                rawR = 1 + (rawR - 1) * clamped;
                rawG = 1 + (rawG - 1) * clamped;
                rawB = 1 + (rawB - 1) * clamped;
            }
            // 整批模式只调亮度，避免把角色或品牌的主色改成另一种颜色。
            var gray = 0.2126 * rawR + 0.7152 * rawG + 0.0722 * rawB;
            // The weights sum to 1, so gains of 1.1, 1.0 and 0.9 collapse to about 1.014 on all
            // three channels.
            rawR = rawG = rawB = gray;
            var clippingRisk = false;
            var maxIncrease = 0.0;
            // A single risky image marks the whole batch as risky, and maxIncrease records the
            // worst rise for the message text.
            foreach (var i in indices)
            {
                var sample = samples[i]!;
                var projected = ProjectClipped(sample, rawR, rawG, rawB);
                maxIncrease = Math.Max(maxIncrease, projected - sample.ClippedFraction);
                if (projected > sample.ClippedFraction + MaxIncreaseClipping
                    || (projected > MaxAbsoluteClipping && projected > sample.ClippedFraction + 0.002))
                    clippingRisk = true;
            }
            var gradeDecisions = new List<Decision>(sourcePaths.Count);
            for (var i = 0; i < sourcePaths.Count; i++)
            {
                var sample = samples[i];
                if (sample is null) { gradeDecisions.Add(Meta(sourcePaths[i], -1, "skipped_unreadable", "图片无法解码，保留原图")); continue; }
                if (clippingRisk)
                    gradeDecisions.Add(new Decision(sourcePaths[i], 0, "skipped_clipping",
                        $"整批共享色调：预计裁断最高增加 {maxIncrease:P2}，超过安全阈值，整批保留原图",
                        rawR, rawG, rawB, selected.R, selected.G, selected.B, sample.ClippedFraction,
                        ProjectClipped(sample, rawR, rawG, rawB)));
                else if (NearOne(rawR) && NearOne(rawG) && NearOne(rawB))
                    gradeDecisions.Add(new Decision(sourcePaths[i], 0, "already_balanced",
                        "整批亮度已接近目标，无需修改", rawR, rawG, rawB, selected.R, selected.G, selected.B,
                        sample.ClippedFraction, sample.ClippedFraction));
                else gradeDecisions.Add(new Decision(sourcePaths[i], 0, "corrected",
                    $"整批共享色调：{selected.Source} 目标，统一亮度增益 {rawR:0.###}",
                    rawR, rawG, rawB, selected.R, selected.G, selected.B, sample.ClippedFraction,
                    ProjectClipped(sample, rawR, rawG, rawB)));
            }
            return gradeDecisions;
        }

        // 同名场景即使不连续也合并到同一组；无名图片按色度与亮度就近归组。
        var scenes = new List<List<int>>();
        var sceneNames = new List<string?>();
        var centroids = new List<(double R, double G, double B, double Luma)>();
        // Holds only unnamed scene indices, so an unnamed image never joins a named scene. A named
        // scene's centroid stays at its first sample and is never used for matching.
        var assignedCentroids = new List<int>();
        var sceneIndexByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var source = 0; source < samples.Length; source++)
        {
            var sample = samples[source];
            if (sample is null) continue;
            // When sceneKeys is shorter than sourcePaths, the remaining images are treated as
            // unnamed.
            var sceneName = sceneKeys is not null && source < sceneKeys.Count ? sceneKeys[source] : null;
            if (!string.IsNullOrWhiteSpace(sceneName))
            {
                if (!sceneIndexByKey.TryGetValue(sceneName, out var namedIndex))
                {
                    namedIndex = scenes.Count;
                    sceneIndexByKey[sceneName] = namedIndex;
                    scenes.Add([]);
                    sceneNames.Add(sceneName);
                    centroids.Add((sample.R, sample.G, sample.B, sample.Luma));
                }
                scenes[namedIndex].Add(source);
                continue;
            }

            var sceneIndex = -1;
            var sceneDistance = double.MaxValue;
            foreach (var candidateIndex in assignedCentroids)
            {
                var candidate = centroids[candidateIndex];
                var distance = SceneDistance(sample, candidate);
                // Among scenes within the threshold, the closest one wins; ties keep the earlier
                // scene.
                if (distance <= 1 && distance < sceneDistance) { sceneIndex = candidateIndex; sceneDistance = distance; }
            }
            if (sceneIndex < 0)
            {
                sceneIndex = scenes.Count;
                scenes.Add([source]);
                sceneNames.Add(null);
                centroids.Add((sample.R, sample.G, sample.B, sample.Luma));
                assignedCentroids.Add(sceneIndex);
            }
            else
            {
                scenes[sceneIndex].Add(source);
                var previous = centroids[sceneIndex];
                var count = scenes[sceneIndex].Count;
                // Running mean over members. For example, a centroid R of 100 with one member plus
                // a new sample of 130 becomes (100 × 1 + 130) / 2 = 115.
                centroids[sceneIndex] = ((previous.R * (count - 1) + sample.R) / count,
                    (previous.G * (count - 1) + sample.G) / count,
                    (previous.B * (count - 1) + sample.B) / count,
                    (previous.Luma * (count - 1) + sample.Luma) / count);
            }
        }
        // Maps every readable source to its scene, so the lookup below never misses for a non-null
        // sample.
        var sceneIndexBySource = new Dictionary<int, int>();
        for (var sceneIndex = 0; sceneIndex < scenes.Count; sceneIndex++)
            foreach (var sourceIndex in scenes[sceneIndex]) sceneIndexBySource[sourceIndex] = sceneIndex;

        var sceneTargets = new Dictionary<int, (double R, double G, double B, double Luma, string Source)>();
        for (var sceneIndex = 0; sceneIndex < scenes.Count; sceneIndex++)
        {
            var sceneTarget = MedianTarget(scenes[sceneIndex].Select(index => samples[index]!).ToArray());
            var sceneName = sceneNames[sceneIndex];
            // A scene takes the reference colour when its key names the reference file. Without
            // such a key, an unnamed scene takes the reference colour if its median lies within
            // the target distances of the reference.
            var sameCharacter = target is not null && (targetSceneKey is not null
                ? string.Equals(sceneName, targetSceneKey, StringComparison.OrdinalIgnoreCase)
                : sceneName is null && TargetMatches(target, sceneTarget.R, sceneTarget.G, sceneTarget.B, sceneTarget.Luma));
            sceneTargets[sceneIndex] = sameCharacter
                ? (target!.R, target.G, target.B, target.Luma, "reference") : sceneTarget;
        }

        var decisions = new List<Decision>(sourcePaths.Count);
        for (var source = 0; source < sourcePaths.Count; source++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sample = samples[source];
            if (sample is null) { decisions.Add(Meta(sourcePaths[source], -1, "skipped_unreadable", "图片无法解码，保留原图")); continue; }
            var sceneIndex = sceneIndexBySource[source];
            var selected = sceneTargets[sceneIndex];
            // A lone image measured against its own median would always get gain 1. It is
            // therefore reported as lacking a reference unless the reference was assigned to its
            // scene.
            if (scenes[sceneIndex].Count == 1 && selected.Source == "group")
            {
                decisions.Add(Meta(sourcePaths[source], sceneIndex, "skipped_no_reference", "单图且没有可用的场景参考，保留原图"));
                continue;
            }
            // Unlike single-grade mode, each image is compared to its scene target individually.
            var rawR = Gain(selected.R, sample.R);
            var rawG = Gain(selected.G, sample.G);
            var rawB = Gain(selected.B, sample.B);
            var clamped = Math.Clamp(strength, 0, 1);
            if (clamped < 1)
            {
                rawR = 1 + (rawR - 1) * clamped;
                rawG = 1 + (rawG - 1) * clamped;
                rawB = 1 + (rawB - 1) * clamped;
            }
            // 光照只缩放亮度，避免强同色校正把角色移动到另一个颜色场景。
            var gray = 0.2126 * rawR + 0.7152 * rawG + 0.0722 * rawB;
            rawR = rawG = rawB = gray;
            // This check runs before the clipping test, so a balanced image always reports
            // identical before and after clipping.
            if (NearOne(rawR) && NearOne(rawG) && NearOne(rawB))
            {
                decisions.Add(new Decision(sourcePaths[source], sceneIndex, "already_balanced", "场景亮度已接近目标，无需修改", rawR, rawG, rawB,
                    selected.R, selected.G, selected.B, sample.ClippedFraction, sample.ClippedFraction)); continue;
            }
            var fitClipped = ProjectClipped(sample, rawR, rawG, rawB);
            // Only this image is skipped; other images in the same scene are judged on their own.
            if (fitClipped > sample.ClippedFraction + MaxIncreaseClipping
                || (fitClipped > MaxAbsoluteClipping && fitClipped > sample.ClippedFraction + 0.002))
            {
                decisions.Add(new Decision(sourcePaths[source], sceneIndex, "skipped_clipping",
                    $"预计裁断 {sample.ClippedFraction:P2} → {fitClipped:P2}，超过安全阈值，保留原图",
                    rawR, rawG, rawB, selected.R, selected.G, selected.B, sample.ClippedFraction, fitClipped)); continue;
            }
            decisions.Add(new Decision(sourcePaths[source], sceneIndex, "corrected", $"共享光照：{selected.Source} 目标，增益 {rawR:0.###}/{rawG:0.###}/{rawB:0.###}",
                rawR, rawG, rawB, selected.R, selected.G, selected.B, sample.ClippedFraction, fitClipped));
        }
        return decisions;
    }

    public static bool Apply(string sourcePath, string outputPath, Decision decision, Action<string>? log = null)
    {
        // A missing file or a non-corrected decision means no write happens at all.
        if (!decision.Corrected || !File.Exists(sourcePath)) return false;
        string? temp = null;
        try
        {
            using var decoded = SkiaSharp.SKBitmap.Decode(sourcePath);
            if (decoded is null || decoded.Width < 1 || decoded.Height < 1) return false;
            // Row-major 4×5 matrix that scales R, G and B by their gains, adds no offsets and
            // passes alpha through unchanged.
            using var filter = SkiaSharp.SKColorFilter.CreateColorMatrix(
            [(float)decision.GainR, 0, 0, 0, 0, 0, (float)decision.GainG, 0, 0, 0, 0, 0, (float)decision.GainB, 0, 0, 0, 0, 0, 1, 0]);
            using var paint = new SkiaSharp.SKPaint { ColorFilter = filter, IsAntialias = false };
            // The output keeps the source's colour type and alpha type; only channel values
            // change.
            using var corrected = new SkiaSharp.SKBitmap(decoded.Width, decoded.Height, decoded.ColorType, decoded.AlphaType);
            using (var canvas = new SkiaSharp.SKCanvas(corrected)) canvas.DrawBitmap(decoded, 0, 0, paint);
            // 先完整写到临时文件，再替换原文件；失败不会留下半张图。
            temp = outputPath + "." + Guid.NewGuid().ToString("N") + ".lighting-tmp" + Path.GetExtension(outputPath);
            // Encode selects the format from outputPath, and the temp name ends with the same
            // extension, so the temporary file already holds the final format.
            using (var image = Encode(corrected, outputPath))
            using (var stream = File.Create(temp)) image.SaveTo(stream);
            // The move is retried after waits of 120, 240 and 360 ms. A fourth failure is rethrown
            // to the outer catch, which logs it and returns false.
            for (var attempt = 0; ; attempt++)
            {
                try { File.Move(temp, outputPath, overwrite: true); break; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    if (attempt >= 3) throw;
                    Thread.Sleep(120 * (attempt + 1));
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke($"共享光照写入失败，保留原图：{Path.GetFileName(outputPath)} · {ex.Message}");
            return false;
        }
        finally
        {
            // After a successful move the temp file no longer exists, so this only removes
            // leftovers from a failed write or move.
            try { if (temp is not null && File.Exists(temp)) File.Delete(temp); }
            catch { }
        }
    }

    private static Sample? ReadSample(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        using var decoded = SkiaSharp.SKBitmap.Decode(path);
        // Images smaller than 16 pixels on either side are rejected, which Plan reports as
        // unreadable.
        if (decoded is null || decoded.Width < 16 || decoded.Height < 16) return null;
        var pixels = decoded.Pixels;
        var width = decoded.Width;
        var height = decoded.Height;
        // For a 1920×1080 image, border = round(1080 × 0.08) = 86 pixels and step = 1920 / 512 =
        // 3.
        var border = Math.Max(2, (int)Math.Round(Math.Min(width, height) * 0.08));
        var step = Math.Max(1, Math.Max(width, height) / 512);
        var border_pixels = new List<(double Luma, double R, double G, double B)>();
        for (var y = 0; y < height; y += step)
            for (var x = 0; x < width; x += step)
            {
                // Interior pixels are skipped, so only a frame of width border around the edges is
                // measured.
                if (x >= border && x < width - border && y >= border && y < height - border) continue;
                var color = pixels[y * width + x];
                // Nearly transparent pixels are skipped in both this pass and the clipping grid.
                if (color.Alpha < 16) continue;
                var luma = color.Red * 0.2126 + color.Green * 0.7152 + color.Blue * 0.0722;
                border_pixels.Add((luma, color.Red, color.Green, color.Blue));
            }
        if (border_pixels.Count < 32) return null;
        // Pixels are sorted by luma, and the darkest 20% and brightest 20% are dropped. With 100
        // pixels, indices 20 through 79 are averaged.
        border_pixels.Sort((left, right) => left.Luma.CompareTo(right.Luma));
        var trim = (int)(border_pixels.Count * 0.2);
        var high = (int)Math.Ceiling(border_pixels.Count * 0.8);
        if (high <= trim) { trim = 0; high = border_pixels.Count; }
        double r = 0, g = 0, b = 0;
        for (var i = trim; i < high; i++) { r += border_pixels[i].R; g += border_pixels[i].G; b += border_pixels[i].B; }
        var count = high - trim; r /= count; g /= count; b /= count;
        // Coarser grid of about 64 steps along the long side; 1920×1080 with step 30 yields 64 ×
        // 36 samples.
        var clipStep = Math.Max(1, Math.Max(width, height) / 64);
        var clipSamples = new List<(byte R, byte G, byte B)>();
        for (var y = 0; y < height; y += clipStep)
            for (var x = 0; x < width; x += clipStep)
            {
                var pixel = pixels[y * width + x];
                if (pixel.Alpha >= 16) clipSamples.Add((pixel.Red, pixel.Green, pixel.Blue));
            }
        // The fraction of grid pixels already touching either end of the range is the baseline
        // that later projections are compared against.
        var original = clipSamples.Count == 0 ? 0 : clipSamples.Count(IsClipped) / (double)clipSamples.Count;
        return new Sample(path, width, height, r, g, b, r * 0.2126 + g * 0.7152 + b * 0.0722, count, original, clipSamples);
    }

    private static (double R, double G, double B, double Luma, string Source) MedianTarget(Sample[] samples)
    {
        // Each channel's median is taken independently, so the resulting colour need not equal any
        // single image's colour.
        var r = Median(samples.Select(sample => sample.R));
        var g = Median(samples.Select(sample => sample.G));
        var b = Median(samples.Select(sample => sample.B));
        // 背景可能高于白色线稿，避免低色阶分镜被把明亮背景拉向纯白。
        r = Math.Min(MaxTargetChannel, r);
        g = Math.Min(MaxTargetChannel, g);
        b = Math.Min(MaxTargetChannel, b);
        return (r, g, b, r * 0.2126 + g * 0.7152 + b * 0.0722, "group");
    }

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(value => value).ToArray();
        // Defensive result for an empty set; Plan only calls MedianTarget with at least one
        // sample.
        if (sorted.Length == 0) return 0;
        return sorted.Length % 2 == 1 ? sorted[sorted.Length / 2] : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2;
    }
    private static double SceneDistance(Sample sample, (double R, double G, double B, double Luma) centroid)
    {
        // 色度变化是分镜切换的主要依据；亮度差异允许同一角色内部有不同照明。
        return Math.Max(ChromaDistance(sample.R, sample.G, sample.B, centroid.R, centroid.G, centroid.B) / SceneChromaDistance,
            Math.Abs(sample.Luma - centroid.Luma) / SceneLumaDistance);
    }

    private static bool TargetMatches(Sample target, double r, double g, double b, double luma)
        => ChromaDistance(target.R, target.G, target.B, r, g, b) <= TargetChromaDistance
           && Math.Abs(target.Luma - luma) <= TargetLumaDistance;

    private static double ChromaDistance(double r1, double g1, double b1, double r2, double g2, double b2)
    {
        var sum1 = r1 + g1 + b1;
        var sum2 = r2 + g2 + b2;
        // Near-black colours get distance 1, far beyond both chroma limits, so they never match by
        // chroma.
        if (sum1 < 1 || sum2 < 1) return 1;
        var cr = r1 / sum1 - r2 / sum2;
        var cg = g1 / sum1 - g2 / sum2;
        var cb = b1 / sum1 - b2 / sum2;
        return Math.Sqrt(cr * cr + cg * cg + cb * cb);
    }

    /// <summary>
    /// Sources darker than 1 on a channel keep gain 1 rather than dividing by a tiny value.
    /// </summary>
    private static double Gain(double target, double source)
        => source >= 1 ? Math.Clamp(target / source, MinChannelGain, MaxChannelGain) : 1;
    /// <summary>
    /// Gains within 0.002 of 1 count as unchanged.
    /// </summary>
    private static bool NearOne(double value) => Math.Abs(value - 1) < 0.002;

    /// <summary>
    /// Any channel at 0–2 or 253–255 counts as clipped.
    /// </summary>
    private static bool IsClipped((byte R, byte G, byte B) color) => color.R <= 2 || color.G <= 2 || color.B <= 2 || color.R >= 253 || color.G >= 253 || color.B >= 253;

    /// <summary>
    /// Applies the trial gains to the stored grid with rounding and clamping, then counts pixels
    /// using the same limits as IsClipped.
    /// </summary>
    private static double ProjectClipped(Sample sample, double gainR, double gainG, double gainB)
    {
        if (sample.ClipSamples.Count == 0) return 0;
        var clipped = 0;
        foreach (var color in sample.ClipSamples)
        {
            var red = Math.Clamp((int)Math.Round(color.R * gainR), 0, 255);
            var green = Math.Clamp((int)Math.Round(color.G * gainG), 0, 255);
            var blue = Math.Clamp((int)Math.Round(color.B * gainB), 0, 255);
            if (red <= 2 || green <= 2 || blue <= 2 || red >= 253 || green >= 253 || blue >= 253) clipped++;
        }
        return (double)clipped / sample.ClipSamples.Count;
    }

    private static SkiaSharp.SKData Encode(SkiaSharp.SKBitmap bitmap, string path)
    {
        // PNG output is written unfiltered at compression level 1, trading file size for encoding
        // speed.
        if (Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase))
        {
            using var pixmap = bitmap.PeekPixels()
                ?? throw new InvalidOperationException("无法读取输出像素。");
            return pixmap.Encode(new SkiaSharp.SKPngEncoderOptions(
                SkiaSharp.SKPngEncoderFilterFlags.NoFilters, 1));
        }
        using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
        // Any extension other than .png or .webp is encoded as JPEG, and both lossy formats use
        // quality 95.
        return image.Encode(EncoderFor(path), 95);
    }

    private static SkiaSharp.SKEncodedImageFormat EncoderFor(string path)
        => Path.GetExtension(path).ToLowerInvariant() == ".webp" ? SkiaSharp.SKEncodedImageFormat.Webp : SkiaSharp.SKEncodedImageFormat.Jpeg;
    /// <summary>
    /// Placeholder decision with neutral gains and zeroed targets and clipping, used for skipped
    /// images.
    /// </summary>
    private static Decision Meta(string path, int group, string status, string reason)
        => new(path, group, status, reason, 1, 1, 1, 0, 0, 0, 0, 0);
}
