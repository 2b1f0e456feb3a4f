using AIVideoStudio.App;
using AIVideoStudio.Core.Services;
using SkiaSharp;
using Xunit;

namespace AIVideoStudio.Tests;

/// <summary>
/// Detail page, free blank export: the bundled blank template, read where the detail page
/// reads it beside the program, is exported into the output folder as long image, slice and preview;
/// the YEP template, not bundled, fails with the catalog's own message, which the page takes as no template.
/// </summary>
[Collection("Services hub")]
public class BlankDetailExportTests
{
    [Fact]
    public void BlankDetailExportWritesItsImages()
    {
        var template = DetailProductionBlankTemplateCatalog.LoadBundled(
            Path.Combine(AppContext.BaseDirectory, "..", "Resources", "Assets", "DetailProductionTemplates", "blank-detail-v1"));

        var result = DetailProductionBlankExporter.Export(template, Services.ResolveOutputDirectory());

        Assert.StartsWith(Services.ResolveOutputDirectory(), result.OutputDirectory);
        foreach (var file in new[] { result.LongImage, result.SingleSlice, result.Preview })
        {
            Assert.StartsWith(result.OutputDirectory, file);
            using var image = SKBitmap.Decode(file);
            Assert.Equal((1080, 1440), (image.Width, image.Height));
        }
    }

    [Fact]
    public void MissingBundledYepTemplateGivesTheCatalogMessage()
    {
        var error = Assert.Throws<InvalidDataException>(() => DetailProductionTemplateCatalog.LoadBundledYep(
            Path.Combine(AppContext.BaseDirectory, "..", "Resources", "Assets", "DetailProductionTemplates", "yep-original-v1")));

        Assert.Equal("YEP 详情与主图模板管理员模板目录缺失、结构不受支持或来源校验不匹配。", error.Message);
    }
}
