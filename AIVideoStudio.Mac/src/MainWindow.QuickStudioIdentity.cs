/*
 * Decides which identity a quick-studio shot uses: an outfit try-on when the product images
 * contain a detectable face, otherwise a look picked from the library. EnsureIdentityForShotAsync
 * runs before a shot: it resolves any style-shoot reference, then asks MaterialsHaveFaceAsync,
 * which caches its answer on the owner window keyed by a fingerprint of the image paths. Picker
 * results are applied only if the session is still active and editable and the owner's creation
 * and model generation counters are unchanged since the picker opened. Dispose cancels Lifetime
 * and detaches the session's event handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using SkiaSharp;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class QuickStudioSession : IDisposable
    {
        private async Task<bool> MaterialsHaveFaceAsync()
        {
            var paths = Composer.AllImagePaths.Where(File.Exists).ToArray();
            string? fingerprint = MainWindow.QuickStudioMaterialFingerprint(Composer.AllImagePaths);
            // With no existing image or no fingerprint the materials count as having a face, so a
            // face check that cannot run does not by itself force the picker.
            if (paths.Length == 0 || fingerprint == null) return true;
            // Cache hit: same fingerprint as the last check and a stored answer, so the detector
            // is not run again.
            if (fingerprint == owner.quickStudioFaceFingerprint && owner.quickStudioMaterialsHaveFace is { } known) return known;
            // Materials changed: the previously confirmed face fingerprint no longer applies.
            owner.quickStudioConfirmedFaceFingerprint = "";
            var result = await Task.Run(() =>
            {
                var locator = HeadCrop.Faces;
                // The tuple's first item is the answer returned; the second says whether a face
                // was actually seen. Without a detector the answer is yes, but the confirmed
                // fingerprint stays empty.
                if (locator == null) return (true, false);
                var materials = paths;
                try
                {
                    // Any stops at the first image with a located face; with three images and a
                    // face in the second, the third is never scanned.
                    bool found = materials.Any(path => locator.Locate(path).Count > 0);
                    return (found, found);
                }
                catch { return (true, false); } // detector trouble keeps the prior behavior rather than manufacturing a blocking prompt
            }, Lifetime.Token).ConfigureAwait(true);
            Lifetime.Token.ThrowIfCancellationRequested();
            // If the session ended or the image set changed during detection, the result belongs
            // to old materials, so it is thrown away as a cancellation instead of being cached.
            if (!Active || fingerprint != MainWindow.QuickStudioMaterialFingerprint(Composer.AllImagePaths)) throw new OperationCanceledException(Lifetime.Token);
            owner.quickStudioFaceFingerprint = fingerprint;
            owner.quickStudioMaterialsHaveFace = result.Item1;
            // Only a detected face arms the confirmed fingerprint.
            owner.quickStudioConfirmedFaceFingerprint = result.Item2 ? fingerprint : "";
            return result.Item1;
        }

        // Goods that show a face go out as an outfit try-on; otherwise the user must
        // pick a library look for this shot before it can start.
        private async Task<bool> EnsureIdentityForShotAsync()
        {
            if (!Active || !Editable) return false;
            // A library look that is already chosen, with identity and appearance image in place,
            // needs no face check.
            if (owner.quickStudioIdentity == "library" && Composer.IsImageIdentitySpecified && Composer.HasAppearanceImage) return true;
            StyleShootSelection? style = Composer.ActiveStyleShootSelection;
            if (style != null)
            {
                var resolved = await owner.BuildStyleShootReferenceAsync(style, Lifetime.Token).ConfigureAwait(true);
                if (!Active || !Editable) return false;
                // Active and Editable are rechecked because the session can end while the
                // reference is being built.
                submissionReference = resolved;
            }
            // A missing detector also makes MaterialsHaveFaceAsync return true, so the second test
            // sends that case to the picker instead of an outfit try-on.
            if (await MaterialsHaveFaceAsync().ConfigureAwait(true) && HeadCrop.Faces != null)
            {
                owner.quickStudioIdentity = "outfit";
                // Mode index 0 goes with outfit and 1 with library throughout this class.
                Composer.ImageIdentityModeIndex = 0;
                Composer.ClearAppearanceImage();
                Notify();
                return true;
            }
            Message = "商品图没有人脸，请选择模特后再拍摄";
            Notify();
            // Both generations are snapshotted before the picker opens; if either moves while it
            // is open, the pick is treated as stale and discarded.
            long creationGeneration = Interlocked.Read(ref owner.creationOperationGeneration);
            long modelGeneration = Interlocked.Read(ref owner.modelSessionGeneration);
            // A CreationIdentityPicker on the owner, when set, is used instead of
            // PickLibraryIdentityAsync.
            var pickerSecond = owner.CreationIdentityPicker is { } anchoredPick ? await anchoredPick().ConfigureAwait(true) : await owner.PickLibraryIdentityAsync().ConfigureAwait(true);
            if (!Active
                || creationGeneration != Interlocked.Read(ref owner.creationOperationGeneration)
                || modelGeneration != Interlocked.Read(ref owner.modelSessionGeneration)
                || pickerSecond is not { } look
                || !Editable)
            {
                Message = "已取消拍摄：没有选择人物";
                Notify();
                return false;
            }
            owner.quickStudioIdentity = "library";
            // A library pick takes the owner's current library model id and clears any
            // auto-matched model path.
            owner.quickStudioModelId = owner.libraryIdentityModelId;
            owner.quickStudioAutoModelPath = null;
            Composer.ImageIdentityModeIndex = 1;
            Composer.SetAppearanceImagePath(look.Item1, look.Item2);
            Message = "";
            Notify();
            return true;
        }

        public async Task ChooseModel()
        {
            if (!Editable) return;
            long creationGeneration = Interlocked.Read(ref owner.creationOperationGeneration);
            long modelGeneration = Interlocked.Read(ref owner.modelSessionGeneration);
            var picked = owner.CreationIdentityPicker is { } anchoredPick ? await anchoredPick().ConfigureAwait(true) : await owner.PickLibraryIdentityAsync().ConfigureAwait(true);
            // Same staleness checks as the shot path, but a rejected or cancelled pick here leaves
            // state and message untouched.
            if (Active
                && creationGeneration == Interlocked.Read(ref owner.creationOperationGeneration)
                && modelGeneration == Interlocked.Read(ref owner.modelSessionGeneration)
                && picked is { } look
                && Editable)
            {
                owner.quickStudioIdentity = "library";
                owner.quickStudioAutoModelPath = null;
                owner.quickStudioModelId = owner.libraryIdentityModelId;
                Composer.ImageIdentityModeIndex = 1;
                Composer.SetAppearanceImagePath(look.Item1, look.Item2);
                SetMessage("");
            }
        }

        public void UseOutfit()
        {
            if (!Editable) return;
            // Switches to outfit without checking the materials for a face.
            owner.quickStudioIdentity = "outfit";
            owner.quickStudioAutoModelPath = null;
            Composer.ImageIdentityModeIndex = 0;
            Composer.ClearAppearanceImage();
            SetMessage("");
        }

        public async Task UseAuto(StyleStudioCard card)
        {
            if (!Editable) return;
            owner.quickStudioIdentity = "auto";
            // Only the mode is set here; the actual model matching is left to MatchModel.
            await MatchModel(card).ConfigureAwait(true);
        }

        // Cancels only the job this session owns.
        public void Cancel()
        {
            if (Active && Job is { CanCancelLocally: true } job) owner.vm.Cancel(job);
        }

        public async Task Recover()
        {
            if (!Active || Job is not { CanRecoverImageShots: true } job) return;
            // Active is passed as a callback so recovery can check whether the session is still
            // live while it runs.
            await owner.vm.RecoverImageShotsAsync(job, Lifetime.Token, () => Active, true);
        }

        public void Dispose()
        {
            if (disposed) return;
            // The flag makes repeated Dispose calls do nothing; cancelling Lifetime makes awaits
            // using its token observe cancellation.
            disposed = true;
            Lifetime.Cancel();
            Composer.PropertyChanged -= ComposerChanged;
            owner.vm.Jobs.CollectionChanged -= JobsChanged;
            AIVideoStudio.App.Services.SettingsChanged -= SettingsChanged;
            if (observedJob != null) observedJob.PropertyChanged -= JobChanged;
            if (observedFeedback != null) observedFeedback.PropertyChanged -= JobChanged;
            // Dropping Changed releases every remaining subscriber.
            Changed = null;
        }
    }
}
