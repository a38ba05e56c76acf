/*
 * Supplies the licensing server's base address and PEM public key, and derives the signup and
 * account page URLs from that base.
 */
namespace IxdeTro.App;

public static class ServerConfig
{
    public const string BaseUrl = "https://ixdetro.licensing.example";

    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwK46rPodnYgeZPBuJKwe34lZWIDA\n" +
        "On8gc34hiW1VaL+wI9jvz6CVr7q/gfKwP2mY4AaDSHUdqzQj4NtxtIpFmA==\n" +
        "-----END PUBLIC KEY-----";

    public static bool Configured
    {
        get
        {
            // False when the key is blank or the base URL contains example.com in any letter case.
            return !string.IsNullOrWhiteSpace(PublicKeyPem)
                   && !BaseUrl.Contains("example.com", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// TrimEnd stops a trailing slash on the base doubling before the page path.
    /// </summary>
    public static string SignupUrl => BaseUrl.TrimEnd('/') + "/signup.php";
    public static string AccountUrl => BaseUrl.TrimEnd('/') + "/account.php";
}
