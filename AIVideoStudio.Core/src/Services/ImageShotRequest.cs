/*
 * Builds a read-only image-generation request from grouped reference images and shot settings, and
 * turns it into a JSON body with model, prompt, size, quality, images and n. Each factory resolves
 * the size through ImageSizeRule and passes into the private constructor, which runs the prompt
 * through ImageOutputPolicy.Apply. Build and ForShot first check the image list against the role
 * counts in CleanImages, so the @imageN numbering in prompts matches the upload order. ForShot
 * also picks one style reference per shot. For contract version 2 or later, it lets
 * ModelPhotoPromptRenderer supply both the prompt and the final image list.
 */
using System.Text.Json.Nodes;

namespace AIVideoStudio.Core.Services;

public sealed class ImageShotRequest
{
    /// <summary>
    /// Builds a batch request. n is ClampCount(count), and ShotIndex and ShotTotal stay 0, so
    /// IsSingleShotRequest is false. Quality is checked before CheckModel tests the model against
    /// the size, so a bad quality is reported first.
    /// </summary>
    public static ImageShotRequest Build(
        ImagePromptMaster.Roles roles,
        IReadOnlyList<string> imageUrls,
        int count,
        string? cloudModel = null,
        string? cloudTemplate = null,
        string? tier = null,
        string? aspect = null,
        string? quality = null)
    {
        ArgumentNullException.ThrowIfNull(imageUrls);
        // A blank model falls back to the default logical model name. Otherwise the name is
        // trimmed, because ImageSizeRule compares model names ordinally against its lists.
        var model = string.IsNullOrWhiteSpace(cloudModel) ? "image-2.5-sunburst" : cloudModel.Trim();
        // Role and count checks run before any size or quality check, so incomplete reference
        // images are reported first.
        var images = CleanImages(imageUrls, roles);
        var size = ImageSizeRule.ResolveSize(tier, aspect);
        // A null quality becomes the default here, and an empty or blank one is also turned into
        // the default inside CheckQuality.
        var q = ImageSizeRule.CheckQuality(quality ?? ImageSizeRule.DefaultQuality, model);
        ImageSizeRule.CheckModel(model, size);
        var prompt = ImagePromptMaster.Build(roles, cloudTemplate);
        return new ImageShotRequest(model,
                                    prompt,
                                    size,
                                    q,
                                    images,
                                    ClampCount(count),
                                    "aiimage-shot");
    }

    /// <summary>
    /// Builds a request for one shot of a series. n is always 1, and index and total are stored so
    /// Describe can report the shot's position.
    /// </summary>
    public static ImageShotRequest ForShot(
        ImagePromptMaster.Roles roles,
        IReadOnlyList<string> imageUrls,
        ImagePose pose,
        int index,
        int total,
        string? cloudModel = null,
        string? cloudTemplate = null,
        string? tier = null,
        string? aspect = null,
        string? quality = null,
        string? accessoryBlock = null,
        ImageIdentityTraits? identity = null,
        string? shotAspect = null,
        string? sceneBlock = null,
        bool styleGrooming = false)
    {
        ArgumentNullException.ThrowIfNull(pose);
        var model = string.IsNullOrWhiteSpace(cloudModel) ? "image-2.5-sunburst" : cloudModel.Trim();
        var images = CleanImages(imageUrls, roles);
        var effectiveRoles = roles;
        var styleCount = roles.StyleCount;
        // When there are several style references, each shot sends only one of them. The image
        // list is read as body images first, then all style images, then the remaining identity
        // and product images.
        if (roles.StyleCount > 1)
        {
            var styleOffset = roles.BodyCount + 1;
            // Rotates through the styles using 1-based numbering, and an index of 0 or below
            // counts as 1. Example: with 3 styles and index 5, (5-1)%3+1 = 2, so the second style
            // is used.
            var styleIndex = (Math.Max(1, index) - 1) % roles.StyleCount + 1;
            var reordered = new List<string>(roles.BodyCount + 1 + roles.IdentityCount + roles.ProductCount);
            reordered.AddRange(images.Take(roles.BodyCount));
            // styleOffset - 1 equals BodyCount, which is the position of the first style image.
            // With 2 body images and styleIndex 2, this picks images[3].
            reordered.Add(images[styleOffset - 1 + (styleIndex - 1)]);
            // Skips the body images and every style image, then keeps the identity and product
            // images in their original order.
            reordered.AddRange(images.Skip(styleOffset - 1 + roles.StyleCount));
            images = reordered;
            // The roles are rewritten to a single style so that prompt numbering matches the
            // shortened list. The original count is kept in styleCount for the legacy prompt
            // builder.
            effectiveRoles = roles with { StyleCount = 1 };
        }
        // A non-blank per-shot aspect overrides the batch aspect.
        var size = ImageSizeRule.ResolveSize(tier, string.IsNullOrWhiteSpace(shotAspect) ? aspect : shotAspect.Trim());
        var q = ImageSizeRule.CheckQuality(quality ?? ImageSizeRule.DefaultQuality, model);
        ImageSizeRule.CheckModel(model, size);
        // On the v2 path, the renderer's image list replaces the reordered list, and product
        // capture sends an empty quality. accessoryBlock, identity and sceneBlock are not passed
        // on this path.
        if (effectiveRoles.ContractVersion >= 2)
        {
            var rendered = ModelPhotoPromptRenderer.Render(
                effectiveRoles,
                images,
                pose,
                cloudTemplate,
                styleGrooming: styleGrooming);
            return new ImageShotRequest(model,
                                        rendered.Prompt,
                                        size,
                                        effectiveRoles.CaptureMode == Models.PhotoCaptureMode.Product ? "" : q,
                                        rendered.Images,
                                        1,
                                        "aiimage-shot",
                                        index,
                                        total);
        }
        // On the legacy path, the prompt is built with the reduced roles, but the builder is also
        // told the original style count.
        var prompt = ImagePromptMaster.BuildForShot(effectiveRoles,
                                                    pose,
                                                    index,
                                                    total,
                                                    cloudTemplate,
                                                    accessoryBlock,
                                                    identity,
                                                    originalStyleCount: styleCount,
                                                    sceneBlock: sceneBlock);
        return new ImageShotRequest(model,
                                    prompt,
                                    size,
                                    q,
                                    images,
                                    1,
                                    "aiimage-shot",
                                    index,
                                    total);
    }

