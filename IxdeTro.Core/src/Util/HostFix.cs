namespace IxdeTro.Core.Util;

/// <summary>
/// Repairs the host of a link the way a browser reads it: a fully qualified name with its trailing
/// dot ("cdn.example.com.") fails the certificate check on the connection, so the host is given
/// without the dot.
/// </summary>
public static class HostFix
{
    public static string Fix(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.Host.EndsWith('.')) return url;
        return new UriBuilder(uri) { Host = uri.Host.TrimEnd('.') }.Uri.ToString();
    }
}
