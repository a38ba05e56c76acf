using System.Net;
using System.Net.Sockets;
using IxdeTro.Core.Engine;

namespace IxdeTro.Core.Util;

/// <summary>Turns what went wrong on the way to a site into words for the user.</summary>
public static class NetErrors
{
    /// <summary>A full sentence for the download's error line; never null.</summary>
    public static string Describe(Exception ex, string url)
    {
        var host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;
        return Status(ex) switch
        {
            404 or 410 => $"The file isn't on {host} any more (HTTP {Status(ex)}). Get a fresh link from the page.",
            401 or 403 => $"{host} refused the download (HTTP {Status(ex)}). The link may have expired, or the site only lets the browser have it.",
            int code when code >= 500 => $"{host} had a problem (HTTP {code}). Try again later.",
            int code => $"{host} answered HTTP {code}.",
            null => Find<SocketException>(ex) is { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData }
                    ? $"Couldn't find the server {host}. Check the address and your internet connection."
                : Find<SocketException>(ex) != null || ex is HttpRequestException
                    ? $"Couldn't connect to {host}. Check your internet connection."
                : ex is TimeoutException || ex is TaskCanceledException
                    ? $"{host} stopped answering. Try again."
                : ex is UnauthorizedAccessException
                    ? "IxdeTro isn't allowed to write to the download folder. Choose another folder."
                : string.IsNullOrWhiteSpace(ex.Message) ? "The download failed." : ex.Message,
        };
    }

    /// <summary>
    /// A short clause for why a site didn't give IxdeTro the file ("the site refused IxdeTro (HTTP 403)"),
    /// or null when the failure says nothing about the site.
    /// </summary>
    public static string? Short(Exception ex, string url) => Status(ex) switch
    {
        int code => $"the site refused IxdeTro (HTTP {code})",
        null when Find<SocketException>(ex) != null || ex is HttpRequestException => "IxdeTro couldn't connect to the site",
        null when ex is TimeoutException || ex is TaskCanceledException => "the site stopped answering IxdeTro",
        _ => null,
    };

    private static int? Status(Exception ex) => ex switch
    {
        DownloadException { StatusCode: int s } => s,
        HttpRequestException { StatusCode: HttpStatusCode s } => (int)s,
        _ => ex.InnerException is { } inner ? Status(inner) : null,
    };

    private static T? Find<T>(Exception? ex) where T : Exception
    {
        for (; ex != null; ex = ex.InnerException)
            if (ex is T t) return t;
        return null;
    }
}
