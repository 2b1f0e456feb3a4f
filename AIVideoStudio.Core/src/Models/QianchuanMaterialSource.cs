namespace AIVideoStudio.Core.Models;

/// <summary>
/// One customer product behind a Qianchuan plan row: the catalogue product ID,
/// the style number and the product name.
/// </summary>
public sealed record QianchuanMaterialSource(string ProductId, string StyleNo, string Name);
