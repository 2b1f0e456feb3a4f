/*
 * These MainWindow members load reference inputs (a long reference video, folders of batch or
 * reference photos) and resolve style-shoot references and Qianchuan access for the current cloud
 * session. Each async flow captures the PhotoBatchSession() tuple and an epoch counter before
 * awaiting. It compares them again afterwards, and on a mismatch it either drops the result or
 * throws OperationCanceledException. UI-facing state such as vm.StatusBar, the composer and
 * navigation is updated only after these checks pass.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AIVideoStudio.App;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static AIVideoStudio.App.Services;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The video preparation and the probe share one 15-minute token. The existing long-video
    /// reference is reset only after both succeed, so a failed or cancelled preparation leaves the
    /// current reference untouched.
    /// </summary>
    private async Task LongVideoReferencePickAndAnalyzeAsync()
    {
        // When LongVideoReferencePicker is set, it replaces the default picker. A null path means
        // nothing was chosen.
        var path = LongVideoReferencePicker != null
            ? await LongVideoReferencePicker()
            : await picker.PickVideoAsync();
        if (path is null) return;
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(15));
        vm.StatusBar = "正在准备长视频参考…";

        var staging = Path.Combine(AppPaths.RootDirectory, "long-video-source");
        // Preparation runs off the UI thread, and ConfigureAwait(true) resumes on the calling
        // context, so the later vm and longVideo updates happen there.
        var prepared = await Task.Run(() => ReferenceVideoPreparation.PrepareAsync(path, staging, 0, default(VideoTimestampRepairMode), Logger.Write, cts.Token), cts.Token)
            .ConfigureAwait(true);
        cts.Token.ThrowIfCancellationRequested();

        var info = await Task.Run(() => MediaProbe.Probe(prepared.Path), cts.Token).ConfigureAwait(true);
        // Bumping the version and cancelling the previous analysis token mark any in-flight
        // analysis of the old video as stale. Cancel can throw on a disposed source, which the
        // empty catch ignores.
        longVideoAnalysisVersion++;
        try { longVideoAnalysisCts?.Cancel(); } catch { }
        longVideoAnalysisCts = null;
        DetachLongVideoWatch();
        longVideo.ResetForReferenceVideoChange();
        longVideo.SetReferenceVideo(prepared.Path);
        // Negative probe sizes are clamped before the uint cast; for example, -1 becomes 0 instead
        // of wrapping to 4294967295.
        longVideo.SetReferenceDuration(TimeSpan.FromSeconds(info.DurationSeconds),
            (uint)Math.Max(0, info.Width), (uint)Math.Max(0, info.Height));
        vm.StatusBar = $"参考视频已准备：{longVideo.ReferenceVideoDurationLabel}";
        RefreshLongVideoUi();
        RefreshLongVideoPriceAsync();
    }

    /// <summary>
    /// True only while the batch window is open, the same composer instance is still current, the
    /// session tuple and epoch are unchanged, and the form, when given, is still attached to a
    /// top-level.
    /// </summary>
    private bool CurrentPhotoWorkflowInput(Control? form, AIVideoStudio.App.ViewModels.ComposerViewModel composer, (string Base, string Account, string Sub, int? Id) session, long epoch) =>
        !photoBatchWindowClosed && ReferenceEquals(vm.Composer, composer) && session == PhotoBatchSession()
        && epoch == Interlocked.Read(ref photoBatchSessionEpoch) && (form is null || TopLevel.GetTopLevel(form) is not null);

    /// <summary>
    /// Returns at once while a directory pick is running or composer input is locked.
    /// </summary>
    private async Task PickReferenceBatchDirectoryAsync(Control? form)
    {
        var composer = vm.Composer;
        if (photoDirectoryPicking || composer.IsComposerInputLocked) return;
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var session = PhotoBatchSession();
        var directory = await (CreationDirectoryPicker ?? picker.PickFolderAsync)();
        // A pick that returns after the session or the form went away is discarded.
        if (directory is null || session != PhotoBatchSession() || epoch != Interlocked.Read(ref photoBatchSessionEpoch)
            || (form is not null && TopLevel.GetTopLevel(form) is null)) return;
        // Every image directly in the folder is one reference; SetReferenceBatch reports an empty
        // folder.
        composer.SetReferenceBatch(PhotoBatchDirectory.Scan(directory, true).SelectMany(unit => unit.Paths).ToArray());
    }

    /// <summary>
    /// A suppliedDirectory skips the folder dialog. The finally block runs on every exit, including
    /// the early returns, so the catalog-preparation state and the photoDirectoryPicking flag are
    /// always cleared.
    /// </summary>
    private async Task PickAndLoadBatchPhotoDirectoryAsync(Control? form, string? suppliedDirectory = null)
    {
        var composer = vm.Composer;
        if (photoDirectoryPicking || composer.IsComposerInputLocked) return;
        photoDirectoryPicking = true;
        var generation = Interlocked.Read(ref creationOperationGeneration);
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        var session = PhotoBatchSession();
        var kind = composer.TaskKind;
        // The flat mode is captured before the await, so the scan uses the mode that was set when
        // the pick started.
        var flat = composer.IsProductPhoto;
        try
        {
            var directory = suppliedDirectory ?? await (CreationDirectoryPicker ?? picker.PickFolderAsync)();
            if (!CurrentPhotoWorkflowInput(form, composer, session, epoch) || directory is null) return;
            // The total starts at 0 and is updated with the unit count once the scan finishes.
            composer.BeginPhotoBatchCatalogPreparation(0);
            composer.AdvancePhotoBatchCatalogPreparation(0, 0, "正在扫描批量图片目录…");
            var units = await Task.Run(() => PhotoBatchDirectory.Scan(directory, flat));
            if (!CurrentPhotoWorkflowInput(form, composer, session, epoch)) return;
            composer.AdvancePhotoBatchCatalogPreparation(units.Count, units.Count,
                $"已识别 {units.Count} 个批量任务");
            // An empty scan throws, so the catch shows a message that depends on the flat mode.
            if (units.Count == 0) throw new InvalidOperationException(flat
                ? "目录中没有图片，请把平铺图放在该目录内。"
                : "目录中没有子目录，请按每款一个子目录整理服装参考。");
            composer.SetPhotoBatch(units);
            vm.StatusBar = $"已列出 {units.Count} 个批量任务，请勾选需要生成的内容。";
        }
        catch (Exception ex)
        {
            // A failure is reported only if this workflow is still current, so a stale error
            // cannot overwrite the status of a newer session.
            if (CurrentPhotoWorkflowInput(form, composer, session, epoch))
                vm.StatusBar = "目录选择失败：" + ex.Message;
        }
        finally
        {
            composer.EndPhotoBatchCatalogPreparation();
            photoDirectoryPicking = false;
        }
    }

    /// <summary>
    /// Calls are serialized by qianchuanAccessGate. If settingsLifetime is cancelled while waiting,
    /// the exception propagates before the try, so no Release happens for a gate that was never
    /// acquired. When the user is not signed in, or the request fails, access is applied as false;
    /// a cancelled request returns false without changing state.
    /// </summary>
    private async Task<bool> QianchuanAllowedAsync()
    {
        var startedSession = PhotoBatchSession();
        var startedEpoch = Interlocked.Read(ref qianchuanAccessEpoch);
        await qianchuanAccessGate.WaitAsync(settingsLifetime.Token);
        try
        {
            var scope = PhotoBatchSession();
            // The session or qianchuanAccessEpoch may have changed while waiting for the gate. In
            // that case the result is discarded.
            if (startedSession != scope || startedEpoch != Interlocked.Read(ref qianchuanAccessEpoch))
                return false;
            qianchuanAccessScope = startedSession;
            bool allowed = false;
            if (CloudIdentity.IsSignedIn(Services.Settings))
            {
                var settings = CloneCurrentSettings();
                // The account token is preferred, and the subaccount token is used when it is
                // blank.
                var token = string.IsNullOrWhiteSpace(settings.CloudAccountToken)
                    ? settings.CloudSubaccountToken : settings.CloudAccountToken;
                try
                {
                    var client = new CloudEntitlementsClient(Services.HttpClient,
                        Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL") ?? settings.CloudBaseUrl,
                        token ?? "", Logger.Write);
                    allowed = await client.QianchuanAsync(settingsLifetime.Token);
                }
                catch (OperationCanceledException) { return false; }
                catch (Exception ex) { Logger.Write("千川权限读取失败：" + ex.Message); }
            }
            // This is checked again after the network await, so a stale answer never changes
            // qianchuanAllowed or the navigation.
            if (startedEpoch != Interlocked.Read(ref qianchuanAccessEpoch)
                || startedSession != PhotoBatchSession()) return false;
            qianchuanAllowed = allowed;
            RebuildNavigation();
            if (!allowed) qianchuanView?.Revoke();
            return allowed;
        }
        finally
        {
            qianchuanAccessGate.Release();
        }
    }

    /// <summary>
    /// Current runs before the work, inside StyleShootPreparation as a callback, and after it. A
    /// session change therefore surfaces as OperationCanceledException, the same as a user cancel.
    /// </summary>
    private async Task<StyleShootReference> BuildStyleShootReferenceAsync(
        StyleShootSelection selection, CancellationToken token)
    {
        var session = PhotoBatchSession();
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        void Current()
        {
            token.ThrowIfCancellationRequested();
            if (session != PhotoBatchSession() || epoch != Interlocked.Read(ref photoBatchSessionEpoch))
                throw new OperationCanceledException(token);
        }
        Current();
        var settings = CloneCurrentSettings();
        // The base URL is forced to the captured session's base, so the account scope matches the
        // session being checked.
        settings.CloudBaseUrl = session.Base;
        var accountScope = DetailProductionAnalysisService.GetAccountScope(settings);
        // Preparation files live under a folder per account scope. An empty scope stops the call
        // here.
        if (string.IsNullOrEmpty(accountScope))
            throw new InvalidOperationException("请先登录再准备风格拍摄。");
        var library = new CloudStyleLibraryClient(StyleLibraryHttpClient ?? Services.HttpClient,
            session.Base, session.Account ?? "",
            Path.Combine(AppPaths.RootDirectory, "style-library-cache"));
        var result = await new StyleShootPreparation(CurrentStyleMakeupStore(),
            Path.Combine(AppPaths.RootDirectory, "style-shoot-preparation", accountScope),
            Current, CloudAdmin.IsSignedInAsAdmin(settings)).ResolveAsync(library, selection, token);
        Current();
        return result;
    }

    /// <summary>
    /// Public styles are matched by PublicId in the public list, or in the manage list for admins,
    /// and a missing style returns null. Private styles are fetched by id. Any other failure falls
    /// back to the locally saved asset for private styles and to null for public ones.
    /// </summary>
    private async Task<StyleMakeupAsset?> ResolveSavedStyleShootMakeupAsync(
        PhotoStyleReference reference, CancellationToken token)
    {
        if (reference is null) return null;
        var session = PhotoBatchSession();
        var epoch = Interlocked.Read(ref photoBatchSessionEpoch);
        void Current()
        {
            token.ThrowIfCancellationRequested();
            if (session != PhotoBatchSession() || epoch != Interlocked.Read(ref photoBatchSessionEpoch))
                throw new OperationCanceledException(token);
        }

        var store = CurrentStyleMakeupStore();
        var settings = CloneCurrentSettings();
        settings.CloudBaseUrl = session.Base;
        var accountScope = DetailProductionAnalysisService.GetAccountScope(settings);
        var preparationRoot = Path.Combine(AppPaths.RootDirectory, "style-shoot-preparation", accountScope);
        var signedInAdmin = CloudAdmin.IsSignedInAsAdmin(settings);
        var library = new CloudStyleLibraryClient(StyleLibraryHttpClient ?? Services.HttpClient,
            session.Base, session.Account ?? "",
            Path.Combine(AppPaths.RootDirectory, "style-library-cache"));
        StyleShootSelection selection;
        try
        {
            if (reference.IsPublic)
            {
                var publicStyle = signedInAdmin
                    ? await library.PublicManageAsync(token) : await library.PublicListAsync(token);
                Current();
                var style = publicStyle.FirstOrDefault(item => item.PublicId == reference.StyleId);
                if (style is null) return null;
                selection = StyleShootSelection.Of(style);
            }
            else
            {
                var privateStyle = await library.GetAsync(reference.StyleId, token);
                Current();
                selection = StyleShootSelection.Of(privateStyle);
            }
            return await new StyleShootPreparation(store, preparationRoot, Current, signedInAdmin)
                .ResolveSavedMakeupAsync(library, selection, token);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // If the session went stale while waiting, this throws instead of returning a local
            // asset for the wrong session.
            Current();
            Logger.Write("固定妆发同步失败，保留本机已保存资产：" + ex.Message);
            return reference.IsPublic ? null : store.Get(reference.StyleId);
        }
    }
}
