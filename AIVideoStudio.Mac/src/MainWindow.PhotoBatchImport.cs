/*
 * Nested helper classes that carry captured state through the photo batch import flow: checking
 * that an import is still current, scanning a folder into units, turning selected units into
 * queued jobs, closing dialogs, handling picks and drops, and drawing the selection cards.
 * Currency is judged by comparing stored generation and epoch counters with the owner's live
 * values through Interlocked.Read, together with the session tuple and composer state, so a page,
 * account or mode switch invalidates stale work. PhotoBatchQueue depends on PhotoBatchSubmission
 * for cancellation, session checks and the submitted and failure counters it updates per unit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.App;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Core.Models;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Batch;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class CachedLambdas
    {
        /// <summary>
        /// A slot counts as filled only when it is not the add tile and also has a path.
        /// </summary>
        internal bool IsFilledExtraSlot(
ExtraImageSlot x) =>
            !x.ShowsAddTile && x.Path != null;
        /// <summary>
        /// The null-forgiving operator only silences the compiler, so a slot with a null Path still
        /// produces a tuple with a null path rather than throwing.
        /// </summary>
        internal (object slot, string path) ExtraSlotEntry(
ExtraImageSlot x) =>
            (x, x.Path!);
        internal bool IsPendingSelection(PhotoBatchSelection x) =>
            x.IsSelected && !x.Submitted;
        /// <summary>
        /// Makes an independent copy: Paths is copied with ToArray and CatalogSource is
        /// round-tripped through JSON so the clone shares no source object; the unit's last
        /// argument is always false, while VideoPath is reused as is.
        /// </summary>
        internal SingleVideoBatchItem CloneBatchItem(SingleVideoBatchItem pair) =>
            new(new PhotoBatchUnit(pair.Unit.Name, pair.Unit.Paths.ToArray(),
                pair.Unit.CatalogSource == null ? null :
                    JsonSerializer.Deserialize<CatalogGenerationSource>(
                        JsonSerializer.Serialize(pair.Unit.CatalogSource)),
                false), pair.VideoPath);
        internal bool HasVideo(SingleVideoBatchItem x) => x.VideoPath != null;
        /// <summary>
        /// The index is zero-based, so i = 0 renders as "1. Name → clip.mp4"; a null VideoPath
        /// shows a fixed label instead of a file name.
        /// </summary>
        internal string DescribeBatchItem(SingleVideoBatchItem x, int i) =>
            $"{i + 1}. {x.Unit.Name} → {(x.VideoPath == null ? "自导原创" : Path.GetFileName(x.VideoPath))}";
        internal void Ignore()
        {
        }
        /// <summary>
        /// Edits a clone of the current settings so only DefaultVideoResolution changes before
        /// saving.
        /// </summary>
        internal void SaveDefaultResolution(string tier)
        {
            AppSettings settings = Services.CloneCurrentSettings();
            settings.DefaultVideoResolution = tier;
            Services.SaveSettings(settings);
        }
        internal bool IsPhotographyPanel(Border x) => x.Name == "CreationVideoPhotographyPanel";
        /// <summary>
        /// This and the next method return the same session value.
        /// </summary>
        internal object CurrentPhotoSession() => PhotoBatchSession();
        internal object CheckedPhotoSession() => PhotoBatchSession();
        internal Avalonia.Controls.Control SmallText(string x) => Text(x, 12, "#F2F3F5");
        internal Task CompletedTask() => Task.CompletedTask;
        internal string AssetId(CloudJobAsset x) => x.Id;
        internal object CurrentModelSession() => ModelSession;
        internal bool IsOtherSession(ModelLibraryView x) => !x.SameSession;
        /// <summary>
        /// A null node yields an empty string; a node whose value is not a string makes GetValue
        /// throw.
        /// </summary>
        internal string NodeString(JsonNode? item) => item?.GetValue<string>() ?? "";
        internal bool IsNonEmpty(string text) => text.Length > 0;
        internal string NodeStringAlt(JsonNode? item) => item?.GetValue<string>() ?? "";
        internal bool IsNonEmptyAlt(string text) => text.Length > 0;
        /// <summary>
        /// Both conditions are required: the ImageToImage kind and at least one output path.
        /// </summary>
        internal bool IsImageResult(JobRecord job) => job.TaskKind == JobTaskKind.ImageToImage && job.ImageOutputPaths.Count > 0;
        internal bool HasOotdVideos(JobRecord job) => job.OotdVideoPaths.Count > 0;
        internal bool IsCompleted(JobRecord job) => job.Status == JobStatus.Completed;
        internal DateTimeOffset CreatedAt(JobRecord job) => job.CreatedAt;
        internal bool HasImage(OotdSceneCard card) => card.HasImage;
    }
    private sealed class PhotoBatchImport
    {
        public MainWindow owner;
        public Avalonia.Controls.Control form;
        public long generation;
        public long epoch;
        public (string Profile, string OperatorId, string Photographer, int? ClosetSlot) session;
        public ComposerViewModel c;
        public JobTaskKind kind;
        public bool flat;
        /// <summary>
        /// False as soon as any check fails: window closed, form detached from the visual tree, the
        /// operation generation or session epoch advanced since capture, the session tuple changed
        /// element-wise, the composer's task kind or product-photo mode changed, or input is
        /// locked.
        /// </summary>
        internal bool IsStillValid() => !owner.photoBatchWindowClosed &&
        form.GetVisualRoot() != null &&
        generation == Interlocked.Read(ref owner.creationOperationGeneration) &&
        epoch == Interlocked.Read(ref owner.photoBatchSessionEpoch) &&
        session == PhotoBatchSession() &&
        c.TaskKind == kind &&
        flat == c.IsProductPhoto &&
        !c.IsComposerInputLocked;
    }
    private sealed class PhotoBatchScan
    {
        public string directory;
        public PhotoBatchImport import;
        /// <summary>
        /// The flat flag is taken from the import snapshot, so scanning follows the mode captured
        /// when the import began.
        /// </summary>
        internal IReadOnlyList<PhotoBatchUnit> Scan() =>
            PhotoBatchDirectory.Scan(directory, import.flat);
    }
    private sealed class PhotoBatchSubmission
    {
        /// <summary>
        /// Shared by every queued unit; cancelling it stops all later preparation.
        /// </summary>
        public CancellationTokenSource operation;
        public MainWindow owner;
        public long epoch;
        public (string Profile, string OperatorId, string Photographer, int? ClosetSlot) session;
        public long generation;
        public object? originalPage;
        public ComposerViewModel c;
        public int submitted;
        public int failures;
        /// <summary>
        /// Checks the token first so an explicit cancel surfaces as such; an account or window
        /// change then throws OperationCanceledException, leaving unsubmitted items selected.
        /// </summary>
        internal void EnsureSession()
        {
            operation.Token.ThrowIfCancellationRequested();
            if (owner.photoBatchWindowClosed ||
                epoch != Interlocked.Read(ref owner.photoBatchSessionEpoch) ||
                session != PhotoBatchSession())
                throw new OperationCanceledException("账号已切换，未提交的任务保持待选状态。");
        }
        /// <summary>
        /// Adds page checks on top of the session check: the operation generation must be unchanged
        /// and the page content must be the very object captured at start.
        /// </summary>
        internal void EnsurePage()
        {
            EnsureSession();
            if (generation != Interlocked.Read(ref owner.creationOperationGeneration) ||
                owner.page.Content != originalPage)
                throw new OperationCanceledException("页面已切换，未提交的任务保持待选状态。");
        }
        /// <summary>
        /// index is one-based: index 3 of 5 shows "3/5" while progress advances to 2 completed.
        /// </summary>
        internal void ReportPreparing(int index, int count)
        {
            EnsureSession();
            c.SubmissionStage = $"正在准备 {index}/{count} 个任务…";
            c.AdvanceSubmissionProgress(index - 1);
        }
        /// <summary>
        /// Only the completed count is used; the second argument is ignored.
        /// </summary>
        internal void ReportProgress(int completed, int _)
        {
            c.AdvanceSubmissionProgress(completed);
        }
    }
    private sealed class PhotoBatchQueue
    {
        public FrozenPhotoBatch frozen;
        public PhotoBatchUnit[] units;
        public CatalogPhotoBatchSettings settings;
        public PhotoBatchSelection[] selected;
        public PhotoBatchSubmission submission;
        /// <summary>
        /// Builds one job from a unit; the session is rechecked after every await because the
        /// account or window can change while work is in flight.
        /// </summary>
        internal async Task QueueUnitAsync(int i, PhotoBatchUnit unit)
        {
            submission.EnsureSession();
            // The title carries the one-based position, e.g. i = 0 with 4 units gives "1/4 ·
            // name".
            JobRecord record = PhotoBatchDirectory.CloneTemplate(
                        frozen.Template, $"批量拍照 {i + 1}/{units.Length} · {unit.Name}");
            record.CatalogSource = unit.CatalogSource;
            // Photo settings go on first, then batch settings; the outfit product index is then
            // cleared whatever either set.
            settings.Photo.Apply(record, 0);
            settings.Apply(record);
            record.ImageOutfitProductIndex = null;
            // The work directory is derived from the new record's id, so the id must already exist
            // here.
            record.WorkDirectory = Services.JobStore.GetWorkDirectory(record.Id);
            // Asset import runs off the UI thread; the token is checked again inside because
            // Task.Run only honours it before the delegate starts.
            await Task.Run(() =>
            {
                submission.operation.Token.ThrowIfCancellationRequested();
                if (settings.CaptureMode == PhotoCaptureMode.RandomOutfit &&
                    settings.Photo.IdentitySource == ModelPhotoIdentitySource.FromOutfits)
                {
                    string reference = ModelPhotoBatchSettings.SelectOutfitIdentity(unit.Paths);
                    // IndexOf returns -1 when the chosen reference is not among the paths, and
                    // Math.Max turns that into 0, the first path.
                    record.ImageOutfitIdentityIndex = Math.Max(0, Array.IndexOf(unit.Paths.ToArray(), reference));
                }
                // A contract's model path takes priority over the appearance path from the photo
                // settings.
                AIVideoStudio.Core.Services.ImageTaskAssets.Import(
                    record, unit.Paths, frozen.References, Array.Empty<string>(),
                    frozen.Contract?.ModelPath ?? settings.Photo.AppearancePath, null,
                    settings.Photo.Count, message => Services.Logger.Write(message),
                    settings.Photo.Resolution, frozen.Displays);
            }, submission.operation.Token);
            submission.EnsureSession();
            if (frozen.Contract != null)
            {
                // The contract copy uses at most the first three outfit images that still exist on
                // disk, the record's style references, and the record's appearance image if set;
                // both CompleteOutfit and LookBoard come from the unit's LookBoard.
                await submission.owner.PreparePhotoContractRecordAsync(
                    frozen.Contract with
                    {
                        Targets = record.OutfitImagePaths.Where(File.Exists).Take(3).ToArray(),
                        References = record.StyleReferenceImagePaths.ToArray(),
                        ModelPath = record.AppearanceImagePath ?? frozen.Contract.ModelPath,
                        CompleteOutfit = unit.LookBoard,
                        LookBoard = unit.LookBoard,
                        ShareSceneObservation = true
                    },
                    record, submission.operation.Token,
                    log: text => Services.Logger.Write($"批量拍摄合同：{text}"));
                submission.EnsureSession();
            }
            // Queuing happens only after all preparation, so a unit that throws earlier never
            // reaches the queue or the submitted count.
            submission.c.QueuePhotoBatchRecord(record, selected[i]);
            int queuedCount = submission.submitted;
            submission.submitted = queuedCount + 1;
        }
        /// <summary>
        /// Counts the failure, logs it and marks that selection with the message so the card shows
        /// the error.
        /// </summary>
        internal void RecordFailure(int index, Exception ex)
        {
            int localFailures = submission.failures;
            submission.failures = localFailures + 1;
            Services.Logger.Write("批量拍照素材准备失败：" + ex.Message);
            selected[index].SetError(ex.Message);
        }
    }
    private sealed class OutfitIdentityLookup
    {
        public PhotoBatchUnit unit;
        /// <summary>
        /// Looks the identity up from the unit's own paths.
        /// </summary>
        internal string FindIdentity() => ModelPhotoBatchSettings.FindOutfitIdentity(unit.Paths);
    }
    private sealed class DialogDismissal
    {
        public Window dialog;
        public Action closeAction;
        internal void RequestClose()
        {
            // The close delegate is created once through ??= and reused; posting defers the close
            // to the UI thread.
            Dispatcher.UIThread.Post(closeAction ??= CloseIfVisible);
        }
        internal void CloseIfVisible()
        {
            // Skips closing a dialog that is no longer visible.
            if (dialog.IsVisible)
                dialog.Close(AppDialogResult.Cancel);
        }
    }
    private sealed class PhotoInputHandlers
    {
        public MainWindow owner;
        public Func<Task> chooseImages;
        public Avalonia.Controls.Control form;
        public Func<Task> pickDirectory;
        public Func<Task> pickReferences;
        /// <summary>
        /// These async void handlers route their work through owner.Safe, so exceptions do not
        /// escape the event.
        /// </summary>
        internal async void OnChooseImages(object? a, RoutedEventArgs b) =>
            await owner.Safe(chooseImages);
        /// <summary>
        /// The method-group delegate is built on first use and cached for later clicks.
        /// </summary>
        internal async void OnPickDirectory(object? a, RoutedEventArgs b) =>
            await owner.Safe(pickDirectory ??= PickDirectoryAsync);
        internal Task PickDirectoryAsync() => owner.PickAndLoadBatchPhotoDirectoryAsync(form);
        internal async void OnPickReferences(object? a, RoutedEventArgs b) =>
            await owner.Safe(pickReferences ??= PickReferencesAsync);
        internal Task PickReferencesAsync() => owner.PickReferenceBatchDirectoryAsync(form);
        /// <summary>
        /// If any dropped path is a folder, exactly one path is allowed, so a folder mixed with
        /// files also throws; plain files are appended to the composer and clear the current batch.
        /// </summary>
        internal async Task ApplyDroppedPathsAsync(IReadOnlyList<string> paths)
        {
            if (paths.Any(Directory.Exists))
            {
                if (paths.Count != 1)
                    throw new InvalidOperationException("批量导入请一次选择一个文件夹。");
                await owner.PickAndLoadBatchPhotoDirectoryAsync(form, paths[0]);
                return;
            }
            await owner.PhotoApplyImagesAsync(
                form, paths, owner.vm.Composer.AppendImagePathsDetailed, clearBatchOnAccept: true);
        }
        internal void ShowNotification(string message)
        {
            owner.notification.Text = message;
        }
        /// <summary>
        /// Drops are refused while composer input is locked.
        /// </summary>
        internal bool CanDrop() => !owner.vm.Composer.IsComposerInputLocked;
    }
    private sealed partial class PhotoBatchCards
    {
        public ComposerViewModel c;
        public MainWindow owner;
        public WrapPanel cards;
        public NotifyCollectionChangedEventHandler? changed;
        internal void SelectAll() => c.SelectAllPhotoBatch(true);
        internal void SelectNone() => c.SelectAllPhotoBatch(false);
        internal void CancelOperation()
        {
            // Does nothing when no batch operation is running.
            owner.photoBatchOperation?.Cancel();
        }
        /// <summary>
        /// Each card is a 140-wide column with an optional thumbnail, the name and a bound detail
        /// line, wrapped in a checkbox bound two-way to IsSelected and enabled only while CanSelect
        /// holds.
        /// </summary>
        internal Avalonia.Controls.Control CreateCard(PhotoBatchSelection item, int index)
        {
            StackPanel content = Column();
            content.Width = 140;
            if (item.ThumbnailPath != null)
                content.Children.Add(owner.PhotoBatchThumbnail(item.ThumbnailPath));
            content.Children.Add(Text(item.Name, 13, "#F2F3F5"));
            content.Children.Add(BoundText(item, nameof(PhotoBatchSelection.Detail), 12, "#A2A7B0"));
            CheckBox checkBox = new()
            {
                Content = content,
                DataContext = item,
                Padding = new Thickness(4),
                Name = "PhotoBatchItem" + index
            };
            checkBox.Bind(ToggleButton.IsCheckedProperty,
                new Avalonia.Data.Binding(nameof(PhotoBatchSelection.IsSelected)) { Source = item, Mode = Avalonia.Data.BindingMode.TwoWay });
            checkBox.Bind(InputElement.IsEnabledProperty,
                new Avalonia.Data.Binding(nameof(PhotoBatchSelection.CanSelect)) { Source = item });
            return checkBox;
        }
        internal void Rebuild()
        {
            // Clears and re-adds every card; passing the current child count as the index names
            // them PhotoBatchItem0, 1, 2… in list order.
            cards.Children.Clear();
            foreach (PhotoBatchSelection item in c.PhotoBatchItems)
                cards.Children.Add(CreateCard(item, cards.Children.Count));
        }
    }
}
