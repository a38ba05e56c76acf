namespace IxdeTro.Core.Licensing;

/// <summary>
/// Why a license check did not pass. Names that mean the same state share one value, so every
/// check sees the states LicenseClient sets.
/// </summary>
public enum LicenseProblem
{
    None,
    /// <summary>No token on this PC (never activated, or deactivated).</summary>
    NotActivated,
    NoLicense = NotActivated,
    /// <summary>The saved token or the server's answer did not verify.</summary>
    Tampered,
    BadSignature = Tampered,
    Malformed = Tampered,
    /// <summary>The license belongs to another PC, or has no free seat for this one.</summary>
    OtherDevice,
    DeviceMismatch = OtherDevice,
    SeatLimit = OtherDevice,
    /// <summary>The cached token has expired without a fresh check.</summary>
    OfflineTooLong,
    /// <summary>The server could not be reached; a cached license may still carry the app.</summary>
    Network,
    GraceOnly = Network,
    InvalidKey,
    /// <summary>The server failed, or its answer was not for this PC.</summary>
    Server,
    Revoked,
    ServerRevoked = Revoked,
    /// <summary>The key was released to another PC.</summary>
    Released,
    /// <summary>The license is not active yet.</summary>
    Pending,
}
