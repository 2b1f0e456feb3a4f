/*
 * Turns a frozen photo-contract snapshot into a ready-to-run client-shoot job record, and builds
 * the composer's capture-look and framing-weight panels. PreparePhotoContractRecordAsync first
 * settles the style reference, then the identity image, then an optional buyer-show scene,
 * framings and styling brief. It hands these to ClientShootGenerator.PrepareAsync and writes the
 * prepared shots, input groups and status back onto the JobRecord. The panel builders bind
 * Avalonia controls to a ComposerViewModel. Framing weights live in a FramingWeightsPanel whose
 * summary text is refreshed through attach and detach handlers on the panel.
 */
using System.IO;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AIVideoStudio.App.ViewModels;
using SkiaSharp;
using AppServices = AIVideoStudio.App.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Mutates the record in place and leaves it Pending. It throws when no identity can be found
    /// or when a buyer-show scene is requested without billing. Record fields set early are read
    /// later, so step order matters: PhotoStyleReference and StyleReferenceImagePaths come before
    /// the shoot is prepared, and ImageGenerationCount is read before it is overwritten with the
    /// prepared shot count.
    /// </summary>
    private async Task PreparePhotoContractRecordAsync(
        PhotoContractSnapshot frozen,
        JobRecord record,
        CancellationToken ct,
        Action<string> log,
        bool forceNewActions = false,
        bool identityFaceMayBeCovered = false,
        bool referenceBatchContractV2 = false,
        bool anchorEdit = false,
        BuyerShowPending? buyerShow = null,
        string? buyerShowLegacyStyling = null,
        string? buyerShowGender = null,
        IReadOnlyList<PhotoFraming>? buyerShowFramings = null,
        IReadOnlyList<string>? buyerShowActions = null)
    {
        // A local copy, because a refreshed extraction replaces it with a modified record below
        // while the frozen argument stays untouched.
        PhotoContractSnapshot snapshot = frozen;
        var style = record.PhotoStyleReference;
        // An already resolved reference wins. Otherwise one is built from the selection, and with
        // neither the record's stored style is kept unchanged.
        StyleShootReference? extracted = snapshot.Resolved
            ?? (snapshot.Selection is null
                ? null
                : await BuildStyleShootReferenceAsync(snapshot.Selection, ct));
        if (extracted is not null)
        {
            // The extracted body metrics are folded into the style, so style?.BodyMetrics passed
            // to the preparation reflects the fresh extraction.
            style = extracted.Reference with { BodyMetrics = extracted.BodyMetrics };
            record.PhotoStyleReference = style;
            snapshot = snapshot with
            {
                // The frozen references, backgrounds and public preview
                // are what reach the shoot preparation below. A refreshed
                // extraction must land in them, or every frame is still
                // scored against the original reference.
                References = File.Exists(extracted.ReferencePath)
                    ? new[] { extracted.ReferencePath } : Array.Empty<string>(),
                Backgrounds = extracted.EffectiveBackgroundPaths.ToArray(),
                PublicPreview = style.IsPublic ? extracted.PreviewPath : null,
            };
            // If the extracted reference file does not exist, References is empty, so the record
            // stores an empty list and the direction below becomes CreativeDirection.None().
            record.StyleReferenceImagePaths = snapshot.References.ToList();
        }

        // Each reference is read fully and hashed with SHA-256 as lowercase hex, with ids local-1,
        // local-2 and so on. File.ReadAllBytes throws for a path that does not exist.
        ShootReferenceImage[] references = snapshot.References
            .Select((path, i) => new ShootReferenceImage($"local-{i + 1}",
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant(),
                "image/jpeg", path, Path.GetFileName(path) ?? "风格参考"))
            .ToArray();
        // Without a curated style, the id falls back to "photography:" plus the first 16 hex
        // characters of the first reference's hash, and the kind becomes ExampleImages instead of
        // PlatformKnowledge.
        CreativeDirection direction = references.Length == 0
            ? CreativeDirection.None()
            : new CreativeDirection(
                Id: style?.StyleId ?? "photography:" + references[0].Sha256[..16],
                Name: style?.Name ?? "Photography reference",
                Kind: style is null
                    ? CreativeDirectionKind.ExampleImages
                    : CreativeDirectionKind.PlatformKnowledge,
                References: references,
                Analysis: null,
                // The task must not invent an unrelated imitation brief
                // when a photography reference has no curated style
                // prompt. The reference images above remain authoritative.
                Brief: style?.StyleBrief ??
                    new StylePhotoBrief(
                        style is null
                            ? "Infer photography, capture and styling from the supplied references."
                            : style.Name),
                Companions: style?.Companions);
        // && binds tighter than ||, so a suggested headless shot applies only when no model path
        // was chosen. Example: Headless false, SuggestedHeadless true, ModelPath set gives false;
        // with ModelPath null it gives true.
        bool headless = snapshot.Headless ||
            (extracted?.SuggestedHeadless ?? false) && snapshot.ModelPath is null;
        string? modelPath = headless ? null : snapshot.ModelPath;
        string? outfitPerson = null;
        // With no explicit model but a SelectedModel identity source, a person wearing the
        // products becomes the identity, and the locked avatar below is then dropped.
        if (!headless && snapshot.ModelPath is null &&
            record.ImageIdentitySource == ModelPhotoIdentitySource.SelectedModel)
        {
            outfitPerson = await Task.Run(() => AIVideoStudio.Core.Batch.ModelPhotoBatchSettings.FindOutfitIdentity(
                snapshot.Targets), ct);
            if (outfitPerson is not null) modelPath = null;
        }
        bool hasRandomIdentityDescription = !string.IsNullOrWhiteSpace(record.RandomIdentityEnglish);
        // When nothing else supplies a face (no model path, not headless, no random identity
        // text), a person in the product images is required. The face crop falls back to the whole
        // image when none is derived.
        if (modelPath is null && !headless && !hasRandomIdentityDescription)
        {
            outfitPerson = await Task.Run(() => AIVideoStudio.Core.Batch.ModelPhotoBatchSettings.FindOutfitIdentity(snapshot.Targets), ct);
            if (outfitPerson is null)
                throw new InvalidOperationException("商品图片没有人物，请先选择模特身份。");
            // The face of the person found in the products becomes the identity image.
            modelPath = await Task.Run(() => HeadCrop.DeriveFaceOnly(outfitPerson,
                Path.Combine(AppPaths.RootDirectory, "cache", "photo-identity"), AppServices.Logger.Write) ?? outfitPerson, ct);
        }
        // The person's identity is locked to the chosen avatar only when
        // that avatar supplies it and no person was taken from the products.
        LibraryModel? model = outfitPerson is null ? snapshot.Model : null;
        // Here the identity counts as specified only when the user supplied a model path and no
        // product person replaced it.
        bool specifiedIdentity = outfitPerson is null && snapshot.ModelPath is not null;
        // An avatar's selection look takes over grooming; while it exists, every style makeup
        // input below is suppressed.
        ModelIdentityLook? look = model?.SelectionLook;
        bool rawIdentity = specifiedIdentity && look is null;
        // Each record gets its own workspace folder keyed by record id, so repeated preparations
        // of one record share it.
        string workspace = Path.Combine(AppPaths.RootDirectory, "client-shoots", record.Id);
        // Saved makeup is only looked up when there is neither an identity look nor a fresh
        // extraction, since either of those already decides makeup.
        StyleMakeupAsset? fixedMakeup = look is null &&
            extracted is null
                ? await ResolveSavedStyleShootMakeupAsync(style, ct) : null;

        string[] backgrounds = snapshot.Backgrounds;
        // Only the "new" scene mode with a non-blank prompt generates a scene plate; other modes
        // keep the snapshot backgrounds.
        if (buyerShow is { SceneMode: "new" } templateScene &&
            !string.IsNullOrWhiteSpace(templateScene.ScenePrompt))
        {
            log("买家秀：正在生成新的场景（约 ¥0.50，已计入本次报价）…");
            // Both a billing gateway and cloud billing eligibility are required. The second check
            // throws a VideoStudioException with its own error code instead of a plain
            // InvalidOperationException.
            IBillingGateway billing = AppServices.Billing
                ?? throw new InvalidOperationException("请先登录账号后再生成买家秀场景。");
            if (!AppServices.CanUseCloudBilling)
                throw new VideoStudioException(
                    "请先登录账号后再生成买家秀场景。",
                    "BuyerShowSceneNotSignedIn");
            BuyerShowScenePlateResult scene = await new BuyerShowScenePlateGenerator(
                    AppServices.HttpClient, billing, log)
                .GenerateAsync(
                    BuyerShowScenePrompts.Build(
                        templateScene.ScenePrompt,
                        templateScene.Aspect,
                        BuyerShowTones.PromptFor(templateScene.ToneKey, templateScene.TonePrompt)),
                    templateScene.Aspect,
                    null, ct);
            // The generated plate replaces every snapshot background, so all shots share this one
            // scene.
            backgrounds = [scene.Path];
            log($"买家秀新场景：{scene.Path}（{scene.ChargedCent} 分）");
        }
        // Template framings apply only when there is one per image. Example: 4 framings with a
        // count of 4 are used, but 3 framings with a count of 4 fall back to snapshot.Framings.
        IReadOnlyList<PhotoFraming>? framings =
            buyerShowFramings is { Count: > 0 } templateFramings &&
            templateFramings.Count == record.ImageGenerationCount
                ? templateFramings
                : snapshot.Framings;
        // A mutable copy, so template images can replace the snapshot actions without touching the
        // snapshot.
        List<PhotoFixedActionSource> fixedActions =
            [.. snapshot.Actions];
        if (buyerShowActions is { Count: > 0 } templateImages)
        {
            // Missing files are skipped before the cap. Example: 5 template images with 2 missing
            // and a count of 2 keep the first 2 existing files, numbered 1 and 2.
            string[] arrangedActions =
                templateImages.Where(File.Exists)
                    .Take(record.ImageGenerationCount).ToArray();
            // If no template image exists on disk, the snapshot actions stay as they were.
            if (arrangedActions.Length > 0)
            {
                fixedActions.Clear();
                for (int i = 0; i < arrangedActions.Length; i++)
                {
                    fixedActions.Add(new PhotoFixedActionSource(
                        i + 1, $"buyer-show-ref-{i + 1}", $"模板参考 {i + 1}",
                        arrangedActions[i], "", false));
                }
            }
        }

        // No brief when pose replication is on or there is no buyer show. With a direction the
        // planner runs, passing a new GUID in N format on every call, and otherwise the legacy
        // styling text is used. Gender: KIDS on the template wins, then a non-blank
        // buyerShowGender, then the template gender.
        string? buyerShowStylingBrief =
            buyerShow is not null && !record.ImageReplicatePose
                ? !string.IsNullOrWhiteSpace(buyerShow.Direction)
                    ? BuyerShowStylingPlanner.Build(buyerShow.Direction,
                        BuyerShowProductFacts.Empty,
                        // An unknown product gender follows the chosen wearer,
                        // so a kids product can complete itself as KIDS.
                        string.Equals(buyerShow.Gender, "KIDS",
                            StringComparison.OrdinalIgnoreCase)
                            ? "KIDS"
                            : string.IsNullOrWhiteSpace(buyerShowGender)
                                ? buyerShow.Gender
                                : buyerShowGender,
                        Guid.NewGuid().ToString("N"), buyerShow.StylingNotes)
                    : buyerShowLegacyStyling
                : null;
        // Template id, scene mode and styling plan are recorded even though the brief itself is
        // not passed to the preparation.
        if (buyerShow is not null)
        {
            record.BuyerShowTemplateId = buyerShow.TemplateId;
            record.BuyerShowSceneMode = buyerShow.SceneMode;
            record.BuyerShowStylingPlan = buyerShowStylingBrief;
        }

        // Fixed actions, the shared scene observation, forced new actions, covered-face identity,
        // the v2 reference contract, anchor edits and the buyer-show styling brief have no
        // parameter in this build's preparation and are not passed.
        ClientShootPrepared prepared = await ClientShootGenerator.PrepareAsync(
            direction,
            snapshot.Targets,
            "AUTO",
            model,
            modelPath,
            model?.Gender,
            snapshot.References,
            workspace,
            record.Id,
            log,
            ct,
            capture: extracted?.SuggestedCapture ?? snapshot.Capture,
            imageCount: record.ImageGenerationCount,
            plan: framings,
            completeOutfitTarget: snapshot.CompleteOutfit,
            fullBodyReferencePath: extracted?.FullBodyReferencePath,
            bodyReferencePath: extracted?.BodyReferencePath,
            actionEvidencePaths: extracted?.ActionEvidencePaths,
            headless: headless,
            lookBoardTarget: snapshot.LookBoard,
            styleMakeupInput: look is null ? (extracted?.MakeupPath ?? fixedMakeup?.Path) : null,
            styleMakeupDescription: look is null ? (extracted?.MakeupDescription ?? fixedMakeup?.Description) : null,
            identityLookWearsMakeup: look is not null,
            identityLookGroomingDescription: look?.Description,
            styleBodyMetrics: style?.BodyMetrics,
            styleBackgroundPaths: backgrounds,
            textCompanions: record.PhotoTextCompanions,
            shotPlan: record.PhotoShotScript,
            shotMix: snapshot.ShotMix,
            shotWalk: snapshot.ShotWalk);
        // Prepared shots are copied into the job spec, with a missing camera angle stored as an
        // empty string. Private style inputs are hidden only for a public style when the current
        // user is not signed in as an admin.
        record.ClientShoot = new ClientShootJobSpec
        {
            Shots = prepared.Shots.Select(x => new ClientShootShot
            {
                Prompt = x.Prompt,
                PromptPath = x.PromptPath,
                ReferencePaths = x.References,
                AspectRatio = x.AspectRatio,
                CameraAngle = x.CameraAngle ?? ""
            }).ToList(),
            OutfitSubmission = prepared.OutfitSubmission,
            CaptureLook = prepared.Capture,
            WearingRole = prepared.WearingRole,
            BaseLayer = prepared.BaseLayer,
            TargetPaths = [.. snapshot.Targets],
            CompleteOutfitTarget = prepared.CompleteOutfitTarget,
            LookBoardTarget = prepared.LookBoardTarget,
            IdentityLook = prepared.IdentityLook,
            StyleMakeupPath = prepared.StyleMakeupPath,
            BodyReferencePath = prepared.BodyReferencePath,
            HidePrivateStyleInputs = style?.IsPublic == true &&
                !CloudAdmin.IsSignedInAsAdmin(AppServices.Settings),
            PublicStylePreviewPath = snapshot.PublicPreview
        };
        // Input groups are built from the distinct reference paths across all shots, so an image
        // used by several shots appears once.
        record.ClientShoot.InputGroups =
            ClientShootJobSpec.BuildInputGroupsFromReferences(
                prepared.Shots.SelectMany(x => x.References).Distinct().ToArray(),
                snapshot.Targets, snapshot.References,
                modelPath, null,
                style is null ? "摄影参考" : "风格参考",
                snapshot.PublicPreview,
                style?.IsPublic == true && !CloudAdmin.IsSignedInAsAdmin(AppServices.Settings),
                backgroundPaths: backgrounds);
        record.StyleToneTargetPath = prepared.ToneTargetPath;
        // Overwrites the incoming source: headless runs and product-derived persons count as
        // SelectedModel, and everything else as StyleSubject.
        record.ImageIdentitySource = headless || outfitPerson is not null
            ? ModelPhotoIdentitySource.SelectedModel
            : ModelPhotoIdentitySource.StyleSubject;
        // The prepared shot count replaces the requested count, because the preparation may plan a
        // different number of shots.
        record.ImageGenerationCount = prepared.Shots.Count;
        record.ImageOutputDirectory = MediaOutputDirectories.ForClientShootTask(
            snapshot.OutputRoot, record);
        // Status turns Pending only after every field above is written, so a record whose
        // preparation threw never reaches this state.
        record.Status = JobStatus.Pending;
        record.StatusDetail = "等待拍摄";
        // A work directory already set on the record is kept. CreateDirectory does nothing when
        // the folder exists.
        record.WorkDirectory ??= AppServices.JobStore.GetWorkDirectory(record.Id);
        Directory.CreateDirectory(record.WorkDirectory);
    }

    /// <summary>
    /// The combo box index is two-way bound to ImageCaptureLookIndex. Only the labelled choice is
    /// bound to ShowImageCaptureLook; the hint text below stays visible when it is hidden.
    /// </summary>
    private Control PhotoCaptureSettings(ComposerViewModel composer)
    {
        var captureMode = new ComboBox
        {
            Name = "PhotoCaptureLook",
            ItemsSource = composer.ImageCaptureLookChoices,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        captureMode.Bind(SelectingItemsControl.SelectedIndexProperty, new Avalonia.Data.Binding("ImageCaptureLookIndex")
        {
            Source = composer,
            Mode = Avalonia.Data.BindingMode.TwoWay
        });
        Control choice = Column(
            Text("拍摄方式", 12, "#F2F3F5"),
            captureMode);
        choice.Bind(IsVisibleProperty, new Avalonia.Data.Binding("ShowImageCaptureLook") { Source = composer });
        var panel = Column(
            choice,
            Text("只决定人物姿势和取景方式。", 12, "#ADB4C7"));
        panel.Name = "PhotoCaptureSettings";
        return panel;
    }

    // Two-way percentage entry: typing a number or spinning the mouse
    // wheel (ButtonSpinner stays hidden) both move the allocation.
    private static NumericUpDown PercentInput(string name, int value, Action<int> changed)
    {
        // The range is 0 to 100 in steps of 5, and the quoted percent sign is printed literally,
        // so 35 shows as "35%".
        var input = new NumericUpDown
        {
            Name = name,
            Minimum = 0,
            Maximum = 100,
            Increment = 5,
            FormatString = "0'%'",
            Value = value,
            Width = 110,
            MinHeight = 34,
            ShowButtonSpinner = false,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // A cleared field reports 0, and the cast truncates, so 42.7 is reported as 42.
        input.ValueChanged += (_, _) => changed((int)(input.Value ?? 0));
        return input;
    }

    private static Control PercentRow(string label, Control input)
    {
        // The label takes the stretching first column and the input keeps its natural width in the
        // second, so the inputs line up at the right edge.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10
        };
        var caption = Text(label, 12, "#F2F3F5");
        caption.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(caption);
        Grid.SetColumn(input, 1);
        row.Children.Add(input);
        return row;
    }

    private Control PhotoFramingSettings(ComposerViewModel composer)
    {
        // The panel's weights are a copy; every edit pushes the whole array to the composer, which
        // saves it and recomputes the plan summary.
        var state = new FramingWeightsPanel { weights = composer.FramingWeights.ToArray(), composer = composer, summary = Text("", 12, "#BDB7D8") };
        var grid = new StackPanel { Name = "PhotoFramingGrid", Spacing = 8 };
        var summary = state.summary;
        summary.Name = "PhotoFramingPlanSummary";
        // Exactly six slots are built, which requires composer.FramingWeights and
        // ImageFramingChoices to hold at least six entries, or indexing throws.
        for (int slot = 0; slot < 6; slot++)
        {
            // Each slot remembers its index and the shared panel state, so the lambda below
            // updates the correct weight.
            var weight = new FramingWeightSlot { slot = slot, panel = state };
            // Typed values are clamped to 0–100 again before they reach the slot, matching the
            // input's own bounds.
            var input = PercentInput("PhotoFramingWeight" + slot, state.weights[slot], value => weight.SetWeight(Math.Clamp(value, 0, 100)));
            grid.Children.Add(PercentRow(composer.ImageFramingChoices[slot], input));
        }
        var panel = Column(
            Text("景别分配", 16, "#F2F3F5"),
            Text("景别 = 画面里人物露到哪里；没填的百分比跟随参考图。" +
                "可直接输入数字，或把鼠标放在数字上滚动调整。",
                12, "#C7CBD4"),
            grid,
            new Border
            {
                Background = Brush.Parse("#211E31"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8),
                Child = summary
            });
        panel.Name = "PhotoFramingSettingsPanel";
        // The outer column owns one fixed width; every control here just
        // fills it.
        panel.Width = 400;
        // The summary follows the composer only while the panel is shown.
        panel.AttachedToVisualTree += state.OnAttached;
        panel.DetachedFromVisualTree += state.OnDetached;
        // The summary is filled once at build time, so it shows text even before the first attach.
        state.UpdateSummary();
        return panel;
    }
}
