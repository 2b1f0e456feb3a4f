/*
 * Builds the guide, history-log, image-preview and long-video parts of the main window. A
 * five-step free rehearsal keeps its position in guideRehearsalStep and its confirmations in
 * guideRehearsalChoices, and rebuilds the guide host on every click until it hands back to the
 * guide catalogue. Guide videos are downloaded into a cache while a modal dialog is open, and
 * closing the dialog cancels the download. A history task log runs through a controller that stays
 * valid only while a captured set of page, route, workspace and batch-session values still match.
 * Image previews work out a group of sibling paths, and the long-video page hooks its model's
 * events once before it lays out its cards.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using static AIVideoStudio.App.Services;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using SkiaSharp;
using AIVideoStudio.App;
using AIVideoStudio.Core;

namespace AIVideoStudio.Mac
{
    /// <summary>Mac 主窗口：账号门禁 + 顶部栏 + 侧栏导航 + 内容区。</summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Maps a guide target name to a diagram: an optional help image file name (null when there
        /// is none), three labels and three step sentences. Several targets share one entry, and an
        /// unknown name gives null.
        /// </summary>
        private static GuideDiagram? DescribeGuideDiagram(string target) => target switch
        {
            "ImagePreviewCard" or "StudioMaterials" => new GuideDiagram(
                "guide-product.jpg", "商品库", "商品图片", "素材区",
                "点击素材框，或者把产品图片拖入框内", "可以是平铺图或者是已有上身图", "看到素材缩略图后，继续下一步"),
            "AppearanceCard" or "StudioModelPicker" => new GuideDiagram(
                "guide-identity.jpg", "模特库", "人物示例", "身份选择",
                "选择身份来源，或明确沿用原图人物", "白背景正面身份图最优", "确认后继续下一步"),
            "ReferenceImageCard" => new GuideDiagram(
                "reference-video.jpg", "风格库", "摄影参考示意", "图片参考区",
                "添加希望学习的摄影参考图", "预览并核对画面方向", "商品事实仍以真实素材为准"),
            "FlatLayReferenceCard" => new GuideDiagram(
                "guide-flatlay.jpg", "风格库", "平铺参考示意", "图片参考区",
                "添加希望学习的平铺展示参考图", "预览并核对画面方向", "商品事实仍以真实素材为准"),
            "ReferenceVideoCard" => new GuideDiagram(
                "reference-video.jpg", "拍视频", "视频封面示意", "视频参考区",
                "添加要参考的视频", "检查预览与时长", "确认动作和画面后继续"),
            "StudioStylePicker" => new GuideDiagram(
                null, "风格库", "风格卡片", "选中风格",
                "浏览风格预览与说明", "点击想使用的风格卡片", "确认参考完整后继续"),
            "StudioShotSettings" => new GuideDiagram(
                null, "设置", "更多设置", "张数 / 景别",
                "设置每个风格的拍摄张数", "打开景别分配，核对比例", "查看实际张数，再继续下一步"),
            "FlatLayMode" => new GuideDiagram(
                "guide-product.jpg", "风格库", "商品示例", "平铺 / 立体图",
                "打开拍照片页面", "选择“平铺 / 立体图”", "继续添加商品和平铺展示参考"),
            "PhotoSettings" => new GuideDiagram(
                null, "设置", "拍摄设置", "张数 / 清晰度 / 画幅",
                "核对需要生成的张数", "选择清晰度和画幅", "确认设置后再检查费用"),
            "GenerateButton" or "StudioGenerateButton" => new GuideDiagram(
                null, "任务历史", "检查配置", "费用确认",
                "检查素材和生成参数", "核对预计数量与费用", "真实提交由你手动决定"),
            "HistoryList" or "HistoryOutput" => new GuideDiagram(
                null, "任务历史", "任务列表", "详情 / 结果",
                "有任务时，选择一条记录", "查看输入、实际状态和结果", "没有任务也可以继续了解"),
            "ModelList" => new GuideDiagram(
                "guide-identity.jpg", "模特库", "人物示例", "人物卡片",
                "浏览人物库中的卡片", "点选人物，查看当前选择", "创作前确认要使用的身份来源"),
            "ModelActionsButton" or "ModelGroomingButton" => new GuideDiagram(
                "guide-identity.jpg", "设置", "选中模特", "… → 妆发资产",
                "先选中要查看的模特卡片", "点击该卡片右下角的“…”", "选择“妆发资产”，查看已有内容"),
            "AccountButton" => new GuideDiagram(
                null, "模特库", "登录 / 注册", "账号状态",
                "已有账号可以直接登录", "新账号使用管理员提供的邀请码注册", "登录成功后自动进入功能引导"),
            "GuideCenterButton" => new GuideDiagram(
                null, "操作引导", "操作引导", "功能目录",
                "选择想了解的创作功能", "跟随步骤逐项检查", "实际生成仍需你手动确认"),
            _ => null
        };

        private void StartGuideRehearsal()
        {
            if (!RequireClientSignIn())
                return;
            // Resetting the session, the step and every choice flag makes the restart button begin
            // at step 0 no matter where the last rehearsal stopped.
            guideSession = null;
            guideRehearsal = true;
            guideRehearsalStep = 0;
            // Array.Clear sets every flag to false. The array must hold at least five entries,
            // since steps 0 to 4 index it.
            Array.Clear(guideRehearsalChoices);
            RenderGuideRehearsal();
        }

        /// <summary>
        /// Rebuilds the whole rehearsal panel from the step index and the choice flags. Every
        /// button handler changes that state and then calls back here, so the panel is replaced
        /// rather than updated in place.
        /// </summary>
        private void RenderGuideRehearsal()
        {
            // Nothing is drawn once the rehearsal has been left, so a late redraw cannot cover the
            // catalogue that replaced it.
            if (guideHost == null || !guideRehearsal)
                return;
            // Each tuple holds a title, an explanation, an optional asset file name and the label
            // of the select button. Any step of 4 or more falls into the last arm.
            var step = guideRehearsalStep switch
            {
                0 => ("选择商品示例", "点击选择随程序提供的商品示例，了解素材选择。", "guide-flatlay.jpg", "选择此商品示例"),
                1 => ("选择身份示例", "真实操作时，请确认身份来源与使用范围。", "guide-identity.jpg", "选择此身份示例"),
                2 => ("选择参考示例", "这是视频的静态封面。演练不会播放、上传或分析视频。", "reference-video.jpg", "选择此参考示例"),
                3 => ("检查费用与提交方式", "真实任务需先检查素材、参数和报价，再由你手动确认提交。", null, "我已了解费用与手动提交"),
                _ => ("认识任务历史", "提交后到任务历史查看处理中、成功或失败等实际状态。演练示意不表示已有成片。", null, "我已了解历史与结果状态")
            };
            var panel = new StackPanel { Spacing = 16 };
            panel.Children.Add(Text("免费演练", 22, "#F2F3F5"));
            panel.Children.Add(Text("独立演练，不计费，不创建任务，也不改动你的真实素材与配置。", 13, "#C0B0F5"));
            // The counter is shown 1-based, so step 2 displays "3 / 5".
            panel.Children.Add(Text($"{guideRehearsalStep + 1} / 5  ·  {step.Item1}", 17, "#F2F3F5"));
            panel.Children.Add(Text(step.Item2, 14, "#F2F3F5"));
            // The old bitmap is kept until the host shows the new panel and is disposed only at
            // the end of the method, so the image still on screen is never disposed while it is
            // displayed.
            var previousExample = guideExample;
            guideExample = null;
            if (step.Item3 != null)
            {
                // Loads the example picture from the app's embedded Help assets. The using
                // disposes the stream when this block ends.
                using var stream = AssetLoader.Open(new Uri("avares://AIVideoStudio.Mac/Assets/Help/" + step.Item3));
                guideExample = new Bitmap(stream);
                panel.Children.Add(new Image
                {
                    Source = guideExample,
                    Height = 220,
                    Stretch = Stretch.Uniform
                });
            }
            if (guideRehearsalStep == 4)
                panel.Children.Add(Text(
                    "演练示意\n处理中 → 在历史中查看进度\n成功 → 预览、保存成片\n失败 → 先查看原因，再决定是否重试",
                    13, "#AAB1C3"));
            // After a step is confirmed, its button shows the confirmed label and is disabled.
            // Clicking it sets the flag for the current step and redraws.
            var select = Button(guideRehearsalChoices[guideRehearsalStep] ? "已确认本步骤" : step.Item4,
                () =>
                {
                    guideRehearsalChoices[guideRehearsalStep] = true;
                    RenderGuideRehearsal();
                });
            select.Name = "GuideRehearsalSelect";
            select.IsEnabled = !guideRehearsalChoices[guideRehearsalStep];
            panel.Children.Add(select);
            // Next is enabled only after the current step is confirmed, and the handler checks the
            // flag again. On step 4 it ends the rehearsal the same way the return-to-catalogue
            // button does; on any other step it moves forward one step.
            var next = Button(guideRehearsalStep == 4 ? "结束演练" : "下一步", () =>
            {
                if (!guideRehearsalChoices[guideRehearsalStep])
                    return;
                if (guideRehearsalStep == 4)
                {
                    guideRehearsal = false;
                    guideRenderKey = null;
                    RenderGuidedHelp();
                    return;
                }
                guideRehearsalStep++;
                RenderGuideRehearsal();
            });
            next.Name = "GuideRehearsalNext";
            next.IsEnabled = guideRehearsalChoices[guideRehearsalStep];
            next.Classes.Add("primary");
            panel.Children.Add(next);
            // Back is disabled on step 0, so this decrement cannot take the index below zero.
            var back = Button("上一步", () =>
            {
                guideRehearsalStep--;
                RenderGuideRehearsal();
            });
            back.Name = "GuideRehearsalBack";
            back.IsEnabled = guideRehearsalStep > 0;
            panel.Children.Add(back);
            // Restarting goes through StartGuideRehearsal, so sign-in is required again.
            panel.Children.Add(Button("重新演练", StartGuideRehearsal));
            panel.Children.Add(Button("返回引导目录", () =>
            {
                guideRehearsal = false;
                guideRenderKey = null;
                RenderGuidedHelp();
            }));
            guideHost.Content = panel;
            previousExample?.Dispose();
        }

        /// <summary>
        /// Shows one guide video in a modal dialog. The file is cached only after the dialog opens,
        /// and the player stays hidden until a local path arrives. The browser button opens the
        /// video's URL as a fallback.
        /// </summary>
        private async System.Threading.Tasks.Task ShowGuideVideoAsync(GuideVideo video)
        {
            var window = DialogLayout.Fit(new Window
            {
                Name = "GuideVideoDialog",
                Title = video.Title,
                Width = 820,
                Height = 620,
                MinWidth = 520,
                MinHeight = 360,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Avalonia.Media.Brush.Parse("#15181F")
            }, this);
            var status = Text("正在下载操作视频…", 12, "#A2A7B0");
            status.Name = "GuideVideoStatus";
            var player = new MacMediaPlayer
            {
                Name = "GuideVideoPlayer",
                IsVisible = false
            };
            var browser = Button("在浏览器打开", () => MacShell.Open(video.Url));
            browser.Name = "GuideVideoOpenBrowser";
            var close = Button("关闭", () => window.Close());
            close.Name = "GuideVideoClose";
            close.IsCancel = true;
            var stack = new StackPanel { Spacing = 10 };
            stack.Children.Add(Text(video.Title, 22, "#F2F3F5"));
            stack.Children.Add(Text(video.Duration + " · " + video.Summary, 13, "#B8BFCD"));
            stack.Children.Add(new Border
            {
                Child = player,
                Height = 420,
                Background = Brushes.Black,
                CornerRadius = new CornerRadius(10),
                VerticalAlignment = VerticalAlignment.Stretch
            });
            stack.Children.Add(status);
            window.Content = DialogLayout.WithFooter(
                stack, DialogLayout.Actions(close, browser), new Thickness(22), 16);
            // The method awaits ShowDialog, so the token source is disposed only after the dialog
            // has closed and the Closed handler has already cancelled it.
            using var cts = new System.Threading.CancellationTokenSource();
            window.Closed += (_, _) =>
            {
                // Closing cancels a download still in progress and disposes the player. Any
                // exception from Cancel is swallowed so that disposal still runs.
                try { cts.Cancel(); } catch { }
                player.Dispose();
            };
            window.Opened += async (_, _) =>
            {
                try
                {
                    var path = await GuideVideos.CacheAsync(video, cts.Token);
                    // The download can finish after the user has closed the dialog. This check
                    // keeps the source from being set on a player that has already been disposed.
                    if (cts.IsCancellationRequested || !window.IsVisible)
                        return;
                    player.SetSource(path);
                    player.IsVisible = true;
                    status.Text = "下载完成，可在窗口内直接播放。";
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    AIVideoStudio.App.Services.Logger.Write("操作视频加载失败：" + ex.Message);
                    status.Text = "视频暂时无法在客户端内播放，可点「在浏览器打开」：" + ex.Message;
                }
            };
            await window.ShowDialog(this);
        }

        /// <summary>
        /// Opens the local log viewer for one history job. It does nothing if a log is already
        /// open, if the route is not task history, or if the photo preview or batch window is
        /// closing. The returned task completes when the viewer has been shown and torn down.
        /// </summary>
        private Task ShowHistoryTaskLogAsync(JobItemViewModel item)
        {
            if (historyTaskLog != null || route != "任务历史" || photoPreviewClosing || photoBatchWindowClosed)
                return Task.CompletedTask;
            var job = item.Record;
            var session = PhotoBatchSession();
            // The batch session, epoch, a new generation number, the current page and the
            // workspace versions are captured here. Incrementing the generation makes the Active
            // check of any earlier log return false.
            var epoch = System.Threading.Interlocked.Read(ref photoBatchSessionEpoch);
            var generation = System.Threading.Interlocked.Increment(ref historyLogGeneration);
            var originalPage = page.Content as Control;
            var workspace = historyWorkspace;
            var selectionVersion = workspace?.SelectionVersion;
            var membershipVersion = workspace?.MembershipVersion(item);
            var filterVersion = workspace?.FilterVersion;
            var id = job.Id;
            HistoryTaskLogController? controller = null;
            // Active holds only while nothing captured above has changed. For example, if the user
            // changes the history filter, FilterVersion no longer matches and the log is no longer
            // current. It also requires the shared field to still point at this controller.
            bool Active() => historyLogGeneration == generation
                            && ReferenceEquals(historyTaskLog, controller)
                            && page.Content == originalPage
                            && route == "任务历史"
                            && (workspace == null
                                || (workspace.SelectionVersion == selectionVersion
                                    && workspace.FilterVersion == filterVersion
                                    && workspace.MembershipVersion(item) == membershipVersion))
                            && PhotoBatchSession() == session
                            && System.Threading.Interlocked.Read(ref photoBatchSessionEpoch) == epoch
                            && !photoPreviewClosing
                            && !photoBatchWindowClosed;
            // Here controller is still null and historyTaskLog was checked to be null, so
            // ReferenceEquals(null, null) passes and only the remaining conditions decide.
            if (!Active())
                return Task.CompletedTask;

            var root = AppPaths.RootDirectory;
            var logPath = App.Services.Logger.FilePath;
            var appVersion = AIVideoStudio.Core.Services.UpdateService.CurrentVersion;
            var snapshot = TaskDiagnostics.Snapshot(job);
            // The current secrets are captured once here; the log redacts them.
            var secrets = TaskDiagnostics.CurrentSecrets(Settings);
            // The controller is stored in the shared field before the handlers are attached and
            // ShowAsync runs, so Active is true while the log opens. It receives Active and the
            // photo screen's lifetime token.
            controller = historyTaskLog = new HistoryTaskLogController(
                this,
                id,
                root,
                logPath,
                appVersion,
                snapshot,
                secrets.ToArray(),
                Active,
                photoScreenLifetime.Token);

            // A settings change revokes the log only when it moved the batch session or epoch;
            // leaving the page stops it, and so does a job-list change that makes it stale.
            void OnSettingsChanged()
            {
                if (PhotoBatchSession() != session || System.Threading.Interlocked.Read(ref photoBatchSessionEpoch) != epoch)
                    controller.Revoke();
            }
            // Detaching the original page stops the log unconditionally.
            void OnDetached(object? _, VisualTreeAttachmentEventArgs __) => controller.Stop();
            // A change to the job list stops the log only if that change made it stale, for
            // example by changing this item's membership version.
            void CollectionChanged(object? _, NotifyCollectionChangedEventArgs e)
            {
                if (!Active())
                    controller.Stop();
            }
            App.Services.SettingsChanged += OnSettingsChanged;
            originalPage.DetachedFromVisualTree += OnDetached;
            vm.Jobs.CollectionChanged += CollectionChanged;
            async Task RunAsync()
            {
                try
                {
                    try { await controller.ShowAsync(); }
                    catch (Exception)
                    {
                        // Only a log that is still current reports the failure.
                        if (Active())
                            vm.StatusBar = "无法打开本地日志，请检查本机数据目录后重试。";
                    }
                }
                finally
                {
                    // The handlers are removed before disposal, on success, error and
                    // cancellation alike; the shared field is cleared only if it still points at
                    // this controller.
                    App.Services.SettingsChanged -= OnSettingsChanged;
                    originalPage.DetachedFromVisualTree -= OnDetached;
                    vm.Jobs.CollectionChanged -= CollectionChanged;
                    await controller.DisposeAsync();
                    if (ReferenceEquals(historyTaskLog, controller))
                        historyTaskLog = null;
                }
            }
            // The work is added to photoScreenWork and also returned to the caller.
            Task work = RunAsync();
            photoScreenWork.Add(work);
            return work;
        }

        /// <summary>
        /// Each call builds a new workspace and replaces the field, so RenderLocalDetail and the
        /// log's version checks use the newest one.
        /// </summary>
        private Control HistoryPage()
        {
            historyWorkspace = new HistoryWorkspace(this);
            return historyWorkspace.View;
        }

        /// <summary>
        /// Does nothing while no history workspace exists.
        /// </summary>
        private void RenderLocalDetail(JobItemViewModel job, StackPanel target)
            => historyWorkspace?.RenderDetail(job, target);

        /// <summary>
        /// When CreationFileOpener is set, it receives the path and no preview opens. Otherwise the
        /// group, taken from PreviewGroup unless supplied, is cut down to files that exist, and the
        /// preview starts at the clicked path. Example: the group is [a, b, c], b is missing and
        /// path is c, so available is [a, c] and start is 1. The preview task is not awaited.
        /// </summary>
        internal void OpenImagePreview(string path, System.Collections.Generic.IReadOnlyList<string>? paths = null,
            Avalonia.Controls.Window? modalOwner = null, System.Func<bool>? owns = null)
        {
            if (CreationFileOpener != null)
            {
                CreationFileOpener(path);
                return;
            }
            paths ??= PreviewGroup(path);
            var available = paths.Where(File.Exists).ToArray();
            var start = Array.IndexOf(available, path);
            // If the clicked file is not among the existing files, the preview shows that path
            // alone at index 0.
            if (start < 0)
            {
                available = [path];
                start = 0;
            }
            _ = ShowImagePreviewAsync(available.Select(ImagePreviewEntry.Local).ToArray(), start, owns, modalOwner);
        }

        /// <summary>双击打开原图；左右方向键在本组图片之间切换。</summary>
        internal void AttachImagePreview(Avalonia.Controls.Control target,
            Func<System.Collections.Generic.IReadOnlyList<ImagePreviewEntry>> images, Func<bool> owns,
            Func<int>? index = null)
        {
            // The control must be focusable to receive the KeyDown events below.
            target.Focusable = true;
            ToolTip.SetTip(target, "双击查看原图，左右切换、滚轮缩放、拖动平移");
            // This flag blocks a second double-tap from opening another preview while one is still
            // being awaited. The finally block clears it even when the preview throws.
            var opening = false;
            target.DoubleTapped += async (_, _) =>
            {
                if (opening || !owns())
                    return;
                var list = images().ToArray();
                var current = index?.Invoke() ?? 0;
                // Ownership is checked again after images() runs. An empty list, or an index
                // outside it, cancels the open.
                if (list.Length == 0 || current < 0 || current >= list.Length || !owns())
                    return;
                opening = true;
                try
                {
                    await ShowImagePreviewAsync(list, current, owns);
                }
                finally
                {
                    opening = false;
                }
            };
            target.KeyDown += (_, e) =>
            {
                if (index == null || !owns())
                    return;
                var list = images();
                if (list.Count == 0)
                    return;
                if (e.Key == Avalonia.Input.Key.Left)
                    index().Equals(0);
                else if (e.Key == Avalonia.Input.Key.Right)
                    list.Count.Equals(0);
            };
        }

        /// <summary>
        /// Searches the composer collections in a fixed order and returns the first one that
        /// contains the path. If none does, it uses the outputs of the first job that produced the
        /// path, and otherwise the path alone. Example: a path found in both AllImagePaths and
        /// ProductImages resolves to AllImagePaths, because that list is checked first.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<string> PreviewGroup(string path)
        {
            var composer = vm.Composer;
            var collections = new System.Collections.Generic.IReadOnlyList<string>[]
            {
                composer.AllImagePaths.ToArray(), composer.ProductImages.Select(x => x.Path).ToArray(),
                composer.StyleReferenceImagePaths.ToArray(),
                composer.PhotoBatchItems.SelectMany(x => x.Unit.Paths).Distinct().ToArray()
            };
            var selected = collections.FirstOrDefault(items => items.Contains(path));
            if (selected != null) return selected;
            var job = vm.Jobs.FirstOrDefault(x => x.Record.ImageOutputPaths.Contains(path));
            return job == null ? [path] : job.Record.ImageOutputPaths.ToArray();
        }

        /// <summary>长视频制作页的参考视频选择器（由 AppHost 接入系统文件面板）。</summary>
        public Func<System.Threading.Tasks.Task<string>>? LongVideoReferencePicker { get; set; }
        public Func<System.Threading.Tasks.Task<string>>? LongVideoImagePicker { get; set; }
        public Func<System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>>>? LongVideoImagesPicker { get; set; }

        /// <summary>
        /// Hooks the long-video model only once, guarded by longVideoHooked. Every handler posts
        /// its refresh to the UI thread through Dispatcher.UIThread.Post. A change to the image or
        /// segment collection resets its stored signature before that refresh.
        /// </summary>
        private void EnsureLongVideoHooked()
        {
            if (longVideoHooked)
                return;
            longVideoHooked = true;
            longVideo.JobSource = () => vm.Jobs.ToArray();
            longVideo.PropertyChanged += (_, _) =>
                Dispatcher.UIThread.Post(RefreshLongVideoUi);
            longVideo.Images.CollectionChanged += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                lvImageSignature = "";
                RefreshLongVideoUi();
            });
            longVideo.Segments.CollectionChanged += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                lvSegmentSignature = "";
                RefreshLongVideoUi();
            });
        }

/// <summary>长视频制作：上传参考视频 → 自动分段预览计划 → 开始后自动评估 → 拼接 → 素材库。</summary>
        private Control LongVideoWorkspacePage()
        {
            // The model hooks are ensured before any card is built. The cards are stacked in a
            // fixed order inside a scroll viewer, and the UI refresh and the price lookup start
            // only after all of them exist.
            EnsureLongVideoHooked();
            var root = new Grid { RowDefinitions = new Avalonia.Controls.RowDefinitions("Auto,*"), RowSpacing = 10, Name = "LongVideoWorkspacePage" };
            var header = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto"), ColumnSpacing = 12 };
            var headerText = Column(Text("长视频制作", 24, "#F2F3F5"), Text("最长 3 分钟参考视频 · 自动分段 · 可编辑计划 · 分段生成后自动拼接", 12, "#A2A7B0"));
            headerText.Spacing = 3;
            header.Children.Add(headerText);
            var headerStatus = BoundText(vm, nameof(vm.StatusBar), 12, "#9FA8BC");
            headerStatus.TextTrimming = TextTrimming.CharacterEllipsis;
            headerStatus.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(headerStatus, 2);
            header.Children.Add(headerStatus);
            root.Children.Add(header);

            var scroller = new StackPanel { Spacing = 10 };
            scroller.Children.Add(LongVideoSourceCard());
            scroller.Children.Add(LongVideoImageCard());
            scroller.Children.Add(LongVideoAnalysisCard());
            scroller.Children.Add(LongVideoPlanCard());
            scroller.Children.Add(LongVideoOutputCard());
            var scrollViewer = new ScrollViewer { Content = scroller, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
            Grid.SetRow(scrollViewer, 1);
            root.Children.Add(scrollViewer);
            RefreshLongVideoUi();
            RefreshLongVideoPriceAsync();
            return root;
        }
    }
}
