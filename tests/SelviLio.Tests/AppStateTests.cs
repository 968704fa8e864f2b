/*
 * Tests how AppState turns M3U get.php links with credentials into Xtream providers, and the
 * expiry and status text it builds. In(t) gives Unix seconds t from now. Expires builds the
 * expected "Expires MMM d, yyyy" label in local time. The tests set the static AppState fields
 * directly, one after another.
 */
using SelviLio.Models;
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

public class AppStateTests
{
    static long In(TimeSpan t) => DateTimeOffset.UtcNow.Add(t).ToUnixTimeSeconds();
    static string Expires(DateTime local) => $"Expires {local:MMM d, yyyy}";
    /// <summary>
    /// Converted to local time so the expected date matches the local date AppState shows.
    /// </summary>
    static string Expires(long unix) => Expires(DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime);

    /// <summary>
    /// Conversion needs type m3u in any case, a get.php path in any case, and a non-empty username
    /// and password. The username is URL-decoded (%40 to @), the port is kept and type=m3u_plus is
    /// dropped.
    /// </summary>
    [Theory]
    [InlineData("m3u", "http://h.tv:8080/get.php?username=u%40x&password=p&type=m3u_plus", "http://h.tv:8080|u@x|p")]
    [InlineData("M3U", "https://h.tv/GET.PHP?password=p&username=u", "https://h.tv|u|p")]
    [InlineData("m3u", "http://h.tv/get.php?username=u&password=", null)]
    [InlineData("m3u", "http://h.tv/list.m3u?username=u&password=p", null)]
    [InlineData("m3u", "not a url", null)]
    [InlineData("xtream", "http://h.tv/get.php?username=u&password=p", null)]
    public void NormalizeForPlayback_turns_get_php_with_credentials_into_xtream(string type, string m3u, string? expected)
    {
        var p = new Provider { Type = type, M3uUrl = m3u };
        var n = AppState.NormalizeForPlayback(p)!;
        // Assert.Same: an unconvertible provider comes back as the very same instance.
        if (expected == null) Assert.Same(p, n);
        else Assert.Equal(("xtream", expected, m3u), (n.Type, $"{n.PortalUrl}|{n.Username}|{n.Password}", n.M3uUrl));
    }

    [Fact]
    public void ExpirySpan_says_expired_days_or_hours_and_minutes()
    {
        // Whole days are truncated (25 h gives 1 day, 73 h gives 3), and under a day seconds are
        // dropped (5:30:30 gives "5h 30m").
        Assert.Equal("Expired", AppState.ExpirySpan(In(TimeSpan.FromMinutes(-1))));
        Assert.Equal("1 day left", AppState.ExpirySpan(In(TimeSpan.FromHours(25))));
        Assert.Equal("3 days left", AppState.ExpirySpan(In(TimeSpan.FromHours(73))));
        Assert.Equal("5h 30m left", AppState.ExpirySpan(In(new TimeSpan(5, 30, 30))));
    }

    [Fact]
    public void PlaylistExpiryLine_is_empty_without_portal_and_unknown_without_date()
    {
        // An m3u provider has no portal, so the line is empty. An xtream one with no expiry shows
        // "Unknown", and 50 h gives the date plus "2 days left".
        AppState.PlaylistExpiry = null;
        AppState.Provider = new Provider { Type = "m3u", M3uUrl = "http://cdn.tv/list.m3u" };
        Assert.Equal("", AppState.PlaylistExpiryLine());
        AppState.Provider = new Provider { Type = "xtream", PortalUrl = "http://p.tv", Username = "u", Password = "p" };
        Assert.Equal("Unknown", AppState.PlaylistExpiryLine());
        AppState.PlaylistExpiry = In(TimeSpan.FromHours(50));
        Assert.Equal($"{Expires(AppState.PlaylistExpiry.Value)} · 2 days left", AppState.PlaylistExpiryLine());
    }

    [Fact]
    public void Account_lines_take_the_day_from_the_expiry_date_and_the_span_from_hours_remaining()
    {
        AppState.AccountStatus = "active";
        AppState.HoursRemaining = null;
        // With HoursRemaining null, the span comes from ExpiryDate: 240.5 h is 10 days and 30
        // minutes, so "10 days left".
        AppState.ExpiryDate = In(TimeSpan.FromHours(240.5));
        var d = Expires(AppState.ExpiryDate.Value);
        Assert.Equal("10 days left", AppState.RemainingSpan());
        Assert.Equal($"{d} · 10 days left", AppState.ExpiryLine());
        Assert.Equal($"Active · 10 days left · {d}", AppState.StatusLine());
        // Once HoursRemaining is set, the span uses it, while the date still comes from
        // ExpiryDate.
        AppState.HoursRemaining = 30;
        Assert.Equal($"{d} · 30 hours left", AppState.ExpiryLine());
        AppState.ExpiryDate = null;
        AppState.AccountStatus = null;
        // With no ExpiryDate, the date is now plus HoursRemaining, and a null status reads
        // "Connected".
        Assert.Equal($"Connected · 30 hours left · {Expires(DateTime.Now.AddHours(30))}", AppState.StatusLine());
        // Zero hours and a past date: the span is empty and the line keeps only the date, with no
        // "Expired" text.
        AppState.HoursRemaining = 0;
        AppState.ExpiryDate = In(TimeSpan.FromHours(-2));
        Assert.Equal(("", Expires(AppState.ExpiryDate.Value)), (AppState.RemainingSpan(), AppState.ExpiryLine()));
        AppState.ExpiryDate = null;
        Assert.Equal(("", "", "Connected"), (AppState.RemainingSpan(), AppState.ExpiryLine(), AppState.StatusLine()));
    }
}
