namespace IxdeTro.Core.Update;

public enum UpdateCheckStatus
{
    UpToDate,
    /// <summary>A newer build exists.</summary>
    Available,
    TooOld,
    /// <summary>Couldn't reach the update service.</summary>
    Unavailable,
}

/// <summary>The embedded public key used to verify update manifests.</summary>
internal static class UpdateKey
{
    /// <summary>
    /// Base64 text. Any edit stops manifests signed with the matching private key from verifying.
    /// </summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4ycsVI6dszWUprR7ZnXFGZEVPWrNTFyth95O6E2BiU54EPU5S8zb2uvptct+uKS6ASG2TaaVWeMUwX9UccRrug==";
}
