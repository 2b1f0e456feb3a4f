using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using SkiaSharp;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// The colour finish after a client shoot tones to the shoot's 风格/摄影参考 group,
/// grouped as the studio groups it, not to the public style's cover preview.
/// </summary>
public class ColorPipelineTests
{
    [Fact]
    public async Task FinishTakesTheShootsStyleReference()
    {
        var target = TestCloud.Garment(SKColors.SteelBlue);
        var style = TestCloud.Garment(SKColors.IndianRed);
        var preview = TestCloud.Garment(SKColors.Gold);
        var output = TestCloud.Garment(SKColors.SeaGreen);
        var metadata = Directory.CreateTempSubdirectory("color-finish-").FullName;
        var job = new JobRecord
        {
            TaskKind = JobTaskKind.ClientShoot,
            ImageOutputPaths = [output],
            ClientShoot = new ClientShootJobSpec
            {
                TargetPaths = [target],
                PublicStylePreviewPath = preview,
                InputGroups = ClientShootJobSpec.BuildInputGroupsFromReferences([target, style],
                    targets: [target], stylePaths: [style], identityPath: null, backgroundPath: null,
                    styleLabel: "风格/摄影参考", styleDisplayPath: preview, backgroundPaths: []),
            },
        };

        var contract = await ColorPipeline.FinalizeAsync(job, metadata, null, CancellationToken.None);

        Assert.Equal(style, contract.ReferencePath);
    }
}
