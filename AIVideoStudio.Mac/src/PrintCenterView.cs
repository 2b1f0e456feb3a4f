/*
 * Runs the print center's AI print development dialogs, from quoting and submitting a generation
 * job to recovering it after an interruption. Before each job or batch request is sent, its body
 * is written to a per-scope journal file. The request reuses a key derived from the record id,
 * name and quote, so a lost response can later be queried or reconciled as the same submission.
 * AiDevelopment and AiWorkspace build the request, each holding a revision counter that ties a
 * quote to the exact inputs it priced. Jobs and BatchJobs read the journal back, show server
 * progress and let the user select a finished print. Small static helpers map blank-garment color
 * variants and parse numeric JSON nodes.
 */
using System.Net.Http.Headers;
using System.Reflection;
using System.Text; using System.Text.Json; using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models; using AIVideoStudio.Core.Services; using AIVideoStudio.Mac.Platform;
using Avalonia; using Avalonia.Animation; using Avalonia.Controls; using Avalonia.Layout; using Avalonia.Media; using Avalonia.Media.Imaging; using Avalonia.Platform; using Avalonia.Threading;
namespace AIVideoStudio.Mac;
internal sealed partial class PrintCenterView : UserControl
{
    /// <summary>
    /// The busy flag feeds the enable predicates of every Act button, so these buttons grey out
    /// while a request runs. The invalidLayoutInput flag is shared by all dialogs in this view.
    /// Uploads and query actions reset it, while the quote, analyze and confirm steps refuse to
    /// continue while it is set. The style field is only read through CleanExactMap, which builds
    /// the submitted style from it.
    /// </summary>
    private readonly Window owner; private readonly Action openCatalog; private readonly MacPicker picker; private readonly string session; private readonly string journalScope; private readonly CloudPrintCenterClient client; private JsonElement blank, design, style; private bool busy, canDevelop, canManage, canDesignTrash, canPrintBrands, canReferenceAnalysis, designLibraryOpen; private long renderGeneration; private double horizontal; private static BlankImportSession? importSession; private bool invalidLayoutInput;
    private Button? undoDevelopment, redoDevelopment;
    /// <summary>
    /// There is one recovery record per journal scope, so at most one pending submission exists for
    /// it. For example, scope "abc" maps to RootDirectory/print-center/abc.json.
    /// </summary>
    private string JournalPath => Path.Combine(AppPaths.RootDirectory, "print-center", journalScope + ".json");
    /// <summary>
    /// Returns null only when no file exists; any unreadable or inconsistent record throws instead,
    /// so callers stop rather than silently submit again. The record is accepted only when its
    /// endpoint is "jobs" or "jobs/batch" and its Id parses as a Guid. Its body must also be a JSON
    /// object whose job_id (or batch_id for batches) equals that Id. JSON syntax errors are wrapped
    /// so that every failure surfaces as InvalidOperationException.
    /// </summary>
    private PendingPrintJob? ReadPending() { var p = JournalPath; if (!File.Exists(p)) return null; try { var j = JsonSerializer.Deserialize<PendingPrintJob>(File.ReadAllText(p)) ?? throw new InvalidOperationException("印花任务恢复记录无法读取，请先核对已有任务。"); var body = JsonSerializer.Deserialize<JsonElement>(j.Body); var id = j.Endpoint == "jobs/batch" ? "batch_id" : "job_id"; if (!Guid.TryParse(j.Id, out _) || body.ValueKind != JsonValueKind.Object || S(body, id) != j.Id || j.Endpoint is not ("jobs" or "jobs/batch")) throw new InvalidOperationException("印花任务恢复记录不完整；原任务号和请求不一致，请先核对已有任务。"); return j; } catch (JsonException ex) { throw new InvalidOperationException("印花任务恢复记录损坏，请先核对已有任务。", ex); } }
    /// <summary>
    /// The record is written to a uniquely named sibling file and then moved over the journal with
    /// overwrite, so a reader sees either the old record or the complete new one. The finally block
    /// removes the temp file only when the move did not consume it.
    /// </summary>
    private void Persist(PendingPrintJob job) { Check(); var p = JournalPath; Directory.CreateDirectory(Path.GetDirectoryName(p)!); var t = p + "." + Guid.NewGuid().ToString("N"); try { File.WriteAllText(t, JsonSerializer.Serialize(job)); File.Move(t, p, true); } finally { if (File.Exists(t)) File.Delete(t); } }
    /// <summary>
    /// Deletes only when the stored record carries this id, so clearing an older job cannot erase a
    /// newer submission's record. A corrupted journal still throws here through ReadPending.
    /// </summary>
    private void ClearPending(string id) { Check(); if (ReadPending()?.Id == id) File.Delete(JournalPath); }
    private async Task AiDevelopment()
    {
        // Accounts with both brand and reference-analysis capability use the brand workspace
        // instead of this single-print form.
        if (canPrintBrands && canReferenceAnalysis) { await AiWorkspace(); return; }
        if (!canDevelop) throw new InvalidOperationException("当前账号没有印花开发权限。");
        // While any recovery record exists, no new submission is built; the user is sent to the
        // job list to resolve it first.
        if (ReadPending() is not null) { await Jobs(); return; }
        var name = Field("印花名称", ""); name.Name = "PrintAiName"; var theme = Field("开发主题", ""); theme.Name = "PrintAiTheme";
        var direction = Field("风格方向", ""); direction.Name = "PrintAiDirection"; var craft = Field("工艺要求", ""); craft.Name = "PrintAiCraft";
        var prompt = Field("描述想要的印花", ""); prompt.Name = "PrintAiPrompt";
        prompt.AcceptsReturn = true; prompt.MinHeight = 100; prompt.MaxLength = 3000;
        // The briefGeneration counter starts at 0 and quoteGeneration at -1, so no quote matches
        // until one is fetched. Every edit or upload bumps the counter. The uploading counter is
        // compared to 1 after incrementing to detect an upload already in progress.
        var dialogOpen = true; int uploading = 0; long briefGeneration = 0, quoteGeneration = -1; var references = new List<string>(); var tiles = new WrapPanel();
        var price = Label("先获取报价；每次生成一张印花，不自动重复生成。"); var consent = new CheckBox { Name = "PrintAiFeeConsent", Content = "我确认本次报价并同意生成成功后结算", IsChecked = false };
        JsonElement quote = default;
        // Any text edit moves the generation and unticks consent. For example, a quote fetched at
        // generation 3 stops matching after one keystroke moves it to 4.
        foreach (var f in new[] { name, theme, direction, craft, prompt }) WatchText(f, () => { Interlocked.Increment(ref briefGeneration); consent.IsChecked = false; });
        var add = LocalAction("添加参考图（最多6张）", async () =>
        {
            if (Interlocked.Increment(ref uploading) != 1) throw new InvalidOperationException("参考图正在上传，请稍后重试。");
            // The upload itself bumps the generation, which also invalidates any quote taken
            // before the picture was added.
            var generation = Interlocked.Increment(ref briefGeneration);
            try
            {
                var token = Token;
                // The token is captured before the awaits, so the upload runs under the token
                // current when the action started.
                Busy(true, null); var response = await FilePicker.OpenImagesAsync(owner); if (response.Cancelled) return;
                // The dialog state and generation are checked again after the picker returns,
                // because the user may have closed the dialog or edited fields while it was open.
                if (!dialogOpen || generation != Interlocked.Read(ref briefGeneration)) throw new InvalidOperationException("打开文件期间参考图、开发价格或请求内容已更新；请重新获取报价后再上传参考图。");
                if (response.Paths.Count != 1) throw new InvalidOperationException("请上传1张参考图。");
                var uploaded = await Upload("print-reference", response.Paths[0], token);
                invalidLayoutInput = false;
                // This repeats the check after the network upload, so a picture finished after a
                // change is not attached to a brief it was not quoted with.
                if (!dialogOpen || generation != Interlocked.Read(ref briefGeneration)) throw new InvalidOperationException("上传参考图期间开发价格或请求内容已更新；本张图已丢弃，请重新获取报价后再上传。");
                references.Add(S(uploaded, "id")); tiles.Children.Add(Photo(S(uploaded, "id"), 92)); Render();
            } finally { Interlocked.Decrement(ref uploading); Busy(false); }
        }, () => references.Count < 6 && uploading == 0);
        // This is the drag-and-drop variant. It checks the dialog, the six-reference limit and the
        // generation before each file and again after each upload, then adds files one at a time
        // until a check fails.
        Func<IReadOnlyList<string>, Task> uploadPaths = async paths => { if (Interlocked.Increment(ref uploading) != 1) throw new InvalidOperationException("参考图正在上传，请稍后重试。"); var generation = Interlocked.Increment(ref briefGeneration); try { var token = Token; Busy(true, null); foreach (var p in paths) { if (!dialogOpen || references.Count >= 6 || generation != Interlocked.Read(ref briefGeneration)) throw new InvalidOperationException("参考图或开发价格已更新；请重新选择参考图后获取报价。"); var uploaded = await Upload("print-reference", p, token); invalidLayoutInput = false; if (!dialogOpen || generation != Interlocked.Read(ref briefGeneration)) throw new InvalidOperationException("上传参考图期间开发价格或请求内容已更新；本张图已丢弃，请重新获取报价后再上传。"); references.Add(S(uploaded, "id")); tiles.Children.Add(Photo(S(uploaded, "id"), 92)); Render(); } } finally { Interlocked.Decrement(ref uploading); Busy(false); } };
        Func<bool> canUpload = () => dialogOpen && references.Count < 6 && uploading == 0;
        // The same drop handling is attached to both the add button and the thumbnail panel.
        foreach (var target in new Control[] { add, tiles }) FileInput(target, FileInputKind.Image, uploadPaths, canUpload, null, true);
        // A non-empty prompt clears invalidLayoutInput before the check. quoteGeneration is read
        // after the server call returns, and consent is reset so the user must accept the price
        // just shown. The button stays disabled while the prompt is blank.
        var quoteButton = LocalAction("获取本次报价", async () => { if (prompt.Text?.Trim().Length > 0) invalidLayoutInput = false; if (invalidLayoutInput) throw new InvalidOperationException("贴合版式输入无效且已中断；原样上传的参考图不支持按物理尺寸铺满胚衫。请改为安全的原图/花型描述后重新获取报价。"); Busy(true, "正在获取服务器报价…"); quote = await CheckPrint(true, references.Select(Guid.Parse).ToArray(), prompt.Text, theme.Text, direction.Text, craft.Text); if (!dialogOpen) return; quoteGeneration = Volatile.Read(ref briefGeneration); consent.IsChecked = false; PriceText(price, quote); Busy(false); }, () => !invalidLayoutInput && prompt.Text?.Trim().Length > 0);
        try
        {
            await Form("AI 印花开发", Stack(name, theme, direction, craft, prompt, add, tiles, price, quoteButton, consent), "确认生成1张", async () =>
            {
                if (!dialogOpen) throw new InvalidOperationException("AI开发弹窗已关闭，本次操作已取消。");
                // CompareExchange with identical values is an atomic read of the upload counter.
                if (Interlocked.CompareExchange(ref uploading, 0, 0) != 0) throw new InvalidOperationException("参考图正在上传，请稍后再确认。");
                var token = Token; Busy(true, "正在提交生成…");
                if (invalidLayoutInput) throw new InvalidOperationException("贴合版式输入无效且已中断；原样上传的参考图不支持按物理尺寸铺满胚衫。请改为安全的原图/花型描述后重新获取报价。");
                // The stored quote must belong to the current generation; otherwise inputs changed
                // after pricing.
                if (quoteGeneration != Volatile.Read(ref briefGeneration)) throw new InvalidOperationException("开发价格已过期；请重新获取本次报价。");
                if (consent.IsChecked != true) throw new InvalidOperationException("请先勾选确认本次报价并同意成功后结算。");
                // The request is priced again and its quote_id and request_sha256 are compared
                // with the accepted quote. This catches a server-side price or request change that
                // the local counter cannot see.
                var body = await CheckPrint(true, references.Select(Guid.Parse).ToArray(), prompt.Text, theme.Text, direction.Text, craft.Text);
                if (quote.ValueKind != JsonValueKind.Object || S(body, "quote_id") != S(quote, "quote_id") || S(body, "request_sha256") != S(quote, "request_sha256")) throw new InvalidOperationException("开发价格或请求内容已变化；请重新获取本次报价。");
                // CleanExactMap works on a copy of the view's style field (an empty style while
                // none is saved).
                var pending = new JsonObject { ["name"] = name.Text?.Trim(), ["source_intent"] = "ai_generated", ["theme"] = theme.Text is { Length: > 0 } x ? x.Trim() : null, ["style"] = CleanExactMap(style, direction.Text, craft.Text), ["prompt"] = prompt.Text?.Trim(), ["reference_ids"] = new JsonArray(references.Select(id => (JsonNode?)id).ToArray()), ["request_body"] = body.Deserialize<JsonNode>(), ["max_attempt_count"] = 3 };
                // A fresh Guid becomes both the journal id and the body's job_id, which
                // ReadPending later requires to match.
                var key = Guid.NewGuid().ToString(); var action = "ai-development"; pending["job_id"] = key;
                // The record is persisted before the call. If the app stops or the response is
                // lost, the next AI development attempt finds it and routes to Jobs instead of
                // creating a second job.
                Persist(new PendingPrintJob(key, action, "jobs", pending.ToJsonString(), DateTimeOffset.UtcNow));
                // The same J key is rebuilt later by the reconcile action from the stored body, so
                // both refer to one submission. The record is cleared only after the server
                // answered.
                var result = await Api("jobs", pending, E(action, J(action, key, name.Text?.Trim() ?? "", S(body, "quote_id")))); ClearPending(key);
                Busy(false, S(result, "message")); dialogOpen = false;
            }, () => dialogOpen = false, false, false);
        }
        finally { dialogOpen = false; }
        await Reload(); Render();
    }
    /// <summary>
    /// Lists server jobs, merges the local recovery record into them, and lets the user query each
    /// job or reconcile the recorded submission.
    /// </summary>
    private async Task Jobs()
    {
        var dialogOpen = true;
        var list = Stack(Label("先查询原任务。后台明确返回未找到后，可点击显式核对原提交；始终使用同一任务号、报价及冻结请求。"));
        var result = A(await Api("jobs", null, null), "items").ToList();
        var pending = ReadPending();
        // A batch record is handled by BatchJobs, so this list only covers single jobs.
        if (pending?.Endpoint == "jobs/batch") { await BatchJobs(pending); return; }
        // When the server list lacks the recorded id, a placeholder row built from the stored body
        // is put first. For example, a record with id G that the server has not listed still
        // appears as G with its requested name.
        if (pending is not null && !result.Any(job => S(job, "id") == pending.Id))
            result.Insert(0, JsonSerializer.SerializeToElement(new { id = pending.Id, status = "提交结果待确认", request = JsonSerializer.Deserialize<JsonElement>(pending.Body) }));
        if (result.Count == 0) list.Children.Add(Label("暂无生成任务。"));
        foreach (var job in result)
        {
            var id = S(job, "id");
            var status = Label($"{S(F(job, "request"), "name")} · {S(job, "status")}");
            var selected = Label(S(job, "error"));
            var notFound = false;
            // This sends the original body and key with the GET method. Any normal answer means
            // the job exists, so the action throws and points the user to the query button.
            var reconcile = LocalAction("明确核对原提交（同一任务号与原报价）", async () =>
            {
                invalidLayoutInput = false;
                var j = ReadPending(); if (j is null || j.Id != id) throw new InvalidOperationException("本机没有此任务的原提交记录。");
                var original = JsonSerializer.Deserialize<JsonElement>(j.Body);
                try { await Api("jobs", original, E(j.Action, J(j.Action, id, S(original, "name"), S(F(original, "request_body"), "quote_id")), HttpMethod.Get.Method)); throw new InvalidOperationException("后台返回现有任务；请点击“查询原任务”。"); }
                catch (CloudPrintRequestException ex) when (notFound = ex.Missing()) { }
                // Reaching this check without a not-found answer means existence could not be
                // ruled out, so the record is kept.
                if (!notFound) throw new InvalidOperationException("未能明确确认原任务不存在，请稍后再试。");
                ClearPending(id); Busy(false, "后台确认原任务不存在，恢复记录已由用户显式清除；请回到原窗口继续或重新提交。");
            }, () => dialogOpen && !busy); reconcile.IsVisible = pending?.Id == id; reconcile.IsEnabled = false;
            // Querying asks the server for this job: not found keeps the record and enables the
            // explicit reconcile; failed clears the record; succeeded selects the returned print.
            async Task Query()
            {
                JsonElement found;
                // The id is URI-escaped because it is placed directly into the request path.
                try { found = await Api("jobs/" + Uri.EscapeDataString(id), null, null); }
                catch (CloudPrintRequestException ex) when (ex.Missing()) { if (dialogOpen) { reconcile.IsEnabled = ReadPending()?.Id == id; selected.Text = "后台尚未返回此任务。原记录保留；可显式核对同一原提交。"; } return; }
                if (!dialogOpen) return;
                reconcile.IsEnabled = false; status.Text = $"{S(F(found, "request"), "name")} · {S(found, "status")}"; selected.Text = S(found, "error");
                // A failed job clears its record, because that submission is finished and needs no
                // further reconcile.
                if (S(found, "status") == "failed") ClearPending(id);
                if (S(found, "status") != "succeeded") return;
                var print = F(found, "result");
                // A succeeded job must return a print with an id and a file_id in its payload
                // before it is selected; otherwise the record is kept for a later query.
                if (S(print, "id").Length == 0 || S(P(print), "file_id").Length == 0) throw new InvalidOperationException("任务已完成但尚未返回可用印花，请稍后查询原任务。");
                ClearPending(id); await SelectDesign(print); selected.Text = "已选择此印花候选；返回开发可继续调整。";
            }
            // The button text follows the status from the initial list. Rows already succeeded
            // read the single style swatch url from result_json, and Single throws unless exactly
            // one swatch is present.
            list.Children.Add(Card(Stack(status, selected, LocalAction(S(job, "status") == "succeeded" ? "查询并选择此印花" : "查询原任务", async () => { invalidLayoutInput = false; if (S(job, "status") != "succeeded") { await Query(); return; } selected.Text = JsonSerializer.Deserialize<JsonElement>(F(job, "result_json").GetRawText()).GetProperty("style_swatches").EnumerateArray().Single().GetProperty("url").GetString(); }, () => dialogOpen && !busy), reconcile)));
        }
        // There is no confirm action, so this form only closes; the reload afterwards picks up any
        // job cleared or selected meanwhile.
        try { await Form("已有印花生成任务 / 候选", list, null, null, () => dialogOpen = false, false, false); }
        finally { dialogOpen = false; }
        await Reload(); Render();
    }
    /// <summary>
    /// This is the brand-aware workspace: references with optional paid analysis, a brand set, and
    /// a choice between one direct job and a batch with one job per brand.
    /// </summary>
    private async Task AiWorkspace()
    {
        if (!canDevelop) throw new InvalidOperationException("当前账号没有印花开发权限。");
        if (ReadPending() is not null) { await Jobs(); return; }
        var open = true;
        var uploading = false;
        var analyzing = false;
        // This token source is linked to the view's life token and is cancelled when the form
        // closes. It is disposed only after pending modal work has drained.
        var modal = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
        try
        {
        var work = new List<Task>();
        // Every workspace button is disabled once the form closes or while the view is busy.
        Avalonia.Controls.Button Act(string text, Func<Task> run) => LocalAction(text, run, () => open && !busy);
        var name = Field("印花名称", ""); name.Name = "PrintAiName";
        var prompt = Field("描述想要的印花、配色、花型与版式", ""); prompt.Name = "PrintAiPrompt"; prompt.AcceptsReturn = true; prompt.MinHeight = 96; prompt.MaxLength = 3000;
        var theme = Field("开发主题（可选）", ""); var direction = Field("风格方向（可选）", ""); var craft = Field("工艺要求（可选）", "");
        var mode = Select("复刻模式 · 提取参考印花", "创新模式 · 重新设计"); mode.Name = "PrintAiMode";
        // Strength defaults to the middle option.
        var deform = Select("贴合版式", "沿花型", "手绘做旧", "解构重组"); var strength = Select("轻融合", "中融合", "深融合"); strength.SelectedIndex = 1;
        var references = new List<string>(); var refs = new WrapPanel { Name = "PrintAiReferences" }; var selectedBrands = new HashSet<string>(StringComparer.Ordinal);
        var brandList = Stack(); brandList.Name = "PrintAiBrands";
        var analysis = Label("上传参考图后进行分析，结果可在两种模式间共用。"); analysis.Name = "PrintAiAnalysis";
        var status = Label(""); status.Name = "PrintAiWorkspaceStatus";
        var price = Label("请获取本次报价。"); price.Name = "PrintAiPrice";
        var consent = new CheckBox { Name = "PrintAiFeeConsent", Content = "确认本次生成报价，成功后结算" };
        var analysisConsent = new CheckBox { Name = "PrintAiAnalysisConsent", Content = "确认参考图分析费用（报价后显示；相同图片复用缓存）" };
        // revision counts edits. quoteRevision (starting at -1) records the revision a quote was
        // taken at, and referenceRevision marks the revision at which an analysis was discarded.
        // analysisId holds the server analysis that a submission will reference as its parent.
        var quote = default(JsonElement); var revision = 0L; var quoteRevision = -1L; var referenceRevision = 0L; var analysisId = "";
        // Invalidate clears the quote, hides and unticks both fee consents, and bumps the
        // revision, so every edit forces a fresh quote before generating.
        void Invalidate() { Interlocked.Increment(ref revision); quote = default; quoteRevision = -1; consent.IsChecked = false; consent.IsVisible = false; analysisConsent.IsChecked = false; analysisConsent.IsVisible = false; price.Text = "参数已更改，请重新获取本次报价后再生成。"; }
        foreach (var f in new[] { name, prompt, theme, direction, craft }) WatchText(f, Invalidate);
        foreach (var combo in new[] { mode, deform, strength }) combo.SelectionChanged += (_, _) => Invalidate();
        // A plain bool guards uploads here, and a second concurrent request returns silently
        // instead of throwing.
        Avalonia.Controls.Button upload = Act("添加参考图（最多 6 张）", async () =>
        {
            if (!open || uploading) return;
            uploading = true;
            var generation = Interlocked.Increment(ref revision);
            try
            {
                // 继续修改图片时先丢弃旧分析，必须重新确认参考图分析费用，不能复用旧分析数据。
                if (analysisId.Length != 0) { referenceRevision = generation; analysisId = ""; analysisConsent.IsChecked = false; ((Control)mode).IsEnabled = true; ((Control)deform).IsEnabled = true; }
                var response = await FilePicker.OpenImagesAsync(owner);
                if (response.Cancelled) return;
                // As in the single-print form, a change during the picker discards the result.
                if (!open || generation != Interlocked.Read(ref revision)) throw new InvalidOperationException("打开参考图期间工作台已关闭或内容已变化；请重新选择。");
                invalidLayoutInput = false;
                if (response.Paths.Count != 1) throw new InvalidOperationException("请上传1张参考图。");
                var uploaded = await Upload("print-reference", response.Paths[0], Token);
                if (!open || generation != Interlocked.Read(ref revision)) throw new InvalidOperationException("上传期间内容已变化；本张参考图已丢弃，请重新添加。");
                // Only a successful upload that passed both checks adds the reference and
                // invalidates the quote.
                references.Add(S(uploaded, "id")); refs.Children.Add(Photo(S(uploaded, "id"), 92)); Invalidate();
            }
            finally { uploading = false; }
        });
        upload.Name = "PrintAiUploadReference";
        Func<IReadOnlyList<string>, Task> uploadPaths = async paths =>
        {
            if (!open || uploading) return;
            uploading = true;
            // Room is decided once for the whole drop. For example, with four references kept,
            // dropping three gives seven, so reserved is false: each file is still uploaded, but
            // none is added and the quote is left as is.
            var reserved = references.Count + paths.Count <= 6;
            var generation = Interlocked.Increment(ref revision);
            try
            {
                invalidLayoutInput = false;
                // The dropped file count must be between one and six.
                if (paths.Count is < 1 or > 6) throw new InvalidOperationException("请上传1至6张参考图。");
                // Dropping new files discards a previous analysis exactly like the add button
                // does.
                if (analysisId.Length != 0) { referenceRevision = generation; analysisId = ""; analysisConsent.IsChecked = false; ((Control)mode).IsEnabled = true; ((Control)deform).IsEnabled = true; }
                foreach (var p in paths)
                {
                    if (!open || generation != Interlocked.Read(ref revision)) throw new InvalidOperationException("上传期间内容已变化；本张参考图已丢弃，请重新添加。");
                    var uploaded = await Upload("print-reference", p, Token);
                    if (!open || generation != Interlocked.Read(ref revision)) throw new InvalidOperationException("上传期间内容已变化；本张参考图已丢弃，请重新添加。");
                    invalidLayoutInput = false;
                    if (!reserved) continue;
                    references.Add(S(uploaded, "id")); refs.Children.Add(Photo(S(uploaded, "id"), 92));
                }
                if (reserved) Invalidate();
            }
            finally { uploading = false; }
        };
        // Drop targets only check that the workspace is open; the uploading guard and limit live
        // inside uploadPaths.
        foreach (var target in new Control[] { upload, refs }) FileInput(target, FileInputKind.Image, uploadPaths, () => open, null, true);
        var brands = A(await Api("brands", null, null), "items");
        // The brand marked is_default is preselected; otherwise the first listed brand is chosen.
        // An empty list preselects nothing.
        var def = brands.FirstOrDefault(b => Yes(b, "is_default")); if (def.ValueKind != JsonValueKind.Object) def = brands.FirstOrDefault();
        if (S(def, "id").Length > 0) selectedBrands.Add(S(def, "id"));
        // Brands without an id are skipped. Each checkbox adds or removes its id and invalidates
        // the quote.
        foreach (var b in brands) { var id = S(b, "id"); if (id.Length == 0) continue; var check = new CheckBox { Name = "PrintAiBrand-" + id, Content = Row(Photo(S(b, "logo_file_id"), 36), Label(S(b, "name"))), IsChecked = selectedBrands.Contains(id) };
            check.IsCheckedChanged += (_, _) => { if (check.IsChecked == true) selectedBrands.Add(id); else selectedBrands.Remove(id); Invalidate(); };
            brandList.Children.Add(check); }
        if (brands.Length == 0) brandList.Children.Add(Label("请先在品牌管理添加品牌，再打开 AI 工作台。"));
        // The quote covers references, text, selected brands and the deform option. It records the
        // current revision and shows both consents. Analysis consent can be ticked only while no
        // analysis is held, since an existing analysis is not charged again.
        var quoteButton = Act("获取本次报价", async () => { if (invalidLayoutInput) throw new InvalidOperationException("贴合版式输入无效且已中断；原样上传的参考图不支持按物理尺寸铺满胚衫。请改为安全的花型描述后重新获取报价。"); Busy(true, "正在获取服务器报价…"); quote = await CheckPrint(true, references.Select(Guid.Parse).ToArray(), prompt.Text, theme.Text, direction.Text, craft.Text, selectedBrands.Select(Guid.Parse).ToArray(), deform.SelectedItem as string); quoteRevision = Interlocked.Read(ref revision); PriceText(price, quote); Busy(false); consent.IsChecked = false; analysisConsent.IsChecked = false; consent.IsVisible = analysisConsent.IsVisible = true; analysisConsent.IsEnabled = analysisId.Length == 0; }); quoteButton.Name = "PrintAiQuote";
        // A returned analysis_id locks mode and deform. It also sets quoteRevision to 0, and since
        // revision is at least 1 after any upload, any earlier quote stops matching and must be
        // fetched again. A failure replaces the progress text with its message.
        Avalonia.Controls.Button analyze = Act("分析参考图", async () => { if (invalidLayoutInput) throw new InvalidOperationException("贴合版式输入无效且已中断；原样上传的参考图不支持按物理尺寸铺满胚衫。请改为安全的花型描述后重新分析。"); if (references.Count is < 1 or > 6) throw new InvalidOperationException("请上传并保留 1 至 6 张参考图后分析。"); if (open) analysis.Text = "正在分析…"; analyzing = true; Busy(true); try { var result = await QuotePrint(true, references.Select(Guid.Parse).ToArray(), prompt.Text, theme.Text, direction.Text, craft.Text, analysisScope: session, sourceJobId: analysisId); if (result.FormatJson() is { Length: > 0 } formatted) analysis.Text = formatted; if (S(result, "analysis_id").Length != 0) { analysisId = S(result, "analysis_id"); referenceRevision = quoteRevision = 0; ((Control)mode).IsEnabled = false; ((Control)deform).IsEnabled = false; } PriceText(price, result); Busy(false); } catch (Exception ex) { if (open) analysis.Text = ex.UserMessage(); throw; } finally { analyzing = false; } }); analyze.Name = "PrintAiAnalyze";
        // Left column: references and the brief. Right column: brands, logo blend options, consent
        // and results.
        var left = Stack(Label("参考图与开发要求", 20), upload, refs, mode, name, prompt, theme, direction, craft, quoteButton, price, analysisConsent, analyze, analysis);
        var right = Stack(Label("品牌版本 · 最多 3 个", 20), brandList, Label("Logo 融合方式与强度", 14), deform, strength, consent, status, Act("查看已有生成结果 / 使用", Jobs));
        // The last argument is passed through as true.
        Control workspace = ResponsiveColumns(left, right, "开发要求", "品牌与结果", true);
        try
        {
            // Before submitting, the confirm step checks that the workspace is open and idle and
            // that the quote matches the current revision. It then re-prices, compares
            // request_sha256 with the accepted quote, and requires the consents. The payment
            // pre-authorization must decode from Base64 to at most 512 bytes, and the decoded
            // bytes are zeroed right after the check.
            await Form("AI 印花工作台", workspace, "确认生成品牌版本", async () => { if (!open) throw new InvalidOperationException("AI工作台已关闭，本次操作已取消。"); if (uploading || analyzing) throw new InvalidOperationException("参考图或报价仍在处理，请稍后再确认。"); Busy(true, "正在提交品牌版本生成…"); if (quoteRevision != Interlocked.Read(ref revision)) throw new InvalidOperationException("输入或参考图已变化，请重新获取报价。"); var request = await CheckPrint(true, references.Select(Guid.Parse).ToArray(), prompt.Text, theme.Text, direction.Text, craft.Text, selectedBrands.Select(Guid.Parse).ToArray(), deform.SelectedItem as string); if (quote.ValueKind != JsonValueKind.Object || S(request, "request_sha256") != S(quote, "request_sha256")) throw new InvalidOperationException("输入已变化，请重新获取本次报价。"); if (consent.IsChecked != true) throw new InvalidOperationException("请确认本次报价。每张印花独立计费；失败赔付50%。"); if (analysisId.Length == 0 && references.Count != 0 && analysisConsent.IsChecked != true) throw new InvalidOperationException("请确认参考图一次性分析费用；仅显示本次报价，不是递送费用。"); byte[] raw; try { raw = Convert.FromBase64String(S(quote, "payment_preauth_authorization")); if (raw.Length > 512) throw new FormatException(); } catch (FormatException) { throw new InvalidOperationException("报价凭证无效，请重新获取本次报价。"); } Array.Clear(raw);
                // A single job is used when no analysis exists, or when exactly one brand is
                // chosen on top of an analysis. Other cases go to jobs/batch. The request key is J
                // of the record id, name and quote, which the reconcile rebuilds. Only direct jobs
                // clear their record here, so a batch record survives and is opened by BatchJobs
                // right after the form closes.
                // A batch body also lists its brands (row from 1, brand_id, brand_name), which
                // BatchJobs reads back to match the batch's jobs and summary rows.
                var id = Guid.NewGuid().ToString("N"); var fresh = analysisId.Length == 0; var brandIds = selectedBrands.Select(Guid.Parse).ToArray(); var direct = fresh || brandIds.Length == 1 && !string.IsNullOrWhiteSpace(analysisId); var style = CleanExactMap(this.style, direction.Text, craft.Text); var pending = new JsonObject { [direct ? "job_id" : "batch_id"] = id, ["name"] = name.Text?.Trim(), ["source_intent"] = direct && mode.SelectedIndex == 0 ? "reference_style" : "brand_matrix", ["theme"] = theme.Text is { Length: > 0 } x ? x.Trim() : null, ["style"] = style, ["prompt"] = prompt.Text?.Trim(), ["reference_ids"] = new JsonArray(references.Select(item => (JsonNode?)item).ToArray()), ["request_body"] = request.Deserialize<JsonNode>(), ["max_attempt_count"] = 3 }; if (analysisId.Length != 0) pending["source_parent_job_id"] = analysisId; if (!direct) pending["brands"] = new JsonArray(selectedBrands.Select((brand, row) => (JsonNode)new JsonObject { ["row"] = row + 1, ["brand_id"] = brand, ["brand_name"] = S(brands.FirstOrDefault(item => S(item, "id") == brand), "name") }).ToArray()); var action = "ai-development"; Persist(new PendingPrintJob(id, action, direct ? "jobs" : "jobs/batch", pending.ToJsonString(), DateTimeOffset.UtcNow)); await Api(direct ? "jobs" : "jobs/batch", pending, E(action, J(action, id, name.Text?.Trim() ?? "", S(request, "quote_id")))); if (direct) ClearPending(id); Busy(false, direct ? $"服务器确认提交：{id}" : $"服务器确认提交：批次{id}"); open = false; }, () => { open = false; modal.Cancel(); }, true, false);
        }
        finally { open = false; modal.Cancel(); await DrainModalWork(work); }
        // A batch record is intentionally still present after a batch submit, so its progress
        // dialog opens immediately.
        var finished = ReadPending();
        if (finished?.Endpoint == "jobs/batch") await BatchJobs(finished);
        await Reload(); Render();
        }
        finally { modal.Dispose(); }
    }
    /// <summary>
    /// Shows progress of a recorded batch by matching each brand in the stored body to a server job
    /// and summary row. It can also reconcile the original submission.
    /// </summary>
    private async Task BatchJobs(PendingPrintJob original)
    {
        var open = true; var list = Stack(Label($"原批次号：{original.Id}", 12));
        var work = new List<Task>();
        var modal = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
        try
        {
        Avalonia.Controls.Button Act(string text, Func<Task> run) => LocalAction(text, run, () => open && !busy);
        var note = Label(""); note.Name = "PrintAiBatchStatus"; var rows = Stack(); rows.Name = "PrintAiBatchResults";
        // The number of brands in the stored body is the expected job count, used for paging,
        // ordering and the final summary.
        var request = JsonSerializer.Deserialize<JsonElement>(original.Body); var expected = A(request, "brands").Length;
        async Task Load()
        {
            if (!open) return;
            note.Text = "正在查询批次记录与报价凭证…"; rows.Children.Clear();
            // The batch id is not escaped here; batch ids are generated as hex Guids without
            // separators.
            var detail = await Api("jobs/" + original.Id, null, null); var items = A(detail, "jobs").ToList();
            if (items.Count < expected)
            {
                // When the detail returns fewer jobs than brands, the list endpoint is paged with
                // a created_at|id cursor taken from the last job seen.
                var after = items.Count == 0 ? "" : S(items[^1], "created_at") + "|" + S(items[^1], "id");
                while (open)
                {
                    var page = A(await Api($"jobs?scope=batch&batch_id={original.Id}&page_size=100" + (after.Length == 0 ? "" : $"&after={Uri.EscapeDataString(after)}"), null, null), "items");
                    // A short page ends paging. For example, 150 jobs give a page of 100 and then
                    // 50, and the loop stops after the second page.
                    items.AddRange(page); if (page.Length < 100) break; after = S(page[^1], "created_at") + "|" + S(page[^1], "id");
                }
            }
            // Summary rows are keyed by report_row and jobs by brand_id. ToDictionary throws if
            // the server repeats either key.
            var summary = A(detail, "items").ToDictionary(x => S(x, "report_row")); var jobs = items.ToDictionary(x => S(x, "brand_id")); int completed = 0, generating = 0, failed = 0, cancelled = 0, refunded = 0, selectable = 0, settling = 0, pending = 0;
            foreach (var brand in A(request, "brands"))
            {
                rows.Children.Add(Label($"正在恢复第 {Y(brand, "row")} 张：{S(brand, "brand_name")}", 18));
                // A brand counts as pending until both its summary row (looked up by row number as
                // text) and its job exist.
                if (!summary.TryGetValue(Y(brand, "row").ToString(), out var row) || !jobs.TryGetValue(S(brand, "brand_id"), out var job))
                { pending++; rows.Children.Add(Label($"待提交：第 {Y(brand, "row")} 张 {S(brand, "brand_name")}", 12)); continue; }
                var status = S(job, "status");
                var header = $"{Y(row, "row")}/{expected} {S(row, "brand_name")} · {status}";
                var cost = $"费用 · 报价{F(row, "quote").Money()}，预授权{F(row, "preauth").Money()}，交付金{F(row, "deposit").Money()}，终价{F(row, "final_price").Money()}";
                // For succeeded jobs, business_state decides whether the print is selectable,
                // refunded, failed or still settling.
                if (status == "succeeded")
                {
                    var payload = JsonSerializer.Deserialize<JsonElement>(F(job, "result_json").GetRawText()); var swatch = A(payload, "style_swatches").Single();
                    switch (S(row, "business_state"))
                    {
                        case "succeeded":
                            completed++; selectable++;
                            // The selected print is passed as the cached file path without its
                            // extension, along with the Base64 of the UTF-8 file_id. Selecting
                            // also closes the workspace flag.
                            rows.Children.Add(Card(Stack(Label(header), Photo(S(swatch, "file_id")), Label(cost, 12), Label(S(swatch, "mask_present") is "0" or "1" ? "印花 + 透明遮罩" : "印花；后台未提供遮罩状态", 12), Act("选用此印花", async () => { EnsureBrowseStateGuard(); Busy(true, "正在下载选用印花…"); var url = S(swatch, "url"); var token = Token; var file = await FileCache.DownloadUrl(url ?? throw new InvalidOperationException("后台未返回印花图片下载地址。"), S(swatch, "file_id") + ".png", token); Busy(false); OnPrintSelected(Path.ChangeExtension(file, null)!, Convert.ToBase64String(Encoding.UTF8.GetBytes(S(swatch, "file_id")))); open = false; }))));
                            break;
                        case "refunded":
                        case "provider_fallback_refunded":
                        case "moderation_blocked":
                            refunded++; rows.Children.Add(Card(Stack(Label(header), Label(cost, 12), Label($"第{Y(row, "line_number")}行 · 退款 {S(row, "refund_request_id")}"), Label($"原因：{S(row, "reason_code")}", 12)))); break;
                        case "service_failed":
                            failed++; rows.Children.Add(Card(Stack(Label(header), Label($"此行生成失败；状态 {S(row, "job_state")}"), Label(cost, 12), Label($"第{Y(row, "line_number")}行 · 预授权 {S(row, "settlement_request_id")}"), Label($"原因：{S(row, "reason_code")}", 12)))); break;
                        default:
                            settling++; rows.Children.Add(Card(Stack(Label(header), Label(cost, 12), Label($"第{Y(row, "line_number")}行 · 结算 {S(row, "settlement_request_id")}"), Label($"原因：{S(row, "reason_code")}（正在恢复；不可删除记录）", 12)))); break;
                    }
                }
                else
                {
                    // An empty or pending business_state falls back to the job's own status.
                    var state = S(row, "business_state") is "" or "pending" ? status : S(row, "business_state");
                    switch (state)
                    {
                        case "failed":
                            failed++;
                            rows.Children.Add(Card(Stack(Label($"{header} · 第{Y(row, "line_number")}行 · 预授权 {S(row, "settlement_request_id")}"), Label($"原因：{S(row, "reason_code")}", 12), Label("单行生成失败，不是整批失败；整批编号和已生成行不可删除", 12))));
                            break;
                        case "queued": case "running":
                            generating++; rows.Children.Add(Card(Stack(Label(header), Label("正在排队或生成；不要失效批次、不要重新签发", 12))));
                            break;
                        case "cancelled":
                            cancelled++;
                            rows.Children.Add(Card(Stack(Label($"{header} · 第{Y(row, "line_number")}行 · 结算 {S(row, "settlement_request_id")}"), Label($"原因：{S(row, "reason_code")}", 12), Label("任务未产生印花结果", 12))));
                            break;
                        default:
                            rows.Children.Add(Card(Stack(Label($"{header} · 第{Y(row, "line_number")}行 · 结算 {S(row, "settlement_request_id")}"), Label($"状态：{state}（请仅等待；不可删除记录）", 12), Label($"原因：{S(row, "reason_code")}", 12))));
                            break;
                    }
                }
            }
            // Jobs beyond the expected count are listed separately in dictionary order after
            // skipping the first expected ones.
            if (jobs.Count > expected)
            {
                var extras = Label(""); rows.Children.Add(extras);
                foreach (var job in jobs.Values.Skip(expected))
                {
                    var id = S(job, "id"); var status = S(job, "status"); var outcome = status == "succeeded" ? "已成功，可选用" : status is "failed" or "cancelled" ? $"已{status}，未产生印花结果" : $"状态 {status}（请仅等待）"; var extra = Label($"非本次批次编号：{id} · {status}"); rows.Children.Add(Card(Stack(extra, Label(outcome, 12))));
                    // Succeeded extra jobs load their swatch in a background dispatcher call.
                    // Errors appear in the placeholder label instead of propagating.
                    if (status == "succeeded") { extras.Text = "正在加载本次批次外成功编号的图片…"; _ = Dispatcher.UIThread.InvokeAsync(async () => { try { var token = Token; var payload = await Api("jobs/" + id, null, null); var swatch = A(payload, "style_swatches").Single(); var local = await FileCache.DownloadImage(S(swatch, "url") ?? throw new InvalidOperationException("后台未返回印花图片下载地址。"), S(swatch, "file_id") + ".png", token); extras.IsVisible = false; rows.Children.Add(Card(Stack(extra, Photo(S(swatch, "file_id")), LocalAction("选用此印花", async () => { OnPrintSelected(Path.ChangeExtension(local, null)!, Convert.ToBase64String(Encoding.UTF8.GetBytes(S(swatch, "file_id")))); open = false; }, () => open)))); } catch (Exception ex) { extras.Text = ExceptionText.UserMessage(ex); } }, DispatcherPriority.Background); }
                }
            }
            // The remainder refund line is shown only when job and summary counts both equal the
            // expected count, every summary row is in a refund, failure or give-up state, and a
            // "remainder" row exists.
            if (items.Count == expected && summary.Count == expected && summary.Values.All(row => new[] { "refunded", "failed", "provider_fallback_refunded", "give_up", "moderation_blocked" }.Contains(S(row, "business_state"))) && summary.TryGetValue("remainder", out var remainder))
            {
                rows.Children.Add(Label($"第{Y(remainder, "line_number")}行 · 未使用预授权退还：{S(remainder, "business_state")} · {S(remainder, "refund_request_id")} · {S(remainder, "reason_code")}")); refunded++;
            }
            // The note sums all counters, and its ending depends on whether any print can be
            // selected.
            note.Text = $"已生成{completed} · 生成中{generating} · 已退款{refunded} · 失败{failed} · 已取消{cancelled} · 后台结算中{settling} · 待提交{pending}" + (selectable == 0 ? "；当前没有可选用印花任务" : "；请选择一个印花任务");
        }
        var reconcile = Act("核对原批次提交（原编号与原报价）", async () =>
        {
            EnsureBrowseStateGuard(); Busy(true, "正在按原批次编号与原报价核对提交结果…");
            // The original body and key are resent with the GET method. Any normal answer means
            // the batch exists.
            try { await Api("jobs/batch", request, E(original.Action, J(original.Action, original.Id, S(request, "name"), S(F(request, "request_body"), "quote_id")), HttpMethod.Get.Method)); Busy(false, "后台确认原批次存在；请点击刷新批次进度。"); }
            catch (CloudPrintRequestException ex) when (ex.Missing()) { ClearPending(original.Id); Busy(false, "后台确认原批次不存在，恢复记录已由用户显式清除；请重新提交。"); await Task.Delay(200); open = false; return; }
        });
        reconcile.Name = "PrintAiBatchReconcile";
        // Progress is loaded once before the form is built, so the first view already shows
        // counts.
        await Load();
        list.Children.Add(note); list.Children.Add(Row(Act("刷新原批次", Load), reconcile)); list.Children.Add(rows);
        try { await Form("品牌印花生成结果", list, null, null, () => open = false, false, false); }
        finally { open = false; modal.Cancel(); await DrainModalWork(work); }
        }
        finally { modal.Dispose(); }
    }
    /// <summary>
    /// Wraps a control in a scroll viewer placed in the given grid column.
    /// </summary>
    private static ScrollViewer ScrollAt(Control c, int column)
    {
        var scroll = Scroll(c);
        Grid.SetColumn(scroll, column);
        return scroll;
    }
    /// <summary>
    /// Expands each variant's color field into individual colors through
    /// BlankImportWorkflow.Colors. Duplicates are removed case-insensitively, and the first variant
    /// offering a color wins.
    /// </summary>
    private static ColorOption[] ColorOptions(JsonElement payload) =>
        A(payload, "variants").SelectMany(v => BlankImportWorkflow.Colors(S(v, "color")).Select(c => new ColorOption(c, S(v, "color"), v))).DistinctBy(x => x.Color, StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Returns the variant for a color, matched case-insensitively, or a default JsonElement when
    /// none matches.
    /// </summary>
    private static JsonElement Variant(JsonElement payload, string color) =>
        ColorOptions(payload).FirstOrDefault(x => string.Equals(x.Color, color, StringComparison.OrdinalIgnoreCase))?.Variant ?? default(JsonElement);
    /// <summary>
    /// Maps the view's chosen colors to the server color strings of the blank. Unmatched colors are
    /// dropped and duplicates removed case-insensitively.
    /// </summary>
    private string[] ServerColors() =>
        colors.Select(c => ColorOptions(P(blank)).FirstOrDefault(x => string.Equals(x.Color, c, StringComparison.OrdinalIgnoreCase))?.ServerColor ?? "").Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Parses with invariant culture. Null, unparseable, NaN and infinite values give the fallback;
    /// for example "1e3" gives 1000, while "NaN" gives the fallback.
    /// </summary>
    private static double N(JsonNode? n, double fallback = 0) =>
        double.TryParse(n?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : fallback;
    /// <summary>
    /// Opens brand management only when the brand library is enabled. The list is refreshed before
    /// the form is shown and stops refreshing once the form closes.
    /// </summary>
    private async Task BrandManager()
    {
        if (!canPrintBrands) throw new InvalidOperationException("当前后台尚未启用品牌库。");
        var modal = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
        try
        {
        var open = true;
        var list = Stack(); Task Load() => RefreshBrands(list, () => open);
        var work = new List<Task>();
        await Load();
        try { await Form("品牌管理", Stack(Label("最多 3 个品牌；推荐透明 PNG Logo。每个所选品牌生成 1 张印花。"), list), null, null, () => open = false, false, true); }
        finally { open = false; modal.Cancel(); await DrainModalWork(work); }
        }
        finally { modal.Dispose(); }
    }
}
