/*
 * Binds a quick style-shoot panel to the main window's composer and job list, and stores its state
 * in fields on the owning window so that reopening the panel in the same model session and batch
 * epoch resumes the previous shot. Each session object captures that session and epoch when it is
 * built, and becomes inactive once either changes or it is cancelled. It listens to composer,
 * job-list and settings changes, reattaches to the current job or submission feedback, and raises
 * Changed so the view can re-read its derived display properties. Submitting snapshots the current
 * settings, runs the composer's run command and adopts the feedback that the run adds. A separate
 * small class holds the state of a cancellable background task: its token source, result id, start
 * time, status text and running flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Runtime.InteropServices;
using MediaBrushes = Avalonia.Media.Brushes;
using MediaColor = Avalonia.Media.Color;
using MediaFontStyle = Avalonia.Media.FontStyle;
using UiPath = System.IO.Path;
using SkiaBitmap = SkiaSharp.SKBitmap;
using SkiaBlendMode = SkiaSharp.SKBlendMode;
using SkiaColor = SkiaSharp.SKColor;
using SkiaPaint = SkiaSharp.SKPaint;
using SkiaPath = SkiaSharp.SKPath;
using SkiaPointI = SkiaSharp.SKPointI;
using SkiaRect = SkiaSharp.SKRect;
using SkiaSnapshot = SkiaSharp.SKImage;
using SkiaStrokeCap = SkiaSharp.SKStrokeCap;
using SkiaStrokeJoin = SkiaSharp.SKStrokeJoin;
using SkiaSurface = SkiaSharp.SKSurface;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed class WhiteModelWork
    {
        /// <summary>
        /// Required, so every initializer must supply the token source that stops this work.
        /// </summary>
        public required CancellationTokenSource Stop;
        public string? ResultId;
        public DateTimeOffset Started = DateTimeOffset.UtcNow;
        public string Status = "正在准备…";
        public bool Running = true;
    }

    private sealed partial class QuickStudioSession : IDisposable
    {
        private readonly MainWindow owner;
        /// <summary>
        /// Cancelled from the settings handler once the session is no longer active; callers can
        /// pass its token to their own work.
        /// </summary>
        public readonly CancellationTokenSource Lifetime = new();
        private readonly string session;
        /// <summary>
        /// Captured once at construction; Active compares it with the live epoch, so any later
        /// epoch change retires this instance for good.
        /// </summary>
        private readonly long epoch;
        private JobItemViewModel observedJob;
        private SubmissionFeedbackViewModel observedFeedback;
        private bool disposed;
        private bool submitting;
        private StyleShootReference submissionReference;

        /// <summary>
        /// The owner's quickStudio fields persist across instances. They are reset only when the
        /// stored session or epoch differs from the current one, so reopening within the same epoch
        /// keeps the job id, result index and style choice.
        /// </summary>
        public QuickStudioSession(MainWindow owner)
        {
            this.owner = owner;
            session = MainWindow.ModelSession;
            // Interlocked.Read gives an atomic 64-bit read of the epoch field even if another
            // thread writes it.
            epoch = Interlocked.Read(ref owner.photoBatchSessionEpoch);
            if (owner.quickStudioSession != session || owner.quickStudioEpoch != epoch)
            {
                owner.quickStudioSession = session;
                owner.quickStudioEpoch = epoch;
                owner.quickStudioJobId = null;
                owner.quickStudioFeedback = null;
                owner.quickStudioStyleKey = null;
                // Identity starts as "library" only when the composer has a specified image
                // identity and also holds an appearance image; otherwise it starts as "auto".
                owner.quickStudioIdentity = Composer.IsImageIdentitySpecified && Composer.HasAppearanceImage ? "library" : "auto";
                owner.quickStudioAutoModelPath = null;
                owner.quickStudioResultIndex = 0;
                owner.quickStudioFaceFingerprint =
                    owner.quickStudioConfirmedFaceFingerprint = string.Empty;
                owner.quickStudioMaterialsHaveFace = null;
                owner.quickStudioModelId = null;
            }
            if (owner.quickStudioJobId == null)
            {
                // With no remembered job id, the last shot saved by RememberStudioShot is
                // restored, if any.
                var job = owner.RestoreStudioShot();
                if (job != null) owner.quickStudioJobId = job.Id;
            }
            // An appearance image whose path differs from the one recorded as auto-chosen counts
            // as a user pick from the library.
            if (Composer.IsImageIdentitySpecified && Composer.HasAppearanceImage
                && Composer.AppearanceImage.Path != owner.quickStudioAutoModelPath)
                owner.quickStudioIdentity = "library";
            var selection = Composer.ActiveStyleShootSelection;
            if (selection is not null)
                owner.quickStudioStyleKey = (selection.IsPublic ? "public/" : "private/") + selection.StyleId;
            Composer.PropertyChanged += ComposerChanged;
            owner.vm.Jobs.CollectionChanged += JobsChanged;
            AIVideoStudio.App.Services.SettingsChanged += SettingsChanged;
            // Observe must run after the job id is settled, so that it attaches to the restored
            // job.
            Observe();
        }

        public ComposerViewModel Composer => owner.vm.Composer;
        public event Action Changed;
        public string Message { get; private set; } = "";
        public bool IdentityBusy { get; private set; }
        public bool StyleBusy { get; set; }

        /// <summary>
        /// All four checks must pass: not disposed, not cancelled, and both the model session and
        /// the batch epoch still equal the values captured at construction.
        /// </summary>
        public bool Active =>
            !disposed && !Lifetime.IsCancellationRequested && session == MainWindow.ModelSession
            && epoch == Interlocked.Read(ref owner.photoBatchSessionEpoch);

        /// <summary>
        /// The job must match both the stored id and the current cloud owner key, so a job created
        /// under a different account is not shown. The property is null whenever the session is
        /// inactive.
        /// </summary>
        public JobItemViewModel Job => Active
            ? owner.vm.Jobs.FirstOrDefault(x => x.Id == owner.quickStudioJobId
                && x.Record.CloudOwnerKey == owner.vm.ClientBoardOwnerKey) : null;

        /// <summary>
        /// Before a job exists, a busy submission feedback also counts as working.
        /// </summary>
        public bool Working => submitting || Job?.IsActive == true
            || (Job == null && owner.quickStudioFeedback?.IsBusy == true);
        public bool Editable => Active && !Working && !Composer.IsSubmitting && !IdentityBusy && !StyleBusy;

        public bool CanShoot => Editable
            && Composer.HasPhotoStyleReference && !Composer.HasPhotoBatch
            && Composer.ImageTaskInputsReady;

        /// <summary>
        /// Reasons are checked in a fixed order, and the first that applies wins. An empty string
        /// means nothing blocks the shot.
        /// </summary>
        public string ShootBlockReason => !Active ? "当前风格拍摄场已失效，请重新打开。"
            : Working || Composer.IsSubmitting ? TaskMessage
            : IdentityBusy ? "正在匹配模特…" : StyleBusy ? "正在准备风格…"
            : Composer.HasPhotoBatch ? "请先结束批量拍照，再使用风格拍摄场。"
            : !Composer.HasPhotoStyleReference ? "先选择一个风格参考。"
            : !Composer.ImageTaskInputsReady ? Composer.ReadinessMessage : "";

        /// <summary>
        /// Only output paths whose files still exist are listed; with no job the list is empty.
        /// </summary>
        public IReadOnlyList<string> Results => Job?.Record.ImageOutputPaths
            .Where(File.Exists).ToArray() ?? Array.Empty<string>();

        /// <summary>
        /// The index is stored as given, without a range check against Results.Count.
        /// </summary>
        public int ResultIndex
        {
            get => owner.quickStudioResultIndex;
            set { owner.quickStudioResultIndex = value; Notify(); }
        }

        public string StyleKey => !Composer.HasPhotoStyleReference ? null
            : owner.quickStudioStyleKey;

        public string IdentityPreference => owner.quickStudioIdentity;

        /// <summary>
        /// In auto mode with no appearance image, style-based matching is offered unless the
        /// materials are known to have no face (a null flag counts as possible) or HeadCrop.Faces
        /// is null.
        /// </summary>
        public string IdentityLabel => IdentityBusy ? "正在匹配模特…"
            : IdentityPreference == "auto"
                ? Composer.HasAppearanceImage ? "自动 · " + Composer.ImageIdentitySummary
                    : owner.quickStudioMaterialsHaveFace is not false && HeadCrop.Faces != null
                        ? "按风格自动匹配" : "请选择模特"
                : Composer.ImageIdentitySummary;

        public string TaskMessage
        {
            get
            {
                // Job status takes precedence; the submission feedback is used only while no
                // matching job is found.
                if (Job is { } job) return TaskText(job.StatusDisplay, job.DetailDisplay);
                return owner.quickStudioFeedback is { } feedback
                    ? TaskText(feedback.StatusTitle, feedback.Message) : "";
            }
        }

        /// <summary>
        /// A title "Queued" with detail "Queued" gives "Queued"; with detail "2 left" it gives
        /// "Queued · 2 left".
        /// </summary>
        private static string TaskText(string title, string detail) =>
            !string.IsNullOrWhiteSpace(detail) && !string.Equals(title, detail, StringComparison.Ordinal)
                ? title + " · " + detail : title;

        public bool HasSubmission => owner.quickStudioJobId != null
            || owner.quickStudioFeedback != null;

        /// <summary>
        /// After a submission, the count comes from the job record, or from the snapshot taken in
        /// Submit if the job is not yet found. Before any submission, it comes from the live
        /// composer.
        /// </summary>
        public int DisplayCount => HasSubmission ? Job?.Record.ImageGenerationCount ?? owner.quickStudioCount
            : Composer.ImageGenerationCount;

        /// <summary>
        /// While working, the resolution, aspect ratio and quote show the values snapshotted at
        /// submit time, so editing the composer does not change what the running shot displays.
        /// </summary>
        public int DisplayResolution => Working ? owner.quickStudioResolution : Composer.ImageResolutionIndex;

        public int DisplayAspect => Working ? owner.quickStudioAspect : Composer.ImageAspectRatioIndex;

        public string DisplayQuote
        {
            get { var quote = Working ? owner.quickStudioQuote : Composer.CostTotalAmount;
                return string.IsNullOrEmpty(quote) ? "待估算" : quote; }
        }

        public string QuoteLabel =>
            Working ? "本组预计费用" : Results.Count > 0 ? "下一组预计费用" : "预计费用";

        /// <summary>
        /// The order matters: task progress, then any explicit message, then missing product
        /// images, a missing style, identity matching, style preparation, and finally the
        /// composer's own readiness text.
        /// </summary>
        public string Readiness
        {
            get
            {
                if (Working) return TaskMessage;
                if (!string.IsNullOrWhiteSpace(Message)) return Message;
                if (Composer.AllImagePaths.Count == 0) return "先添加一张商品图";
                if (!Composer.HasPhotoStyleReference) return "再选一个风格";
                if (IdentityBusy) return "正在匹配人物…";
                return StyleBusy ? "正在准备风格…" : Composer.ReadinessMessage;
            }
        }

        private void ComposerChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change to the image set invalidates both face fingerprints and the cached face
            // flag, so later checks do not reuse an answer computed for the old images.
            if (e.PropertyName is nameof(ComposerViewModel.ImageTiles)
                or nameof(ComposerViewModel.ImageCount) or nameof(ComposerViewModel.AllImagePaths))
            {
                owner.quickStudioFaceFingerprint =
                    owner.quickStudioConfirmedFaceFingerprint =
                    string.Empty;
                owner.quickStudioMaterialsHaveFace = null;
            }
            Notify();
        }

        private void JobsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The tracked job may have just been added or removed, so subscriptions are
            // re-evaluated before notifying.
            Observe();
            Notify();
        }

        private void JobChanged(object sender, PropertyChangedEventArgs e) => Notify();
        /// <summary>
        /// The settings event is handled on the UI thread. If the session became inactive, for
        /// example after an account switch, Lifetime is cancelled and the user is told to reopen
        /// the panel.
        /// </summary>
        private void SettingsChanged() => Dispatcher.UIThread.Post(() =>
        {
            if (!Active)
            {
                Lifetime.Cancel();
                Message = "账号已切换，请重新进入风格拍摄场。";
                Changed?.Invoke();
            }
        });

        private void Observe()
        {
            // Subscriptions are swapped only when the job instance changes, so each job is
            // attached once. The new job's record is saved for RestoreStudioShot.
            if (!ReferenceEquals(observedJob, Job))
            {
                if (observedJob != null) observedJob.PropertyChanged -= JobChanged;
                observedJob = Job;
                if (observedJob != null)
                {
                    observedJob.PropertyChanged += JobChanged;
                    owner.RememberStudioShot(observedJob.Record);
                }
            }
            if (!ReferenceEquals(observedFeedback, owner.quickStudioFeedback))
            {
                // Feedback changes share the JobChanged handler, which only calls Notify.
                if (observedFeedback != null) observedFeedback.PropertyChanged -= JobChanged;
                observedFeedback = owner.quickStudioFeedback;
                if (observedFeedback != null) observedFeedback.PropertyChanged += JobChanged;
            }
        }

        public void Notify()
        {
            // After disposal, no Changed events are raised through this path.
            if (!disposed) Changed?.Invoke();
        }

        public void SetMessage(string message)
        {
            Message = message;
            Notify();
        }

        public void SetStyle(string key)
        {
            owner.quickStudioStyleKey = key;
            Message = "";
            Notify();
        }

        public async Task Submit()
        {
            // The shot is first checked as a whole: identity must be resolved, and CanShoot is
            // re-checked afterwards, because identity matching can change the composer's state.
            if (!Editable || !Composer.HasPhotoStyleReference) return;
            submissionReference = null;
            if (!await EnsureIdentityForShotAsync() || !CanShoot)
            {
                if (!CanShoot) Message = ShootBlockReason;
                Notify();
                return;
            }
            // When SubmitAsync reports that it handled the shot, the composer run below is
            // skipped.
            if (await SubmitAsync()) return;
            // Existing feedbacks are captured so the one added by this run can be told apart. If
            // the run adds none, feedback stays null and an error message is shown instead.
            var before = Composer.SubmissionFeedbacks.ToHashSet();
            submitting = true;
            Message = "";
            // Previous results and ids are cleared, and the count, resolution, aspect ratio and
            // quote are snapshotted, before the run starts.
            owner.quickStudioJobId = null;
            owner.quickStudioFeedback = null;
            owner.quickStudioResultIndex = 0;
            owner.quickStudioCount = Composer.ImageGenerationCount;
            owner.quickStudioResolution = Composer.ImageResolutionIndex;
            owner.quickStudioAspect = Composer.ImageAspectRatioIndex;
            owner.quickStudioQuote = Composer.CostTotalAmount;
            Notify();
            try
            {
                await Composer.RunCommand.ExecuteAsync(null);
                // If the session went inactive during the run, the owner state is left untouched;
                // the finally block still clears submitting.
                if (!Active) return;
                var feedback = Composer.SubmissionFeedbacks.FirstOrDefault(x => !before.Contains(x));
                owner.quickStudioFeedback = feedback;
                owner.quickStudioJobId = feedback?.JobId;
                if (feedback == null)
                    Message = string.IsNullOrWhiteSpace(Composer.SubmitError)
                        ? "未能创建任务，请重试。" : Composer.SubmitError;
                Observe();
            }
            catch (Exception ex) { if (Active) Message = "没能开始拍摄：" + ex.Message; }
            finally { submitting = false; Notify(); }
        }

        /// <summary>
        /// Each path is paired with the style photo at the same index. The hash comes from the
        /// snapshot, or from a SHA-256 of the file when it exists, or is "local" otherwise. For
        /// example, index 0 with no snapshot gets the id "local-1".
        /// </summary>
        private static CreativeDirection BuildDirection(PhotoStyleReference style, IReadOnlyList<string> paths)
        {
            var snapshots = style.Photos ?? new List<PhotoStylePhotoSnapshot>();
            var references = paths.Select((path, index) =>
            {
                var snapshot = snapshots.ElementAtOrDefault(index);
                var sha = snapshot?.Sha256;
                if (string.IsNullOrWhiteSpace(sha) && File.Exists(path))
                    sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
                return new ShootReferenceImage(snapshot?.PhotoId ?? $"local-{index + 1}", sha ?? "local",
                    "image/jpeg", path, snapshot?.Summary, null, null);
            }).ToArray();
            // Without a stored brief, one is built from the style name alone.
            var brief = style.StyleBrief ?? new StylePhotoBrief(style.Name, [style.Name], null, "", "",
                null, null, null, "", null, null, "", 0, 0);
            return new CreativeDirection(style.StyleId, style.Name, CreativeDirectionKind.PhotoStyle,
                references, null, brief, null, null, null, null, false, null, style.Companions);
        }

        /// <summary>
        /// Runs only in auto identity mode when nothing is working. If the materials have no face,
        /// any appearance image is cleared and the user is asked to pick a model. Otherwise the
        /// identity becomes "outfit", also with no appearance image. Cancellation is swallowed, and
        /// the busy flag is always reset.
        /// </summary>
        public async Task MatchModel(StyleStudioCard card)
        {
            if (!Active || IdentityPreference != "auto" || Working) return;
            IdentityBusy = true; Notify();
            try
            {
                if (!await MaterialsHaveFaceAsync())
                {
                    Composer.ImageIdentityModeIndex = 0;
                    Composer.ClearAppearanceImage();
                    owner.quickStudioAutoModelPath = null;
                    Message = "商品图没有人脸，请在拍摄前选择模特";
                    return;
                }
                owner.quickStudioIdentity = "outfit";
                Composer.ImageIdentityModeIndex = 0;
                Composer.ClearAppearanceImage();
                owner.quickStudioAutoModelPath = null;
                Message = "";
            }
            catch (OperationCanceledException) { }
            finally { IdentityBusy = false; Notify(); }
        }
    }
}
