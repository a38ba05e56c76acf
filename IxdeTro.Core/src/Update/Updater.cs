/*
 * Checks for, downloads and launches application updates. CheckAsync fetches a size-capped
 * manifest and its detached signature, verifies the signature over the raw bytes, then validates
 * product, version and installer fields and compares the version with the running one.
 * DownloadAsync takes that manifest, clears the updates folder, and streams the installer to a
 * temporary file while counting and hashing bytes. It renames the file only after size and SHA-256
 * match. StartInstaller then runs the returned path with silent-install switches.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxdeTro.Core.Util;

namespace IxdeTro.Core.Update;

/// <summary>
/// Update checking and installation for Norneria Download Manager. The latest.json manifest and its
/// detached ECDSA signature are fetched, the signature is verified against the public key compiled
/// into this binary, and only then is the manifest used to find the installer and its SHA-256.
/// </summary>
public static class Updater
{
    public const string ManifestUrl = "https://www.ghazistudio.com/software/norneria-dm/latest.json";
    public const string ProductId = "norneria-dm";

    /// <summary>Public signing key, matching ManifestUrl+".sig".</summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4ycsVI6dszWUprR7ZnXFGZEVPWrNTFyth95O6E2BiU54EPU5S8zb2uvptct+uKS6ASG2TaaVWeMUwX9UccRrug==";

    /// <summary>
    /// DownloadAsync deletes every file in this folder before each download, so nothing else should
    /// be kept here.
    /// </summary>
    public static string UpdatesDir => Path.Combine(AppPaths.DataDir, "updates");

    /// <summary>
    /// Fetches and validates the update manifest. Returns the outcome for the host to present
    /// — nothing is shown from here, so the core stays decoupled from the UI.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync(
        HttpClient http,
        CancellationToken ct,
        string manifestUrl = ManifestUrl,
        string publicKey = PublicKey,
        string? currentVersion = null)
    {
        // This is checked before any request is sent, so a plain-http override throws instead of
        // returning Unavailable.
        if (!manifestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Updates are only accepted over HTTPS.");
        byte[] json, sig;
        try
        {
            // The caps are 256 KiB for the manifest and 4 KiB for the signature.
            json = await GetBytesAsync(http, manifestUrl, 256 * 1024, ct).ConfigureAwait(false);
            sig = await GetBytesAsync(http, manifestUrl + ".sig", 4 * 1024, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // Only HTTP errors become Unavailable. Oversize responses, cancellation and the
            // internal timeout reach the caller as exceptions.
            return new UpdateCheckResult(UpdateCheckStatus.Unavailable, null, ex.Message);
        }
        // The raw bytes are verified before deserializing, so unsigned JSON is never parsed.
        if (!Verify(json, sig, publicKey))
            throw new InvalidOperationException("The update information is not signed by Norneria Studio, so it was ignored.");

        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json)
                       ?? throw new InvalidOperationException("The update information is empty.");
        if (manifest.Product != ProductId)
            throw new InvalidOperationException("The update information is for another product.");
        if (!Version.TryParse(manifest.Version, out var version))
            throw new InvalidOperationException("The update information has no valid version.");
        // A length of 64 fits a hex-encoded SHA-256, which DownloadToAsync compares against.
        if (!manifest.Installer.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || manifest.Installer.Size <= 0 || manifest.Installer.Sha256.Length != 64)
        {
            throw new InvalidOperationException("The update information has no valid installer.");
        }
        // Version.Parse throws on a malformed currentVersion. An equal version counts as up to
        // date.
        var current = Version.Parse(currentVersion ?? AppInfo.Version);
        if (version <= current)
            return new UpdateCheckResult(UpdateCheckStatus.UpToDate, manifest, null);
        // A missing or unparsable MinimumVersion skips this check. For example, current 1.2 with
        // minimum 1.5 yields TooOld, and the newer manifest is still returned.
        if (Version.TryParse(manifest.MinimumVersion, out var minimum) && current < minimum)
            return new UpdateCheckResult(UpdateCheckStatus.TooOld, manifest, null);
        return new UpdateCheckResult(UpdateCheckStatus.Available, manifest, null);
    }

    /// <summary>
    /// Downloads the installer to the updates folder (cleaning old ones first),
    /// verifying size and SHA-256. Returns the local path.
    /// </summary>
    public static async Task<string> DownloadAsync(HttpClient http, UpdateManifest manifest,
        IProgress<double>? progress, CancellationToken ct)
    {
        // Files that can't be deleted, for example because they are still open, are skipped
        // silently.
        Directory.CreateDirectory(UpdatesDir);
        foreach (var f in Directory.EnumerateFiles(UpdatesDir))
            try { File.Delete(f); } catch { }

        // The version comes from downloaded data and becomes part of the path, so it goes through
        // FileNameHelper.Sanitize first.
        var dest = Path.Combine(UpdatesDir, $"NorneriaDM-Setup-{FileNameHelper.Sanitize(manifest.Version, "download")}.exe");
        // The installer is written under a .download suffix and renamed to dest only after
        // DownloadToAsync succeeds. As a result, dest is never left holding a partial or unchecked
        // file.
        var tmp = dest + ".download";
        try
        {
            await DownloadToAsync(http, manifest, tmp, progress, ct).ConfigureAwait(false);
        }
        catch
        {
            // Any failure, including a hash mismatch or cancellation, removes the partial file
            // before rethrowing.
            try { File.Delete(tmp); } catch { }
            throw;
        }
        File.Move(tmp, dest, overwrite: true);
        return dest;
    }

    private static async Task DownloadToAsync(HttpClient http, UpdateManifest manifest, string tmp,
        IProgress<double>? progress, CancellationToken ct)
    {
        using var resp = await http.GetAsync(manifest.Installer.Url, HttpCompletionOption.ResponseHeadersRead, ct)
                                   .ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // RequestMessage carries the URI the response came from, so a redirect away from HTTPS is
        // rejected here.
        if (resp.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("The installer was not served over HTTPS.");
        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[64 * 1024];
        long total = 0;
        int n;
        while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            total += n;
            // The size is checked on each chunk, so an oversized body stops as soon as it passes
            // the announced size.
            if (total > manifest.Installer.Size)
                throw new InvalidOperationException("The installer is larger than announced.");
            sha.AppendData(buf, 0, n);
            await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
            // Progress is reported as a 0..1 fraction: 32 MiB of a 64 MiB installer reports 0.5.
            progress?.Report((double)total / manifest.Installer.Size);
        }
        // A stream that ends early leaves total below Size.
        if (total != manifest.Installer.Size)
            throw new InvalidOperationException("The installer download is incomplete.");
        // Convert.ToHexString returns uppercase, hence the case-insensitive compare.
        if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(manifest.Installer.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The installer failed its integrity check (SHA-256) and was deleted.");
    }

    /// <summary>
    /// Launches the downloaded installer silently, asking it to relaunch the app when done.
    /// </summary>
    public static void StartInstaller(string installerPath)
    {
        // With UseShellExecute false, the file starts directly and ArgumentList quotes each switch
        // separately. Process.Start does not wait for the installer to exit.
        var psi = new ProcessStartInfo(installerPath)
        {
            UseShellExecute = false,
        };
        psi.ArgumentList.Add("/VERYSILENT");
        psi.ArgumentList.Add("/SUPPRESSMSGBOXES");
        psi.ArgumentList.Add("/NORESTART");
        psi.ArgumentList.Add("/relaunch=1");
        Process.Start(psi);
    }

    public static bool Verify(byte[] data, byte[] signatureFile, string publicKeyBase64)
    {
        try
        {
            // The signature file holds base64 text of a DER-encoded signature, and Trim drops
            // surrounding whitespace such as a trailing newline.
            var sig = Convert.FromBase64String(Encoding.ASCII.GetString(signatureFile).Trim());
            using var ecdsa = ECDsa.Create();
            // The key string is base64 of a SubjectPublicKeyInfo structure.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch
        {
            // Bad base64, an unreadable key or any other exception counts as failed verification,
            // so callers only ever see false.
            return false;
        }
    }

    private static async Task<byte[]> GetBytesAsync(HttpClient http, string url, int maxBytes, CancellationToken ct)
    {
        // A network call must never hang forever — the manifest is small, 20 seconds is generous.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The source is linked to the caller's token, so either one cancels the request. The limit
        // covers both the headers and the body read.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // When Content-Length is absent, this comparison is false and only the check after reading
        // applies.
        if (resp.Content.Headers.ContentLength > maxBytes)
            throw new InvalidOperationException("The update information is too large.");
        var data = await resp.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
        // This covers responses without Content-Length or with a wrong one. The whole body has
        // already been buffered by this point.
        if (data.Length > maxBytes)
            throw new InvalidOperationException("The update information is too large.");
        return data;
    }
}
