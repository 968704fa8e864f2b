using SelviLio.Models;
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

/// <summary>
/// The documented fallbacks the server-backed jobs rest on, against servers that answer an error,
/// a body that isn't JSON, or nothing at all. (Timeouts are not waited for: 60 s in FentelinApi,
/// 12 s in ProviderDiagnosis; a refused connection takes the same "no answer" catch.)
/// </summary>
public class FallbackTests
{
    private static readonly FentelinApi Api = AppState.Api;
    private static Provider At(string url) => new() { Type = "xtream", PortalUrl = url, Username = "u", Password = "p" };

    [Fact]
    public async Task Account_calls_map_an_http_error_to_their_fallbacks()
    {
        using var f = new Fault(500);
        FentelinApi.BaseUrl = f.Url;
        Assert.Null(await Api.CheckDeviceAsync());
        Assert.Equal("Server returned HTTP 500.", Api.LastCheckError);
        Assert.Null(await Api.GetPlaylistsAsync());
        Assert.Null(await Api.GetNotificationsAsync());
        Assert.Equal((null, null), await Api.GetLatestWindowsVersionAsync());
        Assert.Null(await Api.MyLoginAsync("CODE", "1"));   // an error page is no login answer
        Assert.Null(await Api.MyGetPlaylistsAsync("t"));
        Assert.Equal((false, "Request failed (500)."), await Api.MyDeleteAsync("t", 1));
    }

    [Fact]
    public async Task Account_calls_map_a_body_that_is_not_json_to_their_fallbacks()
    {
        using var f = new Fault(200);
        FentelinApi.BaseUrl = f.Url;
        Assert.Null(await Api.CheckDeviceAsync());
        Assert.NotNull(Api.LastCheckError);
        await Assert.ThrowsAsync<System.Text.Json.JsonException>(Api.GetPlaylistsAsync);   // this one lets JSON errors through
        Assert.Null(await Api.GetNotificationsAsync());
        Assert.Equal((null, null), await Api.GetLatestWindowsVersionAsync());
        Assert.Null(await Api.MyGetPlaylistsAsync("t"));
    }

    [Fact]
    public async Task With_no_server_answering_calls_fall_back_and_a_probe_passes()
    {
        var nobody = $"http://127.0.0.1:{Stub.FreePort()}";
        FentelinApi.BaseUrl = nobody;
        Assert.Null(await Api.CheckDeviceAsync());
        Assert.Contains("refused", Api.LastCheckError);   // the inner exception's reason
        await Assert.ThrowsAsync<HttpRequestException>(Api.GetPlaylistsAsync);
        Assert.Contains("refused", (await Api.MyActivateAsync("t", 1)).Error);
        await Api.MarkNotificationsReadAsync();   // best effort: no throw
        await Api.ClearNotificationsAsync();
        await Api.DevTelemetryAsync("key", null);
        Assert.Equal((true, null), await Api.ProbePlaylistAsync(At(nobody)));   // unknown, not proof of failure
    }

    [Fact]
    public async Task Panel_errors_map_to_the_diagnosis_probe_and_empty_fallbacks()
    {
        using Fault down = new(503), denied = new(403), html = new(200), cut = new(200, """[{"stream_id":1,"name":"a"},{"stream_id":2,"na""");
        Assert.EndsWith("HTTP 503 from provider", (await ProviderDiagnosis.RunAsync(At(down.Url))).Detail);
        Assert.Equal(ProviderIssue.Unauthorized, (await ProviderDiagnosis.RunAsync(At(denied.Url))).Kind);
        var blank = await ProviderDiagnosis.RunAsync(At(html.Url));
        Assert.Equal((ProviderIssue.Offline, true), (blank.Kind, blank.Detail!.EndsWith("Provider returned no account info")));
        Assert.Equal(ProviderIssue.Unauthorized, (await ProviderDiagnosis.RunAsync(new Provider { M3uUrl = denied.Url + "/get.php" })).Kind);
        Assert.Equal(ProviderIssue.Offline, (await ProviderDiagnosis.RunAsync(new Provider { M3uUrl = down.Url + "/get.php" })).Kind);

        Assert.Equal((true, null), await Api.ProbePlaylistAsync(At(html.Url)));   // not a panel's JSON: pass
        Assert.Null(await Api.GetUserInfoAsync(At(html.Url)));
        Assert.Empty(await Api.GetFullEpgAsync(At(html.Url), 1));
        Assert.Empty(await Api.GetFullEpgAsync(At(down.Url), 1));
        Assert.Empty(await Api.GetVodAsync(At(down.Url)));
        Assert.Equal("a", Assert.Single(await Api.GetLiveStreamsAsync(At(cut.Url))).Name);   // what parsed before the break
    }
}
