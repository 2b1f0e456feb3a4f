/*
 * Turns an uploaded action photo into a faceless, clothing-free mannequin image in the same pose,
 * then stores it as a white-model entry. The flow places a billing hold first, then uploads the
 * photo and requests one image. If no image comes back directly, it finds a task number and polls
 * for the result. It settles the hold when an image arrives and voids it on any earlier failure.
 * The prompt catalog supplies the instruction text for each style, and the entry record describes
 * stored items, including how their source is labelled.
 */
using System.Net.Http;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>从动作照片生成白模的结果。</summary>
public sealed record PhotoWhiteModelGenerationResult(
    PhotoWhiteModelEntry Entry,
    int ChargedCent,
    string TaskId);

/// <summary>
/// 用户自己上传动作照片时，先把其中的人去掉身份画成同一动作的白模。只动人像身份和外观，
/// 身体轮廓、朝向和关节位置都来自原图。
/// </summary>
public sealed class PhotoWhiteModelGenerator
{
    /// <summary>
    /// The polling loop waits this long after each unfinished query, until MaxWait has passed since
    /// polling began; the time each query takes adds to the gap.
    /// </summary>
    static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(10);
    public const int PriceCent = 50;

    readonly HttpClient http;
    readonly IBillingGateway billing;
    readonly Action<string>? log;

    public PhotoWhiteModelGenerator(HttpClient http, IBillingGateway billing, Action<string>? log = null)
    {
        this.http = http;
        this.billing = billing;
        this.log = log;
    }

