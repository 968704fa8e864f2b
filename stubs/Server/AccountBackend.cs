/*
 * Keeps devices, sign-in tokens, playlists and notifications in memory, and maps each request
 * route to one handler, all behind a single lock. A device is created by its first check-device,
 * playlist-slot or notification request, so login only finds codes and PINs issued that way. The
 * token from login maps back to that same Device, so a caller reaches the /api/my playlist routes
 * only through Authed, which resolves the Authorization header and runs the handler under the
 * lock. The slot limit comes from the data file's playlist_slots and defaults to 3. Each device
 * gets its own copy of the notifications the first time they are read, so marking or clearing them
 * changes nothing for other devices.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static SelviLio.Stubs.StubServer;

namespace SelviLio.Stubs;

/// <summary>
/// Stand-in for SelviLio's account backend (FentelinApi.BaseUrl): the device check, which as a
/// licence stand-in never activates a device (it pairs it and answers "pending"); sign-in with
/// the short code and PIN it handed out; the account's playlists; notifications; the published
/// version; the playlist slots; telemetry. Everything is kept in memory.
/// </summary>
public sealed class AccountBackend(StubData data)
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private readonly object _gate = new();
    private readonly Dictionary<string, Device> _devices = new();
    private readonly Dictionary<string, Device> _tokens = new();

    public sealed class Device
    {
        public required string Id { get; init; }
        public required string ShortCode { get; init; }
        public required string Pin { get; init; }
        public List<Playlist> Playlists { get; } = [];
        public long NextId { get; set; } = 1;
        public List<JsonObject>? Notifications { get; set; }
    }

    public sealed class Playlist
    {
        public long Id { get; init; }
        public string Name = "", Type = "xtream";
        public string? PortalUrl, Username, Password, M3uUrl, EpgUrl;
        public bool IsActive;

        public object Json() => new
        {
            id = Id, name = Name, type = Type, portal_url = PortalUrl, username = Username,
            password = Password, m3u_url = M3uUrl, epg_url = EpgUrl, is_active = IsActive, reseller_name = (string?)null,
        };
    }

    public List<object> Telemetry { get; } = [];

    public void Map(WebApplication app)
    {
        app.MapPost("/api/app/check-device", CheckDevice);
        app.MapPost("/api/my/login", Login);
        app.MapGet("/api/my/playlists", (HttpContext c) => Authed(c, d => Results.Json(new { playlists = d.Playlists.Select(p => p.Json()) })));
        app.MapPost("/api/my/playlists", (HttpContext c, JsonObject body) => Authed(c, d => Save(d, null, body)));
        app.MapPut("/api/my/playlists/{id:long}", (HttpContext c, long id, JsonObject body) => Authed(c, d => Save(d, id, body)));
        app.MapDelete("/api/my/playlists/{id:long}", (HttpContext c, long id) => Authed(c, d => Delete(d, id)));
        app.MapPost("/api/my/playlists/{id:long}/activate", (HttpContext c, long id) => Authed(c, d => Activate(d, id)));
        app.MapGet("/api/app/playlists", (string? device_id) => Slots(device_id));
        app.MapGet("/api/app/notifications", (string? device_id) => Notifications(device_id));
        app.MapPost("/api/app/notifications/mark-read", (JsonObject body) => ChangeNotifications(body, clear: false));
        app.MapPost("/api/app/notifications/clear", (JsonObject body) => ChangeNotifications(body, clear: true));
        app.MapGet("/api/app/version", (string? platform) => Version(platform));
        app.MapPost("/api/dev-telemetry", (JsonObject body) =>
        {
            if (string.IsNullOrEmpty(Str(body, "ev"))) return Error(400, "ev is required.");
            lock (_gate) Telemetry.Add(body);
            return Results.NoContent();
        });
    }

    /// <summary>The licence stand-in: remembers the device, hands out its short code (derived
    /// from the device id) and a pairing PIN, and refuses activation: status "pending", never
    /// "active" or "trial".</summary>
    private IResult CheckDevice(JsonObject body)
    {
        var id = Str(body, "device_id");
        if (string.IsNullOrWhiteSpace(id)) return Results.Json(new { success = false, error = "device_id is required." }, statusCode: 400);
        var d = DeviceFor(id);
        return Results.Json(new { success = false, status = "pending", short_code = d.ShortCode, pairing_pin = d.Pin });
    }

    public Device DeviceFor(string deviceId)
    {
        lock (_gate)
        {
            if (_devices.TryGetValue(deviceId, out var d)) return d;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes("pair:" + deviceId));
            var code = new string(hash.Take(8).Select(b => Alphabet[b % Alphabet.Length]).ToArray());
            return _devices[deviceId] = new Device { Id = deviceId, ShortCode = code, Pin = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6") };
        }
    }

    /// <summary>A plain sign-in: a token for a short code and PIN that check-device handed out.</summary>
    private IResult Login(JsonObject body)
    {
        string? code = Str(body, "short_code")?.Trim().ToUpperInvariant(), pin = Str(body, "pin")?.Trim();
        if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(pin)) return Error(400, "short_code and pin are required.");
        lock (_gate)
        {
            var d = _devices.Values.FirstOrDefault(x => x.ShortCode == code && x.Pin == pin);
            if (d == null) return Error(401, "Wrong device code or PIN.");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _tokens[token] = d;
            return Results.Json(new { token, device = new { status = "pending", expiry_date = (long?)null, customer_name = (string?)null } });
        }
    }

    /// <summary>The device a bearer token was issued for, or null.</summary>
    public Device? Caller(HttpContext c)
    {
        var auth = c.Request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (_gate) return _tokens.GetValueOrDefault(auth[7..].Trim());
    }

    /// <summary>Runs <paramref name="work"/> for the signed-in device, under the lock; 401 without a valid token.</summary>
    public IResult Authed(HttpContext c, Func<Device, IResult> work)
    {
        var d = Caller(c);
        if (d == null) return Error(401, "Invalid or expired token.");
        lock (_gate) return work(d);
    }

    /// <summary>Create (<paramref name="id"/> null) or update a playlist from the page's body. An
    /// update with an empty password keeps the saved one, as the editor never shows it.</summary>
    private IResult Save(Device d, long? id, JsonObject b)
    {
        var existing = id == null ? null : d.Playlists.FirstOrDefault(p => p.Id == id);
        if (id != null && existing == null) return Error(404, "Playlist not found.");
        string type = Str(b, "type") ?? "", name = Str(b, "name")?.Trim() ?? "";
        if (type is not ("xtream" or "m3u")) return Error(400, "Type must be xtream or m3u.");
        if (name == "") return Error(400, "Name is required.");
        string? portal = Str(b, "portal_url")?.Trim(), user = Str(b, "username")?.Trim(), pass = Str(b, "password");
        string? m3u = Str(b, "m3u_url")?.Trim(), epg = Str(b, "epg_url")?.Trim();
        if (string.IsNullOrEmpty(pass) && existing?.Type == "xtream") pass = existing.Password;
        if (type == "xtream")
        {
            if (!IsHttpUrl(portal)) return Error(400, "Enter a portal URL starting with http:// or https://.");
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass)) return Error(400, "Username and password are required.");
            m3u = epg = null;
        }
        else
        {
            if (!IsHttpUrl(m3u)) return Error(400, "Enter an M3U URL starting with http:// or https://.");
            if (!string.IsNullOrEmpty(epg) && !IsHttpUrl(epg)) return Error(400, "The EPG URL must start with http:// or https://.");
            portal = user = pass = null;
        }
        int slots = (int?)data.Root["playlist_slots"] ?? 3;
        if (existing == null && d.Playlists.Count >= slots) return Error(403, $"Playlist limit reached ({slots}).");
        var p = existing ?? new Playlist { Id = d.NextId++, IsActive = d.Playlists.Count == 0 };
        (p.Name, p.Type, p.PortalUrl, p.Username, p.Password, p.M3uUrl, p.EpgUrl) = (name, type, portal, user, pass, m3u, string.IsNullOrEmpty(epg) ? null : epg);
        if (existing == null) d.Playlists.Add(p);
        return Results.Json(p.Json(), statusCode: existing == null ? 201 : 200);
    }

    private static IResult Delete(Device d, long id) =>
        d.Playlists.RemoveAll(p => p.Id == id) == 0 ? Error(404, "Playlist not found.") : Results.NoContent();

    private static IResult Activate(Device d, long id)
    {
        if (d.Playlists.All(p => p.Id != id)) return Error(404, "Playlist not found.");
        foreach (var p in d.Playlists) p.IsActive = p.Id == id;
        return Results.NoContent();
    }

    /// <summary>/api/app/playlists: the device's playlists and slots, in camelCase.</summary>
    private IResult Slots(string? deviceId)
    {
        if (string.IsNullOrEmpty(deviceId)) return Error(400, "device_id is required.");
        var d = DeviceFor(deviceId);
        lock (_gate)
            return Results.Json(new
            {
                slotsUsed = d.Playlists.Count,
                slotsMax = (int?)data.Root["playlist_slots"] ?? 3,
                playlists = d.Playlists.Select(p => new { id = p.Id, name = p.Name, type = p.Type, isActive = p.IsActive, resellerDisplayName = (string?)null }),
            });
    }

    /// <summary>The device's own copy of the data file's notifications, newest first.</summary>
    private List<JsonObject> NotificationsOf(Device d) =>
        d.Notifications ??= data.Objects("notifications").Select(n => (JsonObject)n.DeepClone())
            .OrderByDescending(n => Str(n, "created_at"), StringComparer.Ordinal).ToList();

    private IResult Notifications(string? deviceId)
    {
        if (string.IsNullOrEmpty(deviceId)) return Error(400, "device_id is required.");
        var d = DeviceFor(deviceId);
        lock (_gate)
        {
            var list = NotificationsOf(d);
            return Results.Json(new { unread = list.Count(n => Str(n, "is_read") is null or "0"), notifications = list });
        }
    }

    /// <summary>mark-read / clear: the ids given, or all when ids is null.</summary>
    private IResult ChangeNotifications(JsonObject body, bool clear)
    {
        var deviceId = Str(body, "device_id");
        if (string.IsNullOrEmpty(deviceId)) return Error(400, "device_id is required.");
        if (body["ids"] is not (null or JsonArray)) return Error(400, "ids must be an array or null.");
        var ids = (body["ids"] as JsonArray)?.Select(i => i?.ToString()).ToHashSet();
        var d = DeviceFor(deviceId);
        lock (_gate)
        {
            var list = NotificationsOf(d);
            var hits = list.Where(n => ids == null || ids.Contains(Str(n, "id"))).ToList();
            if (clear) list.RemoveAll(hits.Contains);
            else foreach (var n in hits) n["is_read"] = 1;
            return Results.Json(new { ok = true, changed = hits.Count });
        }
    }

    private IResult Version(string? platform)
    {
        if (platform != "windows" || data.Root["app_version"] is not JsonObject v) return Error(404, "No release for this platform.");
        return Results.Json(v);
    }
}
