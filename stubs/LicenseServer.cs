// Stand-in for the licence server (api/activate.php, api/validate.php, api/deactivate.php).
// It holds no licences, so it always refuses, with the JSON error the client reads:
// {"error": code, "message": text}.
using System.Text.Json;

namespace IxdeTro.Stubs;

public static class LicenseServer
{
    public static void Map(WebApplication app)
    {
        foreach (var page in new[] { "activate", "validate", "deactivate" })
            app.MapPost($"/api/{page}.php", Refuse);
    }

    private static async Task<IResult> Refuse(HttpRequest request)
    {
        string key = "";
        try
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            if (doc.RootElement.TryGetProperty("key", out var k)) key = k.GetString() ?? "";
        }
        catch (JsonException) { }

        return key.Trim().Length == 0
            ? Results.Json(new { error = "bad_key", message = "Enter your license key." }, statusCode: 400)
            : Results.Json(new { error = "invalid_key", message = $"No license has the key {key.Trim()}." }, statusCode: 404);
    }
}
