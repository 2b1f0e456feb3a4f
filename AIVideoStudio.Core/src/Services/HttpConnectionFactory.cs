using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace AIVideoStudio.Core.Services;

/// <summary>Builds outbound HTTP handlers whose DNS behaviour matches how the service is reached.</summary>
public static class HttpConnectionFactory
{
    /// <summary>
    /// Order is priority: the app-specific variable wins, then HTTPS before HTTP, upper case before
    /// lower.
    /// </summary>
    internal static readonly string[] ProxyVariables =
        { "AIVIDEO_HTTP_PROXY", "HTTPS_PROXY", "https_proxy", "HTTP_PROXY", "http_proxy" };

    /// <summary>
    /// Per-address limit, separate from the handler's overall ConnectTimeout.
    /// </summary>
    static readonly TimeSpan AddressConnectTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Handler with an explicit TCP connection policy.
    /// </summary>
    /// <remarks>
    /// Several networks advertise AAAA records before they can route IPv6. The SDK's native connector may then spend an
    /// entire upload timeout on an unreachable address. The callback tries IPv4 first and falls back to IPv6, preserving
    /// HTTPS certificate validation and the original host header.
    /// </remarks>
    public static SocketsHttpHandler CreateHandler(TimeSpan? connectTimeout = null) =>
        CreateHandler(connectTimeout, ResolveProxy().Proxy);

    internal static SocketsHttpHandler CreateHandler(TimeSpan? connectTimeout, IWebProxy? proxy)
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = connectTimeout ?? TimeSpan.FromSeconds(30),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            ConnectCallback = ConnectPreferIpv4Async,
            // Route explicitly, or not at all: leaving UseProxy=true while Proxy==null would fall back to the system proxy.
            UseProxy = proxy is not null,
            Proxy = proxy,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
        };

        return handler;
    }

    /// <summary>
    /// Reads the effective outbound proxy. An explicit value must be a usable http(s) URI; anything else is
    /// treated as unset. Injecting <paramref name="read"/> keeps the lookup testable without
    /// mutating process-wide environment variables.
    /// </summary>
    internal static (IWebProxy? Proxy, string Source) ResolveProxy(Func<string, string?>? read = null)
    {
        read ??= Environment.GetEnvironmentVariable;
        foreach (var name in ProxyVariables)
        {
            var raw = read(name)?.Trim();
            if (string.IsNullOrEmpty(raw)) continue;
            if (!raw.Contains("://", StringComparison.Ordinal)) raw = $"http://{raw}";
            // A value that does not parse or uses another scheme is skipped, and the next variable
            // is tried.
            if (Uri.TryCreate(raw, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                return (new WebProxy(uri), name);
        }

        return (null, "");
    }

    /// <summary>Human-readable routing summary for diagnostics (never throws; reflects the live environment).</summary>
    public static string DescribeProxy()
    {
        var (proxy, source) = ResolveProxy();
        // Only WebProxy is read here, which ResolveProxy always returns when it finds a proxy.
        return proxy is WebProxy { Address: { } address } ? $"显式代理 {address}（环境变量 {source}）" : "直连（忽略 Windows 系统代理）";
    }

    /// <param name="watcher">
    /// Prepended to the network handler before it does any work — used to observe uploads whose response has
    /// not yet begun, where <see cref="HttpContent"/> has no other visibility. Ownership transfers to the client.
    /// </param>
    public static HttpClient CreateClient(TimeSpan timeout, TimeSpan? connectTimeout = null, DelegatingHandler? watcher = null)
    {
        var handler = CreateHandler(connectTimeout);
        var client = new HttpClient(watcher is null ? handler : Attach(watcher, handler))
        {
            Timeout = timeout
        };

        var version = ClientVersion.Current;
        // An empty version adds no header; unvalidated add keeps the value as given.
        if (version.Length > 0) client.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Version", version);
        return client;
    }

    static HttpMessageHandler Attach(DelegatingHandler watcher, HttpMessageHandler inner)
    {
        // The watcher must not already have an inner handler assigned or be in use, since it now
        // wraps this new handler.
        watcher.InnerHandler = inner;
        return watcher;
    }

    /// <summary>Orders resolver answers by preference: configured IPv4 path first, IPv6 as a fallback.</summary>
    public static IReadOnlyList<IPAddress> OrderAddresses(IEnumerable<IPAddress> addresses) =>
        addresses.OrderBy(address => address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToArray();

    static async ValueTask<Stream> ConnectPreferIpv4Async(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        var endpoint = context.DnsEndPoint;
        Exception? last = null;
        // A literal IP skips DNS and gets exactly one attempt.
        if (IPAddress.TryParse(endpoint.Host, out var literal))
            return await ConnectAsync(new[] { literal }, endpoint, cancellationToken, error => last = error).ConfigureAwait(false)
                ?? throw new HttpRequestException($"无法连接 {endpoint.Host}:{endpoint.Port}。", last);

        IReadOnlyList<IPAddress> addresses;
        try { addresses = OrderAddresses(await Dns.GetHostAddressesAsync(endpoint.Host, cancellationToken).ConfigureAwait(false)); }
        catch (Exception error) when (error is SocketException or IOException)
        {
            last = error; addresses = Array.Empty<IPAddress>();
        }

        var stream = await ConnectAsync(addresses, endpoint, cancellationToken, error => last = error).ConfigureAwait(false);
        if (stream is not null) return stream;

        // The OS resolver may return only unusable answers; retry with IPv4 A records from a direct lookup
        // that were not tried yet.
        var native = OrderAddresses((await DirectDns.ResolveAAsync(endpoint.Host, cancellationToken).ConfigureAwait(false))
            .Where(address => !addresses.Contains(address)));
        if (native.Count > 0)
        {
            stream = await ConnectAsync(native, endpoint, cancellationToken, error => last = error).ConfigureAwait(false);
            if (stream is not null) return stream;
        }

        // last carries the most recent failure from any stage as the inner exception.
        throw new HttpRequestException($"无法连接 {endpoint.Host}:{endpoint.Port}（IPv4/IPv6 均失败）。", last);
    }

    /// <summary>Attempts addresses in order, enforcing a short deadline for each one so an unreachable address cannot stall the next.</summary>
    static async Task<Stream?> ConnectAsync(IReadOnlyList<IPAddress> addresses, DnsEndPoint endpoint, CancellationToken cancellationToken, Action<Exception> recordFailure)
    {
        foreach (var address in addresses)
        {
            Socket? socket = null;
            try
            {
                socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try { socket.NoDelay = true; }
                catch (SocketException) { // Not every address family exposes TCP_NODELAY.
                }
                // Linked so that either the caller's cancellation or the per-address deadline
                // stops this attempt.
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                attempt.CancelAfter(AddressConnectTimeout);
                await socket.ConnectAsync(new IPEndPoint(address, endpoint.Port), attempt.Token).ConfigureAwait(false);
                var stream = new NetworkStream(socket, ownsSocket: true);
                // Cleared so the finally block does not dispose a socket the stream now owns.
                socket = null;
                return stream;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                recordFailure(new TimeoutException($"连接 {endpoint.Host} 的 {address} 超时。"));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) when (error is SocketException or IOException)
            {
                recordFailure(error);
            }
            finally
            {
                socket?.Dispose();
            }
        }

        return null;
    }
}
