/*
 * Runs an in-window guided tour. Starting a tour restores or creates its saved progress, skips
 * steps the workbench already satisfies, saves, then navigates to and highlights the step's
 * control before redrawing the help panel. GuideObservations turns composer and model-library
 * state into a set of string facts. The session uses those facts to skip steps and to decide
 * whether Next is enabled. RenderGuidedHelp rebuilds the panel only when a key built from scope,
 * tour, step, completion, facts, route and error changes. Each button that changes the session
 * saves progress, relocates the step and rerenders, in that order.
 */
using AIVideoStudio.Core;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using System.Text.Json;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private void StartGuidedTour(string id)
    {
        // A signed-out user can only take the account tour, whatever id was requested.
        if (!CloudIdentity.IsSignedIn(App.Services.Settings)) id = "account";
        // Clear rehearsal mode first, because RenderGuidedHelp returns early while it is set.
        guideRehearsal = false;
        // An unknown id returns here and leaves the current session untouched.
        var definition = GuidedTours.Find(id); if (definition == null) return;
        // The progress object lives in guideDocument, so the session's changes reach disk through
        // SaveGuideProgress.
        if (!guideDocument.Tours.TryGetValue(id, out var progress))
            guideDocument.Tours[id] = progress = new GuidedTourProgress();
        guideSession = new GuidedTourSession(definition, progress);
        // Satisfied steps are skipped before saving, so the stored step index already includes the
        // skips.
        guideSession.SkipSatisfied(GuideObservations());
        SaveGuideProgress();
        LocateGuidedStep();
        RenderGuidedHelp();
    }

    /// <summary>
    /// Builds the set of facts that tour steps are checked against, using ordinal string
    /// comparison.
    /// </summary>
    private HashSet<string> GuideObservations()
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        // When signed out the set is empty, so no step can count as satisfied.
        if (!CloudIdentity.IsSignedIn(App.Services.Settings)) return result;
        result.Add("account.signed-in");
        var c = vm.Composer;
        if (c.IsImageTask && c.IsProductPhoto) result.Add("flatlay.mode");
        if (c.Image.IsValid && c.AllImagePaths.Count > 0)
        {
            result.Add("photo.materials");
            result.Add("style.materials");
            result.Add("flatlay.materials");
            // Single-video mode needs one image and other modes need two. For example, one image
            // in a non-single mode adds no video.materials.
            if (c.AllImagePaths.Count >= (c.IsVideoSingle ? 1 : 2)) result.Add("video.materials");
        }
        // A product photo always counts. Otherwise identity mode 1 needs the appearance image,
        // mode 2 needs a non-placeholder style reference whose file exists, and any other mode
        // needs the main image.
        if ((c.IsProductPhoto || c.ImageIdentityModeIndex switch { 1 => c.AppearanceImage.IsValid, 2 => c.StyleReferenceImages.Any(x => !x.IsAddPlaceholder && File.Exists(x.Path)), _ => c.Image.IsValid }))
            result.Add("photo.identity");
        if ((c.VideoUsesSpecifiedModel ? c.AppearanceImage.IsValid : c.Image.IsValid))
            result.Add("video.identity");
        if (c.StyleReferenceImages.Any(x => !x.IsAddPlaceholder && File.Exists(x.Path)))
        {
            result.Add("photo.reference"); result.Add("flatlay.reference");
        }
        if (c.Video.IsValid && c.IsReferenceEditVideo) result.Add("video.reference");
        if (c.HasPhotoStyleReference && !string.IsNullOrWhiteSpace(quickStudioStyleKey)) result.Add("style.selected");
        // Needs the main image plus either mode 1 with an appearance image or mode 0 with a
        // confirmed quick-studio person. Other modes never qualify.
        if (c.Image.IsValid && (c.ImageIdentityModeIndex == 1 ? c.AppearanceImage.IsValid : c.ImageIdentityModeIndex == 0 && HasConfirmedQuickStudioPerson))
            result.Add("style.identity");
        if (modelLibraryViews.Any(x => x.Active && x.GuidanceSelectedModelId != null)) result.Add("models.selected");

        return result;
    }

    /// <summary>
    /// Maps a step or tour destination key to the route name that Navigate takes. Unknown keys map
    /// to an empty string.
    /// </summary>
    private static string GuideRoute(string destination) => destination switch
    {
        "studio" => "风格拍摄场",
        "shoot-photo" => "拍照片",
        "shoot-video" => "拍视频",
        "models" => "模特库",
        "history" => "任务历史",
        _ => ""
    };

    private void LocateGuidedStep()
    {
        // Clear any previous highlight first, so an early return below leaves nothing highlighted.
        ClearGuideLocation();
        var step = guideSession?.CurrentStep;
        if (step == null) return;
        // Tours other than account need a signed-in client. Otherwise the error is recorded and no
        // navigation happens.
        if (guideSession!.Definition.Id != "account" && !RequireClientSignIn())
        { guideError = "请先登录，业务页面登录后开放。"; return; }
        // Page switches are refused while a submission or batch run is active.
        if (guideSession.Definition.Id != "account" && (vm.Composer.IsSubmitting || vm.Batch.IsRunning))
        { guideError = "正在提交或运行批量任务，请结束后再切换页面。"; return; }
        if (guideSession.Definition.Id != "account")
        {
            // A step's own destination overrides the tour's destination.
            var destination = GuideRoute(step.Destination ?? guideSession.Definition.Destination);
            if (route != destination) Navigate(destination);
        }
        // Captures the route as it stands after any navigation above.
        var location = new GuideLocation { window = this, generation = guideLocateGeneration, step = step, destinationRoute = route };
        // Posting at Loaded lets the navigated page build its visual tree before the target
        // control is looked up and highlighted.
        Dispatcher.UIThread.Post(location.Locate, DispatcherPriority.Loaded);
    }
    /// <summary>
    /// Works in screen pixels and only moves the separate guide window when it overlaps the target.
    /// </summary>
    private void MoveGuideClearOf(Control target)
    {
        if (guideWindow is not { } guide || Screens
                .ScreenFromWindow(this) is not { } screen) return;
        // Both target corners are converted to screen coordinates so they can be compared with the
        // guide window's position.
        var targetTopLeft = target.PointToScreen(default);
        var targetBottomRight = target.PointToScreen(new Point(target.Bounds.Width, target.Bounds.Height));
        // Client size is converted to pixels with the guide's render scaling so all values share
        // one unit.
        var size = PixelSize.FromSize(guide.ClientSize, guide.RenderScaling);
        var position = guide.Position;
        // Any side fully clear means no overlap, so the window stays put.
        if (position.X >= targetBottomRight.X || position.X + size.Width <= targetTopLeft.X ||
            position.Y >= targetBottomRight.Y || position.Y + size.Height <= targetTopLeft.Y)
            return;
        // Tries right, left, below and above, taking the first that fits the working area. If none
        // fits, the window does not move. For example, a target right edge at 900 with a 300-wide
        // guide and area right 1440 gives 900+16+300=1216, which fits, so x becomes 916.
        const int gap = 16;
        var area = screen.WorkingArea;
        if (targetBottomRight.X + gap + size.Width <= area.Right)
            guide.Position = new PixelPoint(targetBottomRight.X + gap, position.Y);
        else if (targetTopLeft.X - gap - size.Width >= area.X)
            guide.Position = new PixelPoint(targetTopLeft.X - gap - size.Width, position.Y);
        else if (targetBottomRight.Y + gap + size.Height <= area.Bottom)
            guide.Position = new PixelPoint(position.X, targetBottomRight.Y + gap);
        else if (targetTopLeft.Y - gap - size.Height >= area.Y)
            guide.Position = new PixelPoint(position.X, targetTopLeft.Y - gap - size.Height);
    }

    /// <summary>
    /// Resolves an abstract step target to a visible control, or null when none is shown.
    /// </summary>
    private Control? GuideTarget(string target) => target switch
    {
        "AccountButton" => Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(this).OfType<Button>()
            .FirstOrDefault(x => x.IsEffectivelyVisible && x.Name == "LoginGateSignIn") ??
            Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(this).OfType<Button>()
            .FirstOrDefault(x => x.IsEffectivelyVisible && x.Name == "AccountSummaryButton"),
        "ModelActionsButton" or "ModelGroomingButton" => modelLibraryViews.LastOrDefault(x => x.Active && x.Root.GetVisualRoot() == this)?.GuidanceActionsTarget(),
        _ => GuideTargetNames(target)
            .Select(name => Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(page)
                .OfType<Control>().Where(x => x.IsEffectivelyVisible).FirstOrDefault(x => x.Name == name))
            .FirstOrDefault(x => x != null)
    };
    /// <summary>
    /// Candidate control names in priority order. For example, GenerateButton tries CreationSubmit,
    /// then PhotoBatchSubmit, then StyleStudioQuickSubmit. An unlisted target is used as its own
    /// name.
    /// </summary>
    private static string[] GuideTargetNames(string target) => target switch
    {
        "ImagePreviewCard" => ["PhotoClothingAddButton", "PhotoClothingSection", "CreationVideoClothingPanel"],
        "StudioMaterials" => ["StyleStudioPickSource", "StyleStudioSourceTiles"],
        "AppearanceCard" => ["CreationPhotoIdentityPanel", "CreationIdentityScroll"],
        "StudioModelPicker" => ["StyleStudioChangePerson"],
        "ReferenceImageCard" or "FlatLayReferenceCard" => ["PhotoPhotographySection"],
        "ReferenceVideoCard" => ["VideoReferenceAddButton", "CreationPhotographyScroll"],
        "GenerateButton" or "StudioGenerateButton" => ["CreationSubmit", "PhotoBatchSubmit", "StyleStudioQuickSubmit"],
        "StudioShotSettings" or "PhotoSettings" => ["CreationFixedFooter", "StyleStudioMoreSettings"],
        "HistoryList" => ["HistoryList"],
        "HistoryOutput" => ["HistoryDetail"],
        "ModelList" => ["ModelGallery"],
        "FlatLayMode" => ["PhotoProductChoice"],
        "StudioStylePicker" => ["StyleStudioStylePicker", "StyleStudioStyleGallery", "StyleStudioStylePanel"],
        _ => [target ?? ""]
    };
    private void RenderGuidedHelp()
    {
        // Without a host there is nowhere to draw.
        if (guideHost == null) return;
        // Scope is refreshed even in rehearsal mode, before the early return.
        RefreshGuideScope();
        if (guideRehearsal) return;
        var observations = GuideObservations();
        var session = guideSession;
        // Facts are sorted, so set enumeration order cannot change the key.
        var key = string.Join("|", guideScope, session?.Definition.Id ?? "center", session?.Progress.StepIndex,
            session?.Progress.Completed, string.Join(',', observations.Order()), route, guideError);
        // An identical key means nothing visible changed, and rebuilding would discard the
        // existing controls.
        if (key == guideRenderKey) return;
        guideRenderKey = key;
        var panel = new StackPanel { Spacing = 16 };
        // With no session, the panel shows the tour directory.
        if (session == null)
        {
            panel.Children.Add(Text("跟着操作，快速开始", 22, "#F2F3F5"));
            panel.Children.Add(Text("引导不会替你提交任务。准备好素材后，仍需手动检查报价并确认生成。", 13, "#AAB1C3"));
            var contextTour = Button("当前页面引导", () => StartGuidedTour(CurrentGuideTour()));
            contextTour.Name = "GuideContext";
            panel.Children.Add(contextTour);
            var rehearsal = Button("免费演练", StartGuideRehearsal);
            rehearsal.Name = "GuideRehearsal";
            // Rehearsal requires sign-in.
            rehearsal.IsEnabled = CloudIdentity.IsSignedIn(App.Services.Settings);
            panel.Children.Add(rehearsal);
            panel.Children.Add(Text("操作视频", 16, "#F2F3F5"));
            foreach (var video in GuideVideos.All)
            {
                var videoButton = Button($"▶ {video.Title} · {video.Duration}",
                    () => ShowGuideVideoAsync(video));
                videoButton.Name = $"GuideVideo_{video.Id}";
                videoButton.HorizontalAlignment = HorizontalAlignment.Stretch;
                panel.Children.Add(videoButton);
            }
            foreach (var definition in GuidedTours.All)
            {
                var id = definition.Id;
                // Tours finished earlier get a completed suffix taken from saved progress.
                var locator = Button(definition.Title + (guideDocument.Tours.TryGetValue(id, out var saved) && saved.Completed ? " · 已完成" : ""), () => StartGuidedTour(id));
                locator.Name = $"GuideTour_{id}";
                // Only the account tour is enabled while signed out, matching the redirect in
                // StartGuidedTour.
                locator.IsEnabled = id == "account" || CloudIdentity.IsSignedIn(App.Services.Settings);
                locator.HorizontalAlignment = HorizontalAlignment.Stretch;
                panel.Children.Add(locator);
            }
        }
        else
        {
            panel.Children.Add(Text(session.Definition.Title, 21, "#F2F3F5"));
            var step = session.CurrentStep;
            if (step == null)
            {
                panel.Children.Add(Text("已完成这条操作引导", 18, "#F2F3F5"));
                panel.Children.Add(Text("引导完成不会创建任务；请回到工作台检查素材、设置和报价，再决定是否生成。", 13, "#F2F3F5"));
            }
            else
            {
                // The step counter is one-based, so index 2 of 5 steps shows "3 / 5".
                panel.Children.Add(Text($"{session.Progress.StepIndex + 1} / {session.Definition.Steps.Count}  ·  {step.Title}", 17, "#F2F3F5"));
                var body = Text(step.Body, 14, "#CFD3DC");
                body.Name = "GuideStepBody";
                panel.Children.Add(body);
                var placeholder = CreateGuidedIllustration(step);
                if (placeholder != null) panel.Children.Add(placeholder);
                // Login and register buttons appear only in the account tour while signed out.
                // Client access is reapplied after the dialog closes.
                if (session.Definition.Id == "account" && !CloudIdentity.IsSignedIn(App.Services.Settings))
                {
                    panel.Children.Add(Button("去登录",
                        async () => { await ShowAuthentication(false); ApplyClientAccess(); }));
                    panel.Children.Add(Button("去注册",
                        async () => { await ShowAuthentication(true); ApplyClientAccess(); }));
                }
                var locate = Button("定位当前步骤",
                    () => { LocateGuidedStep(); RenderGuidedHelp(); });
                locate.Name = "GuideLocate";
                panel.Children.Add(locate);
                // The last step's button reads as finishing the tour instead of moving on.
                var next = Button(session.Progress.StepIndex == session.Definition.Steps.Count - 1 ? "完成引导" : "下一步",
                    () =>
                {
                    // Advance is checked against fresh facts, because state may have changed
                    // between rendering and the click.
                    if (session.Advance(GuideObservations())) { SaveGuideProgress(); LocateGuidedStep(); RenderGuidedHelp(); }
                }); next.Name = "GuideNext"; next.IsEnabled = session.CanAdvance(observations);
                next.Classes.Add("primary"); panel.Children.Add(next);
                if (!next.IsEnabled)
                    panel.Children.Add(Text("完成当前步骤中的准备操作后，才能继续。", 12, "#C0B0F5"));
            }
            var back = Button("上一步", () =>
            { session.Back(); SaveGuideProgress(); LocateGuidedStep(); RenderGuidedHelp(); });
            // Back stays available after completion, so a finished tour can be revisited.
            back.Name = "GuideBack"; back.IsEnabled = session.Progress.StepIndex > 0 || session.Progress.Completed;
            panel.Children.Add(back);
            panel.Children.Add(Button("重新开始", () =>
            { session.Restart(); SaveGuideProgress(); LocateGuidedStep(); RenderGuidedHelp(); }));
            panel.Children.Add(Button("返回引导目录",
                () => { ClearGuideLocation(); guideSession = null; guideRenderKey = null; RenderGuidedHelp(); }));
        }
        // The error stays visible in both the directory and the tour view.
        if (guideError != null) panel.Children.Add(Text(guideError, 12, "#F18487"));
        guideHost.Content = panel;
    }

    private Control? CreateGuidedIllustration(GuidedTourStep step)
    {
        // Steps without a described diagram get no illustration.
        var diagram = DescribeGuideDiagram(step.Target);
        if (diagram is null) return null;
        var root = new StackPanel { Name = "GuideIllustration-" + step.Target, Spacing = 8, MaxWidth = 320 };
        var panel = root;
        // The illustration is for explanation only, so it ignores pointer input.
        panel.IsHitTestVisible = false;
        Avalonia.Automation.AutomationProperties.SetHelpText(panel, step.Body);
        panel.Children.Add(Text("操作示意 · 非当前素材或任务", 11, "#ADB4C7"));
        // The three columns hold the source card, the arrow and the result card.
        var flow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            ColumnSpacing = 8
        };
        // Only the source side can show an example picture. The result side is label-only.
        flow.Children.Add(GuidedDiagram(diagram.From, diagram.Asset));
        var arrow = Text("→", 18, "#F2F3F5"); arrow.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(arrow, 1); flow.Children.Add(arrow);
        var to = GuidedDiagram(diagram.To, null); Grid.SetColumn(to, 2); flow.Children.Add(to);
        panel.Children.Add(flow);
        // Actions are numbered from 1.
        for (var i = 0; i < diagram.Actions.Length; i++)
            panel.Children.Add(Text($"{i + 1}. {diagram.Actions[i]}", 12, "#F2F3F5"));
        return panel;
    }

    /// <summary>
    /// One end of a guide diagram: its label, over the example picture from Assets/Help when the
    /// step names one that ships with the program.
    /// </summary>
    private static Control GuidedDiagram(string label, string? asset)
    {
        var card = new StackPanel { Spacing = 6 };
        var uri = asset is null ? null : new Uri("avares://AIVideoStudio.Mac/Assets/Help/" + asset);
        // A missing asset leaves the card with its label only.
        if (uri is not null && Avalonia.Platform.AssetLoader.Exists(uri))
        {
            // The stream is disposed at the end of this block, after the bitmap has been built
            // from it.
            using var stream = Avalonia.Platform.AssetLoader.Open(uri);
            card.Children.Add(new Image { Source = new Avalonia.Media.Imaging.Bitmap(stream), Height = 120, Stretch = Stretch.Uniform });
        }
        card.Children.Add(Text(label, 12, "#ADB4C7"));
        return new Border { Padding = new Thickness(8), CornerRadius = new CornerRadius(8), Background = Brush.Parse("#242831"), Child = card };
    }
}
