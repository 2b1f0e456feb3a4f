/*
 * Helpers for a garment library view that cut the top rows off a reference image into a cached
 * PNG, show it in a preview and refuse crops that leave a detected face in. The crop result is
 * either the original path or a new file, and CropPreview offers one or two preview entries
 * depending on which.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Json;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using SkiaSharp;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.App;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// True only while the view is active and the captured garment, revision and generation all
        /// still match, so a late async result for an older selection can be dropped.
        /// </summary>
        private bool CatalogCurrent(string target, long version, long selection) =>
            Active && garment == target && detailRevision == version && catalogGeneration == selection;

        private static bool ChildOf(JsonElement candidate, JsonElement original) =>
            Prepared(candidate) && !Deleted(candidate) && S(candidate, "parent_id") == Id(original);

        private static IReadOnlyList<ImagePreviewEntry> CropPreview(string path, string current) =>
            current == path
                ? new[] { ImagePreviewEntry.Local(path) }
                : new[] { ImagePreviewEntry.Local(path), new ImagePreviewEntry("当前裁剪效果", _ => Task.FromResult(current)) };

        private string CropReference(SKBitmap image, string path, int top)
        {
            // A zero crop writes no file and hands back the original path, which makes CropPreview
            // show a single entry.
            if (top == 0)
            {
                return path;
            }
            var folder = Path.Combine(cache, "references");
            Directory.CreateDirectory(folder);
            var cropped = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
            // Keeps full width and drops the first top rows; for example 1000x800 with top 200
            // gives a 1000x600 subset covering rows 200 to 800.
            using var subset = new SKBitmap(image.Width, image.Height - top, false);
            if (!image.ExtractSubset(subset, new SKRectI(0, top, image.Width, image.Height)))
            {
                throw new InvalidOperationException("裁剪失败。");
            }
            using var encoded = SKImage.FromBitmap(subset);
            using var data = encoded.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = File.Create(cropped);
            data.SaveTo(stream);
            return cropped;
        }

        private static Bitmap ShowReference(Image preview, Bitmap? visual, string current)
        {
            // The source is cleared before the old bitmap is disposed so the control never holds a
            // disposed image; callers keep the returned bitmap to pass back as visual next time.
            preview.Source = null;
            visual?.Dispose();
            var next = new Bitmap(current);
            preview.Source = next;
            return next;
        }

        private static void RequireFaceCrop(bool retain, decimal crop, IReadOnlyList<FaceBox> faces, int minimum)
        {
            // With no detected faces this never throws; with faces, crop 120 against minimum 150
            // throws unless retain is set.
            if (!retain && faces.Count > 0 && crop < minimum)
            {
                throw new InvalidOperationException("请裁掉完整人脸，或明确保留原图。");
            }
        }

        private Task CollapseSourceDrawer()
        {
            sourceDrawerOpen = false;
            // Below 760 wide only the drawer closes; from 760 up the source panel also collapses.
            if (detail.Bounds.Width >= 760d)
            {
                sourceCollapsed = true;
            }
            ApplyWorkspaceLayout(detail.Bounds.Width, null);
            sourceExpand?.Focus();
            return Task.CompletedTask;
        }

        private Task UploadUnlessArchived(string id) =>
            Archived(product) ? Task.CompletedTask : UploadSources(id);
    }
}
