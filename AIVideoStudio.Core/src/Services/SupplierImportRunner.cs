/*
 * Moves a supplier style through three stages: a local check of the selected cloud-bound source
 * images, batched cloud analysis that fills blank image and style fields, and import that creates
 * or links the product, uploads images and saves attributes. Each stage reports
 * SupplierImportProgress with the style's position in the run and calls the caller's persist
 * action after every change, so the saved draft keeps pace. Import can resume: the product id,
 * each asset id and the Completed flag are stored as soon as they are known, and later runs skip
 * what is already recorded.
 */
using System.Text;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public static partial class SupplierImportRunner
{
    /// <summary>
    /// 分析前逐张校验待上传源图，在进入云端之前拦截问题。
    /// </summary>
    public static Task VerifySourcesAsync(SupplierImportStyle style,
        Action<SupplierImportProgress>? progress, CancellationToken ct, int styleIndex, int styleCount)
    {
        return Task.Run(() =>
        {
            // Uses the same filter as the upload queue in ImportWithProgressAsync, so at call time
            // this checks exactly the images an import would upload.
            var targets = style.Images.Where(i => i.Selected && i.UploadedId.Length == 0 && SupplierImportPolicy.IsCloud(i)).ToArray();
            for (var i = 0; i < targets.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                var image = targets[i];
                var name = Path.GetFileName(image.Path);
                // Each image reports twice: before the check with the count done so far (i), and
                // after it with i + 1. The UI therefore sees 0/3 through 3/3 for three images.
                progress?.Invoke(new SupplierImportProgress(SupplierImportProgressPhase.Verifying,
                    style.StyleNo, styleIndex, styleCount, i, targets.Length, name,
                    $"正在校验 {style.StyleNo} · {i + 1}/{targets.Length} 张"));
                // File, permission, state and argument errors are rethrown with the style number
                // and file name prepended. Any other exception type passes through unwrapped.
                try { SupplierImportPlan.Verify(image); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
                { throw new InvalidOperationException($"{style.StyleNo} · {name}：{ex.Message}", ex); }
                progress?.Invoke(new SupplierImportProgress(SupplierImportProgressPhase.Verifying,
                    style.StyleNo, styleIndex, styleCount, i + 1, targets.Length, name,
                    $"已校验 {style.StyleNo} · {i + 1}/{targets.Length} 张"));
            }
        }, ct);
    }

    /// <summary>
    /// 列出云端已有资料与本次填写不一致之处。
    /// </summary>
    public static List<string> AttributeConflicts(JsonElement attributes, SupplierImportStyle style)
    {
        var conflicts = new List<string>();
        foreach (var (key, label, current) in new[] {
            ("category", "品类", style.Category), ("fit", "版型", style.Fit), ("length", "衣长", style.Length),
            ("features", "特点", style.Features), ("summary", "说明", style.Summary)})
        {
            // Text returns an empty string for a missing key, so a field absent in the cloud never
            // counts as a conflict.
            var remote = Text(attributes, key).Trim();
            var local = current.Trim();
            // A conflict needs both trimmed sides to be non-empty, neither to be the pending
            // marker 待确认, and an exact ordinal difference. For example, cloud "A" against local
            // "B" is reported, but cloud "A" against local "待确认" is not.
            if (remote.Length > 0 && remote != "待确认" && local.Length > 0 && local != "待确认" && remote != local)
                conflicts.Add($"{label}冲突：云端“{remote}”；本次“{local}”。保留云端已确认资料。");
        }
        return conflicts;
    }

    /// <summary>
    /// 每批最多识别 16 张。
    /// </summary>
    public static async Task AnalyzeAsync(CloudGarmentClient client, SupplierImportStyle style,
        Action<string>? progress, Action persist, CancellationToken ct, bool single = false)
    {
        // Adapts a plain message callback by forwarding only each progress record's Message, and
        // treats the style as the only one in the run (1 of 1).
        await AnalyzeWithProgressAsync(client, style,
            progress is null ? null : p => progress(p.Message), persist, ct, 1, 1, single);
    }

    public static async Task AnalyzeWithProgressAsync(CloudGarmentClient client, SupplierImportStyle style,
        Action<SupplierImportProgress>? progress, Action persist, CancellationToken ct, int styleIndex, int styleCount, bool single = false)
    {
        // Records the selection state of images that were already uploaded before analysis, so it
        // can be put back at the end regardless of what Organize does.
        var images = style.Images.Where(i => i.UploadedId.Length > 0)
            .ToDictionary(i => i, i => i.Selected);
        var queue = style.Images.Where(i => SupplierImportPolicy.IsAnalyzable(i) && i.UploadedId.Length == 0).ToArray();
        // Takes a snapshot of the editable fields before any batch runs. Later overwrite decisions
        // test these original values, not the values changed by earlier batches.
        var before = queue.ToDictionary(i => i.Id, i => (i.Kind, i.View, i.Color, i.Description, i.Selected));
        // Evaluated once, so a summary added by the first batch does not stop later batches from
        // appending theirs.
        var needSummary = string.IsNullOrWhiteSpace(style.Summary);
        var offset = 0;
        while (offset < queue.Length)
        {
            // Up to two front-view product source images are resent as anchors in each batch. They
            // come first from uploaded images, then from queue items analysed in earlier batches.
            var anchors = style.Images
                .Where(i => SupplierImportPolicy.IsAnalyzable(i) && i.UploadedId.Length > 0 && i.Kind == "PRODUCT_SOURCE" && i.View == "FRONT")
                .Concat(queue.Take(offset).Where(i => i.Kind == "PRODUCT_SOURCE" && i.View == "FRONT"))
                .DistinctBy(i => i.Id).Take(2).ToArray();
            // A batch holds at most 16 images, anchors included. With 30 queued images, the first
            // batch sends 16 fresh ones; if two of those are front views, the next batch sends 2
            // anchors and 14 fresh ones, and offset reaches 30.
            var fresh = queue.Skip(offset).Take(16 - anchors.Length).ToArray();
            ct.ThrowIfCancellationRequested();
            progress?.Invoke(new SupplierImportProgress(SupplierImportProgressPhase.Analyzing,
                style.StyleNo, styleIndex, styleCount, offset, queue.Length,
                fresh.Length != 0 ? Path.GetFileName(fresh[0].Path) : "",
                $"正在等待云端分析 · {offset}/{queue.Length} 张"));
            var batch = anchors.Concat(fresh).ToArray();
            var response = await Task.Run(() => client.AnalyzeSupplierAsync(style.StyleNo, batch, single, ct), ct);
            var draft = response.GetProperty("draft");
            string DraftText(string key) => draft.TryGetProperty(key, out var value) ? value.GetString() ?? "" : "";
            foreach (var row in draft.GetProperty("materials").EnumerateArray())
            {
                // Single throws if a returned id is not in the batch or matches more than one
                // image.
                var image = batch.Single(i => i.Id == row.GetProperty("id").GetString());
                // Skips uploaded anchors. Anchors taken from the queue have no UploadedId, so a
                // later batch can overwrite their fields again, still judged against the original
                // snapshot.
                if (image.UploadedId.Length > 0) continue;
                var old = before[image.Id];
                // A field is overwritten only if its original value was a placeholder: kind OTHER
                // or FOREIGN, an empty or UNKNOWN view, an empty colour, or one of the placeholder
                // descriptions.
                if (old.Item1 is "OTHER" or "FOREIGN") image.Kind = row.GetProperty("kind").GetString()!;
                if (old.Item2 is "" or "UNKNOWN") image.View = row.GetProperty("view").GetString()!;
                if (old.Item3.Length == 0)
                    image.Color = string.Join(" / ", row.GetProperty("colors").EnumerateArray()
                        .Select(c => c.GetString()));
                if (old.Item4 is "尚未识别" or "文件名提示，待人工确认" or "")
                    image.Description = row.GetProperty("description").GetString()!;
            }
            if (style.Category.Length == 0 && DraftText("category").Length > 0) style.Category = DraftText("category");
            // Fit and length accept a draft value only when the local value is empty or pending
            // and the draft value is neither.
            if (style.Fit is "" or "待确认" && DraftText("fit") is not ("" or "待确认")) style.Fit = DraftText("fit");
            if (style.Length is "" or "待确认" && DraftText("length") is not ("" or "待确认")) style.Length = DraftText("length");
            if (style.Features.Length == 0 && DraftText("features").Length > 0) style.Features = DraftText("features");
            if (needSummary && DraftText("summary").Length > 0)
                style.Summary = (style.Summary + "\n" + DraftText("summary")).Trim()[..Math.Min(1500, (style.Summary + "\n" + DraftText("summary")).Trim().Length)];
            // Persists after every batch, so results already received survive a failure in a later
            // batch.
            persist();
            offset += fresh.Length;
            progress?.Invoke(new SupplierImportProgress(SupplierImportProgressPhase.Analyzing,
                style.StyleNo, styleIndex, styleCount, offset, queue.Length,
                fresh.Length == 0 ? "" : Path.GetFileName(fresh[^1].Path),
                $"识别 {style.StyleNo} · {offset}/{queue.Length} 张"));
        }
        SupplierImportPlan.Organize(style);
        foreach (var image in queue)
        {
            var old = before[image.Id];
            // After Organize, a queued image stays unselected if it was unselected before
            // analysis, unless its original kind was OTHER or FOREIGN or its description was the
            // filename hint.
            if (old.Kind is not ("OTHER" or "FOREIGN") && old.Description != "文件名提示，待人工确认" && !old.Selected)
                image.Selected = false;
        }
        foreach (var (image, selected) in images) image.Selected = selected;
        style.Analyzed = true;
        style.Error = "";
        persist();
        progress?.Invoke(new SupplierImportProgress(SupplierImportProgressPhase.Completed,
            style.StyleNo, styleIndex, styleCount, queue.Length, queue.Length, "", $"识别完成 · {style.StyleNo}", true));
    }

    public static async Task ImportAsync(CloudGarmentClient client, SupplierImportPlan plan,
        SupplierImportStyle style, Action<string>? progress, Action persist, CancellationToken ct)
    {
        await ImportWithProgressAsync(client, plan, style,
            progress is null ? null : p => progress(p.Message), persist, ct, 1, 1);
    }

    /// <summary>
    /// 导入一款：新建（或确认已建的）商品，上传选中的云端源图，再保存商品资料。每一步的标识
    /// 立即落盘，中断后重试从第一个缺失的步骤继续，不会重复建商品或重复上传。已有商品的资料
    /// 只补充缺失内容，云端已确认的字段保留。
    /// </summary>
    public static async Task ImportWithProgressAsync(CloudGarmentClient client, SupplierImportPlan plan,
        SupplierImportStyle style, Action<SupplierImportProgress>? progress, Action persist, CancellationToken ct,
        int styleIndex, int styleCount)
    {
        // A style already marked Completed is never imported again.
        if (style.Completed) return;
        SupplierImportProgress Step(SupplierImportProgressPhase phase, int current, int total, string file, string message) =>
            new(phase, style.StyleNo, styleIndex, styleCount, current, total, file, message);

        var existing = style.ImportMode == "EXISTING";
        if (style.ProductId.Length == 0)
        {
            // EXISTING mode needs a linked product id. It never creates one.
            if (existing) throw new InvalidOperationException("未关联要导入的已有商品，请重新选择商品后继续。");
            // A create that was attempted but not confirmed is only looked up by its stored id and
            // never sent again.
            if (style.CreateAttempted && style.NewProductId.Length > 0)
            {
                // An earlier attempt may have created the product; only the same id is looked up.
                await RecoverCreatedProductAsync(client, style, ct);
            }
            else
            {
                // The id is generated only when none is stored, so every retry reuses the same
                // one.
                if (style.NewProductId.Length == 0) style.NewProductId = SupplierImportPlan.ProductId(plan.Supplier, style.StyleNo);
                // CreateAttempted is persisted before the create request. If the process stops
                // after the server creates the product, the next run takes the recovery path and
                // does not create a second product.
                style.CreateAttempted = true;
                persist();
                progress?.Invoke(Step(SupplierImportProgressPhase.Saving, 0, 0, "", $"正在新建商品 · {style.StyleNo}"));
                var name = style.Name.Trim().Length > 0 ? style.Name.Trim() : (plan.Prefix + style.StyleNo).Trim();
                var created = plan.GroupId.Length > 0
                    ? await client.CreateAsync(name, style.NewProductId, style.TargetScope, plan.GroupId, ct)
                    : await client.CreateAsync(name, style.NewProductId, style.TargetScope, ct);
                // A response whose garment_id is missing or different leaves the result
                // unconfirmed, so it is checked with a lookup of the same id.
                if (Text(created, "garment_id") != style.NewProductId)
                    await RecoverCreatedProductAsync(client, style, ct);
                else
                    style.ProductId = style.NewProductId;
            }
            persist();
        }

        // Images that already have an UploadedId are left out, so a resumed import uploads only
        // the rest.
        var queue = style.Images.Where(i => i.Selected && i.UploadedId.Length == 0 && SupplierImportPolicy.IsCloud(i)).ToArray();
        for (var index = 0; index < queue.Length; index++)
        {
            ct.ThrowIfCancellationRequested();
            var image = queue[index];
            var file = Path.GetFileName(image.Path);
            progress?.Invoke(Step(SupplierImportProgressPhase.Uploading, index, queue.Length, file,
                $"正在上传 {style.StyleNo} · {index + 1}/{queue.Length} 张"));
            // Passes the client the persist action and a callback that turns its messages into
            // Uploading progress for the same image index.
            var uploaded = await client.UploadSupplierAsync(style.ProductId, image, ct, persist,
                message => progress?.Invoke(Step(SupplierImportProgressPhase.Uploading, index, queue.Length, file, message)));
            var assetId = Text(uploaded, "asset_id");
            // Throws before UploadedId is set, so this image stays in the queue for the next
            // attempt.
            if (assetId.Length == 0) throw new InvalidOperationException($"{style.StyleNo} · {file}：服务器未返回图片标识，请保留草稿后重试。");
            image.UploadedId = assetId;
            image.Error = "";
            persist();
        }

        progress?.Invoke(Step(SupplierImportProgressPhase.Saving, queue.Length, queue.Length, "", $"正在保存商品资料 · {style.StyleNo}"));
        var values = new Dictionary<string, string>
        {
            ["category"] = style.Category, ["fit"] = style.Fit, ["length"] = style.Length,
            ["features"] = style.Features, ["summary"] = style.Summary, ["composition"] = style.Composition,
        };
        if (existing)
        {
            // Confirmed cloud values are kept; the import only fills what is missing.
            var remote = await client.GetAttributesAsync(style.ProductId, ct);
            // Accepts attributes either wrapped in an "attributes" property or at the top level of
            // the response.
            var attributesElement = remote.TryGetProperty("attributes", out var inner) ? inner : remote;
            foreach (var key in values.Keys.ToArray())
            {
                var cloud = Text(attributesElement, key).Trim();
                // Any cloud value that is non-empty and not pending replaces the local one. This
                // covers composition too, which AttributeConflicts does not compare.
                if (cloud.Length > 0 && cloud != "待确认") values[key] = cloud;
            }
        }
        // Builds the colour list from uploaded images only, with each colour mapped to the asset
        // ids that show it. For example, image a with "Red / Blue" and image b with "Red" give Red
        // → [a, b] and Blue → [a].
        var colors = style.Images
            .Where(i => i.UploadedId.Length > 0 && i.Color.Length > 0)
            .SelectMany(i => i.Color.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(color => (color, i.UploadedId)))
            .GroupBy(pair => pair.color, StringComparer.Ordinal)
            .Select(group => new ImportColor(group.Key, group.Select(pair => pair.UploadedId).Distinct().ToArray()))
            .ToArray();
        await client.SaveAttributesAsync(style.ProductId, new
        {
            category = values["category"], fit = values["fit"], length = values["length"],
            features = values["features"], summary = values["summary"], composition = values["composition"],
            colors,
        }, style.RecognitionReport, ct);
        // Completed is set only after the attributes are saved, so any earlier failure leaves the
        // style open to retry from its first missing step.
        style.Completed = true;
        style.Error = "";
        persist();
        progress?.Invoke(new SupplierImportProgress(SupplierImportProgressPhase.Completed,
            style.StyleNo, styleIndex, styleCount, queue.Length, queue.Length, "", $"导入完成 · {style.StyleNo}", true));
    }

    /// <summary>
    /// Confirms a product by fetching its stored NewProductId. A mismatch or HTTP failure becomes
    /// one InvalidOperationException and ProductId stays empty, so the next run takes this path
    /// again.
    /// </summary>
    private static async Task RecoverCreatedProductAsync(CloudGarmentClient client, SupplierImportStyle style, CancellationToken ct)
    {
        try
        {
            var created = await client.GetAsync(style.NewProductId, ct);
            if (Text(created, "garment_id") != style.NewProductId) throw new InvalidOperationException("原商品标识尚未确认。");
            style.ProductId = style.NewProductId;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException)
        {
            throw new InvalidOperationException("新建商品结果尚未确认，请保留本地草稿；恢复时仅查询原商品标识，不会另建商品。", ex);
        }
    }

    /// <summary>
    /// A string value is returned as is, null becoming empty; any other JSON kind returns its raw
    /// text, such as 42 as "42"; a missing key returns an empty string. The row must be a JSON
    /// object.
    /// </summary>
    private static string Text(JsonElement row, string key) => row.TryGetProperty(key, out var value)
        ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ToString() : "";

    /// <summary>
    /// The lower-case parameter names become the property names name and source_ids on each colour
    /// entry.
    /// </summary>
    private sealed record ImportColor(string name, string[] source_ids);
}
