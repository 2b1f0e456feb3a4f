/*
 * Hosts a hidden 1×1 WebKit view inside an Avalonia control and feeds the media URLs it sees into
 * a DouyinMediaSniffer. Avalonia's native host calls CreateView, which builds the web view and
 * completes the ready task that InitializeAsync awaits. Navigate then injects an observer script
 * at document start, and the script posts each http(s) URL through the message bridge tagged with
 * the current generation number. That counter is bumped by Stop and Release and is checked by
 * Observe and EvaluateAsync, so results from an older page are dropped. Script helpers pull
 * embedded URLs, the video source and the title, and build Referer, User-Agent and Cookie headers
 * for a download.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using AIVideoStudio.Core.Services;
using Foundation;
using WebKit;

namespace AIVideoStudio.Mac.Platform;

internal sealed class MacDouyinWebSniffer : UserControl, IDisposable
{
    /// <summary>
    /// Must match the handler name the observer script calls postMessage on.
    /// </summary>
    private const string MessageHandler = "videoDownload";
    /// <summary>
    /// Observe drops bridged URLs longer than this.
    /// </summary>
    private const int MaxScriptUrlLength = 32768;
    /// <summary>
    /// Code for a cancelled load. Stop and each new navigation cancel the previous load, so Failed
    /// does not report this code.
    /// </summary>
    private const int NsUrlErrorCancelled = -999;
    /// <summary>
    /// Upper bound on each EvaluateAsync call, applied on top of the caller's token.
    /// </summary>
    private static readonly TimeSpan ScriptTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Reports URLs seen through fetch, XMLHttpRequest, resource-timing entries and media elements,
    /// and mutes any media it finds. It keeps a per-page set of reported URLs, skipping duplicates
    /// and capping the set at 4096 entries. __OWNER__ is replaced by the generation number. After
    /// pagehide it stops reporting, clears the polling timer and disconnects its observers.
    /// </summary>
    private const string ObserverScript = """
        (function(){
        'use strict';
        const owner='__OWNER__'; let active=true; const seen=new Set();
        function report(value){
         if(!active||!value)return;
         try{const url=new URL(String(value),location.href);if(!/^https?:$/.test(url.protocol)||seen.has(url.href))return;
         // Bound bridge memory and traffic on long-running or hostile pages.
         if(seen.size>=4096)return;seen.add(url.href);
         window.webkit.messageHandlers.videoDownload.postMessage({owner:owner,url:url.href});}catch(_){}
        }
        function media(){try{document.querySelectorAll('video,audio,source').forEach(v=>{
         report(v.currentSrc);report(v.src);if('muted' in v){v.muted=true;v.volume=0;}
         });}catch(_){}}
        try{const original=globalThis.fetch;globalThis.fetch=function(input){
         report(typeof input==='string'||input instanceof URL?input:input&&input.url);
         const result=original.apply(this,arguments);
         // Return the original promise, preserving fetch's result and rejection behavior.
         result.then(response=>{report(response&&response.url);},()=>{});return result;
        };}catch(_){}
        try{const open=XMLHttpRequest.prototype.open;XMLHttpRequest.prototype.open=function(method,url){
         report(url);this.addEventListener('loadend',()=>report(this.responseURL));return open.apply(this,arguments);
        };}catch(_){}
        let observer,mutation,timer;
        try{performance.getEntriesByType('resource').forEach(e=>report(e.name));
         observer=new PerformanceObserver(list=>list.getEntries().forEach(e=>report(e.name)));
         observer.observe({type:'resource',buffered:true});}catch(_){}
        try{mutation=new MutationObserver(media);mutation.observe(document.documentElement||document,{childList:true,subtree:true,attributes:true,attributeFilter:['src']});}catch(_){}
        document.addEventListener('loadedmetadata',media,true);document.addEventListener('volumechange',media,true);
        document.addEventListener('DOMContentLoaded',media,true);media();timer=setInterval(media,500);
        addEventListener('pagehide',()=>{active=false;clearInterval(timer);if(observer)observer.disconnect();if(mutation)mutation.disconnect();},{once:true});
        })();
        """;

    /// <summary>
    /// Optional sink for navigation failure messages.
    /// </summary>
    private readonly Action<string>? log;
    private readonly NativeHost host;
    /// <summary>
    /// Result of CreateView: true on success, an exception on failure, and cancelled by Dispose.
    /// Continuations run asynchronously, so awaiters do not resume inline inside CreateView.
    /// </summary>
    private readonly TaskCompletionSource<bool> ready;
    private WKWebView? view;
    /// <summary>
    /// Blank placeholder handed to the native host when web view creation fails.
    /// </summary>
    private NSView? failedSurface;
    private WKWebViewConfiguration? configuration;
    private WKUserContentController? controller;
    private Navigation? navigation;
    private PopupPolicy? popup;
    private Bridge? bridge;
    /// <summary>
    /// Its invariant decimal text is the owner tag in the injected script. Observe accepts only
    /// messages whose tag equals the current value.
    /// </summary>
    private long generation;
    private bool disposed;

    public DouyinMediaSniffer Sniffer { get; }
    public string? LastError { get; private set; }
    public string? CurrentPageUrl => view?.Url?.AbsoluteString;

    /// <summary>
    /// Only the Avalonia wrapper is built here; the web view itself is created later, when the
    /// native host asks for it. Being 1×1, not hit-testable and not focusable keeps it out of
    /// layout and input.
    /// </summary>
    internal MacDouyinWebSniffer(Action<string>? log = null)
    {
        ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Sniffer = new DouyinMediaSniffer();
        this.log = log;
        Name = "VideoDownloadNativeSniffer";
        Width = Height = 1;
        IsHitTestVisible = false;
        Focusable = false;
        host = new NativeHost(this);
        Content = host;
    }

    /// <summary>
    /// If creation failed, awaiting ready rethrows that error. The null check covers a view that
    /// was created and later released. The token cancels only the wait.
    /// </summary>
    public async Task InitializeAsync(CancellationToken token)
    {
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(disposed, this);
        await ready.Task.WaitAsync(token);
        if (view == null) throw new InvalidOperationException(LastError ?? "内置浏览器未能启动，请重试。");
    }

    /// <summary>
    /// The non-persistent data store keeps cookies and storage in memory for this view only. A zero
    /// autoplay policy lets media start without a click, so its sources get requested. On failure,
    /// the partly built objects are released and a plain NSView is returned, so the host still
    /// receives a handle.
    /// </summary>
    private IPlatformHandle CreateView()
    {
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(disposed, this);
        try
        {
            configuration = new WKWebViewConfiguration
            {
                WebsiteDataStore = WKWebsiteDataStore.NonPersistentDataStore,
                MediaTypesRequiringUserActionForPlayback = 0
            };
            controller = new WKUserContentController();
            configuration.UserContentController = controller;
            bridge = new Bridge(this);
            // Registered on the controller before the view is created from this configuration.
            controller.AddScriptMessageHandler(bridge, MessageHandler);
            view = new WKWebView(new CoreGraphics.CGRect(0, 0, 1, 1), configuration);
            navigation = new Navigation(this);
            popup = new PopupPolicy();
            view.NavigationDelegate = navigation;
            view.UIDelegate = popup;
            ready.TrySetResult(true);
            return new PlatformHandle(view.Handle, "NSView");
        }
        catch (Exception ex)
        {
            LastError = $"内置浏览器启动失败：{ex.Message}";
            ready.TrySetException(new InvalidOperationException(LastError, ex));
            Release();
            failedSurface = new NSView(new CoreGraphics.CGRect(0, 0, 1, 1));
            return new PlatformHandle(failedSurface.Handle, "NSView");
        }
    }

    /// <summary>
    /// Stop runs first to bump the generation. For example, if generation is 3, Stop makes it 4,
    /// the script is injected with owner '4', and messages still tagged '3' from the old page are
    /// ignored. Removing all user scripts ensures that only one observer is injected.
    /// </summary>
    public void Navigate(string url, VideoSite site)
    {
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(disposed, this);
        if (view == null || controller == null) throw new InvalidOperationException("内置浏览器尚未就绪。");
        Stop();
        LastError = null;
        Sniffer.Site = site;
        Sniffer.Reset();
        controller.RemoveAllUserScripts();
        using var source = new NSString(ObserverScript.Replace("__OWNER__", generation.ToString(CultureInfo.InvariantCulture)));
        using var script = new WKUserScript(source, WKUserScriptInjectionTime.AtDocumentStart, false);
        controller.AddUserScript(script);
        using var target = new NSUrl(url);
        using var request = new NSUrlRequest(target);
        view.LoadRequest(request);
    }

    /// <summary>
    /// Loading about:blank tears down the current page. Anything reported afterwards under the old
    /// tag fails the owner check in Observe.
    /// </summary>
    public void Stop()
    {
        Dispatcher.UIThread.VerifyAccess();
        generation++;
        view?.StopLoading();
        if (view != null)
        {
            using var url = new NSUrl("about:blank");
            using var request = new NSUrlRequest(url);
            view.LoadRequest(request);
        }
    }

    /// <summary>
    /// Called from the bridge for every posted message. A body that is not a dictionary, a stale
    /// owner tag or an oversized URL is dropped silently.
    /// </summary>
    private void Observe(WKScriptMessage message)
    {
        if (disposed || message.Body is not NSDictionary body) return;
        var owner = body["owner"]?.ToString();
        var raw = body["url"]?.ToString();
        if (owner != generation.ToString(CultureInfo.InvariantCulture)) return;
        if (raw != null && raw.Length <= MaxScriptUrlLength) Sniffer.Observe(raw);
    }

    /// <summary>
    /// Captures the generation before running the script. Errors from JavaScript become
    /// InvalidOperationException, and results that are not strings become null. Both caller
    /// cancellation and the 5-second deadline surface as OperationCanceledException.
    /// </summary>
    private async Task<string?> EvaluateAsync(string script, CancellationToken token)
    {
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(disposed, this);
        var expected = generation;
        if (view == null) return null;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(ScriptTimeout);
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var source = new NSString(script);
        // The native value is disposed inside the callback after its text is copied out.
        view.EvaluateJavaScript(source, (value, error) =>
        {
            using (value)
            {
                if (error != null) completion.TrySetException(new InvalidOperationException(error.LocalizedDescription));
                else completion.TrySetResult((value as NSString)?.ToString());
            }
        });
        // The native evaluation itself is not cancelled; a late callback only completes a task
        // nobody awaits.
        var result = await completion.Task.WaitAsync(deadline.Token);
        token.ThrowIfCancellationRequested();
        // A navigation, Stop or Release during the wait means the result belongs to an old page,
        // so it is reported as cancelled.
        if (disposed || expected != generation) throw new OperationCanceledException(token);
        return result;
    }

    public async Task ExtractPageStateAsync(CancellationToken token)
    {
        const string EmbeddedUrlScript = """
        (function(){try{let s='';
        try{if(window._ROUTER_DATA)s+=JSON.stringify(window._ROUTER_DATA);}catch(_){}
        for(const id of ['RENDER_DATA','__UNIVERSAL_DATA_FOR_REHYDRATION__']){try{const el=document.getElementById(id);if(el&&el.textContent)s+=id==='RENDER_DATA'?decodeURIComponent(el.textContent):el.textContent;}catch(_){}}
        s=s.replace(/\\u002F/gi,'/').replace(/\\\//g,'/');
        const matches=s.match(/https?:\/\/[^"'\s\\]+/g)||[];return matches.slice(0,200).join('\n');
        }catch(_){return '';}})()
        """;
        // A null result becomes empty, so nothing is observed.
        var urls = await EvaluateAsync(EmbeddedUrlScript, token) ?? "";
        foreach (var u in urls.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            Sniffer.Observe(u.Trim());
    }

    public async Task ReadVideoElementAsync(CancellationToken token)
    {
        const string VideoSourceScript = """
        (function(){const v=document.querySelector('video');return v?(v.currentSrc||v.src||''):'';})()
        """;
        var value = await EvaluateAsync(VideoSourceScript, token);
        // Blob URLs are skipped because they name object URLs that exist only inside the page.
        if (!string.IsNullOrWhiteSpace(value) && !value.StartsWith("blob:", StringComparison.OrdinalIgnoreCase))
            Sniffer.Observe(value);
    }

    /// <summary>
    /// Removes only the first matching site suffix. For example, "Cat - Suffix" with the suffix " -
    /// Suffix" becomes "Cat". An empty remainder yields null.
    /// </summary>
    public async Task<string?> ReadPageTitleAsync(CancellationToken token)
    {
        var title = await EvaluateAsync("document.title", token);
        if (string.IsNullOrWhiteSpace(title)) return null;
        foreach (var sfx in VideoSites.TitleSuffixes(Sniffer.Site))
        {
            if (title.EndsWith(sfx, StringComparison.Ordinal)) { title = title[..^sfx.Length].Trim(); break; }
        }
        return string.IsNullOrWhiteSpace(title) ? null : title;
    }

    /// <summary>
    /// Collects cookies from the view's own store that would apply to three contexts: the media
    /// URL, the current page and the site's home page. A later context overwrites an earlier value
    /// with the same cookie name.
    /// </summary>
    public async Task<Dictionary<string, string>> BuildDownloadHeadersAsync(
        string mediaUrl, CancellationToken token)
    {
        Dispatcher.UIThread.VerifyAccess();
        var expected = generation;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Referer"] = VideoSites.Referer(Sniffer.Site, CurrentPageUrl)
        };
        var userAgent = await EvaluateAsync("navigator.userAgent", token);
        if (!string.IsNullOrWhiteSpace(userAgent)) headers["User-Agent"] = userAgent;
        // The view may have been released while the user agent was being read.
        if (view == null) throw new OperationCanceledException(token);
        var cookies = new TaskCompletionSource<NSHttpCookie[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // This wait has only the caller's token; no timeout applies.
        view.Configuration.WebsiteDataStore.HttpCookieStore.GetAllCookies(array => cookies.TrySetResult(array));
        var storedCookies = await cookies.Task.WaitAsync(token);
        try
        {
            token.ThrowIfCancellationRequested();
            if (disposed || expected != generation) throw new OperationCanceledException(token);
            // A null CurrentPageUrl fails TryCreate below and is skipped.
            string[] contexts = [mediaUrl, CurrentPageUrl!, Sniffer.Site == VideoSite.TikTok ? "https://www.tiktok.com/" : "https://www.douyin.com/"];
            var cookieValues = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var context in contexts)
            {
                if (!Uri.TryCreate(context, UriKind.Absolute, out var uri)) continue;
                foreach (var c in storedCookies)
                {
                    var domain = c.Domain.TrimStart('.');
                    var path = string.IsNullOrEmpty(c.Path) ? "/" : c.Path;
                    // Prefix match on segment boundaries. For example, the path "/video" matches
                    // "/video" and "/video/1", but not "/videos".
                    var pathMatches = uri.AbsolutePath == path || uri.AbsolutePath.StartsWith(path, StringComparison.Ordinal)
                        && (path.EndsWith('/') || uri.AbsolutePath.Length > path.Length && uri.AbsolutePath[path.Length] == '/');
                    if (!(uri.Host.Equals(domain, StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)) || !pathMatches) continue;
                    // Secure cookies are sent only for https contexts.
                    if (c.IsSecure && uri.Scheme != Uri.UriSchemeHttps) continue;
                    // Expired cookies are skipped; session cookies have no expiry date and are
                    // kept.
                    if (c.ExpiresDate != null && c.ExpiresDate.SecondsSince1970 <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) continue;
                    cookieValues[c.Name] = c.Value;
                }
            }
            // Produces a header such as "a=1; b=2". The Cookie header is omitted when nothing
            // matched.
            if (cookieValues.Count > 0) headers["Cookie"] = string.Join("; ", cookieValues.Select(p => $"{p.Key}={p.Value}"));
            return headers;
        }
        finally
        {
            // Every native cookie wrapper is disposed, including when the generation check throws.
            foreach (var c in storedCookies) c.Dispose();
        }
    }

    /// <summary>
    /// Bumping the generation makes pending evaluations and header builds fail as cancelled.
    /// Delegates are detached before disposal so WebKit stops calling into them. Each field is
    /// nulled after disposal, so a repeated call only bumps the counter. Used by a failed
    /// CreateView, host destruction and Dispose.
    /// </summary>
    private void Release()
    {
        generation++;
        if (view != null)
        {
            view.StopLoading();
            view.NavigationDelegate = null;
            view.UIDelegate = null;
        }
        controller?.RemoveScriptMessageHandler(MessageHandler);
        controller?.RemoveAllUserScripts();
        view?.Dispose(); view = null;
        failedSurface?.Dispose(); failedSurface = null;
        navigation?.Dispose(); navigation = null;
        popup?.Dispose(); popup = null;
        bridge?.Dispose(); bridge = null;
        controller?.Dispose(); controller = null;
        configuration?.Dispose(); configuration = null;
    }

    /// <summary>
    /// Cancelling ready ends any pending InitializeAsync wait. Release also runs directly, in case
    /// the host never destroys its control.
    /// </summary>
    public void Dispose()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (disposed) return;
        disposed = true;
        ready.TrySetCanceled();
        Content = null;
        Release();
    }
    /// <summary>
    /// Ties the web view's lifetime to Avalonia creating and destroying the native control.
    /// </summary>
    private sealed class NativeHost : NativeControlHost
    {
        private readonly MacDouyinWebSniffer owner;
        public NativeHost(MacDouyinWebSniffer owner) { this.owner = owner; }
        protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent) => owner.CreateView();
        protected override void DestroyNativeControlCore(IPlatformHandle control) => owner.Release();
    }

    /// <summary>
    /// Forwards every script message to Observe.
    /// </summary>
    internal sealed class Bridge : WKScriptMessageHandler
    {
        private readonly MacDouyinWebSniffer owner;
        public Bridge(MacDouyinWebSniffer owner) => this.owner = owner;
        public override void DidReceiveScriptMessage(WKUserContentController controller, WKScriptMessage message) => owner.Observe(message);
    }

    internal sealed class Navigation : WKNavigationDelegate
    {
        private readonly MacDouyinWebSniffer owner;
        public Navigation(MacDouyinWebSniffer owner) { this.owner = owner; }

        /// <summary>
        /// Only http, https, about, data and blob navigations are allowed. Any other scheme, or a
        /// missing URL, is cancelled.
        /// </summary>
        public override void DecidePolicy(WKWebView webView, WKNavigationAction action, Action<WKNavigationActionPolicy> decisionHandler)
        {
            var scheme = action.Request.Url?.Scheme?.ToLowerInvariant();
            decisionHandler(scheme is "http" or "https" or "about" or "data" or "blob"
                ? WKNavigationActionPolicy.Allow : WKNavigationActionPolicy.Cancel);
        }

        public override void DidFailNavigation(WKWebView webView, WKNavigation navigation, NSError error)
            => Failed(error);

        public override void DidFailProvisionalNavigation(WKWebView webView, WKNavigation navigation, NSError error)
            => Failed(error);

        /// <summary>
        /// Records and logs the failure, except for cancellations.
        /// </summary>
        private void Failed(NSError error)
        {
            if (error.Code != NsUrlErrorCancelled)
            {
                owner.LastError = $"内置浏览器未能打开页面：{error.LocalizedDescription}";
                owner.log?.Invoke(owner.LastError);
            }
        }

        /// <summary>
        /// Only records the error; the page is not reloaded.
        /// </summary>
        public override void ContentProcessDidTerminate(WKWebView webView)
            => owner.LastError = "内置浏览器进程已退出，请重新开始下载。";
    }

    /// <summary>
    /// Refuses new windows and answers alerts, confirms (with false) and prompts (with null)
    /// immediately, so no page dialog waits on the hidden view.
    /// </summary>
    internal sealed class PopupPolicy : WKUIDelegate
    {
        public override WKWebView? CreateWebView(WKWebView webView, WKWebViewConfiguration configuration, WKNavigationAction action, WKWindowFeatures features) => null;
        public override void RunJavaScriptAlertPanel(WKWebView webView, string message, WKFrameInfo frame, Action completionHandler) => completionHandler();
        public override void RunJavaScriptConfirmPanel(WKWebView webView, string message, WKFrameInfo frame, Action<bool> completionHandler) => completionHandler(false);
        public override void RunJavaScriptTextInputPanel(WKWebView webView, string prompt, string defaultText, WKFrameInfo frame, Action<string?> completionHandler) => completionHandler(null);
    }
}
