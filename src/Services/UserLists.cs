using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SelviLio.Models;

namespace SelviLio.Services;

/// <summary>Элемент сохранённого списка (любимое/недавнее).</summary>
public sealed class UserItem
{
    public string Type { get; set; } = "";   // movie|series|live
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Cover { get; set; }
    public long AddedAt { get; set; }        // unix секунды — для сортировок «добавлено»
    [JsonIgnore] public Microsoft.UI.Xaml.Media.ImageSource? CoverImage => Models.SafeImage.From(Cover);
    /// <summary>ID сериала-источника (для недавних эпизодов): открыть детали, не плеер.</summary>
    public string? SeriesId { get; set; }
    /// <summary>Провайдер-владелец (<see cref="ProviderKey"/>): записи других провайдеров в списке не показываются.</summary>
    public string Provider { get; set; } = "";
    /// <summary>
    /// Live items never get a resume label. Otherwise the stored position in milliseconds is shown
    /// as h:mm:ss from one hour up, and as m:ss below that. For example, 3,725,000 gives "Resume
    /// 1:02:05" and 95,000 gives "Resume 1:35".
    /// </summary>
    [JsonIgnore] public string ResumeLabel
        => Type == "live" ? "" : (SettingsStore.GetResume(Url) is long ms && ms > 0
            ? "Resume " + (TimeSpan.FromMilliseconds(ms).TotalHours >= 1
                ? TimeSpan.FromMilliseconds(ms).ToString(@"h\:mm\:ss")
                : TimeSpan.FromMilliseconds(ms).ToString(@"m\:ss"))
            : "");
    /// <summary>
    /// Collapsed whenever ResumeLabel is empty. That covers live items and missing or zero
    /// positions.
    /// </summary>
    [JsonIgnore] public Microsoft.UI.Xaml.Visibility ResumeVis
        => string.IsNullOrEmpty(ResumeLabel) ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
}

internal static class UserDataPaths
{
    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviLio");

    /// <summary>Стабильный ключ текущего провайдера (см. <see cref="ProviderKey"/>).</summary>
    public static string CurrentProviderKey()
        => AppState.Provider is { } p ? ProviderKey.For(p) : "none";

    // Files whose last read failed on an I/O error (locked or unreadable for the moment).
    private static readonly HashSet<string> Unread = new();

    /// <summary>
    /// A missing file, unreadable JSON or a JSON null all give an empty list, so callers never
    /// receive null. A file that exists but can't be read is marked, so the Save that follows
    /// does not overwrite it with that empty list.
    /// </summary>
    public static List<UserItem> Load(string file)
    {
        try
        {
            var p = Path.Combine(Dir, file);
            lock (Unread) Unread.Remove(file);
            return File.Exists(p) ? JsonSerializer.Deserialize<List<UserItem>>(File.ReadAllText(p)) ?? new() : new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { lock (Unread) Unread.Add(file); return new(); }
        catch { return new(); }
    }

    /// <summary>
    /// Write errors are swallowed, so a failed save reports nothing. A file whose last read failed
    /// is left as it is.
    /// </summary>
    public static void Save(string file, List<UserItem> items)
    {
        lock (Unread) if (Unread.Contains(file)) return;
        try { Directory.CreateDirectory(Dir); File.WriteAllText(Path.Combine(Dir, file), JsonSerializer.Serialize(items)); }
        catch { }
    }
}

/// <summary>Недавно открытые (макс. 60).</summary>
public static class RecentsStore
{
    const string File = "recents.json";

    public static void Add(string type, string name, string url, string? cover, string? seriesId = null)
    {
        if (SettingsStore.Current.IncognitoRecents) return;   // приватный режим: не пишем в «недавние»
        var prov = UserDataPaths.CurrentProviderKey();
        var list = UserDataPaths.Load(File);
        // Keeps one entry per URL per provider. An existing series entry with the same SeriesId is
        // also replaced, so a newer episode takes the older one's place.
        list.RemoveAll(i => i.Provider == prov && (i.Url == url || (seriesId != null && i.Type == "series" && i.SeriesId == seriesId)));
        // Newest first, so the front of the list is the most recent open.
        list.Insert(0, new UserItem { Type = type, Name = name, Url = url, Cover = cover, AddedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Provider = prov, SeriesId = seriesId });
        // The cap of 60 counts the entries of every provider in the file, so another provider's
        // oldest entries can be dropped here.
        if (list.Count > 60) list = list.Take(60).ToList();
        UserDataPaths.Save(File, list);
    }

