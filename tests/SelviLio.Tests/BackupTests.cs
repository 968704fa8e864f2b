using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

/// <summary>Favourites backup and crash reports, against their stand-ins.</summary>
public class BackupTests
{
    /// <summary>Paired and signed in as the app does it, with one playlist (u1) on the account,
    /// the provider loaded and the backup off.</summary>
    private static async Task<long> SignedInAsync(Stub s)
    {
        var api = AppState.Api;
        AppState.Provider = s.Provider;
        MainWindow.Admit(await api.CheckDeviceAsync());
        AppState.MyToken = (await api.MyLoginAsync(AppState.ShortCode!, AppState.WebPin!))!.Token;
        await api.MyCreateAsync(AppState.MyToken!, new { type = "xtream", name = "Main", portal_url = s.Url, username = "u1", password = "p1" });
        (SettingsStore.Current.FavBackup, SettingsStore.Current.FavBackupPending) = (0, []);
        FavoritesStore.Clear();
        return (await api.MyGetPlaylistsAsync(AppState.MyToken!))![0].Id;
    }

    [Fact]
    public async Task Favourites_backup_turned_on_synced_and_restored()
    {
        using var s = new Stub();
        var pid = await SignedInAsync(s);
        var device = s.Server.Accounts.DeviceFor(DeviceIdentity.Get());
        string Stored() => string.Join(" ", s.Server.Favorites.Stored(device, pid)!.Select(i => $"{i!["type"]}|{i["ref_id"]}"));
        FavoritesStore.Toggle("live", "One", s.Url + "/live/u1/p1/11.ts", null);
        FavoritesStore.Toggle("series", "Show", "series:31", null);

        Assert.True(await FavoritesBackup.SetEnabledAsync(true));
        Assert.True(FavoritesBackup.IsOn);
        Assert.Equal("SERIES|31 LIVE|11", Stored());
        FavoritesStore.Toggle("movie", "Beta", s.Url + "/movie/u1/p1/22.mp4", null);
        AppState.MyToken = "stale";   // rejected when the playlist is looked up: one fresh sign-in
        Assert.True(await FavoritesBackup.BackupNowAsync());
        Assert.NotEqual("stale", AppState.MyToken);
        Assert.Equal("MOVIE|22 SERIES|31 LIVE|11", Stored());

        // Lost here, back from the backup; stream URLs come from the catalogue (22 has no
        // container, so .mp4, where a URL built without the catalogue would say .mkv).
        FavoritesStore.Clear();
        Assert.Equal(3, await FavoritesBackup.RestoreNowAsync());
        Assert.Equal($"{s.Url}/live/u1/p1/11.ts {s.Url}/movie/u1/p1/22.mp4 series:31",
            string.Join(" ", FavoritesStore.All().Select(i => i.Url).Order()));
    }

    [Fact]
    public async Task A_push_the_server_refuses_as_off_turns_the_backup_off_here()
    {
        using var s = new Stub();
        var pid = await SignedInAsync(s);
        // On here with changes pending (so no restore first), off on the server: 409.
        (SettingsStore.Current.FavBackup, SettingsStore.Current.FavBackupPending) = (1, [pid]);
        Assert.False(await FavoritesBackup.BackupNowAsync());
        Assert.False(FavoritesBackup.IsOn);
    }

    [Fact]
    public async Task A_crash_log_is_reported_once_and_retried_after_a_failed_upload()
    {
        string log = Path.Combine(TestData.AppDir, "crash.log"), sent = Path.Combine(TestData.AppDir, "crash.sent");
        Directory.CreateDirectory(TestData.AppDir);
        File.Delete(sent);
        File.WriteAllText(log, "boom");
        CrashReporter.Url = $"http://127.0.0.1:{Stub.FreePort()}/api/crash-report";   // nobody listening
        await CrashReporter.FlushPendingAsync();
        Assert.False(File.Exists(sent));

        using var s = new Stub();
        await CrashReporter.FlushPendingAsync();
        await CrashReporter.FlushPendingAsync();
        var r = Assert.Single(s.Server.Crashes.Reports);
        Assert.Equal((AppInfo.Version, "[flushed crash.log]\nboom"), (r.AppVersion, r.Detail));
        Assert.StartsWith($"windows; {AppState.ShortCode ?? DeviceIdentity.ShortCode()}; ", r.Device);
    }
}
