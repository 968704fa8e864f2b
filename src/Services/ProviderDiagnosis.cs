using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelviLio.Models;

namespace SelviLio.Services;

/// <summary>
/// User-friendly provider diagnosis — shows a FRIENDLY title/body for the common provider problems
/// with the raw technical detail one click away in an expander. The provider is probed directly
/// with our own HTTP client.
///
/// Reasons reported:
///   - Subscription Expired  (the account info says the line is expired / disabled)
///   - Streaming Service Offline  (server unreachable / connection refused / DNS failure /
///                                 timeout / HTTP 5xx / no account info)
///   - Playlist Login Failed  (HTTP 401/403, auth=0)
///   - Channel Unavailable  (auth is fine and the panel responds, but the channel isn't playing)
///   - Playlist Problem  (nothing that could be probed)
/// </summary>
public enum ProviderIssue
{
    None,
    NoProvider,
    Expired,           // subscription / account is expired or disabled — permanent until renewal
    Offline,           // the provider's SERVER is unreachable — transient, usually resolves itself
    Unauthorized,      // login failed — username/password wrong or line disabled (an account problem)
    StreamOnly,        // account is fine and the panel responds, but this channel/title itself is
                       // not playing
    RawM3u,            // nothing to probe — we can't check the live server behind it
}

public sealed record Diagnosis(
    ProviderIssue Kind,
    string Title,
    string Body,
    string? Detail = null);

public static class ProviderDiagnosis
{
    public static async Task<Diagnosis> RunAsync(Provider? p)
    {
        if (p == null)
            return new Diagnosis(ProviderIssue.NoProvider, "No Playlist",
                "No playlist is set up yet. Add a playlist to start watching.", null);

        // Portal credentials take priority; the M3U URL is probed only when portal URL or username
        // is missing.
        if (!string.IsNullOrEmpty(p.PortalUrl) && !string.IsNullOrEmpty(p.Username))
        {
            var api = $"{ProviderUrl.NormalizeApiScheme(p.PortalUrl).TrimEnd('/')}/player_api.php"
                + $"?username={Uri.EscapeDataString(p.Username ?? "")}&password={Uri.EscapeDataString(p.Password ?? "")}";
            try
            {
                using var resp = await Http.GetAsync(api);
                // Status is checked before the body: 5xx means offline and 401/403 means bad
                // login, whatever the body says.
                if ((int)resp.StatusCode >= 500)
                    return Offline(p, $"HTTP {(int)resp.StatusCode} from provider");
                if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    return Unauthorized(p, $"HTTP {(int)resp.StatusCode}");

                var body = await resp.Content.ReadAsStringAsync();
                XtreamUserInfo? info = null;
                try { info = JsonSerializer.Deserialize<XtreamAuth>(body, Json)?.UserInfo; }
                catch { /* not JSON */ }

                // A 2xx body that isn't JSON or has no user info counts as offline rather than a
                // login problem.
                if (info == null) return Offline(p, "Provider returned no account info");
                // auth=0 is checked before expiry, so a rejected login is never reported as an
                // expired subscription.
                if (info.Auth == "0") return Unauthorized(p, "Provider rejected the login (auth=0)");
                if (info.IsProviderDead)
                {
                    // Prefers a formatted expiry date; otherwise shows the panel's status text or
                    // a generic phrase.
                    var why = info.ExpUnix is long exp
                        ? $"Expired {DateTimeOffset.FromUnixTimeSeconds(exp).LocalDateTime:MMM d, yyyy}"
                        : info.Status ?? "expired / disabled";
                    return new Diagnosis(ProviderIssue.Expired, "Subscription Expired",
                        "Your IPTV subscription has expired or was disabled by your provider. Renew it with your provider / reseller to keep watching — this is an account issue, not a SelviLio problem.",
                        Host(p) + " · " + why);
                }
                // Reaching here means the login works and the line is active, so the fault is put
                // on the channel.
                return new Diagnosis(ProviderIssue.StreamOnly, "Channel Unavailable",
                    "This channel or title isn't playing right now, but your subscription is active. It's usually a temporary problem with the provider's stream — try another channel, or again in a moment.",
                    Host(p));
            }
            catch (HttpRequestException ex) when (IsUnreachable(ex))
            {
                return Offline(p, "Server not found / connection refused");
            }
            catch (TaskCanceledException)
            {
                return Offline(p, "Connection timed out");
            }
            catch (Exception ex)
            {
                return Offline(p, ex.Message);
            }
        }

        if (!string.IsNullOrEmpty(p.M3uUrl))
        {
            try
            {
                // Only headers are awaited, so a large playlist isn't downloaded just to read the
                // status code.
                using var resp = await Http.GetAsync(p.M3uUrl, HttpCompletionOption.ResponseHeadersRead);
                if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    return Unauthorized(p, $"HTTP {(int)resp.StatusCode}");
                if ((int)resp.StatusCode >= 500)
                    return Offline(p, $"HTTP {(int)resp.StatusCode}");
                // Any other status, including 404, is treated as a channel problem rather than a
                // playlist one.
                return new Diagnosis(ProviderIssue.StreamOnly, "Channel Unavailable",
                    "This channel or title isn't playing right now. It's usually a temporary problem with the provider's stream — try another, or again shortly.",
                    Host(p));
            }
            catch (HttpRequestException ex) when (IsUnreachable(ex))
            {
                return Offline(p, "Server not found / connection refused");
            }
            catch (TaskCanceledException)
            {
                return Offline(p, "Connection timed out");
            }
            catch (Exception ex)
            {
                return Offline(p, ex.Message);
            }
        }

        // Reached only when neither portal credentials nor an M3U URL are set.
        return new Diagnosis(ProviderIssue.RawM3u, "Playlist Problem",
            "Couldn't check this playlist's status right now. If channels won't play, the issue is usually on the provider's side.", null);
    }

