/*
 * Matches the colour of background and product images to a reference using SkiaSharp colour
 * matrices, leaving alpha unchanged. Analyze samples the whole image on a stride and builds a
 * luma/RGB mean and standard-deviation profile, which NormalizeFile turns through Apply and
 * Channel into one gain and bias shared by R, G and B. The border-band readers (IsLightStudio,
 * AnalyzeWhitePoint, BorderMean) sample only an outer ring and feed the per-channel gains of the
 * white-studio and point normalizers. Every writer encodes to a uniquely named temp file, moves it
 * over the destination, and deletes any leftover temp in finally. The in-place variants copy the
 * original into a backup directory first, and NormalizeBackgrounds reuses hash-named cache files.
 */
using System.Security.Cryptography;
using System.Text;
using SkiaSharp;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// 色调/白平衡统一（接入"品类专属·背景方案与拍摄规则"）。
///
/// 痛点：逐张拍的背景板和生成出来的商品图，往往来自不同相机/时间/不同的白平衡偏置，
/// 色温（蓝/橙偏离）和对比不一致，放进同一个清单里一看就有"不是同一家店拍的"那种违和感。
///
/// 做法：以参考图为目标，对背景/商品图做一次简单的仿射颜色变换（亮度均值 bias 和标准差 gain，
/// 或按边框带均值逐通道增益），不依赖模型理解、不碰构图，alpha 通道原样保留。
/// 失败（文件坏掉/格式不支持）时退回原图。
/// </summary>
public static class ToneHarmonizer
{
    /// <summary>缓存文件名的格式版本。算法或白点的算法变了就递增，让旧缓存不再命中。</summary>
    public const int Version = 3;

    /// <summary>分析可能很大的图（比如 4000×6000 拍摄原图）用不上每个像素——影调统计本来就是
    /// 全图的均值/标准差，步长采样已经足够稳定。</summary>
    public static ToneProfile? Analyze(string path, int maxSamplesPerSide = 512)
    {
        // Blank or missing paths, undecodable files and images under 8 pixels on either side give
        // null.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        using var bitmap = SKBitmap.Decode(path);
        if (bitmap is null || bitmap.Width < 8 || bitmap.Height < 8) return null;

        // Stride is the long side over maxSamplesPerSide, and values below 32 act as 32. Example:
        // 6000×4000 with 512 gives 6000/512 = 11, so every 11th pixel on both axes is read, about
        // 546×364 samples; long sides up to 512 read every pixel.
        var step = Math.Max(1, Math.Max(bitmap.Width, bitmap.Height) / Math.Max(32, maxSamplesPerSide));
        double sumR = 0, sumG = 0, sumB = 0, sumR2 = 0, sumG2 = 0, sumB2 = 0, sumL = 0, sumL2 = 0;
        var n = 0;
        for (var y = 0; y < bitmap.Height; y += step)
        {
            for (var x = 0; x < bitmap.Width; x += step)
            {
                var c = bitmap.GetPixel(x, y);
                sumR += c.Red; sumG += c.Green; sumB += c.Blue;
                // Squares are summed in double so the variance can be taken later as mean of
                // squares minus squared mean.
                sumR2 += (double)c.Red * c.Red; sumG2 += (double)c.Green * c.Green; sumB2 += (double)c.Blue * c.Blue;
                // Rec. 709 luma weights applied directly to the stored 0–255 channel values.
                var luma = c.Red * 0.2126 + c.Green * 0.7152 + c.Blue * 0.0722;
                sumL += luma; sumL2 += luma * luma;
                n++;
            }
        }
        if (n == 0) return null;
        var meanR = sumR / n;
        var meanG = sumG / n;
        var meanB = sumB / n;
        var meanL = sumL / n;
        // Each variance is floored at 0 so rounding cannot hand Math.Sqrt a tiny negative and
        // yield NaN; the last argument is the sample count.
        return new ToneProfile(
            meanR, meanG, meanB,
            Math.Sqrt(Math.Max(0, sumR2 / n - meanR * meanR)),
            Math.Sqrt(Math.Max(0, sumG2 / n - meanG * meanG)),
            Math.Sqrt(Math.Max(0, sumB2 / n - meanB * meanB)),
            meanL, Math.Sqrt(Math.Max(0, sumL2 / n - meanL * meanL)),
            n);
    }

