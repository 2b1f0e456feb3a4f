/*
 * Nested helper classes of the main window that carry state for asynchronous photo-batch work:
 * submitting reference-batch jobs, closing a dialog on cancellation, guarding style preparation,
 * mapping styles to picker choices, drawing the three fixed-action slots, and the white-model
 * library picker. Several of them keep a staleness check that compares captured session, epoch and
 * generation values with the owner window's current ones. Once any of these differ, the work stops
 * by throwing OperationCanceledException or by returning early. The slot view and the library view
 * rebuild their controls wholesale from composer or store state instead of patching individual
 * controls.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Turns one ReferenceBatchJob into a queued record built from a shared template. It
        /// resolves which identity image to use, imports assets off the UI thread and counts each
        /// successful submission.
        /// </summary>
        private sealed class ReferenceBatchSubmission
        {
            public string template;
            public CatalogPhotoBatchSettings settings;
            /// <summary>
            /// Per-unit submission counters, indexed by job.UnitIndex and written with Interlocked.
            /// </summary>
            public int[] unitTotals;
            public ReferenceBatchRun run;

            /// <summary>
            /// Calls run.EnsureCurrent before the record is built and again after every long await
            /// that precedes queueing. A run that went stale during the awaits throws before
            /// QueueReferenceBatchRecord, so nothing is queued and no counter moves.
            /// </summary>
            internal async Task SubmitAsync(int index, ReferenceBatchJob job)
            {
                run.EnsureCurrent();
                var record = PhotoBatchDirectory.CloneTemplate(template, ReferenceBatchTitle(index, run.jobs.Count, job));
                record.Id = job.Id;
                record.CreatedAt = DateTimeOffset.Now;
                record.CatalogSource = job.Unit.CatalogSource;
                record.PhotoTextCompanions = run.c.PhotoTextCompanions;
                record.ImageGenerationCount = job.Count;
                record.WorkDirectory = JobStore.GetWorkDirectory(record.Id);
                settings.Photo.Apply(record, 0);
                settings.Apply(record);
                // Set again after both Apply calls, so the record carries the job's own count
                // whatever those calls write.
                record.ImageGenerationCount = job.Count;
                record.ImageOutfitProductIndex = null;
                record.PhotoCaptureMode = PhotoCaptureMode.FormedSingleImageBatch;
                record.ImageGenerationContractVersion = 2;
                // Replicate jobs get an empty framing plan. Other jobs get a plan built for
                // job.Count images.
                record.ImageFramingPlan = job.Replicate ? new List<PhotoFraming>() : run.c.BuildFramingPlan(job.Count).ToList();

                // Outfit-identity lookups run on the thread pool, first over the unit's own photos
                // and then over the references.
                var targetIdentity = await Task.Run(() => ModelPhotoBatchSettings.FindOutfitIdentity(job.Unit.Paths));
                var referenceIdentity = await Task.Run(() => ModelPhotoBatchSettings.FindOutfitIdentity(job.References));
                var specified = settings.Photo.IdentitySource == ModelPhotoIdentitySource.Specified &&
                                !string.IsNullOrWhiteSpace(settings.Photo.AppearancePath) && File.Exists(settings.Photo.AppearancePath);
                var strictIdentity = !job.Replicate;
                // Priority order: the appearance file (only when the source is Specified and the
                // file exists), then a face from the target identity, then a face from the
                // reference identity, else null. For example, if the source is Specified but the
                // file is missing, specified is false and the target identity is tried next.
                var modelPath = specified
                    ? settings.Photo.AppearancePath
                    : targetIdentity is not null
                        ? FaceIdentity(targetIdentity, strictIdentity)
                        : referenceIdentity is not null
                            ? FaceIdentity(referenceIdentity, strictIdentity)
                            : null;
                // When replicating more than one reference with no specified file and no target
                // identity, no single identity image is passed. modelPath is cleared and the
                // record is flagged per-reference instead.
                var identityPerReference = job.Replicate && job.References.Count > 1 && !specified && targetIdentity is null;
                if (identityPerReference) modelPath = null;
                var referenceFaceMayBeCovered = false;
                // Only as a last resort, when no identity was found and the job is not
                // per-reference, is a head resolved from the references. Its FaceMayBeCovered flag
                // is kept for contract preparation.
                if (modelPath is null && targetIdentity is null && !identityPerReference)
                {
                    var head = await run.owner.ResolveReferenceHeadAsync(job.References, job.Id, run.operation.Token, "参考图批量", strictIdentity);
                    if (head.IdentityPath is not null)
                    {
                        modelPath = head.IdentityPath;
                        referenceFaceMayBeCovered = head.FaceMayBeCovered;
                    }
                }
                var headless = modelPath is null && targetIdentity is null;
                // A head resolved from the references also yields Specified here, because it only
                // requires a non-null modelPath.
                record.ImageIdentitySource = specified
                    ? ModelPhotoIdentitySource.Specified
                    : targetIdentity is not null ? ModelPhotoIdentitySource.Extract
                    : modelPath is not null ? ModelPhotoIdentitySource.Specified
                        : ModelPhotoIdentitySource.Default;
                // IndexOf returns -1 if the identity path is not among the unit paths. Math.Max
                // clamps that to 0.
                record.ImageOutfitIdentityIndex = targetIdentity is null
                    ? 0 : Math.Max(0, Array.IndexOf(job.Unit.Paths.ToArray(), targetIdentity));
                record.ImageReplicatePose = job.Replicate;
                record.ImageGenerationCount = job.Count;
                record.ImageIdentityPerReference = identityPerReference;
                // Strict (non-replicate) jobs are stamped contract version 2 and replicate jobs 0.
                record.ReferenceBatchContractVersion = strictIdentity ? 2 : 0;
                record.ReferenceBatchAnchorPath = null;
                // The kind is "full-reference" when modelPath matches one of the reference files
                // according to SameReference. Otherwise a resolved head path that matches no
                // reference counts as "reference-face".
                record.ImageIdentitySourceKind = targetIdentity is not null
                    ? "target-person"
                    : string.IsNullOrWhiteSpace(modelPath) ? "headless"
                        : specified ? "specified"
                        : job.References.Any(path => SameReference(path, modelPath)) ? "full-reference" : "reference-face";
                // Both branches import the same assets. Only the non-replicate branch prepares a
                // photo contract before queueing.
                if (job.Replicate)
                {
                    await Task.Run(() => ImageTaskAssets.Import(
                        record, job.Unit.Paths, job.References, Array.Empty<string>(), modelPath, null, job.Count, Logger.Write, settings.Photo.Resolution, null));
                    run.EnsureCurrent();
                    run.c.QueueReferenceBatchRecord(record);
                }
                else
                {
                    await Task.Run(() => ImageTaskAssets.Import(
                        record, job.Unit.Paths, job.References, Array.Empty<string>(), modelPath, null, job.Count, Logger.Write, settings.Photo.Resolution, null));
                    run.EnsureCurrent();
                    // The contract copies the owner's current contract. It takes at most three
                    // existing target files and only the references that exist on disk.
                    var snapshot = run.owner.CapturePhotoContract(null) with
                    {
                        Targets = job.Unit.Paths.Where(File.Exists).Take(3).ToArray(),
                        References = job.References.Where(File.Exists).ToArray(),
                        ModelPath = modelPath,
                        Headless = headless,
                        Framings = run.c.BuildFramingPlan(job.Count).ToArray(),
                        CompleteOutfit = job.Unit.LookBoard,
                        LookBoard = job.Unit.LookBoard,
                        ShareSceneObservation = true
                    };
                    // Passes the covered-face and strict-identity flags computed above along with
                    // the run's cancellation token.
                    await run.owner.PreparePhotoContractRecordAsync(snapshot, record, run.operation.Token,
                        text => Logger.Write("参考图批量拍摄合同：" + text),
                        true, referenceFaceMayBeCovered, strictIdentity, false, null, null, null, null, null);
                    run.EnsureCurrent();
                    run.c.QueueReferenceBatchRecord(record);
                }
                // Counting happens last, so only records that were actually queued are counted.
                // Interlocked keeps increments from concurrent submissions from being lost.
                Interlocked.Increment(ref unitTotals[job.UnitIndex]);
                Interlocked.Increment(ref run.submitted);
            }
        }

        /// <summary>
        /// Closes a dialog with a Cancel result. Posting lets CloseOnUiThread be called from any
        /// thread.
        /// </summary>
        private sealed class DialogCancellation
        {
            public Window dialog;

            internal void CloseOnUiThread()
            {
                Dispatcher.UIThread.Post(CloseIfVisible);
            }

            internal void CloseIfVisible()
            {
                // Skips dialogs that are no longer shown, so repeated cancellation closes only
                // once.
                if (dialog.IsVisible)
                    dialog.Close(AppDialogResult.Cancel);
            }
        }

        /// <summary>
        /// Ties one style-preparation pass to the window, form and composer state it started from.
        /// Handlers cancel the pass's token, and EnsureCurrent turns any drift into
        /// OperationCanceledException.
        /// </summary>
        private sealed class PhotoStylePreparationScope
        {
            public MainWindow owner;
            public Control originalForm;
            public CancellationTokenSource preparation;
            public long generation;
            public long epoch;
            public (string, string, string, int?) session;
            public JobTaskKind kind;
            public ComposerViewModel c;
            public int mode;
            public PhotoStylePickerController controller;

            internal bool IsCurrent()
            {
                // Current only while this scope's token source is still the owner's active one and
                // is not cancelled. The batch window must be open and the window visible, and the
                // form must still be in a visual tree. Generation, epoch and session must be
                // unchanged, task kind and capture mode must match, and composer input must be
                // unlocked.
                return ReferenceEquals(owner.photoStylePreparation, preparation) &&
                       !preparation.IsCancellationRequested &&
                       !owner.photoBatchWindowClosed &&
                       owner.IsVisible &&
                       originalForm.GetVisualRoot() != null &&
                       generation == Interlocked.Read(ref owner.creationOperationGeneration) &&
                       epoch == Interlocked.Read(ref owner.photoBatchSessionEpoch) &&
                       session == PhotoBatchSession() &&
                       kind == c.TaskKind &&
                       mode == c.PhotoCaptureModeIndex &&
                       !c.IsComposerInputLocked;
            }

            internal void EnsureCurrent()
            {
                if (!IsCurrent())
                    throw new OperationCanceledException(preparation.Token);
            }

            /// <summary>
            /// ObjectDisposedException is swallowed, so cancelling after the source has been
            /// disposed does nothing.
            /// </summary>
            internal void Cancel()
            {
                try
                {
                    preparation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs args)
            {
                Cancel();
            }

            internal void OnComposerPropertyChanged(object? sender, PropertyChangedEventArgs args)
            {
                // Only task-kind or capture-mode changes cancel. Other properties, including the
                // input lock, are caught by IsCurrent instead.
                if (args.PropertyName is "TaskKind" or "PhotoCaptureModeIndex")
                    Cancel();
            }

            internal void StopControllerLater()
            {
                // Posts the stop to the UI thread. The controller may be null, in which case
                // nothing happens.
                Dispatcher.UIThread.Post(StopController);
            }

            internal void StopController()
            {
                controller?.Stop();
            }
        }

        private sealed class PhotoStyleChoiceMapper
        {
            public Dictionary<string, string> privateNames;

            internal PhotoStyleChoice ToChoice(PublicStyle s)
            {
                string? privateName = null;
                // privateName stays null when the dictionary is null, the style has no source id,
                // or the id is not a key.
                if (privateNames != null && s.SourceStyleId != null && privateNames.TryGetValue(s.SourceStyleId, out var name))
                    privateName = name;
                return new PhotoStyleChoice(s.PublicId, s.DisplayTitle, s.Summary, null, s, privateName);
            }
        }

        /// <summary>
        /// Draws the three fixed-action slots and redraws them when related composer properties
        /// change. changed must be the delegate that was subscribed, otherwise OnDetached's removal
        /// has no effect.
        /// </summary>
        private sealed class FixedActionSlotsView
        {
            public Grid slots;
            public ComposerViewModel c;
            public Expander root;
            public MainWindow owner;
            public Control form;
            public PropertyChangedEventHandler changed;

            internal void Rebuild()
            {
                // Every rebuild discards and recreates all slot controls, so handlers on old
                // buttons go away with them.
                slots.Children.Clear();
                var actions = c.CaptureFixedActions();
                root.Header = "固定动作 · " + c.PhotoFixedActionsSummary;
                for (var index = 0; index < 3; index++)
                {
                    // Slots are 1-based for ClearImageFixedAction and the manager dialog.
                    // Declaring slot inside the loop gives each button lambda its own value.
                    var slot = index + 1;
                    var assetPath = PhotoFixedActionCatalog.ResolveAssetPath(actions[index], null);
                    // Falls back to the placeholder label when the action id does not resolve in
                    // the catalog.
                    var label = PhotoFixedActionCatalog.TryResolve(actions[index], out var name, out _) ? name : "选择白模";
                    var choose = owner.Button("+ " + label, () => owner.ShowWhiteModelManagerAsync(form, slot));
                    choose.Name = "PhotoFixedActionChoose" + slot;
                    choose.FontSize = 11;
                    choose.Padding = new Thickness(4);
                    var column = Column(Text("动作 " + slot, 11, "#F2F3F5"));
                    if (assetPath != null)
                        column.Children.Add(owner.PhotoPreview(assetPath, 320, null, 85, true, false, false));
                    column.Children.Add(choose);
                    var clear = owner.Button("清空", () => c.ClearImageFixedAction(slot));
                    clear.Name = "PhotoFixedActionClear" + slot;
                    // With no resolvable asset there is no preview and no visible clear button.
                    clear.IsVisible = assetPath != null;
                    clear.FontSize = 11;
                    column.Children.Add(clear);
                    Grid.SetColumn(column, index);
                    slots.Children.Add(column);
                }
            }

            internal void OnComposerPropertyChanged(object? sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName is "ImageFixedAction1" or "ImageFixedAction2" or "ImageFixedAction3" or "PhotoFixedActionsSummary")
                    Rebuild();
            }

            internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
            {
                c.PropertyChanged -= changed;
            }
        }

        private sealed class WhiteModelManagerScope
        {
            public MainWindow owner;
            public Control form;
            public int targetSlot;

            /// <summary>
            /// Cancels only when the owner's white-model work exists and is running.
            /// </summary>
            internal void CancelWhiteModelWork()
            {
                if (owner.whiteModelWork?.Running ?? false)
                    owner.whiteModelWork.Stop.Cancel();
            }
        }

        private sealed partial class WhiteModelLibraryView
        {
            /// <summary>
            /// Modal state of the white-model picker. selected holds entry ids in the order they
            /// were checked, at most three.
            /// </summary>
            public bool open;
            public CancellationTokenSource modal;
            public (string, string, string, int?) session;
            public long epoch;
            public long generation;
            public WrapPanel library;
            public List<string> selected;
            public TextBlock status;
            public TextBlock selection;
            public Window window;
            public ComposerViewModel c;
            public bool libraryBusy;
            public Task libraryWork;
            public string source;
            public CheckBox consent;
            public ContentControl sourcePreview;
            public TextBox name;
            public ComboBox styles;
            public Button generate;
            public Button pick;
            public Button importActions;
            public Button downloadActions;
            public Button cancelWork;
            public ProgressBar progressBar;
            public WhiteModelManagerScope manager;

            internal bool IsCurrent()
            {
                // Same staleness idea as the preparation scope. It also fails once the picker is
                // closed or its modal token is cancelled.
                if (!open || modal.IsCancellationRequested || manager.owner.photoBatchWindowClosed)
                    return false;
                if (session != PhotoBatchSession())
                    return false;
                if (epoch != Interlocked.Read(ref manager.owner.photoBatchSessionEpoch) ||
                    generation != Interlocked.Read(ref manager.owner.creationOperationGeneration))
                    return false;
                return manager.form.GetVisualRoot() != null;
            }

            internal void RefreshLibrary()
            {
                // Rebuilds every card from the store and leaves selected untouched, so checks
                // survive a refresh.
                if (!IsCurrent()) return;
                library.Children.Clear();
                foreach (var entry in PhotoWhiteModelStore.List())
                {
                    var card = Column(manager.owner.PhotoPreview(entry.Path, 320, 100, 130, true, false, false));
                    card.Width = 150;
                    card.Margin = new Thickness(4);
                    var toggle = new CheckBox
                    {
                        Name = "WhiteModelSelect-" + entry.Id,
                        Content = entry.Name + " · " + entry.SourceLabel,
                        IsChecked = selected.Contains(entry.Id),
                        MaxWidth = 150
                    };
                    toggle.IsCheckedChanged += (_, _) =>
                    {
                        if (!IsCurrent()) return;
                        if (toggle.IsChecked == true && !selected.Contains(entry.Id))
                        {
                            // With three ids already selected, checking a fourth reverts the box.
                            // That revert re-enters this handler through the else branch, whose
                            // Remove finds nothing to remove.
                            if (selected.Count >= 3)
                            {
                                toggle.IsChecked = false;
                                status.Text = "最多选择 3 个，请先取消一个。";
                                return;
                            }
                            selected.Add(entry.Id);
                        }
                        else if (toggle.IsChecked != true)
                        {
                            selected.Remove(entry.Id);
                        }
                        // Shows the order of checked entries by name, or by id when the store no
                        // longer finds the entry.
                        selection.Text = "勾选顺序：" + string.Join(" → ", selected.Select(id => PhotoWhiteModelStore.Find(id)?.Name ?? id));
                    };
                    card.Children.Add(toggle);
                    // Built-in entries get no delete button.
                    if (!entry.BuiltIn)
                    {
                        var delete = manager.owner.Button("删除此白模", async () =>
                        {
                            if (!IsCurrent()) return;
                            // The dialog receives IsCurrent and the modal token. Only a Primary
                            // result counts as confirmation.
                            var confirmed = await AppDialogs.ShowAsync(window,
                                new AppDialogRequest("删除白模", "删除“" + entry.Name + "”？引用此白模的固定动作将清空。", AppDialogKind.Danger,
                                    "确认删除", null, "取消", null, null, "AppDialog", "AppDialogPrimary", "AppDialogCancel"),
                                IsCurrent, modal.Token) == AppDialogResult.Primary;
                            // Checked again because the picker may have gone stale while the
                            // dialog was open.
                            if (!IsCurrent() || !confirmed) return;
                            PhotoWhiteModelStore.Delete(entry.Id);
                            selected.Remove(entry.Id);
                            // Clears every slot that referred to the deleted entry, reading the
                            // composer's actions afresh on each pass.
                            for (var i = 0; i < 3; i++)
                            {
                                if (c.CaptureFixedActions()[i] == entry.Id)
                                    c.ClearImageFixedAction(i + 1);
                            }
                            c.RefreshActionLibraryState();
                            // Redraws the cards so the deleted entry disappears.
                            RefreshLibrary();
                        });
                        delete.FontSize = 11;
                        card.Children.Add(delete);
                    }
                    library.Children.Add(card);
                }
                selection.Text = "勾选顺序：" + string.Join(" → ", selected.Select(id => PhotoWhiteModelStore.Find(id)?.Name ?? id));
            }
        }
    }
