/*
 * Static process-wide state: the provider list, the active provider, EPG items, and favourites
 * stored inside the settings object. The provider and EPG lists are guarded by one lock and
 * returned as copies; every mutation raises Changed. LoadFromSettings supplies the settings object
 * the favourite methods work on. ApplySettings writes the provider list and the active id back
 * into a settings object.
 */
using SelviLio.Models;

namespace SelviLio.Services;

public static class AppState
{
    /// <summary>
    /// Guards `_all` and `_epg`; `_provider` and `_settingsRef` are assigned outside it.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly List<Provider> _all = [];
    private static readonly List<EpgItem> _epg = [];

    private static AppSettings? _settingsRef;
    private static Provider? _provider;

    public static FentelinApi Api { get; } = new();
    public static CatalogService Catalog { get; } = new();

    public static event Action? Changed;

    // ---- providers ----
    public static List<Provider> Providers
    { get { lock (Gate) return _all.ToList(); } }

    public static Provider? Provider
    {
        get => _provider;
        // Changed is raised on every assignment, even when the value is the same.
        set { _provider = value; RaiseChanged(); }
    }

    public static void LoadFromSettings(AppSettings s)
    {
        // The favourite methods read and mutate this object directly.
        _settingsRef = s;
        lock (Gate)
        {
            _all.Clear();
            _all.AddRange(s.Providers ?? []);
        }
        // The active provider is the one matching ActiveProviderId, else the first provider, else
        // null. A saved id no longer in the list therefore falls back to the first.
        _provider = string.IsNullOrEmpty(s.ActiveProviderId)
            ? s.Providers?.FirstOrDefault()
            : s.Providers?.FirstOrDefault(p => p.Id == s.ActiveProviderId) ?? s.Providers?.FirstOrDefault();
        RaiseChanged();
    }

    public static void ApplySettings(AppSettings s)
    {
        // Receives a copy of the provider list, taken under the lock.
        s.Providers = Providers;
        // No active provider is stored as an empty string.
        s.ActiveProviderId = _provider?.Id ?? "";
        _settingsRef = s;
        RaiseChanged();
    }

    public static void SaveProvider(Provider p)
    {
        lock (Gate)
        {
            var i = _all.FindIndex(x => x.Id == p.Id);
            // Upsert by Id; the saved provider then becomes active.
            if (i >= 0) _all[i] = p; else _all.Add(p);
        }
        _provider = p;
        RaiseChanged();
    }

    public static void DeleteProvider(string id)
    {
        lock (Gate) _all.RemoveAll(x => x.Id == id);
        // Deleting the active provider switches to the first remaining one, or to null.
        if (_provider?.Id == id) _provider = _all.FirstOrDefault();
        RaiseChanged();
    }

    // ---- EPG + favorites ----
    public static List<EpgItem> Epg
    { get { lock (Gate) return _epg.ToList(); } }

    public static void SetEpg(List<EpgItem> items)
    {
        lock (Gate) { _epg.Clear(); _epg.AddRange(items); }
        RaiseChanged();
    }

    public static void ToggleFavorite(string streamId)
    {
        // Before any settings are loaded, toggling does nothing and raises no event.
        if (_settingsRef != null)
        {
            if (_settingsRef.Favorites.Contains(streamId))
                _settingsRef.Favorites.Remove(streamId);
            else
                _settingsRef.Favorites.Add(streamId);
            RaiseChanged();
        }
    }

    public static bool IsFavorite(string streamId) =>
        _settingsRef?.Favorites.Contains(streamId) ?? false;

    public static void ToggleShowFavorite(string id, bool isMovie)
    {
        if (_settingsRef == null) return;
        // isMovie chooses the list, and membership toggles just as channel favourites do.
        var list = isMovie ? _settingsRef.MovieFavorites : _settingsRef.SeriesFavorites;
        if (list.Contains(id))
            list.Remove(id);
        else
            list.Add(id);
        RaiseChanged();
    }

    public static bool IsShowFavorite(string id, bool isMovie)
    {
        if (_settingsRef == null) return false;
        var list = isMovie ? _settingsRef.MovieFavorites : _settingsRef.SeriesFavorites;
        return list.Contains(id);
    }

    private static void RaiseChanged() => Changed?.Invoke();
}
