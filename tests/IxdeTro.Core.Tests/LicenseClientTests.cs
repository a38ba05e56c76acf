/*
 * Tests LicenseClient against the stub server with the program's public key and a store file in a
 * fresh temp folder. A refused activation returns InvalidKey with the server's message and writes
 * no store. Validation with nothing saved gives NotActivated, as does CheckCached. A saved token
 * that fails verification is Tampered and a hard failure, yet its key is still read back. An
 * unreachable server gives Network, which is not a hard failure.
 */
using IxdeTro.Core.Licensing;

namespace IxdeTro.Core.Tests;

[Collection(StubsCollection.Name)]
public sealed class LicenseClientTests(Stubs stubs)
{
    // The program's public key: a test can only check that tokens fail against it, never sign one.
    private const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwK46rPodnYgeZPBuJKwe34lZWIDA\n" +
        "On8gc34hiW1VaL+wI9jvz6CVr7q/gfKwP2mY4AaDSHUdqzQj4NtxtIpFmA==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Only a path; the file is not created here, so a test can check that activation never wrote
    /// it.
    /// </summary>
    private readonly string _store = Path.Combine(Directory.CreateTempSubdirectory().FullName, "license.json");

    private LicenseClient Client() =>
        new(stubs.Http, stubs.BaseUrl, PublicKeyPem, _store, "device-1", "Test PC", "1.0.0");

    [Fact]
    public async Task ActivateIsRefusedWithTheServersReason()
    {
        var r = await Client().ActivateAsync("ABCD-EFGH");

        Assert.Equal(LicenseProblem.InvalidKey, r.Problem);
        Assert.Equal("No license has the key ABCD-EFGH.", r.Message);
        Assert.False(r.Ok);
        Assert.False(File.Exists(_store));
    }

    [Fact]
    public async Task ValidateWithNothingSavedIsNotActivated()
    {
        var r = await Client().ValidateAsync();

        Assert.Equal(LicenseProblem.NotActivated, r.Problem);
        Assert.Equal(LicenseProblem.NotActivated, Client().CheckCached().Problem);
    }

    [Fact]
    public async Task SavedTokenThatDoesNotVerifyIsTamperedAndAHardFailure()
    {
        // A saved key and token in the store's JSON form, where the token's signature cannot
        // verify against PublicKeyPem.
        await File.WriteAllTextAsync(_store, """{"key":"ABCD-EFGH","token":"eyJzdCI6ImFjdGl2ZSJ9.MEUCIQ"}""");

        var r = Client().CheckCached();

        Assert.Equal(LicenseProblem.Tampered, r.Problem);
        Assert.True(r.IsHardFailure);
        Assert.Equal("ABCD-EFGH", Client().SavedKey);
    }

    [Fact]
    public async Task UnreachableServerReportsNetwork()
    {
        using var http = new HttpClient();
        // Nothing is expected to listen on port 1 of the loopback address, so the request fails as
        // a network error rather than as a server answer.
        var client = new LicenseClient(http, "http://127.0.0.1:1", PublicKeyPem, _store, "device-1", "Test PC", "1.0.0");

        var r = await client.ActivateAsync("ABCD-EFGH");

        Assert.Equal(LicenseProblem.Network, r.Problem);
        Assert.False(r.IsHardFailure);
    }
}