    /// <summary>
    /// Throws WhiteModelSourceMissing before any billing if the file is absent; an unknown or null
    /// styleId silently falls back to the first style. ChargedCent in the result comes from the
    /// authorization's per-call price.
    /// </summary>
    public async Task<PhotoWhiteModelGenerationResult> GenerateAsync(
        string sourcePath,
        string styleId,
        string? name,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(sourcePath))
            throw new VideoStudioException("请先上传一张人物动作照片。", "WhiteModelSourceMissing");
        var style = PhotoWhiteModelPrompts.Get(styleId);
        // A fresh id per call ties the billing hold to the cloud image task, so FindTaskIdAsync
        // can later locate this request by it.
        var jobId = "white-model-" + Guid.NewGuid().ToString("N");
        progress?.Report("正在预留白模生成费用…");
        var authorization = await billing.AuthorizeAsync(
            new BillingAuthorizeRequest("aiimage-shot", "image-2.5-sunburst", 1, jobId, BillingMode.PerCall, "2K"),
            cancellationToken).ConfigureAwait(false);
        // Once true, the outer catch stops voiding the hold, so a failure while storing the image
        // leaves the settled charge in place.
        var settled = false;
        try
        {
            var relay = authorization.RelayBaseUrl?.TrimEnd('/');
            if (string.IsNullOrWhiteSpace(relay))
                throw new VideoStudioException("当前接入没有配置图片线路，无法生成白模。", "WhiteModelLineMissing");

            // The generator instance is used here only for its upload, image-post and task-query
            // helpers; it shares this object's HttpClient, billing gateway and log.
            var uploader = new FirstFrameGenerator(http, billing, log) { Timeout = TimeSpan.FromMinutes(20) };
            progress?.Report("正在上传动作照片…");
            var referenceUrl = await uploader.UploadReferenceCachedAsync(sourcePath, cancellationToken).ConfigureAwait(false);
            // An empty model id from the authorization falls back to the model name used in the
            // authorize request.
            var model = string.IsNullOrWhiteSpace(authorization.ModelId) ? "image-2.5-sunburst" : authorization.ModelId;
            var body = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["model"] = model,
                ["prompt"] = style.Prompt,
                ["size"] = ImageSizeRule.ResolveSize("2K", "3:4"),
                ["quality"] = "xhigh",
                ["images"] = new[] { referenceUrl }, // 运行内云端地址，只用于出图，绝不落地保存。
                ["n"] = 1,
            };
            progress?.Report("正在生成白模，可能需要几分钟…");
            FirstFrameGenerator.ImageCallResult? call = null;
            try
            {
                // The request gets a 45-second window. If that window expires while the caller's
                // token is not cancelled, the exception is swallowed and call stays null, so the
                // code falls through to task lookup instead of voiding.
                call = await uploader.PostBodyForImageDetailedAsync(
                    relay + "/v1/images/generations",
                    body,
                    authorization.ProviderApiKey,
                    cancellationToken,
                    "白模生成",
                    TimeSpan.FromSeconds(45),
                    true).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // 单次请求窗口超时：转入按任务轮询，而不进 catch 作废授权。
            }
            var bytes = call?.Bytes;
            var taskId = call?.TaskId;
            // With neither an image nor a task number, the task is searched by jobId; a null
            // result skips polling and ends in the timeout error below.
            if (bytes is null && string.IsNullOrWhiteSpace(taskId))
            {
                progress?.Report("正在确认云端任务号…");
                taskId = await FindTaskIdAsync(jobId, cancellationToken).ConfigureAwait(false);
            }
            // A non-null but empty image returned directly also enters polling when a task number
            // exists, because only a missing byte array skips it.
            if (bytes is null && !string.IsNullOrWhiteSpace(taskId))
            {
                var deadline = DateTimeOffset.UtcNow + MaxWait;
                while (DateTimeOffset.UtcNow < deadline)
                {
                    var tv = await uploader.QueryImageTaskAsync(relay, taskId, authorization.ProviderApiKey, cancellationToken).ConfigureAwait(false);
                    // An empty byte array counts as not ready, so the loop keeps waiting.
                    if (tv.Bytes is { Length: > 0 }) { bytes = tv.Bytes; break; }
                    progress?.Report("白模还在生成，继续等待…");
                    await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
                }
            }
            // This throw is caught by the outer catch with settled still false, so the hold is
            // voided, which matches the message that nothing is charged.
            if (bytes is not { Length: > 0 })
                throw new VideoStudioException("白模生成等待超时，本次不扣费；请稍后重试。", "WhiteModelTimeout");
            // 已拿到白模就必须保存；结算失败只记日志，由云端按授权对账。
            try { await billing.SettleAsync(authorization.UsageId, 1, cancellationToken).ConfigureAwait(false); }
            catch (Exception exception) { log?.Invoke("白模已生成，但结算失败（云端会对账）：" + exception.Message); }
            settled = true;
            var generatedBytes = bytes!;
            // Only a null name triggers the default of the style name plus local month-day
            // hour:minute; an empty string is kept as given.
            var displayName = name ?? style.Name + " " + DateTime.Now.ToString("MM-dd HH:mm");
            var entry = PhotoWhiteModelStore.Add(generatedBytes, displayName);
            progress?.Report("白模已保存。");
            return new PhotoWhiteModelGenerationResult(entry, authorization.PricePerCallCent, taskId);
        }
        catch
        {
            // Voiding uses CancellationToken.None so it still runs when the failure was a
            // cancellation. A void failure is logged, and the original exception is then rethrown
            // unchanged.
            if (!settled)
                try { await billing.VoidAsync(authorization.UsageId, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception exception) { log?.Invoke("白模生成失败后作废预授权失败（云端会对账）：" + exception.Message); }
            throw;
        }
    }

    /// <summary>按 jobId 在云端图片任务列表里找本次出图任务的任务号。</summary>
    async Task<string?> FindTaskIdAsync(string jobId, CancellationToken cancellationToken)
    {
        // Only the cloud billing client can list image tasks; with any other gateway this returns
        // null and no polling happens.
        if (billing is not CloudBillingClient cloud) return null;
        // Checks every 3 seconds for up to 2 minutes and returns the first listed task for the
        // jobId.
        var deadline = DateTimeOffset.UtcNow + TimeSpan.FromMinutes(2);
        while (DateTimeOffset.UtcNow < deadline)
        {
            var tasks = await cloud.ListImageTasksAsync(jobId, cancellationToken).ConfigureAwait(false);
            var found = tasks.FirstOrDefault();
            if (found is not null) return found.TaskId;
            await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
        }
        return null;
    }
}

/// <summary>
/// 白模输出风格。同一张动作照片可生成多种风格；名称会作为资产名的前缀。
/// </summary>
public sealed record PhotoWhiteModelStyle(string Id, string Name, string Hint, string Prompt);

