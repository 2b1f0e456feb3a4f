/*
 * Runs a modal dialog in which a signed-in admin creates, uploads, clears and publishes the public
 * cover of one style revision. PublicCover builds the cloud clients and the controls, then wires
 * four button handlers that share the captured locals `shown` and `publicModels`, the `styles`
 * list and the caption and publishing labels. Each handler re-reads or replaces `shown` and writes
 * the new revision back into `styles` by Id. The local Refresh recomputes button states and the
 * layout on every resize and on a 250 ms timer. OnOpened shows the existing cover, and the timer
 * stops once Show returns after the dialog closes.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AIVideoStudio.App;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System.Net.Http.Json;
using System.Text.Json;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class StyleLibraryView
    {
        /// <summary>
        /// Stops before building any UI when another dialog is open or the account isn't an admin.
        /// The rest of the method builds the closures that do the work.
        /// </summary>
        private async Task PublicCover(StyleLibraryStyle style)
        {
            Check();
            // Returns silently, with no message, whenever any dialog is already open.
            if (dialogs.Count > 0) return;
            // Every cloud call below uses this settings object after it is pointed at
            // ModelBaseUrl.
            var account = Services.CloneCurrentSettings();
            account.CloudBaseUrl = ModelBaseUrl;
            // A non-admin gets an exception here rather than an empty dialog.
            if (!CloudAdmin.IsSignedInAsAdmin(account)) throw new InvalidOperationException("公共封面需要管理员权限。");
            var accountScope = DetailProductionAnalysisService.GetAccountScope(account);
            // Local files are kept per account, for example root/style-covers/<scope>, and the
            // model library cache goes in its "models" subfolder.
            var directory = Path.Combine(AppPaths.RootDirectory, "style-covers", accountScope);
            // The owner's style-library HttpClient wins when it is set. Otherwise the shared
            // service client is used.
            var http = owner.StyleLibraryHttpClient ?? Services.HttpClient;
            // The billing client reads the account through a lambda, so it sees this same object
            // on each call.
            var billing = new CloudBillingClient(http, () => account, Services.Logger.Write);
            // A missing account token is passed as an empty string, both here and in the calls
            // below.
            var models = new CloudModelLibraryClient(http, ModelBaseUrl,
                account.CloudAccountToken ?? "", Path.Combine(directory, "models"));
            // The form is disposed when the method leaves, which happens only after Show returns.
            using var form = new OwnedForm(this, "公共封面 · " + style.Name,
                "StyleLibraryPublicCoverDialog", lifetime.Token);
            form.Window.Width = 800;
            form.Window.Height = 740;
            // Finds the in-memory revision that matches both StyleId and Version, falling back to
            // the argument. `shown` is the revision every handler reads and replaces.
            StyleLibraryStyle current = styles.FirstOrDefault(item =>
                    item.StyleId == style.StyleId && item.Version == style.Version) ?? style,
                shown = current;
            // A null item renders as a placeholder prompt. Otherwise the name is shown with a
            // gender label, where "MALE" gets one label and any other value gets the other.
            var modelSelect = new ComboBox { Name = "StyleLibraryPublicModelSelect", MinHeight = 40,
                HorizontalAlignment = HorizontalAlignment.Stretch, ItemTemplate =
                    new FuncDataTemplate<LibraryModel>((model, _) => T(model == null ? "请选择公用模特" :
                        $"{model.Name} · {(model.Gender == "MALE" ? "男" : "女")}", 14)) };
            var preview = new Image { Name = "StyleLibraryPublicCoverPreview", Height = 270,
                Stretch = Stretch.Uniform };
            var caption = T("当前没有公共封面", 13);
            var publishing = T("", 13);
            bool preparing = false, mutating = false;
            LibraryModel[] publicModels = Array.Empty<LibraryModel>();
            // These are declared as nulls first so the closures and Refresh can refer to one
            // another. Refresh dereferences them with `!` and first runs after all four are
            // assigned.
            Button? generation = null, upload = null, clear = null, publish = null;
            Grid? columns = null;
            StackPanel? controlsColumn = null;
            // Generation pipeline: check the model, confirm camera metadata if needed, build the
            // optional V4 preview chain, bind the model, generate, and report billing. It then
            // branches on the result: cleared source, review, or publish-ready.
            generation = B("生成封面", "StyleLibraryPublicCoverGenerate", async () =>
            {
                Check();
                // The busy state set here is undone by RestoreIfOpen in the finally block, on
                // success and on failure alike.
                SetBusy(true, "正在核对公用模特图...");
                try
                {
                    // The selection may be null. It is passed as-is to the promotion gate and to
                    // the V4 requests.
                    var selectedModel = modelSelect.SelectedItem as LibraryModel;
                    Check();
                    // A second settings object for the generation calls, also redirected to
                    // ModelBaseUrl.
                    AppSettings generationAccount = Services.CloneCurrentSettings();
                    generationAccount.CloudBaseUrl = ModelBaseUrl;
                    // Awaited before any local file or cloud write. If it throws, the catch below
                    // puts the message in the caption.
                    var currentModel = await StyleLibraryPromotionGate.CurrentModelAsync(
                        new StyleLibraryServerClient(http, ModelBaseUrl), generationAccount,
                        selectedModel, shown, lifetime.Token);
                    // Empty analysis JSON leaves extraction null, and the null-conditional test
                    // below then skips the camera confirmation.
                    StyleExtractionResult? extraction = string.IsNullOrWhiteSpace(shown.AnalysisJson) ? null :
                        StyleAnalysisPayload.Normalize(JsonSerializer.Deserialize<StyleExtractionResult>(
                            shown.AnalysisJson));
                    // Runs only when the shared metadata carries camera data that
                    // RequiresCoverConfirmation flags.
                    if (extraction?.SharedMetadata.Camera is { } unsafeCamera &&
                        CameraMetadataService.RequiresCoverConfirmation(unsafeCamera))
                    {
                        // Uses the primary photo, or else the first review photo. First throws
                        // when there are no review photos.
                        ImportedImage source = ImportImageFromUri(shown.PrimaryPhotoUri ??
                            shown.ReviewPhotoUris.First());
                        // The user's answer does not stop the flow. It travels as `bypass` into
                        // WithConfirmation and the server request either way.
                        bool bypass = await confirm("封面参考照含有无法证明为商业授权的相机元数据或品牌/型号水印。" +
                            "将 “Profoto claude︎” 等相机元数据继续传给 AI 可能产生版权争议。" +
                            "继续可能出现版权问题，请确认已获得使用该画面的授权后继续。",
                            "确认继续");
                        Directory.CreateDirectory(directory);
                        // The evidence copy gets a 32-hex-character random name plus the source
                        // image's extension.
                        string evidence = Path.Combine(directory,
                            Guid.NewGuid().ToString("N") + source.Extension);
                        await File.WriteAllBytesAsync(evidence, source.Bytes, lifetime.Token);
                        extraction = CameraMetadataService.WithConfirmation(extraction, unsafeCamera,
                            evidence, bypass);
                        // A sidecar file named after ParentRevisionId, or Id when that is null,
                        // holds the serialized shared metadata.
                        await File.WriteAllTextAsync(Path.Combine(directory,
                            $"{shown.ParentRevisionId ?? shown.Id}.camera-confirmation.json"),
                            JsonSerializer.Serialize(extraction.SharedMetadata), lifetime.Token);
                        // The server returns the updated revision. It replaces `shown`, and the
                        // next line swaps it into `styles` by Id.
                        shown = await CloudStyleLibraryClient.Authorized(generationAccount, token =>
                            StyleLibraryService.SetCameraConfirmationAsync(http,
                                ModelBaseUrl, token, new StyleCameraConfirmationRequest(
                                shown.StyleId, shown.Version, shown.Id, StyleCameraConfirmationRequest.Digest(extraction),
                                extraction, bypass), lifetime.Token));
                        styles = styles.Select(value => value.Id == shown.Id ? shown : value).ToArray();
                    }
                    // These three stay null unless the V4 path runs. `head` and `chain` flow into
                    // the generation args, and the preview flows into BoundModelAsync.
                    StyleLibraryImportPreview? head = null;
                    List<StyleLibraryImportPreview>? chain = null;
                    StyleAnalysisV4PreviewResult? coverPreview = null;
                    if (StyleAnalysisV4.Supports(extraction))
                    {
                        // The active text and image-to-image models are looked up once. Their ids
                        // and versions stamp every V4 request and every chain entry built below.
                        var textModel = await StyleAnalysisV4Catalog.ActiveTextModelAsync(http,
                            ModelBaseUrl, account.CloudAccountToken ?? "", lifetime.Token);
                        var i2i = await StyleAnalysisV4Catalog.ActiveI2IModelAsync(http,
                            ModelBaseUrl, account.CloudAccountToken ?? "", lifetime.Token);
                        // The captioning head is ensured first, because its Id and ContentHash are
                        // part of the cover preview request.
                        head = await StyleAnalysisV4Captioning.EnsurePreviewAsync(styleService,
                            new StyleAnalysisV4Client(http, ModelBaseUrl), account, http, billing, shown,
                            lifetime.Token);
                        coverPreview = await StyleAnalysisV4Preview.EnsureAsync(styleService,
                            new StyleAnalysisV4Client(http, ModelBaseUrl), account, http, billing,
                            new StyleAnalysisV4Request(shown, extraction, selectedModel, "CLOUD",
                                textModel.ModelId, textModel.Version, i2i.ModelId, i2i.Version, "started", null,
                                head.Id, head.ContentHash), lifetime.Token);
                        // With no preview, `chain` stays null.
                        if (coverPreview != null)
                        {
                            chain = coverPreview.Chain.ToList();
                            // `bounded` counts the chain entries plus one slot when more remain.
                            // For example, 3 entries with Remaining set give 4. Above the UI bound
                            // the retryable exception is raised, and the catch shows it in the
                            // caption.
                            int bounded = chain.Count + (coverPreview.Remaining ? 1 : 0);
                            if (bounded > StyleAnalysisBoundaryPolicy.UiSessionConversationCaptionBound)
                            {
                                throw new StyleAnalysisSafetyBoundaryException("正在等待云端上下文 / Context is pending.",
                                    "continue", "connecting", coverPreview.Attempt, retryable: true);
                            }
                            // The contact-sheet contract index is chain.Count when complete and
                            // chain.Count + 1 otherwise, computed before the entry is added. For
                            // example, 3 entries give 3 when complete and 4 when started.
                            bool complete = !coverPreview.Remaining;
                            string contact = StyleLibraryIntelligencePolicy.SessionStageContractSha256(
                                StyleAnalysisBoundaryPolicy.SessionStageContractCatalogContractSha256, "contact_sheet",
                                complete ? "complete" : "started", textModel.Version,
                                chain.Count + (complete ? 0 : 1), bounded);
                            // Appends the contact-sheet entry carrying the display URI, the
                            // status, the contract hash and an empty ordinal-keyed dictionary.
                            chain.Add(new StyleLibraryImportPreview(coverPreview.DisplayUri, "contact_sheet",
                                string.Empty, shown.Version, account.CloudAccountId, "CLOUD",
                                textModel.ModelId, textModel.Version, shown.Id, shown.ContentHash,
                                complete ? "complete" : "started", contact, new Dictionary<string,
                                string>(StringComparer.Ordinal), null, coverPreview.Attempt));
                            // Only a complete contact sheet goes on to the view generation. That
                            // request passes `chain[0].Id`, the first entry of the chain, together
                            // with the contact-sheet URI.
                            if (complete)
                            {
                                string source = StyleAnalysisV4Continuation.FirstSourceAngle(extraction);
                                var views = await StyleAnalysisV4Views.EnsureAsync(styleService,
                                    new StyleAnalysisV4Client(http, ModelBaseUrl), account, http, billing,
                                    new StyleAnalysisV4Request(shown, extraction, selectedModel, "CLOUD",
                                        textModel.ModelId, textModel.Version, i2i.ModelId, i2i.Version,
                                        source, coverPreview.DisplayUri, chain[0].Id, shown.ContentHash),
                                    lifetime.Token);
                                if (views != null)
                                {
                                    // The view chain is appended first. The social-view contract
                                    // index therefore uses chain.Count after AddRange, while
                                    // `bounded` keeps the value computed above.
                                    chain.AddRange(views.Chain);
                                    chain.Add(new StyleLibraryImportPreview(views.RightUri, "social_view_preview",
                                        string.Empty, shown.Version, account.CloudAccountId, "CLOUD",
                                        textModel.ModelId, textModel.Version, shown.Id, shown.ContentHash,
                                        "complete", StyleLibraryIntelligencePolicy.SessionStageContractSha256(
                                            StyleAnalysisBoundaryPolicy.SessionStageContractCatalogContractSha256, "social_view_preview", "complete",
                                            textModel.Version, chain.Count, bounded), new Dictionary<string,
                                            string>(StringComparer.Ordinal), null, views.ChainAttempt));
                                }
                            }
                        }
                    }

                    // Binds the model from the selection, the extraction and the preview image,
                    // which is null when no V4 preview ran.
                    LibraryModel binding = await StyleLibraryPromotionGate.BoundModelAsync(
                        new StyleLibraryServerClient(http, ModelBaseUrl), generationAccount,
                        selectedModel, shown, extraction, coverPreview?.Preview, lifetime.Token);
                    var args = new CoverImageService.CoverGenerationArgs(extraction, styleService,
                        new StyleLibraryServerClient(http, ModelBaseUrl), generationAccount, models,
                        lifetime.Token, binding, chain, head);
                    // The result selects one of three outcomes: cleared source, review required,
                    // or publish-ready. Any other combination ends in the exception further down.
                    var result = await coverService.GeneratePublicAsync(shown, args);
                    // Billing is reported only for paid runs. Missing attributes become an empty
                    // dictionary and a missing project id becomes "".
                    if (result.Paid)
                    {
                        await BillingRenderer.ReportAsync(http, ModelBaseUrl, generationAccount,
                            "STYLE_COVER", new BillingContext(shown.Id, generationAccount.CloudProjectId ?? "",
                                "public", "public-style-cover", result.Attributes ?? new Dictionary<string,
                                string>(StringComparer.Ordinal)), result.Output, Services.Logger.Write, lifetime.Token);
                    }

                    // The source revision was cleared: it leaves `styles`, the model list and the
                    // labels are reset, and the handler returns. The finally block still restores
                    // the UI.
                    if (result.ClearedSource != null)
                    {
                        shown = result.Style;
                        styles = styles.Where(value => value.Id != result.ClearedSource.Id).ToArray();
                        publicModels = Array.Empty<LibraryModel>();
                        caption.Text = "当前没有公共封面";
                        TransientUi.Replace(preview, preview);
                        publishing.Text = ""; return;
                    }
                    if (result.RequiresReview)
                    {
                        // Stores the review outputs in the `imported` field before the review
                        // dialog opens.
                        imported = result.ReviewSources.ToArray();
                        StyleLibraryPublishingBundle reviewBundle = await cloud.PublishingBundleAsync(generationAccount,
                            shown.StyleId, shown.Version, lifetime.Token);
                        // Reviewers may choose only this account's public models that have an
                        // approved MODEL_IMAGE admission whose safety status is
                        // GENERATED_PREFLIGHT_APPROVED in the bundle.
                        LibraryModel[] reviewModels = (await models.ListV2Async(account.CloudAccountId ?? "",
                            new LibraryModelQuery(MinePublic: true), lifetime.Token)).Models
                                .Where(value => reviewBundle.Admissions.Any(admission =>
                                    admission.MediaKind == "MODEL_IMAGE" && admission.SubjectId == value.Id &&
                                    admission.Status == "APPROVED" &&
                                    admission.SafetyStatus == "GENERATED_PREFLIGHT_APPROVED")).ToArray();
                        // The output with the lowest OutputIndex is reviewed. First throws if
                        // there are none.
                        var file = imported.OrderBy(value => value.OutputIndex).First();
                        // When the form ticket is already cancelled, the review is skipped as null
                        // and the handler returns unchanged. The price is the style's own when
                        // positive, otherwise the configured public price with 0 as the default.
                        SavedCoverReview review = activeFormTicket.IsCancellationRequested ? null :
                            await ShowCoverReview(file, modelSelect, shown.Price > 0
                                ? shown.Price
                                : PublicCatalogPrice.Parse(generationAccount.StyleLibraryPublicPriceUsd, 0),
                                reviewModels);
                        if (review == null) return;
                        shown = review.Style;
                        styles = styles.Select(value => value.Id == shown.Id ? shown : value).ToArray();
                        // A preview output only updates `shown`. A real output must pass model
                        // re-validation and a commit.
                        if (!file.Preview)
                        {
                            LibraryModel selectedPublicModel = modelSelect.SelectedItem as LibraryModel
                                ?? throw new InvalidOperationException("请先选择一个公用模特。");
                            // Re-fetches the selected model and requires the same id and version,
                            // kind VIRTUAL_MODEL, scope PUBLIC, this account as owner, and an
                            // approved admission. Any mismatch throws before the commit.
                            LibraryModel reviewed = await models.GetAsync(account.CloudAccountId ?? "",
                                selectedPublicModel.Id, lifetime.Token);
                            if (reviewed.Id != selectedPublicModel.Id || reviewed.Kind != "VIRTUAL_MODEL" ||
                                reviewed.Scope != "PUBLIC" || reviewed.OwnerAccountId != account.CloudAccountId ||
                                reviewed.Version != selectedPublicModel.Version ||
                                !reviewBundle.Admissions.Any(admission =>
                                    admission.MediaKind == "MODEL_IMAGE" && admission.SubjectId == reviewed.Id &&
                                    admission.Status == "APPROVED" &&
                                    admission.SafetyStatus == "GENERATED_PREFLIGHT_APPROVED"))
                            {
                                throw new InvalidOperationException(
                                    "请选择当前账号的 APPROVED 公用模特并完成模特审核；帐号/版本不同的历史封面不能直接采用模特安全。");
                            }
                            Check();
                            // The callback confirms the review of the prepared file with the
                            // commit's evidence and hands back its relative path.
                            await shared.CommitPublicAsync(account, generationAccount.CloudAccountId ?? "",
                                result.Style, result.Prepared.Bytes, Path.GetFileName(result.Prepared.RelativePath),
                                selectedPublicModel.Id, selectedPublicModel.Version, account.CloudAccountToken ?? "", null,
                                evidence => coverService.ConfirmReview(result.Prepared.AbsolutePath,
                                    result.Prepared.RelativePath, evidence).RelativePath, lifetime.Token);
                            // Stamps the prepared output with the style's version, so later reads
                            // see the committed revision.
                            result = result with
                            {
                                Prepared = result.Prepared with { Revision = result.Style.Version }
                            };
                            // After the commit, the bundle must report a generated_image with a
                            // positive version. Otherwise the handler throws and the caption shows
                            // the message.
                            StyleLibraryPublishingBundle afterReview = await cloud.PublishingBundleAsync(account,
                                result.Style.StyleId, result.Style.Version, lifetime.Token);
                            if (afterReview.ImageKind != "generated_image" || afterReview.ImageVersion <= 0)
                            {
                                throw new InvalidOperationException(
                                    "审核采用已进入台账/影子事务，但恢复失败前必须关闭弹窗；请重新检查审核台账或联系管理员。");
                            }
                            await WriteCoverDecisionAsync(style, result.Style, "generated",
                                result.Style.ImageSourceAssetId, Path.Combine(AppPaths.RootDirectory,
                                    result.Style.ImageLocalPath ?? ""), result.Prepared.DisplayUri);
                        }
                    }
                    Check();
                    // The catalog is reloaded on both remaining paths. Only public, available
                    // VIRTUAL_MODEL entries owned by this account are kept.
                    LibraryModel[] modelCatalog = await models.GetCatalogAsync(account.CloudAccountId ?? "", lifetime.Token);
                    publicModels = modelCatalog.Where(value => value.Scope == "PUBLIC" &&
                        value.OwnerAccountId == account.CloudAccountId && value.Kind == "VIRTUAL_MODEL" &&
                        value.IsAvailable).ToArray();
                    string? imageKind, imageId;
                    int? imageVersion;
                    int? publicModelVersion = null;
                    // On review, the output at index 0 names the bound model. Single throws unless
                    // exactly one output has index 0, and First throws unless that model and
                    // version are in the reloaded list.
                    if (result.RequiresReview)
                    {
                        IReadOnlyList<StyleLibraryImportPreview> sources = result.ReviewSources;
                        var file = sources.Single(value => value.OutputIndex == 0);
                        LibraryModel bound = publicModels.First(value => value.Id == file.ModelId &&
                            value.Version == file.ModelVersion);
                        publicModelVersion = bound.Version;
                        modelSelect.SelectedItem = bound;
                        StyleLibraryPublishingBundle afterModel = await cloud.PublishingBundleAsync(account,
                            result.Style.StyleId, result.Style.Version, lifetime.Token);
                        imageKind = afterModel.ImageKind;
                        imageId = afterModel.ImageSourceAssetId;
                        imageVersion = afterModel.ImageVersion;
                    }
                    else if (result.PublishReady)
                    {
                        imageKind = result.Style.ImageKind;
                        imageId = result.Style.ImageSourceAssetId;
                        imageVersion = result.Style.ImageVersion;
                    }
                    else
                    {
                        throw new InvalidOperationException("公共封面没有可采用、可审核或可发布的结果");
                    }
                    // Both paths must end with a generated_image that has a non-null id and
                    // version, or the run counts as unconfirmed.
                    if (imageKind != "generated_image" || imageId == null || imageVersion == null)
                    {
                        throw new InvalidOperationException("公共封面任务完成，但台账/影子事务尚未确认");
                    }
                    modelSelect.ItemsSource = publicModels;
                    // The selection matches the style's ModelId and, on the review path, also the
                    // bound version.
                    modelSelect.SelectedItem = publicModels.FirstOrDefault(value => value.Id == result.Style.ModelId &&
                        (publicModelVersion == null || value.Version == publicModelVersion));
                    shown = result.Style;
                    styles = styles.Select(value => value.Id == shown.Id ? shown : value).ToArray();
                    publishing.Text = result.RequiresReview
                        ? "公共封面已保存，评审已通过，可以发布。"
                        : "公共封面已生成，可以发布。";
                    // The next Refresh tick recomputes this from `shown` and `styles`.
                    publish.IsEnabled = true;
                    caption.Text = result.RequiresReview
                        ? "公共封面已保存，评审已通过。"
                        : "公共封面已生成。";
                    shared.RefreshLocal();
                    RefreshCards();
                    TransientUi.Replace(preview, preview);
                    // Shows the new cover from the prepared display URI.
                    await ShowPublicCover(new Dictionary<string, string> { ["uri"] = result.Prepared.DisplayUri },
                        result.Prepared.AbsolutePath, new Uri(result.Prepared.DisplayUri.ToString()));
                }
                catch (OperationCanceledException) { return; }
                catch (Exception exc)
                {
                    caption.Text = "公共封面生成失败：" + exc.Message;
                    publishing.Text = "任务可重新打开本窗口继续；保存失败可用已保存封面重传，不会重烧生成费。";
                }
                finally { RestoreIfOpen(); }
            });
            // Manual upload: pick a file, check its size, re-validate the model, commit, record
            // the decision, upload the saved file and publish it.
            upload = B("上传封面", "StyleLibraryPublicCoverUpload", async () =>
            {
                Check();
                if (await dialog.ShowFileAsync(account.Language != "en",
                        topLevel.StorageProvider.CanOpen ? topLevel.StorageProvider : null, null,
                        "选择英文海报封面", "选择公共封面", false,
                        new FilePickerFileType("封面图") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp" } }) is
                    not ShellDialogFile picked) return;
                // Rejects empty files and files over 30 MiB (31,457,280 bytes) before entering the
                // busy state. A file of 31,457,281 bytes fails here.
                long size = new FileInfo(picked.Path).Length;
                if (size is <= 0 or > 30L * 1024 * 1024)
                {
                    MessageBox.Show("公共封面上传失败", "图片大小需大于 0 且不超过 30 MiB", account.Language != "en");
                    Check();
                    return;
                }
                SetBusy(true, "正在处理公共封面...");
                try
                {
                    Check();
                    // Same model checks as the review path, except that approval comes from
                    // IsImageApproved instead of the bundle admissions.
                    LibraryModel selectedPublicModel = modelSelect.SelectedItem as LibraryModel
                        ?? throw new InvalidOperationException("请先选择一个公用模特。");
                    LibraryModel reviewed = await models.GetAsync(account.CloudAccountId ?? "",
                        selectedPublicModel.Id, lifetime.Token);
                    if (reviewed.Id != selectedPublicModel.Id || reviewed.Kind != "VIRTUAL_MODEL" ||
                        reviewed.Scope != "PUBLIC" || reviewed.OwnerAccountId != account.CloudAccountId ||
                        reviewed.Version != selectedPublicModel.Version || !reviewed.IsImageApproved)
                    {
                        throw new InvalidOperationException(
                            "请选择当前账号的 APPROVED 公用模特并完成模特审核；帐号/版本不同的历史封面不能直接采用模特安全。");
                    }
                    Check();
                    // Commits the picked file's bytes. The picker's name is used when present,
                    // otherwise the file name from the path.
                    var changed = await shared.CommitPublicAsync(account,
                        account.CloudAccountId ?? "", shown, await File.ReadAllBytesAsync(picked.Path, lifetime.Token),
                        picked.Name ?? Path.GetFileName(picked.Path), reviewed.Id, reviewed.Version,
                        account.CloudAccountToken ?? "", null, lifetime.Token);
                    // Each upload gets a fresh evidence head id with the "public-upload-" prefix.
                    shown = StyleLibraryGeneration.WithEvidenceHead(changed, new StyleLibraryEvidenceHead(
                        "public-upload-" + Guid.NewGuid().ToString("N"), false));
                    // Records a "manual" decision with the committed local path under the account
                    // folder.
                    await WriteCoverDecisionAsync(style, changed, "manual",
                        Path.Combine(directory, changed.ImageLocalPath ?? ""), null);
                    styles = styles.Select(value => value.Id == shown.Id ? shown : value).ToArray();
                    shared.RefreshLocal(); RefreshCards();
                    // The bundle's ImageVersion goes into the storage key, and -1 is used when it
                    // is null.
                    StyleLibraryPublishingBundle uploadBundle = await cloud.PublishingBundleAsync(account,
                        shown.StyleId, shown.Version, lifetime.Token);
                    string imageKey = StyleLibraryStorageKeys.Style(shown.StyleId,
                        uploadBundle.ImageVersion ?? -1, Path.GetFileName(shown.ImageLocalPath ?? ""));
                    // Uploads the committed local copy, not the picked file, as image/jpeg. A null
                    // URI throws before anything is published.
                    string uploadUri = await models.UploadV2Async(account.CloudAccountId ?? "",
                        await File.ReadAllBytesAsync(Path.Combine(directory, shown.ImageLocalPath ?? ""),
                            lifetime.Token), Path.GetFileName(shown.ImageLocalPath ?? ""), "image/jpeg", lifetime.Token) ??
                        throw new InvalidOperationException("公共封面台账已确认，但远端审核失败");
                    // Publishes the uploaded URI under the computed key, using the image kind,
                    // asset id and hash from `shown`.
                    await StyleLibraryGeneration.PublishUploadedCoverAsync(
                        new CloudStyleLibraryClient(http, ModelBaseUrl, Services.Logger.Write),
                        account, shown, shown.ImageKind ?? "", shown.ImageSourceAssetId,
                        shown.ImageSha256 ?? "", uploadUri, imageKey);
                    caption.Text = "公共封面已人工上传。";
                    RefreshCards();
                    TransientUi.Replace(preview, preview);
                    publishing.Text = account.Language == "en" ? "Public cover saved and published." :
                        "公共封面已保存并发布。";
                    await ShowPublicCover(new Dictionary<string, string> { ["uri"] = uploadUri },
                        Path.Combine(directory, shown.ImageLocalPath ?? ""), new Uri(uploadUri));
                }
                catch (Exception exc) { MessageBox.Show("公共封面上传失败", exc.Message, account.Language != "en"); }
                finally { RestoreIfOpen(); }
            });
            // Publishing proceeds only when the bundle's latest object version equals `shown`,
            // there is no blocker, a generated or manual image with a version exists, and the
            // video is NotApplicableNoSource at version 1. Otherwise a message box shows the
            // blocker or a generic reason.
            publish = B("发布公共风格", "StyleLibraryPublicPublish", async () =>
            {
                Check();
                StyleLibraryPublishingBundle bundle = await cloud.PublishingBundleAsync(account,
                    shown.StyleId, shown.Version, lifetime.Token);
                if (bundle.Latest.ObjectVersion != shown.Version || bundle.PublishBlocker != null ||
                    (bundle.ImageKind != "generated_image" && bundle.ImageKind != "manual_image") ||
                    bundle.ImageVersion == null || bundle.Video.Status !=
                        StyleLibraryAssetStates.NotApplicableNoSource || bundle.Video.Version != 1)
                {
                    MessageBox.Show("公共风格不能发布", bundle.PublishBlocker ??
                        "公共封面、视频状态或审计针对的最新版本不完整。", account.Language != "en");
                    return;
                }
                Check();
                try
                {
                    // After publishing, `shown` becomes the highest Version of the same StyleId
                    // found in `styles`.
                    await PublishStyleAsync(account, shown.StyleId, publicMode: true, expectedLatest: shown);
                    shown = styles.Where(value => value.StyleId == shown.StyleId)
                        .OrderByDescending(value => value.Version).First();
                    RefreshCards();
                    publishing.Text = account.Language == "en" ? "The public style is published." :
                        "公共风格已发布。";
                }
                catch (Exception exc) { MessageBox.Show("公共风格发布失败", exc.Message, account.Language != "en"); }
            });
            // Clearing asks for confirmation first and does nothing if the user declines.
            clear = B("清除封面", "StyleLibraryPublicCoverClear", async () =>
            {
                Check();
                if (!await confirm(account.Language == "en"
                        ? "请先关闭所有相关封面预览，再清除。不会删除可能仍在引用它的历史项目。"
                        : "请先关闭所有相关封面预览，再清除。不会删除可能仍在引用它的历史项目。",
                        account.Language == "en" ? "Clear cover" : "清除封面")) return;
                Check();
                SetBusy(true, account.Language == "en" ? "Clearing the public cover..." : "正在清除公共封面...");
                try
                {
                    Check();
                    // Clears on the cloud, records a "cleared" decision without paths, and gives
                    // the revision a fresh "public-clear-" evidence head.
                    var changed = await shared.ClearPublicAsync(account, account.CloudAccountId ?? "",
                        shown, account.CloudAccountToken ?? "", lifetime.Token);
                    await WriteCoverDecisionAsync(style, changed, "cleared", null, null);
                    shown = StyleLibraryGeneration.WithEvidenceHead(changed, new StyleLibraryEvidenceHead(
                        "public-clear-" + Guid.NewGuid().ToString("N"), false));
                    caption.Text = account.Language == "en" ? "The public cover was cleared." : "公共封面已清除。";
                    publishing.Text = "";
                    styles = styles.Select(value => value.Id == shown.Id ? shown : value).ToArray();
                    shared.RefreshLocal(); RefreshCards();
                    TransientUi.Replace(preview, preview);
                }
                catch (Exception exc) { MessageBox.Show("清除公共封面失败", exc.Message, account.Language != "en"); }
                finally { RestoreIfOpen(); }
            });
            // The preview entries are built from `shown` each time they are requested. There are
            // none while there is no public photo URI.
            owner.AttachImagePreview(preview, () => shown.PublicPhotoUri == null ? Array.Empty<ImagePreviewEntry>()
                    : new[] { new ImagePreviewEntry(StyleLibraryCoverSources.Get(shown),
                        shown.DisplayName + "（公共风格）") }, () => false, null);
            // Re-reads `shown` from `styles` by Id. Generate and upload are enabled for an empty,
            // "public" or "rejected" status, or for "generated" with cover heads JSON, so
            // "generated" with empty heads disables both. Publish needs a cover, public metadata
            // and no newer version of the style in `styles`.
            void Refresh()
            {
                shown = styles.FirstOrDefault(value => value.Id == shown.Id) ?? shown;
                bool available = shown.CoverStatus is "" or "public" or "rejected" ||
                    (shown.CoverStatus == "generated" && !string.IsNullOrWhiteSpace(shown.CoverHeadsJson));
                modelSelect.ItemsSource = publicModels;
                generation!.IsEnabled = available;
                upload!.IsEnabled = available;
                clear!.IsEnabled = shown.PublicPhotoUri != null;
                publish!.IsEnabled = shown.PublicPhotoUri != null && !string.IsNullOrEmpty(shown.PublicMetadataJson) &&
                    !styles.Any(value => value.StyleId == shown.StyleId && value.Version > shown.Version);
                caption.Text = shown.PublicPhotoUri == null
                    ? (account.Language == "en" ? "There isn't a public cover yet." : "当前没有公共封面")
                    : (account.Language == "en" ? "The latest 9:16 English poster. Lifecycle is separate."
                        : "最新 9:16 英文海报；生命周期独立于图片准备。");
                if (columns != null)
                {
                    bool narrow = form.Window.ClientSize.Width < 760;
                    columns.ColumnDefinitions = narrow ? ColumnDefinitions.Parse("*") : ColumnDefinitions.Parse("0.9*,1.1*");
                    Grid.SetColumn(controlsColumn!, narrow ? 0 : 1);
                    if (narrow)
                    {
                        Grid.SetRow(controlsColumn!, 1);
                        columns.RowDefinitions = RowDefinitions.Parse("Auto,Auto");
                    }
                    else { Grid.SetRow(controlsColumn!, 0); columns.RowDefinitions = new RowDefinitions(); }
                }
            }
            DispatcherTimer? timer = null;
            void OnOpened(object? sender, EventArgs args)
            {
                // A preparation error closes the dialog before anything is shown.
                if (form.PrepareError != null) { Close(form.PrepareError); return; }
                preview.ContextMenu = cardPreview.ContextMenu;
                TransientUi.Replace(preview, preview);
                // Displays the existing public cover. The map says whether the source is remote
                // and where its local copy lives.
                try { ShowPublicCover(new Dictionary<string, string>
                {
                    ["uri"] = shown.PublicPhotoUri ?? "",
                    ["localPath"] = StyleLibraryCoverSource.LocalPath(StyleLibraryCoverSources.Get(shown)),
                    ["remote"] = StyleLibraryCoverSource.IsRemote(StyleLibraryCoverSources.Get(shown)) ? "1" : "0"
                }).Forget(); }
                catch (Exception exc) { caption.Text = new Uri(EvidenceUrl()).Host + "：" + exc.Message; }
            }
            form.Form.Children.Add(T(style.Name, 22));
            form.Form.Children.Add(T("先演变一张完整款式图，再生成 9:16 英文封面海报。共两次 4K 出图，约 ¥1.00，以云端实际账单为准。点击生成即确认；生成不会自动发布。", 13));
            // The controls column holds the model picker, guidance text and the publishing status
            // label.
            var controls = Col(T("封面人物 · 公用模特身份", 14), modelSelect,
                T("服装取自手动 Hero / 代表照片，固定妆发约束两阶段；当前背景板只用于最终海报。", 13),
                T("关闭此窗口后，已提交任务继续。保存失败时可重传原封面，不会重新生成。", 13), publishing);
            controlsColumn = controls;
            // Starts with two columns. Refresh switches to one column when the window is narrow.
            columns = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("0.9*,1.1*"), ColumnSpacing = 20,
                RowSpacing = 12 };
            columns.Children.Add(Col(preview, caption));
            columns.Children.Add(controls); Grid.SetColumn(controls, 1);
            // Resizes re-run Refresh, which re-applies the layout and the button states.
            form.Window.SizeChanged += (_, _) => Refresh();
            form.Form.Children.Add(columns);
            var gridLayout = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
            // Button order in the wrap panel: generate, upload, clear, publish.
            foreach (var button in new[] { generation, upload, clear, publish })
                gridLayout.Children.Add(button);
            var buttons = new StackPanel();
            buttons.Children.Add(gridLayout);
            // Resets `shown` to the resolved revision just before the first Refresh, which then
            // re-reads it from `styles` by its Id.
            shown = current;
            // The first Refresh runs before the timer starts. The timer then keeps button states
            // in step with `styles` as the handlers replace revisions.
            Refresh();
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            timer.Tick += (_, _) => Refresh();
            timer.Start();
            // Opened is hooked only after all controls and state are ready.
            form.Window.Opened += OnOpened;
            try
            {
                // Waits until the dialog closes. The finally block stops the timer so Refresh no
                // longer runs, and the `using` then disposes the form.
                await form.Show(buttons, null, null, "关闭");
            }
            finally { timer.Stop(); }
        }
    }
}
