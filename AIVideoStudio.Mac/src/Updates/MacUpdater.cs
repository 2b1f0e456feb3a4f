/*
 * Drives the native updater library from the UI thread. Check validates the feed address and the
 * install location, registers two callbacks with the library, and opens its update window. The
 * library consults the guard callback before each stage and reports through the event callback. A
 * deferred install sets the pending state, and a one-second timer then keeps offering a restart.
 * The most recently initialized instance is recorded as the native owner, and only that instance
 * can block exit.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia.Threading;

namespace AIVideoStudio.Mac.Updates;

/// <summary>Coordinates one native update flow with an active-task guard across the same boundary.</summary>
internal sealed class MacUpdater
{
    private const string Library = "libAIVideoUpdater.dylib";
    private static MacUpdater? nativeOwner;
    private readonly Func<bool> busy;
    private readonly Action<string> notify;
    private readonly Func<Task<bool>> confirmRestart;
    /// <summary>
    /// The callbacks are held in fields so the delegates handed to native code stay reachable and
    /// are not collected while the library may still call them.
    /// </summary>
    private readonly GuardCallback guardCallback;
    private readonly EventCallback eventCallback;
    private readonly MacUpdateSafety safety = new();
    private readonly DispatcherTimer pendingTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool pending;
    private bool confirming;
    private bool stopped;

    public MacUpdater(Func<bool> busy, Action<string> notify, Func<Task<bool>> confirmRestart)
    {
        this.busy = busy;
        this.notify = notify;
        this.confirmRestart = confirmRestart;
        // Returns 1 to allow and 0 to deny. Stage 0 needs only that no task is running; any other
        // stage also needs that no confirmation is outstanding. A stopped updater denies every
        // stage.
        guardCallback = stage => stopped || !(stage == 0 ? !busy() : safety.MayInstall(busy())) ? 0 : 1;
        eventCallback = (kind, text) =>
        {
            var message = Marshal.PtrToStringUTF8(text) ?? "更新未能完成，请重试或手动下载。";
            // The postponement is recorded at once on the calling thread, before the posted UI
            // work runs, so a guard call arriving in between already refuses to install.
            if (kind == 1) safety.Postpone();
            Dispatcher.UIThread.Post(() =>
            {
                if (stopped) return;
                notify(message);
                if (kind == 1) { pending = true; pendingTimer.Start(); }
                else { safety.Cancel(); pending = false; pendingTimer.Stop(); }
            });
        };
        pendingTimer.Tick += async (_, _) => await OfferPendingRestart();
    }

    /// <summary>
    /// True only for the owner, while a task runs or a confirmation is outstanding, and the library
    /// reports an install waiting.
    /// </summary>
    public bool BlocksExit => ReferenceEquals(nativeOwner, this) && !safety.MayInstall(busy()) && aiv_update_install_pending() != 0;

    public bool Check(string cloudBaseUrl)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (busy()) { notify("请先等待当前生成、提交及下载任务结束，再检查更新。"); return false; }
        var feed = MacUpdatePolicy.Feed(cloudBaseUrl, RuntimeInformation.ProcessArchitecture);
        if (feed == null) { notify("当前更新地址不可用于程序内更新。请配置有效的 HTTPS 服务地址，或手动下载。"); return false; }
        // Only a copy installed in an Applications folder may update itself.
        var bundlePath = Foundation.NSBundle.MainBundle.BundlePath;
        // Links are followed to their final target so the Applications check applies to where the
        // bundle really lives; a path that is not a link is kept as is.
        var realPath = new DirectoryInfo(bundlePath).ResolveLinkTarget(true)?.FullName ?? bundlePath;
        if (!MacUpdatePolicy.IsInstalledApplication(realPath, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)))
        { notify("请先将冒泡AI安装到「应用程序」后使用程序内更新。当前副本可使用手动下载。"); return false; }
        try
        {
            if (aiv_update_init(feed.AbsoluteUri, guardCallback, eventCallback) == 0)
            { notify("此副本尚未配置安全更新组件或更新公钥，请使用手动下载。"); return false; }
            nativeOwner = this;
            // With a deferred install waiting, a click resumes it through the restart offer
            // instead of starting a new check.
            if (pending) { _ = OfferPendingRestart(); return true; }
            if (aiv_update_check() == 0) { notify("暂时无法打开更新窗口，请稍后重试或手动下载。"); return false; }
            notify("已打开程序内更新窗口，可查看更新说明、下载并确认重启安装。");
            return true;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        { notify("此副本的更新组件不可用，请使用手动下载。"); return false; }
    }

    private async Task OfferPendingRestart()
    {
        // The confirming flag stops a timer tick from opening a second prompt while the first is
        // still awaited.
        if (!pending || busy() || confirming || stopped) return;
        confirming = true;
        pendingTimer.Stop();
        try
        {
            // Declining leaves pending set with the timer stopped, so only a later Check brings
            // the offer back.
            if (!await confirmRestart())
            { notify("更新已暂缓。准备好后点击「检查更新」继续安装。"); return; }
            if (!safety.ConfirmResume(busy()))
            { notify("有新任务开始，已暂缓安装。请等待任务结束。"); pendingTimer.Start(); return; }
            if (aiv_update_resume() == 0)
            { safety.Postpone(); notify("暂时无法继续安装。请重试检查更新或手动下载。"); return; }
            pending = false;
            pendingTimer.Stop();
        }
        finally { confirming = false; }
    }

    public void Stop()
    {
        stopped = true;
        pendingTimer.Stop();
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GuardCallback(int stage);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void EventCallback(int kind, IntPtr message);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int aiv_update_init([MarshalAs(UnmanagedType.LPUTF8Str)] string feed, GuardCallback guard, EventCallback notify);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int aiv_update_check();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int aiv_update_resume();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int aiv_update_install_pending();
}