    private static Diagnosis Offline(Provider p, string detail) =>
        new(ProviderIssue.Offline, "Streaming Service Offline",
            "Your IPTV provider's server isn't responding right now. This is a problem on the provider's side — not SelviLio. Please try again later, or contact your provider / reseller to check the service.",
            Host(p) + " · " + detail);

    private static Diagnosis Unauthorized(Provider p, string detail) =>
        new(ProviderIssue.Unauthorized, "Playlist Login Failed",
            "Your playlist's username / password was rejected, or the line was disabled by the provider. Check the details with your provider / reseller — this is an account issue, not a SelviLio problem.",
            Host(p) + " · " + detail);

    private static string Host(Provider p)
    {
        // The host probed: the portal when it and the username are set, else the M3U link.
        // Authority keeps any non-default port, e.g. "host:8080"; an unparsable URL is shown as
        // given.
        var raw = (!string.IsNullOrEmpty(p.PortalUrl) && !string.IsNullOrEmpty(p.Username) ? p.PortalUrl : p.M3uUrl) ?? "";
        return Uri.TryCreate(raw, UriKind.Absolute, out var u) ? u.Authority : raw;
    }

    private static bool IsUnreachable(HttpRequestException ex) =>
        ex.InnerException is SocketException se && se.SocketErrorCode is
            SocketError.NetworkUnreachable or SocketError.ConnectionRefused or SocketError.HostUnreachable
            or SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData;

    public static async Task ShowAsync(XamlRoot root, Diagnosis d)
    {
        // A null root has nowhere to host the dialog, so nothing is shown.
        if (root == null) return;

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = d.Body, TextWrapping = TextWrapping.Wrap, FontSize = 14 });

        var code = AppState.ShortCode ?? DeviceIdentity.ShortCode();
        // The device key row is left out when no code is available.
        if (!string.IsNullOrEmpty(code))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new TextBlock
            {
                Text = "Device key",
                FontSize = 12,
                Opacity = 0.7,
                VerticalAlignment = VerticalAlignment.Center,
            });
            row.Children.Add(new TextBlock
            {
                Text = code,
                FontFamily = new FontFamily("Consolas"),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            });
            panel.Children.Add(row);
        }

        if (!string.IsNullOrEmpty(d.Detail))
        {
            panel.Children.Add(new Expander
            {
                Header = "Technical details",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = new TextBlock
                {
                    Text = d.Detail,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Opacity = 0.8,
                },
            });
        }

        var dialog = new ContentDialog
        {
            Title = d.Title,
            Content = panel,
            CloseButtonText = "Close",
            XamlRoot = root,
        };
        // WinUI allows only one ContentDialog per XamlRoot at a time; a second ShowAsync throws
        // and is ignored here.
        try { await dialog.ShowAsync(); }
        catch { /* another dialog already open */ }
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}
