using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;

namespace IxdeTro.Core.Util;

/// <summary>
/// Gets a connection that works, when the PC's own DNS can't help.
/// </summary>
/// <remarks>
/// <para>
/// It is a 'SocketsHttpHandler.ConnectCallback'. Returning a connected 'Socket' from it makes .NET use
/// that address instead of looking the name up itself, while TLS and the certificate check still run
/// against the host name as on any other connection.
/// </para>
/// <para>
/// The steps, in order: an address the program was already given is connected to directly; an address
/// that connected for this host in the last minutes is tried first; then every address the PC's own
/// lookup returns; and only when none of those connected, a lookup over HTTPS at public resolvers.
/// </para>
/// <para>
/// Every address is tried, IPv4 first, each with a short time limit when there are several.
/// </para>
/// </remarks>
public static class SmartConnect
{
    /// <summary>
    /// How long one address gets before the next is tried.
    /// </summary>
    private static readonly TimeSpan PerAddress = TimeSpan.FromSeconds(7);

    /// <summary>
    /// The address that last connected, per host, so a re-connect doesn't pay for the lookups and the
    /// failed attempts again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (IPAddress Ip, DateTime At)> Good = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Used only when no address from the PC's own lookup connected.</summary>
    private static readonly HttpClient Doh = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(6),
        UseProxy = true
    })
    {
        // The whole request, connect included, is capped here so a dead resolver costs at most a
        // few seconds per query.
        Timeout = TimeSpan.FromSeconds(8)
    };

    public static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext ctx, CancellationToken ct)
    {
        string host = ctx.DnsEndPoint.Host;
        int port = ctx.DnsEndPoint.Port;

        // 1 — An address needs no lookup.
        if (IPAddress.TryParse(host, out IPAddress? literal))
            return await OpenAsync(literal, port, ct, System.Threading.Timeout.InfiniteTimeSpan).ConfigureAwait(false);

        // 2 — Straight away when an address is remembered for this host.
        if (Good.TryGetValue(host, out var remembered)
            && DateTime.UtcNow - remembered.At < TimeSpan.FromMinutes(15))
        {
            try
            {
                return await OpenAsync(remembered.Ip, port, ct, PerAddress).ConfigureAwait(false);
            }
            catch when (!ct.IsCancellationRequested)
            {
                // The remembered address failed, so it is dropped and the full lookup below runs;
                // a cancelled connect keeps the entry, since that says nothing about the address.
                Good.TryRemove(host, out _); // stale — look again
            }
        }

        // 3 — Every address the PC's own resolver gives, IPv4 first.
        var tried = new HashSet<IPAddress>();
        Exception? first = null;
        IPAddress[] ips = [];
        try
        {
            ips = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            first = ex;
        }

        foreach (var ip in Interleave(ips))
        {
            tried.Add(ip);
            try
            {
                // A single address gets the longer limit, since there is nothing else to fall back
                // to; several share the short one so a dead first address doesn't eat the whole
                // wait.
                var stream = await OpenAsync(ip, port, ct, ips.Length > 1 ? PerAddress : TimeSpan.FromSeconds(15))
                    .ConfigureAwait(false);
                Good[host] = (ip, DateTime.UtcNow);
                return stream;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Only the first failure is kept, so the error rethrown at the end is the one the
                // plain lookup or connect hit, not a later fallback's.
                first ??= ex;
            }
        }

        // 4 — Nothing from the PC's DNS connected, so ask resolvers over HTTPS.
        var answers = await SecureLookupAsync(host, ct).ConfigureAwait(false);
        // Addresses already tried from the PC's lookup are skipped, so a dead address isn't waited
        // on twice.
        foreach (var ip in Interleave(answers).Where(n => !tried.Contains(n)))
        {
            try
            {
                var stream = await OpenAsync(ip, port, ct, PerAddress).ConfigureAwait(false);
                Good[host] = (ip, DateTime.UtcNow);
                DownloadLog.Write("network", host + ": the PC's DNS address didn't connect; using " + ip + " from secure DNS.");
                return stream;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                first ??= ex;
            }
        }

        // A cancel during the loops is swallowed by the filters only when the token isn't set, so
        // this turns a cancelled run into a cancellation rather than a connect error.
        ct.ThrowIfCancellationRequested();

        // Exactly what the connect would have thrown without this, so the layers above are unchanged.
        if (first is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(first);
        // Reached when the lookup returned no addresses and nothing threw, e.g. an empty answer
        // from both the PC's DNS and the secure resolvers.
        throw new SocketException((int)SocketError.HostNotFound);
    }

    private static async Task<Stream> OpenAsync(IPAddress ip, int port, CancellationToken ct, TimeSpan limit)
    {
        var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (limit != System.Threading.Timeout.InfiniteTimeSpan)
            cts.CancelAfter(limit);
        try
        {
            await socket.ConnectAsync(new IPEndPoint(ip, port), cts.Token).ConfigureAwait(false);
            // The stream owns the socket from here on; disposing the stream closes the connection.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The linked token fired but the caller's didn't, so this was the per-address limit
            // and not a cancel from above.
            socket.Dispose();
            throw new SocketException((int)SocketError.TimedOut); // shows as 'Timed out', what a stall says
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>IPv4 first, alternating between the families; IPv6 only where the OS supports it.</summary>
    private static IEnumerable<IPAddress> Interleave(IEnumerable<IPAddress> ips)
    {
        var v4 = ips.Where(i => i.AddressFamily == AddressFamily.InterNetwork).ToList();
        // IPv6 addresses are dropped entirely when the OS can't open IPv6 sockets, so they never
        // count as failed attempts.
        var v6 = ips.Where(i => i.AddressFamily == AddressFamily.InterNetworkV6 && Socket.OSSupportsIPv6).ToList();
        // For 3 IPv4 and 1 IPv6 addresses the order is v4, v6, v4, v4.
        for (int i = 0; i < Math.Max(v4.Count, v6.Count); i++)
        {
            if (i < v4.Count) yield return v4[i];
            if (i < v6.Count) yield return v6[i];
        }
    }

    /// <summary>
    /// The name's addresses from public resolvers as JSON over HTTPS — two of them, so one resolver being
    /// unreachable is not the whole story.
    /// </summary>
    private static async Task<List<IPAddress>> SecureLookupAsync(string host, CancellationToken ct)
    {
        var result = new List<IPAddress>();
        string[] servers = { "https://1.1.1.1/dns-query", "https://8.8.8.8/resolve" };
        foreach (var server in servers)
        {
            foreach (string type in new[] { "A", "AAAA" })
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get,
                        server + "?name=" + Uri.EscapeDataString(host) + "&type=" + type);
                    req.Headers.Accept.ParseAdd("application/dns-json");
                    using var resp = await Doh.SendAsync(req, ct).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                        continue;
                    using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                    if (!doc.RootElement.TryGetProperty("Answer", out var answers) || answers.ValueKind != System.Text.Json.JsonValueKind.Array)
                        continue;
                    foreach (var a in answers.EnumerateArray())
                    {
                        // Only entries that parse as addresses are kept; CNAME records in the
                        // answer hold names and are skipped.
                        if (a.TryGetProperty("data", out var d) && IPAddress.TryParse(d.GetString(), out var ip) && !result.Contains(ip))
                            result.Add(ip);
                    }
                }
                catch when (!ct.IsCancellationRequested)
                {
                    // This resolver didn't answer; the other may.
                }
            }
            // The second resolver is asked only when the first gave no usable address at all.
            if (result.Count > 0)
                break;
        }
        return result;
    }
}
