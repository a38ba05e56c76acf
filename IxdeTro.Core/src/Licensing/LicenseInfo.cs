namespace IxdeTro.Core.Licensing;

/// <summary>The decoded claims of a license key (signature already verified).</summary>
public sealed record LicenseInfo(
    string Key, string DeviceId, string DeviceName,
    string Email, string Name,
    DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt);

/// <summary>Outcome of license verification.</summary>
public sealed record LicenseResult(LicenseProblem Problem, string Message, LicenseInfo? License = null)
{
    /// <summary>
    /// Any problem other than None fails the Ok check, including those IsHardFailure does not list.
    /// </summary>
    public bool Ok => Problem == LicenseProblem.None;

    /// <summary>True when the license should not work at all.</summary>
    public bool IsHardFailure => Problem is LicenseProblem.NoLicense or LicenseProblem.BadSignature
        or LicenseProblem.DeviceMismatch or LicenseProblem.Tampered or LicenseProblem.Malformed or LicenseProblem.ServerRevoked;
}
