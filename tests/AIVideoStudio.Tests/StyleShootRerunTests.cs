using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using SkiaSharp;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// 任务历史 › 修改参数重生成: a style-studio task, its shoot spec grouped as the studio groups
/// it, is brought back by ComposerViewModel.RestorePhotoForRerun with its style references; a plain 拍照片
/// task (no shoot spec) with its person photo.
/// </summary>
[Collection("Services hub")]
public class StyleShootRerunTests
{
    [Fact]
    public void StudioTaskRestoresItsStyleReferences()
    {
        var target = TestCloud.Garment(SKColors.SteelBlue);
        var style = TestCloud.Garment(SKColors.IndianRed);
        var task = new JobRecord
        {
            TaskKind = JobTaskKind.ClientShoot,
            PhotoStyleReference = new PhotoStyleReference("style-1", "精选风格", ""),
            ClientShoot = new ClientShootJobSpec
            {
                TargetPaths = [target],
                InputGroups = ClientShootJobSpec.BuildInputGroupsFromReferences([target, style],
                    targets: [target], stylePaths: [style], identityPath: null, backgroundPath: null,
                    styleLabel: "风格/摄影参考"),
            },
        };
        var composer = new ComposerViewModel(_ => { });

        composer.RestorePhotoForRerun(task);

        Assert.Equal([style], composer.StyleReferenceImagePaths);
        Assert.Equal("参考风格：精选风格", composer.PhotoStyleLabel);
    }

    [Fact]
    public void PlainPhotoTaskRestoresItsPerson()
    {
        var person = TestCloud.Garment(SKColors.Peru);
        var task = new JobRecord { ImagePath = TestCloud.Garment(SKColors.SteelBlue), AppearanceImagePath = person };
        var composer = new ComposerViewModel(_ => { });

        composer.RestorePhotoForRerun(task);

        Assert.Equal(person, composer.AppearanceImage.Path);
        Assert.Equal(1, composer.ImageIdentityModeIndex);
    }
}
