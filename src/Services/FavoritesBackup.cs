/*
 * Keeps the local favourites list in step with a per-playlist copy held by a remote backup
 * service. Start subscribes once to favourite changes, settles an unknown on/off state with the
 * server, then syncs. Each sync first merges server items missing locally (restore) and then
 * uploads the whole local list (push), keyed on the server id of the active playlist. That id is
 * used only when the playlist matches the locally loaded provider. Local edits trigger a debounced
 * sync, and a failed push leaves the playlist id pending, which makes the next restore skip the
 * download.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using SelviLio.Models;

namespace SelviLio.Services;

public static class FavoritesBackup
{
    /// <summary>
    /// FavBackup is three-state: 1 on, 0 off, and -1 unknown, which Start settles by asking the
    /// server.
    /// </summary>
    public static bool IsOn => SettingsStore.Current.FavBackup == 1;

    /// <summary>
    /// Playlist ids already merged from the server in this session; SyncAsync restores each id once
    /// and afterwards only pushes.
    /// </summary>
    private static readonly HashSet<long> Restored = new();
    /// <summary>
    /// Guards the Changed subscription so calling Start again does not attach the handler a second
    /// time.
    /// </summary>
    private static bool _started;
    /// <summary>
    /// Token source of the pending delayed sync; replacing it cancels the previous timer.
    /// </summary>
    private static CancellationTokenSource? _debounce;
    /// <summary>
    /// A request that exceeds the 20-second timeout throws, and Send turns that into a null
    /// response.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>The favourites-backup backend, without a trailing slash.</summary>
    public static string BaseUrl { get; set; } = "https://media-backend.example";

    /// <summary>
    /// Exceptions are swallowed here because async void callers cannot observe them. A second call
    /// skips the subscription but still re-syncs.
    /// </summary>
    public static async void Start()
    {
        if (!_started) { _started = true; FavoritesStore.Changed += OnFavoritesChanged; }
        try
        {
            // Only an unknown state is asked of the server; a stored 0 or 1 is kept as is.
            if (SettingsStore.Current.FavBackup == -1) await ResolveStateAsync();
            if (IsOn) await SyncAsync();
        }
        catch { }
    }

    private static async Task ResolveStateAsync()
    {
        var t = await TokenAsync();
        if (t == null) return;
        using var resp = await Send(HttpMethod.Get, "/api/my/library-backup", t);
        if (resp == null || !resp.IsSuccessStatusCode) return;
        // A missing body or field counts as disabled and stores 0, so the state is not asked for
        // again.
        var s = (await resp.Content.ReadFromJsonAsync<BackupState>())?.Enabled ?? false;
        SettingsStore.Current.FavBackup = s ? 1 : 0;
        SettingsStore.Save();
    }

    /// <summary>
    /// The local flag changes only after the server accepts the PUT, so a failed call leaves local
    /// state untouched. Clearing Restored makes the next sync merge from the server again.
    /// </summary>
    public static async Task<bool> SetEnabledAsync(bool on, bool purge = false)
    {
        var t = await TokenAsync();
        if (t == null) return false;
        using var resp = await Send(HttpMethod.Put, "/api/my/library-backup", t, new { enabled = on, purge });
        if (resp == null || !resp.IsSuccessStatusCode) return false;
        SettingsStore.Current.FavBackup = on ? 1 : 0;
        if (purge) SettingsStore.Current.FavBackupPending.Clear();
        SettingsStore.Save();
        Restored.Clear();
        if (on) await SyncAsync();
        return true;
    }

    /// <summary>
    /// Restore runs before push so server-only items are merged locally before the whole local list
    /// is uploaded. A failed restore stops the push.
    /// </summary>
    private static async Task<bool> SyncAsync()
    {
        var (t, pid) = await ActivePlaylistAsync();
        if (t == null || pid == null) return false;
        if (!Restored.Contains(pid.Value))
            if (!await RestoreAsync(t, pid.Value)) return false;
        return await PushAsync(t, pid.Value);
    }

    // Öz-test: UI'sız plumbing kanıtı için iz.
    internal static string SelfCheck()
    {
        // A live item whose URL carries credentials and a series item, used to check key
        // extraction and that URLs stay off the wire.
        var items = new List<UserItem>
        {
            new() { Type = "live", Name = "A", Url = "http://h:80/live/u/SECRET/11.ts" },
            new() { Type = "series", Name = "S", Url = "series:7" },
        };
        var dtos = ToDtos(items);
        var json = System.Text.Json.JsonSerializer.Serialize(dtos);
        // Passes only if the serialized DTOs contain no fragment of the source URL.
        bool noSecret = !json.Contains("SECRET") && !json.Contains("http://h");
        bool types = dtos[0].Type == "LIVE" && dtos[0].RefId == "11" && dtos[1].Type == "SERIES" && dtos[1].RefId == "7";
        // The first list entry, the newest favourite, must get the larger AddedAt.
        bool order = dtos[0].AddedAt > dtos[1].AddedAt;
        var server = new List<FavDto>
        {
            new() { Type = "LIVE", RefId = "11" },
            new() { Type = "MOVIE", RefId = "5" },
            new() { Type = "MOVIE", RefId = "5" },
            new() { Type = "BOGUS", RefId = "1" },
            new() { Type = "LIVE", RefId = "" },
        };
        // The server list mixes one item already local, a duplicate pair, an unknown type and an
        // empty ref; only one MOVIE|5 entry should survive.
        var missing = MissingFromLocal(new HashSet<string>(items.Select(KeyOf)), server);
        bool merge = missing.Count == 1 && missing[0].Type == "MOVIE" && missing[0].RefId == "5";
        return $"favbackup noSecret={noSecret} keys={types} order={order} merge={merge}";
    }

    public static Task<bool> BackupNowAsync() => SyncAsync();

    /// <summary>
    /// Returns how many favourites the restore added, or null when it could not run. Dropping the
    /// pending mark and the Restored entry forces a real download.
    /// </summary>
    public static async Task<int?> RestoreNowAsync()
    {
        var (t, pid) = await ActivePlaylistAsync();
        if (t == null || pid == null) return null;
        int before = FavoritesStore.All().Count;
        SettingsStore.Current.FavBackupPending.Remove(pid.Value);
        Restored.Remove(pid.Value);
        // For example, 12 favourites before and 15 after returns 3.
        return await RestoreAsync(t, pid.Value) ? FavoritesStore.All().Count - before : null;
    }

    private static void OnFavoritesChanged()
    {
        if (!IsOn) return;
        _debounce?.Cancel();
        var cts = _debounce = new CancellationTokenSource();
        // Each change cancels the previous timer, so a burst of edits less than 4 seconds apart
        // produces a single sync, 4 seconds after the last one. It runs on the UI thread where the
        // change came from there, as Backup now and Restore now do, so two syncs never touch the
        // shared state from two threads at once.
        Task.Delay(4000, cts.Token).ContinueWith(async t =>
        {
            // ContinueWith runs even when the delay was cancelled, so the cancelled case must
            // return here.
            if (t.IsCanceled) return;
            try { await SyncAsync(); } catch { }
        }, SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default);
    }

    private static async Task<bool> RestoreAsync(string token, long pid)
    {
        // A pending id means local edits were never pushed; downloading now would merge back
        // server items the user removed, so the download is skipped and the later push decides.
        if (SettingsStore.Current.FavBackupPending.Contains(pid)) { Restored.Add(pid); return true; }
        using var resp = await Send(HttpMethod.Get, $"/api/my/favorites?playlist_id={pid}", token);
        if (resp == null) return false;
        // 404 means no backup exists for this playlist yet; there is nothing to merge, and the
        // following push creates it.
        if (resp.StatusCode == HttpStatusCode.NotFound) { Restored.Add(pid); return true; }
        if (!resp.IsSuccessStatusCode) return false;
        var items = (await resp.Content.ReadFromJsonAsync<FavList>())?.Items ?? [];
        var p = AppState.Provider;
        // The provider is needed to rebuild stream URLs for restored items.
        if (p == null) return false;
        var have = FavoritesStore.All().Select(KeyOf).ToHashSet();
        var missing = MissingFromLocal(have, items);
        if (missing.Count > 0)
        {
            // Favori id'den gerçek url'ye çeviri kataloğu — tek pasta, tek okuma
            // (tipten tahmin edilemez; VOD'da .mp4/container da farklı olabiliyor).
            Dictionary<int, string> live = [], movies = [];
            // Catalog errors are swallowed; the dictionaries then stay empty and every LIVE or
            // MOVIE item falls back to Build.
            try
            {
                // Each catalog is fetched only when a missing item of that type needs it.
                if (missing.Any(m => m.Type == "LIVE"))
                    live = (await AppState.Catalog.GetLiveAsync(p)).Items.Where(c => c.StreamUrl != null)
                        .GroupBy(c => c.StreamId).ToDictionary(g => g.Key, g => g.First().StreamUrl!);
                if (missing.Any(m => m.Type == "MOVIE"))
                    movies = (await AppState.Catalog.GetMoviesAsync(p)).Items.Where(m => m.StreamUrl != null)
                        .GroupBy(m => m.StreamId).ToDictionary(g => g.Key, g => g.First().StreamUrl!);
            }
            catch { }
            // For example, LIVE ref "11" absent from the catalog becomes
            // {portal}/live/{user}/{pass}/11.ts, and SERIES ref "7" becomes "series:7".
            var entries = missing.Select(m =>
            {
                string url = m.Type switch
                {
                    "SERIES" => "series:" + m.RefId,
                    "LIVE" => int.TryParse(m.RefId, out var id) && live.TryGetValue(id, out var u) ? u : Build(p, "live", m.RefId, "ts"),
                    _ => int.TryParse(m.RefId, out var mid) && movies.TryGetValue(mid, out var mu) ? mu : Build(p, "movie", m.RefId, "mkv"),
                };
                // AddedAt unix-ms → sıralama tarafı unix-s bekliyor.
                return new UserItem { Type = m.Type is "LIVE" ? "live" : m.Type is "SERIES" ? "series" : "movie", Name = m.DisplayName ?? m.RefId, Url = url, Cover = m.PosterUrl, AddedAt = (m.AddedAt ?? 0) / 1000 };
            }).ToList();
            FavoritesStore.AddRestored(entries);
        }
        // The playlist counts as restored even when nothing was missing.
        Restored.Add(pid);
        SettingsStore.Current.FavBackupLastSync = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        SettingsStore.Save();
        return true;
    }

    /// <summary>
    /// Sends the whole local list rather than a diff, and records the outcome in settings.
    /// </summary>
    private static async Task<bool> PushAsync(string token, long pid)
    {
        if (!IsOn) return false;
        var dtos = ToDtos(FavoritesStore.All());
        using var resp = await Send(HttpMethod.Put, "/api/my/favorites", token, new { playlist_id = pid, items = dtos });
        // A null response from a network failure or timeout becomes code 0, which lands in the
        // pending branch.
        int code = resp == null ? 0 : (int)resp.StatusCode;
        var s = SettingsStore.Current;
        // 2xx clears pending and stamps the sync time, 409 switches backup off locally, 404
        // changes nothing, and any other code, 0 included, marks the playlist pending.
        if (code is >= 200 and < 300) { s.FavBackupPending.Remove(pid); s.FavBackupLastSync = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        else if (code == 409) s.FavBackup = 0;
        else if (code != 404 && !s.FavBackupPending.Contains(pid)) s.FavBackupPending.Add(pid);
        SettingsStore.Save();
        return code is >= 200 and < 300;
    }

    /// <summary>
    /// Returns a token with a null id when there is no active playlist or it differs from the
    /// loaded provider, so callers skip the sync.
    /// </summary>
    private static async Task<(string? token, long? id)> ActivePlaylistAsync()
    {
        var token = await TokenAsync();
        if (token == null || AppState.Provider == null) return (null, null);
        var list = await AppState.Api.MyGetPlaylistsAsync(token);
        // 401: bayat token. Bir kez düzelt: tek yeniden giriş dene, sonra vazgeç.
        if (list == null) { AppState.MyToken = null; token = await TokenAsync(); if (token == null) return (null, null); list = await AppState.Api.MyGetPlaylistsAsync(token); }
        var active = list?.FirstOrDefault(x => x.IsActive);
        if (active == null) return (token, null);
        // Sunucu aktif portalı normalize etmeden saklıyor; bizimki normalize —
        // anahtarı aynı normalize edilmiş düzlemde çıkar.
        var norm = AppState.NormalizeForPlayback(new Provider
        {
            Type = active.Type, PortalUrl = active.PortalUrl, Username = active.Username,
            Password = active.Password, M3uUrl = active.M3uUrl,
        });
        // Both sides are reduced to a provider key and compared as strings.
        bool same = norm != null && ProviderKey.For(norm) == UserDataPaths.CurrentProviderKey();
        return (token, same ? active.Id : null);
    }

    /// <summary>
    /// Uses the cached token first. Otherwise it refreshes pairing when no pin is known, then logs
    /// in with the short code and pin and caches the token.
    /// </summary>
    private static async Task<string?> TokenAsync()
    {
        if (!string.IsNullOrEmpty(AppState.MyToken)) return AppState.MyToken;
        if (App.Main != null && string.IsNullOrEmpty(AppState.WebPin)) await App.Main.RefreshPairingAsync();
        var code = AppState.ShortCode ?? DeviceIdentity.ShortCode();
        if (string.IsNullOrEmpty(AppState.WebPin)) return null;
        var login = await AppState.Api.MyLoginAsync(code, AppState.WebPin);
        if (login?.Token == null) return null;
        AppState.MyToken = login.Token;
        return login.Token;
    }

    /// <summary>
    /// Any exception becomes null, which callers treat as a failure separate from an HTTP error
    /// status.
    /// </summary>
    private static async Task<HttpResponseMessage?> Send(HttpMethod m, string path, string token, object? body = null)
    {
        try
        {
            var req = new HttpRequestMessage(m, BaseUrl + path);
            req.Headers.Authorization = new("Bearer", token);
            // Anonymous bodies serialize with their property names as written, such as enabled,
            // purge and playlist_id.
            if (body != null) req.Content = JsonContent.Create(body);
            return await Http.SendAsync(req);
        }
        catch { return null; }
    }

    // ---- Eşleme ----
    internal static string KeyOf(UserItem i) => TypeOf(i) + "|" + RefOf(i);
    /// <summary>
    /// Same "TYPE|ref" form as the UserItem key, e.g. "LIVE|11", so server and local items compare
    /// directly.
    /// </summary>
    private static string KeyOf(FavDto f) => f.Type + "|" + f.RefId;
    /// <summary>
    /// Any type other than live or series is treated as MOVIE.
    /// </summary>
    private static string TypeOf(UserItem i) => i.Type switch { "live" => "LIVE", "series" => "SERIES", _ => "MOVIE" };
    /// <summary>
    /// "series:7" yields "7"; other URLs take the id AdultLock extracts.
    /// </summary>
    private static string RefOf(UserItem i) => i.Url.StartsWith("series:") ? i.Url[7..] : AdultLock.IdFromUrl(i.Url);
    /// <summary>
    /// EPISODE is a recognised type but is excluded from restore by MissingFromLocal.
    /// </summary>
    private static readonly HashSet<string> Types = ["LIVE", "MOVIE", "SERIES", "EPISODE"];

    /// <summary>
    /// Drops unknown or EPISODE types, blank refs and keys already held locally, then keeps only
    /// the first item of each duplicate key.
    /// </summary>
    internal static List<FavDto> MissingFromLocal(HashSet<string> have, List<FavDto> server) =>
        server.Where(f => f.Type != null && Types.Contains(f.Type) && f.Type != "EPISODE"
            && !string.IsNullOrWhiteSpace(f.RefId) && !have.Contains(KeyOf(f)))
              .GroupBy(KeyOf).Select(g => g.First()).ToList();

    /// <summary>
    /// Takes one timestamp and subtracts the list position, e.g. three items at T get T, T-1 and
    /// T-2.
    /// </summary>
    internal static List<FavDto> ToDtos(List<UserItem> items)
    {
        long top = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return items.Select((i, n) => new FavDto
        {
            Type = TypeOf(i), RefId = RefOf(i), DisplayName = i.Name, PosterUrl = i.Cover,
            // favoriler newest-first (FavoritesStore.Add insert(0)) → max zaman =
            // en üst; duvardaki "Son ekleme" sıralaması aynen.
            AddedAt = top - n,
        }).ToList();
    }

    private static string Build(Provider p, string kind, string id, string ext)
    {
        // A trailing slash is trimmed so the joined path has no double slash.
        var baseUrl = ProviderUrl.NormalizeApiScheme(p.PortalUrl).TrimEnd('/');
        return $"{baseUrl}/{kind}/{p.Username}/{p.Password}/{id}.{ext}";
    }

    private sealed class BackupState { [JsonPropertyName("enabled")] public bool Enabled { get; set; } }
    private sealed class FavList { [JsonPropertyName("items")] public List<FavDto>? Items { get; set; } }

    /// <summary>
    /// Wire form of one favourite; CategoryName is carried in the JSON but not set or read here.
    /// </summary>
    internal sealed class FavDto
    {
        [JsonPropertyName("type")] public string? Type { get; set; }
        [JsonPropertyName("ref_id")] public string? RefId { get; set; }
        [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
        [JsonPropertyName("poster_url")] public string? PosterUrl { get; set; }
        [JsonPropertyName("category_name")] public string? CategoryName { get; set; }
        [JsonPropertyName("added_at")] public long? AddedAt { get; set; }
    }
}
