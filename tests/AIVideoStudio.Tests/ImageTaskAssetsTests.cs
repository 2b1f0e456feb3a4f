/*
 * Tests that a contract-2 photo batch record whose identity is Specified keeps the chosen face.
 * Two PNGs are written to a fresh folder. Import gets the model image and the face file.
 * Afterwards the record must have an appearance image on disk and its preserve-portrait flag must
 * be cleared.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using SkiaSharp;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Photo batch import: a contract-2 record whose identity became Specified (a chosen face file)
/// keeps that face even though the batch settings had marked the reference portrait as preserved.
/// </summary>
public class ImageTaskAssetsTests
{
    [Fact]
    public void SpecifiedIdentityKeepsTheAppearanceImageAfterPhotographySettings()
    {
        // A GUID-named folder keeps concurrent runs from sharing files.
        var dir = Path.Combine(Path.GetTempPath(), "aivideo-image-assets-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var model = WritePng(Path.Combine(dir, "model.png"));
        var face = WritePng(Path.Combine(dir, "face.png"));
        // Before the import, the record claims both a preserved reference portrait and a Specified
        // identity. The test checks which of the two wins.
        var record = new JobRecord
        {
            WorkDirectory = Path.Combine(dir, "job"),
            PhotoCaptureMode = PhotoCaptureMode.FormedSingleImageBatch,
            ImageGenerationContractVersion = 2,
            ImagePreserveReferencePortrait = true,
            ImageIdentitySource = ModelPhotoIdentitySource.Specified,
        };

        // The model image is the only reference, the face file is passed separately, and the
        // generation count is 1.
        ImageTaskAssets.Import(record, [model], [], [], face, null, 1);

        Assert.False(string.IsNullOrWhiteSpace(record.AppearanceImagePath));
        Assert.True(File.Exists(record.AppearanceImagePath));
        // The preserve flag is turned off, so the specified face takes the place of the reference
        // portrait.
        Assert.False(record.ImagePreserveReferencePortrait);
    }

    /// <summary>
    /// Writes a 480×480 solid-colour PNG and returns the same path. The stream is disposed as the
    /// method exits, so the file is complete before the caller uses it.
    /// </summary>
    private static string WritePng(string path)
    {
        using var bitmap = new SKBitmap(480, 480);
        bitmap.Erase(SKColors.SteelBlue);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = File.Create(path);
        data.SaveTo(stream);
        return path;
    }
}
