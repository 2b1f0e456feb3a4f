/*
 * Puts a face crop into slot 2 of a shot's references and rewrites the prompt's single-line
 * reference-order sentence to match. TryInject reads the product and style counts from the
 * existing sentence, rebuilds it with the crop note and with the product range shifted to start at
 * 3, and then inserts the crop path at index 1.
 */
using System.IO;
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Pin a shot's hair and makeup by inserting a face crop (normally from the first frame) as
/// reference 2. Identity still comes only from reference 1; the product references move up
/// by one.
/// </summary>
public static class ClientShootMakeupAnchor
{
    /// <summary>
    /// The crop note begins with this text, so finding it in the prompt means the shot was already
    /// injected.
    /// </summary>
    public const string Marker = "Reference 2 is a face crop from";

    /// <returns>True when the crop is (or already was) inserted as reference 2.</returns>
    public static bool TryInject(ClientShootShot shot, string anchorPath, Action<string>? log = null,
        string sourceDescription = "the first frame")
    {
        Match order;
        Match product;
        if (!File.Exists(anchorPath))
        {
            log?.Invoke("妆容锚点：裁图文件不存在，跳过。");
            return false;
        }
        if (shot.Prompt.Contains(Marker, StringComparison.Ordinal)) return true;
        if (shot.Prompt.Contains("HEADLESS SHOT", StringComparison.Ordinal))
        {
            log?.Invoke("妆容锚点：无头拍摄不需要脸部锚点，跳过。");
            return false;
        }

        // The order text must sit on one line, start with "Reference 1 is" and end with the
        // style/environment sentence. Group 1 holds the style count.
        order = Regex.Match(shot.Prompt,
            @"Reference 1 is [^\r\n]*?The final (\d+) reference\(s\) are style/environment evidence; they supply no identity, face, logo or text\.");
        if (!order.Success)
        {
            log?.Invoke("妆容锚点：prompt 里没有可识别的参考顺序，跳过。");
            return false;
        }
        // Example: a product count of 2 and a style count of 1 rebuild the text as "... The next 2
        // reference(s) (3–4) ... The next 1 reference(s) ...". If either count cannot be read, the
        // shot is left unchanged.
        product = Regex.Match(order.Value, @"The next (\d+) reference\(s\) are the target product");
        if (!product.Success || !int.TryParse(product.Groups[1].Value, out int productCount) ||
            !int.TryParse(order.Groups[1].Value, out int styleCount))
        {
            log?.Invoke("妆容锚点：读不出目标/风格参考张数，跳过。");
            return false;
        }

        string cropNote = "Reference 2 is a face crop from " + sourceDescription +
            ": copy only its hair, makeup, skin finish, light direction and color grade; do not copy its pose, head angle, gaze, clothing, background composition, vignette or gradient. The identity reference remains the only identity source. Do not take facial proportions, face shape, eye shape, nose, lip shape, brows, moles or freckles from this crop; those come from Reference 1.";
        string newOrder = "Reference 1 is the selected person's head/face. " + cropNote +
            " The next " + productCount + " reference(s) (3–" + (2 + productCount) +
            ") are the target product (front/details) and are product evidence only. The next " + styleCount +
            " reference(s) are style/environment evidence; they supply no identity, face, logo or text.";
        shot.Prompt = shot.Prompt.Replace(order.Value, newOrder, StringComparison.Ordinal);

        var refs = shot.ReferencePaths.ToList();
        // An empty list gets the crop at index 0, as its only reference.
        if (refs.Count == 0) refs.Add(anchorPath);
        else refs.Insert(1, anchorPath);
        shot.ReferencePaths = refs.ToArray();

        log?.Invoke($"妆容锚点：已注入 reference 2（{Path.GetFileName(anchorPath)}），目标参考顺延到 3–{2 + productCount}。");
        return true;
    }
}