    public static void Remove(string url)
    {
        var prov = UserDataPaths.CurrentProviderKey();
        var list = UserDataPaths.Load(File);
        // Only the current provider's entry is removed, even if other providers hold the same URL.
        list.RemoveAll(i => i.Url == url && i.Provider == prov);
        UserDataPaths.Save(File, list);
    }

    /// <summary>Только записи текущего провайдера; чужие (после смены провайдера) не отображаются, но и не теряются.</summary>
    public static List<UserItem> All()
    {
        var prov = UserDataPaths.CurrentProviderKey();
        return UserDataPaths.Load(File).Where(i => i.Provider == prov).ToList();
    }

    public static void Clear()
    {
        var prov = UserDataPaths.CurrentProviderKey();
        // Entries of other providers stay in the file.
        UserDataPaths.Save(File, UserDataPaths.Load(File).Where(i => i.Provider != prov).ToList());
    }
}

public static class HiddenStore
{
    const string File = "hidden.json";

    static Dictionary<string, List<int>> Load()
    {
        // Keyed by provider key, and each value holds that provider's hidden ids.
        try { var p = Path.Combine(UserDataPaths.Dir, File); return System.IO.File.Exists(p) ? JsonSerializer.Deserialize<Dictionary<string, List<int>>>(System.IO.File.ReadAllText(p)) ?? new() : new(); }
        catch { return new(); }
    }
    static void Save(Dictionary<string, List<int>> map)
    {
        try { Directory.CreateDirectory(UserDataPaths.Dir); System.IO.File.WriteAllText(Path.Combine(UserDataPaths.Dir, File), JsonSerializer.Serialize(map)); }
        catch { }
    }

    /// <summary>Скрытые ID текущего провайдера.</summary>
    public static HashSet<int> Current()
        => Load().TryGetValue(UserDataPaths.CurrentProviderKey(), out var ids) ? new HashSet<int>(ids) : new();

    public static void Hide(int id)
    {
        var key = UserDataPaths.CurrentProviderKey();
        var map = Load();
        if (!map.TryGetValue(key, out var ids)) { ids = new List<int>(); map[key] = ids; }
        // Hiding the same id twice stores it once.
        if (!ids.Contains(id)) ids.Add(id);
        Save(map);
    }

    public static int Count() => Current().Count;
    public static void Clear() { var map = Load(); map.Remove(UserDataPaths.CurrentProviderKey()); Save(map); }
}

/// <summary>Пользовательский порядок каналов (перетаскиванием) — тоже пер-провайдер.</summary>
public static class ChannelOrderStore
{
    const string File = "channel_order.json";

    static Dictionary<string, List<int>> Load()
    {
        try { var p = Path.Combine(UserDataPaths.Dir, File); return System.IO.File.Exists(p) ? JsonSerializer.Deserialize<Dictionary<string, List<int>>>(System.IO.File.ReadAllText(p)) ?? new() : new(); }
        catch { return new(); }
    }
    static void Save(Dictionary<string, List<int>> map)
    {
        try { Directory.CreateDirectory(UserDataPaths.Dir); System.IO.File.WriteAllText(Path.Combine(UserDataPaths.Dir, File), JsonSerializer.Serialize(map)); }
        catch { }
    }

    public static Dictionary<int, int> CurrentMap()
    {
        // If this provider has no saved order, the result is an empty map.
        if (!Load().TryGetValue(UserDataPaths.CurrentProviderKey(), out var list)) return new();
        var d = new Dictionary<int, int>();
        // Maps each id to its position, and an id listed twice keeps its last position. For
        // example, [5, 9, 5] gives 5→2 and 9→1.
        for (int i = 0; i < list.Count; i++) d[list[i]] = i;
        return d;
    }