public static class PhotoWhiteModelPrompts
{
    /// <summary>
    /// Shared pose-preserving, identity-removing instructions; each style appends its own look
    /// after a CRLF.
    /// </summary>
    const string Common = """
Convert the single person in @image1 into a neutral pose-reference mannequin.
Keep the exact same body action: head direction and tilt, torso and shoulder orientation, pelvis angle, both arm and hand positions, leg support and weight distribution, knee direction, foot spacing and the visible body extent.
Keep the same camera angle, lens perspective, framing and crop as @image1. If the input is cropped at the waist, hip, thigh, knee or ankle, keep that crop; do not invent, extend or complete the missing body.
Remove every trace of identity and clothing: no face, eyes, eyebrows, mouth, ears, hair, makeup, skin texture, tattoos, body hair or fingernails; no shirt, jacket, trousers, skirt, dress, underwear, shoes, socks, hat, glasses, jewelry, watch, bag, phone or other prop; no garment folds, seams, collars, cuffs, waistbands, prints, logos or brand marks.
The mannequin has a smooth featureless head with no facial features, a simplified neutral body, and simplified hands with neutral fingers. Keep human body proportions and the pose's joint relationships; do not sexualize, add or remove limbs.
Background: one seamless plain very light grey studio backdrop, approximately #F2F2F2 to #E8E8E8, with soft even frontal lighting and only a subtle soft contact shadow beneath the supporting foot or body. Do not copy the input background, its colors, furniture, scenery, light direction or color cast.
The result will be used only as a pose reference for a fashion photo shoot. It must not carry any identity, clothing design, brand, color palette, prop or background from the input.
Output one single photograph of the mannequin, full figure or the same crop as the input, centered and unobstructed. No text, watermark, border, collage, multiple panels or comparison layout.
""";

    /// <summary>
    /// Order matters: the first entry is the fallback that Get returns for null or unknown ids.
    /// </summary>
    public static IReadOnlyList<PhotoWhiteModelStyle> All { get; } =
    [
        new("grey-doll", "浅灰布偶", "最接近现在内置的三张白模，适合日常动作。",
            Common + "\r\nStyle: a matte light-grey artist's drawing mannequin with rounded joints and a smooth featureless head, soft matte surface, very light grey body (#C9CDD2 to #D8DCE0), no facial features."),
        new("white-joint", "白色关节人台", "关节更清楚，适合大幅动作和行走。",
            Common + "\r\nStyle: a white articulated wooden artist's mannequin with clearly visible ball joints at the shoulders, elbows, wrists, hips, knees and ankles, smooth featureless head, matte white surface (#EDEFF1), no facial features."),
        new("grey-3d", "灰色 3D 人偶", "轮廓更接近真人，适合需要身体朝向的动作。",
            Common + "\r\nStyle: a smooth neutral grey 3D mannequin with a simple featureless head, no facial features, simplified hands, continuous matte surface (#BFC4C9), no visible joints or clothing."),
    ];

    /// <summary>
    /// The match ignores case, so "GREY-3D" finds grey-3d, while "xyz" or null yields grey-doll.
    /// </summary>
    public static PhotoWhiteModelStyle Get(string? id) =>
        All.FirstOrDefault(style => string.Equals(style.Id, id, StringComparison.OrdinalIgnoreCase)) ?? All[0];
}

/// <summary>一条白模：系统预制、动作库，或用户自己生成的白模。</summary>
public sealed record PhotoWhiteModelEntry(
    string Id,
    string Name,
    string Path,
    string Hash,
    string Kind,
    DateTimeOffset CreatedAt,
    string Category = "")
{
    /// <summary>预制白模写死在安装版内。</summary>
    public bool BuiltIn => Kind == "builtin";

    /// <summary>来源说明。</summary>
    public string SourceLabel => Kind switch
    {
        "builtin" => "系统白模",
        "library" => "动作库 · " + (string.IsNullOrWhiteSpace(Category) ? "动作" : Category),
        _ => "我的白模 · " + CreatedAt.ToString("MM-dd HH:mm"),
    };
}
