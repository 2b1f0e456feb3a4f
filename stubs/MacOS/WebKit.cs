// Stands in for macOS WebKit (WKWebView and its configuration, user scripts, script message
// handlers, navigation and UI delegates, cookie store). A plain stand-in: there is no web engine
// on this host, so a web page load asks the navigation delegate for its policy and then reports
// a failed provisional navigation; about: pages load; scripts report an error; the cookie store
// of a non-persistent data store holds no cookies.
using AppKit;
using CoreGraphics;
using Foundation;

namespace WebKit;

public enum WKNavigationActionPolicy
{
    Cancel = 0,
    Allow = 1
}

[Flags]
public enum WKAudiovisualMediaTypes : ulong
{
    None = 0,
    Audio = 1,
    Video = 2,
    All = ulong.MaxValue
}

public enum WKUserScriptInjectionTime
{
    AtDocumentStart = 0,
    AtDocumentEnd = 1
}

public sealed class WKHttpCookieStore : NSObject
{
    private readonly List<NSHttpCookie> cookies = [];

    public void GetAllCookies(Action<NSHttpCookie[]> completionHandler)
    {
        NSHttpCookie[] copy;
        lock (cookies) copy = [.. cookies];
        // The handler runs at once on the calling thread, where WebKit calls it back later on the
        // main thread.
        completionHandler(copy);
    }
}

public sealed class WKWebsiteDataStore : NSObject
{
    private WKWebsiteDataStore() { }
    public static WKWebsiteDataStore NonPersistentDataStore => new();
    public WKHttpCookieStore HttpCookieStore { get; } = new();
}

public sealed class WKUserScript : NSObject
{
    public WKUserScript(NSString source, WKUserScriptInjectionTime injectionTime, bool isForMainFrameOnly)
    {
        Source = source.ToString();
        InjectionTime = injectionTime;
        IsForMainFrameOnly = isForMainFrameOnly;
    }

    public string Source { get; }
    public WKUserScriptInjectionTime InjectionTime { get; }
    public bool IsForMainFrameOnly { get; }
}

public sealed class WKScriptMessage : NSObject
{
    public WKScriptMessage(string name, NSObject body)
    {
        Name = name;
        Body = body;
    }

    public string Name { get; }
    public NSObject Body { get; }
}

public abstract class WKScriptMessageHandler : NSObject
{
    public abstract void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message);
}

public sealed class WKUserContentController : NSObject
{
    private readonly Dictionary<string, WKScriptMessageHandler> handlers = new(StringComparer.Ordinal);
    private readonly List<WKUserScript> scripts = [];

    /// <summary>
    /// A second handler under the same name replaces the first here, where WebKit raises an
    /// exception for a name already in use; added user scripts are kept but never run.
    /// </summary>
    public void AddScriptMessageHandler(WKScriptMessageHandler handler, string name) => handlers[name] = handler;
    public void RemoveScriptMessageHandler(string name) => handlers.Remove(name);
    public void AddUserScript(WKUserScript script) => scripts.Add(script);
    public void RemoveAllUserScripts() => scripts.Clear();
}

public sealed class WKWebViewConfiguration : NSObject
{
    /// <summary>
    /// The default here is a non-persistent store, while WebKit's configuration defaults to the
    /// default persistent store.
    /// </summary>
    public WKWebsiteDataStore WebsiteDataStore { get; set; } = WKWebsiteDataStore.NonPersistentDataStore;
    public WKAudiovisualMediaTypes MediaTypesRequiringUserActionForPlayback { get; set; } = WKAudiovisualMediaTypes.All;
    public WKUserContentController UserContentController { get; set; } = new();
}

public sealed class WKNavigation : NSObject { }

public sealed class WKFrameInfo : NSObject { }

public sealed class WKWindowFeatures : NSObject { }

public sealed class WKNavigationAction : NSObject
{
    public WKNavigationAction(NSUrlRequest request) => Request = request;
    public NSUrlRequest Request { get; }
}

public abstract class WKNavigationDelegate : NSObject
{
    public virtual void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction, Action<WKNavigationActionPolicy> decisionHandler) => decisionHandler(WKNavigationActionPolicy.Allow);
    public virtual void DidFailNavigation(WKWebView webView, WKNavigation navigation, NSError error) { }
    public virtual void DidFailProvisionalNavigation(WKWebView webView, WKNavigation navigation, NSError error) { }
    public virtual void ContentProcessDidTerminate(WKWebView webView) { }
}

public abstract class WKUIDelegate : NSObject
{
    public virtual WKWebView? CreateWebView(WKWebView webView, WKWebViewConfiguration configuration, WKNavigationAction navigationAction, WKWindowFeatures windowFeatures) => null;
    public virtual void RunJavaScriptAlertPanel(WKWebView webView, string message, WKFrameInfo frame, Action completionHandler) => completionHandler();
    public virtual void RunJavaScriptConfirmPanel(WKWebView webView, string message, WKFrameInfo frame, Action<bool> completionHandler) => completionHandler(false);
    public virtual void RunJavaScriptTextInputPanel(WKWebView webView, string prompt, string defaultText, WKFrameInfo frame, Action<string?> completionHandler) => completionHandler(null);
}

public class WKWebView : NSView
{
    private const long NSUrlErrorCannotConnectToHost = -1004;
    private long loads;

    public WKWebView(CGRect frame, WKWebViewConfiguration configuration) : base(frame) => Configuration = configuration;

    public WKWebViewConfiguration Configuration { get; }
    public WKNavigationDelegate? NavigationDelegate { get; set; }
    public WKUIDelegate? UIDelegate { get; set; }
    public NSUrl? Url { get; private set; }

    public WKNavigation? LoadRequest(NSUrlRequest request)
    {
        var load = ++loads;
        var navigation = new WKNavigation();
        var context = SynchronizationContext.Current;
        // With no SynchronizationContext the delegate calls run before LoadRequest returns, while
        // WebKit calls back only after it has returned.
        void Later(Action action) { if (context is null) action(); else context.Post(_ => action(), null); }
        var decide = NavigationDelegate;
        void Decided(WKNavigationActionPolicy policy)
        {
            if (policy != WKNavigationActionPolicy.Allow || load != loads) return;
            Url = request.Url;
            // An about: load ends here with no further delegate call, where WebKit would go on to
            // report the navigation committing and finishing.
            if (request.Url.Scheme is "about" or "data") return;
            var error = new NSError("NSURLErrorDomain", NSUrlErrorCannotConnectToHost, "No web engine (WebKit) is available on this host.");
            Later(() => { if (load == loads) NavigationDelegate?.DidFailProvisionalNavigation(this, navigation, error); });
        }
        if (decide is null) Decided(WKNavigationActionPolicy.Allow);
        else Later(() => decide.DecidePolicy(this, new WKNavigationAction(request), Decided));
        return navigation;
    }

    public void StopLoading() => loads++;

    public void EvaluateJavaScript(NSString javascript, Action<NSObject?, NSError?> completionHandler)
        => completionHandler(null, new NSError("WKErrorDomain", 4, "No script engine (WebKit) is available on this host."));
}