    /// <summary>
    /// Takes an already built prompt and image list as given. It runs none of CleanImages,
    /// CheckQuality or CheckModel, fixes quality to "xhigh", and only resolves the size.
    /// </summary>
    internal static ImageShotRequest ForPreparedShot(string model,
                                                     string prompt,
                                                     IReadOnlyList<string> images,
                                                     string tier,
                                                     string aspect,
                                                     int index,
                                                     int total) =>
        new ImageShotRequest(model,
                             prompt,
                             ImageSizeRule.ResolveSize(tier, aspect),
                             "xhigh",
                             images,
                             1,
                             "aiimage-shot",
                             index,
                             total);

    public string ProviderId { get; }

    /// <summary>本次只生成的目标图序号；不是总数。</summary>
    public int ShotIndex { get; }

    public int ShotTotal { get; }

    /// <summary>
    /// True only when both values are positive, and Build leaves both at 0.
    /// </summary>
    public bool IsSingleShotRequest => ShotIndex > 0 && ShotTotal > 0;

    private ImageShotRequest(string model,
                             string prompt,
                             string size,
                             string quality,
                             IReadOnlyList<string> images,
                             int count,
                             string providerId,
                             int shotIndex = 0,
                             int shotTotal = 0)
    {
        Model = model;
        // The stored prompt is the policy-applied text, so Prompt can differ from the prompt
        // argument.
        Prompt = ImageOutputPolicy.Apply(prompt);
        Size = size;
        Quality = quality;
        Images = images;
        Count = count;
        ProviderId = providerId;
        ShotIndex = shotIndex;
        ShotTotal = shotTotal;
    }

    public string Model { get; }

    public string Prompt { get; }

    public string Size { get; }

    /// <summary>缺省跟随规则默认值；v2 契约下产品拍摄传空串。</summary>
    public string Quality { get; }

    public IReadOnlyList<string> Images { get; }

    public int Count { get; }

    /// <summary>
    /// Copies Images in order into a new JsonArray and writes Quality even when it is an empty
    /// string.
    /// </summary>
    public JsonObject ToBody()
    {
        var imageArray = new JsonArray();
        foreach (var image in Images)
        {
            imageArray.Add(image);
        }

        return new JsonObject
        {
            ["model"] = Model,
            ["prompt"] = Prompt,
            ["size"] = Size,
            ["quality"] = Quality,
            ["images"] = imageArray,
            ["n"] = Count
        };
    }

    /// <summary>
    /// Relaxed escaping leaves non-ASCII characters, such as the Chinese prompt text, unescaped in
    /// ToJson output. The output is compact rather than indented.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false
    };

    public string ToJson()
    {
        return ToBody().ToJsonString(JsonOptions);
    }

    /// <summary>
    /// Builds a one-line human-readable summary for logs. The shot position is appended only for
    /// single-shot requests.
    /// </summary>
    public string Describe()
    {
        return $"生成图片：接入={ProviderId} 模型={Model} size={Size} quality={Quality} " +
               $"参考图={Images.Count} 张（@image1…@image{Images.Count}） 张数 n={Count}" +
               (IsSingleShotRequest ? $" 本次是第 {ShotIndex} / {ShotTotal} 张" : string.Empty);
    }

    /// <summary>
    /// Validates the roles and the URL list, then returns trimmed, non-blank URLs whose count must
    /// equal roles.Total.
    /// </summary>
    private static IReadOnlyList<string> CleanImages(IReadOnlyList<string> imageUrls, ImagePromptMaster.Roles roles)
    {
        if (imageUrls is null)
        {
            throw new ArgumentNullException(nameof(imageUrls));
        }

        if (!roles.IsValid)
        {
            throw new Models.VideoStudioException(
                $"生成图片的参考图不齐：模特图 {roles.BodyCount} 张、参考模特图 {roles.StyleCount} 张、" +
                $"形象图 {roles.IdentityCount} 张、平铺产品图 {roles.ProductCount} 张。" +
                "模特图与参考模特图至少各 1 张，身份图恰好 1 张（没上传形象图时先用模特图裁一张头部特写补上）；产品图可选。",
                "ImageTaskInputsIncomplete");
        }

        // Blank entries are dropped before counting, so a blank slot counts as missing. Example:
        // roles totalling 4 with one blank URL leave 3 entries and throw.
        var cleaned = imageUrls
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Select(u => u.Trim())
            .ToArray();
        if (cleaned.Length != roles.Total)
        {
            throw new Models.VideoStudioException(
                $"参考图数量和分组对不上：分组算出 {roles.Total} 张，实际有 {cleaned.Length} 张。" +
                "提示词里的 @imageN 是按实际上传顺序编的，数量不一致就会指错图。",
                "ImageTaskInputsIncomplete");
        }

        return cleaned;
    }

    /// <summary>
    /// Values of 0 or below become 1, and values above 30 become 30.
    /// </summary>
    public static int ClampCount(int count) => Math.Clamp(count, 1, 30);
}
