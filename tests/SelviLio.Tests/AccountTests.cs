/*
 * Drives the device check, account sign-in, playlist editing, notifications and the update check
 * through the shared FentelinApi, each test serving from a Stub that is disposed at the end. The
 * tests share static AppState. The playlist test depends on a fixed order: CheckDeviceAsync, then
 * Admit to store the short code and PIN, then MyLoginAsync with those values, then the returned
 * token on every My* call.
 */
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

/// <summary>The account backend's jobs, through FentelinApi against the stand-in.</summary>
public class AccountTests
{
    /// <summary>
    /// Read once from AppState.Api, so every test calls the same instance.
    /// </summary>
    private static readonly FentelinApi Api = AppState.Api;

    [Fact]
    public async Task Device_check_answered_by_the_licence_stand_in_leaves_the_device_not_activated()
    {
        using var s = new Stub();
        // Cleared first so the Null check below shows the refused answer set no provider, rather
        // than finding one left by another test.
        AppState.Provider = null;
        var r = await Api.CheckDeviceAsync();
        Assert.NotNull(r);
        Assert.DoesNotContain(r.Status, new[] { "active", "trial" });
        Assert.False(MainWindow.Unlocks(r));
        Assert.False(MainWindow.Admit(r));
        Assert.Null(AppState.Provider);
        // Pairing still comes through: the code and PIN the activation screen shows.
        Assert.Equal((r.ShortCode, r.PairingPin), (AppState.ShortCode, AppState.WebPin));
    }

    [Fact]
    public async Task Account_playlists_sign_in_list_add_edit_delete_and_activate()
    {
        using var s = new Stub();
        // Called for its side effect of storing ShortCode and WebPin in AppState, which the login
        // needs. Its result is ignored because the device is still pending.
        MainWindow.Admit(await Api.CheckDeviceAsync());
        var login = await Api.MyLoginAsync(AppState.ShortCode!, AppState.WebPin!);
        Assert.Equal("pending", login?.Device?.Status);
        var t = login!.Token!;
        Assert.Empty((await Api.MyGetPlaylistsAsync(t))!);

        // The My* write calls return a (success, error) pair, and success carries no message.
        Assert.Equal((true, null), await Api.MyCreateAsync(t, new { type = "xtream", name = "Main", portal_url = s.Url, username = "u1", password = "p1" }));
        Assert.Equal((true, null), await Api.MyCreateAsync(t, new { type = "m3u", name = "Raw", m3u_url = s.Url + "/get.php?username=u1&password=p1", epg_url = "" }));
        var saved = (await Api.MyGetPlaylistsAsync(t))!;
        // Playlists come back in creation order: index 0 is the xtream entry, 1 the m3u one.
        var (xt, m3u) = (saved[0], saved[1]);
        Assert.True(xt.IsActive);   // the first one saved
        Assert.False(m3u.IsActive);

        // The editor never shows the password: an edit with none keeps the saved one.
        Assert.Equal((true, null), await Api.MyUpdateAsync(t, xt.Id, new { type = "xtream", name = "Main 2", portal_url = s.Url, username = "u1", password = "" }));
        // Activating the m3u entry turns the xtream one off, as the next assertion shows: one
        // active playlist at a time.
        Assert.Equal((true, null), await Api.MyActivateAsync(t, m3u.Id));
        var list = (await Api.MyGetPlaylistsAsync(t))!;
        Assert.Equal(("Main 2", "p1", false, true), (list[0].Name, list[0].Password, list[0].IsActive, list[1].IsActive));

        Assert.Equal((true, null), await Api.MyDeleteAsync(t, xt.Id));
        Assert.Equal("Raw", Assert.Single((await Api.MyGetPlaylistsAsync(t))!).Name);
        // Takes no token and asks as the device: 1 of 2 slots used after the delete.
        var slots = (await Api.GetPlaylistsAsync())!;   // the device's view of the same account
        Assert.Equal((1, 2, "Raw", true), (slots.SlotsUsed, slots.SlotsMax, slots.Playlists[0].Name, slots.Playlists[0].IsActive));

        // The errors the page shows are the server's own.
        Assert.Equal((false, "Name is required."), await Api.MyCreateAsync(t, new { type = "m3u", name = " ", m3u_url = "http://x.test/a.m3u" }));
        // xt was deleted above, so deleting it again fails.
        Assert.Equal((false, "Playlist not found."), await Api.MyDeleteAsync(t, xt.Id));
        Assert.Equal((false, "Invalid or expired token."), await Api.MyActivateAsync("stale", m3u.Id));
        // A wrong PIN still returns a result, carrying Error instead of a token.
        Assert.Equal("Wrong device code or PIN.", (await Api.MyLoginAsync(AppState.ShortCode!, "x"))?.Error);
    }

    [Fact]
    public async Task Notifications_listed_marked_read_and_cleared()
    {
        using var s = new Stub();
        // Encodes the list as the unread count plus senders, upper case while unread and lower
        // case once read; (2, "cBA") means C read, B and A unread.
        async Task<(int, string)> State()
        {
            var n = (await Api.GetNotificationsAsync())!;
            return (n.Unread, string.Concat(n.Notifications.Select(x => x.Unread ? x.Sender : x.Sender.ToLower())));
        }
        Assert.Equal((3, "CBA"), await State());   // newest first
        // Marking id 3 reads only C, and clearing id 2 later removes only B.
        await Api.MarkNotificationsReadAsync([3]);
        Assert.Equal((2, "cBA"), await State());
        // With no ids, every notification is marked read; with none, ClearNotificationsAsync below
        // removes them all.
        await Api.MarkNotificationsReadAsync();
        Assert.Equal((0, "cba"), await State());
        await Api.ClearNotificationsAsync([2]);
        Assert.Equal((0, "ca"), await State());
        await Api.ClearNotificationsAsync();
        Assert.Equal((0, ""), await State());
    }

    [Fact]
    public async Task Update_check_reads_the_published_version_and_finds_it_newer()
    {
        using var s = new Stub();
        var (version, link) = await Api.GetLatestWindowsVersionAsync();
        Assert.Equal(("1.0.53", "http://dl.test/SelviLio-Setup-1.0.53.exe"), (version, link));
        // Passes only while AppInfo.Version is older than the published 1.0.53.
        Assert.True(AppUpdater.IsNewer(version!, AppInfo.Version));
    }
}
