/*
 * Persists per-user lists as JSON files in a folder under local app data, tagging every entry or
 * map bucket with the active provider's key. RecentsStore and FavoritesStore share
 * UserDataPaths.Load and Save over lists of UserItem. HiddenStore and ChannelOrderStore keep their
 * own provider-keyed dictionaries of ints. Every change reads the whole file, edits it and writes
 * it back, so other providers' data is carried along untouched. UserItem also exposes display-only
 * properties excluded from the JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using SelviLio.Models;
using SI = SelviLio.Models.SafeImage;

namespace SelviLio.Services;

public sealed class UserItem
{
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string Cover { get; set; } = "";
    /// <summary>
    /// Unix seconds, set by RecentsStore.Add. FavoritesStore.Toggle leaves it at 0.
    /// </summary>
    public long AddedAt { get; set; }
    /// <summary>
    /// Holds the key from CurrentProviderKey; every store query and removal filters on it.
    /// </summary>
    public string Provider { get; set; } = "";

    [JsonIgnore] public ImageSource CoverImage => SI.From(Cover);
    [JsonIgnore]
    public string ResumeLabel
    {
        get
        {
            // Live entries never show a resume position.
            if (Type == "live") return "";
            var ms = SettingsStore.GetResume(Url);
            // A zero or negative saved position means nothing to resume, so the label is empty.
            if (ms <= 0) return "";
            var t = TimeSpan.FromMilliseconds(ms);
            // For example, 3,725,000 ms gives "Resume 1:02:05" and 95,000 ms gives "Resume 1:35".
            return "Resume " + (t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss"));
        }
    }
    /// <summary>
    /// Derived from ResumeLabel, so each evaluation re-reads the saved resume position.
    /// </summary>
    [JsonIgnore] public Visibility ResumeVis => string.IsNullOrEmpty(ResumeLabel) ? Visibility.Collapsed : Visibility.Visible;
}

internal static class UserDataPaths
{
    /// <summary>
    /// The folder is created only when a save happens, not here.
    /// </summary>
    public static string Dir => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviLio");
    /// <summary>
    /// With no active provider, entries are grouped under the literal key "none".
    /// </summary>
    public static string CurrentProviderKey() => AppState.Provider is { } p ? ProviderKey.For(p) : "none";

    // Files whose last read failed on an I/O error (locked or unreadable for the moment).
    private static readonly HashSet<string> Unread = new();

    /// <summary>
    /// A missing or malformed file yields an empty list, and the next Save overwrites it. A file
    /// that exists but can't be read is marked, so the next Save leaves it as it is.
    /// </summary>
    public static List<UserItem> Load(string file)
    {
        try
        {
            var path = System.IO.Path.Combine(Dir, file);
            // The mark is cleared before each attempt, so a later successful read allows saves
            // again.
            lock (Unread) Unread.Remove(file);
            if (!System.IO.File.Exists(path)) return new List<UserItem>();
            // A JSON "null" body becomes an empty list. Parse errors fall to the bare catch and
            // leave the file unmarked, unlike I/O and access errors.
            return System.Text.Json.JsonSerializer.Deserialize<List<UserItem>>(
                System.IO.File.ReadAllText(path)) ?? new List<UserItem>();
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { lock (Unread) Unread.Add(file); return new List<UserItem>(); }
        catch { return new List<UserItem>(); }
    }

    /// <summary>
    /// Write failures are swallowed, so a failed save is silent and the change is lost. A file
    /// whose last read failed is left as it is.
    /// </summary>
    public static void Save(string file, List<UserItem> items)
    {
        // Callers always Load and then Save. After a failed read, the list in hand is empty, and
        // writing it would wipe the file.
        lock (Unread) if (Unread.Contains(file)) return;
        try
        {
            // Needed on the first save. It does nothing if the folder already exists.
            System.IO.Directory.CreateDirectory(Dir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(Dir, file),
                System.Text.Json.JsonSerializer.Serialize(items));
        }
        catch { }
    }
}
/// <summary>Recently watched entries, scoped to the active provider. Backs the
/// global synthetic "Recents" category.</summary>
public static class RecentsStore
{
    private const string File = "recents.json";

    /// <summary>Record a play. In Incognito Recents Mode this is a no-op, so nothing hits
    /// recents.json and the "Recents" category stays empty.</summary>
    public static void Add(string type, string name, string url, string cover)
    {
        if (SettingsStore.Current.IncognitoRecents) return;
        var key = UserDataPaths.CurrentProviderKey();
        var all = UserDataPaths.Load(File);
        // Removing the same URL for this provider first moves a replayed item to the front instead
        // of duplicating it. The same URL under another provider is kept.
        all.RemoveAll(i => i.Url == url && i.Provider == key);
        all.Insert(0, new UserItem {
            Type = type, Name = name, Url = url, Cover = cover,
            AddedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Provider = key,
        });
        // The cap of 60 counts entries of all providers in the file. For example, a 61st entry
        // drops the oldest one, whoever owns it.
        if (all.Count > 60) all = all.Take(60).ToList();
        UserDataPaths.Save(File, all);
    }

    /// <summary>Remove one entry from the current provider's recents.</summary>
    public static void Remove(string url)
    {
        var key = UserDataPaths.CurrentProviderKey();
        var all = UserDataPaths.Load(File);
        all.RemoveAll(i => i.Url == url && i.Provider == key);
        UserDataPaths.Save(File, all);
    }

    public static List<UserItem> All()
    {
        var key = UserDataPaths.CurrentProviderKey();
        // Keeps file order, which is newest first for entries made by Add.
        return UserDataPaths.Load(File).Where(i => i.Provider == key).ToList();
    }

    public static void Clear()
    {
        var key = UserDataPaths.CurrentProviderKey();
        // Rewrites the file with only other providers' entries.
        UserDataPaths.Save(File, UserDataPaths.Load(File).Where(i => i.Provider != key).ToList());
    }
}

/// <summary>Hidden content, scoped to the active provider. Stores stream
/// ids per provider in hidden.json.</summary>
public static class HiddenStore
{
    private const string File = "hidden.json";
    /// <summary>
    /// Any read or parse failure yields an empty map.
    /// </summary>
    private static Dictionary<string, List<int>> Load()
    {
        try
        {
            var path = System.IO.Path.Combine(UserDataPaths.Dir, File);
            if (!System.IO.File.Exists(path)) return new Dictionary<string, List<int>>();
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, List<int>>>(
                System.IO.File.ReadAllText(path)) ?? new Dictionary<string, List<int>>();
        }
        catch { return new Dictionary<string, List<int>>(); }
    }
    private static void Save(Dictionary<string, List<int>> map)
    {
        try
        {
            System.IO.Directory.CreateDirectory(UserDataPaths.Dir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(UserDataPaths.Dir, File),
                System.Text.Json.JsonSerializer.Serialize(map));
        }
        catch { }
    }
    /// <summary>
    /// Returns a fresh set each call, reloading the file, so callers get fast Contains checks over
    /// a snapshot.
    /// </summary>
    public static HashSet<int> Current()
    {
        return Load().TryGetValue(UserDataPaths.CurrentProviderKey(), out var l)
            ? new HashSet<int>(l) : new HashSet<int>();
    }
    public static void Hide(int id)
    {
        var key = UserDataPaths.CurrentProviderKey();
        var map = Load();
        // The provider's bucket is created on its first hidden id.
        if (!map.TryGetValue(key, out var l)) { l = new List<int>(); map[key] = l; }
        // Hiding an already hidden id changes nothing, but the file is still rewritten.
        if (!l.Contains(id)) l.Add(id);
        Save(map);
    }
    /// <summary>
    /// Reloads the whole file on every call.
    /// </summary>
    public static int Count() => Current().Count;
    public static void Clear()
    {
        var map = Load();
        // Drops only this provider's bucket; other providers' hidden ids stay.
        map.Remove(UserDataPaths.CurrentProviderKey());
        Save(map);
    }
}

public static class ChannelOrderStore
{
    private const string File = "channel_order.json";
    private static Dictionary<string, List<int>> Load()
    {
        try
        {
            var path = System.IO.Path.Combine(UserDataPaths.Dir, File);
            if (!System.IO.File.Exists(path)) return new Dictionary<string, List<int>>();
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, List<int>>>(
                System.IO.File.ReadAllText(path)) ?? new Dictionary<string, List<int>>();
        }
        catch { return new Dictionary<string, List<int>>(); }
    }
    private static void Save(Dictionary<string, List<int>> map)
    {
        try
        {
            System.IO.Directory.CreateDirectory(UserDataPaths.Dir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(UserDataPaths.Dir, File),
                System.Text.Json.JsonSerializer.Serialize(map));
        }
        catch { }
    }

    /// <summary>current provider's saved order as id → index (lower = earlier).</summary>
    public static Dictionary<int, int> CurrentMap()
    {
        var map = new Dictionary<int, int>();
        // For example, a stored list [42, 7, 19] gives {42:0, 7:1, 19:2}. If an id repeats, its
        // later index wins.
        if (Load().TryGetValue(UserDataPaths.CurrentProviderKey(), out var list))
            for (int i = 0; i < list.Count; i++) map[list[i]] = i;
        return map;
    }

    /// <summary>
    /// This public overload takes IEnumerable&lt;int&gt;. The call to Save(map) below passes a
    /// Dictionary, so it binds to the private writer instead.
    /// </summary>
    public static void Save(IEnumerable<int> orderedIds)
    {
        var map = Load();
        // Replaces this provider's whole order; ids left out lose their saved position.
        map[UserDataPaths.CurrentProviderKey()] = orderedIds.ToList();
        Save(map);
    }

    public static void Clear()
    {
        var map = Load();
        map.Remove(UserDataPaths.CurrentProviderKey());
        Save(map);
    }
}

public static class FavoritesStore
{
    private const string File = "favorites.json";

    public static bool IsFav(string url)
    {
        var key = UserDataPaths.CurrentProviderKey();
        // Reads the file on each call, matching by URL and provider together.
        return UserDataPaths.Load(File).Any(i => i.Url == url && i.Provider == key);
    }
    public static void Remove(string url)
    {
        var key = UserDataPaths.CurrentProviderKey();
        var all = UserDataPaths.Load(File);
        all.RemoveAll(i => i.Url == url && i.Provider == key);
        UserDataPaths.Save(File, all);
    }
    /// <summary>Toggles; returns the new favorited state.</summary>
    public static bool Toggle(string type, string name, string url, string cover)
    {
        var key = UserDataPaths.CurrentProviderKey();
        var all = UserDataPaths.Load(File);
        // Only an entry with the same URL under the current provider counts as existing.
        var existing = all.FirstOrDefault(i => i.Url == url && i.Provider == key);
        bool fav;
        // New favorites are inserted at the front, so All lists the most recent first.
        if (existing != null) { all.Remove(existing); fav = false; }
        else { all.Insert(0, new UserItem { Type = type, Name = name, Url = url, Cover = cover, Provider = key }); fav = true; }
        UserDataPaths.Save(File, all);
        return fav;
    }
    public static List<UserItem> All()
    {
        var key = UserDataPaths.CurrentProviderKey();
        return UserDataPaths.Load(File).Where(i => i.Provider == key).ToList();
    }
    public static void Clear()
    {
        var key = UserDataPaths.CurrentProviderKey();
        UserDataPaths.Save(File, UserDataPaths.Load(File).Where(i => i.Provider != key).ToList());
    }
}
