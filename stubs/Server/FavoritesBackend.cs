using System.Text.Json.Nodes;
using static SelviLio.Stubs.StubServer;

namespace SelviLio.Stubs;

/// <summary>
/// Stand-in for the favourites-backup backend (FavoritesBackup.BaseUrl): the backup switch and
/// the favourites stored per playlist, for the accounts the account stand-in signs in (same bearer
/// token). Kept in memory.
/// </summary>
public sealed class FavoritesBackend(AccountBackend accounts)
{
    private static readonly HashSet<string> Types = ["LIVE", "MOVIE", "SERIES", "EPISODE"];
    private readonly Dictionary<AccountBackend.Device, bool> _enabled = new();
    private readonly Dictionary<(AccountBackend.Device, long), JsonArray> _stored = new();

    public void Map(WebApplication app)
    {
        app.MapGet("/api/my/library-backup", (HttpContext c) => accounts.Authed(c, d => Results.Json(new { enabled = _enabled.GetValueOrDefault(d) })));
        app.MapPut("/api/my/library-backup", (HttpContext c, JsonObject body) => accounts.Authed(c, d => SetEnabled(d, body)));
        app.MapGet("/api/my/favorites", (HttpContext c, long? playlist_id) => accounts.Authed(c, d => Get(d, playlist_id)));
        app.MapPut("/api/my/favorites", (HttpContext c, JsonObject body) => accounts.Authed(c, d => Put(d, body)));
    }

    /// <summary>The favourites stored for a device's playlist, or null.</summary>
    public JsonArray? Stored(AccountBackend.Device d, long playlistId) => _stored.GetValueOrDefault((d, playlistId));

    /// <summary>Turns the backup on or off; purge drops what is stored for the account.</summary>
    private IResult SetEnabled(AccountBackend.Device d, JsonObject b)
    {
        if (b["enabled"] is not JsonValue v || !v.TryGetValue<bool>(out var on)) return Error(400, "enabled must be true or false.");
        _enabled[d] = on;
        if (b["purge"] is JsonValue p && p.TryGetValue<bool>(out var purge) && purge)
            foreach (var key in _stored.Keys.Where(k => k.Item1 == d).ToList()) _stored.Remove(key);
        return Results.Json(new { enabled = on });
    }

    /// <summary>Why a request for this playlist can't be served, or null: the backup is off (409)
    /// or the playlist isn't the account's (404).</summary>
    private IResult? Refuse(AccountBackend.Device d, long? playlistId) =>
        !_enabled.GetValueOrDefault(d) ? Error(409, "Favourites backup is off for this account.")
        : d.Playlists.All(p => p.Id != playlistId) ? Error(404, "Playlist not found.")
        : null;

    private IResult Get(AccountBackend.Device d, long? playlistId) =>
        Refuse(d, playlistId)
        ?? (Stored(d, playlistId!.Value) is { } items
            ? Results.Json(new JsonObject { ["items"] = items.DeepClone() })
            : Error(404, "No favourites stored for this playlist."));

    /// <summary>Replaces the playlist's favourites with the items sent: each with a known type
    /// and a ref_id.</summary>
    private IResult Put(AccountBackend.Device d, JsonObject b)
    {
        long? pid = b["playlist_id"] is JsonValue v && v.TryGetValue<long>(out var id) ? id : null;
        if (Refuse(d, pid) is { } refused) return refused;
        if (b["items"] is not JsonArray items) return Error(400, "items must be an array.");
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i] as JsonObject;
            if (!Types.Contains(Str(item, "type") ?? "")) return Error(400, $"Item {i + 1}: unknown type.");
            if (string.IsNullOrWhiteSpace(Str(item, "ref_id"))) return Error(400, $"Item {i + 1}: ref_id is required.");
        }
        _stored[(d, pid!.Value)] = (JsonArray)items.DeepClone();
        return Results.Json(new { saved = items.Count });
    }
}
