/*
 * Checks how MainWindow judges a device-check answer, what Admit copies into AppState and settings
 * whether or not it unlocks, and the activation screen's polling schedule. The tests share static
 * AppState, so the Admit test clears Provider before it starts.
 */
using SelviLio.Models;
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

public class ActivationGateTests
{
    /// <summary>
    /// The match is exact and case-sensitive: "Active" and null stay locked.
    /// </summary>
    [Theory]
    [InlineData("active", true)]
    [InlineData("trial", true)]
    [InlineData("expired", false)]
    [InlineData("pending", false)]
    [InlineData("blocked", false)]
    [InlineData("not_found", false)]
    [InlineData("Active", false)]
    [InlineData(null, false)]
    public void Only_an_active_or_trial_answer_lets_the_user_in(string? status, bool unlocks)
    {
        Assert.Equal(unlocks, MainWindow.Unlocks(new DeviceCheckResponse { Status = status }));
    }

    [Fact]
    public void Admit_copies_the_device_fields_and_takes_the_provider_only_when_unlocked()
    {
        AppState.Provider = null;
        var provider = new Provider { Type = "xtream", PortalUrl = "http://p.test", Username = "u", Password = "pw" };
        var refused = new DeviceCheckResponse
        {
            Status = "expired", ShortCode = "ABCD2345", PairingPin = "1234", ManageUrl = "http://m.test/manage",
            ProviderPanelUrl = "http://panel.test", ExpiryDate = 1_700_000_000, HoursRemaining = 5, Provider = provider,
        };
        // Even refused, Admit copies every display field and records the status in AccountStatus.
        Assert.False(MainWindow.Admit(refused));
        Assert.Equal(("ABCD2345", "1234", "http://m.test/manage", "http://panel.test", "expired", 1_700_000_000L, 5L),
            (AppState.ShortCode, AppState.WebPin, AppState.ManageUrl, AppState.ProviderPanelUrl, AppState.AccountStatus,
             AppState.ExpiryDate!.Value, AppState.HoursRemaining!.Value));
        Assert.Null(AppState.Provider);
        Assert.Equal("ABCD2345", SettingsStore.Current.KnownShortCode);   // shown again at the next start

        // The same answer object, with only the status changed, now unlocks, so Admit takes its
        // provider.
        refused.Status = "trial";
        Assert.True(MainWindow.Admit(refused));
        Assert.Equal("http://p.test", AppState.Provider?.PortalUrl);
        Assert.Equal("trial", AppState.AccountStatus);
        // A null answer neither unlocks nor changes the loaded provider.
        Assert.False(MainWindow.Unlocks(null));
        Assert.False(MainWindow.Admit(null));
        Assert.Equal("http://p.test", AppState.Provider?.PortalUrl);   // no answer keeps what was there
    }

    [Fact]
    public void The_code_screen_polls_fast_at_first_then_slower()
    {
        // The pairs 119 s/120 s and 599 s/600 s pin the switches exactly: under 2 minutes 5 s,
        // under 10 minutes 30 s, after that 60 s.
        Assert.Equal(TimeSpan.FromSeconds(5), ActivationPoll.Interval(TimeSpan.FromSeconds(119)));
        Assert.Equal(TimeSpan.FromSeconds(30), ActivationPoll.Interval(TimeSpan.FromMinutes(2)));
        Assert.Equal(TimeSpan.FromSeconds(30), ActivationPoll.Interval(TimeSpan.FromSeconds(599)));
        Assert.Equal(TimeSpan.FromSeconds(60), ActivationPoll.Interval(TimeSpan.FromMinutes(10)));
    }
}
