using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxdeTro.Core.Updates;

/// <summary>An update IxdeTro can install.</summary>
public sealed record ReleaseInfo(
    Version Version,
    bool Required,
    string Notes,
    string Url,
    string Sha256,
    long? Size);

/// <summary>
/// Asks the server what's current, and downloads an installer and checks it before anything runs.
/// </summary>
/// <remarks>
/// <para>
/// The downloaded payload is checked against the SHA-256 in the server's answer. A download that doesn't
/// match is thrown away.
/// </para>
/// <para>
/// An installer reached over plain HTTP is accepted only from the same scheme, host and port as the
/// update service. HTTP to any other host is refused.
/// </para>
/// </remarks>
public sealed class UpdateClient
{
    private readonly HttpClient _http;
    private readonly Uri _base;

    /// <summary>
    /// The version this build is, compared against what the server calls latest.
    /// </summary>
    public Version CurrentVersion { get; }

    public UpdateClient(HttpClient http, string baseUrl, Version currentVersion)
    {
        _http = http;
        _base = new Uri(baseUrl.TrimEnd('/') + "/");
        CurrentVersion = Normalize(currentVersion);
    }

    /// <summary>The newer release, or <c>null</c> if this build is current.</summary>
    /// <exception cref="HttpRequestException">The check itself couldn't be made.</exception>
    public async Task<ReleaseInfo?> CheckAsync(CancellationToken ct = default)
    {
        // The server expects the three-part form, which Normalize guarantees is available.
        var uri = new Uri(_base, "api/latest.php?current=" + Uri.EscapeDataString(CurrentVersion.ToString(3)));
        using var resp = await _http.GetAsync(uri, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var root = doc.RootElement;

        if (!root.TryGetProperty("version", out var vEl) || vEl.ValueKind != JsonValueKind.String)
            return null; // nothing published

        if (!Version.TryParse(vEl.GetString(), out var latest))
            return null;

        latest = Normalize(latest);
        // Both sides are normalized, so '4.60' and '4.60.0' compare equal and no update is
        // offered.
        if (latest <= CurrentVersion)
            return null;

        // A missing 'url' or 'sha256' property throws KeyNotFoundException rather than returning
        // null.
        string url = root.GetProperty("url").GetString() ?? "";
        if (!IsAllowedDownload(url))
            throw new InvalidDataException("The update link isn't a secure address.");

        // Lower-cased to match the hex produced at download time; only the length is checked here,
        // not that every character is hex.
        string sha = (root.GetProperty("sha256").GetString() ?? "").ToLowerInvariant();
        if (sha.Length != 64)
            throw new InvalidDataException("The update has no fingerprint to check it against.");

        return new ReleaseInfo(
            latest,
            root.TryGetProperty("required", out var req) && req.ValueKind == JsonValueKind.True,
            root.TryGetProperty("notes", out var notes) ? notes.GetString() ?? "" : "",
            url,
            sha,
            root.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Number ? size.GetInt64() : null);
    }

    /// <summary>
    /// Downloads and verifies an installer into <paramref name="folder"/>.
    /// </summary>
    /// <returns>The path of the verified installer.</returns>
    /// <exception cref="InvalidDataException">The download finished but doesn't match what the server said it would be.</exception>
    public async Task<string> DownloadAsync(ReleaseInfo release, string folder,
        IProgress<(long done, long total)>? progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(folder);
        string final = Path.Combine(folder, "IxdeTro-Setup-" + release.Version.ToString(3) + ".exe");
        // The installer sits under a separate name until verified, so a half-written or mismatched
        // file never carries the final '.exe' name.
        string partial = final + ".download";

        using var resp = await _http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        // Falls back to the size the server announced, then to -1 when neither is known; progress
        // callers must handle a total of -1.
        long total = resp.Content.Headers.ContentLength ?? release.Size ?? -1;
        using var net = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
        using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            var buf = new byte[64 * 1024];
            long done = 0;
            int read;
            while ((read = await net.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                await file.WriteAsync(buf.AsMemory(0, read), ct).ConfigureAwait(false);
                sha.AppendData(buf, 0, read);
                done += read;
                progress?.Report((done, total));
            }
            await file.FlushAsync(ct).ConfigureAwait(false);

            // The hash covers exactly the bytes written to the file, so a match means the file on
            // disk is what the server described.
            if (Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != release.Sha256)
            {
                file.Close();
                File.Delete(partial);
                throw new InvalidDataException(
                    "The downloaded update didn't match its fingerprint, so it wasn't installed. Try again later.");
            }
        }

        // Renamed only after the hash matched; an older file of the same version is replaced.
        File.Move(partial, final, overwrite: true);
        return final;
    }

    private bool IsAllowedDownload(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        // Any https address is accepted, whatever its host.
        if (u.Scheme == Uri.UriSchemeHttps) return true;
        // Anything else is accepted only against the update service itself.
        return u.Scheme == _base.Scheme && u.Host == _base.Host && u.Port == _base.Port;
    }

    /// <summary>
    /// A two-part build ('4.60') and a three-part one ('4.60.0') are the same release, and the server
    /// only ever knows the three-part form.
    /// </summary>
    private static Version Normalize(Version v)
        => new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));
}
