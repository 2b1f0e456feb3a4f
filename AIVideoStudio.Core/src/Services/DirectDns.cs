using System.Net;
using DnsClient;

namespace AIVideoStudio.Core.Services;

/// <summary>Asks the name servers for A records directly, past the operating system's resolver cache.</summary>
public static class DirectDns
{
    public static async Task<IReadOnlyList<IPAddress>> ResolveAAsync(string host, CancellationToken cancellationToken = default)
    {
        var lookup = new LookupClient(new LookupClientOptions { UseCache = false });
        var response = await lookup.QueryAsync(host, QueryType.A, cancellationToken: cancellationToken).ConfigureAwait(false);
        return response.Answers.ARecords().Select(record => record.Address).ToArray();
    }
}
