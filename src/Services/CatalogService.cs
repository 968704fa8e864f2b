/*
 * Keeps the live, movie and series catalogs, each paired with its category list, for one provider
 * at a time. Each Get*Async method resolves in three tiers: the in-memory list, then a JSON file
 * under local app data, then the network through the API. A disk hit older than 24 hours is
 * returned immediately while an unawaited refresh runs; when that refresh lands, the memory lists
 * and files are replaced and Changed fires. Cache files are named by kind plus provider key, so
 * providers never share them. All disk work runs through Task.Run.
 */
using SelviLio.Models;

namespace SelviLio.Services;

/// <summary>
/// Dedicated catalog cache for the all-screens-at-once UI. Prefetches the
/// full channel / movie / series lists (<see cref="WarmAsync"/>), backs them
/// with an on-disk JSON cache so the second launch is instant, and fetches
/// stream/VOD/series lists in ONE call each instead of one per category.
/// The disk cache is keyed per provider; switching providers drops the
/// in-memory lists and loads that provider's set.
/// </summary>
public sealed class CatalogService
{
    private readonly FentelinApi _api = AppState.Api;
    /// <summary>
    /// Empty means no provider is loaded yet. Clear resets the key to this value.
    /// </summary>
    private string _key = "";

    private List<XtreamCategory>? _liveCats;
    private List<Channel>? _liveChans;
    private List<XtreamCategory>? _vodCats;
    private List<VodItem>? _movies;
    private List<XtreamCategory>? _serCats;
    private List<SeriesItem>? _series;

    public int LiveCount => _liveChans?.Count ?? 0;
    public int MovieCount => _movies?.Count ?? 0;
    public int SeriesCount => _series?.Count ?? 0;

    /// <summary>Fires when a background revalidation lands fresh data.</summary>
    public event Action? Changed;

    private static string Key(Provider p) => ProviderKey.For(p);

    /// <summary>
    /// The lists are dropped only when the key changes. Repeated calls for the same provider keep
    /// what is already loaded.
    /// </summary>
    private void EnsureProvider(Provider p)
    {
        var k = Key(p);
        if (k == _key) return;
        _key = k;
        _liveCats = null;
        _liveChans = null;
        _vodCats = null;
        _movies = null;
        _serCats = null;
        _series = null;
    }

    public string CurrentKey => _key;

    public async Task<(List<XtreamCategory> Cats, List<Channel> Items)> GetLiveAsync(Provider p, bool force = false)
    {
        EnsureProvider(p);
        // An empty in-memory list counts as not loaded, so the next call retries disk and then
        // network.
        if (!force && _liveChans is { Count: > 0 }) return (_liveCats ?? [], _liveChans);
        if (!force)
        {
            // Only a non-empty file counts as a hit, because TryDisk returns false for a missing,
            // unreadable or empty file.
            var (ok, list, stale) = await TryDiskAsync<Channel>("live_chans_" + _key);
            if (ok)
            {
                // The categories file is read on its own. If it fails, the result is an empty
                // category list rather than a miss.
                var cats = (await TryDiskAsync<XtreamCategory>("live_cats_" + _key)).List;
                _liveChans = list; _liveCats = cats;
                // A stale hit starts a refresh without awaiting it. The refresh swallows its own
                // exceptions, so nothing goes unobserved.
                if (stale) _ = RefreshLiveAsync(p);
                return (cats, list);
            }
        }
        // Reached on force or on a disk miss. If the network also fails, whatever is in memory is
        // returned, which may be empty.
        await RefreshLiveAsync(p);
        return (_liveCats ?? [], _liveChans ?? []);
    }

    private async Task RefreshLiveAsync(Provider p)
    {
        try
        {
            var cats = await _api.GetLiveCategoriesAsync(p);
            var chans = await _api.GetLiveStreamsAsync(p);
            // A provider switched to meanwhile keeps its own lists and cache files.
            if (chans.Count == 0 || Key(p) != _key) return;
            // Memory is updated before saving, so getters see the new data even if writing the
            // files fails.
            _liveCats = cats; _liveChans = chans;
            await SaveDiskAsync("live_cats_" + _key, cats);
            await SaveDiskAsync("live_chans_" + _key, chans);
            Changed?.Invoke();
        }
        catch { /* offline — serve what we have */ }
    }

    public async Task<(List<XtreamCategory> Cats, List<VodItem> Items)> GetMoviesAsync(Provider p, bool force = false)
    {
        EnsureProvider(p);
        if (!force && _movies is { Count: > 0 }) return (_vodCats ?? [], _movies);
        if (!force)
        {
            var (ok, list, stale) = await TryDiskAsync<VodItem>("movies_" + _key);
            if (ok)
            {
                var cats = (await TryDiskAsync<XtreamCategory>("vod_cats_" + _key)).List;
                _movies = list; _vodCats = cats;
                if (stale) _ = RefreshMoviesAsync(p);
                return (cats, list);
            }
        }
        await RefreshMoviesAsync(p);
        return (_vodCats ?? [], _movies ?? []);
    }