    public static void Save(IEnumerable<int> orderedIds)
    {
        var map = Load();
        // Replaces this provider's whole saved order.
        map[UserDataPaths.CurrentProviderKey()] = orderedIds.ToList();
        Save(map);
    }

    public static void Clear() { var map = Load(); map.Remove(UserDataPaths.CurrentProviderKey()); Save(map); }
}

/// <summary>Избранное.</summary>
public static class FavoritesStore
{
    const string File = "favorites.json";
    /// <summary>Событие «список изменился» (добавили/убрали/поменяли порядок).</summary>
    public static event Action? Changed;

    /// <summary>
    /// Every write through this method raises Changed.
    /// </summary>
    static void Save(List<UserItem> items) { UserDataPaths.Save(File, items); Changed?.Invoke(); }

    /// <summary>Применить входящий список: добавляет недостающее в конец, порядок имеющихся НЕ меняет.</summary>
    public static void AddRestored(IEnumerable<UserItem> items)
    {
        var prov = UserDataPaths.CurrentProviderKey();
        var list = UserDataPaths.Load(File);
        // Incoming items are appended newest first by AddedAt. A URL already in this provider's
        // favourites is skipped, and each added item is stamped with the current provider.
        foreach (var it in items.OrderByDescending(x => x.AddedAt))
            if (!list.Any(i => i.Url == it.Url && i.Provider == prov)) { it.Provider = prov; list.Add(it); }
        Save(list);
    }

    /// <summary>Проверить, в избранном ли элемент (канал `url` — уникален).</summary>
    public static bool IsFav(string url)
    {
        var prov = UserDataPaths.CurrentProviderKey();
        return UserDataPaths.Load(File).Any(i => i.Url == url && i.Provider == prov);
    }

    /// <summary>Убрать из избранного (если был).</summary>
    public static void Remove(string url)
    {
        var prov = UserDataPaths.CurrentProviderKey();
        var list = UserDataPaths.Load(File);
        list.RemoveAll(i => i.Url == url && i.Provider == prov);
        Save(list);
    }

    public static bool Toggle(string type, string name, string url, string? cover)
    {
        var prov = UserDataPaths.CurrentProviderKey();
        var list = UserDataPaths.Load(File);
        // Matches on URL within the current provider only.
        var ex = list.FirstOrDefault(i => i.Url == url && i.Provider == prov);
        bool added;
        if (ex != null) { list.Remove(ex); added = false; }
        else { list.Insert(0, new UserItem { Type = type, Name = name, Url = url, Cover = cover, Provider = prov }); added = true; }
        Save(list);
        // True when the item was added, false when it was removed.
        return added;
    }

    public static List<UserItem> All()
    {
        var prov = UserDataPaths.CurrentProviderKey();
        return UserDataPaths.Load(File).Where(i => i.Provider == prov).ToList();
    }

    /// <summary>Применить пользовательский порядок перетаскивания: <paramref name="urls"/> — новый порядок видимых.
    /// Остальные записи (чужих провайдеров + текущие, которых нет в переданном порядке) сохраняются в конце.</summary>
    public static void SaveOrder(IEnumerable<string> urls)
    {
        var prov = UserDataPaths.CurrentProviderKey();
        var list = UserDataPaths.Load(File);
        var mine = list.Where(i => i.Provider == prov).ToList();
        // URLs with no matching favourite are dropped. A repeated URL resolves to the same
        // instance, so Distinct keeps only its first place.
        var shown = urls.Select(u => mine.FirstOrDefault(i => i.Url == u)).OfType<UserItem>().Distinct().ToList();
        var rest = mine.Where(i => !shown.Contains(i));
        // The saved layout is the reordered items, then this provider's unlisted items in their
        // old order, then other providers' entries.
        Save(shown.Concat(rest).Concat(list.Where(i => i.Provider != prov)).ToList());
    }

    /// <summary>
    /// Removes only the current provider's favourites and raises Changed.
    /// </summary>
    public static void Clear() { var prov = UserDataPaths.CurrentProviderKey(); Save(UserDataPaths.Load(File).Where(i => i.Provider != prov).ToList()); }
}
