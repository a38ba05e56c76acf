// Stand-in for Spotify's public pages: /embed/{playlist|album|track}/ID is an HTML page whose
// __NEXT_DATA__ script carries the entity (name, cover, and its songs with title, artists, album,
// cover and length in ms), built from FOLDER/catalog.json:
// {"tracks": {ID: {"title", "artists": [..], "album": ALBUM_ID, "durationMs"}},
//  "albums": {ID: {"name", "artists": [..], "cover": FILE}}, "playlists": {ID: {"name", "cover": FILE, "tracks": [ID..]}}}.
// An album's songs are the tracks that name it. Covers are served from FOLDER/FILE at /image/FILE.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxdeTro.Stubs;

public static class Spotify
{
    public static void Map(WebApplication app, string folder)
    {
        app.MapGet("/image/{name}", (string name) =>
        {
            var file = Path.Combine(folder, Path.GetFileName(name));
            return File.Exists(file) ? Results.File(file, "image/jpeg") : Results.NotFound();
        });
        app.MapGet("/embed/{kind}/{id}", (HttpRequest request, string kind, string id) =>
        {
            var catalogFile = Path.Combine(folder, "catalog.json");
            var catalog = File.Exists(catalogFile) ? JsonNode.Parse(File.ReadAllText(catalogFile))! : new JsonObject();
            var images = $"{request.Scheme}://{request.Host}/image/";
            JsonObject? Cover(JsonNode? file) => file == null ? null
                : new JsonObject { ["sources"] = new JsonArray(new JsonObject { ["url"] = images + (string?)file, ["width"] = 640 }) };
            JsonObject Song(string trackId)
            {
                var t = catalog["tracks"]![trackId]!;
                var album = catalog["albums"]?[(string?)t["album"] ?? ""];
                return new JsonObject
                {
                    ["uri"] = "spotify:track:" + trackId, ["title"] = (string?)t["title"],
                    ["subtitle"] = string.Join(", ", t["artists"]!.AsArray().Select(a => (string?)a)),
                    ["album"] = (string?)album?["name"], ["coverArt"] = Cover(album?["cover"]),
                    ["duration"] = (long?)t["durationMs"] ?? 0,
                };
            }

            var entry = catalog[kind + "s"]?[id];
            if (entry == null) return Results.NotFound();
            JsonObject entity = kind switch
            {
                "track" => Song(id),
                "album" => new JsonObject
                {
                    ["name"] = (string?)entry["name"], ["coverArt"] = Cover(entry["cover"]),
                    ["subtitle"] = string.Join(", ", entry["artists"]?.AsArray().Select(a => (string?)a) ?? []),
                    ["trackList"] = new JsonArray(catalog["tracks"]!.AsObject()
                        .Where(t => (string?)t.Value?["album"] == id).Select(t => (JsonNode)Song(t.Key)).ToArray()),
                },
                _ => new JsonObject
                {
                    ["name"] = (string?)entry["name"], ["coverArt"] = Cover(entry["cover"]),
                    ["trackList"] = new JsonArray(entry["tracks"]!.AsArray().Select(t => (JsonNode)Song((string)t!)).ToArray()),
                },
            };
            entity["type"] = kind;
            var data = new JsonObject { ["props"] = new JsonObject { ["pageProps"] = new JsonObject { ["state"] =
                new JsonObject { ["data"] = new JsonObject { ["entity"] = entity } } } } };
            // The serializer escapes '<', so no name can close the script early.
            return Results.Content($"""
                <!DOCTYPE html><html><head><title>{System.Net.WebUtility.HtmlEncode((string?)entity["name"] ?? (string?)entity["title"])} | Spotify</title></head>
                <body><div id="__next"></div><script id="__NEXT_DATA__" type="application/json">{data.ToJsonString(JsonSerializerOptions.Default)}</script></body></html>
                """, "text/html");
        });
    }
}