    private async Task RefreshMoviesAsync(Provider p)
    {
        try
        {
            var cats = await _api.GetVodCategoriesAsync(p);
            var items = await _api.GetVodAsync(p);   // single call, all movies
            // The same guards as the live refresh apply: an empty result or a provider switch
            // leaves memory and files untouched.
            if (items.Count == 0 || Key(p) != _key) return;
            _vodCats = cats; _movies = items;
            await SaveDiskAsync("vod_cats_" + _key, cats);
            await SaveDiskAsync("movies_" + _key, items);
            Changed?.Invoke();
        }
        catch { }
    }

    public async Task<(List<XtreamCategory> Cats, List<SeriesItem> Items)> GetSeriesAsync(Provider p, bool force = false)
    {
        EnsureProvider(p);
        if (!force && _series is { Count: > 0 }) return (_serCats ?? [], _series);
        if (!force)
        {
            var (ok, list, stale) = await TryDiskAsync<SeriesItem>("series_" + _key);
            if (ok)
            {
                var cats = (await TryDiskAsync<XtreamCategory>("series_cats_" + _key)).List;
                _series = list; _serCats = cats;
                if (stale) _ = RefreshSeriesAsync(p);
                return (cats, list);
            }
        }
        await RefreshSeriesAsync(p);
        return (_serCats ?? [], _series ?? []);
    }

    private async Task RefreshSeriesAsync(Provider p)
    {
        try
        {
            var cats = await _api.GetSeriesCategoriesAsync(p);
            var items = await _api.GetSeriesAsync(p);   // single call, all shows
            // The same guards apply: no overwrite on an empty list or after a provider switch.
            if (items.Count == 0 || Key(p) != _key) return;
            _serCats = cats; _series = items;
            await SaveDiskAsync("series_cats_" + _key, cats);
            await SaveDiskAsync("series_" + _key, items);
            Changed?.Invoke();
        }
        catch { }
    }

    /// <summary>One movie category fetched on its own, for a category the full list left empty.</summary>
    public Task<List<VodItem>> MovieCategoryAsync(Provider p, string categoryId) =>
        _api.GetVodAsync(p, categoryId);

    /// <summary>Kick off a background load of ALL three catalogs (channels,
    /// movies, series) from disk/network. Safe to call repeatedly — each
    /// getter no-ops once its list is in memory.</summary>
    public async Task WarmAsync(Provider p)
    {
        // Runs the three loads one after another, so the movie and series network calls never
        // overlap the live one.
        try
        {
            await GetLiveAsync(p);
            await GetMoviesAsync(p);
            await GetSeriesAsync(p);
        }
        catch { }
    }

    public void Clear()
    {
        // Resetting the key makes the next getter treat any provider as new and start from the
        // disk files.
        _key = "";
        _liveCats = null;
        _liveChans = null;
        _vodCats = null;
        _movies = null;
        _serCats = null;
        _series = null;
    }

    /// <summary>Wipe the in-memory lists AND the on-disk snapshots. Used when
    /// switching accounts so catalogs don't bleed across.</summary>
    public void ClearAll()
    {
        Clear();
        // Deletes the whole cache folder, so every provider's files are removed, not just the
        // current one's.
        try { if (Directory.Exists(CacheDir)) Directory.Delete(CacheDir, true); }
        catch { }
    }

    // ── On-disk cache (24h TTL) ────────────────────────────────────────────

    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviLio", "cache");
    /// <summary>
    /// The TTL only marks files as stale. Stale files are still returned, and a refresh runs behind
    /// them.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromHours(24);

    private static bool TryDisk<T>(string name, out List<T> list, out bool stale)
    {
        list = [];
        // Starts as true so that a missing or unreadable file also reports stale.
        stale = true;
        try
        {
            var path = Path.Combine(CacheDir, name + ".json");
            if (!File.Exists(path)) return false;
            // The age is measured from the last write time, and every SaveDisk rewrite resets it.
            // A file written 30 hours ago gives stale = true but is still returned.
            var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(path);
            stale = age > Ttl;
            list = System.Text.Json.JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path)) ?? [];
            return list.Count > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Write failures are ignored. The in-memory lists stay in place and the next refresh tries to
    /// save again.
    /// </summary>
    private static void SaveDisk<T>(string name, List<T> list)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            File.WriteAllText(Path.Combine(CacheDir, name + ".json"),
                System.Text.Json.JsonSerializer.Serialize(list));
        }
        catch { }
    }

    /// <summary>
    /// Moves the file read and the JSON parse off the calling thread and returns the out values as
    /// a tuple, since async lambdas cannot use out parameters.
    /// </summary>
    private static Task<(bool Ok, List<T> List, bool Stale)> TryDiskAsync<T>(string name) =>
        Task.Run(() => { var ok = TryDisk<T>(name, out var list, out var stale); return (ok, list, stale); });

    private static Task SaveDiskAsync<T>(string name, List<T> list) =>
        Task.Run(() => SaveDisk(name, list));
}
