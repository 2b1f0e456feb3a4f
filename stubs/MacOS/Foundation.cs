// Stands in for macOS Foundation: NSObject (identity, key-value observing, Dispose), NSString,
// NSUrl, NSUrlRequest, NSDictionary, NSError, NSDate, NSHttpCookie, NSBundle, NSThread,
// NSNotificationCenter and NSAutoreleasePool. Only the members the program's Platform/Updates
// files call. There is no Objective-C runtime here: a handle is a process-unique number.
using System.Collections.Concurrent;
using ObjCRuntime;

namespace Foundation;

public class NSObject : IDisposable
{
    private static long nextHandle;
    private readonly ConcurrentDictionary<string, List<Observer>> observers = new(StringComparer.Ordinal);

    public NSObject() => Handle = new NativeHandle((IntPtr)Interlocked.Increment(ref nextHandle));

    public NativeHandle Handle { get; }

    /// <summary>Key-value observing: the callback runs on each change of the key; with
    /// <see cref="NSKeyValueObservingOptions.Initial"/> it also runs once at once.</summary>
    public IDisposable AddObserver(string key, NSKeyValueObservingOptions options, Action<NSObservedChange> observer)
    {
        var entry = new Observer(this, key, observer);
        var list = observers.GetOrAdd(key, _ => []);
        lock (list) list.Add(entry);
        // Observers run only when a subclass calls DidChangeValue, which is protected here;
        // Foundation's key-value observing also fires on its own for key-value-compliant setters,
        // and its DidChangeValue is public.
        if (options.HasFlag(NSKeyValueObservingOptions.Initial)) observer(new NSObservedChange(key));
        return entry;
    }

    /// <summary>Tells the observers of <paramref name="key"/> that its value changed.</summary>
    protected void DidChangeValue(string key)
    {
        if (!observers.TryGetValue(key, out var list)) return;
        Observer[] current;
        lock (list) current = [.. list];
        foreach (var entry in current) entry.Callback(new NSObservedChange(key));
    }

    public override string ToString() => GetType().Name;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) { }

    private sealed class Observer(NSObject owner, string key, Action<NSObservedChange> callback) : IDisposable
    {
        public Action<NSObservedChange> Callback { get; } = callback;

        public void Dispose()
        {
            if (!owner.observers.TryGetValue(key, out var list)) return;
            lock (list) list.Remove(this);
        }
    }
}

/// <summary>
/// Carries only the key here; the Foundation class also gives the change kind and the old and new
/// values.
/// </summary>
public sealed class NSObservedChange(string key)
{
    public string Key { get; } = key;
}

[Flags]
public enum NSKeyValueObservingOptions : ulong
{
    New = 1,
    Old = 2,
    Initial = 4,
    Prior = 8
}

public sealed class NSAutoreleasePool : NSObject { }

public class NSString : NSObject
{
    private readonly string value;
    public NSString(string value) => this.value = value ?? "";
    public override string ToString() => value;
    public static explicit operator string(NSString value) => value.value;
    public static implicit operator NSString(string value) => new(value);
}

public class NSUrl : NSObject
{
    public NSUrl(string url)
    {
        AbsoluteString = url;
    }

    public static NSUrl FromFilename(string path) => new(new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri) { Path = System.IO.Path.GetFullPath(path) };

    public string? AbsoluteString { get; }
    public string? Scheme => Uri.TryCreate(AbsoluteString, UriKind.Absolute, out var uri) ? uri.Scheme : null;
    /// <summary>
    /// Set only by FromFilename, so a URL built from a string has a null Path here, where
    /// Foundation returns the path part of any URL, a web address included.
    /// </summary>
    public string? Path { get; private init; }
    public override string ToString() => AbsoluteString ?? "";
}

public class NSUrlRequest : NSObject
{
    public NSUrlRequest(NSUrl url) => Url = url;
    public NSUrl Url { get; }
}

public class NSDictionary : NSObject
{
    private readonly Dictionary<string, NSObject> values = new(StringComparer.Ordinal);

    public NSDictionary() { }

    public NSDictionary(IDictionary<string, string> values)
    {
        foreach (var pair in values) this.values[pair.Key] = new NSString(pair.Value);
    }

    public NSObject? this[string key] => values.TryGetValue(key, out var value) ? value : null;
}

public class NSError : NSObject
{
    public NSError(string domain, long code, string description)
    {
        Domain = domain;
        Code = code;
        LocalizedDescription = description;
    }

    public string Domain { get; }
    public long Code { get; }
    public string LocalizedDescription { get; }
    public override string ToString() => LocalizedDescription;
}

public class NSDate : NSObject
{
    public NSDate(double secondsSince1970) => SecondsSince1970 = secondsSince1970;
    public double SecondsSince1970 { get; }
}

public class NSHttpCookie : NSObject
{
    public NSHttpCookie(string name, string value, string domain, string path, bool isSecure, NSDate? expiresDate)
    {
        Name = name;
        Value = value;
        Domain = domain;
        Path = path;
        IsSecure = isSecure;
        ExpiresDate = expiresDate;
    }

    public string Name { get; }
    public string Value { get; }
    public string Domain { get; }
    public string Path { get; }
    public bool IsSecure { get; }
    public NSDate? ExpiresDate { get; }
}

/// <summary>The running program's bundle: here the folder the program runs from (no .app).</summary>
public sealed class NSBundle : NSObject
{
    public static NSBundle MainBundle { get; } = new();
    public string BundlePath => AppContext.BaseDirectory.TrimEnd('/');
}

public static class NSThread
{
    private static readonly int mainThread = Environment.CurrentManagedThreadId;

    /// <summary>True on the thread that first touched Foundation, the UI thread here.</summary>
    public static bool IsMain => Environment.CurrentManagedThreadId == mainThread;
}

public sealed class NSNotification : NSObject
{
    public NSNotification(NSString name, NSObject? obj)
    {
        Name = name;
        Object = obj;
    }

    public NSString Name { get; }
    public NSObject? Object { get; }
}

public sealed class NSNotificationCenter : NSObject
{
    private readonly List<Registration> registrations = [];

    public static NSNotificationCenter DefaultCenter { get; } = new();

    public NSObject AddObserver(NSString name, Action<NSNotification> handler, NSObject? fromObject = null)
    {
        var registration = new Registration(name.ToString(), handler, fromObject);
        lock (registrations) registrations.Add(registration);
        return registration;
    }

    public void RemoveObserver(NSObject observer)
    {
        lock (registrations) registrations.RemoveAll(r => ReferenceEquals(r, observer));
    }

    public void PostNotificationName(NSString name, NSObject? obj)
    {
        Registration[] current;
        lock (registrations) current = [.. registrations];
        var notification = new NSNotification(name, obj);
        foreach (var registration in current)
            if (registration.Name == name.ToString() && (registration.From is null || ReferenceEquals(registration.From, obj)))
                registration.Handler(notification);
    }

    private sealed class Registration(string name, Action<NSNotification> handler, NSObject? from) : NSObject
    {
        public string Name { get; } = name;
        public Action<NSNotification> Handler { get; } = handler;
        public NSObject? From { get; } = from;
    }
}
