/*
 * Generates a product's main images from the pictures that its plan selects, then rewrites the
 * product facts file to list the files actually written. It publishes the files, output folder and
 * message on the row, and re-renders, only after both steps succeed. The composing runs on a
 * thread-pool task. The facts rewrite is awaited afterwards. Check is called after each of those
 * awaits.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using System.IO;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class DetailProductionView
    {
        private async Task MainImages(Product row)
        {
            await Owned(async (version, token) =>
            {
                IReadOnlyList<MainImageFile> files;
                MainImageSet result;
                if (row.Input is null || row.Facts is null)
                    throw new InvalidOperationException("请先识别资料并确认图片用途。");
                var orders = DetailProductionMainImagePlan.Build(row.Facts, row.Input);
                // Each planned source file is resolved against the input. OfType drops entries
                // that resolve to null, and Distinct keeps a picture listed by several orders only
                // once.
                string[] sources = orders.SelectMany(x => x.SourceFiles).Select(x => DetailProductionMainImageSources.Absolute(row.Input, x)).OfType<string>().Distinct().ToArray();
                if (sources.Length == 0)
                    throw new InvalidOperationException("没有可用主图原图，请确认图片角色。");
                var media = DetailProductionMediaSettingsStore.Load(Path.Combine(Data, "settings.json"));
                string output = OutputRoot(row);
                // The captured reference makes composing, path naming and the rewrite all use the
                // same facts object, even if row.Facts is replaced during an await.
                var snapshot = row.Facts;
                result = await Task.Run(() => MainImageComposer.Compose(
                    sources,
                    Path.Combine(output, "主图"),
                    media.LogoPath, media.LogoX, media.LogoY, media.LogoHeight, media.MainBackground,
                    DetailProductionMainImagePlan.ComposeOrders(snapshot, row.Input, sources)), token);
                files = result.Files;
                Check(version, token);
                // An existing facts path is kept. A new one is derived from the output folder, the
                // facts and the folder name only when none is set yet.
                row.FactsPath ??= DetailProductionFactsExporter.FactsPathFor(output, snapshot, Path.GetFileName(row.Folder));
                await DetailProductionFactsExporter.RewriteAfterMainImagesAsync(row.FactsPath, row.Input, snapshot, files, token);
                Check(version, token);
                // 全部必备文件写完后才暴露主图状态，避免“主图就绪但详情资料仍旧”的部分失败。
                row.MainImageFiles = files;
                row.OutputDirectory = output;
                row.Message = "1:1 / 3:4 主图已生成，商品资料已同步实际文件名。";
                Render();
            });
        }
    }
}