    /// <summary>
    /// 判断一张"参考图"是不是"浅色棚拍"（纯白背景台）。
    ///
    /// 判定条件：
    /// 1. 边框带中位亮度 ≥220（bandFraction=0.08 ≈ 参考图短边的 8% 环带；灰底图的灰环
    ///    不会命中 220 这个阈值，而真正的摄影白背景环带中位亮度稳定在更高的位置）。
    /// 2. 边框的平均色度很低（max-min ≤12）：放过略带暖偏的白背景，拦截明显带冷暖色偏的
    ///    说明图/示意图。
    /// 没配置参考图、文件读不出来、或者根本不是纯白的背景，统一返回 false。
    /// </summary>
    public static bool IsLightStudio(string path, double bandFraction = 0.08)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        using var bitmap = SKBitmap.Decode(path);
        if (bitmap is null || bitmap.Width < 16 || bitmap.Height < 16) return false;

        // Ring width is the short side times the fraction clamped to 0.02–0.25, at least 2 pixels.
        // Example: 3000×4000 at 0.08 gives 240 pixels from each edge.
        var band = Math.Max(2, (int)(Math.Min(bitmap.Width, bitmap.Height) * Math.Clamp(bandFraction, 0.02, 0.25)));
        var step = Math.Max(1, Math.Max(bitmap.Width, bitmap.Height) / 512);
        var lumas = new List<double>();
        double chromaSum = 0;
        for (var y = 0; y < bitmap.Height; y += step)
        {
            for (var x = 0; x < bitmap.Width; x += step)
            {
                // Only pixels within band of some edge are kept; anything inside the inner
                // rectangle is skipped.
                if (x >= band && x < bitmap.Width - band && y >= band && y < bitmap.Height - band) continue;
                var c = bitmap.GetPixel(x, y);
                lumas.Add(c.Red * 0.2126 + c.Green * 0.7152 + c.Blue * 0.0722);
                // Chroma is the max channel minus the min channel, so 0 for any pure grey or
                // white.
                chromaSum += Math.Max(c.Red, Math.Max(c.Green, c.Blue)) - Math.Min(c.Red, Math.Min(c.Green, c.Blue));
            }
        }
        if (lumas.Count == 0) return false;
        lumas.Sort();
        // Takes the upper-middle value of the sorted lumas as the median. Example: a ring of
        // (250,248,240) has luma about 247.8 and chroma 10, so it passes both tests.
        return lumas[lumas.Count / 2] >= 220 && chromaSum / lumas.Count <= 12;
    }

    /// <summary>"浅色棚拍"边框带的 RGB 均值，作为白点。
    ///
    /// 只统计亮度 ≥200 且色度（max−min）≤20 的像素：保留暖白本底，排除背景板上的
    /// 灰/蓝色斑块。一个符合条件的像素都没有时返回 null。</summary>
    public static WhitePoint? AnalyzeWhitePoint(string path, double bandFraction = 0.08)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        using var bitmap = SKBitmap.Decode(path);
        if (bitmap is null || bitmap.Width < 16 || bitmap.Height < 16) return null;
        var band = Math.Max(2, (int)(Math.Min(bitmap.Width, bitmap.Height) * Math.Clamp(bandFraction, 0.02, 0.25)));
        var step = Math.Max(1, Math.Max(bitmap.Width, bitmap.Height) / 512);
        double sumR = 0, sumG = 0, sumB = 0;
        var n = 0;
        for (var y = 0; y < bitmap.Height; y += step)
        {
            for (var x = 0; x < bitmap.Width; x += step)
            {
                if (x >= band && x < bitmap.Width - band && y >= band && y < bitmap.Height - band) continue;
                var c = bitmap.GetPixel(x, y);
                var luma = c.Red * 0.2126 + c.Green * 0.7152 + c.Blue * 0.0722;
                // Dark pixels (luma under 200) and tinted ones (chroma over 20) are left out of
                // the white-point average.
                if (luma < 200) continue;
                var chroma = Math.Max(c.Red, Math.Max(c.Green, c.Blue)) - Math.Min(c.Red, Math.Min(c.Green, c.Blue));
                if (chroma > 20) continue;
                sumR += c.Red; sumG += c.Green; sumB += c.Blue;
                n++;
            }
        }
        // The count n travels with the averages so callers can see how many ring pixels qualified.
        return n == 0 ? null : new WhitePoint(sumR / n, sumG / n, sumB / n, n);
    }

    /// <summary>
    /// 把一张浅色棚拍图的白点拽到目标白点上（目标每通道上限 246，增益限制在 0.8–1.25），
    /// 原地替换，并在 <paramref name="backupDirectory"/> 里留一份原图备份。已经足够接近时不重编码。
    /// </summary>
    public static bool NormalizeWhiteStudioInPlace(string path, WhitePoint target, string backupDirectory, Action<string>? log = null)
    {
        if (!File.Exists(path)) return false;
        var current = AnalyzeWhitePoint(path);
        // Requires every measured channel to be at least 1, so the target/current divisions below
        // stay finite.
        if (current is null || current.R < 1 || current.G < 1 || current.B < 1) return false;

        // Target channels above 246 are lowered to 246 before the gains are taken. Example: target
        // (250,245,240) against current (230,235,245) gives gains 246/230 ≈ 1.070, 245/235 ≈ 1.043
        // and 240/245 ≈ 0.980.
        var targetR = Math.Min(target.R, 246);
        var targetG = Math.Min(target.G, 246);
        var targetB = Math.Min(target.B, 246);
        var gainR = Math.Clamp(targetR / current.R, 0.8, 1.25);
        var gainG = Math.Clamp(targetG / current.G, 0.8, 1.25);
        var gainB = Math.Clamp(targetB / current.B, 0.8, 1.25);
        // When every gain is within 0.002 of 1 the file is left untouched, with no backup written,
        // and this still counts as success.
        if (Math.Abs(gainR - 1) < 0.002 && Math.Abs(gainG - 1) < 0.002 && Math.Abs(gainB - 1) < 0.002) return true;

        string? temp = null;
        try
        {
            Directory.CreateDirectory(backupDirectory);
            var backup = Path.Combine(backupDirectory, Path.GetFileName(path));
            // An existing backup is never overwritten, so repeated runs keep the first copy saved
            // rather than an already adjusted one.
            if (!File.Exists(backup)) File.Copy(path, backup, false);

            using var bitmap = SKBitmap.Decode(path);
            if (bitmap is null) return false;
            // Diagonal matrix: each colour channel is multiplied by its own gain, alpha passes
            // through, and the offset column is zero.
            using var filter = SKColorFilter.CreateColorMatrix(new[]
            {
                (float)gainR, 0f, 0f, 0f, 0f,
                0f, (float)gainG, 0f, 0f, 0f,
                0f, 0f, (float)gainB, 0f, 0f,
                0f, 0f, 0f, 1f, 0f,
            });
            using var paint = new SKPaint { ColorFilter = filter, IsAntialias = false };
            using var output = new SKBitmap(bitmap.Width, bitmap.Height, bitmap.ColorType, bitmap.AlphaType);
            using (var canvas = new SKCanvas(output))
            {
                canvas.DrawBitmap(bitmap, 0, 0, paint);
            }
            // The temp file sits beside the target and keeps its extension, and the GUID keeps
            // concurrent runs from colliding.
            temp = path + "." + Guid.NewGuid().ToString("N") + ".white-tmp" + Path.GetExtension(path);
            using (var image = SKImage.FromBitmap(output))
            using (var data = image.Encode(EncoderFor(path), 95))
            using (var stream = File.Create(temp))
            {
                data.SaveTo(stream);
            }
            // The original is replaced only after the encoded temp has been fully written and
            // closed, so an encoding failure leaves it intact.
            File.Move(temp, path, true);
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke($"浅色棚拍白点统一失败（保留原图）：{Path.GetFileName(path)} · {ex.Message}");
            return false;
        }
        finally
        {
            // After a successful move the temp path no longer exists and this does nothing;
            // otherwise it removes the partial file.
            TryDelete(temp);
        }
    }

    /// <summary>边框带（不做亮度/色度过滤）的 RGB 均值。</summary>
    public static WhitePoint? AnalyzeBorderMean(string path, double bandFraction = 0.08)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        using var bitmap = SKBitmap.Decode(path);
        return bitmap is null ? null : BorderMean(bitmap, bandFraction);
    }

    private static WhitePoint? BorderMean(SKBitmap bitmap, double bandFraction = 0.08)
    {
        // Images under 16 pixels on either side have no border estimate.
        if (bitmap.Width < 16 || bitmap.Height < 16) return null;
        var band = Math.Max(2, (int)(Math.Min(bitmap.Width, bitmap.Height) * Math.Clamp(bandFraction, 0.02, 0.25)));
        var step = Math.Max(1, Math.Max(bitmap.Width, bitmap.Height) / 512);
        double sumR = 0, sumG = 0, sumB = 0;
        var n = 0;
        for (var y = 0; y < bitmap.Height; y += step)
        {
            for (var x = 0; x < bitmap.Width; x += step)
            {
                // Same ring as IsLightStudio, but every ring pixel counts, with no luma or chroma
                // filter.
                if (x >= band && x < bitmap.Width - band && y >= band && y < bitmap.Height - band) continue;
                var c = bitmap.GetPixel(x, y);
                sumR += c.Red; sumG += c.Green; sumB += c.Blue;
                n++;
            }
        }
        return n == 0 ? null : new WhitePoint(sumR / n, sumG / n, sumB / n, n);
    }

    /// <summary>
    /// 按边框带均值把源图逐通道缩放到目标上（增益限制在 0.5–2.5），输出到
    /// <paramref name="destination"/>——<strong>源文件一字不动</strong>。
    /// </summary>
    /// <returns>统一出来的图已写入 <paramref name="destination"/> 返回 <c>true</c>；调不动时返回 <c>false</c>，调用方直接继续用源文件。</returns>
    public static bool NormalizePointFile(string source, WhitePoint target, string destination, Action<string>? log = null)
    {
        if (!File.Exists(source)) return false;
        using var bitmap = SKBitmap.Decode(source);
        if (bitmap is null) return false;
        var current = BorderMean(bitmap);
        // Every border channel must be at least 1 so the gain divisions below stay finite.
        if (current is null || current.R < 1 || current.G < 1 || current.B < 1) return false;

        // Wider gain range than the white-studio path. Example: target 240 over current 120 gives
        // 2.0, while current 60 would give 4.0, clamped to 2.5.
        var gainR = Math.Clamp(target.R / current.R, 0.5, 2.5);
        var gainG = Math.Clamp(target.G / current.G, 0.5, 2.5);
        var gainB = Math.Clamp(target.B / current.B, 0.5, 2.5);
        string? temp = null;
        try
        {
            // Assumes destination includes a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            if (Math.Abs(gainR - 1) < 0.002 && Math.Abs(gainG - 1) < 0.002 && Math.Abs(gainB - 1) < 0.002)
            {
                // Near-identity gains copy the source bytes as they are, overwriting destination
                // without re-encoding.
                File.Copy(source, destination, true);
                return true;
            }

            using var filter = SKColorFilter.CreateColorMatrix(new[]
            {
                (float)gainR, 0f, 0f, 0f, 0f,
                0f, (float)gainG, 0f, 0f, 0f,
                0f, 0f, (float)gainB, 0f, 0f,
                0f, 0f, 0f, 1f, 0f,
            });
            using var paint = new SKPaint { ColorFilter = filter, IsAntialias = false };
            using var output = new SKBitmap(bitmap.Width, bitmap.Height, bitmap.ColorType, bitmap.AlphaType);
            using (var canvas = new SKCanvas(output))
            {
                canvas.DrawBitmap(bitmap, 0, 0, paint);
            }
            // Temp path gets a GUID and keeps destination's extension, while the encoder is chosen
            // from destination itself.
            temp = destination + "." + Guid.NewGuid().ToString("N") + ".point-tmp" + Path.GetExtension(destination);
            using (var image = SKImage.FromBitmap(output))
            using (var data = image.Encode(EncoderFor(destination), 95))
            using (var stream = File.Create(temp))
            {
                data.SaveTo(stream);
            }
            File.Move(temp, destination, true);
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke($"背景色调统一失败（保留原背景）：{Path.GetFileName(source)} · {ex.Message}");
            return false;
        }
        finally
        {
            TryDelete(temp);
        }
    }

    /// <summary>
    /// 同 <see cref="NormalizePointFile"/>，但原地替换，并在 <paramref name="backupDirectory"/> 里留一份原图备份。
    /// </summary>
    public static bool NormalizePointInPlace(string path, WhitePoint target, string backupDirectory, Action<string>? log = null)
    {
        if (!File.Exists(path)) return false;
        string? temp = null;
        try
        {
            Directory.CreateDirectory(backupDirectory);
            var backup = Path.Combine(backupDirectory, Path.GetFileName(path));
            // The backup is taken before any pixel work, so even a later failure leaves a backup
            // behind.
            if (!File.Exists(backup)) File.Copy(path, backup, false);

            // The temp keeps the original extension because NormalizePointFile picks its encoder
            // from the destination name, so the replaced file keeps its format.
            temp = path + "." + Guid.NewGuid().ToString("N") + ".point-inplace" + Path.GetExtension(path);
            // On false nothing has been moved; any temp it created is cleared in finally.
            if (!NormalizePointFile(path, target, temp, log)) return false;
            File.Move(temp, path, true);
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke($"参考图色调统一失败（保留原图）：{Path.GetFileName(path)} · {ex.Message}");
            return false;
        }
        finally
        {
            TryDelete(temp);
        }
    }

    /// <summary>把源图的亮度均值/对比拉向 <paramref name="target"/>，按 <paramref name="strength"/> 混合，输出到 <paramref name="destination"/>。</summary>
    public static bool NormalizeFile(string source, ToneProfile target, string destination, double strength = 1, Action<string>? log = null)
    {
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source)) return false;
        string? temp = null;
        try
        {
            using var bitmap = SKBitmap.Decode(source);
            if (bitmap is null) return false;
            // Analyze decodes the file a second time to measure the source profile that Apply maps
            // from.
            var from = Analyze(source);
            if (from is null) return false;

            // Apply returns a new bitmap that this block owns and disposes after encoding.
            using (var adjusted = Apply(bitmap, from, target, strength))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // This temp name has no image extension; the format comes from destination through
                // EncoderFor.
                temp = destination + "." + Guid.NewGuid().ToString("N") + ".tone-tmp";
                using var image = SKImage.FromBitmap(adjusted);
                using var data = image.Encode(EncoderFor(destination), 95);
                using var stream = File.Create(temp);
                data.SaveTo(stream);
            }
            File.Move(temp, destination, true);
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke($"色调统一失败（保留原图）：{Path.GetFileName(source)} · {ex.Message}");
            return false;
        }
        finally
        {
            TryDelete(temp);
        }
    }

    /// <summary>
    /// 以风格参考图（没有时用第一张存在的背景）的边框带均值为共同目标，统一一批背景板的色调，
    /// 结果写进 <paramref name="cacheDirectory"/>（文件名带参考图+背景+目标的哈希），
    /// 统一失败的背景沿用原图。
    /// </summary>
    public static IReadOnlyList<string> NormalizeBackgrounds(string? styleReference, IReadOnlyList<string> backgrounds, string cacheDirectory, Action<string>? log = null)
    {
        // An empty list is returned as the same instance.
        if (backgrounds.Count == 0) return backgrounds;
        // With no usable style reference, the first background that exists on disk becomes the
        // shared target.
        var reference = !string.IsNullOrWhiteSpace(styleReference) && File.Exists(styleReference)
            ? styleReference
            : backgrounds.FirstOrDefault(File.Exists);
        if (string.IsNullOrWhiteSpace(reference)) return backgrounds;

        // Target is the unfiltered border mean of the reference, so tinted references give tinted
        // targets.
        var target = AnalyzeBorderMean(reference);
        if (target is null)
        {
            log?.Invoke("拍摄背景：无法读取风格参考的背景色调，保留原背景板。");
            return backgrounds;
        }

        var result = new List<string>(backgrounds.Count);
        var changed = false;
        foreach (var background in backgrounds)
        {
            var name = Path.GetFileNameWithoutExtension(background);
            var extension = Path.GetExtension(background);
            // Backgrounds without an extension are cached as PNG, which EncoderFor then encodes as
            // PNG.
            if (extension.Length == 0) extension = ".png";
            // Keys use content hashes when the files exist and fall back to the raw path string
            // otherwise.
            var referenceKey = File.Exists(reference) ? FileFingerprint.Sha256(reference) : reference;
            var backgroundKey = File.Exists(background) ? FileFingerprint.Sha256(background) : background;
            // Cache name hashes Version, both keys and the target rounded to 3 decimals, keeping
            // the first 10 hex characters; any change to these yields a new file name.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                $"border-point-v{Version}\n{referenceKey}\n{backgroundKey}\n{target.R:0.###}/{target.G:0.###}/{target.B:0.###}"))).Substring(0, 10);
            var cached = Path.Combine(cacheDirectory, name + "-tone-" + hash + extension);
            // An existing cache file is reused without being checked; a missing or failing
            // background keeps its original path in the result.
            if (File.Exists(cached) || NormalizePointFile(background, target, cached, log))
            {
                result.Add(cached);
                changed = true;
            }
            else
            {
                result.Add(background);
            }
        }
        // Logged only when at least one background was swapped for a cached copy.
        if (changed) log?.Invoke("拍摄背景：已按风格参考的背景边框统一色调/白平衡（多个背景共用同一目标）。");
        return result;
    }

    /// <summary>同 <see cref="NormalizeFile"/>，但原地替换，并在 <paramref name="backupDirectory"/> 里留一份原图备份。</summary>
    public static bool NormalizeInPlace(string path, ToneProfile target, double strength, string backupDirectory, Action<string>? log = null)
    {
        if (!File.Exists(path)) return false;
        string? temp = null;
        try
        {
            Directory.CreateDirectory(backupDirectory);
            var backup = Path.Combine(backupDirectory, Path.GetFileName(path));
            // As with the other in-place writers, the first backup is kept and later runs do not
            // refresh it.
            if (!File.Exists(backup)) File.Copy(path, backup, false);

            temp = path + "." + Guid.NewGuid().ToString("N") + ".tone-tmp" + Path.GetExtension(path);
            // Strength and target go straight to NormalizeFile, which writes the temp in the
            // original's format.
            if (!NormalizeFile(path, target, temp, strength, log)) return false;
            File.Move(temp, path, true);
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke($"成片色调统一失败（保留原图）：{Path.GetFileName(path)} · {ex.Message}");
            return false;
        }
        finally
        {
            TryDelete(temp);
        }
    }

    private static SKBitmap Apply(SKBitmap source, ToneProfile from, ToneProfile target, double strength)
    {
        // Strength is clamped to 0–1; 0 leaves every pixel as it was.
        strength = Math.Clamp(strength, 0, 1);
        // One gain and bias derived from luma are applied equally to R, G and B.
        var (gain, bias) = Channel(from.MeanLuma, from.StdLuma, target.MeanLuma, target.StdLuma, strength);
        // Bias is in 0–255 units, so it is divided by 255 to match the matrix's 0–1 colour range.
        using var filter = SKColorFilter.CreateColorMatrix(new[]
        {
            gain, 0f, 0f, 0f, bias / 255f,
            0f, gain, 0f, 0f, bias / 255f,
            0f, 0f, gain, 0f, bias / 255f,
            0f, 0f, 0f, 1f, 0f,
        });
        using var paint = new SKPaint { ColorFilter = filter, IsAntialias = false };
        // The output is returned undisposed; the caller owns it.
        var output = new SKBitmap(source.Width, source.Height, source.ColorType, source.AlphaType);
        using var canvas = new SKCanvas(output);
        canvas.DrawBitmap(source, 0, 0, paint);
        return output;
    }

    private static (float Gain, float Bias) Channel(double sourceMean, double sourceStd, double targetMean, double targetStd, double strength)
    {
        // Contrast ratio is clamped to 0.5–2; a near-flat source (std ≤ 0.001) uses 1.
        var ratio = Math.Clamp(sourceStd > 0.001 ? targetStd / sourceStd : 1, 0.5, 2);
        var gain = 1 - strength + strength * ratio;
        // Example: source mean 120 and std 40 toward target 140 and 50 gives ratio 1.25; at
        // strength 1 gain is 1.25 and bias −10, mapping 120 to 140, and at strength 0.5 gain is
        // 1.125 and bias −5, mapping 120 to 130.
        var bias = strength * (targetMean - sourceMean * ratio);
        // Final guards keep gain within 0.25–3 and bias within ±128.
        return ((float)Math.Clamp(gain, 0.25, 3), (float)Math.Clamp(bias, -128, 128));
    }

    private static void TryDelete(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Delete errors are swallowed so cleanup in finally blocks never throws.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Extensions are matched case-insensitively; any other or missing extension encodes as JPEG.
    /// </summary>
    private static SKEncodedImageFormat EncoderFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => SKEncodedImageFormat.Png,
        ".webp" => SKEncodedImageFormat.Webp,
        _ => SKEncodedImageFormat.Jpeg,
    };
}
