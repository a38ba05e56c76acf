using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxdeTro.Core.Licensing;

/// <summary>
/// Talks to the IxdeTro licensing API and enforces "one license, one PC".
/// The server signs an ES256 (ECDSA P-256) license token with a key whose public half this
/// client is given; that token is what's stored on disk and what proves activation.
///
/// Why this can't be spoofed: a forged token needs the website's PRIVATE key, which never
/// leaves the server. Copying the saved license between PCs also fails — each token names one
/// hardware fingerprint, and the app refuses a token whose fingerprint isn't its own.
///
/// Flow: activate once with the license key (it holds the slot for that PC). After that the
/// app validates in the background and keeps working offline until the cached token expires.
/// </summary>
public sealed class LicenseClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _publicKeyPem;
    private readonly string _storePath;

    /// <summary>This PC's fingerprint. Same value the server pins a license to.</summary>
    public string DeviceId { get; }
    public string DeviceName { get; }
    public string AppVersion { get; }
    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;

    public LicenseClient(HttpClient http, string baseUrl, string publicKeyPem,
                         string storePath, string deviceId, string deviceName, string appVersion)
    {
        _http = http;
        _baseUrl = baseUrl.TrimEnd('/');
        _publicKeyPem = publicKeyPem;
        _storePath = storePath;
        DeviceId = deviceId;
        DeviceName = deviceName;
        AppVersion = appVersion;
    }

    /// <summary>The license key saved on this PC, if any — pre-filled in the activation box.</summary>
    public string? SavedKey => Load()?.Key;

    /// <summary>
    /// Startup gate. Decides from what's saved on disk: no slow first-run network call.
    /// Ok means the app may load; anything else shows the reason in the dialog.
    /// </summary>
    public LicenseResult CheckCached()
    {
        var stored = Load();
        if (stored is null || string.IsNullOrEmpty(stored.Token))
            return new LicenseResult(LicenseProblem.NotActivated, "Activate IxdeTro with your free license key.", null);

        var info = VerifyToken(stored.Token, _publicKeyPem);
        if (info is null)
            return new LicenseResult(LicenseProblem.Tampered,
                "The license on this PC isn't valid. Activate IxdeTro again with your key.", null);

        // the token was minted for a specific PC; it only counts on that PC
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(info.DeviceId),
                                                     Encoding.ASCII.GetBytes(DeviceId)))
            return new LicenseResult(LicenseProblem.OtherDevice,
                "This license was activated on a different PC. Activate IxdeTro here with your key.", null);

        // Expiry is checked last, after the signature and the device, so only a genuine token for
        // this PC can report OfflineTooLong, and it still carries its info.
        if (Now() > info.ExpiresAt)
            return new LicenseResult(LicenseProblem.OfflineTooLong,
                "IxdeTro couldn't check your license for a while. Connect to the internet and activate again.", info);

        return new LicenseResult(LicenseProblem.None, "Licensed", info);
    }

    /// <summary>First activation on this PC.</summary>
    public Task<LicenseResult> ActivateAsync(string key, CancellationToken ct = default)
        => CallAsync("api/activate.php", key, ct);

    /// <summary>
    /// Background check (call periodically). Refreshes the token — picking up "released to a
    /// new PC" or "revoked". On a network failure, falls back to the cached token so a user
    /// who travels isn't cut off the moment their signal drops.
    /// </summary>
    public async Task<LicenseResult> ValidateAsync(CancellationToken ct = default)
    {
        var stored = Load();
        if (stored is null || string.IsNullOrEmpty(stored.Key))
            return new LicenseResult(LicenseProblem.NotActivated, "Not activated.", null);

        var r = await CallAsync("api/validate.php", stored.Key, ct).ConfigureAwait(false);
        if (r.Problem == LicenseProblem.Network)
        {
            var cached = CheckCached();
            // A network failure keeps the cached licence but reports Network, so the caller knows
            // no fresh check happened; any cached problem is returned as it stands.
            return cached.Ok ? new LicenseResult(LicenseProblem.Network, r.Message, cached.License) : cached;
        }
        return r;
    }

    /// <summary>Release this PC's slot so the key can be used elsewhere.</summary>
    public async Task<LicenseResult> DeactivateAsync(CancellationToken ct = default)
    {
        var stored = Load();
        if (stored is null)
            return new LicenseResult(LicenseProblem.None, "Not activated.", null);

        try
        {
            using var resp = await _http.PostAsJsonAsync(_baseUrl + "/api/deactivate.php",
                new { key = stored.Key, device_id = DeviceId }, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var error = await ReadError(resp, ct).ConfigureAwait(false);
                // a key that no longer matches this PC can't be released from here;
                // still drop the local token so this PC stops working
                if (error.Problem is not (LicenseProblem.OtherDevice or LicenseProblem.InvalidKey))
                    return error;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new LicenseResult(LicenseProblem.Network,
                "Couldn't reach the IxdeTro website. Check your connection and try again.", null);
        }

        // The key stays saved with an empty token, so CheckCached reports NotActivated while the
        // key remains offered for reactivation.
        Save(new Stored { Key = stored.Key, Token = "" });
        return new LicenseResult(LicenseProblem.NotActivated,
            "This PC is deactivated. Your license can now be used on another PC.", null);
    }

    // ---- HTTP ----

    private async Task<LicenseResult> CallAsync(string path, string key, CancellationToken ct)
    {
        HttpResponseMessage resp;
        try
        {
            resp = await _http.PostAsJsonAsync(_baseUrl + "/" + path, new
            {
                key = key.Trim(),
                device_id = DeviceId,
                device_name = DeviceName,
                app_version = AppVersion,
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // Only failures the caller didn't ask for count as network trouble; a cancelled token
            // rethrows to the caller instead of reading as offline.
            return new LicenseResult(LicenseProblem.Network,
                "Couldn't reach the IxdeTro website. Check your internet connection.", null);
        }

        // Disposal of the response is taken over only after the send succeeded; the failure path
        // above has nothing to dispose.
        using var _ = resp;

        if (!resp.IsSuccessStatusCode)
        {
            var error = await ReadError(resp, ct).ConfigureAwait(false);
            // a hard rejection invalidates any token this PC was holding
            if (error.IsHardFailure)
            {
                var stored = Load();
                if (stored is not null) Save(new Stored { Key = stored.Key, Token = "" });
            }
            return error;
        }

        string? signed = null;
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            if (doc.RootElement.TryGetProperty("token", out var t)) signed = t.GetString();
        }
        catch { /* falls through to the invalid-token branch below */ }

        var info = signed is not null ? VerifyToken(signed, _publicKeyPem) : null;

        // Signature OR device mismatch means the answer wasn't genuine — never let it through.
        if (info is null)
            return new LicenseResult(LicenseProblem.Server,
                "The website's answer couldn't be verified. Is IxdeTro built with this website's public key?", null);
        // A genuinely signed token for another PC is still refused, so it is never saved here.
        if (info.DeviceId != DeviceId)
            return new LicenseResult(LicenseProblem.Server,
                "The website issued a license for a different PC.", null);

        // The key saved is the one inside the signed token, not the text the user typed.
        Save(new Stored { Key = info.Key, Token = signed! });
        return new LicenseResult(LicenseProblem.None, "Licensed", info);
    }

    private static async Task<LicenseResult> ReadError(HttpResponseMessage resp, CancellationToken ct)
    {
        var code = "";
        var message = $"The IxdeTro website answered {(int)resp.StatusCode}.";
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            if (doc.RootElement.TryGetProperty("error", out var e)) code = e.GetString() ?? "";
            if (doc.RootElement.TryGetProperty("message", out var m)) message = m.GetString() ?? message;
        }
        catch { }

        // An unknown or missing error code falls back on the status: 500 and above is a server
        // fault, anything lower is treated as a bad key. Rate limiting maps to Network so the
        // cached token keeps the app running.
        LicenseProblem problem = code switch
        {
            "revoked"         => LicenseProblem.Revoked,
            "released"        => LicenseProblem.Released,
            "device_mismatch" => LicenseProblem.OtherDevice,
            "pending"         => LicenseProblem.Pending,
            "bad_key" or
            "invalid_key"     => LicenseProblem.InvalidKey,
            "rate_limited"    => LicenseProblem.Network,
            _ => (int)resp.StatusCode >= 500 ? LicenseProblem.Server
                                             : LicenseProblem.InvalidKey,
        };
        return new LicenseResult(problem, message, null);
    }

    // ---- Token verification ----

    /// <summary>
    /// Verifies an ES256 license token against the public key this client was given.
    /// Format is {payload}.{signature}, both base64url, signature DER-encoded.
    /// Null on any failure — a bad signature, a truncated token, a payload that isn't ours.
    /// </summary>
    public static LicenseInfo? VerifyToken(string token, string publicKeyPem)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 2) return null;

            using var ec = ECDsa.Create();
            ec.ImportFromPem(publicKeyPem);

            // The SIGNED bytes are the base64url text as it appears in the token, NOT the decoded JSON.
            // base64url isn't canonical, so re-encoding the payload would usually fail verification.
            var signedBytes = Encoding.ASCII.GetBytes(parts[0]);
            var signature = FromB64Url(parts[1]);
            // Rfc3279DerSequence matches the DER signatures in the token; the fixed-width IEEE
            // P1363 form would not verify.
            if (!ec.VerifyData(signedBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return null;

            using var doc = JsonDocument.Parse(FromB64Url(parts[0]));
            var root = doc.RootElement;
            // A token whose status isn't exactly "active" is rejected even with a valid signature.
            // Missing lk, dev, iat or exp throws and ends up as null below.
            if (root.GetProperty("st").GetString() != "active") return null;
            return new LicenseInfo(
                root.GetProperty("lk").GetString() ?? "",
                root.GetProperty("dev").GetString() ?? "",
                root.TryGetProperty("dn", out var dn) ? dn.GetString() ?? "" : "",
                root.TryGetProperty("em", out var em) ? em.GetString() ?? "" : "",
                root.TryGetProperty("nm", out var nm) ? nm.GetString() ?? "" : "",
                DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("iat").GetInt64()),
                DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64()));
        }
        catch
        {
            return null;
        }
    }

    private static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding base64url drops: a 22-character segment gets 2 '=' to reach 24, and
        // a multiple of 4 gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    // ---- Storage ----

    private Stored? Load()
    {
        try
        {
            // A missing, unreadable or malformed file all read as "not activated".
            return File.Exists(_storePath)
                ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(_storePath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    private void Save(Stored s)
    {
        // atomic replace so a crash can't leave a half-written token
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
        var tmp = _storePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(s));
        // The temp file sits next to the target so the move stays on one volume and replaces it in
        // one step.
        File.Move(tmp, _storePath, overwrite: true);
    }

    private sealed class Stored
    {
        [System.Text.Json.Serialization.JsonPropertyName("key")]   public string Key { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("token")] public string Token { get; set; } = "";
    }
}
